using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// The floating, draggable panel for Ideal Texel Calibration. It follows the calibrator's
/// state through five stages: scale (typed height or ruler), close frame, typical frame,
/// the resulting numbers, and the analysis key.
/// </summary>
public class IdealTexelCalibrationOverlay : MonoBehaviour
{
    public UIDocument uiDocument;
    public IdealTexelCalibrator calibrator;
    public UIThemeController theme;

    private VisualElement card;
    private VisualElement body;
    // The window's own close cross, top right.
    private Button closeBtn;
    private Label headingLabel;
    private Label bodyLabel;
    private Label liveLabel;
    private VisualElement heightRow;
    private TextField heightField;
    // Stage 5 shows the colour key; `keyNoteLabel` holds the caveat shown beneath it.
    private VisualElement keyBlock;
    private Label keyNoteLabel;
    private Button primaryBtn;
    private Button backBtn;
    private bool built;

    // Drag state. Positioning writes the card's left/top, clamped to its parent.
    private bool dragging;
    // While we write the committed height back into the field, the change event that write fires
    // must not be read as the user typing a new number.
    private bool suppressHeightEcho;
    private int dragPointerId;
    private float wantedLeft;
    private float wantedTop;
    private bool placed;

    public float cardWidth = 280f;
    // A fixed card height, so the contents never reflow the card as visible widgets change.
    public float cardHeight = 340f;

    private static readonly Color CardText = new Color(0.86f, 0.90f, 0.93f, 1f);
    private static readonly Color CardDim = new Color(0.72f, 0.78f, 0.83f, 1f);

    public void Initialize(UIDocument doc)
    {
        uiDocument = doc;
        if (calibrator == null) calibrator = FindObjectOfType<IdealTexelCalibrator>(true);
        if (theme == null) theme = FindObjectOfType<UIThemeController>(true);
        Build();
        // Subscribes only after Build, so the first Refresh always finds the widgets it sets.
        // OnDestroy removes this handler again.
        if (calibrator != null) calibrator.OnStateChanged += Refresh;
        Refresh();
    }

    void OnDestroy()
    {
        if (calibrator != null) calibrator.OnStateChanged -= Refresh;
    }

    void Update()
    {
        if (!built || calibrator == null) return;

        // Follows the calibrator's OWN state rather than being wired to every button that happens
        // to change it.
        if (!calibrator.Active) return;

        if (!placed) PlaceCardFirstTime();

        bool measuring = calibrator.stage == IdealTexelCalibrator.Stage.Scale;
        bool sampling = calibrator.stage == IdealTexelCalibrator.Stage.Close
                     || calibrator.stage == IdealTexelCalibrator.Stage.Typical;
        if (!measuring && !sampling) return;

        float t = calibrator.CurrentTexelsPerMetre();

        if (liveLabel != null)
        {
            if (t <= 0f)
            {
                // Nothing to read yet; never shown as the result itself.
                liveLabel.text = "Nothing to measure - load a model.";
                liveLabel.style.color = new Color(0.95f, 0.62f, 0.35f, 1f);
            }
            else if (measuring)
            {
                // The scale reading comes from the ruler, not from `t`. When there is no ruler it
                // shows 1 world unit per meter.
                float perMetre = calibrator.ruler != null ? calibrator.ruler.unitsPerMetre : 1f;
                liveLabel.text = "Scale = " + FormatScale(perMetre) + " world units per meter";
                liveLabel.style.color = CardDim;
            }
            else if (calibrator.stage == IdealTexelCalibrator.Stage.Close)
            {
                liveLabel.text = "Close Frame = " + Mathf.RoundToInt(t) + " texels / meter";
                liveLabel.style.color = CardDim;
            }
            else
            {
                liveLabel.text = "Typical Frame = " + Mathf.RoundToInt(t) + " texels / meter";
                liveLabel.style.color = CardDim;
            }
        }

        // This runs every frame, so it overrides Refresh's SetEnabled(true) on the sampling
        // stages. Continue stays disabled while there is nothing to measure.
        if (primaryBtn != null) primaryBtn.SetEnabled(t > 0f);
    }

    void Build()
    {
        if (built) return;
        if (uiDocument == null) uiDocument = FindObjectOfType<UIDocument>(true);
        // Build returns without setting `built` when there is no document yet. Refresh calls Build
        // again, so the panel can still be built on a later call.
        if (uiDocument == null || uiDocument.rootVisualElement == null) return;

        // The wrapper is stretched over the whole overlay, so the card's clamping in ApplyPosition
        // measures against the full overlay area.
        VisualElement root = uiDocument.rootVisualElement;
        VisualElement overlay = root.Q<VisualElement>("viewport-overlay");
        if (overlay == null) overlay = root.Q<VisualElement>("app") ?? root;

        VisualElement wrap = new VisualElement();
        wrap.name = "ideal-texel-calibrate-wrap";
        // The wrapper takes no pointer input, so presses outside the card still reach the viewport
        // beneath it.
        wrap.pickingMode = PickingMode.Ignore;
        wrap.style.position = Position.Absolute;
        wrap.style.left = 0f; wrap.style.top = 0f;
        wrap.style.right = 0f; wrap.style.bottom = 0f;

        card = new VisualElement();
        card.name = "ideal-texel-calibrate-card";
        IStyle cs = card.style;
        cs.position = Position.Absolute;
        cs.flexDirection = FlexDirection.Column;
        cs.width = cardWidth;
        cs.height = cardHeight;
        cs.overflow = Overflow.Hidden;
        cs.backgroundColor = new Color(0.05f, 0.07f, 0.09f, 0.95f);
        cs.borderTopLeftRadius = 10; cs.borderTopRightRadius = 10;
        cs.borderBottomLeftRadius = 10; cs.borderBottomRightRadius = 10;
        Color border = new Color(1f, 1f, 1f, 0.14f);
        cs.borderTopWidth = 1; cs.borderBottomWidth = 1; cs.borderLeftWidth = 1; cs.borderRightWidth = 1;
        cs.borderTopColor = border; cs.borderBottomColor = border;
        cs.borderLeftColor = border; cs.borderRightColor = border;

        VisualElement content = new VisualElement();
        content.name = "ideal-texel-calibrate-content";
        content.pickingMode = PickingMode.Ignore;
        IStyle cs2 = content.style;
        cs2.flexGrow = 1;
        cs2.flexDirection = FlexDirection.Column;
        cs2.paddingLeft = 14; cs2.paddingRight = 14; cs2.paddingTop = 6; cs2.paddingBottom = 12;
        card.Add(content);

        // The close cross, added first so it keeps its corner beside the heading.
        VisualElement headerRow = new VisualElement();
        headerRow.style.flexDirection = FlexDirection.Row;
        headerRow.style.alignItems = Align.Center;
        headerRow.style.marginBottom = 6;

        closeBtn = WindowChromeButtons.CreateCloseButton(OnCancel, "Close Calibrate");
        headerRow.Add(closeBtn);

        headingLabel = MakeLabel("", 14, CardText);
        headingLabel.pickingMode = PickingMode.Position;   // the heading is a drag handle
        headingLabel.style.flexGrow = 1f;
        headingLabel.style.whiteSpace = WhiteSpace.Normal;
        headingLabel.style.unityFontStyleAndWeight = FontStyle.Bold;
        headingLabel.style.marginLeft = 4;
        headerRow.Add(headingLabel);
        content.Add(headerRow);

        body = new VisualElement();
        body.pickingMode = PickingMode.Ignore;
        body.style.flexGrow = 1;
        body.style.flexDirection = FlexDirection.Column;
        body.style.overflow = Overflow.Hidden;
        content.Add(body);

        bodyLabel = MakeLabel("", 12, CardDim);
        bodyLabel.style.whiteSpace = WhiteSpace.Normal;
        bodyLabel.style.marginBottom = 10;
        body.Add(bodyLabel);

        // The model's real height, as a typeable number.
        heightRow = new VisualElement();
        heightRow.style.flexDirection = FlexDirection.Row;
        heightRow.style.alignItems = Align.Center;
        heightRow.style.flexShrink = 0;
        heightRow.style.marginBottom = 8;

        Label heightLbl = MakeLabel("Height:", 12, CardText);
        heightLbl.style.marginRight = 8;
        heightLbl.style.flexShrink = 0;
        heightRow.Add(heightLbl);

        heightField = new TextField();
        heightField.name = "ideal-texel-height-metres";
        // `isDelayed` holds the change event until the field is committed or left.
        heightField.isDelayed = true;
        heightField.tooltip = "How tall this model really is, in meters. The stick beside the model is its full height, so telling us what that height IS gives us the model scale exactly. This NEVER resizes the model.";
        ToolbarNumberField.Apply(heightField);
        heightField.style.width = 84;
        heightField.style.marginRight = 6;
        heightField.RegisterValueChangedCallback(OnHeightTyped);
        heightRow.Add(heightField);

        Label heightUnit = MakeLabel("meters", 12, CardDim);
        heightUnit.style.flexShrink = 0;
        heightRow.Add(heightUnit);

        body.Add(heightRow);

        liveLabel = MakeLabel("", 12, CardDim);
        liveLabel.style.whiteSpace = WhiteSpace.Normal;
        liveLabel.style.unityFontStyleAndWeight = FontStyle.Bold;
        liveLabel.style.marginBottom = 8;
        body.Add(liveLabel);

        // The colour key for stage 5. Built once and shown only there.
        keyBlock = BuildKey();
        body.Add(keyBlock);

        keyNoteLabel = MakeLabel("", 12, CardDim);
        keyNoteLabel.style.whiteSpace = WhiteSpace.Normal;
        keyNoteLabel.style.marginTop = 6;
        body.Add(keyNoteLabel);

        VisualElement footer = new VisualElement();
        footer.style.flexDirection = FlexDirection.Row;
        footer.style.alignItems = Align.Center;
        footer.style.justifyContent = Justify.FlexEnd;
        footer.style.flexShrink = 0;
        backBtn = MakeButton("Back");
        backBtn.clicked += OnBack;
        footer.Add(backBtn);
        primaryBtn = MakeButton("Continue");
        primaryBtn.style.unityFontStyleAndWeight = FontStyle.Bold;
        primaryBtn.clicked += OnPrimary;
        footer.Add(primaryBtn);
        content.Add(footer);

        wrap.Add(card);
        overlay.Add(wrap);

        // Grab the whole card, not only the heading. RegisterDrag ignores a press that starts on
        // a Button or inside a TextField rather than swallowing the click.
        RegisterDrag(card);
        RegisterDrag(headingLabel);

        // The position is clamped again whenever the card's layout changes. This catches the first
        // real layout after the parent had no size yet.
        card.RegisterCallback<GeometryChangedEvent>(evt => ApplyPosition());

        wrap.style.display = DisplayStyle.None;
        built = true;
    }

    // One row per key band: a swatch of the band's colour and its label.
    private VisualElement BuildKey()
    {
        VisualElement key = new VisualElement();
        key.pickingMode = PickingMode.Ignore;
        key.style.flexDirection = FlexDirection.Column;
        key.style.marginLeft = 15;

        // Only as many rows are built as both arrays can fill. Extra entries in the longer array
        // are dropped.
        int n = Mathf.Min(IdealTexelRamp.KeyBands.Length, IdealTexelRamp.KeyLabels.Length);
        for (int i = 0; i < n; i++)
        {
            int band = IdealTexelRamp.KeyBands[i];

            VisualElement row = new VisualElement();
            row.pickingMode = PickingMode.Ignore;
            row.style.flexDirection = FlexDirection.Row;
            row.style.alignItems = Align.Center;
            row.style.marginBottom = 5;

            VisualElement swatch = new VisualElement();
            swatch.pickingMode = PickingMode.Ignore;
            swatch.style.width = 16;
            swatch.style.height = 16;
            swatch.style.flexShrink = 0;
            swatch.style.marginRight = 8;
            swatch.style.backgroundColor = IdealTexelRamp.Band(band);
            swatch.style.borderTopLeftRadius = 3; swatch.style.borderTopRightRadius = 3;
            swatch.style.borderBottomLeftRadius = 3; swatch.style.borderBottomRightRadius = 3;
            Color swatchBorder = new Color(1f, 1f, 1f, 0.22f);
            swatch.style.borderTopWidth = 1; swatch.style.borderBottomWidth = 1;
            swatch.style.borderLeftWidth = 1; swatch.style.borderRightWidth = 1;
            swatch.style.borderTopColor = swatchBorder; swatch.style.borderBottomColor = swatchBorder;
            swatch.style.borderLeftColor = swatchBorder; swatch.style.borderRightColor = swatchBorder;
            row.Add(swatch);

            // Band 5 is drawn brighter and bold so that it stands out in the key.
            Label label = MakeLabel(IdealTexelRamp.KeyLabels[i], 12, band == 5 ? CardText : CardDim);
            label.style.whiteSpace = WhiteSpace.Normal;
            label.style.flexGrow = 1;
            if (band == 5) label.style.unityFontStyleAndWeight = FontStyle.Bold;
            row.Add(label);

            key.Add(row);
        }

        return key;
    }

    /// <summary>
    ///   Drag the card around by one of its non-interactive regions.
    /// </summary>
    void RegisterDrag(VisualElement e)
    {
        if (e == null) return;
        e.RegisterCallback<PointerDownEvent>(OnDragDown);
        e.RegisterCallback<PointerMoveEvent>(OnDragMove);
        e.RegisterCallback<PointerUpEvent>(OnDragUp);
    }

    void OnDragDown(PointerDownEvent evt)
    {
        VisualElement pressed = evt.target as VisualElement;
        // A press on a control is that control's, not a grab of the card.
        if (pressed is Button || (pressed != null && pressed.parent is Button)) return;
        if (IsInsideTextField(pressed)) return;

        // A manual grab counts as placed, so PlaceCardFirstTime never snaps a dragged card back to
        // bottom centre while the panel stays open.
        placed = true;
        dragging = true;
        dragPointerId = evt.pointerId;
        VisualElement owner = evt.currentTarget as VisualElement;
        // Capturing the pointer keeps move and up events arriving when the pointer leaves the card
        // mid-drag.
        if (owner != null) PointerCaptureHelper.CapturePointer(owner, evt.pointerId);
        evt.StopPropagation();
    }

    // True when `e` is a TextField, or inside one, below the card.
    bool IsInsideTextField(VisualElement e)
    {
        // The walk stops at the card, so a TextField outside the card never counts.
        for (; e != null && e != card; e = e.parent)
            if (e is TextField) return true;
        return false;
    }

    void OnDragMove(PointerMoveEvent evt)
    {
        // Only the pointer that started the drag moves the card. Other pointers are ignored.
        if (!dragging || evt.pointerId != dragPointerId) return;
        // Positions build up from deltas in `wanted*` and are only clamped when applied. Dragging
        // far past an edge therefore has to travel back the same distance before the card moves
        // again.
        wantedLeft += evt.deltaPosition.x;
        wantedTop += evt.deltaPosition.y;
        ApplyPosition();
        evt.StopPropagation();
    }

    void OnDragUp(PointerUpEvent evt)
    {
        if (!dragging || evt.pointerId != dragPointerId) return;
        dragging = false;
        VisualElement owner = evt.currentTarget as VisualElement;
        if (owner != null && PointerCaptureHelper.HasPointerCapture(owner, evt.pointerId))
            PointerCaptureHelper.ReleasePointer(owner, evt.pointerId);
        evt.StopPropagation();
    }

    // Places the card bottom centre once its parent has been laid out.
    void PlaceCardFirstTime()
    {
        if (placed) return;
        VisualElement p = card != null ? card.parent : null;
        if (p == null) return;
        float pw = p.resolvedStyle.width, ph = p.resolvedStyle.height;
        if (pw <= 0f || ph <= 0f) return;   // not laid out YET - wait rather than place at (0, 0)
        // For example, with an overlay of 1000 x 800 and the 280 x 340 card, the card lands at
        // left 360 and top 436, which leaves a 24 px gap at the bottom.
        wantedLeft = (pw - cardWidth) * 0.5f;
        wantedTop = ph - cardHeight - 24f;
        placed = true;
        ApplyPosition();
    }

    void ApplyPosition()
    {
        VisualElement p = card != null ? card.parent : null;
        if (p == null) return;
        float pw = p.resolvedStyle.width, ph = p.resolvedStyle.height;
        if (pw <= 0f || ph <= 0f) return;   // not laid out YET - wait rather than place at (0, 0)
        // For example, in a 1000 px wide parent, left is held within 0..720. When the parent is
        // narrower than the card, Max(0, ...) pins the card to 0 instead of giving Clamp an
        // inverted range.
        card.style.left = Mathf.Clamp(wantedLeft, 0f, Mathf.Max(0f, pw - cardWidth));
        card.style.top = Mathf.Clamp(wantedTop, 0f, Mathf.Max(0f, ph - cardHeight));
    }

    static string FormatScale(float v)
    {
        // For example, 250.4 shows as "250", 1.23456 as "1.235", and 0.0123456 as "0.01235".
        // Smaller values keep more decimals so they never round to 0.
        if (v >= 100f) return Mathf.RoundToInt(v).ToString();
        if (v >= 1f) return v.ToString("0.###");
        return v.ToString("0.#####");
    }

    private Label MakeLabel(string text, int size, Color color)
    {
        return new Label(text)
        {
            pickingMode = PickingMode.Ignore,
            style = { color = color, fontSize = size, unityTextAlign = TextAnchor.MiddleLeft }
        };
    }

    private Button MakeButton(string text)
    {
        Button b = new Button();
        b.text = text;
        b.AddToClassList("tbtn");
        b.AddToClassList("tbtn-edged");
        IStyle s = b.style;
        s.height = 28;
        s.marginLeft = 8;
        s.marginRight = 0;
        s.marginTop = 0;
        s.marginBottom = 0;
        return b;
    }

    public void Refresh()
    {
        if (!built) Build();
        if (card == null || card.parent == null || calibrator == null) return;
        VisualElement wrap = card.parent;

        if (!calibrator.Active)
        {
            wrap.style.display = DisplayStyle.None;
            // Clearing `placed` lets Update or the next Refresh put the card back at bottom centre
            // on the next launch, even after a drag.
            placed = false;   // re-centre bottom-centre on the NEXT launch
            return;
        }

        wrap.style.display = DisplayStyle.Flex;
        PlaceCardFirstTime();

        // Button text and enabled state are reset on every call. Only stage 5 changes the primary
        // text afterwards, so leaving stage 5 restores "Continue".
        backBtn.text = "Back";
        backBtn.SetEnabled(calibrator.CanGoBack);
        primaryBtn.text = "Continue";
        primaryBtn.SetEnabled(true);

        // The key is only ever part of stage 5.
        keyBlock.style.display = DisplayStyle.None;
        keyNoteLabel.style.display = DisplayStyle.None;

        liveLabel.style.display = DisplayStyle.Flex;
        heightRow.style.display = DisplayStyle.None;

        if (calibrator.stage == IdealTexelCalibrator.Stage.Scale)
        {
            if (calibrator.mode == IdealTexelCalibrator.Mode.Height)
            {
                headingLabel.text = "(1 of 5) Height";
                bodyLabel.text =
                    "The stick beside your model is its full height. Type how tall the model really is.\n\n"
                  + "Use this when you know the answer - it is exact, where eyeballing a meter is not.";
                heightRow.style.display = DisplayStyle.Flex;
                // Refills the field from the calibrator each time stage 1 shows in Height mode.
                // Text left over from an earlier visit is replaced with the committed height.
                PushHeightToField();
            }
            else
            {
                headingLabel.text = "(1 of 5) Measure";
                bodyLabel.text =
                    "Drag the ends of the meter until it matches 1 meter on your model.\n\n"
                  + "Nothing else can tell us this. A model exported in centimeters looks identical on screen and "
                  + "is 100x wrong, and no mesh file states its own scale honestly.";
            }
            // A placeholder only. Update overwrites it on the next frame while the calibrator is
            // active.
            liveLabel.text = "Scale = ...";
            return;
        }

        if (calibrator.stage == IdealTexelCalibrator.Stage.Close)
        {
            headingLabel.text = "(2 of 5) Closest";
            bodyLabel.text =
                "Zoom in until the model is as close to the camera as it can reasonably get in your game.\n\n"
              + "This is the closest you want this texture to look good at, ignoring mipmapping and LODs.";
            liveLabel.text = "Close Frame = ...";
            return;
        }

        if (calibrator.stage == IdealTexelCalibrator.Stage.Typical)
        {
            headingLabel.text = "(3 of 5) Typical";
            bodyLabel.text =
                "Zoom out until the model is at the size it typically is, in your game.\n\n"
              + "Normal gameplay distance, not the hero shot - where you will be looking at this model MOST of the time.";
            liveLabel.text = "Typical Frame = ...";
            return;
        }

        if (calibrator.stage == IdealTexelCalibrator.Stage.Result)
        {
            headingLabel.text = "(4 of 5) The Numbers";
            bodyLabel.text =
                "Close:  " + Mathf.RoundToInt(calibrator.closeTexels) + " texels / meter\n"
              + "Typical:  " + Mathf.RoundToInt(calibrator.typicalTexels) + " texels / meter\n\n"
              + "Ideal Texels:  " + Mathf.RoundToInt(calibrator.suggestedTexels) + "\n\n"
              + "Ideal Texels sits between the two and leans towards CLOSE, because too few texels smears the surface where anyone can see it and too many only costs memory.\n\n"
              + "Continue applies it and paints the model. You can still change it on the toolbar afterwards.";
            // Stage 4 has no live reading of its own.
            liveLabel.style.display = DisplayStyle.None;
            liveLabel.text = "";
            return;
        }

        // Any stage that is not Scale, Close, Typical or Result falls through to here.
        headingLabel.text = "(5 of 5) Analyze";
        bodyLabel.text = "Key:";
        liveLabel.style.display = DisplayStyle.None;
        liveLabel.text = "";

        // Stage 5 reads rather than measures, so the key shows.
        keyBlock.style.display = DisplayStyle.Flex;
        keyNoteLabel.text =
            "Patches matter more than the average. One red panel on an otherwise green model is a UV problem on that panel, not a texture size problem.";
        keyNoteLabel.style.display = DisplayStyle.Flex;
        primaryBtn.text = "Finish";
    }

    // A committed height from the field. The field's text is never rewritten here; what does not
    // parse as a number is ignored.
    void OnHeightTyped(ChangeEvent<string> e)
    {
        if (suppressHeightEcho || calibrator == null) return;
        float m;
        // Text that does not parse leaves the calibrator's height as it was. CommitHeight deals
        // with it when Continue is pressed.
        if (!float.TryParse(e.newValue, out m)) return;
        calibrator.SetHeightMetres(m);
    }

    // Reads the field and commits its current value. Returns false when there is no usable
    // number, after restoring the default height.
    bool CommitHeight()
    {
        // Without a calibrator or field there is nothing to check, so this reports success and
        // lets Continue proceed.
        if (calibrator == null || heightField == null) return true;
        // Because the field is delayed, its `value` can lag behind what is typed. The live text is
        // read first, and `value` is used only when the text is empty.
        string text = heightField.text;
        if (string.IsNullOrEmpty(text)) text = heightField.value;
        float m;
        // A parsed number still counts as rejected when SetHeightMetres returns false.
        if (float.TryParse(text, out m) && calibrator.SetHeightMetres(m))
        {
            PushHeightToField();
            return true;
        }

        // Nothing to take, so restore the default rather than leave whatever was there in place.
        calibrator.RestoreDefaultHeight();
        PushHeightToField();
        return false;
    }

    // Writes the calibrator's height into the field without that write reading as the user typing.
    void PushHeightToField()
    {
        if (heightField == null || calibrator == null) return;
        // The flag guards OnHeightTyped even though SetValueWithoutNotify should raise no change
        // event.
        suppressHeightEcho = true;
        heightField.SetValueWithoutNotify(FormatScale(calibrator.heightMetres));
        suppressHeightEcho = false;
    }

    void OnPrimary()
    {
        if (calibrator == null) return;
        // Height mode commits the typed value first; a rejected value stays on this stage.
        if (calibrator.stage == IdealTexelCalibrator.Stage.Scale
            && calibrator.mode == IdealTexelCalibrator.Mode.Height
            && !CommitHeight()) return;
        calibrator.Continue();
    }
    void OnBack() { if (calibrator != null) calibrator.Back(); }
    void OnCancel() { if (calibrator != null) calibrator.Cancel(); }
}
