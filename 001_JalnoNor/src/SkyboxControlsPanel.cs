/*
 * Drives the skybox settings window in a UI Toolkit document. Initialize looks up named elements,
 * fills the aspect and style buttons from SkyboxMap, and wires each control to the skybox, horizon
 * painter, viewport guide, exporter, layer importer or reference cube. Update runs every frame: it
 * shows or hides the open button from the skybox's loaded state, and it reapplies the saved zoom
 * and resyncs the controls when that state changes. Button highlights are rebuilt from the current
 * selections or saved preferences, never from click history. The window is centered on open until
 * the user drags it by its header, and it stays clamped inside its parent.
 */
using UnityEngine;
using UnityEngine.UIElements;
using JalnoNor.Skybox;

// Runtime controller for the skybox settings window.
// Styling follows the app's UIThemeController: vivid accent text + border ONLY when on.
public class SkyboxControlsPanel : MonoBehaviour
{
    public SkyboxController skybox;
    public SkyHorizonPainter horizonPainter;
    public SkyboxViewportGuide viewportGuide;
    public UIThemeController theme;            // assigned at build, or found on first use
    public Camera viewCamera;                  // the view camera (zoom)
    public SkyboxExporter exporter;            // cross/cube export
    public SkyboxLayerImporter layerImporter;  // paste the sky into the active PBR layer
    public SkyboxReferenceCube referenceCube;  // 3D reference-image cube

    private UnityEngine.UIElements.Button openBtn;
    private UnityEngine.UIElements.VisualElement window;
    private UnityEngine.UIElements.VisualElement header;
    private UnityEngine.UIElements.Button closeBtn;
    private UnityEngine.UIElements.VisualElement texturesWindow;
    private UnityEngine.UIElements.Button orientHBtn, orientVBtn;
    private UnityEngine.UIElements.Button[] aspectBtns;
    private UnityEngine.UIElements.Button[] presetBtns;
    private UnityEngine.UIElements.Label presetNote;
    private UnityEngine.UIElements.Button dayBtn, nightBtn;
    private UnityEngine.UIElements.Slider zoomSlider;
    private UnityEngine.UIElements.Label zoomValue;
    private UnityEngine.UIElements.Button exportBtn, exportCrossBtn, layerFromSkyBtn, refLoadBtn, refRemoveBtn;
    private UnityEngine.UIElements.VisualElement refControls;
    private UnityEngine.UIElements.Slider refOpacitySlider, refRotationSlider;
    /// <summary>
    /// Mirrors the window's display state so ToggleWindow and Update can tell whether it is open
    /// without reading resolved styles.
    /// </summary>
    private bool windowOpen;
    /// <summary>
    /// The loaded state seen on the previous Update, used to detect the frame where a skybox
    /// becomes loaded or unloaded.
    /// </summary>
    private bool wasLoaded;
    private bool userMoved;      // true once the user drags the window - stops auto-centering
    private bool wantCenter;     // center once the window has a real layout size
    private bool dragging;
    /// <summary>
    /// Id of the pointer that started the header drag; -1 when no drag is active, so moves and
    /// releases from other pointers are ignored.
    /// </summary>
    private int dragPointerId = -1;

    /// <summary>
    /// Must run once after the document is built; with a null document nothing is queried or wired,
    /// and every handler later finds its fields null and does nothing. Every lookup may return
    /// null, so each element is checked before use.
    /// </summary>
    public void Initialize(UnityEngine.UIElements.UIDocument doc)
    {
        if (doc == null) return;
        UnityEngine.UIElements.VisualElement root = doc.rootVisualElement;

        // Passing true includes inactive objects in the search; if nothing is found the styling
        // methods below fall back to a fixed accent color and inline borders.
        if (theme == null) theme = FindObjectOfType<UIThemeController>(true);

        openBtn     = root.Q<UnityEngine.UIElements.Button>("skybox-settings-btn");
        window      = root.Q<UnityEngine.UIElements.VisualElement>("skybox-window");
        header      = root.Q<UnityEngine.UIElements.VisualElement>("skybox-window-header");
        closeBtn    = root.Q<UnityEngine.UIElements.Button>("skybox-window-close-btn");
        texturesWindow = root.Q<UnityEngine.UIElements.VisualElement>("textures-window");
        orientHBtn  = root.Q<UnityEngine.UIElements.Button>("sky-orient-h-btn");
        orientVBtn  = root.Q<UnityEngine.UIElements.Button>("sky-orient-v-btn");
        dayBtn      = root.Q<UnityEngine.UIElements.Button>("sky-day-btn");
        nightBtn    = root.Q<UnityEngine.UIElements.Button>("sky-night-btn");
        zoomSlider  = root.Q<UnityEngine.UIElements.Slider>("sky-zoom-slider");
        zoomValue   = root.Q<UnityEngine.UIElements.Label>("sky-zoom-value");

        // Aspect rows: sky-aspect-0..n (in AspectNames order).
        int nAspects = SkyboxMap.AspectNames.Length;
        aspectBtns = new UnityEngine.UIElements.Button[nAspects];
        for (int i = 0; i < nAspects; i++)
        {
            UnityEngine.UIElements.Button b = root.Q<UnityEngine.UIElements.Button>("sky-aspect-" + i);
            aspectBtns[i] = b;
            if (b != null)
            {
                b.text = SkyboxMap.AspectNames[i];
                // The loop variable is shared across iterations, so it is copied here; without the
                // copy every lambda would see the final value of i.
                int index = i;
                b.clicked += () => PickAspect(index);
            }
        }

        // Style rows: sky-preset-0..n (in PresetNames order), with the full style line as a tooltip.
        int nPresets = SkyboxMap.PresetNames.Length;
        presetBtns = new UnityEngine.UIElements.Button[nPresets];
        for (int i = 0; i < nPresets; i++)
        {
            UnityEngine.UIElements.Button b = root.Q<UnityEngine.UIElements.Button>("sky-preset-" + i);
            presetBtns[i] = b;
            if (b != null)
            {
                b.text = SkyboxMap.PresetNames[i];
                b.tooltip = SkyboxMap.PresetSummary(i);
                int index = i;
                b.clicked += () => PickPreset(index);
            }
        }
        presetNote = root.Q<UnityEngine.UIElements.Label>("sky-preset-note");

        exportBtn      = root.Q<UnityEngine.UIElements.Button>("sky-export-btn");
        exportCrossBtn = root.Q<UnityEngine.UIElements.Button>("sky-export-cross-btn");
        layerFromSkyBtn = root.Q<UnityEngine.UIElements.Button>("sky-layer-import-btn");
        refLoadBtn     = root.Q<UnityEngine.UIElements.Button>("sky-ref-load-btn");
        refRemoveBtn   = root.Q<UnityEngine.UIElements.Button>("sky-ref-remove-btn");
        refControls    = root.Q<UnityEngine.UIElements.VisualElement>("sky-ref-controls");
        refOpacitySlider  = root.Q<UnityEngine.UIElements.Slider>("sky-ref-opacity-slider");
        refRotationSlider = root.Q<UnityEngine.UIElements.Slider>("sky-ref-rotation-slider");

        if (exportBtn != null)
            exportBtn.clicked += () => { if (exporter != null) exporter.ExportSkybox(); };
        if (exportCrossBtn != null)
            exportCrossBtn.clicked += () => { if (exporter != null) exporter.ExportCross(); };

        if (layerFromSkyBtn != null)
            layerFromSkyBtn.clicked += () => { if (layerImporter != null) layerImporter.ApplyToActiveLayer(); };

        if (refLoadBtn != null)
            refLoadBtn.clicked += () => { if (referenceCube != null) { referenceCube.LoadReference(); SyncReferenceControls(); } };
        if (refRemoveBtn != null)
            refRemoveBtn.clicked += () => { if (referenceCube != null) { referenceCube.RemoveReference(); SyncReferenceControls(); } };
        if (refOpacitySlider != null)
        {
            // Seeds the slider without raising its change event, so startup does not push a value
            // back into the cube; 0.5 and 0 are used when no cube is assigned.
            refOpacitySlider.SetValueWithoutNotify(referenceCube != null ? referenceCube.opacity : 0.5f);
            refOpacitySlider.RegisterValueChangedCallback(evt => { if (referenceCube != null) referenceCube.SetOpacity(evt.newValue); });
        }
        if (refRotationSlider != null)
        {
            refRotationSlider.SetValueWithoutNotify(referenceCube != null ? referenceCube.yawDeg : 0f);
            refRotationSlider.RegisterValueChangedCallback(evt => { if (referenceCube != null) referenceCube.SetYaw(evt.newValue); });
        }

        if (openBtn != null)    openBtn.clicked    += ToggleWindow;
        if (closeBtn != null)   closeBtn.clicked   += CloseWindow;
        if (orientHBtn != null) orientHBtn.clicked += () => PickOrientation(false);
        if (orientVBtn != null) orientVBtn.clicked += () => PickOrientation(true);
        if (dayBtn != null)     dayBtn.clicked     += () => { if (horizonPainter != null) horizonPainter.ApplyDay(); };
        if (nightBtn != null)   nightBtn.clicked   += () => { if (horizonPainter != null) horizonPainter.ApplyNight(); };

        if (header != null)
        {
            header.RegisterCallback<PointerDownEvent>(OnHeaderDown);
            header.RegisterCallback<PointerMoveEvent>(OnHeaderMove);
            header.RegisterCallback<PointerUpEvent>(OnHeaderUp);
        }
        if (window != null)
            window.RegisterCallback<GeometryChangedEvent>(OnWindowGeometry);

        // Zoom slider is stored as FOV.
        float savedFov = Mathf.Clamp(UserPreferences.GetSkyboxZoomFov(60f), 25f, 100f);
        if (zoomSlider != null)
        {
            // The slider holds a 0..1 position rather than degrees; a 60 degree FOV becomes
            // (60-100)/(25-100), about 0.53.
            zoomSlider.SetValueWithoutNotify(TFromFov(savedFov));
            zoomSlider.RegisterValueChangedCallback(evt =>
            {
                float fov = FovFromT(evt.newValue);
                // Each slider change is saved first, then applied to the camera (only if a skybox
                // is loaded) and shown in the label.
                UserPreferences.SaveSkyboxZoomFov(fov);
                ApplyZoom(fov);
                UpdateZoomLabel(fov);
            });
        }
        UpdateZoomLabel(savedFov);

        SyncChoiceButtons();
        // Closing here also clears any active styling on the open button; the button is then
        // hidden until Update finds a loaded skybox.
        SetWindowOpen(false);
        if (openBtn != null)
            openBtn.style.display = DisplayStyle.None;
    }

    private void Update()
    {
        // The settings button only appears once a skybox is loaded, and steps aside while Textures is open.
        bool loaded = skybox != null && skybox.IsSkyboxLoaded();
        // Reads the resolved display of the textures window, so this reflects hiding done by
        // stylesheets as well as by inline style.
        bool texturesOpen = texturesWindow != null && texturesWindow.resolvedStyle.display != DisplayStyle.None;
        bool showButton = loaded && !texturesOpen;
        if (openBtn != null)
            openBtn.style.display = showButton ? DisplayStyle.Flex : DisplayStyle.None;
        // If the button has to disappear while the window is open, the window is closed with it so
        // it cannot be left open without a way to toggle it.
        if (!showButton && windowOpen)
            SetWindowOpen(false);

        // On the frame a skybox first reports loaded, the saved zoom is applied, because ApplyZoom
        // does nothing while no skybox is loaded.
        if (loaded && !wasLoaded)
            ApplyZoom(Mathf.Clamp(UserPreferences.GetSkyboxZoomFov(60f), 25f, 100f));
        if (loaded != wasLoaded && windowOpen)
        {
            SyncReferenceControls();
            SyncChoiceButtons();
        }
        wasLoaded = loaded;
    }

    /// <summary>
    /// The clamped index is saved even when no skybox is loaded, so it becomes the selection
    /// CurrentPreset reports until a skybox takes over.
    /// </summary>
    private void PickPreset(int index)
    {
        // Saves the style and hands it to the loaded skybox.
        int clamped = SkyboxMap.ClampPresetIndex(index);
        UserPreferences.SaveSkyboxPreset(clamped);
        if (skybox != null && skybox.IsSkyboxLoaded())
            skybox.presetIndex = clamped;
        SyncChoiceButtons();
    }

    /// <summary>
    /// A loaded skybox's own index wins; otherwise the saved preference is used, with 0 as the
    /// default. Both paths are clamped to a valid preset.
    /// </summary>
    private int CurrentPreset()
    {
        if (skybox != null && skybox.IsSkyboxLoaded())
            return SkyboxMap.ClampPresetIndex(skybox.presetIndex);
        return SkyboxMap.ClampPresetIndex(UserPreferences.GetSkyboxPreset(0));
    }

    private void UpdatePresetNote()
    {
        if (presetNote == null) return;
        int p = CurrentPreset();
        string note = SkyboxMap.PresetSummary(p);
        // Only mention the mismatch when the loaded skybox is actually the one that differs.
        if (skybox != null && skybox.IsSkyboxLoaded())
        {
            int canvas = skybox.forcedResolution;
            int preset = SkyboxMap.PresetCanvasResolution(p);
            // A forcedResolution of 0 or less is treated as no fixed canvas and adds nothing. For
            // example, a 2048 canvas with a preset of 1024 appends a note saying the export
            // resamples down.
            if (canvas > 0 && canvas != preset)
                note += " Your canvas is " + canvas + " per face, so the export resamples " +
                        (canvas > preset ? "down" : "up") + ".";
        }
        presetNote.text = note;
    }

    /// <summary>
    /// The remove button and the opacity and rotation sliders only show while the cube reports a
    /// loaded reference. Slider values are copied from the cube without notify, so syncing does not
    /// call SetOpacity or SetYaw again.
    /// </summary>
    private void SyncReferenceControls()
    {
        bool loaded = referenceCube != null && referenceCube.IsLoaded();
        if (refControls != null)
            refControls.style.display = loaded ? DisplayStyle.Flex : DisplayStyle.None;
        if (refRemoveBtn != null)
            refRemoveBtn.style.display = loaded ? DisplayStyle.Flex : DisplayStyle.None;
        if (loaded)
        {
            if (refOpacitySlider != null) refOpacitySlider.SetValueWithoutNotify(referenceCube.opacity);
            if (refRotationSlider != null) refRotationSlider.SetValueWithoutNotify(referenceCube.yawDeg);
        }
    }

    // ---- viewport pickers ----

    private void PickOrientation(bool v)
    {
        if (viewportGuide != null) viewportGuide.SetVertical(v);
        SyncChoiceButtons();
    }

    private void PickAspect(int index)
    {
        if (viewportGuide != null) viewportGuide.SetAspectIndex(index);
        SyncChoiceButtons();
    }

    /// <summary>
    /// Without a viewport guide, orientation and aspect come from saved preferences (defaults
    /// horizontal and 0), so the highlights still match what a guide would start with. Exactly one
    /// button per group is marked, and any button whose index matches no valid selection stays
    /// plain.
    /// </summary>
    public void SyncChoiceButtons()
    {
        bool v = viewportGuide != null ? viewportGuide.vertical : UserPreferences.GetSkyboxVertical(false);
        int aspect = viewportGuide != null ? viewportGuide.aspectIndex : UserPreferences.GetSkyboxAspectIndex(0);
        SetChoiceActive(orientHBtn, !v);
        SetChoiceActive(orientVBtn, v);
        if (aspectBtns != null)
            for (int i = 0; i < aspectBtns.Length; i++)
                SetChoiceActive(aspectBtns[i], i == aspect);
        int preset = CurrentPreset();
        if (presetBtns != null)
            for (int i = 0; i < presetBtns.Length; i++)
                SetChoiceActive(presetBtns[i], i == preset);
        UpdatePresetNote();
    }

    // Maps the zoom slider (0..1, drag right = closer) to a perspective FOV (degrees).
    private static float TFromFov(float fov) { return Mathf.InverseLerp(100f, 25f, fov); }
    private static float FovFromT(float t) { return Mathf.Lerp(100f, 25f, Mathf.Clamp01(t)); }

    // Zoom is applied as the view camera's field of view, only while a skybox is loaded.
    private void ApplyZoom(float fov)
    {
        // Returning early leaves the camera's current FOV unchanged; Update applies the saved
        // value once a skybox loads.
        if (viewCamera == null || skybox == null || !skybox.IsSkyboxLoaded()) return;
        // An orthographic view is left untouched.
        if (viewCamera.orthographic) return;
        viewCamera.fieldOfView = fov;
    }

    private void UpdateZoomLabel(float fov)
    {
        if (zoomValue != null)
        {
            // Magnification is measured against a 60 degree FOV as 1x: tan(30) / tan(fov / 2). At
            // 25 degrees that is 0.577 / 0.222, shown as 2.6x; at 100 degrees it is 0.577 / 1.192,
            // shown as 0.5x. Max(1, fov) keeps the tangent away from zero.
            float meFace = Mathf.Tan(Mathf.Deg2Rad * 30f) / Mathf.Tan(Mathf.Deg2Rad * Mathf.Max(1f, fov) * 0.5f);
            zoomValue.text = meFace.ToString("0.0") + "x";
        }
    }

    private void ToggleWindow() { SetWindowOpen(!windowOpen); }
    private void CloseWindow()  { SetWindowOpen(false); }

    /// <summary>
    /// The open button's active styling is updated on both open and close, even when the window
    /// element itself was not found.
    /// </summary>
    private void SetWindowOpen(bool open)
    {
        windowOpen = open;
        if (window != null)
        {
            window.style.display = open ? DisplayStyle.Flex : DisplayStyle.None;
            if (open)
            {
                ApplyWindowAccentBorder();
                SyncChoiceButtons();
                SyncReferenceControls();
                // Re-center every time the window opens (until the user drags it).
                if (!userMoved)
                {
                    // A freshly shown window often has no layout yet, so wantCenter stays set and
                    // OnWindowGeometry retries once a real size arrives.
                    wantCenter = true;
                    CenterWindow();
                }
            }
        }
        SetButtonActive(open);
    }

    // ---------- window centering / dragging ----------
    private void CenterWindow()
    {
        // Runs only while a centering request is pending and the user has never dragged the
        // window.
        if (window == null || userMoved || !wantCenter) return;
        UnityEngine.UIElements.VisualElement parent = window.parent;
        if (parent == null) return;
        float w = window.layout.width;
        float h = window.layout.height;
        float parentW = parent.contentRect.width;
        float parentH = parent.contentRect.height;
        // NaN or sizes of 1 or less mean layout has not happened yet; returning without clearing
        // wantCenter lets the next geometry event try again.
        if (float.IsNaN(w) || float.IsNaN(h) || w <= 1f || h <= 1f || parentW <= 1f || parentH <= 1f) return;
        // For example, a 400-wide window in a 1920-wide parent gets left = 760. Max(0) pins a
        // window larger than its parent to the top-left edge instead of a negative offset.
        window.style.left = Mathf.Max(0f, (parentW - w) * 0.5f);
        window.style.top = Mathf.Max(0f, (parentH - h) * 0.5f);
        wantCenter = false;
    }

    private void OnWindowGeometry(GeometryChangedEvent evt)
    {
        // Centering is done from the geometry callback because the window's size is only known
        // after UI Toolkit lays it out.
        if (wantCenter) CenterWindow();
    }

    private void OnHeaderDown(PointerDownEvent evt)
    {
        // A press that lands on the close button or anything inside it is left alone, so clicking
        // close does not start a drag.
        if (IsWithin(evt.target as VisualElement, closeBtn)) return;
        dragging = true;
        dragPointerId = evt.pointerId;
        // Capturing the pointer keeps move and up events going to the header even when the pointer
        // leaves it during a fast drag.
        PointerCaptureHelper.CapturePointer(header, evt.pointerId);
        evt.StopPropagation();
    }

    private void OnHeaderMove(PointerMoveEvent evt)
    {
        if (!dragging || evt.pointerId != dragPointerId) return;
        // deltaPosition is the movement since the previous move event, so the window follows the
        // pointer by small steps.
        Vector2 delta = evt.deltaPosition;
        MoveWindowBy(delta.x, delta.y);
        evt.StopPropagation();
    }

    private void OnHeaderUp(PointerUpEvent evt)
    {
        if (!dragging || evt.pointerId != dragPointerId) return;
        dragging = false;
        dragPointerId = -1;
        // The capture is only released if the header still holds it, since it may already have
        // been lost.
        if (PointerCaptureHelper.HasPointerCapture(header, evt.pointerId))
            PointerCaptureHelper.ReleasePointer(header, evt.pointerId);
        evt.StopPropagation();
    }

    private void MoveWindowBy(float dx, float dy)
    {
        if (window == null) return;
        // Any drag turns off auto-centering for the rest of this component's life and drops any
        // pending centering request.
        userMoved = true;
        wantCenter = false;
        // Starts from the resolved left and top and falls back to the layout position when they
        // are NaN, so the first drag step works before any inline offset has been set.
        float x = window.resolvedStyle.left;
        float y = window.resolvedStyle.top;
        if (float.IsNaN(x)) x = window.layout.x;
        if (float.IsNaN(y)) y = window.layout.y;
        x += dx;
        y += dy;
        UnityEngine.UIElements.VisualElement parent = window.parent;
        if (parent != null)
        {
            // Keeps the whole window inside the parent's content area; when the window is larger
            // than the parent, the maximum becomes 0 and the window is pinned to the top-left.
            float maxX = Mathf.Max(0f, parent.contentRect.width - window.layout.width);
            float maxY = Mathf.Max(0f, parent.contentRect.height - window.layout.height);
            x = Mathf.Clamp(x, 0f, maxX);
            y = Mathf.Clamp(y, 0f, maxY);
        }
        window.style.left = x;
        window.style.top = y;
    }

    /// <summary>
    /// Walks up the parent chain from node; a null target or a null ancestor yields false.
    /// </summary>
    private static bool IsWithin(VisualElement node, VisualElement ancestor)
    {
        if (ancestor == null) return false;
        while (node != null)
        {
            if (node == ancestor) return true;
            node = node.parent;
        }
        return false;
    }

    // The open window carries the vivid accent border.
    private void ApplyWindowAccentBorder()
    {
        if (window == null) return;
        if (theme == null) theme = FindObjectOfType<UIThemeController>(true);
        // The theme lookup is retried on each call while no theme is found; without a theme a
        // fixed fallback accent and inline borders are used.
        Color accent = theme != null ? theme.GetAccentVivid() : new Color(1f, 0.55f, 0.15f, 1f);
        if (theme != null) theme.SetBorderColor(window, accent);
        else SetBorder(window, accent);
    }

    // Active = accent text and accent border; inactive = inline color and border color cleared
    // back to the stylesheet's.
    private void SetChoiceActive(UnityEngine.UIElements.Button btn, bool on)
    {
        if (btn == null) return;
        if (theme == null) theme = FindObjectOfType<UIThemeController>(true);
        Color accent = theme != null ? theme.GetAccentVivid() : new Color(1f, 0.55f, 0.15f, 1f);
        if (on)
        {
            btn.AddToClassList("accent-vivid-fg");
            btn.style.color = accent;
            if (theme != null) theme.SetBorderColor(btn, accent);
            else SetBorder(btn, accent);
            return;
        }
        btn.RemoveFromClassList("accent-vivid-fg");
        // StyleKeyword.Null removes the inline values set in the active branch, so the
        // stylesheet's color and border color apply again. Border widths are left as they are.
        btn.style.color = StyleKeyword.Null;
        btn.style.borderTopColor = StyleKeyword.Null;
        btn.style.borderRightColor = StyleKeyword.Null;
        btn.style.borderBottomColor = StyleKeyword.Null;
        btn.style.borderLeftColor = StyleKeyword.Null;
    }

    // Open-settings button shows the framed "active" look (vivid text + border) while the window is open.
    private void SetButtonActive(bool on)
    {
        if (openBtn == null) return;
        if (theme == null) theme = FindObjectOfType<UIThemeController>(true);
        Color accent = theme != null ? theme.GetAccentVivid() : new Color(1f, 0.55f, 0.15f, 1f);
        if (on)
        {
            openBtn.AddToClassList("accent-vivid-fg");
            openBtn.style.color = accent;
            // The open button gets an explicit 1 pixel border while active, because its stylesheet
            // may not give it one; the off branch clears both widths and colors back to the
            // stylesheet.
            openBtn.style.borderTopWidth = openBtn.style.borderRightWidth = openBtn.style.borderBottomWidth = openBtn.style.borderLeftWidth = 1f;
            if (theme != null) theme.SetBorderColor(openBtn, accent);
            else SetBorder(openBtn, accent);
        }
        else
        {
            openBtn.RemoveFromClassList("accent-vivid-fg");
            openBtn.style.color = StyleKeyword.Null;
            openBtn.style.borderTopWidth = openBtn.style.borderRightWidth = openBtn.style.borderBottomWidth = openBtn.style.borderLeftWidth = StyleKeyword.Null;
            openBtn.style.borderTopColor = openBtn.style.borderRightColor = openBtn.style.borderBottomColor = openBtn.style.borderLeftColor = StyleKeyword.Null;
        }
    }

    // Inline border (used as fallback when no theme controller): no class toggling, no state.
    private static void SetBorder(UnityEngine.UIElements.VisualElement e, Color c)
    {
        // Only colors are set here, so the border only shows where the element already has a
        // nonzero border width.
        e.style.borderTopColor = c;
        e.style.borderRightColor = c;
        e.style.borderBottomColor = c;
        e.style.borderLeftColor = c;
    }
}
