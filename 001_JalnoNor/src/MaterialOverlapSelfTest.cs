/*
 * Runs a coroutine check of how material brush strokes layer on a generated square. It waits,
 * loads the quad and sizes the decal brush to it, then arms three procedurally built material sets
 * in turn and stamps a vertical line, a horizontal line and an optional offset horizontal line
 * through screen space. Sample points are raycast back to UVs, and the albedo result and four
 * channel composites are read; at each crossing the colour must match the stroke stamped last.
 * Outcomes go to the public result fields, the log and PNG files. The brush's radius, opacity and
 * active state are put back before sampling.
 */
using UnityEngine;
using System.Text;
using System.IO;
using System.Collections;
using JalnoNor.PBR;
using XDPaint.Examples;

/// <summary>
/// Self-test: builds two different materials procedurally (a metal set and a grass set, so no project
/// material assets are needed), stamps two crossing brush lines with them, reads the painted result
/// back, compares the crossing against the grass band and writes PNGs.
/// </summary>
public class MaterialOverlapSelfTest : MonoBehaviour
{
    public bool runOnStart = false;

    public float startDelay = 1.5f;    // let Start()-time primitive spawn + UV generation finish
    // Brush radius as a fraction of the quad's largest extent.
    public float radiusFraction = 0.08f;
    /// <summary>
    /// Applied only while the paint engine's resolution override is still zero, so an override that
    /// is already set is kept.
    /// </summary>
    public int canvasSize = 1024;
    /// <summary>
    /// Used twice in Judge: as the largest allowed per-channel gap between the crossing and the
    /// last stroke, and, scaled to 0..1 (12/255 ≈ 0.047), as the allowed distance of a channel from
    /// its required value.
    /// </summary>
    public float tolerance = 12f;      // 0-255 per channel

    // Extra condition: a solid-colour stroke parallel to the grass stroke, offset along the vertical
    // axis by greenStripeOffset times the stroke half-length.
    public bool testSolidGreen = true;
    public Color solidGreenColor = new Color(0f, 0.65f, 0.1f, 1f);
    /// <summary>
    /// With the default 0.4 and a stroke half-length of 0.35·d, the green line sits 0.14·d from the
    /// centre along the vertical axis.
    /// </summary>
    public float greenStripeOffset = 0.4f;

    public string outputFolder = ""; // empty -> ./SelfTestOut next to the project root

    // ----- wiring -----
    public AppManager appManager;
    public PaintEngine paintEngine;
    public DecalBrushController decalBrush;
    public MaterialBrushController materialBrush;
    public PbrChannelComposite channelComposite;
    public MaterialStrokeCoverage coverage;
    public SurfaceDepthClamp depthClamp;
    public MaterialMissingChannels missingChannels;

    // ----- results -----
    public bool ran;
    /// <summary>
    /// ran becomes true on success and on every failure, so a poller can wait on it; passed is true
    /// only when every judgement passed.
    /// </summary>
    public bool passed;
    public string report = "";

    /// <summary>
    /// Built lazily by BuildMaterials and kept for later runs; greenSet is only created if
    /// testSolidGreen is on at that moment, and later changes to solidGreenColor do not reach a set
    /// already built.
    /// </summary>
    OnlineMaterialSet metalSet, grassSet, greenSet;
    /// <summary>
    /// Remembers the values this test wrote, so Restore can tell whether something else changed
    /// them in the meantime.
    /// </summary>
    float testRadius, testOpacity;

    void Start() { if (runOnStart) StartCoroutine(Run()); }

    public void RunNow() { StartCoroutine(Run()); }

    IEnumerator Run()
    {
        // Results are cleared first, so a reader sees ran == false until this run finishes.
        ran = false; passed = false; report = "";
        yield return new WaitForSeconds(startDelay);

        // Only these four are required; the compositor and the three switch components are
        // optional and show up as "n/a" or "not wired" in the report.
        if (appManager == null || paintEngine == null || decalBrush == null || materialBrush == null)
        { Fail("not wired: appManager/paintEngine/decalBrush/materialBrush"); yield break; }

        if (paintEngine.paintResolutionOverride == 0) paintEngine.paintResolutionOverride = canvasSize;
        appManager.LoadSquare();
        // Polls once per frame until the engine reports isPainting, giving up after 20 seconds of
        // Time.time.
        float t0 = Time.time;
        while (!paintEngine.isPainting && Time.time - t0 < 20f) yield return null;
        if (!paintEngine.isPainting) { Fail("quad never became paintable (isPainting stayed false)"); yield break; }
        yield return null; yield return null; // let the paint managers and layer passes settle

        // Only submesh 0 is checked.
        var pm = paintEngine.GetPaintManagerForSubmesh(0);
        if (pm == null || !pm.Initialized) { Fail("no PaintManager for submesh 0"); yield break; }
        // Uses the decal brush's own view camera, so the screen points stamped below match what
        // the brush projects through; Camera.main is the fallback.
        Camera cam = (decalBrush.viewCamera != null) ? decalBrush.viewCamera : Camera.main;
        if (cam == null) { Fail("no camera"); yield break; }

        // Brush sized to the quad so the strokes are well inside it regardless of scale.
        var rend = pm.ObjectForPainting != null ? pm.ObjectForPainting.GetComponent<Renderer>() : null;
        if (rend == null) { Fail("PaintManager has no renderer"); yield break; }
        Bounds b = rend.bounds;
        // Largest axis = the quad's extent, never its thickness.
        float d = Mathf.Max(b.size.x, b.size.y, b.size.z);

        // Two DIFFERENT materials: a metal with a directional rib normal-map, a grass field with a
        // mottled albedo.
        BuildMaterials();

        // Stamp via the decal brush's own viewport path along lines through the quad center.
        var s = decalBrush.settings;
        float savedRadius = s.radius, savedOpacity = s.opacity;
        bool savedBrushActive = decalBrush.brushActive;
        // Example: a 2 × 2 × 0.01 quad gives d = 2, a brush radius of 0.16 and half = 0.7, so each
        // stroke spans 1.4 of the quad's 2 units.
        testRadius = d * radiusFraction; testOpacity = 1f;
        s.radius = testRadius;
        s.opacity = testOpacity;
        decalBrush.brushActive = true;

        Vector3 center = b.center;
        // The axes are world axes picked from the bounding box, so the strokes follow the quad's
        // edges only when it is axis-aligned.
        Vector3 axU, axV; InPlaneAxes(b, out axU, out axV); // the quad's two long axes (never thickness)
        float half = d * 0.35f;
        Vector3 p0 = center + axV * half, p1 = center - axV * half; // vertical stroke (metal set)
        Vector3 h0 = center - axU * half, h1 = center + axU * half; // horizontal stroke (grass set)

        // Assigning WorldToScreenPoint to Vector2 drops the depth component; stamping works on
        // pixel positions only.
        Vector2 vA0 = cam.WorldToScreenPoint(p0), vA1 = cam.WorldToScreenPoint(p1);
        Vector2 sB0 = cam.WorldToScreenPoint(h0), sB1 = cam.WorldToScreenPoint(h1);

        // Stamp the VERTICAL stroke with the metal set first, then the HORIZONTAL stroke with the
        // grass set. They cross in the middle.
        materialBrush.ArmMaterial(metalSet);
        // Every exit from here on restores the saved brush settings, either in these arm-failure
        // branches or after Disarm.
        if (!materialBrush.IsActive) { Fail("metal set did not arm: " + materialBrush.ArmRefusal); Restore(s, savedRadius, savedOpacity, savedBrushActive); yield break; }
        decalBrush.StampScreenLine(vA0, vA1);
        // The two-frame wait lets the stamped stroke be processed before the next set is armed.
        yield return null; yield return null;

        materialBrush.ArmMaterial(grassSet);
        if (!materialBrush.IsActive) { Fail("grass set did not arm: " + materialBrush.ArmRefusal); Restore(s, savedRadius, savedOpacity, savedBrushActive); yield break; }
        decalBrush.StampScreenLine(sB0, sB1);
        yield return null; yield return null;

        // Green is stamped after grass, so it is the last stroke where it crosses the metal line,
        // which is the point its own judgement samples.
        if (testSolidGreen)
        {
            // Solid-colour stroke parallel to the grass stroke, shifted along the vertical axis.
            Vector3 off = axV * half * greenStripeOffset;
            Vector2 sG0 = cam.WorldToScreenPoint(h0 + off), sG1 = cam.WorldToScreenPoint(h1 + off);
            materialBrush.ArmMaterial(greenSet);
            if (!materialBrush.IsActive) { Fail("green set did not arm: " + materialBrush.ArmRefusal); Restore(s, savedRadius, savedOpacity, savedBrushActive); yield break; }
            decalBrush.StampScreenLine(sG0, sG1);
            yield return null; yield return null;
        }

        // The material brush is disarmed once all strokes are down, and the settings are restored
        // before any sampling.
        materialBrush.Disarm();
        Restore(s, savedRadius, savedOpacity, savedBrushActive);

        // ----- sample points: one on each stroke away from the crossing, and the crossing itself -----
        if (!UvAt(cam, center + axV * half * 0.7f, out Vector2 uvMetal) || // on the metal stroke
            !UvAt(cam, center + axU * half * 0.7f, out Vector2 uvGrass) || // on the grass stroke
            !UvAt(cam, center, out Vector2 uvCross))                      // where they overlap
        { Fail("raycast for sample points missed the quad"); yield break; }

        Vector2 uvGreen = Vector2.zero, uvGreenCross = Vector2.zero;
        Vector3 greenCenter = center + axV * half * greenStripeOffset;
        bool greenOk = true;
        if (testSolidGreen)
        {
            // One point lies on the green line away from the metal stroke, the other where green
            // crosses the metal stroke.
            greenOk = UvAt(cam, greenCenter + axU * half * 0.7f, out uvGreen) &&
                      UvAt(cam, greenCenter, out uvGreenCross);
        }
        if (!greenOk) { Fail("raycast for green sample points missed the quad"); yield break; }

        // Path.Combine leaves the ".." in place; GetFullPath in the report resolves it.
        string dir = string.IsNullOrEmpty(outputFolder)
            ? Path.Combine(Application.dataPath, "../SelfTestOut")
            : outputFolder;
        // A failure here is ignored; SavePng then logs one warning per file instead, and pass/fail
        // is not affected.
        try { Directory.CreateDirectory(dir); } catch { }

        var sb = new StringBuilder();
        // Records the three optional switches, so each report states which configuration produced
        // it.
        sb.AppendLine("[MaterialOverlapSelfTest] switches: harden=" +
            (coverage != null ? coverage.hardenEnabled.ToString() : "n/a") + " depthClamp=" +
            (depthClamp != null ? depthClamp.clampEnabled.ToString() : "n/a") + " coverMissing=" +
            (missingChannels != null ? missingChannels.coverMissing.ToString() : "n/a"));
        bool allPass = true;

        // Albedo composite.
        var albedo = pm.GetResultTexture(true);
        if (albedo != null)
        {
            // A mustBe of -1 turns off Judge's absolute-value check, so albedo is judged only
            // against the grass sample.
            allPass &= Judge(sb, "Albedo", albedo, uvMetal, uvGrass, uvCross, -1f);
            if (testSolidGreen)
                allPass &= Judge(sb, "Albedo [green]", albedo, uvMetal, uvGreen, uvGreenCross, -1f);
            SavePng(dir, "albedo", albedo);
            Object.Destroy(albedo);
        }
        else { sb.AppendLine("  Albedo: no composite"); allPass = false; }

        // Material maps via the channel compositor.
        if (channelComposite != null)
        {
            Vector2Int cs = paintEngine.GetChannelCanvasSize(pm);
            // The grass set defines no Metallic map, yet the crossing's red value must be within
            // tolerance of zero. Grass stamped over metal must therefore read as non-metallic
            // there. A missing Metallic composite also fails the run, while the other missing
            // channels are only reported.
            PaintChannel[] chans = { PaintChannel.Metallic, PaintChannel.Rough, PaintChannel.Normal, PaintChannel.Height };
            for (int i = 0; i < chans.Length; i++)
            {
                // The canvas size comes from the engine for this paint manager, and may differ
                // from the albedo texture's size.
                var tex = channelComposite.Composite(0, chans[i], cs.x, cs.y);
                if (tex == null) { sb.AppendLine("  " + chans[i] + ": not painted"); if (chans[i] == PaintChannel.Metallic) allPass = false; continue; }
                float mustBe = chans[i] == PaintChannel.Metallic ? 0f : -1f;
                allPass &= Judge(sb, chans[i].ToString(), tex, uvMetal, uvGrass, uvCross, mustBe);
                if (testSolidGreen)
                    allPass &= Judge(sb, chans[i] + " [green]", tex, uvMetal, uvGreen, uvGreenCross, mustBe);
                SavePng(dir, chans[i].ToString().ToLowerInvariant(), tex);
                // Each composite is destroyed once judged and saved.
                Object.Destroy(tex);
            }
        }
        else sb.AppendLine("  channels: PbrChannelComposite not wired");

        sb.AppendLine(allPass ? "RESULT: PASS" : "RESULT: FAIL");
        sb.AppendLine("PNGs: " + Path.GetFullPath(dir));

        report = sb.ToString(); ran = true; passed = allPass;
        if (allPass) Debug.Log(report); else Debug.LogError(report);
    }

    // ----- helpers -----

    bool Judge(StringBuilder sb, string name, Texture2D t, Vector2 uvMetal, Vector2 uvGrass, Vector2 uvCross, float mustBe)
    {
        Color32 cMetal = Sample(t, uvMetal), cGrass = Sample(t, uvGrass), cCross = Sample(t, uvCross);
        // The crossing must match the stroke stamped last within tolerance.
        float diff = Mathf.Max(
            Mathf.Abs(cCross.r - cGrass.r),
            Mathf.Abs(cCross.g - cGrass.g), Mathf.Abs(cCross.b - cGrass.b));
        bool ok = diff <= tolerance;
        if (mustBe >= 0f && Mathf.Abs(cCross.r / 255f - mustBe) > tolerance / 255f) ok = false;
        sb.AppendLine("  " + name + ": metal=" + Rgb(cMetal) + " grass=" + Rgb(cGrass) +
            " crossing=" + Rgb(cCross) + " diff(crossing,grass)=" + diff.ToString("0") + (ok ? "  ok" : "  FAIL"));
        return ok;
    }

    /// <summary>5x5 mean around the texel nearest to uv.</summary>
    static Color32 Sample(Texture2D t, Vector2 uv)
    {
        // The clamp keeps the 5 × 5 window inside the texture: for width 1024, cx stays within
        // 2..1021. Example: uv.x 0.5 gives RoundToInt(511.5) = 512. The texture must be readable
        // and at least 5 texels on a side.
        int cx = Mathf.Clamp(Mathf.RoundToInt(uv.x * (t.width - 1)), 2, t.width - 3);
        int cy = Mathf.Clamp(Mathf.RoundToInt(uv.y * (t.height - 1)), 2, t.height - 3);
        // The whole pixel array is copied on every call and indexed row-major as y·width + x.
        Color32[] px = t.GetPixels32();
        int r = 0, g = 0, bb = 0, a = 0, n = 0;
        for (int y = cy - 2; y <= cy + 2; y++)
            for (int x = cx - 2; x <= cx + 2; x++)
            {
                Color32 c = px[y * t.width + x];
                r += c.r; g += c.g; bb += c.b; a += c.a; n++;
            }
        // Integer division truncates each mean, e.g. a sum of 3199 over 25 texels gives 127.
        return new Color32((byte)(r / n), (byte)(g / n), (byte)(bb / n), (byte)(a / n));
    }

    static string Rgb(Color32 c) { return "(" + c.r + "," + c.g + "," + c.b + "," + c.a + ")"; }

    /// <summary>
    /// The world point is projected to a pixel and turned back into a ray, so the UV is what the
    /// camera sees at that pixel, found through the engine's own raycast and mask.
    /// </summary>
    bool UvAt(Camera cam, Vector3 world, out Vector2 uv)
    {
        uv = Vector2.zero;
        Ray ray = cam.ScreenPointToRay(cam.WorldToScreenPoint(world));
        if (!paintEngine.PaintRaycast(ray, float.PositiveInfinity, OrientationGizmo.PaintRaycastMask(), out RaycastHit hit))
            return false;
        uv = hit.textureCoord;
        return true;
    }

    /// <summary>Long axes of the quad.</summary>
    static void InPlaneAxes(Bounds b, out Vector3 u, out Vector3 v)
    {
        Vector3 s = b.size;
        // The smallest bounds component is taken as the thickness, with ties going to z first.
        // Example: size (2, 2, 0.01) gives right/up, and (2, 0.01, 2) gives right/forward.
        if (s.z <= s.x && s.z <= s.y) { u = Vector3.right; v = Vector3.up; }
        else if (s.y <= s.x && s.y <= s.z) { u = Vector3.right; v = Vector3.forward; }
        else { u = Vector3.forward; v = Vector3.up; }
    }

    void Restore(DecalSettings s, float radius, float opacity, bool brushActive)
    {
        // Only restore what the test itself overrode — never blanket-write settings the user owns.
        if (Mathf.Approximately(s.radius, testRadius)) s.radius = radius;
        if (Mathf.Approximately(s.opacity, testOpacity)) s.opacity = opacity;
        // Unlike radius and opacity, the active flag is always written back.
        decalBrush.brushActive = brushActive;
        // Bring the viewport sliders back in line with the brush.
        var sliders = Object.FindObjectOfType<ViewportBrushSliders>(true);
        if (sliders != null) sliders.SyncFromBrush();
    }

    /// <summary>
    /// Sets ran as well, so a poller sees a failed run as finished.
    /// </summary>
    void Fail(string why) { ran = true; passed = false; report = "[MaterialOverlapSelfTest] FAIL: " + why; Debug.LogError(report); }

    /// <summary>
    /// Files are named overlap_&lt;name&gt;.png; a failed encode or write is logged as a warning
    /// and does not change the result.
    /// </summary>
    static void SavePng(string dir, string name, Texture2D t)
    {
        try { File.WriteAllBytes(Path.Combine(dir, "overlap_" + name + ".png"), t.EncodeToPNG()); }
        catch (System.Exception e) { Debug.LogWarning("[MaterialOverlapSelfTest] could not write " + name + ": " + e.Message); }
    }

    // ----- procedural test materials (no project assets needed) -----

    void BuildMaterials()
    {
        // Sets get a null asset and a resolution label such as "256px". Metal carries flat albedo,
        // white metallic, flat roughness and a ribbed height with its matching normal map. Grass
        // has no Metallic map, and green carries albedo only.
        const int N = 256;
        if (metalSet == null)
        {
            metalSet = new OnlineMaterialSet { asset = null, resolution = N + "px" };
            float[] ribs = Ribs(N);
            metalSet.maps[PaintChannel.Albedo] = Flat(N, new Color(0.55f, 0.55f, 0.58f, 1f), false, "TestMetal_Albedo");
            metalSet.maps[PaintChannel.Metallic] = Flat(N, Color.white, true, "TestMetal_Metallic");
            metalSet.maps[PaintChannel.Rough] = Flat(N, new Color(0.30f, 0.30f, 0.30f, 1f), true, "TestMetal_Rough");
            metalSet.maps[PaintChannel.Height] = Gray(N, ribs, "TestMetal_Height");
            metalSet.maps[PaintChannel.Normal] = NormalFromHeight(N, ribs, 6f, "TestMetal_Normal");
        }
        if (grassSet == null)
        {
            grassSet = new OnlineMaterialSet { asset = null, resolution = N + "px" };
            float[] noise = Noise(N, 1234);
            grassSet.maps[PaintChannel.Albedo] = GrassAlbedo(N, noise, "TestGrass_Albedo");
            grassSet.maps[PaintChannel.Rough] = Flat(N, new Color(0.90f, 0.90f, 0.90f, 1f), true, "TestGrass_Rough");
            grassSet.maps[PaintChannel.Height] = Flat(N, new Color(0.75f, 0.75f, 0.75f, 1f), true, "TestGrass_Height");
            grassSet.maps[PaintChannel.Normal] = Flat(N, new Color(0.65f, 0.50f, 0.93f, 1f), true, "TestGrass_Normal");
        }
        if (greenSet == null && testSolidGreen)
        {
            greenSet = new OnlineMaterialSet { asset = null, resolution = N + "px" };
            greenSet.maps[PaintChannel.Albedo] = Flat(N, solidGreenColor, false, "TestGreen_Albedo");
        }
    }

    /// <summary>
    /// Data maps pass linear = true, while colour maps stay sRGB; Color-to-Color32 conversion
    /// scales 0..1 to 0..255.
    /// </summary>
    static Texture2D Flat(int n, Color c, bool linear, string name)
    {
        var t = new Texture2D(n, n, TextureFormat.RGBA32, false, linear);
        var px = new Color32[n * n];
        Color32 c32 = c;
        for (int i = 0; i < px.Length; i++) px[i] = c32;
        t.SetPixels32(px); t.Apply(false); t.name = name;
        return t;
    }

    static Texture2D Gray(int n, float[] v, string name)
    {
        var t = new Texture2D(n, n, TextureFormat.RGBA32, false, true);
        var px = new Color32[n * n];
        // Values are clamped to 0..1 before scaling, e.g. 0.5 gives RoundToInt(127.5) = 128.
        for (int i = 0; i < px.Length; i++) { byte g = (byte)Mathf.RoundToInt(Mathf.Clamp01(v[i]) * 255f); px[i] = new Color32(g, g, g, 255); }
        t.SetPixels32(px); t.Apply(false); t.name = name;
        return t;
    }

    static Texture2D GrassAlbedo(int n, float[] noise, string name)
    {
        var t = new Texture2D(n, n, TextureFormat.RGBA32, false, false);
        var px = new Color32[n * n];
        for (int i = 0; i < px.Length; i++)
        {
            float g = noise[i];
            // Noise g in 0..1 maps to green 0.35..0.75; for example, g = 0.5 gives (0.175, 0.55,
            // 0.13).
            Color c = new Color(0.10f + 0.15f * g, 0.35f + 0.40f * g, 0.08f + 0.10f * g, 1f);
            px[i] = c;
        }
        t.SetPixels32(px); t.Apply(false); t.name = name;
        return t;
    }

    static float[] Ribs(int n)
    {
        var a = new float[n * n];
        for (int y = 0; y < n; y++)
            for (int x = 0; x < n; x++)
                a[y * n + x] = 0.5f + 0.5f * Mathf.Sin((x / (float)n) * Mathf.PI * 2f * 16f);
        return a;
    }

    // 3-pass box-blurred uniform noise — a value-noise stand-in for Perlin.
    static float[] Noise(int n, int seed)
    {
        var a = new float[n * n];
        // A fixed seed makes the grass texture identical on every run.
        System.Random rnd = new System.Random(seed);
        for (int i = 0; i < a.Length; i++) a[i] = (float)rnd.NextDouble();
        for (int pass = 0; pass < 3; pass++)
        {
            var b = new float[n * n];
            for (int y = 0; y < n; y++)
                for (int x = 0; x < n; x++)
                {
                    float sum = 0f;
                    for (int dy = -1; dy <= 1; dy++)
                        for (int dx = -1; dx <= 1; dx++)
                            sum += a[((y + dy + n) % n) * n + ((x + dx + n) % n)];
                    b[y * n + x] = sum / 9f;
                }
            a = b;
        }
        return a;
    }

    static Texture2D NormalFromHeight(int n, float[] h, float strength, string name)
    {
        var t = new Texture2D(n, n, TextureFormat.RGBA32, false, true);
        var px = new Color32[n * n];
        for (int y = 0; y < n; y++)
            for (int x = 0; x < n; x++)
            {
                // Central differences with wraparound. Because ribs vary only in x, the y slope is
                // zero. At a rib crest r − l = 0, so the normal is (0,0,1) and is encoded as
                // (128,128,255).
                float l = h[y * n + ((x - 1 + n) % n)], r = h[y * n + ((x + 1) % n)];
                float dn = h[((y - 1 + n) % n) * n + x], up = h[((y + 1) % n) * n + x];
                Vector3 nn = new Vector3(-(r - l) * strength, -(up - dn) * strength, 1f).normalized;
                px[y * n + x] = new Color32(
                    (byte)Mathf.RoundToInt((nn.x * 0.5f + 0.5f) * 255f),
                    (byte)Mathf.RoundToInt((nn.y * 0.5f + 0.5f) * 255f),
                    (byte)Mathf.RoundToInt((nn.z * 0.5f + 0.5f) * 255f), 255);
            }
        t.SetPixels32(px); t.Apply(false); t.name = name;
        return t;
    }
}
