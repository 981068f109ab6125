/*
 * Captures the 3D viewport as a Texture2D and sends it to the clipboard, to a file picked in a
 * save dialog, or to a counter-named file in a folder chosen earlier; it also builds a
 * color-plus-depth pair for a Facebook 3D photo. Button entry points start coroutines that set
 * busy, hide overlays, wait for the end of the frame and call RenderNow. RenderNow maps the
 * overlay's UI rect to a screen rect, sizes the output and passes both to RenderWithRegion.
 * RenderWithRegion rewrites the camera's clear, background, HDR, post-processing, target and
 * projection settings, renders once, restores them in a finally block and reads the pixels back.
 * aspectMode, captureMode and backgroundMode are shared state read by that render path, so any
 * routine that changes them saves and restores them around the render.
 */
using System.Collections;
using System.IO;
using UnityEngine;
using UnityEngine.Rendering.Universal;
using UnityEngine.UIElements;

// One-click screenshot of what the 3D viewport is showing. The render is a
// re-frame of the live view camera onto an off-screen RenderTexture: a
// projection matrix crops the camera to the viewport overlay's region (see
// CropMatrix), overlays are hidden for the duration of the render, and the
// camera state is put back right after Render() returns.
public class ScreenshotCapture : MonoBehaviour
{
    /// <summary>
    /// Re-framed for every shot. Initialize falls back to Camera.main when this is unassigned, and
    /// every render path returns null while it is still null.
    /// </summary>
    public Camera viewCamera;

    public UIDocument uiDocument;

    public AppManager appManager;

    public StatusBarController statusBar;

    public TextureExporter textureExporter;

    /// <summary>
    /// Applied to single shots after rendering and before delivery.
    /// </summary>
    public TrialWatermark trialWatermark;

    /// <summary>
    /// Used only by the Facebook pair, and only while brandFacebookExport is set.
    /// </summary>
    public BrandFooterStamp brandFooter;

    public SymmetryPlaneOverlay symmetryPlaneOverlay;

    public WireframeOverlay wireframeOverlay;

    /// <summary>
    /// Hidden inside RenderWithRegion rather than by SetOverlaysHidden, for depth renders and for
    /// any background mode other than Background.
    /// </summary>
    public GradientBackdropController gradientBackdrop;

    public UVSeamOverlay uvSeamOverlay;

    public PaintingRigController paintingRig;

    public GhostCursor ghostCursor;

    public PaintMaskOverlay paintMaskOverlay;

    public MultiverseHoverOverlay multiverseHoverOverlay;

    public GrooveFlowPreviewOverlay grooveFlowPreviewOverlay;

    public ReferenceMeshRenderer referenceMeshRenderer;

    public GhostMarkOverlay ghostMarkOverlay;

    public QuickTextureCursorOverlay quickTextureCursorOverlay;

    public NanoBananaCursorOverlay nanoBananaCursorOverlay;

    public DiagnosisMeshOverlay diagnosisMeshOverlay;

    public SelectedSubmeshHighlight selectedSubmeshHighlight;

    public MeshGroupViewportHighlight meshGroupHighlight;

    /// <summary>
    /// Its enabled state is saved in gridRendererPrev while overlays are hidden.
    /// </summary>
    public Renderer originGridRenderer;

    /// <summary>
    /// Engaged only for Mode.Depth renders, with the model from modelImporter.
    /// </summary>
    public DepthCaptureRig depthRig;

    public ModelImporter modelImporter;

    /// <summary>
    /// Engaged only for albedo renders from RenderRegionAlbedo or RenderViewportForAnalysis.
    /// </summary>
    public AlbedoCaptureRig albedoRig;

    // Shot width is Mathf.Clamp(imageWidth, 1, maxImageSize).
    public int imageWidth = 1024;

    /// <summary>
    /// Upper bound for every output dimension. RenderViewportForAnalysis also raises its edge to at
    /// least 64.
    /// </summary>
    public int maxImageSize = 8192;

    // Render target color space in a linear project: linear (true) or sRGB
    // (false) when post-processing runs; sRGB (true) or linear (false) when
    // it does not.
public bool linearTargetWithPost;

public bool srgbTargetWithoutPost = true;

/// <summary>
/// Current uses the whole overlay rect. The other values crop a centered region of the chosen
/// ratio.
/// </summary>
public Aspect aspectMode;

/// <summary>
/// Background keeps the camera's own clear flags. Color forces an opaque solid clear. Transparent
/// forces a zero-alpha clear and also disables post-processing for the render.
/// </summary>
public Background backgroundMode;

/// <summary>
/// Depth renders with a black clear and the depth rig engaged, into a linear target.
/// </summary>
public Mode captureMode;
    // Set while a capture runs; the entry points do nothing while it is set.
    public bool busy;

    // True while the live camera's post-processing is switched off by
    // SetLivePostSuppressed.
    public bool livePostSuppressed;

/// <summary>
/// The renderPostProcessing value saved when suppression began. PostBaseline reads it while
/// suppression is active.
/// </summary>
private bool livePostPrev;

/// <summary>
/// Found by Initialize and null until then, so HasViewport, and with it every capture, fails before
/// Initialize runs.
/// </summary>
private VisualElement viewportOverlay;

    /// <summary>
    /// These prev fields hold only the most recent hide call's values, so each
    /// SetOverlaysHidden(true) must be paired with one SetOverlaysHidden(false).
    /// </summary>
    private bool groupHighlightPrev;

    private bool gridRendererPrev;

    private bool ghostCursorPrev;

public SavedViewStore savedViewStore;

/// <summary>
/// TrimAutoViews counts any view whose name starts with this prefix, so a hand-named view with the
/// same prefix is counted and can be trimmed.
/// </summary>
public const string AutoViewPrefix = "Shot ";

    /// <summary>
    /// Starts at zero for each component instance, so the first bookmark is "Shot 1". The counter
    /// advances even when the save returns null.
    /// </summary>
    private int autoViewCounter;

public ScreenshotSaveTarget saveTarget;

public bool brandFacebookExport = true;

// Each shot drops a bookmark of its camera in the Saved Views gallery; only
// the newest maxAutoViews auto bookmarks are kept.
public bool bookmarkViewOnCapture = true;

/// <summary>
/// Values below 1 turn trimming off entirely.
/// </summary>
public int maxAutoViews = 12;

    public enum Aspect
    {
        Current = 0,
        Square = 1,
        Ratio4x3 = 2,
        Ratio3x4 = 3
    }

    public enum Background
    {
        Background = 0,
        Color = 1,
        Transparent = 2
    }

    /// <summary>
    /// Also writes the next counter filename in the remembered folder without a dialog.
    /// </summary>
    public enum Delivery
    {
        Clipboard = 0,
        File = 1,
        Also = 2
    }

    public enum Mode
    {
        Color = 0,
        Depth = 1
    }

    /// <summary>
    /// Must run before any capture, because it supplies the overlay element that every region
    /// calculation depends on.
    /// </summary>
    public void Initialize(UIDocument doc)
    {
        uiDocument = doc;
        if (viewCamera == null) viewCamera = Camera.main;
        if (doc != null && doc.rootVisualElement != null)
            viewportOverlay = doc.rootVisualElement.Q("viewport-overlay");
    }

    /// <summary>
    /// Hands back the camera's original post-processing setting if suppression is still active when
    /// the component goes away.
    /// </summary>
    void OnDestroy()
    {
        SetLivePostSuppressed(false);
    }

    /// Whether the live viewport has a real region to photograph.
    public bool HasViewport()
    {
        if (viewportOverlay == null) return false;
        Rect r = viewportOverlay.contentRect;
        // Before layout, contentRect width can be NaN. The 1-pixel minimum also rejects a
        // collapsed overlay.
        return !float.IsNaN(r.width) && r.width > 1f && r.height > 1f;
    }

    /// The shot region in viewport-overlay coordinates (UI Toolkit pixels,
    /// y-down), centered in the overlay.
    public Rect RegionInOverlay()
    {
        if (!HasViewport()) return new Rect(0f, 0f, 0f, 0f);
        Rect cr = viewportOverlay.contentRect;
        // Current crops nothing, so the rect starts at the overlay origin.
        if (aspectMode == Aspect.Current) return new Rect(0f, 0f, cr.width, cr.height);
        float target = AspectRatio(aspectMode);
        float w, h;
        // Fits the widest centered rect of the target ratio. Example: a 1600x900 overlay with
        // Square gives 1.78 > 1, so h=900 and w=900, at x=350 and y=0. An 800x900 overlay with 4:3
        // gives 0.89 < 1.33, so w=800 and h=600, at y=150.
        if (cr.width / cr.height > target)
        {
            h = cr.height;
            w = h * target;
        }
        else
        {
            w = cr.width;
            h = w / target;
        }
        return new Rect((cr.width - w) * 0.5f, (cr.height - h) * 0.5f, w, h);
    }

    public static float AspectRatio(Aspect a)
    {
        switch (a)
        {
            case Aspect.Ratio4x3: return 4f / 3f;
            case Aspect.Ratio3x4: return 3f / 4f;
            default: return 1f;   // Square, and the fallback for Current
        }
    }

    /// Screen rect (y-up) in Screen.width x Screen.height pixels.
    public bool RegionInScreen(out Rect region)
    {
        region = new Rect(0f, 0f, 0f, 0f);
        if (!HasViewport()) return false;
        // The panel is null while the overlay is detached from a UI tree, so the method reports
        // failure.
        var panel = viewportOverlay.panel;
        var visualTree = panel != null ? panel.visualTree : null;
        if (visualTree == null) return false;
        Rect treeWorld = visualTree.worldBound;
        Rect overlayWorld = viewportOverlay.worldBound;
        // Convert through the tree's own extent rather than assuming it is
        // 1:1 with device pixels.
        if (float.IsNaN(treeWorld.width) || treeWorld.width <= 1f || treeWorld.height <= 1f) return false;
        if (float.IsNaN(overlayWorld.width) || overlayWorld.width <= 1f || overlayWorld.height <= 1f) return false;
        Rect rel = RegionInOverlay();
        float ox = overlayWorld.xMin + rel.xMin;
        float oy = overlayWorld.yMin + rel.yMin;
        // Screen and panel sizes can differ when panel scaling is in use. Example: a 2560x1440
        // screen with a 1280x720 tree gives a scale of 2.
        float scaleX = Screen.width / treeWorld.width;
        float scaleY = Screen.height / treeWorld.height;
        float x = (ox - treeWorld.xMin) * scaleX;
        float wPx = rel.width * scaleX;
        float hPx = rel.height * scaleY;
        // Panel y runs top-down; Screen rects run bottom-up.
        float yTop = (oy - treeWorld.yMin) * scaleY;
        // Continuing the example: oy=50 gives yTop=100, and a rel height of 600 gives hPx=1200, so
        // y = 1440 - 100 - 1200 = 140.
        float y = Screen.height - yTop - hPx;
        region = new Rect(x, y, wPx, hPx);
        return true;
    }

    /// Pixel size of the rendered image. Kept as the single computation so
    /// the clipboard copy, the file write and the Facebook pair always agree.
    public Vector2Int OutputSize()
    {
        // The clamped imageWidth is the width, not necessarily the longer side. Example:
        // imageWidth 1024 gives 1024x768 at 4:3, but 1024x1365 at 3:4, where the height is the
        // larger value.
        int longSide = Mathf.Clamp(imageWidth, 1, maxImageSize);
        if (aspectMode == Aspect.Square) return new Vector2Int(longSide, longSide);
        Rect r = RegionInOverlay();
        // With no usable region, for example before layout, the output falls back to a square.
        if (r.width <= 0.5f || r.height <= 0.5f) return new Vector2Int(longSide, longSide);
        float aspect = r.width / r.height;
        // imageWidth is the output width; the height follows the region's aspect.
        int h = Mathf.Clamp(Mathf.RoundToInt(longSide / Mathf.Max(0.0001f, aspect)), 1, maxImageSize);
        return new Vector2Int(longSide, h);
    }

    /// Switches the live camera's post-processing off, and on release puts
    /// back the value it had before.
    public void SetLivePostSuppressed(bool on)
    {
        // Does nothing when the camera or its URP data is missing, and nothing is recorded in that
        // case.
        if (viewCamera == null) return;
        UniversalAdditionalCameraData data = viewCamera.GetUniversalAdditionalCameraData();
        if (data == null) return;
        // A repeated suppress call is ignored, so livePostPrev is not overwritten with the
        // already-forced false.
        if (on && !livePostSuppressed)
        {
            livePostPrev = data.renderPostProcessing;
            data.renderPostProcessing = false;
            livePostSuppressed = true;
        }
        else if (!on && livePostSuppressed)
        {
            data.renderPostProcessing = livePostPrev;
            livePostSuppressed = false;
        }
    }

    /// The viewport's post-processing state as seen from real (unsuppressed)
    /// frames; while suppressed it reads the remembered value.
    private bool PostBaseline()
    {
        // Shots decide about post-processing from this, so suppressing the live viewport does not
        // strip post from captures.
        if (livePostSuppressed) return livePostPrev;
        if (viewCamera == null) return false;
        UniversalAdditionalCameraData d = viewCamera.GetUniversalAdditionalCameraData();
        return d != null && d.renderPostProcessing;
    }

    private void AutoSaveView()
    {
        if (!bookmarkViewOnCapture || savedViewStore == null) return;
        // The counter advances before the save, so a failed save leaves a gap in the numbering.
        autoViewCounter++;
        if (savedViewStore.SaveCurrent(AutoViewPrefix + autoViewCounter) == null) return;
        TrimAutoViews();
    }

    private void TrimAutoViews()
    {
        if (savedViewStore == null || maxAutoViews < 1) return;
        int autoCount = 0;
        // Counts first, so the loop below removes exactly autoCount - maxAutoViews views. Example:
        // 14 auto views with a limit of 12 removes the first two found.
        for (int i = 0; i < savedViewStore.views.Count; i++)
        {
            SavedCameraView v = savedViewStore.views[i];
            if (v != null && v.name != null && v.name.StartsWith(AutoViewPrefix)) autoCount++;
        }
        // Oldest auto views go first; hand-named views are never touched.
        int scan = 0;
        // scan advances only past views that are kept. After a Delete it stays on the same index
        // to examine whatever entry is now there.
        while (scan < savedViewStore.views.Count && autoCount > maxAutoViews)
        {
            SavedCameraView v = savedViewStore.views[scan];
            if (v != null && v.name != null && v.name.StartsWith(AutoViewPrefix))
            {
                savedViewStore.Delete(v);
                autoCount--;
            }
            else scan++;
        }
    }

    // UI Buttons call these no-arg methods.
    public void CaptureToFile()
    {
        // Ignores clicks while a capture runs, because overlays and capture settings are being
        // changed.
        if (busy) return;
        StartCoroutine(CaptureRoutine(Delivery.File));
    }

    public void CaptureToClipboard()
    {
        if (busy) return;
        StartCoroutine(CaptureRoutine(Delivery.Clipboard));
    }

    /// Writes the next save-target counter filename without opening the
    /// Save dialog.
    public void CaptureAlso()
    {
        if (busy) return;
        // Checked up front so the user is told before any overlays are hidden.
        if (!CanCaptureAlso())
        {
            Report("Use Save... first - Also needs a folder to write into.");
            return;
        }
        StartCoroutine(CaptureRoutine(Delivery.Also));
    }

    /// Whether a save-target folder exists so the Also button can fire.
    public bool CanCaptureAlso()
    {
        return saveTarget != null && saveTarget.HasTarget();
    }

    public void CaptureFacebookPair()
    {
        if (busy) return;
        // The depth frame needs the model for the depth rig, so the pair is refused without one.
        if (ModelObject() == null)
        {
            Report("Load a model first - a Facebook 3D photo needs a model to build the depth map.");
            return;
        }
        StartCoroutine(FacebookRoutine());
    }

    IEnumerator CaptureRoutine(Delivery delivery)
    {
        if (viewCamera == null || !HasViewport())
        {
            Report("Screenshot failed: no viewport to capture.");
            yield break;
        }
        // busy is set before the yields so clicks during the wait frames are ignored.
        busy = true;
        SetOverlaysHidden(true);
        // One frame update runs with overlays hidden, then WaitForEndOfFrame renders after that
        // frame has finished drawing.
        yield return null;
        yield return new WaitForEndOfFrame();
        Texture2D shot = null;
        // The finally block brings overlays back and clears busy even if RenderNow throws.
        try
        {
            shot = RenderNow();
        }
        finally
        {
            SetOverlaysHidden(false);
            busy = false;
        }
        if (shot == null)
        {
            Report("Screenshot failed: nothing was rendered.");
            yield break;
        }
        // Trial-only watermark, stamped before any export path.
        if (trialWatermark != null) trialWatermark.ApplyIfTrial(shot);
        if (delivery == Delivery.File) SaveShot(shot);
        else if (delivery == Delivery.Also) SaveShotSilently(shot);
        else CopyShot(shot);
        AutoSaveView();   // bookmark the shot's camera in the Saved Views gallery
        // The shot is owned here and is destroyed once delivery returns.
        Destroy(shot);
    }

    /// A Facebook 3D photo: a normal frame of the model plus the depth frame
    /// ("_depth" suffix). Facebook 3D does not accept square photos, so a
    /// square aspect is bumped to 4:3 for the pair; both frames share the
    /// same dimensions so the depth map stays pixel-aligned.
    IEnumerator FacebookRoutine()
    {
        if (viewCamera == null || !HasViewport())
        {
            Report("Facebook export failed: no viewport to capture.");
            yield break;
        }
        if (textureExporter == null)
        {
            Report("Facebook export failed: no exporter.");
            yield break;
        }
        busy = true;
        Mode savedMode = captureMode;
        Background savedBg = backgroundMode;
        Aspect savedAspect = aspectMode;
        // Remembered so the note about the 4:3 frame is reported after export.
        bool bumpedSquare = aspectMode == Aspect.Square;
        SetOverlaysHidden(true);
        yield return null;
        yield return new WaitForEndOfFrame();
        Texture2D color = null;
        Texture2D depth = null;
        try
        {
            // Changed inside try so the finally block restores the user's aspect, mode and
            // background however the renders end.
            if (bumpedSquare) aspectMode = Aspect.Ratio4x3;
            captureMode = Mode.Color;
            // Transparency is replaced with an opaque color for the color frame. The depth frame
            // clears to black whatever the background mode is.
            if (backgroundMode == Background.Transparent) backgroundMode = Background.Color;
            color = RenderNow();
            captureMode = Mode.Depth;
            // The second render uses the same aspect, region and OutputSize, so the depth frame
            // has the same pixel dimensions as the color frame.
            depth = RenderNow();
        }
        finally
        {
            captureMode = savedMode;
            backgroundMode = savedBg;
            aspectMode = savedAspect;
            SetOverlaysHidden(false);
            busy = false;
        }
        // On a partial failure, whichever texture did render is destroyed before the routine gives
        // up.
        if (color == null || depth == null)
        {
            if (color != null) Destroy(color);
            if (depth != null) Destroy(depth);
            Report("Facebook export failed: nothing was rendered.");
            yield break;
        }
        // The brand footer stamps both halves: the color frame and the depth
        // frame's own bottom bar.
        if (brandFacebookExport && brandFooter != null)
        {
            bool colorStamped = brandFooter.StampFooter(color);
            bool depthStamped = brandFooter.StampDepthBar(depth);
            // Matching stamp results keep the footer bar identical in both frames.
            if (colorStamped != depthStamped)
                Debug.LogWarning("[ScreenshotCapture] Brand footer stamped only half the Facebook pair (color="
                    + colorStamped + ", depth=" + depthStamped + ") - the bar may move in the 3D viewer.");
        }
        // One export for the pair.
        var pair = new System.Collections.Generic.List<Texture2D> { color, depth };
        var suffixes = new System.Collections.Generic.List<string> { "", "_depth" };
        // Both frames are forced to PNG, with suffixes "" and "_depth" under one base name.
        textureExporter.ExportNamedTexturesForcedFormat(pair, suffixes, FacebookBaseName(),
            false, TextureFileFormat.Png);
        if (bumpedSquare)
            Report("Facebook export used a 4:3 frame (Facebook 3D does not accept square photos).");
    }

    /// Base name for the Facebook pair: the model name (or "JalnoNor")
    /// followed by "_3D".
    public string FacebookBaseName()
    {
        string n = appManager != null ? appManager.currentModelName : "";
        if (string.IsNullOrEmpty(n)) n = "JalnoNor";
        return n + "_3D";
    }

    /// Renders the current frame at the selected aspect. Null on any failure.
    public Texture2D RenderNow()
    {
        // RegionInScreen also rejects a missing viewport, so this is null before Initialize.
        if (viewCamera == null || !RegionInScreen(out Rect region)) return null;
        if (region.width < 1f || region.height < 1f) return null;
        return RenderWithRegion(region, OutputSize(), false);
    }

    /// Renders the current view onto a square target over a screen rect
    /// (y-up, device pixels).
    public Texture2D RenderRegion(Rect regionScreen, int outputSize)
    {
        if (viewCamera == null) return null;
        if (regionScreen.width < 1f || regionScreen.height < 1f) return null;
        // Output is always square here, whatever the region's shape.
        int s = Mathf.Clamp(outputSize, 1, maxImageSize);
        return RenderWithRegion(regionScreen, new Vector2Int(s, s), false);
    }

    /// RenderRegion's sibling that engages the albedo capture rig for the
    /// render; everything is restored after.
    public Texture2D RenderRegionAlbedo(Rect regionScreen, int outputSize)
    {
        if (viewCamera == null) return null;
        if (regionScreen.width < 1f || regionScreen.height < 1f) return null;
        // Same clamping as RenderRegion. The true flag makes RenderWithRegion engage the albedo
        // rig.
        int s = Mathf.Clamp(outputSize, 1, maxImageSize);
        return RenderWithRegion(regionScreen, new Vector2Int(s, s), true);
    }

    /// The whole viewport at its own aspect, longest edge longEdge, in color
    /// mode; the capture settings are restored afterwards.
    public Texture2D RenderViewportForAnalysis(int longEdge, bool albedo)
    {
        if (viewCamera == null || !HasViewport()) return null;
        Aspect savedAspect = aspectMode;
        Mode savedMode = captureMode;
        Background savedBg = backgroundMode;
        try
        {
            aspectMode = Aspect.Current;
            captureMode = Mode.Color;
            // Albedo keeps the camera's own clear flags. Otherwise the background is made
            // transparent, which also disables post-processing.
            backgroundMode = albedo ? Background.Background : Background.Transparent;
            if (!RegionInScreen(out Rect region)) return null;
            if (region.width < 1f || region.height < 1f) return null;
            // Example: longEdge 1024 over a 1600x900 region gives aspect 1.78, so the output is
            // 1024x576. A 900x1600 region gives 576x1024.
            int edge = Mathf.Clamp(longEdge, 64, maxImageSize);
            float aspect = region.width / Mathf.Max(1f, region.height);
            int w, h;
            if (aspect >= 1f)
            {
                w = edge;
                h = Mathf.Max(1, Mathf.RoundToInt(edge / aspect));
            }
            else
            {
                h = edge;
                w = Mathf.Max(1, Mathf.RoundToInt(edge * aspect));
            }
            return RenderWithRegion(region, new Vector2Int(w, h), albedo);
        }
        finally
        {
            // Runs even on the early null returns, so the capture settings are always restored.
            aspectMode = savedAspect;
            captureMode = savedMode;
            backgroundMode = savedBg;
        }
    }

    private Texture2D RenderWithRegion(Rect region, Vector2Int size, bool albedo)
    {
        // The camera's on-screen pixel rect is the frame that CropMatrix measures the region
        // against.
        Rect camPixels = viewCamera.pixelRect;
        if (camPixels.width < 1f || camPixels.height < 1f) return null;
        if (size.x < 1 || size.y < 1) return null;
        bool depth = captureMode == Mode.Depth;
        UniversalAdditionalCameraData data = viewCamera.GetUniversalAdditionalCameraData();
        // Post-processing is used only for color, non-albedo, non-transparent renders, and only if
        // real frames of the viewport use it.
        bool wantPost = !depth && !albedo && backgroundMode != Background.Transparent && PostBaseline();
        // Depth always uses a linear target so its values are stored without sRGB encoding.
        RenderTextureReadWrite readWrite = depth ? RenderTextureReadWrite.Linear : TargetReadWrite(wantPost);
        // The 24-bit depth buffer lets the camera depth-test into the off-screen target.
        var target = new RenderTexture(size.x, size.y, 24, RenderTextureFormat.ARGB32, readWrite);
        target.name = "Screenshot";
        target.Create();
        // Every camera setting changed below is snapshotted here and put back in the finally
        // block.
        Rect prevRect = viewCamera.rect;
        RenderTexture prevTarget = viewCamera.targetTexture;
        CameraClearFlags prevClear = viewCamera.clearFlags;
        Color prevBg = viewCamera.backgroundColor;
        bool prevHdr = viewCamera.allowHDR;
        bool prevPost = data != null && data.renderPostProcessing;
        Matrix4x4 prevProjection = viewCamera.projectionMatrix;
        bool depthEngaged = false;
        bool albedoEngaged = false;
        try
        {
            // The gradient backdrop would otherwise cover the black depth clear or the requested
            // solid or transparent background.
            if (gradientBackdrop != null && (depth || backgroundMode != Background.Background))
                gradientBackdrop.SetCaptureHidden(true);
            if (depth)
            {
                viewCamera.clearFlags = CameraClearFlags.SolidColor;
                viewCamera.backgroundColor = new Color(0f, 0f, 0f, 1f);
                // Records whether Engage succeeded, so Disengage is called only for an engaged
                // rig.
                depthEngaged = depthRig != null && depthRig.Engage(viewCamera, ModelObject());
            }
            else if (albedo)
            {
                albedoEngaged = albedoRig != null && albedoRig.Engage(ModelObject());
                // Albedo keeps the live clear flags and only forces an opaque background alpha.
                viewCamera.backgroundColor = new Color(prevBg.r, prevBg.g, prevBg.b, 1f);
            }
            else if (backgroundMode == Background.Transparent)
            {
                viewCamera.clearFlags = CameraClearFlags.SolidColor;
                viewCamera.backgroundColor = new Color(prevBg.r, prevBg.g, prevBg.b, 0f);
            }
            else if (backgroundMode == Background.Color)
            {
                viewCamera.clearFlags = CameraClearFlags.SolidColor;
                viewCamera.backgroundColor = new Color(prevBg.r, prevBg.g, prevBg.b, 1f);
            }
            else
            {
                // Background mode keeps the live clear flags and forces full alpha.
                viewCamera.backgroundColor = new Color(prevBg.r, prevBg.g, prevBg.b, 1f);
            }
            if (data != null) data.renderPostProcessing = wantPost;
            // HDR is switched off whenever post-processing is skipped.
            if (!wantPost) viewCamera.allowHDR = false;
            // The camera is set to fill the whole target, because the crop is done by the
            // projection matrix, not by the viewport rect.
            viewCamera.rect = new Rect(0f, 0f, 1f, 1f);
            viewCamera.targetTexture = target;
            // Pre-multiplying the live projection narrows the same view to the region, without
            // changing the camera's position or field of view.
            viewCamera.projectionMatrix = CropMatrix(region, camPixels) * prevProjection;
            viewCamera.Render();
        }
        catch (System.Exception ex)
        {
            // A render failure yields null and frees the target. The finally block still restores
            // the camera before the return completes.
            Debug.LogError("[ScreenshotCapture] Render failed: " + ex.Message);
            target.Release();
            Destroy(target);
            return null;
        }
        finally
        {
            if (depthEngaged && depthRig != null) depthRig.Disengage();
            if (albedoEngaged && albedoRig != null) albedoRig.Disengage();
            // Returns the projection to one computed from the camera's own settings.
            viewCamera.ResetProjectionMatrix();
            viewCamera.targetTexture = prevTarget;
            viewCamera.rect = prevRect;
            viewCamera.clearFlags = prevClear;
            viewCamera.backgroundColor = prevBg;
            viewCamera.allowHDR = prevHdr;
            if (data != null) data.renderPostProcessing = prevPost;
            if (gradientBackdrop != null) gradientBackdrop.SetCaptureHidden(false);
        }

        Texture2D shot = null;
        // ReadPixels reads from RenderTexture.active, so the target is made active for the copy
        // and the previous active texture is restored afterwards.
        RenderTexture prevActive = RenderTexture.active;
        try
        {
            RenderTexture.active = target;
            shot = new Texture2D(size.x, size.y, TextureFormat.RGBA32, false);
            // Target and texture have the same size, so the copy covers the whole frame from the
            // origin.
            shot.ReadPixels(new Rect(0f, 0f, size.x, size.y), 0, 0, false);
            shot.Apply(false);
        }
        catch (System.Exception ex)
        {
            Debug.LogError("[ScreenshotCapture] Read-back failed: " + ex.Message);
            if (shot != null) Destroy(shot);
            shot = null;
        }
        finally
        {
            RenderTexture.active = prevActive;
            target.Release();
            Destroy(target);
        }
        return shot;
    }

    private GameObject ModelObject()
    {
        if (modelImporter == null) return null;
        return modelImporter.currentModel;
    }

    private RenderTextureReadWrite TargetReadWrite(bool wantPost)
    {
        // In a Gamma project, Linear read-write means the target does no color conversion.
        if (QualitySettings.activeColorSpace == ColorSpace.Gamma) return RenderTextureReadWrite.Linear;
        if (wantPost)
            return linearTargetWithPost ? RenderTextureReadWrite.Linear : RenderTextureReadWrite.sRGB;
        return srgbTargetWithoutPost ? RenderTextureReadWrite.sRGB : RenderTextureReadWrite.Linear;
    }

    /// Projection pre-multiplier that makes the camera render only the given
    /// pixel region of its full view.
    public static Matrix4x4 CropMatrix(Rect region, Rect camRect)
    {
        // Maps the region to 0..1 fractions of the camera rect. Example: camera 1920x1080 and
        // region x 960..1920 give x0=0.5 and x1=1, so sx=2, cx=0.5 and m03=-1, and NDC x 0..1
        // stretches to -1..1.
        float x0 = (region.xMin - camRect.xMin) / camRect.width;
        float x1 = (region.xMax - camRect.xMin) / camRect.width;
        float y0 = (region.yMin - camRect.yMin) / camRect.height;
        float y1 = (region.yMax - camRect.yMin) / camRect.height;
        // A zero-width or zero-height region is limited to a large finite scale instead of
        // dividing by zero.
        float sx = 1f / Mathf.Max(1e-05f, x1 - x0);
        float sy = 1f / Mathf.Max(1e-05f, y1 - y0);
        float cx = x0 + x1 - 1f;
        float cy = y0 + y1 - 1f;
        Matrix4x4 m = Matrix4x4.identity;
        m.m00 = sx;
        m.m03 = -sx * cx;
        m.m11 = sy;
        m.m13 = -sy * cy;
        return m;
    }

    public void SetOverlaysHidden(bool hidden)
    {
        // Components with SetCaptureHidden are told directly. Further down, the ghost cursor, the
        // group highlight and the grid keep their previous state in the prev fields instead.
        if (symmetryPlaneOverlay != null) symmetryPlaneOverlay.SetCaptureHidden(hidden);
        if (wireframeOverlay != null) wireframeOverlay.SetCaptureHidden(hidden);
        if (uvSeamOverlay != null) uvSeamOverlay.SetCaptureHidden(hidden);
        if (paintingRig != null && paintingRig.brushCursor != null) paintingRig.brushCursor.SetCaptureHidden(hidden);
        if (paintMaskOverlay != null) paintMaskOverlay.SetCaptureHidden(hidden);
        if (multiverseHoverOverlay != null) multiverseHoverOverlay.SetCaptureHidden(hidden);
        if (grooveFlowPreviewOverlay != null) grooveFlowPreviewOverlay.SetCaptureHidden(hidden);
        if (ghostMarkOverlay != null) ghostMarkOverlay.SetCaptureHidden(hidden);
        if (quickTextureCursorOverlay != null) quickTextureCursorOverlay.SetCaptureHidden(hidden);
        if (nanoBananaCursorOverlay != null) nanoBananaCursorOverlay.SetCaptureHidden(hidden);
        if (diagnosisMeshOverlay != null) diagnosisMeshOverlay.SetCaptureHidden(hidden);
        if (selectedSubmeshHighlight != null) selectedSubmeshHighlight.SetCaptureHidden(hidden);
        if (referenceMeshRenderer != null) referenceMeshRenderer.SetCaptureHidden(hidden);
        // The ghost cursor's enabled state is saved, not forced on, so a cursor that was already
        // off stays off when overlays are shown again.
        if (ghostCursor != null)
        {
            if (hidden)
            {
                ghostCursorPrev = ghostCursor.enabled;
                ghostCursor.enabled = false;
            }
            else ghostCursor.enabled = ghostCursorPrev;
        }
        if (meshGroupHighlight != null)
        {
            if (hidden)
            {
                groupHighlightPrev = meshGroupHighlight.highlightActive;
                meshGroupHighlight.highlightActive = false;
            }
            else meshGroupHighlight.highlightActive = groupHighlightPrev;
        }
        if (originGridRenderer != null)
        {
            if (hidden)
            {
                gridRendererPrev = originGridRenderer.enabled;
                originGridRenderer.enabled = false;
            }
            else originGridRenderer.enabled = gridRendererPrev;
        }
    }

    private void SaveShot(Texture2D shot)
    {
        if (textureExporter == null)
        {
            Report("Screenshot failed: no exporter.");
            return;
        }
        // The path is recorded only after a successful export, and that recorded path is what
        // later enables Also.
        if (textureExporter.ExportSingleTexture(shot, DefaultFileName(), "", "Save Screenshot", true) && saveTarget != null)
            saveTarget.RecordSavedPath(textureExporter.lastExportPath);
    }

    private void SaveShotSilently(Texture2D shot)
    {
        if (textureExporter == null)
        {
            Report("Screenshot failed: no exporter.");
            return;
        }
        // Checked again because CaptureRoutine reaches this only after waiting frames.
        if (saveTarget == null || !saveTarget.HasTarget())
        {
            Report("Use Save... first - Also needs a folder to write into.");
            return;
        }
        // saveTarget builds the next counter filename from the cleaned model name.
        string path = saveTarget.NextPath(ModelBaseName());
        if (string.IsNullOrEmpty(path))
        {
            Report("Also failed: could not build a filename.");
            return;
        }
        textureExporter.WriteTextureToPath(shot, path);
    }

    /// The model name (or "JalnoNor") with invalid filename characters
    /// replaced by '_'.
    public string ModelBaseName()
    {
        string n = appManager != null ? appManager.currentModelName : "";
        if (string.IsNullOrEmpty(n)) n = "JalnoNor";
        // Every character Path reports as invalid in file names becomes an underscore.
        foreach (char c in Path.GetInvalidFileNameChars())
            n = n.Replace(c, '_');
        return n;
    }

    private void CopyShot(Texture2D shot)
    {
        // TrySetImage reports failure through its return value, which leads to the status message
        // below.
        if (CWClipboardBridge.TrySetImage(shot))
        {
            Report("Screenshot copied to the clipboard (" + shot.width + " x " + shot.height + ").");
            return;
        }
        Report("Copy failed (native clipboard plugin missing?).");
    }

    public string DefaultFileName()
    {
        // The timestamp is to the second, so two shots in the same second get the same default
        // name.
        return ModelBaseName() + "_Shot_" + System.DateTime.Now.ToString("yyyyMMdd_HHmmss");
    }

    private void Report(string message)
    {
        // Messages go to the status bar when one is assigned, and to the Unity console otherwise.
        if (statusBar != null)
        {
            statusBar.SetStatus(message);
            return;
        }
        Debug.Log("[ScreenshotCapture] " + message);
    }
}
