using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;
using TriLibCore.SFB;

/// <summary>
/// Controller for the "New Project" window — the entry point for starting work.
///
/// Holds the starter buttons, the batch import picker, and a scrollable list of recent model
/// folders and unsaved projects.
/// </summary>
public class NewProjectWindowController : MonoBehaviour
{
    [Header("Dependencies")]
    public AppManager appManager;
    public ModelImporter modelImporter;
    public PaintEngine paintEngine;
    public ReferenceImageController referenceImages;
    public ClipboardStarterController clipboardStarter;
    public AbrImporter abrImporter;
    public StampsPanel stampsPanel;
    public StampsWindowController stampsWindow;
    public ToolsPanel toolsPanel;

    [Header("UI")]
    public UIThemeController theme;

    // Model-type windows opened from the button bar, grouped together at the end of the panel.
    public PolytoriaAvatarController polytoriaAvatar;
    public RobloxAvatarController robloxAvatar;
    public RobloxR15AvatarController r15Avatar;
    public RobloxDynamicHeadController dynamicHead;
    public GrassController grass;
    public SkyboxController skybox;
    public JalnoNor.SpherePainter.SphericalPainterController spherical;
    public PhotoMeshWindowController photoMeshWindow;
    public IconBuilderController iconBuilder;

    [Header("Folders List (MU.2)")]
    [Tooltip("Builds the recent model folders and unsaved projects list. Auto-added if absent.")]
    public NewProjectRecentList recentList;

    [Header("Import Results (read by verification)")]
    public int lastModelCount;
    public int lastImageCount;
    public int lastBrushFileCount;
    public int lastSkippedCount;

    [Tooltip("Model files accepted by the From File picker. Extensions only — lowercase, no leading dot.")]
    public string[] modelExtensions = new string[] { "fbx", "obj", "lwo", "gltf", "glb", "dae", "stl", "ply", "3mf", "usd", "usda", "usdc" };
    public string[] imageExtensions = ImageFileExtensions.All;
    public string[] brushExtensions = new string[] { "abr" };

    UIDocument uiDocument;
    VisualElement appRoot;
    VisualElement panel;
    VisualElement header;
    Button closeBtn;

    Button clearBtn, clipboardBtn, importBtn, squareBtn, boxBtn, sphereBtn, nineSquareBtn;
    Button polytoriaBtn, robloxBtn, r15Btn, dynamicHeadBtn, grassBtn, skyboxBtn, sphericalBtn, photoMeshBtn, iconBtn;
    bool open;

    bool dragging;
    int dragPointerId = -1;
    bool userMoved;
    bool wantCenter;
    bool batchHasModel;
    bool batchMadePlane;
    string pendingBaseImageModelPath = "";
    static readonly int BaseMapId = Shader.PropertyToID("_BaseMap");
    static readonly int MainTexId = Shader.PropertyToID("_MainTex");

    public void Initialize(UIDocument doc, AppManager app)
    {
        uiDocument = doc;
        appManager = app;

        if (modelImporter == null && appManager != null)
            modelImporter = appManager.modelImporter;

        VisualElement root = uiDocument.rootVisualElement;
        appRoot = root.Q(null, "app") ?? root;

        panel = root.Q("newproject-panel");
        header = root.Q("newproject-panel-header");
        closeBtn = WindowChromeButtons.CreateCloseButton(null,
            "Close the New Project window");
        if (header != null)
            header.Insert(0, closeBtn);

        // The left slot of the header is an empty placeholder in the UXML. The close button now
        // provides that chrome, so leaving the slot in place would push the title off center.
        // Collapse it rather than deleting it from the UXML.
        VisualElement headerSlot = root.Q("newproject-header-pad");
        if (headerSlot != null)
        {
            headerSlot.style.width = 0;
            headerSlot.style.marginLeft = 0;
        }

        clearBtn        = root.Q<Button>("np-clear-btn");
        clipboardBtn    = root.Q<Button>("np-clipboard-btn");
        importBtn       = root.Q<Button>("np-import-btn");
        squareBtn       = root.Q<Button>("np-square-btn");
        boxBtn          = root.Q<Button>("np-box-btn");
        sphereBtn       = root.Q<Button>("np-sphere-btn");
        nineSquareBtn   = root.Q<Button>("np-ninesquare-btn");
        polytoriaBtn    = root.Q<Button>("np-polytoria-btn");
        robloxBtn       = root.Q<Button>("np-roblox-btn");
        r15Btn          = root.Q<Button>("np-r15-btn");
        dynamicHeadBtn  = root.Q<Button>("np-dynamichead-btn");
        grassBtn        = root.Q<Button>("np-grass-btn");
        skyboxBtn       = root.Q<Button>("np-skybox-btn");
        sphericalBtn    = root.Q<Button>("np-spherical-btn");
        photoMeshBtn    = root.Q<Button>("np-photomesh-btn");
        iconBtn         = root.Q<Button>("np-icon-btn");

        if (closeBtn != null) closeBtn.clicked += () => SetOpen(false);

        if (clearBtn != null) clearBtn.clicked += OnClear;
        if (clipboardBtn != null) clipboardBtn.clicked += OnClipboard;
        if (importBtn != null) importBtn.clicked += OnImport;
        if (squareBtn != null) squareBtn.clicked += OnSquare;
        if (boxBtn != null) boxBtn.clicked += OnBox;
        if (sphereBtn != null) sphereBtn.clicked += OnSphere;
        if (nineSquareBtn != null) nineSquareBtn.clicked += OnNineSquare;
        if (polytoriaBtn != null) polytoriaBtn.clicked += OnPolytoria;
        if (robloxBtn != null) robloxBtn.clicked += OnRoblox;
        if (r15Btn != null) r15Btn.clicked += OnRobloxR15;
        if (dynamicHeadBtn != null) dynamicHeadBtn.clicked += OnDynamicHead;
        if (grassBtn != null) grassBtn.clicked += OnGrass;
        if (skyboxBtn != null) skyboxBtn.clicked += OnSkybox;
        if (sphericalBtn != null) sphericalBtn.clicked += OnSpherical;
        if (photoMeshBtn != null) photoMeshBtn.clicked += OnPhotoMesh;
        if (iconBtn != null) iconBtn.clicked += OnIcon;

        // Every button gets a square picture-icon above its label when an icon has been
        // authored. Missing icons leave the plain-text label alone (SetGlyph handles that).
        SetGlyph(clipboardBtn, "Icons/paste",        "Clipboard");
        SetGlyph(squareBtn,    "Icons/np-square",    "Square");
        SetGlyph(boxBtn,       "Icons/np-box",       "Box");
        SetGlyph(sphereBtn,    "Icons/np-sphere",    "Sphere");
        SetGlyph(nineSquareBtn,"Icons/np-ninesquare","9-Square");

        if (theme == null)
            theme = FindObjectOfType<UIThemeController>(true);
        AccentHoverButton.AttachAll(theme,
            clipboardBtn, importBtn, squareBtn, boxBtn, sphereBtn, nineSquareBtn,
            polytoriaBtn, robloxBtn, r15Btn, dynamicHeadBtn, grassBtn, skyboxBtn,
            sphericalBtn, photoMeshBtn, iconBtn);

        // An inspector-assigned list is used first, then one on this GameObject. Only if both are
        // missing is a component added, which avoids duplicate lists.
        if (recentList == null)
            recentList = GetComponent<NewProjectRecentList>();
        if (recentList == null)
            recentList = gameObject.AddComponent<NewProjectRecentList>();
        // These references are set before Initialize, which may read them.
        recentList.appManager = appManager;
        recentList.window = this;
        recentList.Initialize(root);

        if (header != null)
        {
            header.RegisterCallback<PointerDownEvent>(OnHeaderDown);
            header.RegisterCallback<PointerMoveEvent>(OnHeaderMove);
            header.RegisterCallback<PointerUpEvent>(OnHeaderUp);
        }
        if (panel != null)
            panel.RegisterCallback<GeometryChangedEvent>(OnPanelGeometryChanged);
        // TrickleDown sees Escape before focused children handle it, so the window closes no
        // matter which element has focus.
        appRoot.RegisterCallback<KeyDownEvent>(OnRootKeyDown, TrickleDown.TrickleDown);

        // Auto-apply: a model imported through this window gets its companion base image
        // as soon as it finishes loading.
        if (modelImporter != null)
            modelImporter.OnModelLoaded += HandleModelLoaded;

        // The panel starts hidden. Because SetOpen(false) skips the rebuild, the recent list is
        // built only when the window is first opened.
        SetOpen(false);
    }

    void OnDestroy()
    {
        // Unsubscribed here because modelImporter can outlive this component. A stale handler
        // would otherwise run on a destroyed object.
        if (modelImporter != null)
            modelImporter.OnModelLoaded -= HandleModelLoaded;
    }

    public void Toggle() => SetOpen(!open);

    public void SetOpen(bool value)
    {
        open = value;
        if (panel != null)
            panel.style.display = open ? DisplayStyle.Flex : DisplayStyle.None;
        if (open)
        {
            if (recentList != null)
                recentList.Rebuild();
            ApplyDefaultPosition();
        }
    }

    /// <summary>
    /// Asks for the window to be centered in the app area the next time it has real geometry.
    /// One-shot: once the user moves the window, reopening keeps their spot. A
    /// GeometryChangedEvent callback retries if layout metrics are not ready the instant it opens.
    /// </summary>
    void ApplyDefaultPosition()
    {
        // Once the user has dragged the panel, it is never recentred again, even after closing and
        // reopening.
        if (panel == null || userMoved) return;
        wantCenter = true;
        CenterPanel();
    }

    void CenterPanel()
    {
        if (panel == null || userMoved || !wantCenter) return;
        VisualElement bounds = panel.parent;
        if (bounds == null) return;
        float panelWidth = panel.layout.width;
        float panelHeight = panel.layout.height;
        float boundsWidth = bounds.contentRect.width;
        float boundsHeight = bounds.contentRect.height;
        // Layout may be NaN or 0 on the frame the panel is shown. The method returns early and
        // leaves wantCenter set, so OnPanelGeometryChanged retries once sizes are real.
        if (float.IsNaN(panelWidth) || float.IsNaN(panelHeight) ||
            panelWidth <= 1f || panelHeight <= 1f ||
            boundsWidth <= 1f || boundsHeight <= 1f)
            return;

        // Clamped at 0 so a panel larger than its bounds sticks to the top-left instead of going
        // off-screen. For example, bounds 800 and panel 1000 give max(0, -100) = 0.
        panel.style.left = Mathf.Max(0f, (boundsWidth - panelWidth) * 0.5f);
        panel.style.top = Mathf.Max(0f, (boundsHeight - panelHeight) * 0.5f);
        wantCenter = false;
    }

    void OnPanelGeometryChanged(GeometryChangedEvent evt)
    {
        if (wantCenter) CenterPanel();
    }

    void OnHeaderDown(PointerDownEvent evt)
    {
        // Presses on the close button (or its children) must not start a drag. Otherwise pointer
        // capture would take the click away from the button.
        if (IsWithin(evt.target as VisualElement, closeBtn)) return;
        dragging = true;
        dragPointerId = evt.pointerId;
        // The pointer is captured so move and up events keep reaching the header when the cursor
        // leaves it during a fast drag.
        PointerCaptureHelper.CapturePointer(header, evt.pointerId);
        evt.StopPropagation();
    }

    void OnHeaderMove(PointerMoveEvent evt)
    {
        // Moves from other pointers are ignored, so a second touch cannot move the panel mid-drag.
        if (!dragging || evt.pointerId != dragPointerId) return;
        Vector2 delta = evt.deltaPosition;
        MovePanelBy(delta.x, delta.y);
        evt.StopPropagation();
    }

    void OnHeaderUp(PointerUpEvent evt)
    {
        if (!dragging || evt.pointerId != dragPointerId) return;
        dragging = false;
        dragPointerId = -1;
        if (PointerCaptureHelper.HasPointerCapture(header, evt.pointerId))
            PointerCaptureHelper.ReleasePointer(header, evt.pointerId);
        evt.StopPropagation();
    }

    void MovePanelBy(float dx, float dy)
    {
        if (panel == null) return;
        // Any drag, even one of zero distance, turns off automatic centring for good.
        userMoved = true;
        float left = panel.resolvedStyle.left;
        float top = panel.resolvedStyle.top;
        // resolvedStyle.left is NaN before an explicit position has been resolved, so the panel's
        // current layout position is used as the starting point.
        if (float.IsNaN(left)) left = panel.layout.x;
        if (float.IsNaN(top)) top = panel.layout.y;
        left += dx;
        top += dy;

        VisualElement bounds = panel.parent;
        if (bounds != null)
        {
            // When the panel is wider than its bounds, maxLeft is 0, which pins it to the left
            // edge instead of letting Clamp take an inverted range.
            float maxLeft = Mathf.Max(0f, bounds.contentRect.width - panel.layout.width);
            float maxTop = Mathf.Max(0f, bounds.contentRect.height - panel.layout.height);
            left = Mathf.Clamp(left, 0f, maxLeft);
            top = Mathf.Clamp(top, 0f, maxTop);
        }

        panel.style.left = left;
        panel.style.top = top;
    }

    void OnRootKeyDown(KeyDownEvent evt)
    {
        if (open && evt.keyCode == KeyCode.Escape)
        {
            SetOpen(false);
            evt.StopPropagation();
        }
    }

    static bool IsWithin(VisualElement node, VisualElement ancestor)
    {
        if (ancestor == null) return false;
        while (node != null)
        {
            if (node == ancestor) return true;
            node = node.parent;
        }
        return false;
    }

    /// <summary>
    /// Gives a button a picture-icon above its text label, loaded from Resources (key like
    /// "Icons/np-square"). When the icon is missing, the button keeps a plain text label,
    /// falling back to `fallbackLabel` when the UXML left the text empty.
    /// </summary>
    void SetGlyph(Button btn, string iconResource, string fallbackLabel = null)
    {
        if (btn == null) return;

        Texture2D tex = Resources.Load<Texture2D>(iconResource);
        if (tex == null)
        {
            // The fallback is used only when the UXML text is empty. "np-icon-only" is removed so
            // the style does not hide the newly added text.
            if (string.IsNullOrEmpty(btn.text) && !string.IsNullOrEmpty(fallbackLabel))
            {
                btn.text = fallbackLabel;
                btn.RemoveFromClassList("np-icon-only");
            }
            Debug.LogWarning("[NewProject] Icon '" + iconResource + "' not found; '" + btn.text + "' keeps its plain text label.");
            return;
        }

        string label = btn.text;
        // The text is moved into a child Label below the glyph. If it stayed on the Button, the
        // text would be drawn on top of the icon.
        btn.text = string.Empty;

        VisualElement glyph = new VisualElement();
        glyph.AddToClassList("np-btn-glyph");
        // Both child elements ignore picking, so clicks land on the Button and still fire
        // "clicked".
        glyph.pickingMode = PickingMode.Ignore;
        glyph.style.backgroundImage = new StyleBackground(tex);
        btn.Add(glyph);

        if (string.IsNullOrEmpty(label)) return;

        Label text = new Label(label);
        text.pickingMode = PickingMode.Ignore;
        btn.Add(text);
    }

    void OnClipboard()
    {
        SetOpen(false);
        if (clipboardStarter != null)
            clipboardStarter.TryStartFromClipboard();
        else
            Debug.LogWarning("[NewProject] No ClipboardStarterController wired.");
    }

    /// <summary>
    /// Removes a starter button from the panel and clears the reference to it.
    /// </summary>
    void RemoveStarterButton(ref Button btn)
    {
        if (btn == null) return;
        btn.RemoveFromHierarchy();
        btn = null;
    }

    void OnClear()
    {
        SetOpen(false);
        if (appManager == null) return;
        // Confirmation is asked only while there is work to lose (Viewing or Painting). In other
        // states the scene is cleared straight away.
        if (appManager.currentState == AppManager.AppState.Viewing ||
            appManager.currentState == AppManager.AppState.Painting)
        {
            ShowClearConfirm();
            return;
        }
        appManager.ClearScene();
    }

    /// <summary>
    /// Starter shapes: close the window and let the app manager load the chosen shape.
    /// </summary>
    public void OnSquare()
    {
        SetOpen(false);
        if (appManager != null) appManager.LoadSquare();
    }

    public void OnBox()
    {
        SetOpen(false);
        if (appManager != null) appManager.LoadBox();
    }

    public void OnSphere()
    {
        SetOpen(false);
        if (appManager != null) appManager.LoadSphere();
    }

    public void OnNineSquare()
    {
        SetOpen(false);
        if (appManager != null) appManager.LoadNineSquare();
    }

    public void OnPolytoria()
    {
        SetOpen(false);
        if (polytoriaAvatar != null) polytoriaAvatar.OpenAvatar();
    }

    public void OnRoblox()
    {
        SetOpen(false);
        if (robloxAvatar != null) robloxAvatar.OpenAvatar();
    }

    public void OnRobloxR15()
    {
        SetOpen(false);
        if (r15Avatar != null) r15Avatar.OpenAvatar();
    }

    public void OnDynamicHead()
    {
        SetOpen(false);
        if (dynamicHead != null) dynamicHead.OpenDynamicHead();
    }

    public void OnGrass()
    {
        SetOpen(false);
        if (grass != null) grass.OpenGrass();
    }

    public void OnSkybox()
    {
        SetOpen(false);
        if (skybox != null) skybox.OpenSkybox();
    }

    public void OnSpherical()
    {
        SetOpen(false);
        if (spherical != null) spherical.OpenSphericalPainter();
    }

    public void OnPhotoMesh()
    {
        SetOpen(false);
        if (photoMeshWindow != null) photoMeshWindow.SetOpen(true);
    }

    public void OnIcon()
    {
        SetOpen(false);
        if (iconBuilder != null) iconBuilder.OpenIcon();
    }

    void OnImport()
    {
        SetOpen(false);
        // Importing from the window's own button clears the scene first. The public overload
        // without an argument keeps the current scene.
        OpenImportDialog(true);
    }

    public void OpenImportDialog()
    {
        OpenImportDialog(false);
    }

    public void OpenImportDialog(bool startFresh)
    {
        ExtensionFilter[] filters = new[]
        {
            new ExtensionFilter("All Files", "*"),
            new ExtensionFilter("3D Models", modelExtensions),
            new ExtensionFilter("Images", imageExtensions),
            new ExtensionFilter("Photoshop Brushes", brushExtensions),
        };

        // Start where the user last imported something; a remembered file starts in its folder.
        string startDir = FolderRouter.Start(FolderPurpose.ImportModel);
        // FolderRouter may remember a file rather than a folder. In that case the picker is opened
        // in that file's folder.
        if (!string.IsNullOrEmpty(startDir) && System.IO.File.Exists(startDir))
            startDir = System.IO.Path.GetDirectoryName(startDir);

        IList<ItemWithStream> itemsToImport = NativeDialogs.OpenFilePanel(
            "Import Files", startDir, filters, true);

        if (itemsToImport == null || itemsToImport.Count == 0) return;

        List<string> paths = new List<string>();
        for (int i = 0; i < itemsToImport.Count; i++)
        {
            // Entries without data are dropped before ImportPaths. If every entry is dropped,
            // ImportPaths returns on an empty list.
            if (itemsToImport[i] == null || !itemsToImport[i].HasData) continue;
            paths.Add(itemsToImport[i].Name);
        }
        ImportPaths(paths, startFresh);
    }

    /// <summary>
    /// Headless batch import. Each file is sorted into one of these buckets:
    ///
    ///  - USDZ: not supported yet; skipped with a warning and the console opened on warnings.
    ///  - Model: the FIRST model in the batch sets the model; later models are skipped.
    ///  - Image: routed through clipboardStarter while the batch brings no model and has not
    ///    made a plane yet; otherwise loaded as a reference image.
    ///  - Brush (.abr): imported through abrImporter and shown in the Stamps panel.
    ///  - Anything else: tried as an image; when that fails it is counted as skipped and logged,
    ///    so imports never silently drop files.
    /// </summary>
    public void ImportPaths(List<string> paths)
    {
        ImportPaths(paths, false);
    }

    public void ImportPaths(List<string> paths, bool startFresh)
    {
        if (paths == null || paths.Count == 0) return;

        // Clearing happens before any file is routed, so images in this batch see an empty scene
        // and can make a plane.
        if (startFresh && appManager != null)
        {
            Debug.Log("[NewProject] Import from the New Project window: clearing the current scene so the imported file becomes the new project.");
            appManager.ClearScene();
        }

        // Counters are reset per batch and read after the call returns, so they describe only the
        // most recent import. A path that is null or empty is skipped without being counted
        // anywhere.
        lastModelCount = 0;
        lastImageCount = 0;
        lastBrushFileCount = 0;
        lastSkippedCount = 0;

        string modelPath = null;
        int firstStampIndex = -1;
        bool sawBrushes = false;

        // Decided once per import: when this batch brings its own model, images must not
        // build a plane of their own.
        batchHasModel = BatchContainsModel(paths);
        batchMadePlane = false;

        for (int i = 0; i < paths.Count; i++)
        {
            string path = paths[i];
            if (string.IsNullOrEmpty(path)) continue;

            string ext = GetExtension(path);

            // usdz is checked before the model list; if it were ever added to modelExtensions,
            // this branch would still skip it.
            if (ext == "usdz")
            {
                lastSkippedCount++;
                Debug.LogWarning("[NewProject] USDZ packages are not supported yet. Export the model as .usd, .usda, or .usdc and import that file: " + path);
                OpenImportConsoleWarnings();
            }
            else if (IsIn(ext, modelExtensions))
            {
                // Only the first model in list order is kept. Later models are counted as skipped,
                // even if they come earlier in the picker's display.
                if (modelPath == null)
                {
                    modelPath = path;
                    lastModelCount++;
                }
                else
                {
                    lastSkippedCount++;
                    Debug.Log("[NewProject] Only one model loads per import; skipping: " + path);
                }
            }
            else if (IsIn(ext, imageExtensions))
            {
                if (RouteImageFile(path))
                    lastImageCount++;
                else
                    lastSkippedCount++;
            }
            else if (IsIn(ext, brushExtensions))
            {
                if (abrImporter != null)
                {
                    // A brush file counts as imported even when it returns a negative index. Only
                    // a non-negative index feeds firstStampIndex, which stays the earliest one
                    // found.
                    int idx = abrImporter.ImportFromFile(path);
                    sawBrushes = true;
                    lastBrushFileCount++;
                    if (idx >= 0 && firstStampIndex < 0) firstStampIndex = idx;
                }
                else
                {
                    lastSkippedCount++;
                }
            }
            else
            {
                // Unknown extension: try it as an image, and skip it with a log line when
                // it cannot be read.
                if (RouteImageFile(path))
                    lastImageCount++;
                else
                {
                    lastSkippedCount++;
                    Debug.Log("[NewProject] JalnoNor could not read this file; skipping: " + path);
                }
            }
        }

        // Runs after the loop, so the Stamps window opens once per batch instead of once per .abr
        // file.
        if (sawBrushes) ShowImportedBrushes(firstStampIndex);

        if (modelPath != null)
        {
            // Set before LoadModelFromPath, because HandleModelLoaded reads it from the
            // OnModelLoaded event and would miss it if the load completed during the call.
            pendingBaseImageModelPath = modelPath;
            if (appManager != null)
            {
                // The flag is set just before the load, so the resolution prompt applies to this
                // model only.
                appManager.askResolutionOnNextLoad = true;
                appManager.LoadModelFromPath(modelPath);
            }
        }
    }

    bool RouteImageFile(string path)
    {
        // With no clipboardStarter, or once a plane exists or the batch has a model, images go to
        // referenceImages. If that is also missing, the image counts as skipped.
        if (clipboardStarter != null && !batchHasModel && !batchMadePlane)
        {
            // Once an image in this batch has made a plane from an empty scene, later
            // images go to the reference overlay instead.
            bool planePending = !clipboardStarter.SceneHasModel();
            bool routed = clipboardStarter.RouteImage(path);
            // batchMadePlane becomes true only when the scene was empty and routing succeeded. If
            // the scene already had a model, later images keep going to clipboardStarter.
            if (routed && planePending) batchMadePlane = true;
            return routed;
        }
        return referenceImages != null && referenceImages.LoadReferenceFromFile(path) != null;
    }

    void OpenImportConsoleWarnings()
    {
        var console = FindObjectOfType<ConsoleWindowController>(true);
        if (console == null) return;
        console.SetFilter(1);
        console.Open();
    }

    /// <summary>
    /// Finishes a batch that brought brushes in: resets the brush colour to white when a stamp
    /// was imported, selects the brush tool, focuses the first imported stamp, and opens the
    /// Stamps window.
    /// </summary>
    void ShowImportedBrushes(int firstStampIndex)
    {
        // The colour is reset to white only when a stamp index exists, so a brush pack that
        // produced nothing leaves the user's colour alone.
        if (firstStampIndex >= 0 && paintEngine != null)
            paintEngine.SetBrushColorFromTool(Color.white);
        if (toolsPanel != null) toolsPanel.SelectBrush();
        if (stampsPanel != null && firstStampIndex >= 0)
            stampsPanel.RefreshAndSelect(firstStampIndex);
        if (stampsWindow != null) stampsWindow.SetOpen(true);
    }

    // =========================================================
    // BASE IMAGE -> MODEL AUTO-APPLY
    // =========================================================

    /// <summary>
    /// Fires when ANY model finishes loading. If it is the model this window just imported
    /// (pendingBaseImageModelPath), apply its companion base image when the model brought no
    /// texture of its own.
    /// </summary>
    void HandleModelLoaded(GameObject model)
    {
        // The pending path is consumed before any check. Only the first model load after an import
        // is considered, so a later, unrelated load cannot pick up a stale companion image.
        if (string.IsNullOrEmpty(pendingBaseImageModelPath)) return;
        string path = pendingBaseImageModelPath;
        pendingBaseImageModelPath = "";

        // When the loaded file is not the one this window queued (another load finished first),
        // the fallback is dropped rather than applied to the wrong model.
        if (modelImporter == null || modelImporter.currentFilePath != path) return;
        ApplyBaseImageFallback(model, path);
    }

    /// <summary>
    /// Puts a companion image onto the model ONLY when none of its materials has a base texture
    /// of its own. The companion is the image the model's .mtl names as map_Kd, or else an
    /// image beside the model with the same name.
    /// </summary>
    public void ApplyBaseImageFallback(GameObject model, string modelPath)
    {
        if (model == null || string.IsNullOrEmpty(modelPath)) return;

        Renderer[] renderers = model.GetComponentsInChildren<Renderer>(true);
        if (renderers == null || renderers.Length == 0) return;

        // A single material that already has a base texture anywhere in the hierarchy cancels the
        // fallback for the whole model, so a partly textured import is left as it is.
        for (int r = 0; r < renderers.Length; r++)
        {
            Material[] mats = renderers[r] != null ? renderers[r].sharedMaterials : null;
            if (mats == null) continue;
            for (int m = 0; m < mats.Length; m++)
                if (GetBaseTexture(mats[m]) != null) return;
        }

        string modelFolder = System.IO.Path.GetDirectoryName(modelPath);
        string baseName = System.IO.Path.GetFileNameWithoutExtension(modelPath);
        if (string.IsNullOrEmpty(modelFolder) || string.IsNullOrEmpty(baseName)) return;

        // The .mtl reference takes priority. The same-name scan runs only when there is no .mtl,
        // it has no map_Kd line, or none of its files exist.
        string companionPath = FindTextureViaMaterialFile(modelFolder, baseName)
                            ?? FindSameNameImage(modelFolder, baseName);
        if (companionPath == null)
        {
            Debug.Log("[NewProject] No material or same-name base image found for '" + baseName + "'; keeping the white base.");
            return;
        }

        Texture2D tex = LoadImageFile(companionPath);
        if (tex == null)
        {
            Debug.Log("[NewProject] Base image candidate could not be read: " + companionPath);
            return;
        }

        int placed = 0;
        for (int r = 0; r < renderers.Length; r++)
        {
            // sharedMaterials are edited, so the texture goes onto the material assets that every
            // renderer sharing them uses, not onto per-renderer copies.
            Material[] mats = renderers[r] != null ? renderers[r].sharedMaterials : null;
            if (mats == null) continue;
            for (int m = 0; m < mats.Length; m++)
            {
                Material mat = mats[m];
                // Materials that already have a texture are skipped. Materials with neither
                // _BaseMap nor _MainTex are not counted, so "placed" can be lower than the number
                // of materials.
                if (mat == null || GetBaseTexture(mat) != null) continue;

                // _BaseMap takes priority, in the same order GetBaseTexture reads, so the texture
                // lands in the slot the shader is checked by.
                if (mat.HasProperty(BaseMapId)) { mat.SetTexture(BaseMapId, tex); placed++; }
                else if (mat.HasProperty(MainTexId)) { mat.SetTexture(MainTexId, tex); placed++; }
            }
        }

        Debug.Log("[NewProject] Used '" + System.IO.Path.GetFileName(companionPath) +
                  "' as the base image on " + placed + " material(s) of '" + baseName + "'.");
    }

    /// <summary>
    /// Reads the .mtl that sits beside a model and returns the first image it references as
    /// map_Kd that exists on disk, or null when there is no .mtl or no such image.
    /// </summary>
    string FindTextureViaMaterialFile(string folder, string baseName)
    {
        string mtlPath = System.IO.Path.Combine(folder, baseName + ".mtl");
        if (!System.IO.File.Exists(mtlPath)) return null;

        try
        {
            string[] lines = System.IO.File.ReadAllLines(mtlPath);
            for (int i = 0; i < lines.Length; i++)
            {
                string line = lines[i] == null ? "" : lines[i].Trim();
                if (!line.StartsWith("map_Kd", System.StringComparison.OrdinalIgnoreCase)) continue;

                string[] tokens = line.Split(new[] { ' ', '\t' }, System.StringSplitOptions.RemoveEmptyEntries);
                if (tokens.Length < 2) continue;
                // The last token is taken because map_Kd options such as "-s 1 1 1" come before
                // the file name. For example, "map_Kd -bm 0.5 wood.png" yields "wood.png". A name
                // containing spaces would be cut down to its final word.
                string candidate = tokens[tokens.Length - 1];
                // Relative names are resolved against the model's folder, not the working
                // directory.
                string resolved = System.IO.Path.IsPathRooted(candidate)
                    ? candidate
                    : System.IO.Path.Combine(folder, candidate);
                if (System.IO.File.Exists(resolved))
                    return resolved;
            }
        }
        catch (System.Exception e)
        {
            Debug.LogWarning("[NewProject] Could not read material file '" + mtlPath + "': " + e.Message);
        }
        return null;
    }

    /// <summary>
    /// Returns the first image in `folder` whose file name is `baseName` (any case) plus one of
    /// the supported image extensions.
    /// </summary>
    string FindSameNameImage(string folder, string baseName)
    {
        try
        {
            // Files are compared in the order Directory.GetFiles returns them. When "rock.png" and
            // "rock.jpg" both exist, which one wins depends on that order.
            string[] all = System.IO.Directory.GetFiles(folder);
            for (int i = 0; i < all.Length; i++)
            {
                string p = all[i];
                string stem = System.IO.Path.GetFileNameWithoutExtension(p);
                string ext = GetExtension(p);
                if (string.Equals(stem, baseName, System.StringComparison.OrdinalIgnoreCase) &&
                    IsIn(ext, imageExtensions))
                    return p;
            }
        }
        catch (System.Exception e)
        {
            Debug.LogWarning("[NewProject] Could not scan folder '" + folder + "': " + e.Message);
        }
        return null;
    }

    /// <summary>
    /// Loads one image file through ImageFileLoader.Load, reporting a failed load through
    /// ImageLoadAlert. The texture gets repeat wrapping and bilinear filtering.
    /// </summary>
    Texture2D LoadImageFile(string path)
    {
        try
        {
            Texture2D tex = ImageFileLoader.Load(path);
            if (tex == null)
            {
                ImageLoadAlert.Failure(path);
                return null;
            }
            tex.wrapMode = TextureWrapMode.Repeat;
            tex.filterMode = FilterMode.Bilinear;
            return tex;
        }
        catch (System.Exception e)
        {
            Debug.LogWarning("[NewProject] Failed to load image '" + path + "': " + e.Message);
            return null;
        }
    }

    /// <summary>The texture a material wears today — _BaseMap first, then _MainTex.</summary>
    static Texture GetBaseTexture(Material mat)
    {
        if (mat == null) return null;
        if (mat.HasProperty(BaseMapId))
        {
            Texture t = mat.GetTexture(BaseMapId);
            if (t != null) return t;
        }
        if (mat.HasProperty(MainTexId))
        {
            Texture t = mat.GetTexture(MainTexId);
            if (t != null) return t;
        }
        return null;
    }

    /// <summary>True when the batch brings a model of its own, so an image beside it must not
    /// build a separate plane.</summary>
    bool BatchContainsModel(List<string> paths)
    {
        if (paths == null) return false;
        for (int i = 0; i < paths.Count; i++)
        {
            if (string.IsNullOrEmpty(paths[i])) continue;
            if (IsIn(GetExtension(paths[i]), modelExtensions)) return true;
        }
        return false;
    }

    static string GetExtension(string path)
    {
        string ext = System.IO.Path.GetExtension(path);
        if (string.IsNullOrEmpty(ext)) return "";
        // Extensions are normalised to match the lists' format: lowercase with no dot. For
        // example, "Model.FBX" becomes "fbx". A path without an extension gives "", which IsIn
        // rejects.
        return ext.TrimStart('.').ToLowerInvariant();
    }

    static bool IsIn(string ext, string[] set)
    {
        // Matching is exact after normalisation, so list entries must themselves be lowercase with
        // no leading dot.
        if (string.IsNullOrEmpty(ext) || set == null) return false;
        for (int i = 0; i < set.Length; i++)
            if (ext == set[i]) return true;
        return false;
    }

    void ShowClearConfirm()
    {
        // Any earlier overlay is removed first, so repeated clicks never stack confirm dialogs.
        HideClearConfirm();

        clearConfirmOverlay = DestructiveConfirmDialog.Show(appRoot,
            "Start a blank\nproject?",
            "This removes the model and ALL paint work: every layer, stroke, and color. This cannot be undone.",
            "Clear Everything",
            () =>
            {
                // Both callbacks clear the reference, so HideClearConfirm does not remove an
                // overlay that the dialog has already dismissed.
                clearConfirmOverlay = null;
                if (appManager != null) appManager.ClearScene();
            },
            () => { clearConfirmOverlay = null; });
    }

    void HideClearConfirm()
    {
        if (clearConfirmOverlay != null)
        {
            clearConfirmOverlay.RemoveFromHierarchy();
            clearConfirmOverlay = null;
        }
    }

    VisualElement clearConfirmOverlay;
}
