/*
 * Runs a draggable, toggleable UI Toolkit panel for the loaded model. Initialize looks up named
 * elements, wires the buttons, the scale slider, the LOD dropdown and the header drag handlers,
 * and subscribes to app, importer and LOD-resolver events, which OnDestroy unsubscribes. Opening
 * the panel centers it until the user drags it, then refreshes the name label and the enabled
 * controls from the app state. The scale slider multiplies a baseline scale captured whenever a
 * model loads or the LOD changes. Clearing closes the panel and shows a confirmation overlay whose
 * confirm callback asks the app to clear the scene.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.UIElements;

public class MeshPanelController : MonoBehaviour
{
    public float defaultLeft = 12f;
    public float defaultTopClear = 52f;
    public float defaultTopDocked = 12f;

    public AppManager appManager;
    public ModelImporter modelImporter;
    public LODResolver lodResolver;
    public UVPreviewController uvPreview;
    public NewProjectWindowController newProjectWindow;

    private UIDocument uiDocument;
    private VisualElement appRoot;
    private Button meshBtn;
    private VisualElement panel;
    private VisualElement header;
    private Button closeBtn;
    /// <summary>
    /// -1 means no drag is in progress; while dragging, only events from this pointer move the
    /// panel.
    /// </summary>
    private int dragPointerId = -1;
    /// <summary>
    /// Settings for OpenFlashRoutine: each cycle adds the flash class for the on time, then removes
    /// it for the off time, so the defaults run about 3 × (0.18 + 0.16) ≈ 1.02 s.
    /// </summary>
    public int openFlashCount = 3;
    public float openFlashOnSeconds = 0.18f;
    public float openFlashOffSeconds = 0.16f;

    private Label modelNameLabel;
    private Button importBtn;
    private Button restBtn;
    private Button clearBtn;
    private Slider scaleSlider;
    private Label scaleValue;
    // LOD picker (populated by RefreshLodPicker).
    private VisualElement lodRow;
    private DropdownField lodDropdown;
    /// <summary>
    /// Set while RefreshLodPicker repopulates the dropdown, so that programmatic index change is
    /// not taken as a user's LOD choice.
    /// </summary>
    private bool suppressLodCallback;

    private bool open;
    private bool dragging;
    /// <summary>
    /// Once a drag sets this, the panel keeps its dragged position across reopenings and is never
    /// recentered.
    /// </summary>
    private bool userMoved;
    /// <summary>
    /// A pending centering request; it stays true until CenterPanel sees a real layout size, so
    /// later geometry-change events can retry.
    /// </summary>
    private bool wantCenter;
    private bool openFlashDone;
    /// <summary>
    /// The model's localScale at load or LOD switch; slider factors multiply this value rather than
    /// the current scale, so repeated slider moves do not compound.
    /// </summary>
    private Vector3 baselineScale = Vector3.one;
    private VisualElement clearConfirmOverlay;

    public void Initialize(UIDocument doc, AppManager app)
    {
        uiDocument = doc;
        appManager = app;

        if (modelImporter == null && appManager != null)
            modelImporter = appManager.modelImporter;

        VisualElement root = uiDocument.rootVisualElement;
        // Falls back to the document root when no element has the "app" class; the Escape handler
        // and the clear dialog attach here.
        appRoot = root.Q(null, "app") ?? root;
        meshBtn = root.Q<Button>("mesh-btn");
        panel = root.Q("mesh-panel");
        header = root.Q("mesh-panel-header");
        closeBtn = root.Q<Button>("mesh-close-btn");
        modelNameLabel = root.Q<Label>("mesh-model-name");
        importBtn = root.Q<Button>("mesh-import-btn");
        restBtn = root.Q<Button>("mesh-rest-btn");
        clearBtn = root.Q<Button>("mesh-clear-btn");
        scaleSlider = root.Q<Slider>("mesh-scale-slider");
        scaleValue = root.Q<Label>("mesh-scale-value");
        lodRow = root.Q("mesh-lod-row");
        lodDropdown = root.Q<DropdownField>("mesh-lod-dropdown");

        // Reuse the app's LODResolver when none is assigned.
        if (lodResolver == null && appManager != null)
            lodResolver = appManager.lodResolver;
        if (lodDropdown != null)
            lodDropdown.RegisterValueChangedCallback(OnLodChanged);
        if (lodResolver != null)
            lodResolver.OnLODsChanged += RefreshLodPicker;

        if (meshBtn != null)
            meshBtn.clicked += OnImport;
        if (importBtn != null)
            importBtn.clicked += OnImport;
        if (restBtn != null)
            restBtn.clicked += OnRestOnGround;
        if (clearBtn != null)
            clearBtn.clicked += OnClear;
        if (closeBtn != null)
            closeBtn.clicked += () => SetOpen(false);

        if (scaleSlider != null)
            scaleSlider.RegisterValueChangedCallback(OnScaleChanged);

        if (header != null)
        {
            header.RegisterCallback<PointerDownEvent>(OnHeaderDown);
            header.RegisterCallback<PointerMoveEvent>(OnHeaderMove);
            header.RegisterCallback<PointerUpEvent>(OnHeaderUp);
        }

        // Re-center when first laid out, since panel width is content-driven.
        if (panel != null)
            panel.RegisterCallback<GeometryChangedEvent>(OnPanelGeometryChanged);

        // Registered in the trickle-down phase so Escape reaches this handler before focused child
        // elements can consume it.
        appRoot.RegisterCallback<KeyDownEvent>(OnRootKeyDown, TrickleDown.TrickleDown);

        if (appManager != null)
        {
            appManager.OnStateChanged += HandleStateChanged;
            // Called once right away so the panel matches the state that existed before
            // subscribing.
            HandleStateChanged(appManager.currentState);
        }

        if (modelImporter != null)
            modelImporter.OnModelLoaded += HandleModelLoaded;

        SetOpen(false);

        // One-time attention flash on open.
        if (!openFlashDone && meshBtn != null && isActiveAndEnabled)
        {
            // The flag is set before starting, so a second Initialize does not flash again;
            // isActiveAndEnabled is checked because coroutines cannot start on an inactive
            // component.
            openFlashDone = true;
            StartCoroutine(OpenFlashRoutine());
        }
    }

    IEnumerator OpenFlashRoutine()
    {
        if (meshBtn == null) yield break;
        for (int i = 0; i < openFlashCount; i++)
        {
            meshBtn.AddToClassList("mesh-btn-flash");
            yield return new WaitForSeconds(openFlashOnSeconds);
            meshBtn.RemoveFromClassList("mesh-btn-flash");
            yield return new WaitForSeconds(openFlashOffSeconds);
        }
        meshBtn.RemoveFromClassList("mesh-btn-flash");
    }

    void OnDestroy()
    {
        if (appManager != null)
            appManager.OnStateChanged -= HandleStateChanged;
        if (modelImporter != null)
            modelImporter.OnModelLoaded -= HandleModelLoaded;
        if (lodResolver != null)
            lodResolver.OnLODsChanged -= RefreshLodPicker;
    }

    // Sync the LOD picker (hidden unless the resolver reports more than one LOD).
    void RefreshLodPicker()
    {
        if (lodRow == null || lodDropdown == null) return;
        // With zero or one LOD name, the row is hidden and the dropdown is left untouched.
        bool show = lodResolver != null && lodResolver.hasLods && lodResolver.lodNames.Count > 1;
        lodRow.style.display = show ? DisplayStyle.Flex : DisplayStyle.None;
        if (!show) return;

        suppressLodCallback = true;
        lodDropdown.choices = new List<string>(lodResolver.lodNames);
        // Keeps the index inside the choice list: -1 becomes 0, and 5 with three names becomes 2.
        int idx = Mathf.Clamp(lodResolver.activeIndex, 0, lodResolver.lodNames.Count - 1);
        lodDropdown.index = idx;
        suppressLodCallback = false;
    }

    void OnLodChanged(ChangeEvent<string> evt)
    {
        if (suppressLodCallback || lodResolver == null || lodDropdown == null) return;
        int newIndex = lodDropdown.index;
        // An index of -1 means no selection; reselecting the active LOD does nothing.
        if (newIndex < 0 || newIndex == lodResolver.activeIndex) return;

        if (appManager != null)
            appManager.SelectLOD(newIndex);

        // New LOD may have a different rest scale; rebase the slider to 1x.
        ResetScaleBaselineFromModel();
    }

    /// <summary>
    /// Reads the scale of whatever model is current after the switch and moves the slider back to 0
    /// (1x) without a change event, so the model is not rescaled.
    /// </summary>
    void ResetScaleBaselineFromModel()
    {
        GameObject model = modelImporter != null ? modelImporter.currentModel : null;
        baselineScale = model != null ? model.transform.localScale : Vector3.one;
        if (scaleSlider != null) scaleSlider.SetValueWithoutNotify(0f);
        if (scaleValue != null) scaleValue.text = "1.00";
    }

    public void Toggle() => SetOpen(!open);

    public void SetOpen(bool value)
    {
        open = value;
        if (panel != null)
            panel.style.display = open ? DisplayStyle.Flex : DisplayStyle.None;

        // Only opening repositions and refreshes; closing just hides the panel.
        if (open)
        {
            ApplyDefaultPosition();
            RefreshContents();
        }
    }

    // Center the panel in its parent unless the user has dragged it.
    void ApplyDefaultPosition()
    {
        if (panel == null || userMoved) return;

        wantCenter = true;
        CenterPanel();
    }

    void CenterPanel()
    {
        if (panel == null || userMoved || !wantCenter) return;

        var parent = panel.parent;
        if (parent == null) return;

        float pw = panel.layout.width;
        float ph = panel.layout.height;
        float rw = parent.contentRect.width;
        float rh = parent.contentRect.height;

        // Before the first layout, sizes are NaN or 0; returning here leaves wantCenter true, so
        // OnPanelGeometryChanged retries once sizes exist.
        if (float.IsNaN(pw) || float.IsNaN(ph) || pw <= 1f || ph <= 1f || rw <= 1f || rh <= 1f) return;

        // With a parent 800 wide and a panel 300 wide, left is 250; a panel wider than its parent
        // is pinned at 0.
        panel.style.left = Mathf.Max(0f, (rw - pw) * 0.5f);
        panel.style.top = Mathf.Max(0f, (rh - ph) * 0.5f);
        wantCenter = false;
    }

    void OnPanelGeometryChanged(GeometryChangedEvent evt)
    {
        if (wantCenter) CenterPanel();
    }

    // Drag.
    void OnHeaderDown(PointerDownEvent evt)
    {
        // A press on the close button or its children starts no drag, so the button's click still
        // fires.
        if (IsWithin(evt.target as VisualElement, closeBtn)) return;

        dragging = true;
        dragPointerId = evt.pointerId;
        // Capturing the pointer keeps move and up events arriving here after the pointer leaves
        // the header.
        header.CapturePointer(evt.pointerId);
        evt.StopPropagation();
    }

    void OnHeaderMove(PointerMoveEvent evt)
    {
        if (!dragging || evt.pointerId != dragPointerId) return;

        var delta = evt.deltaPosition;
        MovePanelBy(delta.x, delta.y);
        evt.StopPropagation();
    }

    void OnHeaderUp(PointerUpEvent evt)
    {
        if (!dragging || evt.pointerId != dragPointerId) return;

        dragging = false;
        dragPointerId = -1;
        if (header.HasPointerCapture(evt.pointerId))
            header.ReleasePointer(evt.pointerId);

        evt.StopPropagation();
    }

    void MovePanelBy(float dx, float dy)
    {
        if (panel == null) return;

        userMoved = true;

        float left = panel.resolvedStyle.left;
        float top = panel.resolvedStyle.top;
        // resolvedStyle can be NaN before an inline position exists; the laid-out position is used
        // instead.
        if (float.IsNaN(left)) left = panel.layout.x;
        if (float.IsNaN(top)) top = panel.layout.y;

        left += dx;
        top += dy;

        var parent = panel.parent;
        if (parent != null)
        {
            // Keeps the panel inside its parent: with a parent 800 wide and a panel 300 wide, left
            // stays in 0..500, so dragging to -20 gives 0.
            float maxLeft = Mathf.Max(0f, parent.contentRect.width - panel.layout.width);
            float maxTop = Mathf.Max(0f, parent.contentRect.height - panel.layout.height);
            left = Mathf.Clamp(left, 0f, maxLeft);
            top = Mathf.Clamp(top, 0f, maxTop);
        }

        panel.style.left = left;
        panel.style.top = top;
    }

    void OnRootKeyDown(KeyDownEvent evt)
    {
        if (!open) return;
        if (evt.keyCode != KeyCode.Escape) return;

        SetOpen(false);
        evt.StopPropagation();
    }

    /// <summary>
    /// Walks up the parent chain from node and returns true if node is the ancestor or lies inside
    /// it.
    /// </summary>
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

    // Clicks.
    void OnImport()
    {
        // The panel closes first; the new-project window's import dialog is preferred, and the app
        // imports directly only when that window is unassigned.
        SetOpen(false);

        if (newProjectWindow != null)
            newProjectWindow.OpenImportDialog();
        else if (appManager != null)
            appManager.ImportModel();
    }

    void OnScaleChanged(ChangeEvent<float> evt)
    {
        // Slider is log10 of the factor: 0 -> 1x, +1 -> 10x, -1 -> 0.1x.
        float factor = Mathf.Pow(10f, evt.newValue);
        ApplyScale(factor);
    }

    void ApplyScale(float factor)
    {
        if (scaleValue != null)
            scaleValue.text = factor.ToString("0.00");

        var model = modelImporter != null ? modelImporter.currentModel : null;
        if (model != null)
            model.transform.localScale = baselineScale * factor;
    }

    void OnRestOnGround()
    {
        if (appManager != null)
            appManager.RestCurrentModelOnGround();
    }

    void OnClear()
    {
        SetOpen(false);
        ShowClearConfirm();
    }

    /// <summary>
    /// Same effect as the panel's clear button, for callers outside the panel.
    /// </summary>
    public void ClearFromMenu()
    {
        SetOpen(false);
        ShowClearConfirm();
    }

    void HandleModelLoaded(GameObject model)
    {
        // A null model resets the baseline to one; the slider returns to 1x without firing
        // OnScaleChanged.
        baselineScale = model != null ? model.transform.localScale : Vector3.one;
        if (scaleSlider != null)
            scaleSlider.SetValueWithoutNotify(0f);
        if (scaleValue != null)
            scaleValue.text = "1.00";

        RefreshContents();
    }

    void HandleStateChanged(AppManager.AppState state)
    {
        RefreshContents();
    }

    void RefreshContents()
    {
        // Only the Viewing and Painting states count as having a model; any other state disables
        // the rest, clear and scale controls.
        bool hasModel = appManager != null &&
            (appManager.currentState == AppManager.AppState.Viewing ||
             appManager.currentState == AppManager.AppState.Painting);

        string path = modelImporter != null ? modelImporter.currentFilePath : "";

        if (modelNameLabel != null)
        {
            // The label shows the imported file's name first, then the app's model name, then a
            // placeholder.
            if (hasModel && !string.IsNullOrEmpty(path))
                modelNameLabel.text = Path.GetFileName(path);
            else if (hasModel && appManager != null && !string.IsNullOrEmpty(appManager.currentModelName))
                modelNameLabel.text = appManager.currentModelName;
            else
                modelNameLabel.text = "No model loaded";
        }

        if (restBtn != null)
            restBtn.SetEnabled(hasModel);
        if (clearBtn != null)
            clearBtn.SetEnabled(hasModel);
        if (scaleSlider != null)
            scaleSlider.SetEnabled(hasModel);
    }

    void ShowClearConfirm()
    {
        // Removes any existing overlay first, so at most one dialog is open at a time.
        HideClearConfirm();

        clearConfirmOverlay = DestructiveConfirmDialog.Show(
            appRoot,
            "Clear\neverything?",
            "This removes the model and ALL paint work: every layer, stroke, and color. This cannot be undone.",
            "Clear Everything",
            () =>
            {
                // Both callbacks drop the stored reference; only the confirm callback clears the
                // scene.
                clearConfirmOverlay = null;
                if (appManager != null)
                    appManager.ClearScene();
            },
            () =>
            {
                clearConfirmOverlay = null;
            });
    }

    void HideClearConfirm()
    {
        if (clearConfirmOverlay != null)
        {
            clearConfirmOverlay.RemoveFromHierarchy();
            clearConfirmOverlay = null;
        }
    }
}
