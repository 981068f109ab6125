/*
 * Builds a floating UI Toolkit window on demand that exposes the mask's edit mode, the overlay's
 * tape style and visibility, invert and clear actions, and stored mask slots. Open creates the
 * whole element tree from scratch, and Close tears it down and nulls each cached control, so
 * Update and RefreshLabels do nothing while the window is closed. The button handlers only call
 * into the mask, overlay or tools panel; captions are never set by the handlers but are rewritten
 * every frame from live state. Clear, invert and restore push a tape-history entry after the
 * change, while store and slot delete do not. Dragging uses pointer capture tied to the single
 * pointer id that started it.
 */
using UnityEngine;
using UnityEngine.UIElements;
using UIButton = UnityEngine.UIElements.Button;

/// <summary>
/// Masking-tape editor window. It drives the paint mask and its tape overlay.
///
/// The window is docked near the top-left of the viewport: Edit Mask, the Select Tool,
/// Tape Style, Hide Tape, Invert Tape and Delete Tape, then the tape slots - Store Tape,
/// a "<  Slot i/n  >" selector and Restore / Delete Slot for the highlighted slot. It drags
/// by pointer, and Escape or the close button closes it. Every mask-changing action pushes
/// an undo snapshot through the tape history, so Undo / Redo cover masking.
/// </summary>
public class MaskPanel : MonoBehaviour
{
    [Tooltip("The masking-tape UI document.")]
    public UIDocument uiDocument;

    [Tooltip("The PaintMask owner this window drives.")]
    public PaintMask paintMask;

    [Tooltip("The overlay whose display style the Style button cycles.")]
    public PaintMaskOverlay maskOverlay;

    [Tooltip("The paint engine.")]
    public PaintEngine paintEngine;

    [Tooltip("The tools panel - its Select tool drives 'Select connected' polygon selection.")]
    public ToolsPanel toolsPanel;

    [Tooltip("Resources path (no extension) of the masking-tape texture used as the window background.")]
    public string tapeTextureResource = "Textures/BluerTape";

    private VisualElement host;
    private VisualElement panel;
    private VisualElement header;

    private UIButton modeBtn;
    private UIButton selectToolBtn;
    private UIButton styleBtn;
    private UIButton hideBtn;
    private UIButton restoreBtn;
    private UIButton deleteBtn;
    private Label slotLabel;
    private Texture2D tapeTexture;

    /// <summary>
    /// Index of the highlighted slot. It survives close and reopen and can fall out of range when
    /// slots change elsewhere, so each reader clamps it before use.
    /// </summary>
    private int selectedSlot;

    // Title-bar drag state: the window follows the header across the viewport, and re-opening
    // it resets the position to the default.
    private bool dragging;
    /// <summary>
    /// -1 means no pointer owns the drag. Move and up events from any other pointer id are ignored,
    /// so a second pointer cannot move the window.
    /// </summary>
    private int dragPointerId = -1;

    /// <summary>True while the masking-tape window is on screen.</summary>
    public bool IsOpen { get { return panel != null; } }

    /// <summary>Supplies the masking-tape window with its document, mask, overlay and engine.</summary>
    public void Initialize(UIDocument doc, PaintMask mask, PaintMaskOverlay overlay,
                           PaintEngine engine)
    {
        // Only assigns the references and does not open the window. The tools panel is not set
        // here, so it keeps whatever the Inspector gave it.
        uiDocument = doc;
        paintMask = mask;
        maskOverlay = overlay;
        paintEngine = engine;
    }

    /// <summary>Flips the window between open and closed.</summary>
    public void Toggle()
    {
        if (panel != null) Close();
        else Open();
    }

    /// <summary>Opens the window, rebuilding it from the live mask state.</summary>
    public void Open()
    {
        if (uiDocument == null || uiDocument.rootVisualElement == null) return;
        // Closing first means reopening never stacks a second panel. It also drops any dragged
        // position, so the window returns to its default spot.
        Close();

        // Falls back to the document root when no element named "viewport-overlay" exists.
        host = uiDocument.rootVisualElement.Q("viewport-overlay") ?? uiDocument.rootVisualElement;
        if (host == null) return;
        if (paintMask != null) paintMask.EnsureMasks();

        panel = new VisualElement();
        panel.AddToClassList("modal-box");
        panel.style.position = Position.Absolute;
        panel.style.width = 190f;
        const float panelLeft = 210f;
        panel.style.left = panelLeft;
        panel.style.top = 56f;
        ApplyTapeBackground();
        // UI Toolkit sends key events to the focused element, so Escape only closes the window
        // while focus sits inside it.
        panel.RegisterCallback<KeyDownEvent>(evt =>
        {
            if (evt.keyCode == KeyCode.Escape)
            {
                Close();
                evt.StopPropagation();
            }
        });

        header = new VisualElement();
        header.style.flexDirection = FlexDirection.Row;
        header.style.alignItems = Align.Center;
        header.style.justifyContent = Justify.Center;
        header.style.marginBottom = 8f;
        // Keep the title centered in the window, clear of the close button pinned at the
        // title bar's left end.
        header.style.paddingLeft = 36f;
        header.style.paddingRight = 36f;
        panel.Add(header);

        Label title = new Label("Masking Tape");
        title.AddToClassList("modal-title");
        title.style.marginBottom = 0f;
        header.Add(title);

        // The close button is absolutely positioned, so it stays out of the header's flex row, and
        // the header's padding keeps the title clear of it.
        UIButton closeBtn = WindowChromeButtons.CreateCloseButton(Close, "Close the Masking Tape window");
        closeBtn.style.position = Position.Absolute;
        closeBtn.style.left = 6f;
        closeBtn.style.top = 6f;
        closeBtn.style.marginLeft = 0f;
        closeBtn.style.marginRight = 0f;
        panel.Add(closeBtn);

        // The drag handlers are on the whole panel, not just the header, so pressing any area that
        // is not a button starts a drag.
        panel.RegisterCallback<PointerDownEvent>(OnHeaderDown);
        panel.RegisterCallback<PointerMoveEvent>(OnHeaderMove);
        panel.RegisterCallback<PointerUpEvent>(OnHeaderUp);

        // These captions are placeholders. RefreshLabels overwrites them at the end of Open and
        // again on every frame.
        modeBtn = MakeButton("Edit Mask: Off", OnToggleMode);
        panel.Add(modeBtn);
        selectToolBtn = MakeButton("Select Tool", OnSelectTool);
        selectToolBtn.tooltip = "Select connected: click a piece of the model to select every "
                              + "polygon joined to it by a shared edge. Only the selection "
                              + "takes paint, exactly like tape. Clear it from its own "
                              + "under-toolbar bar.";
        panel.Add(selectToolBtn);
        styleBtn = MakeButton("Tape: Blue", OnCycleStyle);
        panel.Add(styleBtn);
        hideBtn = MakeButton("Hide Tape", OnToggleHide);
        panel.Add(hideBtn);
        UIButton invertBtn = MakeButton("Invert Tape", OnInvert);
        panel.Add(invertBtn);
        UIButton clearBtn = MakeButton("Delete Tape", OnClear);
        panel.Add(clearBtn);

        // SLOTS - store the current taping, bring a stored one back, or delete it.
        Label slotsHeader = new Label("Slots");
        slotsHeader.AddToClassList("modal-message");
        slotsHeader.style.marginTop = 8f;
        slotsHeader.style.marginBottom = 4f;
        panel.Add(slotsHeader);

        UIButton storeBtn = MakeButton("Store Tape", OnStore);
        panel.Add(storeBtn);

        VisualElement slotRow = new VisualElement();
        slotRow.style.flexDirection = FlexDirection.Row;
        slotRow.style.justifyContent = Justify.SpaceBetween;
        slotRow.style.marginTop = 2f;
        slotRow.style.marginBottom = 2f;

        UIButton prevBtn = MakeButton("<", OnPrevSlot);
        prevBtn.style.width = 30f;
        prevBtn.style.marginLeft = 0f;
        slotLabel = new Label("No slots");
        slotLabel.AddToClassList("modal-message");
        slotLabel.style.marginBottom = 0f;
        slotLabel.style.unityTextAlign = TextAnchor.MiddleCenter;
        slotLabel.style.flexGrow = 1f;
        UIButton nextBtn = MakeButton(">", OnNextSlot);
        nextBtn.style.width = 30f;
        nextBtn.style.marginRight = 0f;

        slotRow.Add(prevBtn);
        slotRow.Add(slotLabel);
        slotRow.Add(nextBtn);
        panel.Add(slotRow);

        restoreBtn = MakeButton("Restore Slot", OnRestore);
        panel.Add(restoreBtn);
        deleteBtn = MakeButton("Delete Slot", OnDelete);
        panel.Add(deleteBtn);

        host.Add(panel);

        // Fills the captions and enabled states from live state before the first frame is drawn.
        RefreshLabels();
    }

    /// <summary>Closes the window, leaves the mask edit mode, and forgets its UI.</summary>
    public void Close()
    {
        // Edit mode is switched off even when the panel is already closed, so Close also works as
        // a reset.
        if (paintMask != null && paintMask.maskEditMode) paintMask.SetMaskEditMode(false);
        if (panel != null)
        {
            panel.RemoveFromHierarchy();
            panel = null;
        }
        // Nulling the controls makes RefreshLabels skip them while closed. The loaded tapeTexture
        // is kept for the next opening.
        header = null;
        modeBtn = null;
        selectToolBtn = null;
        styleBtn = null;
        hideBtn = null;
        restoreBtn = null;
        deleteBtn = null;
        slotLabel = null;
        // Clears the drag state, so a drag cut short by closing does not carry over.
        dragging = false;
        dragPointerId = -1;
    }

    private void Update()
    {
        // Polling every frame keeps the captions in step with changes to the mask or overlay made
        // outside this window.
        if (panel != null) RefreshLabels();
    }

    /// <summary>Paints the masking-tape texture onto the window background, scaled and cropped to fit.</summary>
    private void ApplyTapeBackground()
    {
        if (panel == null) return;
        // The texture is loaded once and cached. If the resource is missing, the panel keeps the
        // modal-box style's own background.
        if (tapeTexture == null && !string.IsNullOrEmpty(tapeTextureResource))
            tapeTexture = Resources.Load<Texture2D>(tapeTextureResource);
        if (tapeTexture == null) return;

        panel.style.backgroundImage = new StyleBackground(tapeTexture);
        // ScaleAndCrop fills the whole panel at the texture's aspect ratio and crops whatever
        // overflows.
        panel.style.unityBackgroundScaleMode = ScaleMode.ScaleAndCrop;
    }

    private UIButton MakeButton(string text, System.Action onClick)
    {
        // A null handler gives a button that does nothing when clicked.
        UIButton b = new UIButton(() => { if (onClick != null) onClick(); });
        b.text = text;
        b.AddToClassList("modal-btn");
        b.style.marginLeft = 0f;
        b.style.marginTop = 2f;
        b.style.marginBottom = 2f;
        return b;
    }

    // ------------------------------------------------------------------ drag

    private void OnHeaderDown(PointerDownEvent evt)
    {
        VisualElement target = evt.target as VisualElement;
        // A press on a button or its direct child is skipped so clicks still reach the button.
        // Deeper descendants of a button are not matched by this check.
        if (target is UIButton || target != null && target.parent is UIButton) return;  // ignore button clicks
        if (panel == null) return;
        dragging = true;
        dragPointerId = evt.pointerId;
        // Capture sends later move and up events to the panel even after the pointer leaves it.
        PointerCaptureHelper.CapturePointer(panel, evt.pointerId);
        evt.StopPropagation();
    }

    private void OnHeaderMove(PointerMoveEvent evt)
    {
        if (!dragging || evt.pointerId != dragPointerId || panel == null) return;
        Vector2 delta = evt.deltaPosition;
        float left = panel.resolvedStyle.left;
        float top = panel.resolvedStyle.top;
        // resolvedStyle values can be NaN before layout has resolved, so the laid-out position is
        // used instead.
        if (float.IsNaN(left)) left = panel.layout.x;
        if (float.IsNaN(top)) top = panel.layout.y;
        left += delta.x;
        top += delta.y;

        VisualElement parent = panel.parent;
        if (parent != null)
        {
            // Keeps the window inside its parent. Max(0, …) covers a panel larger than the parent:
            // with a parent 150 wide and the panel 190 wide, maxLeft is 0 and the window is pinned
            // to the left edge.
            float maxLeft = Mathf.Max(0f, parent.contentRect.width - panel.layout.width);
            float maxTop = Mathf.Max(0f, parent.contentRect.height - panel.layout.height);
            left = Mathf.Clamp(left, 0f, maxLeft);
            top = Mathf.Clamp(top, 0f, maxTop);
        }

        panel.style.left = left;
        panel.style.top = top;
        evt.StopPropagation();
    }

    private void OnHeaderUp(PointerUpEvent evt)
    {
        if (!dragging || evt.pointerId != dragPointerId) return;
        dragging = false;
        dragPointerId = -1;
        // Capture is checked before release because it may already have been lost.
        if (panel != null && PointerCaptureHelper.HasPointerCapture(panel, evt.pointerId))
            PointerCaptureHelper.ReleasePointer(panel, evt.pointerId);
        evt.StopPropagation();
    }

    // ------------------------------------------------------------------ actions

    private void OnToggleMode()
    {
        if (paintMask == null) return;
        paintMask.SetMaskEditMode(!paintMask.maskEditMode);
    }

    /// <summary>
    /// Picks the 'Select connected' polygon-selection tool through the tools panel.
    /// </summary>
    private void OnSelectTool()
    {
        if (toolsPanel != null) toolsPanel.SelectConnectedSelect();
    }

    private void OnCycleStyle()
    {
        if (maskOverlay != null) maskOverlay.CycleStyle();
    }

    private void OnToggleHide()
    {
        // Flips only the overlay's display flag. The mask itself and the tape history are
        // untouched.
        if (maskOverlay != null) maskOverlay.showTape = !maskOverlay.showTape;
    }

    private void OnClear()
    {
        if (paintMask == null) return;
        paintMask.ClearAllTape();
        // The history entry is pushed after the change, so the snapshot holds the cleared state.
        paintMask.PushTapeHistory();
    }

    private void OnInvert()
    {
        if (paintMask == null) return;
        paintMask.InvertTape();
        paintMask.PushTapeHistory();
    }

    private void OnStore()
    {
        if (paintMask == null) return;
        // The value returned by StoreMask becomes the highlighted slot. Storing pushes no
        // tape-history entry.
        selectedSlot = paintMask.StoreMask();
    }

    private void OnPrevSlot()
    {
        if (paintMask == null || paintMask.MaskSlotCount == 0) return;
        // Stops at the ends instead of wrapping. At index 0, Prev stays 0; with 3 slots at index
        // 2, Next stays 2.
        selectedSlot = Mathf.Max(0, selectedSlot - 1);
    }

    private void OnNextSlot()
    {
        if (paintMask == null || paintMask.MaskSlotCount == 0) return;
        selectedSlot = Mathf.Min(paintMask.MaskSlotCount - 1, selectedSlot + 1);
    }

    private void OnRestore()
    {
        if (paintMask == null || paintMask.MaskSlotCount == 0) return;
        // Clamped first because slots may have been removed since this one was chosen. For
        // example, a selectedSlot of 4 with 3 slots restores index 2.
        selectedSlot = Mathf.Clamp(selectedSlot, 0, paintMask.MaskSlotCount - 1);
        paintMask.RestoreSlot(selectedSlot);
        paintMask.PushTapeHistory();
    }

    private void OnDelete()
    {
        if (paintMask == null || paintMask.MaskSlotCount == 0) return;
        selectedSlot = Mathf.Clamp(selectedSlot, 0, paintMask.MaskSlotCount - 1);
        paintMask.DeleteSlot(selectedSlot);
        // Re-clamped against the new count. Deleting index 2 of 3 leaves 2 slots and moves the
        // selection to index 1; deleting the only slot leaves 0. No history entry is pushed.
        selectedSlot = Mathf.Clamp(selectedSlot, 0, Mathf.Max(0, paintMask.MaskSlotCount - 1));
    }

    private void RefreshLabels()
    {
        if (paintMask == null) return;

        if (modeBtn != null) modeBtn.text = paintMask.maskEditMode ? "Edit Mask: On" : "Edit Mask: Off";
        if (styleBtn != null && maskOverlay != null) styleBtn.text = "Tape: " + maskOverlay.StyleName();
        if (hideBtn != null && maskOverlay != null)
            hideBtn.text = maskOverlay.showTape ? "Hide Tape" : "Show Tape";

        int count = paintMask.MaskSlotCount;
        if (slotLabel != null)
        {
            if (count == 0)
            {
                slotLabel.text = "No slots";
            }
            else
            {
                // The display is 1-based, so index 0 of 3 shows "Slot 1/3". The clamp applies only
                // to the text and does not change selectedSlot.
                int shown = Mathf.Clamp(selectedSlot, 0, count - 1) + 1;
                slotLabel.text = "Slot " + shown + "/" + count;
            }
        }

        // Select Tool is disabled whenever no tools panel is assigned, since its handler would
        // have nothing to call.
        if (selectToolBtn != null) selectToolBtn.SetEnabled(toolsPanel != null);
        bool hasSlots = count > 0;
        if (restoreBtn != null) restoreBtn.SetEnabled(hasSlots);
        if (deleteBtn != null) deleteBtn.SetEnabled(hasSlots);
    }
}
