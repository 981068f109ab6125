/*
 * Runs the "Bake Max Quality" flow inside one overlay whose `box` is cleared and refilled three
 * times: options, then progress, then result. `StartBaking` copies the chosen option indices into
 * the `LightingBaker`, builds the progress view and hands the baker two callbacks. `OnProgress`
 * drives the bar, and `OnDone` shows the result and schedules the dialog to close. The `baking`
 * flag decides whether Escape and backdrop clicks cancel the bake or close the dialog. The option
 * indices are only ever set by the option buttons, so choices survive between openings.
 */
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Options + progress modal for the "Bake Max Quality" export.
///
/// Options: anti-aliasing (supersample 1x/2x/4x), shadow quality (maps to
/// LightingBaker.shadowStrength/Samples/Softness), and color match
/// (autoDetectColorSpace, or a forced workInLinear value). Progress bar +
/// Cancel while baking; closes itself ~2s after completion.
/// </summary>
public class BakeQualityDialogController : MonoBehaviour
{
    public LightingBaker lightingBaker;
    public StatusBarController statusBar;
    public UIThemeController theme;

    private UIDocument uiDocument;
    private VisualElement appRoot;

    private VisualElement overlay;
    private VisualElement box;
    private VisualElement progressFill;
    private Label progressLabel;

    /// <summary>
    /// True only from `BuildProgressView` until `OnDone`; it gates both overlay handlers.
    /// </summary>
    private bool baking;

    // Option state - kept between openings of the dialog.
    private int aaIndex = 1; // 2x
    private int shadowIndex = 0; // Soft
    private int colorIndex = 0; // Auto

    public void Initialize(UIDocument doc, LightingBaker baker, StatusBarController status)
    {
        uiDocument = doc;
        lightingBaker = baker;
        statusBar = status;

        // `doc` must be non-null here; there is no guard before its root is read.
        var root = uiDocument.rootVisualElement;
        appRoot = root.Q("app") ?? root;

        if (theme == null)
            theme = FindObjectOfType<UIThemeController>(true);
    }

    public void Show()
    {
        if (appRoot == null)
        {
            Debug.LogWarning("[BakeQualityDialog] Not initialized.");
            return;
        }

        // While the baker reports a bake in progress, reopening does nothing, so the progress view
        // cannot be replaced mid-bake.
        if (lightingBaker != null && lightingBaker.isBaking)
            return;

        Hide();

        baking = false;

        overlay = new VisualElement();
        overlay.AddToClassList("modal-overlay");
        overlay.RegisterCallback<PointerDownEvent>(evt =>
        {
            // The target equals the overlay only when the click lands on the dim backdrop. Clicks
            // inside the box target its children and are ignored.
            if (!baking && evt.target == overlay)
                Hide();
        }, TrickleDown.NoTrickleDown);
        // Esc cancels an in-progress bake, or closes the options dialog.
        overlay.RegisterCallback<KeyDownEvent>(evt =>
        {
            if (evt.keyCode == KeyCode.Escape)
            {
                // During a bake, Escape asks the baker to stop and the dialog stays open for
                // `OnDone`; otherwise Escape simply closes it.
                if (baking)
                    RequestCancel();
                else
                    Hide();
                evt.StopPropagation();
            }
        }, TrickleDown.NoTrickleDown);

        box = new VisualElement();
        box.AddToClassList("modal-box");
        overlay.Add(box);

        BuildOptionsView();
        appRoot.Add(overlay);
    }

    public void Hide()
    {
        if (overlay != null)
        {
            overlay.RemoveFromHierarchy();
            overlay = null;
        }
        box = null;
        progressFill = null;
        progressLabel = null;
    }

    // --------------------------------------------------------- options view
    //
    // Uses the .save-opt-row/.save-opt-btn button-group pattern.

    private void BuildOptionsView()
    {
        // The same `box` is reused for every view, so the old content must be cleared first.
        box.Clear();

        var title = new Label("Bake Max Quality");
        title.AddToClassList("modal-title");
        box.Add(title);

        var message = new Label("Flattens the current view (all visible layers) with the scene lighting and soft cast shadows into the layer you have selected, replacing its contents. Your other layers are kept.");
        message.AddToClassList("modal-message");
        box.Add(message);

        // Each callback writes its index into a field; `StartBaking` reads these fields later.
        AddOptionRow("Anti-aliasing", new[] { "Off", "2x", "4x" }, aaIndex, i =>
        {
            aaIndex = i;
        });

        AddOptionRow("Shadows", new[] { "Soft", "Sharper", "None" }, shadowIndex, i =>
        {
            shadowIndex = i;
        });

        AddOptionRow("Color match", new[] { "Auto", "Linear", "Gamma" }, colorIndex, i =>
        {
            colorIndex = i;
        });

        var note = new Label("A high-quality bake can take a few minutes. Keep this open - we'll let you know when it's done.");
        note.AddToClassList("modal-message");
        note.style.marginTop = 6;
        box.Add(note);

        var buttons = new VisualElement();
        buttons.AddToClassList("modal-buttons");
        box.Add(buttons);

        var cancelBtn = new Button(Hide) { text = "Cancel" };
        cancelBtn.AddToClassList("modal-btn");
        buttons.Add(cancelBtn);

        var bakeBtn = new Button(StartBaking) { text = "Bake" };
        bakeBtn.AddToClassList("modal-btn");
        bakeBtn.AddToClassList("save-opt-confirm");
        buttons.Add(bakeBtn);

        // Focus is deferred to a later scheduler tick, by which time `Show` has attached the
        // overlay to `appRoot`.
        bakeBtn.schedule.Execute(() => bakeBtn.Focus());
    }

    private void AddOptionRow(string heading, string[] labels, int initialIndex, System.Action<int> onChange)
    {
        // Group heading above its own separate button row, rather than one
        // combined "Label | btn btn btn" row - reads more clearly.
        var headingLabel = new Label(heading);
        headingLabel.AddToClassList("modal-message");
        headingLabel.style.marginBottom = 3;
        box.Add(headingLabel);

        var optRow = new VisualElement();
        optRow.AddToClassList("save-opt-row");
        box.Add(optRow);

        // `apply` captures this array, so any click re-marks every button in the row and exactly
        // one stays active.
        var btns = new Button[labels.Length];

        System.Action<int> apply = sel =>
        {
            for (int k = 0; k < btns.Length; k++)
            {
                if (k == sel)
                    btns[k].AddToClassList("save-opt-btn-active");
                else
                    btns[k].RemoveFromClassList("save-opt-btn-active");
            }
        };

        for (int k = 0; k < labels.Length; k++)
        {
            // A per-iteration copy is needed because a C# `for` variable is shared across
            // iterations. Capturing `k` would make every button report `labels.Length`.
            int idx = k;
            var b = new Button(() =>
            {
                onChange(idx);
                apply(idx);
            }) { text = labels[k] };
            b.AddToClassList("save-opt-btn");
            optRow.Add(b);
            btns[k] = b;
        }

        // An `initialIndex` outside the label range leaves no button marked active.
        apply(initialIndex);
    }

    // -------------------------------------------------------------- baking

    private void StartBaking()
    {
        if (lightingBaker == null)
        {
            Debug.LogWarning("[BakeQualityDialog] No LightingBaker assigned.");
            Hide();
            return;
        }

        // Index 0 maps to 1, 1 to 2 and 2 to 4, so the default "2x" (index 1) sets `supersample`
        // to 2.
        lightingBaker.supersample = aaIndex == 2 ? 4 : (aaIndex == 1 ? 2 : 1);

        switch (shadowIndex)
        {
            case 0: // Soft
                lightingBaker.shadowStrength = 1f;
                lightingBaker.shadowSamples = 16;
                lightingBaker.shadowSoftnessDegrees = 3.5f;
                break;
            case 1: // Sharper
                lightingBaker.shadowStrength = 1f;
                lightingBaker.shadowSamples = 4;
                lightingBaker.shadowSoftnessDegrees = 1.2f;
                break;
            // "None" only zeroes the strength; the samples and softness keep whatever values the
            // baker already held.
            default: // None
                lightingBaker.shadowStrength = 0f;
                break;
        }

        switch (colorIndex)
        {
            case 1: // Linear
                lightingBaker.autoDetectColorSpace = false;
                lightingBaker.workInLinear = true;
                break;
            case 2: // Gamma
                lightingBaker.autoDetectColorSpace = false;
                lightingBaker.workInLinear = false;
                break;
            // "Auto" leaves `workInLinear` as it was, for the baker's detection to decide.
            default: // Auto
                lightingBaker.autoDetectColorSpace = true;
                break;
        }

        // The progress view is built before the bake starts, so progress reported right away
        // already finds `progressFill`.
        BuildProgressView();

        lightingBaker.StartBake(
            progress => OnProgress(progress),
            success => OnDone(success));
    }

    private void BuildProgressView()
    {
        baking = true;

        box.Clear();

        var title = new Label("Baking lighting...");
        title.AddToClassList("modal-title");
        box.Add(title);

        var message = new Label("This can take a few minutes at high settings. We'll let you know when it's done - you can cancel any time.");
        message.AddToClassList("modal-message");
        box.Add(message);

        var barBg = new VisualElement();
        barBg.style.height = 12;
        barBg.style.marginTop = 4;
        barBg.style.marginBottom = 8;
        barBg.style.borderTopLeftRadius = 6;
        barBg.style.borderTopRightRadius = 6;
        barBg.style.borderBottomLeftRadius = 6;
        barBg.style.borderBottomRightRadius = 6;
        barBg.style.backgroundColor = new Color(0f, 0f, 0f, 0.35f);
        box.Add(barBg);

        progressFill = new VisualElement();
        progressFill.style.height = 12;
        progressFill.style.width = Length.Percent(0);
        progressFill.style.borderTopLeftRadius = 6;
        progressFill.style.borderBottomLeftRadius = 6;
        Color accentCol = theme != null ? theme.GetAccent() : new Color(0.45f, 0.85f, 0.95f, 1f);
        progressFill.style.backgroundColor = accentCol;
        barBg.Add(progressFill);

        progressLabel = new Label("0%");
        progressLabel.AddToClassList("modal-message");
        box.Add(progressLabel);

        var buttons = new VisualElement();
        buttons.AddToClassList("modal-buttons");
        box.Add(buttons);

        var cancelBtn = new Button(RequestCancel) { text = "Cancel" };
        cancelBtn.AddToClassList("modal-btn");
        buttons.Add(cancelBtn);
    }

    /// <summary>
    /// For example, p = 0.5 gives a 50% width and "50%". Values outside 0–1 are clamped in both
    /// places.
    /// </summary>
    private void OnProgress(float p)
    {
        if (progressFill != null)
            progressFill.style.width = Length.Percent(Mathf.Clamp01(p) * 100f);

        if (progressLabel != null)
            progressLabel.text = Mathf.RoundToInt(Mathf.Clamp01(p) * 100f).ToString() + "%";
    }

    private void OnDone(bool success)
    {
        baking = false;

        // Any false result uses the cancelled wording, whatever its cause.
        string msg = success ? "Lighting baked into the active layer." : "Lighting bake cancelled (or no layer selected).";
        if (statusBar != null)
            statusBar.SetStatus(msg);

        // Show the result briefly, then close on its own.
        if (box != null)
        {
            // If the dialog was hidden during the bake, `box` is null and only the status bar
            // reports the result.
            box.Clear();

            var title = new Label(success ? "Bake complete" : "Bake cancelled");
            title.AddToClassList("modal-title");
            box.Add(title);

            var message = new Label(msg);
            message.AddToClassList("modal-message");
            box.Add(message);

            var buttons = new VisualElement();
            buttons.AddToClassList("modal-buttons");
            box.Add(buttons);

            var closeBtn = new Button(Hide) { text = "Close" };
            closeBtn.AddToClassList("modal-btn");
            closeBtn.AddToClassList("save-opt-confirm");
            buttons.Add(closeBtn);

            // Closes 2200 ms after the result appears, unless Close is pressed sooner.
            box.schedule.Execute(Hide).ExecuteLater(2200);
        }
    }

    private void RequestCancel()
    {
        // Cancelling only signals the baker. The progress view stays until the baker reports
        // through `OnDone`.
        if (lightingBaker != null)
            lightingBaker.RequestCancel();
    }
}
