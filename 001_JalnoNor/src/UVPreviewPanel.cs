using System.Collections.Generic;
using JalnoNor.PBR;
using UnityEngine;
using UnityEngine.UI;
using XDPaint;

// Displays a live composite preview of the baked texture with optional wireframe
// overlay - ScreenPointToUV is the core hit-test for painting.
public class UVPreviewPanel : MonoBehaviour
{
    public RawImage textureDisplay;
    public RawImage wireframeOverlay;
    public Text submeshLabel;
    public PaintEngine paintEngine;
    public UVPanController panController;
    public int currentSubmeshIndex;

    // Per-channel display: NONE shows the Albedo/MAIN composite; anything else
    // displays that channel's ChannelManager result, or a neutral swatch when unavailable.
    public PaintChannel displayChannel = PaintChannel.NONE;
    // UV set the preview / wireframe / mask-export uses (0..7). Defaults to XD's UV0.
    public int uvChannel = 0;
    private int wireframeResolution = 512;
    private Color wireframeColor = new Color(0f, 1f, 0f, 0.9f);
    private Color wireframeOutlineColor = new Color(0f, 0f, 0f, 0.9f);
    private Color backgroundColor = new Color(0f, 0f, 0f, 0f);
    public bool wireframeVisible;
    private Texture2D wireframeTexture;
    private Mesh currentMesh;
    private Color32[] clearPixelCache;
    private Dictionary<PaintChannel, Texture2D> neutralSwatches;

    // Shows the preview for the given mesh and submesh.
    public void ShowPreview(Mesh mesh, int submeshIndex)
    {
        currentMesh = mesh;
        currentSubmeshIndex = submeshIndex;
        RefreshCurrent();
    }

    // Jumps directly to an absolute submesh index. No-op when there's no
    // loaded mesh. Clamps to the last valid submesh if out of range.
    public void GoToSubmesh(int index)
    {
        if (paintEngine == null)
            return;

        int count = paintEngine.GetSubmeshCount();
        if (count <= 0)
            return;

        // The clamp also covers negative input, so GoToSubmesh(-5) selects submesh 0.
        currentSubmeshIndex = Mathf.Clamp(index, 0, count - 1);
        RefreshCurrent();
    }

    // Advances to the next submesh (wrapping) and refreshes the preview.
    public void NextSubmesh()
    {
        if (paintEngine == null)
            return;

        int count = paintEngine.GetSubmeshCount();
        if (count <= 0)
            return;

        // If the index is already beyond a count that has shrunk, the modulo still brings it back
        // into 0..count-1.
        currentSubmeshIndex = (currentSubmeshIndex + 1) % count;
        RefreshCurrent();
    }

    // Steps back to the previous submesh (wrapping), and refreshes the preview.
    public void PrevSubmesh()
    {
        if (paintEngine == null)
            return;

        int count = paintEngine.GetSubmeshCount();
        if (count <= 0)
            return;

        // Wraps to the last submesh, so from 0 with count 4 the index becomes 3.
        currentSubmeshIndex--;
        if (currentSubmeshIndex < 0)
            currentSubmeshIndex = count - 1;

        RefreshCurrent();
    }

    // Re-syncs the preview with currentSubmeshIndex's mesh/submesh from the
    // PaintEngine (needed after a manual currentSubmeshIndex change) and
    // repaints the preview + label.
    private void RefreshCurrent()
    {
        // The wireframe is regenerated only while visible; turning it on later goes through here
        // again, so a hidden overlay can be stale without harm.
        if (wireframeVisible && ResolveCurrent(out Mesh m, out int sm))
            GenerateWireframeTexture(m, sm);  // RENDER mesh's UVs + PAINT's submesh
        UpdateTextureDisplay();
        UpdateLabel();
    }

    // Toggles the wireframe overlay on/off, regenerating the texture when
    // turning it on while a mesh is already loaded.
    public void SetWireframeVisible(bool visible)
    {
        wireframeVisible = visible;
        if (wireframeOverlay != null)
            wireframeOverlay.enabled = visible;
        if (visible)
            RefreshCurrent(); // honors the current UV channel
    }

    // Which UV channel the preview, wireframe and mask export use (0 = XD's UV0,
    // the invert-safe default). Clamped 0..7; refreshes the wireframe if shown.
    public void SetUVChannel(int channel)
    {
        // Clamping comes before the equality check, so asking for 9 while already on 7 does
        // nothing.
        channel = Mathf.Clamp(channel, 0, 7);
        if (uvChannel == channel)
            return;
        uvChannel = channel;
        RefreshCurrent();
    }

    // Current RENDER mesh, so bake/display/wireframe/export share ONE UV + submesh.
    public bool GetCurrentMesh(out Mesh mesh, out int localSubmesh)
    {
        return ResolveCurrent(out mesh, out localSubmesh);
    }

    // Resolve current mesh + LOCAL submesh from paintEngine.
    private bool ResolveCurrent(out Mesh mesh, out int localSubmesh)
    {
        // Falls back to the cached mesh with submesh 0 when no PaintManager resolves. The method
        // returns true whenever any mesh is known, so callers must still range-check the submesh.
        mesh = currentMesh;
        localSubmesh = 0;
        if (paintEngine == null)
            return mesh != null;
        PaintManager manager = paintEngine.GetPaintManagerByIndex(currentSubmeshIndex);
        if (manager == null)
            return mesh != null;
        Mesh pm = PaintEngine.GetPaintManagerMesh(manager);
        if (pm != null)
        {
            mesh = pm;            // RENDER mesh owns UVs + triangles
            // Caches the render mesh so a later fallback (when the manager is gone) still uses the
            // same mesh whose UVs were shown.
            currentMesh = pm;     // the render/wireframe path's "current mesh"
        }
        // This is the manager's own submesh index, which can differ from currentSubmeshIndex; the
        // latter is only an index into the engine's manager list.
        localSubmesh = manager.SubMesh; // XD's LOCAL submesh index
        return mesh != null;
    }

    public void RefreshTextureDisplay()
    {
        UpdateTextureDisplay();
    }

    // Live composite preview: while painting is in progress, refresh the displayed
    // texture each frame so the user watches it fill in.
    private void Update()
    {
        // Runs only while painting, so the RawImage texture is not reassigned every frame when
        // idle.
        if (textureDisplay != null && paintEngine != null && paintEngine.isPainting)
            UpdateTextureDisplay();
    }

    // Swaps the RawImage's displayed RenderTexture to the current submesh's
    // PaintManager result - the live/baked composite preview.
    private void UpdateTextureDisplay()
    {
        if (paintEngine == null || textureDisplay == null)
            return;

        PaintManager manager = paintEngine.GetPaintManagerByIndex(currentSubmeshIndex);
        // Uninitialized managers are skipped, leaving the previous texture on screen instead of
        // showing a null one.
        if (manager == null || !manager.Initialized)
            return;

        if (displayChannel == PaintChannel.NONE)
        {
            RenderTexture rt = manager.GetResultRenderTexture();
            if (rt != null)
                textureDisplay.texture = rt;
            return;
        }

        // Prefer the live ChannelManager result; fall back to a neutral swatch
        // when it is missing so channel buttons always show colour.
        PaintManager channelManager = paintEngine.ChannelManagerFor(manager, displayChannel);
        if (channelManager != null && channelManager.Initialized)
        {
            RenderTexture rt = channelManager.GetResultRenderTexture();
            if (rt != null)
            {
                textureDisplay.texture = rt;
                return;
            }
        }

        // Reached when the channel manager is missing, uninitialized, or has no result texture.
        textureDisplay.texture = GetNeutralSwatch(displayChannel);
    }

    // Selects which channel's texture the preview shows (re-renders immediately).
    public void SetDisplayChannel(PaintChannel ch)
    {
        displayChannel = ch;
        UpdateTextureDisplay();
        UpdateLabel();
    }

    private Texture2D GetNeutralSwatch(PaintChannel ch)
    {
        if (neutralSwatches == null)
            neutralSwatches = new Dictionary<PaintChannel, Texture2D>();

        // The null check catches cached swatches whose Texture2D has been destroyed, so they are
        // rebuilt instead of showing nothing.
        if (neutralSwatches.TryGetValue(ch, out Texture2D cached) && cached != null)
            return cached;

        Color c = PaintEngine.GetChannelNeutralColor(ch);
        // A 2x2 solid texture stretched by the RawImage displays as one flat colour.
        var swatch = new Texture2D(2, 2, TextureFormat.RGBA32, false);
        swatch.SetPixels(new[] { c, c, c, c });
        swatch.Apply();
        neutralSwatches[ch] = swatch;
        return swatch;
    }

    // Updates the "Submesh N / Total" label, reflecting paintEngine.GetSubmeshCount().
    private void UpdateLabel()
    {
        if (submeshLabel == null)
            return;

        int count = paintEngine != null ? paintEngine.GetSubmeshCount() : 0;
        if (count <= 0)
        {
            submeshLabel.text = "No submeshes";
            return;
        }

        // The label shows a 1-based index: index 0 with 3 submeshes reads "Submesh 1 / 3".
        string ch = displayChannel != PaintChannel.NONE ? " - " + displayChannel.ToString() : "";
        submeshLabel.text = "Submesh " + (currentSubmeshIndex + 1) + " / " + count + ch;
    }

    // Draws the submesh's UV triangle edges, black outline with a green line
    // on top, rasterized at a fixed wireframeResolution texture size.
    private void GenerateWireframeTexture(Mesh mesh, int submeshIndex)
    {
        if (mesh == null) return;
        if (submeshIndex < 0 || submeshIndex >= mesh.subMeshCount)
        {
            Debug.LogWarning($"[UVPreviewPanel] Submesh {submeshIndex} out of range for mesh '{mesh.name}' ({mesh.subMeshCount} submeshes); skipping wireframe.");
            return;
        }
        // Overrides the 512 set on the field, so every wireframe is 2048x2048 (about 4.2M pixels).
        wireframeResolution = 2048; // hi-res wireframe: thin lines at full detail

        // The texture is rebuilt only when the resolution changes; otherwise it is reused and
        // cleared in place.
        if (wireframeTexture == null || wireframeTexture.width != wireframeResolution)
        {
            if (wireframeTexture != null)
                Destroy(wireframeTexture);
            wireframeTexture = new Texture2D(wireframeResolution, wireframeResolution, TextureFormat.ARGB32, false);
            wireframeTexture.filterMode = FilterMode.Bilinear;
        }

        // The cache is all zeros (transparent black), so one SetPixels32 clears the previous
        // wireframe without allocating a new array each call.
        int pixelCount = wireframeResolution * wireframeResolution;
        if (clearPixelCache == null || clearPixelCache.Length != pixelCount)
            clearPixelCache = new Color32[pixelCount];
        wireframeTexture.SetPixels32(clearPixelCache);

        var indices = mesh.GetTriangles(submeshIndex);
        var uvs = new List<Vector2>();

        // Preview the UV channel the mask export uses so they can't diverge.
        int channel = Mathf.Clamp(uvChannel, 0, 7);
        mesh.GetUVs(channel, uvs);

        if (uvs.Count == 0 || indices.Length == 0)
        {
            Debug.LogWarning($"[UVPreviewPanel] No UV{channel} or indices for submesh {submeshIndex}");
            wireframeTexture.Apply();
            if (wireframeOverlay != null)
                wireframeOverlay.texture = wireframeTexture;
            return;
        }

        int uvCount = uvs.Count;

        // Every outline is drawn before any green line, so the 3x3 black strokes of one triangle
        // never paint over the green edges of its neighbours.
        for (int i = 0; i < indices.Length; i += 3)
        {
            // Triangles that index past the UV list are skipped rather than throwing; this happens
            // when the chosen UV channel has fewer entries than there are vertices.
            if (indices[i] >= uvCount || indices[i + 1] >= uvCount || indices[i + 2] >= uvCount)
                continue;

            var uv0 = uvs[indices[i]];
            var uv1 = uvs[indices[i + 1]];
            var uv2 = uvs[indices[i + 2]];

            DrawLineUV(uv0, uv1, wireframeOutlineColor, true);
            DrawLineUV(uv1, uv2, wireframeOutlineColor, true);
            DrawLineUV(uv2, uv0, wireframeOutlineColor, true);
        }

        for (int i = 0; i < indices.Length; i += 3)
        {
            if (indices[i] >= uvCount || indices[i + 1] >= uvCount || indices[i + 2] >= uvCount)
                continue;

            var uv0 = uvs[indices[i]];
            var uv1 = uvs[indices[i + 1]];
            var uv2 = uvs[indices[i + 2]];

            DrawLineUV(uv0, uv1, wireframeColor, false);
            DrawLineUV(uv1, uv2, wireframeColor, false);
            DrawLineUV(uv2, uv0, wireframeColor, false);
        }

        wireframeTexture.Apply();

        if (wireframeOverlay != null)
            wireframeOverlay.texture = wireframeTexture;
    }

    // Rasterizes a single UV-space line segment into wireframeTexture using
    // Bresenham's algorithm.
    private void DrawLineUV(Vector2 uvA, Vector2 uvB, Color color, bool thick)
    {
        // UVs map to 0..res-1, so UV 1.0 lands on the last pixel (2047) rather than one past it.
        // UVs outside 0..1 give off-texture points that the bounds checks drop pixel by pixel.
        int x1 = Mathf.RoundToInt(uvA.x * (wireframeResolution - 1));
        int y1 = Mathf.RoundToInt(uvA.y * (wireframeResolution - 1));
        int x2 = Mathf.RoundToInt(uvB.x * (wireframeResolution - 1));
        int y2 = Mathf.RoundToInt(uvB.y * (wireframeResolution - 1));

        int dx = Mathf.Abs(x2 - x1);
        int dy = Mathf.Abs(y2 - y1);
        int sx = x1 < x2 ? 1 : -1;
        int sy = y1 < y2 ? 1 : -1;
        int err = dx - dy;

        while (true)
        {
            // Thick mode stamps a 3x3 block at each step, giving the roughly 3-pixel outline
            // around the 1-pixel line.
            if (thick)
            {
                for (int tx = -1; tx <= 1; tx++)
                for (int ty = -1; ty <= 1; ty++)
                {
                    int px = x1 + tx;
                    int py = y1 + ty;
                    if (px >= 0 && px < wireframeResolution && py >= 0 && py < wireframeResolution)
                        wireframeTexture.SetPixel(px, py, color);
                }
            }
            else
            {
                if (x1 >= 0 && x1 < wireframeResolution && y1 >= 0 && y1 < wireframeResolution)
                    wireframeTexture.SetPixel(x1, y1, color);
            }

            // The loop steps until it hits the end pixel exactly, so a segment from (0,0) to
            // (10,4) draws 11 pixels, one for each x.
            if (x1 == x2 && y1 == y2) break;

            int e2 = 2 * err;
            if (e2 > -dy) { err -= dy; x1 += sx; }
            if (e2 < dx) { err += dx; y1 += sy; }
        }
    }

    /// <summary>
    /// Converts a screen-space point (e.g. Input.mousePosition) to a UV
    /// coordinate on the 2D display. This is the core hit-detection function
    /// for painting. Returns false when the point falls outside the
    /// RawImage rect, including when a zoomed-in UVPanController viewport
    /// culls it.
    /// </summary>
    public bool ScreenPointToUV(Vector2 screenPoint, out Vector2 uv)
    {
        uv = Vector2.zero;

        if (textureDisplay == null)
            return false;

        RectTransform rt = textureDisplay.rectTransform;
        // The null camera is only correct for a Screen Space Overlay canvas.
        if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(rt, screenPoint, null, out Vector2 localPoint))
            return false;

        Rect rect = rt.rect;
        // rect.x and rect.y are the rect's lower-left corner in local space, so subtracting them
        // makes u and v run 0..1 across the image whatever the pivot.
        float u = (localPoint.x - rect.x) / rect.width;
        float v = (localPoint.y - rect.y) / rect.height;

        if (u < 0f || u > 1f || v < 0f || v > 1f)
            return false;

        if (panController != null)
        {
            float zoom = panController.GetZoomLevel();
            Vector2 pan = panController.GetPanOffset();
            // u/zoom gives the fraction of texture visible across the viewport: at zoom 2 with pan
            // (0.25,0.25), screen u=0.5 becomes UV 0.5.
            uv.x = pan.x + (u / zoom);
            uv.y = pan.y + (v / zoom);
        }
        else
        {
            uv.x = u;
            uv.y = v;
        }

        // Points inside the image can still map outside 0..1 once zoom and pan are applied; these
        // count as misses.
        return uv.x >= 0f && uv.x <= 1f && uv.y >= 0f && uv.y <= 1f;
    }

    // Destroys the wireframe texture when this component is removed.
    private void OnDestroy()
    {
        if (wireframeTexture != null)
            Destroy(wireframeTexture);
    }
}
