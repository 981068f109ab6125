using System;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// The Color Adjustment window: hue / saturation / lightness, brightness / contrast, invert,
/// and a "Match Target" control.
///
/// It edits the selected layer in real time through <see cref="LayerColorAdjuster"/>,
/// and Close KEEPS the adjustment.
///
/// Hue / saturation / lightness work on the saturated colors that have been painted; grayscale
/// reads as achromatic, so for black and white images the right tool is brightness / contrast
/// and invert.
/// </summary>
public class HueSatAdjustWindow : MonoBehaviour
{
    [Header("References")]
    public LayerColorAdjuster adjuster;
    public PaintEngine paintEngine;
    public LayerManager layerManager;
    public PaintInputBlocker paintInputBlocker;
    public StatusBarController statusBar;

    /// <summary>Optional. Supplies the accent used to show an armed "Pick" or an active "Invert" button.</summary>
    public UIThemeController theme;

    public Color textColor = new Color(0.86f, 0.88f, 0.93f, 1f);
    public Color textDimColor = new Color(0.62f, 0.65f, 0.72f, 1f);

    /// <summary>Fallback accent while <see cref="theme"/> is unassigned, so "Pick" still shows an armed state.</summary>
    public Color armedColor = new Color(0.30f, 0.55f, 0.85f, 1f);

    /// <summary>Warn color for match feedback, e.g. "no paint under the cursor".</summary>
    public Color feedbackWarnColor = new Color(0.95f, 0.65f, 0.30f, 1f);

    /// <summary>
    /// Armed-pick state: 0 = none, 1 = From, 2 = To. While armed, the next click on the
    /// canvas samples a color instead of painting.
    /// </summary>
    public int armedPick = 0;

    private Color fromColor = Color.white;
    private Color toColor = Color.white;

    private VisualElement appRoot;
    private VisualElement host;

    private VisualElement window;
    private VisualElement header;
    public Button closeBox;

    private Slider hueSlider;
    private Slider satSlider;
    private Slider lightSlider;
    private Slider brightSlider;
    private Slider contrastSlider;
    private Label hueValue;
    private Label satValue;
    private Label lightValue;
    private Label brightValue;
    private Label contrastValue;

    private VisualElement fromSwatch;
    private VisualElement toSwatch;
    private Button fromPickBtn;
    private Button toPickBtn;
    private Button invertBtn;
    private bool invertOn;
    private Label titleLabel;
    private Label matchFeedback;

    private bool open;
    private bool committing;
    private bool hasFrom;
    private bool hasTo;
    private bool dragging;
    private bool userMoved;
    private bool wantCenter;
    private int dragPointerId = -1;
    private UIDocument uiDocument;

    // ---------------------------------------------------------------- lifecycle

    /// <summary>Called once by <see cref="UIManager"/> after its own UI is built.</summary>
    public void Initialize(UIDocument doc, LayerColorAdjuster colorAdjuster, PaintEngine engine, LayerManager manager, PaintInputBlocker blocker)
    {
        uiDocument = doc;
        adjuster = colorAdjuster;
        paintEngine = engine;
        layerManager = manager;
        paintInputBlocker = blocker;

        VisualElement root = doc.rootVisualElement;
        // If the expected named elements are missing, this falls back to the document root, so the
        // window still has a parent.
        appRoot = root.Q("app") ?? root;
        host = root.Q("viewport-overlay") ?? appRoot;

        if (theme == null) theme = FindObjectOfType<UIThemeController>(true);

        BuildWindow();

        if (paintEngine != null) paintEngine.OnPaintCleared += HandlePaintCleared;
        if (layerManager != null) layerManager.OnLayersChanged += HandleLayersChanged;

        // TrickleDown lets this handler see Escape before focused child controls, such as a
        // slider, can consume it.
        appRoot.RegisterCallback<KeyDownEvent>(OnRootKeyDown, TrickleDown.TrickleDown);
        SetOpen(false);
    }

    private void OnDestroy()
    {
        if (paintEngine != null) paintEngine.OnPaintCleared -= HandlePaintCleared;
        if (layerManager != null) layerManager.OnLayersChanged -= HandleLayersChanged;
    }

    /// <summary>Open the adjuster on a layer (from the "Adjust Color" context-menu item).</summary>
    public void Open(int layerIndex)
    {
        // With no adjuster the window never opens, because every action here goes through it.
        if (adjuster == null) return;

        // If another layer's adjustment is open, keep it - never silently discard work.
        if (adjuster.adjustActive)
        {
            // This Commit can raise OnLayersChanged. The flag makes HandleLayersChanged ignore
            // that event instead of abandoning the adjustment, and it is cleared again right
            // after.
            committing = true;                       // don't snapshot the new layer afterwards
            adjuster.Commit();
            committing = false;
        }

        // If BeginAdjust fails, the window stays closed and the controls keep their previous
        // state.
        if (!adjuster.BeginAdjust(layerIndex))
        {
            Report("Nothing to adjust (no visible submesh has this layer).");
            return;
        }

        string name = layerManager != null ? layerManager.GetLayerName(layerIndex) : "";
        if (titleLabel != null) titleLabel.text = string.IsNullOrEmpty(name) ? "Adjust Color" : "Adjust Color - " + name;

        // Reset happens before SetOpen, so a reopened window never shows another layer's slider
        // values or swatches.
        ResetControls();          // zero sliders, clear swatches, close any armed pick
        SetOpen(true);            // restore the window if the last close was an X dismiss
    }

    public void SetOpen(bool value)
    {
        open = value;
        // The window is hidden with display:none rather than removed, so its position and control
        // state survive between opens.
        if (window != null) window.style.display = open ? DisplayStyle.Flex : DisplayStyle.None;
        // The blocker flag follows open, so painting stays suppressed for the whole time the
        // window is visible.
        if (paintInputBlocker != null) paintInputBlocker.colorAdjustActive = open;
        // Closing always disarms any pick. Otherwise a later click after reopening could sample
        // the model instead of painting.
        if (!open) { SetArmed(0); return; }

        // The window is re-centered on each open until the user drags it. After a drag, the last
        // position is kept.
        if (!userMoved) { wantCenter = true; CenterWindow(); }
    }

    /// <summary>Close and KEEP the adjustment (the effect stays applied).</summary>
    private void CloseCommit()
    {
        if (adjuster != null && adjuster.adjustActive)
        {
            // The same guard applies as in Open: a layer-change event raised by the commit itself
            // must not be treated as an outside edit that abandons the session.
            committing = true;
            adjuster.Commit();
            committing = false;
            Report("Color adjustment kept - press Undo to put the layer back.");
        }
        SetOpen(false);
    }

    /// <summary>Close and revert to the pre-adjust pixels.</summary>
    private void CloseCancel()
    {
        if (adjuster != null && adjuster.adjustActive)
        {
            adjuster.Cancel();
            Report("Reverted - the layer is back to how it was.");
        }
        SetOpen(false);
    }

    /// <summary>Session gone - the layers were replaced out from under an open adjustment.</summary>
    private void HandlePaintCleared()
    {
        // Abandon runs even when the window is closed. The window only closes if it is showing, so
        // a closed window is left as it is.
        if (adjuster != null) adjuster.Abandon();
        if (open) SetOpen(false);
    }

    /// <summary>A layer was removed/reordered/swapped while open - the captured layer may no longer exist.</summary>
    private void HandleLayersChanged()
    {
        // This only abandons while the window is open and an adjustment is live. The committing
        // flag filters out events that come from this window's own Commit.
        if (open && !committing && adjuster != null && adjuster.adjustActive)
        {
            adjuster.Abandon();
            SetOpen(false);
        }
    }

    // ---------------------------------------------------------------- window construction

    private void BuildWindow()
    {
        // Rebuilding removes the old element first, so a second BuildWindow never leaves a
        // duplicate window in the host.
        if (window != null) window.RemoveFromHierarchy();

        window = new VisualElement();
        window.name = "hue-sat-adjust-window";
        window.AddToClassList("mesh-panel");
        window.style.position = Position.Absolute;
        window.style.width = 340f;
        window.style.display = DisplayStyle.None;

        header = new VisualElement();
        header.AddToClassList("mesh-panel-header");
        closeBox = WindowChromeButtons.CreateCloseButton(CloseCommit, "Close and keep this color adjustment (Undo puts it back)");
        header.Add(closeBox);

        titleLabel = new Label("Adjust Color");
        titleLabel.AddToClassList("mesh-panel-title");
        titleLabel.pickingMode = PickingMode.Ignore;
        header.Add(titleLabel);

        var spacer = new VisualElement();
        spacer.AddToClassList("spacer");
        spacer.pickingMode = PickingMode.Ignore;
        header.Add(spacer);

        header.RegisterCallback<PointerDownEvent>(OnHeaderDown);
        header.RegisterCallback<PointerMoveEvent>(OnHeaderMove);
        header.RegisterCallback<PointerUpEvent>(OnHeaderUp);

        window.Add(header);

        var body = new VisualElement();
        body.style.marginLeft = 12f;
        body.style.marginRight = 12f;
        body.style.marginTop = 8f;
        window.Add(body);

        hueSlider = SliderRow(body, "Hue", -180f, 180f, out hueValue);
        satSlider = SliderRow(body, "Saturation", -100f, 100f, out satValue);
        lightSlider = SliderRow(body, "Lightness", -100f, 100f, out lightValue);
        brightSlider = SliderRow(body, "Brightness", -100f, 100f, out brightValue);
        contrastSlider = SliderRow(body, "Contrast", -100f, 100f, out contrastValue);

        var retroRow = new VisualElement();
        retroRow.style.flexDirection = FlexDirection.Row;
        retroRow.style.justifyContent = Justify.FlexEnd;
        retroRow.style.marginTop = 2f;
        body.Add(retroRow);

        invertBtn = new Button();
        invertBtn.text = "Invert";
        invertBtn.AddToClassList("mesh-btn-row");
        invertBtn.style.marginRight = 6f;
        invertBtn.tooltip = "Invert this layer's colors (the negative). Applied BEFORE the sliders, so Hue / Saturation / Brightness then adjust the inverted image. Alpha is untouched. Click again to turn it off.";
        invertBtn.clicked += ToggleInvert;
        retroRow.Add(invertBtn);

        var resetBtn = new Button();
        resetBtn.text = "Reset";
        resetBtn.AddToClassList("mesh-btn-row");
        resetBtn.clicked += () => { ResetControls(); ApplyPreview(); };
        retroRow.Add(resetBtn);

        var section = new Label("MATCH TARGET");
        section.AddToClassList("mesh-section-label");
        section.style.marginLeft = 12f;
        section.style.marginTop = 8f;
        window.Add(section);

        var hint = new Label("Pick FROM on this layer (the tone to change), then TO from the model (the tone to become) or Use Brush for the brush color. The sliders preset to the exact difference.");
        hint.style.whiteSpace = WhiteSpace.Normal;
        hint.style.marginLeft = 12f;
        hint.style.marginRight = 12f;
        hint.style.fontSize = 10f;
        hint.style.color = textDimColor;
        hint.pickingMode = PickingMode.Ignore;
        window.Add(hint);

        var fromRow = SwatchRow("From", out fromSwatch);
        fromPickBtn = SmallButton("Pick", () => ToggleArmed(1));
        fromRow.Add(fromPickBtn);
        window.Add(fromRow);

        var toRow = SwatchRow("To", out toSwatch);
        toPickBtn = SmallButton("Pick", () => ToggleArmed(2));
        toRow.Add(toPickBtn);
        var brushBtn = SmallButton("Use Brush", UseBrushAsTarget);
        toRow.Add(brushBtn);
        window.Add(toRow);

        matchFeedback = new Label("");
        matchFeedback.style.whiteSpace = WhiteSpace.Normal;
        matchFeedback.style.marginLeft = 12f;
        matchFeedback.style.marginRight = 12f;
        matchFeedback.style.marginTop = 4f;
        matchFeedback.style.fontSize = 10f;
        matchFeedback.style.minHeight = 24f;
        matchFeedback.style.color = textDimColor;
        matchFeedback.pickingMode = PickingMode.Ignore;
        window.Add(matchFeedback);

        var footer = new VisualElement();
        footer.style.flexDirection = FlexDirection.Row;
        footer.style.justifyContent = Justify.SpaceBetween;
        footer.style.alignItems = Align.Center;
        footer.style.marginLeft = 12f;
        footer.style.marginRight = 12f;
        footer.style.marginTop = 10f;
        footer.style.marginBottom = 12f;

        var hint2 = new Label("Closing keeps this result.");
        hint2.style.fontSize = 10f;
        hint2.style.color = textDimColor;
        hint2.style.flexShrink = 1f;            // let it shrink and wrap instead of pushing the Revert button off the edge
        hint2.style.whiteSpace = WhiteSpace.Normal;
        hint2.pickingMode = PickingMode.Ignore;
        footer.Add(hint2);

        var revertBtn = new Button();
        revertBtn.text = "Revert";
        revertBtn.AddToClassList("mesh-btn-row");
        revertBtn.tooltip = "Throw away every change made here and close. Closing the window any other way KEEPS the result.";
        revertBtn.clicked += CloseCancel;
        footer.Add(revertBtn);

        window.Add(footer);

        // Centering is retried on every geometry change while wantCenter is set. CenterWindow
        // clears it after the first successful layout.
        window.RegisterCallback<GeometryChangedEvent>(evt => { if (wantCenter) CenterWindow(); });
        if (host != null) host.Add(window);
    }

    private Slider SliderRow(VisualElement parent, string label, float min, float max, out Label valueLabel)
    {
        var row = new VisualElement();
        row.style.flexDirection = FlexDirection.Row;
        row.style.alignItems = Align.Center;
        row.style.marginBottom = 2f;
        var l = new Label(label);
        l.style.width = 68f;
        l.style.fontSize = 11f;
        l.style.color = textColor;
        l.pickingMode = PickingMode.Ignore;
        row.Add(l);

        var slider = new Slider(min, max) { value = 0f };
        slider.style.flexGrow = 1f;
        row.Add(slider);

        var value = new Label("0");
        value.style.width = 34f;
        value.style.fontSize = 11f;
        value.style.unityTextAlign = TextAnchor.MiddleRight;
        value.style.color = textDimColor;
        value.pickingMode = PickingMode.Ignore;
        row.Add(value);

        // Captured per row - never a shared mutable field the next row would overwrite.
        Label captured = value;
        slider.RegisterValueChangedCallback(evt =>
        {
            // The label is rounded to a whole number, while the preview uses the unrounded slider
            // value.
            captured.text = Mathf.RoundToInt(evt.newValue).ToString();
            ApplyPreview();
        });

        parent.Add(row);
        valueLabel = value;
        return slider;
    }

    private VisualElement SwatchRow(string label, out VisualElement swatch)
    {
        var row = new VisualElement { style = { flexDirection = FlexDirection.Row, alignItems = Align.Center, marginLeft = 12f, marginRight = 12f, marginTop = 4f } };

        var l = new Label(label);
        l.style.width = 40f;
        l.style.fontSize = 11f;
        l.style.color = textColor;
        l.pickingMode = PickingMode.Ignore;
        row.Add(l);

        swatch = new VisualElement();
        swatch.style.width = 26f;
        swatch.style.height = 18f;
        swatch.style.marginRight = 8f;
        swatch.style.borderTopWidth = 1f; swatch.style.borderBottomWidth = 1f;
        swatch.style.borderLeftWidth = 1f; swatch.style.borderRightWidth = 1f;
        swatch.style.borderTopColor = textDimColor; swatch.style.borderBottomColor = textDimColor;
        swatch.style.borderLeftColor = textDimColor; swatch.style.borderRightColor = textDimColor;
        swatch.style.backgroundColor = new Color(0f, 0f, 0f, 0.25f);
        row.Add(swatch);
        return row;
    }

    private Button SmallButton(string text, Action action)
    {
        var b = new Button();
        b.text = text;
        b.AddToClassList("mesh-btn-row");
        b.style.marginRight = 6f;
        b.style.fontSize = 10f;
        // A null action leaves the button with no click handler rather than throwing.
        if (action != null) b.clicked += () => action();
        return b;
    }

    // ---------------------------------------------------------------- controls

    private void ResetControls()
    {
        // SetValueWithoutNotify avoids one preview per slider. The caller applies the preview once
        // when needed.
        if (hueSlider != null) hueSlider.SetValueWithoutNotify(0f);
        if (satSlider != null) satSlider.SetValueWithoutNotify(0f);
        if (lightSlider != null) lightSlider.SetValueWithoutNotify(0f);
        if (brightSlider != null) brightSlider.SetValueWithoutNotify(0f);
        if (contrastSlider != null) contrastSlider.SetValueWithoutNotify(0f);
        if (hueValue != null) hueValue.text = "0";
        if (satValue != null) satValue.text = "0";
        if (lightValue != null) lightValue.text = "0";
        if (brightValue != null) brightValue.text = "0";
        if (contrastValue != null) contrastValue.text = "0";
        // Invert is cleared along with the sliders, so Reset returns the preview to the unadjusted
        // layer.
        SetInvert(false);

        hasFrom = false; hasTo = false;
        if (fromSwatch != null) fromSwatch.style.backgroundColor = new Color(0f, 0f, 0f, 0.25f);
        if (toSwatch != null) toSwatch.style.backgroundColor = new Color(0f, 0f, 0f, 0.25f);
        SetArmed(0);
        if (matchFeedback != null)
        {
            matchFeedback.text = "Tip: Match Target reads FROM off THIS layer's own paint. Imported textures live on the 'base' layer - open Adjust Color on that layer to recolor them.";
            matchFeedback.style.color = textDimColor;
        }
    }

    private void ApplyPreview()
    {
        // Nothing happens without a live adjustment. Slider changes made before Open, or after
        // Commit/Cancel, never reach the adjuster.
        if (adjuster == null || !adjuster.adjustActive) return;
        // Hue is passed in degrees; the other sliders are passed as fractions (-1..1).
        adjuster.Preview(
            hueSlider != null ? hueSlider.value : 0f,
            (satSlider != null ? satSlider.value : 0f) / 100f,
            (lightSlider != null ? lightSlider.value : 0f) / 100f,
            (brightSlider != null ? brightSlider.value : 0f) / 100f,
            (contrastSlider != null ? contrastSlider.value : 0f) / 100f,
            invertOn);
    }

    /// <summary>
    /// Toggle color inversion. Inverting first changes every color the sliders then re-tone, so
    /// the preview re-applies immediately either way.
    /// </summary>
    public void ToggleInvert()
    {
        SetInvert(!invertOn);
        ApplyPreview();
        Report(invertOn ? "Inverted - the sliders now adjust the negative. Invert again to turn it off; closing keeps it." : "Invert off.");
    }

    private void SetInvert(bool on)
    {
        invertOn = on;
        StyleArmed(invertBtn, on);
    }

    // ---------------------------------------------------------------- match target

    private void SetFeedback(string msg, bool warn)
    {
        if (matchFeedback != null)
        {
            matchFeedback.text = msg;
            matchFeedback.style.color = warn ? feedbackWarnColor : textDimColor;
        }
        Report(msg);
    }

    /// <summary>
    /// Toggle the armed state for a pick row. Arming does not clear what is already set.
    /// </summary>
    private void ToggleArmed(int which)
    {
        // Clicking the armed Pick button again disarms it. Clicking the other row's Pick switches
        // directly to that row.
        SetArmed(armedPick == which ? 0 : which);

        // Say what to do BEFORE the first click - the most common stumble is clicking a
        // model spot the layer never painted and getting no result, with no idea why.
        if (armedPick == 1)
            SetFeedback("Armed: click the model to pick the FROM tone. It must be a spot where THIS layer has paint (the layer named in the title).", false);
        else if (armedPick == 2)
            SetFeedback("Armed: click the model to pick the TO tone (the color you see). It stays armed - every click re-matches live, so keep clicking until it looks right. Esc or Pick again to finish.", false);
        else
            SetFeedback("", false);
    }

    private void SetArmed(int which)
    {
        armedPick = which;
        StyleArmed(fromPickBtn, which == 1);
        StyleArmed(toPickBtn, which == 2);
    }

    private void StyleArmed(Button b, bool armed)
    {
        if (b == null) return;
        if (armed)
        {
            // Follow the theme's accent when a theme is available.
            Color accent = theme != null ? theme.GetAccent() : armedColor;
            b.style.borderTopColor = accent; b.style.borderBottomColor = accent;
            b.style.borderLeftColor = accent; b.style.borderRightColor = accent;
            b.style.color = accent;
        }
        else
        {
            b.style.borderTopColor = StyleKeyword.Null; b.style.borderBottomColor = StyleKeyword.Null;
            b.style.borderLeftColor = StyleKeyword.Null; b.style.borderRightColor = StyleKeyword.Null;
            b.style.color = StyleKeyword.Null;
        }
    }

    private void UseBrushAsTarget()
    {
        if (paintEngine == null) return;
        Color c = paintEngine.brushColor;
        // Alpha is forced to 1 so the brush opacity does not affect the target swatch or the
        // match.
        SetTarget(new Color(c.r, c.g, c.b, 1f));
    }

    private void SetTarget(Color c) { SetTarget(c, false); }

    /// <param name="keepArmed">True for live picks, which stay armed so successive canvas
    /// clicks keep re-matching until the user is happy.</param>
    private void SetTarget(Color c, bool keepArmed)
    {
        toColor = c;
        hasTo = true;
        if (toSwatch != null) toSwatch.style.backgroundColor = toColor;
        // Live canvas picks stay armed so each click re-matches. Brush targets disarm straight
        // away.
        if (!keepArmed) SetArmed(0);

        // This hint is written before TryMatch, which returns early without FROM, so the hint
        // stays visible.
        if (!hasFrom)
            SetFeedback("TO tone set. Now Pick FROM: click a spot where this layer has paint (the tone you want to change).", false);
        TryMatch(keepArmed);
    }

    private void SetSource(Color c)
    {
        fromColor = c;
        hasFrom = true;
        if (fromSwatch != null) fromSwatch.style.backgroundColor = fromColor;
        // A FROM pick always disarms after one successful sample, unlike TO picks.
        SetArmed(0);

        if (!hasTo)
            SetFeedback("FROM tone set. Now Pick TO on the model (or Use Brush) for the tone it should become.", false);
        TryMatch(false);
    }

    private void TryMatch(bool livePick)
    {
        if (!hasFrom || !hasTo) return;

        // MatchDelta is read as x = hue shift in degrees, y = saturation fraction, z = lightness
        // fraction. Saturation and lightness are scaled by 100 to slider units. For example, y =
        // 0.25 gives a Saturation slider value of 25. Brightness, contrast and invert are left as
        // they are.
        Vector3 delta = LayerColorAdjuster.MatchDelta(fromColor, toColor);

        // Preset the sliders to the exact difference. SetValueWithoutNotify keeps them from
        // firing a preview for every slider as they are set (the preview is applied once below).
        if (hueSlider != null) hueSlider.SetValueWithoutNotify(delta.x);
        // The slider clamps to its -100..100 range. The label below is built from the same
        // product, so a delta past that range can make the label differ from the clamped slider.
        if (satSlider != null) satSlider.SetValueWithoutNotify(delta.y * 100f);
        if (lightSlider != null) lightSlider.SetValueWithoutNotify(delta.z * 100f);
        if (hueValue != null) hueValue.text = Mathf.RoundToInt(delta.x).ToString();
        if (satValue != null) satValue.text = Mathf.RoundToInt(delta.y * 100f).ToString();
        if (lightValue != null) lightValue.text = Mathf.RoundToInt(delta.z * 100f).ToString();

        ApplyPreview();
        // ApplyPreview has already run with Invert still applied. Only the feedback text changes
        // here, and it is shown as a warning.
        if (invertOn)
        {
            // The match is computed against the original colors; with Invert on the sliders
            // shift the negative, so landing on the TO color is no longer guaranteed.
            SetFeedback("Matched against the ORIGINAL colors, but Invert is on - the sliders shift " +
                        "the negative, so the result will not be the TO color. Turn Invert off to match normally.", true);
            return;
        }
        SetFeedback(livePick
            ? "Matched - not right? Just CLICK AGAIN anywhere on the model to try another TO spot " +
              "(the preview updates live, always from the original). Esc or Pick ends picking; then " +
              "fine-tune and close."
            : "Matched - the sliders now hold the exact difference. Fine-tune them if needed, then close the window to keep it.", false);
    }

    /// <summary>
    /// Poll the canvas for an armed pick: the next click outside the UI samples a color
    /// instead of painting.
    /// </summary>
    private void Update()
    {
        // Picking is polled here, not through UI events, because canvas clicks land outside the UI
        // Toolkit panel.
        if (!open || armedPick == 0) return;

        // One pick per click, and only when a pointer device is present.
        if (!PointerInput.HasDevice() || !PointerInput.WasPressedThisFrame()) return;

        Vector2 pos = PointerInput.Position();
        // Clicks on any UI element, including this window, are ignored so picking never samples
        // through the panel.
        if (IsPointerOverUI(pos)) return;

        if (armedPick == 1)
        {
            // A spot the layer did not paint gives a hint and keeps Pick armed to retry.
            if (adjuster != null && adjuster.SampleLayerColor(pos, out Color from))
                SetSource(from);
            else
                SetFeedback("THIS layer has no paint there, so there is no tone to shift. Click a spot " +
                            "this layer painted - or close and open Adjust Color on the layer that holds the " +
                            "color (imported textures live on 'base').", true);
            // On a miss, Pick stays armed so the next click can retry.
            return;
        }

        if (armedPick == 2)
        {
            // SampleCompositeColor reads the live result, so a sample with the preview left on
            // would pick up the shifted color. Show the unshifted original while sampling,
            // then restore the preview.
            if (adjuster != null) adjuster.Preview(0f, 0f, 0f);
            if (adjuster != null && adjuster.SampleCompositeColor(pos, out Color target))
                SetTarget(target, true);
            else
                SetFeedback("Nothing paintable under the cursor - click on the model (still armed - just click again).", true);
            ApplyPreview(); // restore the shifted view
        }
    }

    private bool IsPointerOverUI(Vector2 screenPos)
    {
        if (uiDocument == null || uiDocument.rootVisualElement == null) return false;

        IPanel panel = uiDocument.rootVisualElement.panel;
        if (panel == null) return false;

        // UI Toolkit panel space has its origin at the top left while screen pointer positions
        // start at the bottom left, so Y is flipped before converting. A non-null pick means some
        // panel element covers the point, and the click belongs to the UI rather than the canvas.
        Vector2 flipped = RuntimePanelUtils.ScreenToPanel(panel, new Vector2(screenPos.x, Screen.height - screenPos.y));
        return panel.Pick(flipped) != null;
    }

    // ---------------------------------------------------------------- window chrome (drag / center)

    private void OnHeaderDown(PointerDownEvent evt)
    {
        var target = evt.target as VisualElement;
        // A press on the close box, or on its direct child, must stay a click rather than start a
        // drag.
        if (target != null && (target == closeBox || target.parent == closeBox)) return;

        dragging = true;
        dragPointerId = evt.pointerId;
        // Capturing the pointer keeps move and up events coming to the header even when the
        // pointer leaves it during a fast drag.
        header.CapturePointer(evt.pointerId);
        evt.StopPropagation();
    }

    private void OnHeaderMove(PointerMoveEvent evt)
    {
        // Only the pointer that started the drag moves the window, so a second pointer cannot move
        // it.
        if (!dragging || evt.pointerId != dragPointerId) return;
        Vector2 delta = evt.deltaPosition;
        MoveWindowBy(delta.x, delta.y);
        evt.StopPropagation();
    }

    private void OnHeaderUp(PointerUpEvent evt)
    {
        if (!dragging || evt.pointerId != dragPointerId) return;
        dragging = false;
        dragPointerId = -1;
        if (header.HasPointerCapture(evt.pointerId)) header.ReleasePointer(evt.pointerId);
        evt.StopPropagation();
    }

    private void MoveWindowBy(float dx, float dy)
    {
        if (window == null) return;
        userMoved = true;
        // Before any drag, left and top are not set inline and can resolve to NaN. The laid-out
        // position is used instead.
        float left = window.resolvedStyle.left;
        float top = window.resolvedStyle.top;
        if (float.IsNaN(left)) left = window.layout.x;
        if (float.IsNaN(top)) top = window.layout.y;
        left += dx;
        top += dy;

        VisualElement parent = window.parent;
        if (parent != null)
        {
            // Clamping keeps the window fully inside its parent. If the window is larger than the
            // parent, the max becomes 0 and it pins to the top-left corner.
            float maxLeft = Mathf.Max(0f, parent.contentRect.width - window.layout.width);
            float maxTop = Mathf.Max(0f, parent.contentRect.height - window.layout.height);
            left = Mathf.Clamp(left, 0f, maxLeft);
            top = Mathf.Clamp(top, 0f, maxTop);
        }

        window.style.left = left;
        window.style.top = top;
    }

    private void CenterWindow()
    {
        if (window == null || userMoved || !wantCenter) return;

        VisualElement parent = window.parent;
        if (parent == null) return;

        float w = window.layout.width;
        float h = window.layout.height;
        float parentW = parent.contentRect.width;
        float parentH = parent.contentRect.height;

        // Before the first layout pass, the sizes are NaN or zero. wantCenter stays set, so the
        // GeometryChangedEvent callback tries again once real sizes exist.
        if (float.IsNaN(w) || float.IsNaN(h) || w <= 1f || h <= 1f || parentW <= 1f || parentH <= 1f) return;

        window.style.left = Mathf.Max(0f, (parentW - w) * 0.5f);
        window.style.top = Mathf.Max(0f, (parentH - h) * 0.5f);
        wantCenter = false;
    }

    private void OnRootKeyDown(KeyDownEvent evt)
    {
        // The first Esc only cancels an armed pick. Esc with nothing armed closes the window and
        // keeps the result.
        if (open && evt.keyCode == KeyCode.Escape)
        {
            if (armedPick != 0) SetArmed(0);
            else CloseCommit();
            evt.StopPropagation();
        }
    }

    private void Report(string msg)
    {
        if (statusBar != null) statusBar.SetStatus(msg);
        else Debug.Log("[HueSatAdjustWindow] " + msg);
    }
}
