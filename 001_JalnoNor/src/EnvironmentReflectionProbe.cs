/*
 * Renders the current skybox material into a real-time reflection cube and installs that cube as
 * the scene's custom default reflection, restoring the earlier reflection settings on release or
 * destruction. EnvironmentReflectionProbe.Refresh creates a child probe and a half-float cube
 * render texture on demand, saves the prior RenderSettings once, renders, installs, and, when
 * logging is on, schedules a readback one frame later through EnvironmentStateLog.
 * EnvironmentStateLog writes log text about the skybox, the reflection settings and the scene's
 * probes, and averages a corner block of each cube face. ReferenceEnvironmentLoader resolves a
 * file under the project's data folder and passes it to SkyboxBackgroundController.ApplyPanorama,
 * and only in the editor unless builds are allowed. SkyHorizonPainter computes a day or night
 * gradient with a sun or moon disc for six cube faces and writes them to one LayerManager layer,
 * while SkySurfacePart marks sky renderers by component.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using JalnoNor.AssetForge;
using UnityEngine;
using UnityEngine.Rendering;

// Keeps a real-time reflection probe tracking the loaded skybox.
public class EnvironmentReflectionProbe : MonoBehaviour
{
    /// <summary>
    /// Requested face size; Refresh rounds it to the closest power of two and clamps it to
    /// 16..2048, so 300 becomes 256 and 5000 becomes 4096, then 2048.
    /// </summary>
    public int resolution = 256;

    /// <summary>
    /// -1 sets every layer bit, so the probe renders all layers; it is copied to the probe at
    /// creation and again on every Refresh.
    /// </summary>
    public int cullingMask = -1;

    /// <summary>
    /// Gates the info logs and the next-frame cube readback; the non-skybox-shader warning is
    /// logged either way.
    /// </summary>
    public bool logChanges = true;

    // Saved once, the first time this script takes ownership, so Release() restores the exact
    // previous settings instead of hard-coding values.
    private Texture   savedCustomReflection;
    private DefaultReflectionMode savedReflectionMode;
    /// <summary>
    /// True from the first SaveOnce until the next Release; while it is set, later Refresh calls
    /// keep the values saved first and never overwrite them with the cube this script installed.
    /// </summary>
    private bool      saved;

    // Set true by Refresh() once the rendered cube is installed in RenderSettings.
    public bool installed;

    /// <summary>
    /// Created lazily by EnsureProbe as a child object; a probe assigned beforehand is used as it
    /// is, without EnsureProbe's settings.
    /// </summary>
    [HideInInspector] public ReflectionProbe probe;

    /// <summary>
    /// Owned by this component: EnsureTarget replaces it when the face size changes, and
    /// ReleaseTarget destroys it.
    /// </summary>
    [HideInInspector] public RenderTexture cubeTarget;

    /// <summary>
    /// Each call re-renders, because the probe refreshes only via scripting. SaveOnce runs before
    /// RenderSettings are overwritten, so Release can put back what was there before the first
    /// install.
    /// </summary>
    public void Refresh()
    {
        // No skybox means there is nothing to render.
        if (RenderSettings.skybox == null)
        {
            // Releasing here puts back the pre-install settings, so a cleared skybox does not
            // leave the old cube as the scene reflection.
            if (logChanges)
                Debug.Log("[EnvironmentReflectionProbe] Refresh: RenderSettings.skybox is NULL, releasing. Nothing will reflect an environment.");
            Release();
            return;
        }

        // A skybox slot can hold a non-skybox shader, and then Unity silently draws nothing for it.
        Shader sh = RenderSettings.skybox.shader;
        // Only a warning; rendering still goes ahead with whatever material is set.
        if (sh != null && !sh.name.StartsWith("Skybox/") && !sh.name.Contains("Skybox"))
        {
            Debug.LogWarning("[EnvironmentReflectionProbe] RenderSettings.skybox is '" +
                RenderSettings.skybox.name + "' using shader '" + sh.name + "', which is NOT a skybox shader. " +
                "Unity cannot render it as a sky, so reflections will fall back to a default gradient no matter " +
                "what environment is loaded. Clear Lighting > Environment > Skybox Material.");
        }

        EnsureProbe();
        if (probe == null) return;

        SaveOnce();

        // For example, resolution 700 gives ClosestPowerOfTwo 512, which is inside 16..2048 and
        // used as is.
        int face = Mathf.Clamp(Mathf.ClosestPowerOfTwo(resolution), 16, 2048);
        probe.resolution = face;
        probe.cullingMask = cullingMask;

        // With realtime reflection probes off, RenderProbe silently renders nothing.
        if (!QualitySettings.realtimeReflectionProbes)
        {
            QualitySettings.realtimeReflectionProbes = true;
            if (logChanges)
                Debug.Log("[EnvironmentReflectionProbe] QualitySettings.realtimeReflectionProbes was OFF - turning it on. " +
                          "With it off RenderProbe silently renders nothing and every metal reflects black.");
        }

        // Keeps the existing texture when its size still matches, so repeated refreshes at the
        // same size do not reallocate.
        EnsureTarget(face);
        if (cubeTarget == null)
            return;

        // One texture serves as the probe's realtime texture, the RenderProbe target and the
        // global custom reflection.
        probe.realtimeTexture = cubeTarget;
        probe.RenderProbe(cubeTarget);

        RenderSettings.customReflectionTexture   = cubeTarget;
        // Custom mode makes the custom reflection texture the default reflection for objects that
        // no other probe covers.
        RenderSettings.defaultReflectionMode     = DefaultReflectionMode.Custom;
        installed = true;

        if (logChanges) Debug.Log("[EnvironmentReflectionProbe] rendered face=" + probe.resolution +
                  " mips=" + cubeTarget.mipmapCount + " from skybox material '" + RenderSettings.skybox.name +
                  "' shader '" + (RenderSettings.skybox.shader != null ? RenderSettings.skybox.shader.name : "none") +
                  "'; customReflectionTexture is now '" + cubeTarget.name + "' and defaultReflectionMode is Custom.");

        // Coroutines need an active, enabled behaviour, so the readback is skipped when this
        // component is disabled.
        if (logChanges && isActiveAndEnabled) StartCoroutine(SampleNextFrame());
    }

    /// <summary>
    /// Yields past the end of this frame and then one more frame before reading back; cubeTarget is
    /// checked again because it may have been replaced or destroyed meanwhile.
    /// </summary>
    private System.Collections.IEnumerator SampleNextFrame()
    {
        yield return new WaitForEndOfFrame();
        yield return null;
        if (cubeTarget != null)
            EnvironmentStateLog.SampleCube(cubeTarget, "one frame after RenderProbe");
    }

    /// <summary>
    /// Reuses the target only when it exists, has the requested width and still has its GPU
    /// resource; otherwise it is released and rebuilt. ARGBHalf holds HDR values above 1, and mips
    /// are allocated but not generated automatically.
    /// </summary>
    void EnsureTarget(int face)
    {
        if (cubeTarget != null && cubeTarget.width == face && cubeTarget.IsCreated())
            return;
        ReleaseTarget();
        cubeTarget = new RenderTexture(face, face, 16, RenderTextureFormat.ARGBHalf, RenderTextureReadWrite.Linear);
        cubeTarget.name = "EnvironmentReflectionCube";
        cubeTarget.dimension       = TextureDimension.Cube;
        cubeTarget.useMipMap       = true;
        cubeTarget.autoGenerateMips = false;
        cubeTarget.filterMode = FilterMode.Trilinear;
        cubeTarget.wrapMode   = TextureWrapMode.Clamp;
        cubeTarget.Create();
    }

    void ReleaseTarget()
    {
        if (cubeTarget == null)
            return;
        // Clears the global reference before destroying the texture, so RenderSettings is not left
        // pointing at a destroyed object.
        if (RenderSettings.customReflectionTexture == cubeTarget)
            RenderSettings.customReflectionTexture = null;
        cubeTarget.Release();
        Destroy(cubeTarget);
        cubeTarget = null;
    }

    /// <summary>
    /// Restores the saved settings but keeps the probe and the cube, so a later Refresh reuses
    /// them.
    /// </summary>
    public void Release()
    {
        // Nothing was saved since the last release, so RenderSettings stay untouched.
        if (!saved) { installed = false; return; }
        RenderSettings.customReflectionTexture = savedCustomReflection;
        RenderSettings.defaultReflectionMode   = savedReflectionMode;
        saved = false;
        installed = false;
        if (logChanges) Debug.Log("[EnvironmentReflectionProbe] released.");
    }

    void SaveOnce()
    {
        if (saved) return;
        savedCustomReflection = RenderSettings.customReflectionTexture;
        savedReflectionMode   = RenderSettings.defaultReflectionMode;
        saved = true;
    }

    /// <summary>
    /// Builds a realtime probe that renders only when Refresh asks, with all six faces in one
    /// render, HDR and a skybox clear.
    /// </summary>
    void EnsureProbe()
    {
        if (probe != null) return;
        GameObject go = new GameObject("EnvironmentReflectionProbe");
        go.transform.SetParent(transform, false);
        probe = go.AddComponent<ReflectionProbe>();

        probe.mode            = ReflectionProbeMode.Realtime;
        probe.refreshMode     = ReflectionProbeRefreshMode.ViaScripting;       // re-rendered on Refresh()
        probe.timeSlicingMode = ReflectionProbeTimeSlicingMode.NoTimeSlicing;  // all faces in one render
        probe.clearFlags      = ReflectionProbeClearFlags.Skybox;
        probe.cullingMask     = cullingMask;
        probe.hdr             = true;
        probe.boxProjection   = false;
        // The 100000-unit box makes the probe's volume cover practically the whole scene;
        // importance 0 lets probes with higher importance win where they overlap.
        probe.size            = Vector3.one * 100000f;
        probe.importance      = 0;
        probe.intensity       = 1f;
    }

    /// <summary>
    /// Restores the settings first, then destroys the cube; ReleaseTarget also clears
    /// customReflectionTexture if it still points at the cube, which matters when nothing had been
    /// saved.
    /// </summary>
    void OnDestroy()
    {
        Release();
        ReleaseTarget();
    }
}
/// <summary>Dumps the whole environment / probe state in one place.</summary>
public static class EnvironmentStateLog
{
    /// <summary>
    /// Builds one multi-line string and logs it with a single Debug.Log; when labels the moment of
    /// the dump.
    /// </summary>
    public static void Dump(string when)
    {
        System.Text.StringBuilder b = new System.Text.StringBuilder();
        b.Append("[EnvironmentStateLog] ").Append(when).Append("\n");

        Material sky = RenderSettings.skybox;
        b.Append("  RenderSettings.skybox = ")
         .Append(sky != null ? sky.name : "NULL")
         .Append(sky != null && sky.shader != null ? " shader '" + sky.shader.name + "'" : "")
         .Append("\n");

        b.Append("  ambientMode=").Append(RenderSettings.ambientMode)
         .Append(" defaultReflectionMode=").Append(RenderSettings.defaultReflectionMode)
         .Append(" defaultReflectionResolution=").Append(RenderSettings.defaultReflectionResolution)
         .Append(" reflectionIntensity=").Append(RenderSettings.reflectionIntensity.ToString("0.00"))
         .Append("\n");

        b.Append("  customReflectionTexture = ").Append(Describe(RenderSettings.customReflectionTexture)).Append("\n");
        b.Append("  ReflectionProbe.defaultTexture = ").Append(Describe(ReflectionProbe.defaultTexture)).Append("\n");

        // FindObjectsOfType searches the loaded scenes on every call and skips inactive objects by
        // default, so disabled probes are not counted.
        ReflectionProbe[] probes = UnityEngine.Object.FindObjectsOfType<ReflectionProbe>();
        b.Append("  scene ReflectionProbes = ").Append(probes.Length).Append("\n");
        for (int i = 0; i < probes.Length; i++)
        {
            ReflectionProbe p = probes[i];
            b.Append("    [").Append(i).Append("] '").Append(p.name).Append("' mode=").Append(p.mode)
             .Append(" refresh=").Append(p.refreshMode).Append(" res=").Append(p.resolution)
             .Append(" cullingMask=").Append(p.cullingMask).Append(" clear=").Append(p.clearFlags)
             .Append(" realtimeTexture=").Append(Describe(p.realtimeTexture))
             .Append(" bakedTexture=").Append(Describe(p.bakedTexture))
             .Append("\n");
        }

        Debug.Log(b.ToString());
    }

    /// <summary>
    /// Returns "NULL" for null; otherwise name, width and mip count, then the format for a Cubemap,
    /// the dimension and format for a RenderTexture, or else the type name, for example
    /// "'EnvironmentReflectionCube' 256px mips=9 RenderTexture Cube ARGBHalf".
    /// </summary>
    static string Describe(Texture t)
    {
        if (t == null) return "NULL";
        Cubemap cm = t as Cubemap;
        RenderTexture rt = t as RenderTexture;
        return "'" + t.name + "' " + t.width + "px mips=" + t.mipmapCount +
               (cm != null ? " Cubemap " + cm.format
                : (rt != null ? " RenderTexture " + rt.dimension + " " + rt.format
                   : " " + t.GetType().Name));
    }

    /// <summary>Reads an 8x8 block of each face of a render-texture cubemap and logs its average
    /// colour, so a log can tell a missing texture from a black one.</summary>
    public static void SampleCube(Texture cube, string label)
    {
        // Only a RenderTexture can be bound as a render target for ReadPixels, so other textures
        // are just described.
        RenderTexture rt = cube as RenderTexture;
        if (rt == null)
        {
            Debug.Log("[EnvironmentStateLog] SampleCube " + label + ": not a RenderTexture (" + Describe(cube) + "), cannot read back.");
            return;
        }

        // An 8x8 float, linear buffer: each face contributes only the 64 pixels of its block at
        // the origin corner, not the whole face.
        Texture2D readback = new Texture2D(8, 8, TextureFormat.RGBAFloat, false, true);
        RenderTexture prev = RenderTexture.active;

        System.Text.StringBuilder b = new System.Text.StringBuilder();
        b.Append("[EnvironmentStateLog] SampleCube ").Append(label).Append(" '").Append(rt.name).Append("' ").Append(rt.width).Append("px\n");

        string[] faceNames = new string[] { "+X", "-X", "+Y", "-Y", "+Z", "-Z" };
        for (int f = 0; f < 6; f++)
        {
            // Binds mip 0 of face f; the cast relies on CubemapFace running 0..5 from PositiveX to
            // NegativeZ, the same order as faceNames.
            Graphics.SetRenderTarget(rt, 0, (CubemapFace)f);
            // ReadPixels copies from whichever render target is active, which is the face just
            // bound.
            readback.ReadPixels(new Rect(0, 0, 8, 8), 0, 0);
            readback.Apply();
            Color[] px = readback.GetPixels();

            float r = 0f, g = 0f, bl = 0f;
            for (int i = 0; i < px.Length; i++) { r += px[i].r; g += px[i].g; bl += px[i].b; }
            // Divides by 64, giving the mean of the block; an all-zero result means the face
            // rendered black.
            r /= px.Length; g /= px.Length; bl /= px.Length;

            b.Append("    ").Append(faceNames[f]).Append(" avg rgb = ")
             .Append(r.ToString("0.0000")).Append(", ")
             .Append(g.ToString("0.0000")).Append(", ")
             .Append(bl.ToString("0.0000")).Append("\n");
        }

        // Puts back the render target that was active on entry, so later rendering is not left
        // drawing into the cube.
        RenderTexture.active = prev;
        Object.Destroy(readback);
        Debug.Log(b.ToString());
    }
}

/// <summary>Loads a reference environment panorama straight off disk and hands it to
/// SkyboxBackgroundController.ApplyPanorama.</summary>
public class ReferenceEnvironmentLoader : MonoBehaviour
{
    /// <summary>
    /// When false, Available and Load refuse to run outside the editor.
    /// </summary>
    public bool allowInBuilds = false;

    public SkyboxBackgroundController skyboxBackground;

    public bool loaded;

    /// <summary>
    /// Taken relative to Application.dataPath by ResolvedPath.
    /// </summary>
    public string relativePath = "_TestImages~/EpicQuadPanorama_CC+EV1.HDR";

    public bool loadOnStart = true;
    public bool logResult = true;

    [HideInInspector] public string lastResult = "not attempted";

    public string ResolvedPath()
    {
        // Path.Combine may use backslashes on Windows; the Replace turns them into '/', so the
        // path looks the same on every platform.
        return Path.Combine(Application.dataPath, relativePath).Replace('\\', '/');
    }

    public bool Available()
    {
        if (!allowInBuilds && !Application.isEditor) return false;
        return File.Exists(ResolvedPath());
    }

    /// <summary>
    /// Invoke with zero delay runs Load later rather than inside Start.
    /// </summary>
    void Start()
    {
        if (!loadOnStart) { Set("skipped: loadOnStart is off"); return; }
        // Deferred so other Start() methods have already run.
        Invoke("Load", 0f);
    }

    /// <summary>
    /// Checks run in order (controller wired, editor or allowed build, file exists); each early
    /// exit records its reason in lastResult.
    /// </summary>
    public void Load()
    {
        if (skyboxBackground == null) { Set("skipped: no SkyboxBackgroundController wired"); return; }
        if (!allowInBuilds && !Application.isEditor) { Set("skipped: editor only, and this is a build"); return; }

        string path = ResolvedPath();
        if (!File.Exists(path)) { Set("skipped: no reference file at " + path); return; }

        skyboxBackground.ApplyPanorama(path);

        // loaded mirrors the controller's active flag after the call, so a declined panorama
        // leaves it false.
        loaded = skyboxBackground.active;
        Set(loaded ? "loaded " + Path.GetFileName(path) : "ApplyPanorama declined " + Path.GetFileName(path));
    }

    /// <summary>
    /// Stores the outcome for inspection and logs it when logResult is on.
    /// </summary>
    void Set(string result) { lastResult = result; if (logResult) Debug.Log("[ReferenceEnvironmentLoader] " + result); }
}

/// <summary>Paints a day or night sky - a hemisphere gradient with a sun or moon disc - onto the
/// six faces of the paintable skybox's base layer.</summary>
public class SkyHorizonPainter : MonoBehaviour
{
    [Tooltip("Wired from LayerManager.")]
    public LayerManager layerManager;

    [Tooltip("Wired from StatusBar. Optional - only the report line uses it.")]
    public StatusBarController statusBar;

    /// <summary>
    /// BuildFace uses at least 16 pixels per side, whatever this holds.
    /// </summary>
    public int textureSize = 1024;

    /// <summary>Degrees above the horizon of the disc's CENTRE.</summary>
    public float discElevationDeg = 45f;

    public Color dayZenith = new Color(0.20f, 0.45f, 0.85f);
    public Color dayHorizonColor = new Color(0.72f, 0.84f, 0.97f);
    public Color dayGround = new Color(0.42f, 0.30f, 0.19f);
    public Color sunColor = new Color(1f, 0.96f, 0.82f);
    public float sunRadiusDeg = 4.5f;

    public Color nightZenith = new Color(0.010f, 0.015f, 0.050f);
    public Color nightHorizonColor = new Color(0.06f, 0.075f, 0.14f);
    public Color nightGround = new Color(0.10f, 0.10f, 0.11f);

    public Color moonColor = new Color(0.92f, 0.93f, 0.90f);
    public float moonRadiusDeg = 3.5f;

    /// <summary>
    /// The layer that SetLayerTexturePerSubmesh receives all six faces on.
    /// </summary>
    public int baseLayerIndex = 0;

    public void ApplyDay() { Apply(true); }
    public void ApplyNight() { Apply(false); }

    /// <summary>
    /// The disc direction always lies in the Y/-Z plane: at 45 degrees it is (0, 0.707, -0.707).
    /// Built textures are destroyed once handed to the layer manager.
    /// </summary>
    public void Apply(bool day)
    {
        if (layerManager == null || !layerManager.HasLayers())
        {
            Report("Horizon: no paintable skybox is loaded.", true);
            return;
        }

        Color zenith = day ? dayZenith : nightZenith;
        Color horizon = day ? dayHorizonColor : nightHorizonColor;
        Color ground = day ? dayGround : nightGround;
        Color disc = day ? sunColor : moonColor;

        float discRadius = (day ? sunRadiusDeg : moonRadiusDeg) * Mathf.Deg2Rad;
        float elev = discElevationDeg * Mathf.Deg2Rad;
        Vector3 discDir = new Vector3(0f, Mathf.Sin(elev), -Mathf.Cos(elev));

        var textures = new List<Texture>(6);
        var built = new List<Texture2D>(6);
        for (int face = 0; face < 6; face++)
        {
            Texture2D t = BuildFace((CubeFace)face, zenith, horizon, ground, disc, discDir,
                                    discRadius, day);
            built.Add(t);
            textures.Add(t);
        }
        layerManager.SetLayerTexturePerSubmesh(baseLayerIndex, textures);
        for (int i = 0; i < built.Count; i++) Destroy(built[i]);

        Report(day
            ? "Day horizon applied - sun 45 degrees above north (Front)."
            : "Night horizon applied - moon 45 degrees above north (Front).", false);
    }

    /// <summary>Builds one face: a hemisphere gradient, with a soft disc composited where the
    /// face's direction falls inside it.</summary>
    public Texture2D BuildFace(CubeFace face, Color zenith, Color horizon, Color ground, Color disc, Vector3 discDir, float discRad, bool day)
    {
        // step = 1/(n-1) makes u and v run exactly from 0 to 1 across the face edges; for n =
        // 1024, x = 1023 gives u = 1.
        int n = Mathf.Max(16, textureSize);
        Texture2D tex = new Texture2D(n, n, TextureFormat.RGBA32, false);
        Color32[] pixels = new Color32[n * n];

        float step = 1f / (n - 1);
        // Disc falloff: full strength out to `core`, fading to nothing at `edge`.
        float core = discRad * 0.9f;
        float edge = discRad * 1.1f;
        // Wider, fainter halo around the disc.
        float halo = discRad * (day ? 5f : 3f);
        float haloStrength = day ? 0.35f : 0.2f;

        for (int y = 0; y < n; y++)
        {
            float v = y * step;
            int row = y * n;
            for (int x = 0; x < n; x++)
            {
                float u = x * step;
                // The face point for (u, v) is normalised into the direction whose sky colour this
                // pixel takes.
                Vector3 dir = MeshBuild.CubeFaceCorner(face, u, v, 2f).normalized;

                Color c;
                if (dir.y < 0f)
                {
                    // Below the horizon is ground, deepening with depth.
                    float k = -dir.y;
                    // k runs 0..1 with depth; straight down gives 0.75 times the ground colour.
                    // Multiplying scales alpha as well, so alpha is reset to 1.
                    c = Color.Lerp(ground, ground * 0.75f, k);
                    c.a = 1f;
                }
                else
                {
                    // Zenith/horizon blend with a sqrt falloff.
                    float t = Mathf.Sqrt(Mathf.Clamp01(dir.y));
                    c = Color.Lerp(horizon, zenith, t);

                    // Angular distance from the disc centre; the disc is drawn only in the sky half.
                    float ang = Vector3.Angle(dir, discDir) * Mathf.Deg2Rad;
                    if (ang < halo)
                    {
                        // Smoothstep from 1 at the core to 0 at the edge; for the 4.5-degree sun,
                        // core is 4.05, edge 4.95 and halo 22.5 degrees.
                        float core01 = Mathf.Clamp01((edge - ang) / (edge - core));
                        core01 = core01 * core01 * (3f - 2f * core01);
                        // Cubic halo, capped at haloStrength: halfway between core and halo the
                        // ring is 0.5^3 x 0.35 = 0.044; the stronger of disc and ring wins.
                        float ring01 = Mathf.Clamp01(1f - (ang - core) / (halo - core));
                        ring01 = ring01 * ring01 * ring01 * haloStrength;
                        float strength = Mathf.Max(core01, ring01);
                        c = Color.Lerp(c, disc, strength);
                    }
                    c.a = 1f;
                }
                // The implicit Color to Color32 conversion clamps each channel to 0..255.
                pixels[row + x] = c;
            }
        }

        tex.SetPixels32(pixels);
        // Uploads the pixels; the texture was created without a mip chain, so none are built.
        tex.Apply(false);
        return tex;
    }

    void Report(string message, bool isError)
    {
        if (isError) Debug.LogWarning("[SkyHorizonPainter] " + message);
        else Debug.Log("[SkyHorizonPainter] " + message);
        // The status bar is optional; messages always go to the log.
        if (statusBar != null) statusBar.SetStatus(message);
    }
}

/// <summary>Marker for a renderer that is the sky of this scene, so it can be recognised by
/// component instead of by a name or colour substring.</summary>
public class SkySurfacePart : MonoBehaviour
{
    /// <summary>
    /// Lets the marker stay on an object while being switched off.
    /// </summary>
    public bool isSkySurface = true;

    /// <summary>
    /// True only when the component is present and its flag is set; a null object gives false.
    /// </summary>
    public static bool IsSkySurface(GameObject go)
    {
        if (go == null) return false;
        SkySurfacePart part = go.GetComponent<SkySurfacePart>();
        return part != null && part.isSkySurface;
    }

    /// <summary>
    /// Checks the object the paint manager paints on, through the GameObject overload.
    /// </summary>
    public static bool IsSkySurface(XDPaint.PaintManager pm)
    {
        if (pm == null) return false;
        return IsSkySurface(pm.ObjectForPainting);
    }

    public static bool IsSkySurface(Renderer rend)
    {
        if (rend == null) return false;
        return IsSkySurface(rend.gameObject);
    }
}
