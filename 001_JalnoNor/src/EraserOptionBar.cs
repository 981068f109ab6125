using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Per-tool option bar for the Eraser tool, in the same slot the brush editor occupies. A brush-shaped
/// brush thumbnail on the left (click opens the Brushes browser) and a plain Brush/Lasso toggle to its
/// right, followed by "Clear This Layer" and "Clear Mesh". Mirrors BrushOptionBar's plumbing.
/// </summary>
public class EraserOptionBar : MonoBehaviour
{
    [TextArea]
    public string hint = "Click and drag to erase";
    [TextArea]
    public string lassoHint = "Draw a loop - everything inside it erases";

    public ToolsPanel toolsPanel;
    public UnityEngine.UIElements.UIDocument uiDocument;
    public LayerManager layerManager;
    public SubmeshSelectionController submeshSelection;
    public StampManager stampManager;
    public StampsWindowController stampsWindow;
    public EraserLassoController eraserLasso;

    VisualElement barRoot;
    Button brushThumb;
    Label hintLabel;
    // The Brush/Lasso pair - a segmented control with the same look as the Refine Gestures toggle.
    Button modeBrushBtn, modeLassoBtn;
    /// <summary>
    /// Starts at -2 rather than -1 so the first Update always refreshes, even when there is no
    /// stamp manager and the index reads as -1.
    /// </summary>
    int lastBrushIdx = -2;
    static readonly Color BarText = new Color(0.86f, 0.9f, 0.93f, 1f);
    bool shown;

    // "Clear Mesh" confirm - a themed modal.
    VisualElement clearMeshConfirmOverlay;

    public bool LassoMode => eraserLasso != null && eraserLasso.lassoMode;

    public void Initialize(UnityEngine.UIElements.UIDocument doc)
    {
        uiDocument = doc;
        if (stampManager == null)
            stampManager = FindObjectOfType<StampManager>(true);
        if (stampsWindow == null)
            stampsWindow = FindObjectOfType<StampsWindowController>(true);
        if (eraserLasso == null)
            eraserLasso = FindObjectOfType<EraserLassoController>(true);

        // Apply the persisted between-sessions default even before the bar is ever built or shown.
        if (eraserLasso != null)
            eraserLasso.lassoMode = UserPreferences.GetEraserLassoMode(false);
    }

    void Update()
    {
        bool active = toolsPanel != null && toolsPanel.CurrentTool == "eraser";

        // Also retries while active with no bar yet, because EnsureBar returns early until the
        // document has a root; without this the bar would never appear if the first attempt
        // failed.
        if (active != shown || (active && barRoot == null))
        {
            if (active)
            {
                // EnsureBar leaves the bar hidden, so display must be set to Flex here after it is
                // built.
                EnsureBar();
                if (barRoot != null)
                    barRoot.style.display = DisplayStyle.Flex;
            }
            else if (barRoot != null)
            {
                barRoot.style.display = DisplayStyle.None;
            }
            // Set even if EnsureBar failed, so the barRoot == null check above is what drives
            // further build attempts.
            shown = active;
            // Leaving the eraser tool abandons any half-drawn lasso.
            if (!active && eraserLasso != null)
                eraserLasso.AbortStroke();
        }

        if (!shown)
            return;

        // -1 stands for "no stamp manager" and matches the value RefreshBrushThumb stores, so a
        // missing manager does not trigger a refresh every frame.
        int si = stampManager != null ? stampManager.currentStampIndex : -1;
        if (si != lastBrushIdx)
            RefreshBrushThumb();
    }

    // ---------- Build ----------

    // Mirrors BrushOptionBar.EnsureBar: resolve the bottom-center anchor and build the row.
    void EnsureBar()
    {
        if (barRoot != null)
            return;
        if (uiDocument == null || uiDocument.rootVisualElement == null)
            return;

        VisualElement root = uiDocument.rootVisualElement;
        // Falls back through viewport-overlay, app and finally the root, so the bar always has a
        // parent once the document exists.
        VisualElement anchor = root.Q("central-tool-settings");
        if (anchor == null)
            anchor = root.Q("viewport-overlay") ?? root.Q("app") ?? root;

        barRoot = new VisualElement();
        barRoot.name = "eraser-options";
        // The full-width wrapper ignores picking so clicks in the empty space beside the row still
        // reach the viewport; only the row's buttons take input.
        barRoot.pickingMode = PickingMode.Ignore;
        barRoot.style.flexDirection = FlexDirection.Row;
        barRoot.style.justifyContent = Justify.Center;
        barRoot.style.alignItems = Align.Center;

        var row = new VisualElement();
        row.style.flexDirection = FlexDirection.Row;
        row.style.alignItems = Align.Center;
        row.style.paddingLeft = 14;
        row.style.paddingRight = 14;
        row.style.paddingTop = 6;
        row.style.paddingBottom = 6;
        row.style.minHeight = 48;
        row.style.backgroundColor = new Color(0.05f, 0.07f, 0.09f, 0.92f);
        row.style.borderTopLeftRadius = 10;
        row.style.borderTopRightRadius = 10;
        row.style.borderBottomLeftRadius = 10;
        row.style.borderBottomRightRadius = 10;
        Color border = new Color(1f, 1f, 1f, 0.14f);
        row.style.borderTopWidth = 1;
        row.style.borderBottomWidth = 1;
        row.style.borderLeftWidth = 1;
        row.style.borderRightWidth = 1;
        row.style.borderTopColor = border;
        row.style.borderBottomColor = border;
        row.style.borderLeftColor = border;
        row.style.borderRightColor = border;

        // Brush thumbnail - the brush browser opener, shaped by the currently selected stamp. Stays
        // where it is when a lasso is active, but dimmed and tooltipped so the inert state is legible.
        brushThumb = MakeBrushCell();
        row.Add(brushThumb);
        // Sets lastBrushIdx, so the next Update does not redo the same refresh.
        RefreshBrushThumb();

        // Brush/Lasso segmented control - the same small atom as the Refine Gestures toggle.
        if (eraserLasso != null)
        {
            // Built only when a lasso controller exists; otherwise modeBrushBtn and modeLassoBtn
            // stay null and SetSegActive skips them.
            var seg = new VisualElement();
            seg.AddToClassList("segmented");
            seg.style.flexDirection = FlexDirection.Row;
            seg.style.alignItems = Align.Center;
            seg.style.marginRight = 12;

            modeBrushBtn = MakeSeg("Brush", "Drag and the brush shape erases under it");
            modeBrushBtn.clicked += () => SetLassoMode(false);
            seg.Add(modeBrushBtn);

            modeLassoBtn = MakeSeg("Lasso", "Draw a loop - everything inside it erases as you draw");
            modeLassoBtn.clicked += () => SetLassoMode(true);
            seg.Add(modeLassoBtn);

            row.Add(seg);
        }

        // Usage hint. Mode-dependent - RefreshMode swaps it.
        hintLabel = new Label(hint);
        hintLabel.pickingMode = PickingMode.Ignore;
        hintLabel.style.color = BarText;
        hintLabel.style.fontSize = 12;
        hintLabel.style.whiteSpace = WhiteSpace.NoWrap;
        hintLabel.style.unityTextAlign = TextAnchor.MiddleCenter;
        hintLabel.style.marginRight = 12;
        row.Add(hintLabel);

        // Utility buttons - the same tbtn-edged vocabulary as the top bar.
        Button clearLayerBtn = MakeBarButton("Clear This Layer", ClearThisLayer, false);
        row.Add(clearLayerBtn);

        Button clearMeshBtn = MakeBarButton("Clear Mesh", AskClearMesh, true);
        row.Add(clearMeshBtn);

        barRoot.Add(row);
        anchor.Add(barRoot);
        // Hidden at build time; Update is the only place that makes it visible, so showing the bar
        // stays tied to the eraser being the current tool.
        barRoot.style.display = DisplayStyle.None;

        // Brings the toggle, hint and thumbnail into line with the lasso mode applied in
        // Initialize before any click.
        RefreshMode();
    }

    // ---------- Mode ----------

    /// <summary>Switches between the Brush and Lasso modes.</summary>
    public void SetLassoMode(bool on)
    {
        if (eraserLasso == null)
            return;
        // Abandon any stroke in progress before switching.
        eraserLasso.AbortStroke();
        eraserLasso.lassoMode = on;
        // Saved on every switch, and read back in Initialize as the default for the next session.
        UserPreferences.SaveEraserLassoMode(on);
        RefreshMode();
    }

    /// <summary>
    /// Updates the Brush/Lasso toggle, the hint, and the brush thumbnail for the current mode. The thumbnail
    /// is dimmed while the lasso is on - the brush shape plays no part in erasing through a lasso loop - with
    /// a tooltip saying why, rather than looking active.
    /// </summary>
    void RefreshMode()
    {
        // LassoMode is false when there is no lasso controller, so the bar then shows brush mode.
        bool lasso = LassoMode;
        SetSegActive(modeBrushBtn, !lasso);
        SetSegActive(modeLassoBtn, lasso);
        if (hintLabel != null)
            hintLabel.text = lasso ? lassoHint : hint;
        if (brushThumb != null)
        {
            brushThumb.style.opacity = lasso ? 0.4f : 1f;
            brushThumb.tooltip = lasso
                ? "The brush shape does not apply in Lasso mode - switch to Brush to use it"
                : "Open the Brushes browser - the eraser erases in this brush's shape";
        }
    }

    // ---------- Segmented control ----------

    Button MakeSeg(string label, string tooltip)
    {
        Button btn = new Button();
        btn.text = label;
        btn.tooltip = tooltip;
        btn.AddToClassList("seg-btn");
        // Neutralise the tbtn min-width so a very narrow option bar never truncates the pair -
        // the same reset BrushOptionBar's mode tabs use.
        btn.style.flexGrow = 0;
        btn.style.flexBasis = StyleKeyword.Auto;
        btn.style.minWidth = 54;
        btn.style.paddingLeft = 8;
        btn.style.paddingRight = 8;
        return btn;
    }

    void SetSegActive(Button btn, bool active)
    {
        if (btn == null)
            return;
        // Adds or removes all four classes together; leaving one behind would make an inactive
        // segment still look partly selected.
        if (active)
        {
            btn.AddToClassList("seg-btn-active");
            btn.AddToClassList("accent-bg");
            btn.AddToClassList("accent-on-fill");
            btn.AddToClassList("accent-on-fill-border");
        }
        else
        {
            btn.RemoveFromClassList("seg-btn-active");
            btn.RemoveFromClassList("accent-bg");
            btn.RemoveFromClassList("accent-on-fill");
            btn.RemoveFromClassList("accent-on-fill-border");
        }
    }

    Button MakeBarButton(string text, System.Action onClick, bool danger)
    {
        // The wrapper tolerates a null onClick, leaving the button clickable but inert.
        Button btn = new Button(() => onClick?.Invoke());
        btn.text = text;
        btn.AddToClassList("tbtn");
        btn.AddToClassList("tbtn-edged");
        if (danger)
            btn.AddToClassList("tbtn-danger");
        return btn;
    }

    // ---------- Brush thumb (matches the brush option bar's cell, footprint included) ----------

    Button MakeBrushCell()
    {
        Button btn = new Button();
        btn.text = "";
        btn.tooltip = "Open the Brushes browser - the eraser erases in this brush's shape";
        // Inline so the footprint is exact and theme-independent - mirrors BrushOptionBar.MakeCell.
        var s = btn.style;
        s.width = 32;
        s.height = 32;
        s.marginLeft = 0; s.marginRight = 12; s.marginTop = 0; s.marginBottom = 0;
        s.paddingLeft = 0; s.paddingRight = 0; s.paddingTop = 0; s.paddingBottom = 0;
        Color border = new Color(1f, 1f, 1f, 0.22f);
        s.borderTopWidth = 1; s.borderBottomWidth = 1; s.borderLeftWidth = 1; s.borderRightWidth = 1;
        s.borderTopColor = border; s.borderBottomColor = border; s.borderLeftColor = border; s.borderRightColor = border;
        s.borderTopLeftRadius = 6; s.borderTopRightRadius = 6; s.borderBottomLeftRadius = 6; s.borderBottomRightRadius = 6;
        s.overflow = Overflow.Hidden;
        s.backgroundColor = new Color(0.12f, 0.13f, 0.15f, 1f);
        btn.clicked += () => { if (stampsWindow != null) stampsWindow.Toggle(); };
        return btn;
    }

    void RefreshBrushThumb()
    {
        // Stored before the null check so Update stops calling this every frame even before the
        // thumbnail exists.
        lastBrushIdx = stampManager != null ? stampManager.currentStampIndex : -1;
        if (brushThumb == null)
            return;

        Texture2D tex = GetCurrentStamp();
        if (tex != null)
        {
            brushThumb.style.backgroundImage = new StyleBackground(tex);
            brushThumb.style.unityBackgroundImageTintColor = new Color(0.86f, 0.9f, 0.93f, 1f);
            brushThumb.style.backgroundColor = new Color(0.12f, 0.13f, 0.15f, 1f);
        }
        else
        {
            brushThumb.style.backgroundImage = StyleKeyword.None;
            brushThumb.style.unityBackgroundImageTintColor = Color.white;
            // With no stamp texture the cell is filled solid in the bar text color, with no image.
            brushThumb.style.backgroundColor = new Color(0.86f, 0.9f, 0.93f, 1f); // solid-disc fallback
        }
    }

    Texture2D GetCurrentStamp()
    {
        if (stampManager == null)
            return null;
        int idx = stampManager.currentStampIndex;
        // Rejects -1 and any index past the end of the texture list, so a list that shrinks never
        // throws here.
        if (idx < 0 || idx >= stampManager.stampTextures.Count)
            return null;
        return stampManager.stampTextures[idx];
    }

    // ---------- Actions ----------

    int CurrentSubmesh() => submeshSelection != null ? submeshSelection.SelectedIndex : 0;

    void ClearThisLayer()
    {
        if (layerManager == null)
            return;
        // Clears the active layer on every submesh, not just the selected one, and asks for no
        // confirmation.
        layerManager.ClearActiveLayerAllSubmeshes();
    }

    // Clear Mesh wipes every layer on the selected mesh and cannot be undone, so it asks first.
    void AskClearMesh()
    {
        ShowClearMeshConfirm();
    }

    // Called from the themed modal once the user confirms.
    void DoClearMesh()
    {
        if (layerManager == null)
            return;
        layerManager.ClearAllLayersForSubmesh(CurrentSubmesh());
    }

    void ShowClearMeshConfirm()
    {
        if (uiDocument == null || uiDocument.rootVisualElement == null)
            return;
        // Removes any modal already open so repeated clicks never stack overlays.
        HideClearMeshConfirm();

        VisualElement root = uiDocument.rootVisualElement;
        VisualElement appOverlay = root.Q("app");
        if (appOverlay == null)
            appOverlay = root;

        clearMeshConfirmOverlay = new VisualElement();
        clearMeshConfirmOverlay.AddToClassList("modal-overlay");
        // Must be focusable to receive KeyDownEvent; Escape, Enter and Cmd/Ctrl+Period all close
        // it as a cancel, never as a confirm.
        clearMeshConfirmOverlay.focusable = true;
        clearMeshConfirmOverlay.RegisterCallback<KeyDownEvent>(evt =>
        {
            if (evt.keyCode == KeyCode.Escape || evt.keyCode == KeyCode.Return || evt.keyCode == KeyCode.KeypadEnter
                || (evt.keyCode == KeyCode.Period && (evt.commandKey || evt.ctrlKey)))
            {
                HideClearMeshConfirm();
                evt.StopPropagation();
            }
        }, TrickleDown.NoTrickleDown);

        VisualElement box = new VisualElement();
        box.AddToClassList("modal-box");
        clearMeshConfirmOverlay.Add(box);

        // Same icon tile + title + message vocabulary as the Export and Colors modals.
        VisualElement iconTile = new VisualElement();
        iconTile.AddToClassList("modal-icon-tile");
        VisualElement icon = new VisualElement();
        icon.AddToClassList("modal-icon-glyph");
        icon.pickingMode = PickingMode.Ignore;
        iconTile.Add(icon);
        box.Add(iconTile);

        Label title = new Label("Clear this mesh?");
        title.AddToClassList("modal-title");
        box.Add(title);

        Label message = new Label("This wipes ALL layers on the selected mesh - every stroke and color on it. This cannot be undone.");
        message.AddToClassList("modal-message");
        box.Add(message);

        VisualElement buttons = new VisualElement();
        buttons.AddToClassList("modal-buttons");
        box.Add(buttons);

        Button clearBtn = new Button();
        clearBtn.text = "Clear Mesh";
        clearBtn.AddToClassList("modal-btn");
        clearBtn.AddToClassList("modal-btn-danger");
        // Hides first, then clears, so the modal is gone even if the clear fails.
        clearBtn.clicked += () => { HideClearMeshConfirm(); DoClearMesh(); };
        buttons.Add(clearBtn);

        Button cancelBtn = new Button();
        cancelBtn.text = "Cancel";
        cancelBtn.AddToClassList("modal-btn");
        cancelBtn.AddToClassList("modal-btn-default");
        cancelBtn.clicked += HideClearMeshConfirm;
        buttons.Add(cancelBtn);

        appOverlay.Add(clearMeshConfirmOverlay);
        // Focus goes to Cancel, so a stray Enter or Space does not wipe the mesh.
        cancelBtn.Focus();
    }

    void HideClearMeshConfirm()
    {
        if (clearMeshConfirmOverlay != null)
        {
            // Setting the field to null makes later hide calls harmless no-ops.
            clearMeshConfirmOverlay.RemoveFromHierarchy();
            clearMeshConfirmOverlay = null;
        }
    }
}
