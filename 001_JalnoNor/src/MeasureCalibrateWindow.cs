/*
 * Runs a floating UI Toolkit card that walks the user through giving the model a real size with a
 * ruler overlay. Initialize finds any missing collaborators and builds the element tree once, and
 * SetOpen shows or hides it. Opening takes a snapshot of the MeasureState, and closing restores
 * that snapshot unless DoSave has run. While the card is open, Update places it once and then
 * polls MeasureState and the ruler every frame, writing to the dropdown, length box, Save button
 * and status only when a cached value differs. User edits go the other way, into MeasureState, and
 * dragging moves a wanted position that ApplyPosition clamps inside the parent.
 */
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// The dockable "Calibrate" card. It is used to give the model a real size.
///
/// The dropdown offers known specification sizes, plus Custom for your own. Picking a row fills
/// the length box. The box is the single source of the kept length.
///
/// The card only steps and reports. The ruler, its drag and its span belong to
/// <see cref="MeasureRulerOverlay"/>, and <see cref="MeasureState"/> owns the calibration itself.
///
/// It is a floating UI Toolkit panel appended to the document. It is placed when it first opens
/// and can be dragged by its surface. <see cref="SetOpen"/> is the only thing that shows it.
/// </summary>
public class MeasureCalibrateWindow : MonoBehaviour
{
    public MeasureState measureState;
    public MeasureRulerOverlay ruler;
    public StatusBarController statusBar;
    public UIThemeController theme;

    private UIDocument uiDocument;
    private VisualElement wrap;
    private VisualElement card;
    /// <summary>
    /// Read only in Build, so changing it after the card exists does not resize the card.
    /// </summary>
    public float cardWidth = 300f;
    private Button closeBtn;
    private Label headingLabel;
    private DarkDropdown knownDrop;
    private TextField mmField;
    private Toggle snapToggle;
    private Label statusLabel;
    private Button saveBtn;
    private bool open;
    /// <summary>
    /// Build sets this only on completion, so a Build that found no UIDocument root is retried by
    /// the next SetOpen call.
    /// </summary>
    private bool built;

    // The document as it was before the card was opened, so closing without saving puts it back.
    private MeasureState.Snapshot entrySnapshot;
    /// <summary>
    /// DoSave sets this before closing so that SetOpen(false) skips the restore; each open clears
    /// it again.
    /// </summary>
    private bool saved;

    // dragging
    private bool dragging;
    private int dragPointerId;
    /// <summary>
    /// Unclamped target position. Drag deltas accumulate here even past an edge, so dragging back
    /// has to undo the overshoot before the card moves again.
    /// </summary>
    private float wantedLeft;
    private float wantedTop;
    /// <summary>
    /// Cleared on each open, so the card is placed again through DockWindowPlacement every time it
    /// opens.
    /// </summary>
    private bool placed;

    // refresh-loop change detection
    private int lastDropIndex = -99;
    private float lastMmShown = -1f;
    private bool lastSaveEnabled;
    private string lastStatus = "(unset)";
    /// <summary>
    /// Set around programmatic writes to the length box so that OnMmTyped ignores them even if a
    /// change event still arrives.
    /// </summary>
    private bool suppressMmEcho;

    private static readonly Color CardText = new Color(0.86f, 0.9f, 0.93f, 1f);
    private static readonly Color CardDim = new Color(0.72f, 0.78f, 0.83f, 1f);
    private static readonly Color StepText = new Color(0.62f, 0.68f, 0.74f, 1f);

    /// <summary>The index of the dropdown's trailing Custom entry.</summary>
    private static int CustomRow()
    {
        // Build appends Custom after the labels, so this index points at it provided Labels gives
        // one entry per item of All. For example, with 5 known objects, rows 0 to 4 are named and
        // row 5 is Custom.
        return AlsavanKnownObjects.All.Count;
    }

    /// <summary>
    /// Fills only the references left unassigned, searching inactive objects too. It then builds
    /// the card and closes it, which hides the ruler; nothing is restored yet because there is no
    /// snapshot.
    /// </summary>
    public void Initialize(UIDocument doc)
    {
        uiDocument = doc;
        if (theme == null) theme = FindObjectOfType<UIThemeController>(true);
        if (measureState == null) measureState = FindObjectOfType<MeasureState>(true);
        if (ruler == null) ruler = FindObjectOfType<MeasureRulerOverlay>(true);
        if (statusBar == null) statusBar = FindObjectOfType<StatusBarController>(true);
        Build();
        SetOpen(false);
    }

    public bool IsOpen()
    {
        return open;
    }

    public void Toggle()
    {
        SetOpen(!open);
    }

    /// <summary>
    /// Calling this with true while already open takes a fresh snapshot and drops the older one, so
    /// a later unsaved close reverts only to the newer state.
    /// </summary>
    public void SetOpen(bool value)
    {
        if (!built) Build();
        open = value;
        if (wrap != null) wrap.style.display = open ? DisplayStyle.Flex : DisplayStyle.None;
        if (open)
        {
            // The ruler is what calibrating is about, so opening the card shows it.
            if (ruler != null) ruler.SetVisible(true);
            entrySnapshot = measureState != null ? measureState.TakeSnapshot() : null;
            saved = false;
            // Forces PlaceCardFirstTime to run on the next Update.
            placed = false;
            if (card != null) card.BringToFront();
        }
        else
        {
            // Drops a drag in progress so that it cannot resume after the card reopens.
            dragging = false;
            if (knownDrop != null) knownDrop.ClosePopup();
            if (ruler != null) ruler.SetVisible(false);

            // Close without saving puts the document back exactly as it was when this card
            // opened.
            if (!saved && entrySnapshot != null && measureState != null)
                measureState.RestoreSnapshot(entrySnapshot);
            // Cleared so that a second close cannot restore again.
            entrySnapshot = null;
        }
    }

    private void OnDestroy()
    {
        // Closes the dropdown's popup when this component is destroyed.
        if (knownDrop != null) knownDrop.ClosePopup();
    }

    private void Build()
    {
        if (built) return;

        if (uiDocument == null)
            uiDocument = FindObjectOfType<UIDocument>(true);
        // Returns without marking the card built, so a later call can try again once the document
        // exists.
        if (uiDocument == null || uiDocument.rootVisualElement == null)
            return;

        VisualElement root = uiDocument.rootVisualElement;

        // The card goes into "viewport-overlay" if present, otherwise "app", otherwise the root.
        VisualElement container = root.Q("viewport-overlay");
        if (container == null)
        {
            VisualElement app = root.Q("app");
            container = app != null ? app : root;
        }

        wrap = new VisualElement();
        wrap.name = "measure-calibrate-wrap";
        // The full-size wrap ignores picking, so it does not block clicks to whatever lies
        // beneath; only the card takes pointer events.
        wrap.pickingMode = PickingMode.Ignore;
        wrap.style.position = Position.Absolute;
        wrap.style.left = 0;
        wrap.style.top = 0;
        wrap.style.right = 0;
        wrap.style.bottom = 0;
        container.Add(wrap);

        // ---- floating card ----
        card = new VisualElement();
        card.name = "measure-calibrate-card";
        IStyle cs = card.style;
        cs.position = Position.Absolute;
        cs.flexDirection = FlexDirection.Column;
        cs.width = cardWidth;
        cs.backgroundColor = new Color(0.05f, 0.07f, 0.09f, 0.95f);
        cs.borderTopLeftRadius = 10;
        cs.borderTopRightRadius = 10;
        cs.borderBottomLeftRadius = 10;
        cs.borderBottomRightRadius = 10;
        Color borderCol = new Color(0.031f, 0.039f, 0.051f, 0.9f);
        cs.borderTopWidth = 1;
        cs.borderBottomWidth = 1;
        cs.borderLeftWidth = 1;
        cs.borderRightWidth = 1;
        cs.borderTopColor = borderCol;
        cs.borderBottomColor = borderCol;
        cs.borderLeftColor = borderCol;
        cs.borderRightColor = borderCol;
        wrap.Add(card);

        // ---- body ----
        VisualElement body = new VisualElement();
        body.style.flexGrow = 1;
        body.style.flexDirection = FlexDirection.Column;
        body.style.paddingLeft = 14;
        body.style.paddingRight = 14;
        body.style.paddingTop = 6;
        body.style.paddingBottom = 12;
        card.Add(body);

        // ---- header: close button + heading ----
        VisualElement measureHead = new VisualElement();
        measureHead.style.flexDirection = FlexDirection.Row;
        measureHead.style.alignItems = Align.Center;
        measureHead.style.marginBottom = 8;
        // Closing here goes through SetOpen(false), so any unsaved change is rolled back.
        closeBtn = WindowChromeButtons.CreateCloseButton(delegate { SetOpen(false); }, "Close Calibrate");
        measureHead.Add(closeBtn);
        headingLabel = new Label("Calibrate");
        headingLabel.pickingMode = PickingMode.Position;
        headingLabel.style.flexGrow = 1;
        headingLabel.style.marginLeft = 4;
        headingLabel.style.color = CardText;
        headingLabel.style.unityFontStyleAndWeight = FontStyle.Bold;
        measureHead.Add(headingLabel);
        body.Add(measureHead);

        // ---- step 1 ----
        body.Add(MakeStep("1.  What is the rule laid across?"));

        // ---- known-object dropdown, Custom last ----
        knownDrop = new DarkDropdown();
        knownDrop.name = "measure-known-dropdown";
        knownDrop.theme = theme;
        knownDrop.style.marginBottom = 6;
        System.Collections.Generic.List<string> choices = AlsavanKnownObjects.Labels();
        choices.Add("Custom length");
        knownDrop.SetChoices(choices);
        // Only a starting value; the first refresh replaces it with the row stored in
        // MeasureState.
        knownDrop.SetIndex(0);
        knownDrop.tooltip =
            "These are specification sizes, not measurements of a sample: a mint, a standards body " +
            "or a manufacturer fixes each one. Choose Custom length to type your own.";
        knownDrop.onIndexChanged += OnKnownRowChanged;
        body.Add(knownDrop);

        // ---- length box + mm ----
        VisualElement lenRow = new VisualElement();
        lenRow.style.flexDirection = FlexDirection.Row;
        lenRow.style.alignItems = Align.Center;
        lenRow.style.marginBottom = 10;
        mmField = new TextField();
        // Delayed, so the change callback fires on Enter or loss of focus with the whole entry,
        // not on each keystroke.
        mmField.isDelayed = true;
        mmField.name = "measure-mm-field";
        ToolbarNumberField.Apply(mmField);
        mmField.style.width = 84;
        mmField.tooltip = "Its real length in millimeters. Typing here switches the choice above to Custom length.";
        mmField.RegisterValueChangedCallback(OnMmTyped);
        lenRow.Add(mmField);
        Label mmLabel = new Label("mm");
        mmLabel.pickingMode = PickingMode.Ignore;
        mmLabel.style.color = CardDim;
        mmLabel.style.marginLeft = 6;
        lenRow.Add(mmLabel);
        body.Add(lenRow);

        // ---- rule ----
        body.Add(MakeStep("2.  Lay the rule along it."));

        snapToggle = new Toggle("Snap to mesh");
        snapToggle.name = "measure-snap-to-mesh";
        snapToggle.value = false;
        snapToggle.tooltip = "Off lets each end move freely anywhere in the viewport. Turn it on to make dragged ends land on the visible mesh surface.";
        CheckboxToggle.Attach(snapToggle, theme);
        // Keeps the ruler in step with the toggle's initial off state.
        if (ruler != null) ruler.snapToMesh = false;
        snapToggle.RegisterValueChangedCallback(evt =>
        {
            if (ruler != null) ruler.snapToMesh = evt.newValue;
            CheckboxToggle.Refresh(snapToggle, theme);
        });
        body.Add(snapToggle);

        // ---- status ----
        statusLabel = new Label("");
        statusLabel.pickingMode = PickingMode.Ignore;
        statusLabel.style.color = CardDim;
        statusLabel.style.fontSize = 11;
        statusLabel.style.whiteSpace = WhiteSpace.Normal;
        statusLabel.style.marginTop = 4;
        statusLabel.style.marginBottom = 10;
        body.Add(statusLabel);

        // ---- save ----
        saveBtn = MakeButton(
            "Save",
            "Take the rule's current span to be the length above, and set the export scale to match. The model on screen is never resized.");
        saveBtn.style.alignSelf = Align.FlexEnd;
        saveBtn.clicked += DoSave;
        // Stays disabled until RefreshState finds all the conditions for saving met.
        saveBtn.SetEnabled(false);
        body.Add(saveBtn);

        // Drag the whole card by the heading or the card surface, except buttons, text inputs
        // and the dropdown. The card is re-clamped whenever its geometry changes.
        RegisterDrag(card);
        RegisterDrag(headingLabel);
        // Re-clamps whenever the card's size or its parent's size changes, so a shrinking viewport
        // cannot strand the card outside it.
        card.RegisterCallback<GeometryChangedEvent>(evt => ApplyPosition());

        wrap.style.display = DisplayStyle.None;
        built = true;
    }

    private Label MakeStep(string text)
    {
        return new Label(text)
        {
            pickingMode = PickingMode.Ignore,
            style =
            {
                color = StepText,
                fontSize = 11,
                unityFontStyleAndWeight = FontStyle.Bold,
                marginBottom = 4
            }
        };
    }

    private Button MakeButton(string text, string tooltip)
    {
        Button b = new Button();
        b.text = text;
        b.tooltip = tooltip;
        b.AddToClassList("tbtn");
        b.AddToClassList("tbtn-edged");
        IStyle s = b.style;
        s.height = 28;
        s.marginLeft = 0;
        s.marginRight = 0;
        s.marginTop = 0;
        s.marginBottom = 0;
        s.unityFontStyleAndWeight = FontStyle.Bold;
        return b;
    }

    private void Update()
    {
        if (!open || !built) return;
        // Placement can fail before layout resolves; placed stays false, so it is retried next
        // frame.
        if (!placed) PlaceCardFirstTime();
        RefreshKnownControls();
        RefreshState();
    }

    // ---------------- refresh loop ----------------

    /// <summary>Keep the dropdown and the length box reflecting the document.</summary>
    private void RefreshKnownControls()
    {
        if (measureState == null) return;

        // A custom length (-1) shows as the trailing Custom row.
        int want = measureState.knownObjectIndex >= 0 ? measureState.knownObjectIndex : CustomRow();
        if (want != lastDropIndex)
        {
            lastDropIndex = want;
            if (knownDrop != null) knownDrop.SetIndex(want);
        }

        float mm = measureState.knownLengthMm;
        // Approximately keeps tiny float noise from rewriting the box, which could disturb the
        // user's typing.
        if (!Mathf.Approximately(mm, lastMmShown))
        {
            lastMmShown = mm;
            if (mmField != null)
            {
                suppressMmEcho = true;
                // The format keeps at most two decimals; 25.456 shows as "25.46" and 24 shows as
                // "24".
                mmField.SetValueWithoutNotify(mm.ToString("0.##"));
                suppressMmEcho = false;
            }
        }
    }

    private void RefreshState()
    {
        bool visible = ruler != null && ruler.Visible;
        bool on = ruler != null && ruler.OnSurface();
        float span = ruler != null ? ruler.SpanUnits() : 0f;
        bool hasLength = measureState != null && measureState.knownLengthMm > 0f;

        // Save needs a visible ruler, both ends placed, a positive span and a positive kept
        // length; if any one is missing, the button is disabled.
        bool saveEnabled = visible && on && span > 0f && hasLength;
        if (saveEnabled != lastSaveEnabled)
        {
            lastSaveEnabled = saveEnabled;
            if (saveBtn != null) saveBtn.SetEnabled(saveEnabled);
        }

        string status;
        if (measureState == null) status = "";
        else if (saveEnabled) status = "Save will make this span " + MeasureState.FormatMm(measureState.knownLengthMm) + ".";
        else status = measureState.StepStatus(visible, on, span);

        // Assigning label text only on change avoids relayout every frame.
        if (status != lastStatus)
        {
            lastStatus = status;
            if (statusLabel != null) statusLabel.text = status;
        }
    }

    // ---------------- actions ----------------

    /// <summary>A named object fills the box; Custom keeps the box's current value and
    /// focuses it.</summary>
    private void OnKnownRowChanged(int index)
    {
        if (measureState == null) return;
        if (index == CustomRow())
        {
            // Choosing Custom re-stores the current length as a custom one, so the number in the
            // box stays the same while the document stops naming a known object.
            measureState.SetCustomLengthMm(measureState.knownLengthMm);
            if (mmField != null) mmField.Focus();
        }
        else
        {
            measureState.SetKnownObject(index);
        }
    }

    private void OnMmTyped(ChangeEvent<string> e)
    {
        if (suppressMmEcho || measureState == null) return;

        // A failed parse, such as "abc", or a value that SetCustomLengthMm rejects puts the box
        // back to the kept length and reports the problem on the status bar.
        if (!float.TryParse(e.newValue, out float mm) || !measureState.SetCustomLengthMm(mm))
        {
            suppressMmEcho = true;
            mmField.SetValueWithoutNotify(measureState.knownLengthMm.ToString("0.##"));
            suppressMmEcho = false;
            Report("Measure: that is not a length. Type millimeters, greater than zero.");
        }
    }

    /// <summary>
    /// Public, so it can run without the button; it checks for a placed rule itself but does not
    /// check that the ruler is visible.
    /// </summary>
    public void DoSave()
    {
        if (measureState == null || ruler == null) return;

        if (!ruler.OnSurface())
        {
            Report("Measure: both ends of the rule have to be placed.");
            return;
        }

        // A false return leaves the document as it was and the card open, so the user can fix the
        // length or the rule.
        if (!measureState.Calibrate(ruler.SpanUnits()))
        {
            Report("Measure: could not calibrate - check the length in the box and that the rule's ends are not on top of each other.");
            return;
        }

        measureState.CommitResize();
        // Must be set before SetOpen(false); otherwise closing would restore the entry snapshot
        // and undo the calibration just made.
        saved = true;

        Report("Measure: saved. One model unit is now " + MeasureState.FormatMm(measureState.mmPerUnit) + ", and exports are written at that scale.");
        SetOpen(false);
    }

    private void Report(string message)
    {
        if (statusBar != null) statusBar.SetStatus(message);
    }

    // ---------------- positioning & dragging ----------------

    /// <summary>Places the card where the dock placement puts windows, at least 16 px in from
    /// the top and left.</summary>
    private void PlaceCardFirstTime()
    {
        VisualElement parent = card != null ? card.parent : null;
        if (parent == null) return;
        // Resolved sizes are NaN before layout; the !(x > 0f) test rejects NaN as well as zero.
        float containerW = parent.resolvedStyle.width;
        float containerH = parent.resolvedStyle.height;
        if (!(containerW > 0f) || !(containerH > 0f)) return;

        if (!DockWindowPlacement.TryPosition(card, DockWindowPlacement.LastAnchorTop(), out Vector2 pos))
            return;

        // The 16 px floor keeps the card off the very edge even if the dock placement returns a
        // position at or past the corner.
        wantedLeft = Mathf.Max(16f, pos.x);
        wantedTop = Mathf.Max(16f, pos.y);
        placed = true;

        ApplyPosition();
    }

    private void ApplyPosition()
    {
        VisualElement parent = card != null ? card.parent : null;
        if (parent == null || card == null) return;
        float containerW = parent.resolvedStyle.width;
        float containerH = parent.resolvedStyle.height;
        float ownW = card.resolvedStyle.width;
        float ownH = card.resolvedStyle.height;
        if (!(containerW > 0f) || !(containerH > 0f)) return;

        // For example, with a container 800 wide, a card 300 wide and wantedLeft 650, left becomes
        // 500. A card wider than its container is pinned at 0.
        card.style.left = Mathf.Clamp(wantedLeft, 0f, Mathf.Max(0f, containerW - ownW));
        card.style.top = Mathf.Clamp(wantedTop, 0f, Mathf.Max(0f, containerH - ownH));
    }

    private void RegisterDrag(VisualElement e)
    {
        e.RegisterCallback<PointerDownEvent>(OnDragDown);
        e.RegisterCallback<PointerMoveEvent>(OnDragMove);
        e.RegisterCallback<PointerUpEvent>(OnDragUp);
    }

    /// <summary>
    /// Both the card and its heading register this handler, and the heading sits inside the card,
    /// so StopPropagation at the first handler keeps the card from starting the same drag a second
    /// time.
    /// </summary>
    private void OnDragDown(PointerDownEvent evt)
    {
        VisualElement el = evt.target as VisualElement;
        // The parent check covers a press on a label or icon inside a button.
        if (el is Button || (el != null && el.parent is Button)) return;
        if (IsInsideTextField(el)) return;
        if (IsInsideDropdown(el)) return;
        dragging = true;
        dragPointerId = evt.pointerId;
        VisualElement self = evt.currentTarget as VisualElement;
        // Pointer capture keeps move and up events arriving after the pointer leaves the card, so
        // a fast drag does not drop.
        if (self != null) self.CapturePointer(evt.pointerId);
        evt.StopPropagation();
    }

    private void OnDragMove(PointerMoveEvent evt)
    {
        // Ignores other pointers, so a second touch cannot move a card already being dragged.
        if (!dragging || evt.pointerId != dragPointerId) return;
        wantedLeft += evt.deltaPosition.x;
        wantedTop += evt.deltaPosition.y;
        ApplyPosition();
        evt.StopPropagation();
    }

    private void OnDragUp(PointerUpEvent evt)
    {
        if (!dragging || evt.pointerId != dragPointerId) return;
        dragging = false;
        VisualElement self = evt.currentTarget as VisualElement;
        // Releases only a capture this element actually holds.
        if (self != null && self.HasPointerCapture(evt.pointerId)) self.ReleasePointer(evt.pointerId);
        evt.StopPropagation();
    }

    private bool IsInsideTextField(VisualElement e)
    {
        // The walk stops at the card, so ancestors outside it are never tested.
        for (VisualElement x = e; x != null && x != card; x = x.parent)
            if (x is TextField) return true;
        return false;
    }

    private bool IsInsideDropdown(VisualElement e)
    {
        for (VisualElement x = e; x != null && x != card; x = x.parent)
            if (x is DarkDropdown) return true;
        return false;
    }
}
