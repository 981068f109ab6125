using System.Collections;
using UnityEngine;

/// Bridges RobloxDynamicHeadBuilder and the rest of this editor: builds the head, loads it as the current model and,
/// once painting is ready, adds a face guide layer and a blank paint layer without recording them as undo steps.
public class RobloxDynamicHeadController : MonoBehaviour
{
    public AppManager appManager;
    public PaintEngine paintEngine;
    public LayerManager layerManager;
    public StatusBarController statusBar;
    public RobloxDynamicHeadBuilder headBuilder;

    /// Whether the current model is the dynamic head built here.
    public bool headLoaded;

    // Add a translucent face guide layer when the head opens.
    public bool  addFaceGuide        = true;
    public string faceGuideLayerName = "Face Guide";
    public string paintLayerName     = "Face";

    public int forcedResolution = 1024;

    /// <summary>
    /// Set only by OpenDynamicHead. It tells the paint-ready event from this head load apart from
    /// ready events for any other model.
    /// </summary>
    bool pendingSetup;

    void Start()
    {
        if (paintEngine != null)
        {
            paintEngine.OnPaintReady   += HandlePaintReady;
            paintEngine.OnPaintCleared += HandlePaintCleared;
        }
    }

    void OnDestroy()
    {
        if (paintEngine != null)
        {
            paintEngine.OnPaintReady   -= HandlePaintReady;
            paintEngine.OnPaintCleared -= HandlePaintCleared;
        }
    }

    public void OpenDynamicHead()
    {
        if (appManager == null || paintEngine == null || headBuilder == null)
        {
            Report("Dynamic Head: not wired up (needs AppManager, PaintEngine and RobloxDynamicHeadBuilder).", true);
            return;
        }

        GameObject head = headBuilder.BuildHead();
        if (head == null)
        {
            Report("Dynamic Head: the head builder returned nothing.", true);
            return;
        }

        pendingSetup = true;
        headLoaded   = false;
        // The override is set before loading, so the paint layers for the head are created at this
        // resolution.
        paintEngine.paintResolutionOverride = forcedResolution;
        appManager.LoadRebuiltModel(head, "");
    }

    public bool IsDynamicHeadLoaded() => headLoaded;

    /// The head's component, so callers can scope cage-style work to it. -1 when there is none.
    public int GetHeadSubmeshIndex()
    {
        if (paintEngine == null) return -1;
        int count = paintEngine.GetSubmeshCount();
        if (count <= 0) return -1;

        string target = headBuilder != null ? headBuilder.headName : null;
        if (!string.IsNullOrEmpty(target))
        {
            for (int i = 0; i < count; i++)
                if (paintEngine.GetSubmeshDisplayName(i) == target) return i;
        }
        // With no name match the first submesh is used. -1 comes only from a missing engine or an
        // empty model.
        return 0;
    }

    void HandlePaintReady()
    {
        // A ready event that this head did not request means another model is loaded, so the head
        // flag is cleared.
        if (!pendingSetup) { headLoaded = false; return; }
        pendingSetup = false;
        StartCoroutine(RunSetupNextFrame());
    }

    /// Runs the layer setup one frame after painting is ready.
    IEnumerator RunSetupNextFrame()
    {
        // The setup runs on the next frame rather than inside the ready callback.
        yield return null;

        if (GetHeadSubmeshIndex() < 0)
        {
            Report("Dynamic Head loaded but no paintable submesh was found - painting may not work.", true);
            yield break;
        }

        headLoaded = true;

        if (layerManager != null)
        {
            // Recording is off while the layers are added and the history is cleared afterwards.
            // Undo then cannot remove the starting layers.
            paintEngine.SetUndoRecordingEnabled(false);
            AddGuideAndPaintLayers();
            paintEngine.SetUndoRecordingEnabled(true);
            paintEngine.ClearUndoHistory();
        }

        Report("Dynamic head ready - paint the face on the front. Cage + FACS finish in Studio.", false);
    }

    void HandlePaintCleared() => headLoaded = false;

    /// The guide layer first (when enabled), then a blank "Face" layer to paint on.
    void AddGuideAndPaintLayers()
    {
        if (addFaceGuide)
        {
            Texture2D guide = BuildFaceGuideTexture();
            if (guide != null)
            {
                if (layerManager.AddLayerWithTexture(faceGuideLayerName, guide, false) < 0)
                    Report("Face guide could not be added as a layer (paint layers not ready). " +
                           "The head is paintable but has no guide.", true);
                // The guide texture is destroyed whether or not the layer was added.
                Object.Destroy(guide);
            }
        }

        Texture2D blank = new Texture2D(4, 4, TextureFormat.RGBA32, false);
        // A zeroed Color32 array makes the blank layer fully transparent.
        blank.SetPixels32(new Color32[16]);
        blank.Apply();
        layerManager.AddLayerWithTexture(paintLayerName, blank, false);
        Object.Destroy(blank);
    }

    /// A faint box around where the face lands, with a centre line and two eye marks, to paint between.
    public Texture2D BuildFaceGuideTexture()
    {
        int size = forcedResolution > 0 ? forcedResolution : 1024;
        Rect uv = headBuilder != null ? headBuilder.FaceUvRect() : new Rect(0.25f, 0.45f, 0.5f, 0.27f);

        var texture = new Texture2D(size, size, TextureFormat.RGBA32, false);
        var px = new Color32[size * size];

        var border = new Color32(80, 170, 255, 130);
        var midline = new Color32(255, 255, 255, 90);

        // For example, at 1024 the face box spans x 256 to 768 and y 461 to 737.
        int x0 = Mathf.Clamp(Mathf.RoundToInt(uv.xMin * size), 0, size - 1);
        int x1 = Mathf.Clamp(Mathf.RoundToInt(uv.xMax * size), 0, size - 1);
        int y0 = Mathf.Clamp(Mathf.RoundToInt(uv.yMin * size), 0, size - 1);
        int y1 = Mathf.Clamp(Mathf.RoundToInt(uv.yMax * size), 0, size - 1);

        // Line width scales with resolution, for example 4 px at 1024.
        int thick = Mathf.Max(1, size / 256);

        // Border of the face region.
        for (int t = 0; t < thick; t++)
        {
            HLine(px, size, x0, x1, Mathf.Clamp(y0 + t, 0, size - 1), border);
            HLine(px, size, x0, x1, Mathf.Clamp(y1 - t, 0, size - 1), border);
            VLine(px, size, y0, y1, Mathf.Clamp(x0 + t, 0, size - 1), border);
            VLine(px, size, y0, y1, Mathf.Clamp(x1 - t, 0, size - 1), border);
        }

        // A center line down the middle of the texture.
        int cx = Mathf.Clamp(Mathf.RoundToInt(0.5f * size), 0, size - 1);
        for (int t = 0; t < thick; t++)
            VLine(px, size, y0, y1, Mathf.Clamp(cx + t - thick / 2, 0, size - 1), midline);

        // Two eye-line marks in the upper part of the region.
        int eyeY = Mathf.Clamp(Mathf.RoundToInt(uv.yMin * size + uv.height * size * 0.66f), 0, size - 1);
        int leftX  = Mathf.Clamp(Mathf.RoundToInt(uv.xMin * size + uv.width * size * 0.28f), 0, size - 1);
        int rightX = Mathf.Clamp(Mathf.RoundToInt(uv.xMin * size + uv.width * size * 0.72f), 0, size - 1);
        // Each eye mark spans ±dash pixels, for example ±16 at 1024.
        int dash = Mathf.Max(2, size / 64);
        for (int t = 0; t < thick; t++)
        {
            HLine(px, size, leftX - dash,  leftX + dash,  Mathf.Clamp(eyeY + t, 0, size - 1), midline);
            HLine(px, size, rightX - dash, rightX + dash, Mathf.Clamp(eyeY + t, 0, size - 1), midline);
        }

        texture.SetPixels32(px);
        texture.Apply();
        return texture;
    }

    static void HLine(Color32[] px, int size, int xa, int xb, int y, Color32 c)
    {
        if (y < 0 || y >= size) return;
        // Swapping the ends lets callers pass them in either order.
        if (xa > xb) { int t = xa; xa = xb; xb = t; }
        xa = Mathf.Clamp(xa, 0, size - 1);
        xb = Mathf.Clamp(xb, 0, size - 1);
        int row = y * size;
        for (int x = xa; x <= xb; x++) px[row + x] = c;
    }

    static void VLine(Color32[] px, int size, int ya, int yb, int x, Color32 c)
    {
        if (x < 0 || x >= size) return;
        if (ya > yb) { int t = ya; ya = yb; yb = t; }
        ya = Mathf.Clamp(ya, 0, size - 1);
        yb = Mathf.Clamp(yb, 0, size - 1);
        for (int y = ya; y <= yb; y++) px[y * size + x] = c;
    }

    void Report(string message, bool isError)
    {
        if (isError) Debug.LogWarning("[DynamicHead] " + message);
        else         Debug.Log("[DynamicHead] " + message);

        if (statusBar != null)
            statusBar.SetStatus(message);
    }
}
