/*
 * Keeps the floating reference-image windows and capture windows, which are spawned as child
 * GameObjects of this controller, and creates reference windows from a file dialog, from in-memory
 * textures or from captured snapshots. It tracks one selected window, and at most one window each
 * driving the projection overlay and the decal stamp. Setting either mode clears the other,
 * switches to the brush tool, leaves mask editing, suppresses the paint input blocker and disables
 * InputController; the clear methods turn those back. Hiding or closing a window clears any mode
 * it drives first, then reselects the frontmost visible window and rebuilds the library panel.
 * Initialize must run first, because it supplies the host element and UI document that every
 * window is set up with.
 */
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.UIElements;
using TriLibCore.SFB;
using System;
using XDPaint.Controllers;
using XDPaint.Utils;

/// <summary>
/// Manages reference image windows (0..N) anchored over the viewport.
/// </summary>
public class ReferenceImageController : MonoBehaviour
{
    public AppManager              appManager;
    public OrbitCamera             orbitCamera;
    public PaintEngine             paintEngine;
    public RefsLibraryPanel        libraryPanel;
    [Header("Viewport Overlay (Refs)")]
    public ReferenceProjectionPainter projectionPainter;

    [Header("UI Blocking")]
    public PaintInputBlocker       paintInputBlocker;

    /// <summary>
    /// Set by SetActiveOverlay and cleared by ClearActiveOverlay. HideWindow, CloseWindow and
    /// CloseAll clear it before the window goes away, so it never points at a hidden or disposed
    /// window.
    /// </summary>
    [Header("Reference Projection Mode (at most ONE reference ever; Set only while it is projecting)")]
    public ReferenceImageWindow    activeOverlayWindow;

    [Header("Reference Decal Mode (a separate tool — click to stamp the reference onto the surface)")]
    public ReferenceDecalStamp     decalStamp;
    /// <summary>
    /// SetActiveDecal clears the overlay and SetActiveOverlay clears the decal, so after either
    /// call at most one of the two active fields is non-null.
    /// </summary>
    public ReferenceImageWindow    activeDecalWindow;

    // The single selected reference. One reference at a time; when it is hidden or closed,
    // selection moves to the frontmost visible reference (or null).
    public ReferenceImageWindow    selectedWindow;

    [Header("Make Stamp / Make Texture from reference")]
    public StampManager            stampManager;
    public StampsPanel             stampsPanel;

    [Header("Texture Mode")]
    public TextureLibraryManager textureLibrary;
    public TexturesPanel        texturesPanel;
    public ToolsPanel           toolsPanel;

    [Header("Mask")]
    public PaintMask            paintMask;
    public MaskPanel            maskPanel;

    [Header("PBR")]
    public PbrChannelsPanel     channelsPanel;

    [Header("Status")]
    public StatusBarController statusBar;

    [Header("AI Generate")]
    public AiIterationArchive aiArchive;

    private UnityEngine.UIElements.UIDocument uiDocument;
    private VisualElement host;
    private Button refBtn;
    private Button captureBtn;

    /// <summary>
    /// Raised only by CreateWindow, after the new window is listed, selected and shown in the
    /// library; opening a capture window does not raise it.
    /// </summary>
    public event Action OnWindowAdded;

    /// <summary>
    /// List order is stacking order: FrontmostVisibleWindow and GetActiveReferenceTexture treat the
    /// last index as frontmost. Loops over it skip null entries.
    /// </summary>
    public List<ReferenceImageWindow> windows = new List<ReferenceImageWindow>();
    public List<CaptureRefWindow> captureWindows = new List<CaptureRefWindow>();
    /// <summary>
    /// One counter is shared by reference and capture windows and grows on every spawn; each window
    /// receives its value in Setup.
    /// </summary>
    private int cascadeCounter;
    /// <summary>
    /// True only while the Set methods call toolsPanel.SelectBrush(), so that if selecting the
    /// brush leads to ReleaseReferenceForManualPaint, that call returns without clearing the mode
    /// being activated.
    /// </summary>
    public bool activatingReferenceMode;

    public void Initialize(UnityEngine.UIElements.UIDocument doc, AppManager app)
    {
        uiDocument = doc;
        appManager = app;
        var root = doc.rootVisualElement;

        // Falls back to the document root when there is no overlay element; the add button is
        // looked up as "refs-add-btn" first, then "ref-btn".
        host = root.Q<VisualElement>("viewport-overlay") ?? root;
        refBtn = root.Q<Button>("refs-add-btn") ?? root.Q<Button>("ref-btn");
        if (refBtn != null) refBtn.clicked += AddReferenceImage;
        captureBtn = root.Q<Button>("refs-tool-btn");
        if (captureBtn != null) captureBtn.clicked += delegate { OpenCaptureRef(); };
        // Re-clamps every window whenever the host is resized; OnDestroy removes this callback.
        host.RegisterCallback<GeometryChangedEvent>(OnHostGeometryChanged);
    }

    void OnDestroy()
    {
        if (host != null) host.UnregisterCallback<GeometryChangedEvent>(OnHostGeometryChanged);
    }

    void OnHostGeometryChanged(GeometryChangedEvent evt)
    {
        for (int i = 0; i < windows.Count; i++)
        {
            if (windows[i] == null) continue;
            // Reference windows recompute their clamp against the host before applying it; capture
            // windows only apply theirs.
            windows[i].ClampToHost();
            windows[i].ApplyClamp();
        }
        for (int i = 0; i < captureWindows.Count; i++)
        {
            if (captureWindows[i] == null) continue;
            captureWindows[i].ApplyClamp();
        }
    }

    public CaptureRefWindow OpenCaptureRef()
    {
        // Parented with worldPositionStays false so the new object takes this controller's
        // transform.
        var go = new GameObject("CaptureRefWindow");
        go.transform.SetParent(transform, false);
        var win = go.AddComponent<CaptureRefWindow>();
        // Uses the same cascade counter as reference windows, so capture and reference windows are
        // offset from each other.
        win.Setup(this, host, uiDocument, cascadeCounter++);
        captureWindows.Add(win);
        return win;
    }

    /// <summary>
    /// The window stays in captureWindows, so it is still clamped on host resizes; CloseCaptureRef
    /// removes it and disposes it.
    /// </summary>
    public void HideCaptureRef(CaptureRefWindow win)
    {
        if (win == null) return;
        win.SetHidden(true);
    }

    public void CloseCaptureRef(CaptureRefWindow win)
    {
        if (win == null) return;
        captureWindows.Remove(win);
        win.Dispose();
    }

    public ReferenceImageWindow SaveCaptureRef(CaptureRefWindow win)
    {
        if (win == null || win.capturedTexture == null) return null;

        var source = win.capturedTexture;
        // The saved reference gets its own texture object with the same size and format and no
        // mipmaps, so it does not share the capture window's texture; wrap is Repeat, unlike the
        // Clamp set on file-loaded images.
        var copy = new Texture2D(source.width, source.height, source.format, false);
        copy.name = "Capture";
        copy.wrapMode = TextureWrapMode.Repeat;
        copy.filterMode = FilterMode.Bilinear;
        copy.SetPixels(source.GetPixels());
        copy.Apply(false);

        return CreateWindow(copy, copy.name);
    }

    // ---------------------- Load image via native dialog ----------------------

    public void AddReferenceImage()
    {
        var filters = ImageFileExtensions.Filters();
        string start = ImageDialogFolder.Start();
        // Single selection only; an empty result or an item without data ends quietly, and the
        // item's Name is passed on as the file path.
        var items = NativeDialogs.OpenFilePanel("Load Reference Image", start, filters, multiselect: false);

        if (items == null || items.Count == 0 || !items[0].HasData) return;
        string name = items[0].Name;
        LoadReferenceFromFile(name);
    }

    public ReferenceImageWindow LoadReferenceFromFile(string path)
    {
        // A missing path returns null with no alert; a null texture from the loader shows a
        // failure alert; an exception is only logged.
        if (string.IsNullOrEmpty(path) || !File.Exists(path)) return null;

        try
        {
            var tex = ImageFileLoader.Load(path);
            if (tex == null)
            {
                ImageLoadAlert.Failure(path);
                return null;
            }
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Bilinear;

            return CreateWindow(tex, tex.name);
        }
        catch (Exception e)
        {
            Debug.LogError($"[ReferenceImageController] Failed to load image: {e.Message}");
            return null;
        }
    }

    /// <summary>Cascade-spawn a floating window for an already-loaded texture.</summary>
    private ReferenceImageWindow CreateWindow(Texture2D tex, string displayName)
    {
        // The window is added to the list before SelectReferenceWindow so that loop marks it
        // selected, and before RebuildLibrary so the panel lists it.
        var go = new GameObject("RefImageWindow");
        go.transform.SetParent(transform, false);
        var win = go.AddComponent<ReferenceImageWindow>();
        win.Setup(this, host, uiDocument, tex, displayName, cascadeCounter++);
        windows.Add(win);
        SelectReferenceWindow(win);
        RebuildLibrary();
        OnWindowAdded?.Invoke();
        return win;
    }

    /// <summary>Open an in-memory texture as a reference window.</summary>
    public ReferenceImageWindow AddReferenceFromTexture(Texture2D tex, string displayName)
    {
        if (tex == null) return null;
        return CreateWindow(tex, displayName);
    }

    /// <summary>Best reference texture for material tools: active overlay, else topmost reference with an image.</summary>
    public Texture2D GetActiveReferenceTexture()
    {
        // Prefers the projecting window; otherwise scans from frontmost to back. Hidden windows
        // are not skipped.
        if (activeOverlayWindow != null && activeOverlayWindow.CurrentImageTexture() != null)
            return activeOverlayWindow.CurrentImageTexture();

        for (int i = windows.Count - 1; i >= 0; i--)
        {
            if (windows[i] != null && windows[i].CurrentImageTexture() != null)
                return windows[i].CurrentImageTexture();
        }
        return null;
    }

    /// <summary>Drop a reference window centered on a viewport-overlay point (panel space).</summary>
    public void PlaceWindowAtPanelPoint(ReferenceImageWindow win, Vector2 panelPoint)
    {
        if (win == null || host == null) return;
        // Converts the panel-space point to host-local coordinates, then offsets by half the
        // window size to center it. Example: host origin (100,50), point (400,300), window 200x100
        // gives posX 300-100 = 200 and posY 250-50 = 200, before clamping.
        Rect r = host.worldBound;
        float left = panelPoint.x - r.x;
        float top  = panelPoint.y - r.y;
        win.posX = left - win.width * 0.5f;
        win.posY = top  - win.height * 0.5f;
        win.ClampToHost();
        win.ApplyClamp();
    }

    public VisualElement Host => host;

    // ---------------------- Visibility / dock -------------------------------

    public void HideWindow(ReferenceImageWindow win)
    {
        if (win == null) return;
        // Active modes are cleared first so input is restored. The hidden window is excluded when
        // the next frontmost visible window is chosen for the selection.
        if (win == activeOverlayWindow) ClearActiveOverlay();
        if (win == activeDecalWindow) ClearActiveDecal();
        win.SetHidden(true);
        if (win == selectedWindow) SelectReferenceWindow(FrontmostVisibleWindow(win));
        RebuildLibrary();
    }

    public void ShowWindow(ReferenceImageWindow win)
    {
        if (win == null) return;
        // Showing selects the window but does not restore any overlay or decal mode it had before
        // it was hidden.
        win.Show();
        SelectReferenceWindow(win);
        RebuildLibrary();
    }

    private ReferenceImageWindow FrontmostVisibleWindow(ReferenceImageWindow except)
    {
        // Walks from the end, frontmost first, and returns null when no other visible window
        // exists.
        for (int i = windows.Count - 1; i >= 0; i--)
        {
            var w = windows[i];
            if (w == null || w == except || w.hidden) continue;
            return w;
        }
        return null;
    }

    public void RebuildLibrary()
    {
        if (libraryPanel != null) libraryPanel.Rebuild();
    }

    // ---------------------- Sample-from-image helpers -----------------------

    public void ApplyPickedColor(Color c)
    {
        if (paintEngine == null) return;
        // Alpha is forced to 1, so a sampled translucent pixel still gives an opaque brush colour.
        paintEngine.SetBrushColorFromTool(new Color(c.r, c.g, c.b, 1f));
    }

    /// <summary>"Make Stamp": turn a reference image's contents into an image Stamp, select it,
    /// switch to the Brush tool, and dismiss the source window. Routes through StampManager.</summary>
    public void MakeStampFromWindow(ReferenceImageWindow win)
    {
        if (win == null || win.texture == null) return;
        if (stampManager == null)
        {
            Debug.LogWarning("[ReferenceImageController] No StampManager wired; cannot make a stamp.");
            return;
        }

        // The guard above checks win.texture, but the stamp is made from CurrentImageTexture,
        // which is checked separately.
        var tex = win.CurrentImageTexture();
        if (tex == null) return;

        int newIndex = stampManager.AddImageStampFromTexture(tex, tex.name, true);
        // A negative index from the stamp manager means no stamp was created; nothing else
        // changes.
        if (newIndex < 0)
        {
            Debug.LogWarning("[ReferenceImageController] Failed to create a stamp from the reference.");
            return;
        }

        // Prefers the panel so its list refreshes along with the selection; without a panel it
        // selects the stamp on the manager directly.
        if (stampsPanel != null) stampsPanel.RefreshAndSelect(newIndex);
        else stampManager.SelectStamp(newIndex);
        if (toolsPanel != null) toolsPanel.SelectBrush();

        // The source is hidden rather than closed, so it stays in the windows list and the
        // library.
        HideWindow(win);
    }

    /// <summary>"Make Texture": turn a reference image into a new user Texture, select it,
    /// switch to the Brush tool, and dismiss the source window. Routes through TextureLibraryManager.</summary>
    public void MakeTextureFromWindow(ReferenceImageWindow win)
    {
        if (win == null || win.texture == null) return;
        if (textureLibrary == null)
        {
            Debug.LogWarning("[ReferenceImageController] No TextureLibraryManager wired; cannot make a texture.");
            return;
        }

        var tex = win.CurrentImageTexture();
        if (tex == null) return;

        // Same flow as MakeStampFromWindow, but through the texture library; a negative index
        // means failure.
        int newIndex = textureLibrary.AddTextureFromTexture(tex, tex.name, false);
        if (newIndex < 0)
        {
            Debug.LogWarning("[ReferenceImageController] Failed to create a texture from the reference.");
            return;
        }

        if (texturesPanel != null) texturesPanel.RefreshAndSelect(newIndex);
        else textureLibrary.SelectTexture(newIndex);
        if (toolsPanel != null) toolsPanel.SelectBrush();

        HideWindow(win);
    }

    // ---------------------- Close / dispose ---------------------------------

    public void CloseWindow(ReferenceImageWindow win)
    {
        if (win == null) return;
        if (win == activeOverlayWindow) ClearActiveOverlay();
        if (win == activeDecalWindow) ClearActiveDecal();
        // Selection is read before removal; after Dispose the next selection is picked from the
        // remaining windows, so no exclusion is needed.
        bool wasSelected = (win == selectedWindow);
        windows.Remove(win);
        win.Dispose();
        if (wasSelected) SelectReferenceWindow(FrontmostVisibleWindow(null));
        RebuildLibrary();
    }

    public void CloseAll()
    {
        // Modes are cleared first so input is restored before any window is disposed. Windows are
        // disposed back to front, and selection is reset directly because no window remains to
        // deselect.
        ClearActiveOverlay();
        ClearActiveDecal();
        for (int i = windows.Count - 1; i >= 0; i--)
        {
            if (windows[i] != null) windows[i].Dispose();
        }
        windows.Clear();
        selectedWindow = null;

        for (int i = captureWindows.Count - 1; i >= 0; i--)
        {
            if (captureWindows[i] != null) captureWindows[i].Dispose();
        }
        captureWindows.Clear();
    }

    // ---------------------- Selected reference (one at a time) -------------

    public void SelectReferenceWindow(ReferenceImageWindow win)
    {
        // Passing null deselects every window; the flag is set for every listed window, not only
        // the old and new ones.
        selectedWindow = win;
        for (int i = 0; i < windows.Count; i++)
        {
            var w = windows[i];
            if (w != null) w.SetSelectedReference(w == win);
        }
    }

    // ---------------------- Projection mode (shared with Paint Visibility) --

    /// <summary>Called when a manual paint stroke begins — releases an active overlay or decal,
    /// unless a reference mode is currently being activated.</summary>
    public void ReleaseReferenceForManualPaint()
    {
        // Ignores calls made while a mode is being activated (see activatingReferenceMode), and
        // does nothing when neither mode is active.
        if (activatingReferenceMode) return;
        if (activeOverlayWindow == null && activeDecalWindow == null) return;
        ClearActiveDecal();
        ClearActiveOverlay();
    }

    public void SetActiveOverlay(ReferenceImageWindow win)
    {
        if (win == null) return;

        // Turning on an overlay is reported as a change to what is drawn, then any decal mode is
        // ended so only one reference mode is active.
        MaterialBrushRelease.UserChangedWhatIsDrawn("you turned on an overlay");
        ClearActiveDecal();

        activatingReferenceMode = true;
        if (toolsPanel != null) toolsPanel.SelectBrush();
        activatingReferenceMode = false;

        // An open mask panel is closed through the panel; otherwise mask edit mode is turned off
        // on the mask directly.
        if (maskPanel != null && maskPanel.IsOpen) maskPanel.Close();
        else if (paintMask != null && paintMask.maskEditMode) paintMask.SetMaskEditMode(false);

        // Only the previous overlay's highlight is removed; re-activating the same window keeps
        // its visual on.
        if (activeOverlayWindow != null && activeOverlayWindow != win)
            activeOverlayWindow.SetActiveOverlayVisual(false);

        activeOverlayWindow = win;
        win.SetActiveOverlayVisual(true);
        win.GetPaintTexture();

        // Paint input blocking is suppressed and InputController is disabled while the projection
        // painter is enabled.
        if (paintInputBlocker != null)
            paintInputBlocker.blockingSuppressed = true;

        if (InputController.Instance != null)
            InputController.Instance.enabled = false;

        if (projectionPainter != null)
            projectionPainter.enabled = true;
    }

    public void ClearActiveOverlay()
    {
        // Restores the blocker and InputController unconditionally, even when a decal is active;
        // ClearActiveDecal instead restores them only when no overlay remains.
        if (activeOverlayWindow != null)
        {
            activeOverlayWindow.SetActiveOverlayVisual(false);
            activeOverlayWindow = null;
        }

        if (projectionPainter != null)
            projectionPainter.enabled = false;

        if (paintInputBlocker != null)
            paintInputBlocker.blockingSuppressed = false;

        if (InputController.Instance != null)
            InputController.Instance.enabled = true;
    }

    public void SetActiveDecal(ReferenceImageWindow win)
    {
        if (win == null) return;

        // The overlay is cleared first, which turns input back on; the lines below turn it off
        // again for decal mode.
        ClearActiveOverlay();

        activatingReferenceMode = true;
        if (toolsPanel != null) toolsPanel.SelectBrush();
        activatingReferenceMode = false;

        if (maskPanel != null && maskPanel.IsOpen) maskPanel.Close();
        else if (paintMask != null && paintMask.maskEditMode) paintMask.SetMaskEditMode(false);

        if (activeDecalWindow != null && activeDecalWindow != win)
            activeDecalWindow.SetActiveDecalVisual(false);

        activeDecalWindow = win;
        win.SetActiveDecalVisual(true);
        win.GetPaintTexture();

        if (paintInputBlocker != null)
            paintInputBlocker.blockingSuppressed = true;

        if (InputController.Instance != null)
            InputController.Instance.enabled = false;

        if (decalStamp != null)
            decalStamp.enabled = true;
    }

    public void ClearActiveDecal()
    {
        if (activeDecalWindow != null)
        {
            activeDecalWindow.SetActiveDecalVisual(false);
            activeDecalWindow = null;
        }

        if (decalStamp != null)
            decalStamp.enabled = false;

        // Input is restored only when no overlay is active. ReleaseReferenceForManualPaint clears
        // the decal before the overlay, so input ends up enabled either way.
        if (activeOverlayWindow == null)
        {
            if (paintInputBlocker != null)
                paintInputBlocker.blockingSuppressed = false;

            if (InputController.Instance != null)
                InputController.Instance.enabled = true;
        }
    }

}
