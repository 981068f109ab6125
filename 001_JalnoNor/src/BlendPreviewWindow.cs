/*
 * Runs a floating UI Toolkit window that shows one thumbnail cell per blending mode for a single
 * layer, laid out by the parallel GroupNames and Groups tables. Initialize wires the callbacks and
 * hides the window. OpenForLayer records the layer's handle and committed mode, asks the scanner
 * for thumbnails, then builds the cells and shows the window. Pointer enter on a cell previews
 * that mode through the layer manager, leaving the scroll area or committing restores
 * committedMode, and a click commits through SetLayerBlendingMode. When layers change, the stored
 * handle is resolved back to an index, or the window closes if the layer is gone.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;
using XDPaint.Core;

/// <summary>
/// Blend Mode thumbnail picker.
///
/// One cell per blend mode, grouped. Thumbnails come from the model scanner for the selected layer.
/// Hovering a cell previews that blend mode on the live layer and reverts when the pointer leaves.
/// Click applies, double-click applies and closes. Close releases the scanner results.
/// </summary>
public class BlendPreviewWindow : MonoBehaviour
{
    public LayerManager layerManager;
    public PaintEngine paintEngine;
    public UIThemeController theme;

    public BlendPreviewModelScanner scanner;

    /// <summary>
    /// BuildCells reads GroupNames by the same index as Groups, so the two arrays must keep the
    /// same order. Extra names are ignored, and a shorter GroupNames throws on the index.
    /// </summary>
    private static readonly string[] GroupNames =
        { "NORMAL", "DARKEN", "LIGHTEN", "CONTRAST", "COMPARATIVE", "COMPONENT" };

    /// <summary>
    /// Each mode should appear only once here. The cells and cellImages dictionaries are keyed by
    /// mode, so a duplicate would replace the earlier cell's entries, and that cell would then miss
    /// active-border and image refreshes.
    /// </summary>
    private static readonly BlendingMode[][] Groups =
    {
        new[] { BlendingMode.Normal },
        new[] { BlendingMode.Darken, BlendingMode.Multiply, BlendingMode.ColorBurn, BlendingMode.LinearBurn, BlendingMode.DarkerColor },
        new[] { BlendingMode.Lighten, BlendingMode.Screen, BlendingMode.ColorDodge, BlendingMode.LinearDodge, BlendingMode.LighterColor },
        new[] { BlendingMode.Overlay, BlendingMode.SoftLight, BlendingMode.HardLight, BlendingMode.VividLight, BlendingMode.LinearLight, BlendingMode.PinLight, BlendingMode.HardMix },
        new[] { BlendingMode.Difference, BlendingMode.Exclusion, BlendingMode.Subtract, BlendingMode.Divide },
        new[] { BlendingMode.Hue, BlendingMode.Saturation, BlendingMode.Color, BlendingMode.Luminosity },
    };

    // Chrome/layout
    private VisualElement appRoot;
    /// <summary>
    /// Its display style toggles visibility, and its inline left, top, width and height hold the
    /// dragged position and resized size.
    /// </summary>
    private VisualElement window;
    private VisualElement header;
    private Label titleLabel;
    private ScrollView scroll;
    private VisualElement resizeGrip;

    /// <summary>
    /// -1 means there is no target layer. HoverMode, RevertHover and Commit check this before
    /// calling into layerManager.
    /// </summary>
    private int layerIndex = -1;

    // Set when the scanner produced thumbnails for the current layer.
    private bool thumbnailsOk;

    // per-cell chrome so refreshes rotate image textures and tint border frames without rebuilding
    private readonly Dictionary<BlendingMode, VisualElement> cells = new();
    /// <summary>
    /// Holds the image element inside each cell, so RefreshCellImages can swap backgrounds after a
    /// rescan without rebuilding the grid.
    /// </summary>
    private readonly Dictionary<BlendingMode, VisualElement> cellImages = new();

    // live state
    private bool open;
    /// <summary>
    /// Taken from GetLayerHandle at open. HandleLayersChanged passes it to IndexOfLayer so the
    /// window keeps following the same layer when its index shifts.
    /// </summary>
    private object layerHandle;          // identity re-resolved across layer add/remove
    /// <summary>
    /// RevertHover restores this mode, and RefreshActiveCell highlights it. It is reloaded from the
    /// layer on open and on every layers-changed event.
    /// </summary>
    private BlendingMode committedMode;  // mode on the layer as committed through SetLayerBlendingMode
    /// <summary>
    /// Makes RevertHover call EndLayerBlendingPreview once per preview, and not at all when nothing
    /// was hovered.
    /// </summary>
    private bool hoverActive;            // temporary preview engaged

    // drag / resize
    private bool dragging, resizing;
    /// <summary>
    /// -1 means no pointer is held. The move and up handlers ignore events from any other pointer
    /// id.
    /// </summary>
    private int dragPointerId = -1, resizePointerId = -1;
    /// <summary>
    /// This is a snapshot taken at grip-down. The new size is the start size plus the total pointer
    /// movement since then, not a sum of per-event deltas.
    /// </summary>
    private Vector2 resizeStart;
    private float startWidth, startHeight;
    /// <summary>
    /// Set by the first drag move and never cleared here, so later opens keep the user's position
    /// and skip centering.
    /// </summary>
    private bool userMoved;
    private bool wantCenter;      // re-center on next geometry change

    public bool IsOpen => open;

    /// <summary>
    /// Must run before OpenForLayer, which returns early while window is null. Each element that is
    /// not found only skips its own wiring.
    /// </summary>
    public void Initialize(UIDocument doc)
    {
        if (doc == null || doc.rootVisualElement == null) return;
        var root = doc.rootVisualElement;

        // Falls back to the document root when no element carries the "app" class, so the Escape
        // handler still has a host.
        appRoot = root.Q(null, "app") ?? root;
        window = root.Q("blend-preview-window");
        header = root.Q("blend-preview-header");
        scroll = root.Q<ScrollView>("blend-preview-scroll");
        resizeGrip = root.Q("blend-preview-resize");

        BuildHeaderChrome();

        if (window != null)
        {
            window.RegisterCallback<PointerDownEvent>(OnFrameDown);
            window.RegisterCallback<PointerMoveEvent>(OnFrameMove);
            window.RegisterCallback<PointerUpEvent>(OnFrameUp);
            window.RegisterCallback<GeometryChangedEvent>(OnWindowGeometryChanged);
        }

        if (resizeGrip != null)
        {
            resizeGrip.RegisterCallback<PointerDownEvent>(OnGripDown);
            resizeGrip.RegisterCallback<PointerMoveEvent>(OnGripMove);
            resizeGrip.RegisterCallback<PointerUpEvent>(OnGripUp);
        }

        if (scroll != null)
            scroll.RegisterCallback<PointerLeaveEvent>(_ => RevertHover());

        if (appRoot != null)
            appRoot.RegisterCallback<KeyDownEvent>(OnRootKeyDown, TrickleDown.TrickleDown);

        if (layerManager != null)
            layerManager.OnLayersChanged += HandleLayersChanged;

        // ready to go but hidden
        if (window != null) window.style.display = DisplayStyle.None;
    }

    /// <summary>
    /// Rebuilds the header from scratch. The title and spacer ignore picking, so a press on them
    /// targets the header, and IsDragSurface walks from there up to window and starts a drag.
    /// </summary>
    private void BuildHeaderChrome()
    {
        if (header == null) return;
        header.Clear();

        var closeButton = WindowChromeButtons.CreateCloseButton(
            Close, "Close - the last clicked mode stays");
        header.Add(closeButton);

        titleLabel = new Label("Blend Preview");
        titleLabel.AddToClassList("stamps-window-title");
        titleLabel.pickingMode = PickingMode.Ignore;
        header.Add(titleLabel);

        var spacer = new VisualElement();
        spacer.pickingMode = PickingMode.Ignore;
        spacer.style.width = 0;
        spacer.style.flexShrink = 0;
        header.Add(spacer);
    }

    /// <summary>Open for the given layer.</summary>
    public void OpenForLayer(int index)
    {
        if (layerManager == null || window == null) return;
        if (index < 0 || index >= layerManager.GetLayerCount()) return;

        // Must run before layerIndex and committedMode are overwritten. RevertHover restores the
        // preview on the previously targeted layer, using that layer's committed mode.
        RevertHover();

        layerIndex = index;
        layerHandle = layerManager.GetLayerHandle(index);
        committedMode = layerManager.GetLayerBlendingMode(index);

        // The scan has to come first, because BuildCell reads thumbnailsOk and GetResult when it
        // creates each image.
        RenderThumbnails();
        BuildCells();
        UpdateTitle();

        open = true;
        window.style.display = DisplayStyle.Flex;
        // Before layout resolves, CenterWindow returns without clearing wantCenter, and
        // OnWindowGeometryChanged retries after the next layout pass.
        if (!userMoved) { wantCenter = true; CenterWindow(); }
    }

    public void OpenForActiveLayer()
    {
        if (layerManager == null) return;
        OpenForLayer(layerManager.GetActiveLayerIndex());
    }

    public void Close()
    {
        if (!open) return;
        // The preview is reverted while layerIndex is still valid; only afterwards are the scanner
        // results released and the cells cleared. A second Close returns early on the open flag.
        RevertHover();
        open = false;
        if (window != null) window.style.display = DisplayStyle.None;
        if (scanner != null) scanner.Release();
        cells.Clear();
        cellImages.Clear();
        if (scroll != null) scroll.contentContainer.Clear();
        layerHandle = null;
        layerIndex = -1;
    }

    private void UpdateTitle()
    {
        if (titleLabel == null || layerManager == null) return;
        string name = layerManager.GetLayerName(layerIndex);
        // An empty layer name falls back to the generic title.
        titleLabel.text = name.Length > 0 ? "Blend: " + name : "Blend Preview";
    }

    // ------------------------------------------------------------------
    // Thumbnails
    // ------------------------------------------------------------------

    private void RenderThumbnails()
    {
        thumbnailsOk = false;
        if (scanner == null) return;
        // When Scan returns false, every cell is built without a background image.
        thumbnailsOk = scanner.Scan(layerIndex, committedMode);
    }

    /// <summary>
    /// Build cells group by group, each preceded by its group label.
    /// </summary>
    private void BuildCells()
    {
        if (scroll == null) return;
        var content = scroll.contentContainer;
        // Content is rebuilt in order: a hint, then a label and a grid for each group.
        content.Clear();
        cells.Clear();
        cellImages.Clear();

        var hint = new Label("Hover a cell to try it on the model. Click applies. Double-click applies and closes.");
        hint.AddToClassList("blendprev-hint");
        content.Add(hint);

        for (int g = 0; g < Groups.Length; g++)
        {
            var span = new Label(GroupNames[g]);
            span.AddToClassList("blendprev-group");
            content.Add(span);

            var grid = new VisualElement();
            grid.AddToClassList("blendprev-grid");
            content.Add(grid);

            foreach (var mode in Groups[g])
                grid.Add(BuildCell(mode));
        }

        // Cells exist only after the loop, so the active highlight can be applied only now.
        RefreshActiveCell();
    }

    private VisualElement BuildCell(BlendingMode mode)
    {
        var captured = mode;
        var cell = new VisualElement();
        cell.AddToClassList("blendprev-cell");
        cell.tooltip = captured.ToString();

        // Label row: short code and name. Non-interactive.
        var labelRow = new VisualElement();
        labelRow.AddToClassList("blendprev-label-row");
        labelRow.pickingMode = PickingMode.Ignore;
        cell.Add(labelRow);
        var code = new Label(LayersPanel.GetBlendShortName(captured));
        code.AddToClassList("blendprev-code");
        code.pickingMode = PickingMode.Ignore;
        labelRow.Add(code);
        var nameLabel = new Label(captured.ToString());
        nameLabel.AddToClassList("blendprev-name");
        nameLabel.pickingMode = PickingMode.Ignore;
        labelRow.Add(nameLabel);

        var img = new VisualElement();
        img.AddToClassList("blendprev-img");
        img.pickingMode = PickingMode.Ignore;

        // A null result leaves the image blank rather than failing the cell.
        var rt = (thumbnailsOk && scanner != null) ? scanner.GetResult(captured) : null;
        if (rt != null) img.style.backgroundImage = new StyleBackground(Background.FromRenderTexture(rt));

        cell.Add(img);

        // Only entering is handled per cell; leaving is handled once on the scroll view.
        cell.RegisterCallback<PointerEnterEvent>(_ => HoverMode(captured));
        // Single click commits and STAYS OPEN; double-click commits and closes.
        cell.RegisterCallback<ClickEvent>(evt =>
        {
            // ClickEvent fires on each click, so a double-click first commits and stays open
            // (clickCount 1), then commits again and closes (clickCount 2).
            if (evt.clickCount >= 2) { Commit(captured); Close(); }
            else { Commit(captured); }
        });

        cells[captured] = cell;
        cellImages[captured] = img;
        return cell;
    }

    /// <summary>Rotate cell preview images after a new scan.</summary>
    private void RefreshCellImages()
    {
        // Only cells that already exist are updated. A null result clears the background through
        // StyleKeyword.Null, so a stale thumbnail from an earlier scan is not left behind.
        foreach (var kv in cellImages)
        {
            var rt = (thumbnailsOk && scanner != null) ? scanner.GetResult(kv.Key) : null;
            kv.Value.style.backgroundImage = rt != null
                ? new StyleBackground(Background.FromRenderTexture(rt))
                : new StyleBackground(StyleKeyword.Null);
        }
    }

    private void RefreshActiveCell()
    {
        foreach (var kv in cells)
        {
            // One cell is active when committedMode is among Groups, and none otherwise.
            bool active = kv.Key == committedMode;
            if (active) kv.Value.AddToClassList("blendprev-cell-active");
            else kv.Value.RemoveFromClassList("blendprev-cell-active");
            // When a theme controller is found, it draws the accent border on the active cell and
            // removes it from the others.
            var themeController = Theme();
            if (themeController != null) themeController.SetAccentBorder(kv.Value, active);
        }
    }

    private UIThemeController Theme()
    {
        // Searches once, including inactive objects, and caches the result in the serialized
        // field.
        if (theme == null) theme = FindObjectOfType<UIThemeController>(true);
        return theme;
    }

    // ------------------------------------------------------------------
    // Hover / commit
    // ------------------------------------------------------------------

    private void HoverMode(BlendingMode mode)
    {
        if (!open || layerManager == null || layerIndex < 0) return;
        hoverActive = true;
        layerManager.PreviewLayerBlendingMode(layerIndex, mode);
    }

    private void RevertHover()
    {
        if (!hoverActive) return;
        hoverActive = false;
        // Passing committedMode returns the layer to the last committed mode, not to the hovered
        // one.
        if (layerManager != null && layerIndex >= 0)
            layerManager.EndLayerBlendingPreview(layerIndex, committedMode);
    }

    private void Commit(BlendingMode mode)
    {
        if (!open || layerManager == null || layerIndex < 0) return;
        // Drop the hover preview FIRST; then the real commit.
        RevertHover();
        // committedMode changes before SetLayerBlendingMode, so a revert triggered from then on
        // restores the new mode.
        committedMode = mode;
        layerManager.SetLayerBlendingMode(layerIndex, mode);
    }

    // ------------------------------------------------------------------
    // Layer bookkeeping
    // ------------------------------------------------------------------

    private void HandleLayersChanged()
    {
        if (!open || layerManager == null) return;

        int idx = layerManager.IndexOfLayer(layerHandle);
        // layerIndex is cleared before Close, so RevertHover inside Close skips
        // EndLayerBlendingPreview on a layer that no longer exists.
        if (idx < 0) { layerIndex = -1; Close(); return; }          // target layer removed
        layerIndex = idx;
        committedMode = layerManager.GetLayerBlendingMode(idx);
        UpdateTitle();
        // Rescans for the possibly new index and mode, then updates the existing cells in place
        // instead of rebuilding them.
        RenderThumbnails();
        RefreshCellImages();
        RefreshActiveCell();
    }

    private void OnRootKeyDown(KeyDownEvent evt)
    {
        if (!open) return;
        if (evt.keyCode == KeyCode.Escape)
        {
            Close();
            // Stops propagation so that Escape closes only this window and reaches no other
            // handler.
            evt.StopPropagation();
        }
    }

    // ------------------------------------------------------------------
    // Float window geometry / dragging / resizing
    // ------------------------------------------------------------------

    private void CenterWindow()
    {
        if (window == null || userMoved || !wantCenter) return;
        var parent = window.parent;
        if (parent == null) return;

        float w = window.layout.width;
        float h = window.layout.height;
        float pw = parent.contentRect.width;
        float ph = parent.contentRect.height;
        // Layout values are NaN or near zero until the first layout pass, so centering waits and
        // wantCenter stays set.
        if (float.IsNaN(w) || float.IsNaN(h) || w <= 1f || h <= 1f || pw <= 1f || ph <= 1f) return;

        // Example: a 1000x700 parent with a 400x500 window gives left 300 and top 100. A window
        // larger than its parent pins to 0.
        float left = Mathf.Max(0f, (pw - w) * 0.5f);
        float top = Mathf.Max(0f, (ph - h) * 0.5f);
        window.style.left = left;
        window.style.top = top;
        wantCenter = false;
    }

    private void OnWindowGeometryChanged(GeometryChangedEvent evt)
    {
        // Once centering succeeds, wantCenter is cleared, so later geometry changes such as
        // resizes do not re-center.
        if (wantCenter) CenterWindow();
    }

    /// <summary>
    /// Walks from the target up toward window and stops at the first match. Reaching window means
    /// the press was on the frame or header, which starts a drag. A cell, button, scroll view or
    /// the grip claims it instead.
    /// </summary>
    private bool IsDragSurface(VisualElement target)
    {
        for (var el = target; el != null; el = el.parent)
        {
            if (el == window) return true;
            if (el == resizeGrip) return false;
            // Cells and the ScrollView are interactive.
            if (el.ClassListContains("blendprev-cell")) return false;
            if (el is Button || el is ScrollView) return false;
        }
        return false;
    }

    private void OnFrameDown(PointerDownEvent evt)
    {
        if (!IsDragSurface(evt.target as VisualElement)) return;
        dragging = true;
        dragPointerId = evt.pointerId;
        // Capturing the pointer keeps move and up events coming when the pointer leaves the window
        // mid-drag.
        PointerCaptureHelper.CapturePointer(window, dragPointerId);
        evt.StopPropagation();
    }

    private void OnFrameMove(PointerMoveEvent evt)
    {
        if (!dragging || evt.pointerId != dragPointerId) return;
        userMoved = true;
        // Moves by this event's delta, then clamps. Example: a 1000-wide parent and a 400-wide
        // window limit left to 0 through 600.
        float left = window.resolvedStyle.left + evt.deltaPosition.x;
        float top = window.resolvedStyle.top + evt.deltaPosition.y;
        var parent = window.parent;
        if (parent != null)
        {
            float maxL = Mathf.Max(0f, parent.contentRect.width - window.layout.width);
            float maxT = Mathf.Max(0f, parent.contentRect.height - window.layout.height);
            left = Mathf.Clamp(left, 0f, maxL);
            top = Mathf.Clamp(top, 0f, maxT);
        }
        window.style.left = left;
        window.style.top = top;
    }

    private void OnFrameUp(PointerUpEvent evt)
    {
        if (!dragging || evt.pointerId != dragPointerId) return;
        dragging = false;
        if (PointerCaptureHelper.HasPointerCapture(window, dragPointerId))
            PointerCaptureHelper.ReleasePointer(window, dragPointerId);
        dragPointerId = -1;
    }

    /// <summary>
    /// No IsDragSurface check is needed here. StopPropagation keeps the press from bubbling to
    /// window's OnFrameDown, so resize and drag never start together.
    /// </summary>
    private void OnGripDown(PointerDownEvent evt)
    {
        resizing = true;
        resizePointerId = evt.pointerId;
        resizeStart = evt.position;
        startWidth = window.resolvedStyle.width;
        startHeight = window.resolvedStyle.height;
        PointerCaptureHelper.CapturePointer(resizeGrip, resizePointerId);
        evt.StopPropagation();
    }

    private void OnGripMove(PointerMoveEvent evt)
    {
        if (!resizing || evt.pointerId != resizePointerId) return;
        var delta = (Vector2)evt.position - resizeStart;
        // Example: from a 400x300 start, dragging by (-200, -100) gives max(280, 200) = 280 wide
        // and max(240, 200) = 240 high.
        window.style.width = Mathf.Max(280f, startWidth + delta.x);
        window.style.height = Mathf.Max(240f, startHeight + delta.y);
    }

    private void OnGripUp(PointerUpEvent evt)
    {
        if (!resizing || evt.pointerId != resizePointerId) return;
        resizing = false;
        if (PointerCaptureHelper.HasPointerCapture(resizeGrip, resizePointerId))
            PointerCaptureHelper.ReleasePointer(resizeGrip, resizePointerId);
        resizePointerId = -1;
    }

    private void OnDestroy()
    {
        // Matches the subscription made in Initialize.
        if (layerManager != null) layerManager.OnLayersChanged -= HandleLayersChanged;
    }
}
