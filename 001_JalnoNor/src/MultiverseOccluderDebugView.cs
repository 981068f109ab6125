/*
 * Shows a debug view of the occluder depth map when F8 is pressed, turning it on and off through
 * SetShow, which calls OnShowChanged only when the state really changes. While the view is shown,
 * Update runs Sample and then ProbeCursor, but never more often than every sampleInterval seconds.
 * Sample copies a smaller version of the map back to the CPU. It counts how many texels are empty,
 * finds the depth range, and builds a greyscale preview. ProbeCursor reads the map under the
 * cursor, both as it is and flipped vertically, and compares each value with a physics raycast,
 * and it can ask the occluder to correct its flip. OnGUI draws the preview and both reports, and
 * OnDestroy frees the three textures the class owns.
 */
using UnityEngine;
using UnityEngine.InputSystem;

/// <summary>
/// Debug view (F8) for the Multiverse occluder depth map: a downsampled preview with coverage and depth-range
/// statistics, and a cursor probe that checks whether the map's vertical orientation matches the lookup,
/// optionally correcting it.
/// </summary>
public class MultiverseOccluderDebugView : MonoBehaviour
{
    public MultiverseOccluderDepth occluder;
    public string toggleKeyName = "F8";
    public bool show;
    public float previewHeightFraction = 0.35f;
    public float sampleInterval = 0.5f;
    public System.Action<bool> OnShowChanged;

    /// <summary>
    /// A value of -1 means no sample has been taken yet. nearestDepth goes back to -1 whenever
    /// every texel is empty.
    /// </summary>
    public float percentEmpty = -1f;
    public float nearestDepth = -1f;
    public float furthestDepth = -1f;
    public string summary = "not sampled yet";
    public bool calibrated;

    // Alignment, probed at the cursor: what depth the map ACTUALLY holds under it, against the real scene depth there.
    public float cursorMapDepth = -1f;
    public float cursorRealDepth = -1f;
    public string alignment = "not sampled yet";
    /// <summary>
    /// This is the largest absolute difference between the map depth and the raycast depth that
    /// still counts as a match.
    /// </summary>
    public float alignTolerance = 0.05f;
    public bool autoCalibrateFlip = true;

    Texture2D readback;
    Texture2D preview;
    Texture2D probe;
    /// <summary>
    /// This is measured in unscaled time, so pausing or slowing Time.timeScale does not stop the
    /// sampling.
    /// </summary>
    float nextSampleTime;

    public void SetShow(bool on)
    {
        if (show == on) return;
        show = on;
        if (OnShowChanged != null) OnShowChanged.Invoke(on);
    }

    void Update()
    {
        Keyboard kb = Keyboard.current;
        if (kb != null && kb.f8Key.wasPressedThisFrame) SetShow(!show);

        if (!show) return;

        // Passing true lets the search also find an occluder on an inactive object.
        if (occluder == null) occluder = FindObjectOfType<MultiverseOccluderDepth>(true);
        if (occluder == null || occluder.depthMap == null)
        {
            summary = "no depth map yet";
            return;
        }
        if (Time.unscaledTime < nextSampleTime) return;
        // With the default of 0.5, sampling happens twice a second. A zero or negative interval is
        // raised to 0.05, so there are at most 20 rounds of GPU readback per second.
        nextSampleTime = Time.unscaledTime + Mathf.Max(0.05f, sampleInterval);
        Sample();
        ProbeCursor();
    }

    // Reads the map at the cursor both as-is and vertically flipped, and compares each with the real surface depth there.
    public void ProbeCursor()
    {
        cursorMapDepth = -1f;
        cursorRealDepth = -1f;

        // This uses the occluder's own view camera if it has one, and falls back to Camera.main
        // otherwise.
        Camera cam = occluder.viewCamera != null ? occluder.viewCamera : Camera.main;
        RenderTexture map = occluder.depthMap;
        if (cam == null || map == null) { alignment = "no camera or map"; return; }

        Vector2 mouse = PointerInput.Position();
        RaycastHit scene;
        if (!Physics.Raycast(cam.ScreenPointToRay(mouse), out scene))
        {
            alignment = "cursor is not over the model - point at it";
            return;
        }
        // Depth along the camera's forward axis, the same measure the map stores.
        cursorRealDepth = Vector3.Dot(scene.point - cam.transform.position, cam.transform.forward);

        Rect vr = cam.pixelRect;
        // The mouse is turned into a 0..1 fraction of the camera's pixelRect, with a divisor of at
        // least 1. For example, with x 0, width 1920 and mouse.x 480, u is 0.25.
        float u = (mouse.x - vr.x) / Mathf.Max(1f, vr.width);
        float v = (mouse.y - vr.y) / Mathf.Max(1f, vr.height);
        if (u < 0 || u > 1 || v < 0 || v > 1) { alignment = "cursor is outside the viewport"; return; }

        float read = ReadDepthAt(map, u, v);
        float flip = ReadDepthAt(map, u, 1f - v);

        // The reported map depth follows whichever orientation the occluder's shader is using now.
        bool flipped = occluder.ShaderFlipValue() > 0.5f;
        cursorMapDepth = flipped ? flip : read;

        // Texels at or above 1e8 count as empty, so an empty read can never match.
        bool readMatches = read < 100000000f && Mathf.Abs(read - cursorRealDepth) <= alignTolerance;
        bool flipMatches = flip < 100000000f && Mathf.Abs(flip - cursorRealDepth) <= alignTolerance;
        // If both reads match, or neither does, the orientation cannot be decided, so nothing is
        // changed.
        if (readMatches == flipMatches)
        {
            alignment = (readMatches ? "AMBIGUOUS" : "NEITHER FLIP MATCHES") + ": surface at " + cursorRealDepth.ToString("0.000")
                        + " m, map reads " + DepthText(read) + " unflipped and " + DepthText(flip) + " flipped."
                        + (readMatches
                            ? " Cursor is too near the vertical center to tell them apart - move it towards the top or bottom of the model."
                            : " So this is NOT a vertical flip. Look at the horizontal axis, the viewport rect, or whether this submesh is submitted at all.");
            return;
        }

        bool mapNeedsFlip = flipMatches;
        // The wanted flag combines the platform's UV origin and the measured mismatch as an XOR.
        // For example, if UVs start at the top and the unflipped read matches, wantedFlipY is
        // true.
        bool wantedFlipY = SystemInfo.graphicsUVStartsAtTop != mapNeedsFlip;
        if (occluder.flipY == wantedFlipY)
        {
            alignment = "ALIGNED: map " + cursorMapDepth.ToString("0.000") + " m vs surface " + cursorRealDepth.ToString("0.000")
                        + " m. The map and the lookup are both good, so a paint-through is the READER's fault (occUV, _CamV or the bias), not this map's.";
            return;
        }

        if (autoCalibrateFlip)
        {
            occluder.CalibrateFlip(PointerInput.Position(), scene.point);
            // calibrated copies whatever the occluder reports after calibrating, so it can still
            // be false.
            calibrated = occluder.flipCalibrated;
            alignment = "WAS MIRRORED - CORRECTED. " + occluder.flipCalibrationNote
                        + ". Occlusion was being applied UPSIDE DOWN, so the brush was blocked over empty space and free to paint straight through the model. The brush now measures this itself on its first dab, so it stays corrected without this overlay being open.";
            return;
        }

        alignment = "MIRRORED: the flipped lookup matches the surface and the current one does not. Set MultiverseOccluderDepth.flipY to "
                    + wantedFlipY.ToString() + ", or turn on autoCalibrateFlip.";
    }

    public void Sample()
    {
        RenderTexture map = occluder.depthMap;

        // Downsample to an eighth of the map, between 8 and 256 pixels per side.
        int sw = Mathf.Clamp(map.width / 8, 8, 256);
        int sh = Mathf.Clamp(map.height / 8, 8, 256);
        // The readback texture is created again only when the target size changes.
        if (readback == null || readback.width != sw || readback.height != sh)
        {
            if (readback != null) Destroy(readback);
            readback = new Texture2D(sw, sh, TextureFormat.RFloat, false, true);
            readback.hideFlags = HideFlags.HideAndDontSave;
        }

        // The temporary target is released after ReadPixels. The active render target from before
        // is put back so other rendering is not affected.
        RenderTexture small = RenderTexture.GetTemporary(sw, sh, 0, RenderTextureFormat.RFloat, RenderTextureReadWrite.Linear);
        small.filterMode = FilterMode.Point;
        Graphics.Blit(map, small);
        RenderTexture prev = RenderTexture.active;
        RenderTexture.active = small;
        readback.ReadPixels(new Rect(0f, 0f, sw, sh), 0, 0, false);
        readback.Apply(false);
        RenderTexture.active = prev;
        RenderTexture.ReleaseTemporary(small);

        Color[] px = readback.GetPixels();
        var count = 0;
        // near starts at MaxValue and far starts at 0, and empty texels are skipped, so the two
        // only describe real depths.
        float near = float.MaxValue, far = 0f;
        for (int i = 0; i < px.Length; i++)
        {
            float col = px[i].r;
            if (col >= 100000000f) { count++; continue; }
            if (col < near) near = col;
            if (col > far) far = col;
        }

        percentEmpty = 100f * count / Mathf.Max(1, px.Length);
        nearestDepth = near == float.MaxValue ? -1f : near;
        furthestDepth = far;
        BuildPreview(px, sw, sh, near, far);

        // Anything above 99.5 percent empty is treated as an empty map.
        if (percentEmpty > 99.5f)
        {
            summary = "MAP IS EMPTY - nothing was drawn into it, so NOTHING OCCLUDES. The brush will paint through the whole model. Occluders submitted: " + occluder.lastOccluderCount;
        }
        else
        {
            summary = percentEmpty.ToString("0.0") + " percent empty, depths " + nearestDepth.ToString("0.000")
                      + " to " + furthestDepth.ToString("0.000") + " m"
                      + ", submitted " + occluder.lastOccluderCount
                      + ", " + (occluder.twoSidedOccluders ? "2-sided" : "backface only");
        }
    }

    /// <summary>Depth at a 0..1 viewport point - point sampling at the source resolution, so a hairline occluder is read whole.</summary>
    public float ReadDepthAt(RenderTexture map, float u, float v)
    {
        // A single reusable 1x1 linear float texture holds one texel at a time.
        if (probe == null)
        {
            probe = new Texture2D(1, 1, TextureFormat.RFloat, false, true);
            probe.hideFlags = HideFlags.HideAndDontSave;
        }
        // The clamp keeps u = 1 inside the map. For example, with width 1024, floor(1024) is
        // pulled back to column 1023.
        int x = Mathf.Clamp(Mathf.FloorToInt(u * map.width), 0, map.width - 1);
        int y = Mathf.Clamp(Mathf.FloorToInt(v * map.height), 0, map.height - 1);
        RenderTexture prev = RenderTexture.active;
        RenderTexture.active = map;
        probe.ReadPixels(new Rect(x, y, 1, 1), 0, 0, false);
        probe.Apply(false);
        RenderTexture.active = prev;
        return probe.GetPixel(0, 0).r;
    }

    public static string DepthText(float d)
    {
        return d >= 100000000f ? "empty" : d.ToString("0.000") + " m";
    }

    // White = nearest, black = empty, and everything between ramps with depth.
    void BuildPreview(Color[] px, int sw, int sh, float near, float far)
    {
        if (preview == null || preview.width != sw || preview.height != sh)
        {
            if (preview != null) Destroy(preview);
            preview = new Texture2D(sw, sh, TextureFormat.RGBA32, false);
            preview.hideFlags = HideFlags.HideAndDontSave;
            preview.filterMode = FilterMode.Point;      // keep the silhouette hard - do not blur the check
        }

        // range is false when every texel is empty or all depths are equal. In that case t stays
        // at 0 and every filled texel is drawn white.
        bool range = near < float.MaxValue && far > near + 1e-6f;
        Color[] outPx = new Color[px.Length];
        for (int i = 0; i < px.Length; i++)
        {
            float d = px[i].r;
            if (d >= 100000000f)
            {
                outPx[i] = Color.black;                 // hole = black, so gaps do not hide
                continue;
            }
            float t = range ? Mathf.InverseLerp(near, far, d) : 0f;
            // The shade goes from 1.0 at t = 0 to 0.25 at t = 1, so t = 0.5 gives 0.625.
            float shade = Mathf.Lerp(1f, 0.25f, t);     // mid-grey floor so far depth is still distinguishable from the hole
            outPx[i] = new Color(shade, shade, shade, 1f);
        }
        preview.SetPixels(outPx);
        preview.Apply(false);
    }

    void OnGUI()
    {
        if (!show) return;

        GUIStyle textOnly = new GUIStyle(GUI.skin.box);
        textOnly.alignment = TextAnchor.UpperLeft;
        textOnly.wordWrap = true;

        // The preview height is a clamped share of the screen, and its width keeps the screen's
        // aspect ratio. For example, 0.35 of 1080 is 378 high, and 378 × 1920/1080 is 672 wide.
        float h = Screen.height * Mathf.Clamp(previewHeightFraction, 0.1f, 0.9f);
        float w = h * (Screen.width / (float)Mathf.Max(1, Screen.height));
        Rect previewRect = new Rect(10f, 10f, w, h);
        if (preview != null)
        {
            // Drawn with flipped texture coordinates.
            GUI.DrawTextureWithTexCoords(previewRect, preview, new Rect(0f, 1f, 1f, -1f), false);
            GUI.Box(previewRect, GUIContent.none);      // border, so it reads as its own window
        }

        string report = "Multiverse occluder depth (" + toggleKeyName + " to hide)\n"
                        + summary
                        + "\n\nCURSOR PROBE (point at the model):\n" + alignment;

        // The report sits 4 pixels below the preview. It is at least 520 pixels wide and 132
        // pixels tall, so the text wraps inside a fixed box.
        GUI.Box(new Rect(10f, previewRect.yMax + 4f, Mathf.Max(w, 520f), 132f), report, textOnly);
    }

    /// <summary>
    /// All three textures use HideAndDontSave, so they have to be destroyed here by hand.
    /// </summary>
    void OnDestroy()
    {
        if (readback != null) Destroy(readback);
        if (preview != null) Destroy(preview);
        if (probe != null) Destroy(probe);
    }
}
