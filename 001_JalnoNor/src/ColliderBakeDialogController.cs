using UnityEngine;
using UnityEngine.UIElements;
using UnityEngine.SceneManagement;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.InputSystem;

/// <summary>
/// Modal "Generation Optimizations..." screen shown while a model is imported. Two phases behind
/// one dialog:
///   1) MODEL IMPORT - per-file progress via <see cref="BeginImport"/> and
///      <see cref="OnImportProgress"/>, capped at <see cref="importFillCap"/>.
///   2) COLLIDER BAKE - a smooth time-based ease toward <see cref="workingFillPercent"/>,
///      started by <see cref="BeginColliderPhase"/>.
/// </summary>
public class ColliderBakeDialogController : MonoBehaviour
{
    public StatusBarController statusBar;
    public UIThemeController theme;

    public float importFillCap = 60f;

    UIDocument uiDocument;
    VisualElement appRoot;
    VisualElement overlay;
    VisualElement box;

    VisualElement progressFill;
    VisualElement shimmer;
    Label titleLabel;
    Label messageLabel;
    Label progressLabel;
    IVisualElementScheduledItem shimmerLoop;

    bool running;

    /* True only while phase-1 file-import progress is actively driving the fill. */
    bool honestProgressMode;

    public float workingFillPercent = 50f;

    /// <summary>
    /// True while this dialog's own modal-overlay element is attached/visible.
    /// </summary>
    bool screenShowing;

    public bool IsShowing => screenShowing;

    public void Initialize(UIDocument doc, StatusBarController status)
    {
        uiDocument = doc;
        statusBar = status;
        if (uiDocument != null)
        {
            var rootVe = uiDocument.rootVisualElement;
            appRoot = rootVe.Q<VisualElement>(className: "app") ?? rootVe;
        }

        if (theme == null)
            theme = FindObjectOfType<UIThemeController>(true);
    }

    public void Show()
    {
        if (appRoot == null)
        {
            Debug.LogWarning("[ColliderBakeDialog] Not initialized.");
            return;
        }

        // Hide first tears down any overlay and animation from an earlier Show, so a second Show
        // never stacks two overlays or two loops.
        Hide();
        running = true;
        screenShowing = true;
        honestProgressMode = false;

        // Reset the fill ceiling a previous run may have raised.
        workingFillPercent = 50f;

        overlay = new VisualElement();
        overlay.AddToClassList("modal-overlay");
        // Eat clicks so nothing behind the dialog can interact while it is up.
        overlay.RegisterCallback<PointerDownEvent>(_ => _.StopPropagation());
        box = new VisualElement();
        box.AddToClassList("modal-box");
        overlay.Add(box);

        BuildProgressView();

        appRoot.Add(overlay);

        // ~60fps fill+shimmer animation.
        shimmerLoop = box.schedule.Execute(AnimateShimmer).Every(16);
    }

    float fillPercent;

    public void Hide()
    {
        if (screenShowing)
        {
            screenShowing = false;
            if (LoadProfiler.Instance != null)
                LoadProfiler.Instance.Finish();
        }

        if (shimmerLoop != null) { shimmerLoop.Pause(); shimmerLoop = null; }
        if (overlay != null) { overlay.RemoveFromHierarchy(); overlay = null; }
        // messageLabel is not cleared here, so it still points at the removed box until the next
        // Show rebuilds it.
        box = null; progressFill = null; shimmer = null; titleLabel = null; progressLabel = null;
        running = false;
        honestProgressMode = false;
    }

    /// <summary>
    /// Switches this dialog into file-import progress mode: resets the fill to zero and shows the
    /// phase-1 heading. While in this mode the fill is driven only by <see cref="OnImportProgress"/>,
    /// up to <see cref="importFillCap"/>.
    /// </summary>
    public void BeginImport()
    {
        honestProgressMode = true;
        // Resets the fill so the bar tracks only this import, since OnImportProgress only ever
        // moves the fill forward.
        fillPercent = 0f;
        // Restore the phase-1 heading (this dialog is reused for BeginColliderPhase on a later
        // run - without this, the dialog would keep whatever heading the last run ended on).
        if (titleLabel != null) titleLabel.text = "Loading Model...";
        if (messageLabel != null)
            messageLabel.text = "Reading and importing the model file. Larger models take longer to load - please wait.";
        if (progressLabel != null) progressLabel.text = "Starting import...";
        if (progressFill != null)
            progressFill.style.width = Length.Percent(0f);
    }

    /// <summary>
    /// Drives the phase-1 fill from import progress (0..1 scaled by importFillCap).
    /// </summary>
    public void OnImportProgress(float p)
    {
        if (!honestProgressMode) return;
        // Progress outside 0..1 is clamped; with the default cap of 60, p = 0.5 gives a target of
        // 30 percent of the bar.
        float cappedP = Mathf.Clamp01(p);
        float target = cappedP * importFillCap;
        // The fill never moves backward, so a late or lower progress report leaves the bar where
        // it is.
        if (target > fillPercent) fillPercent = target;

        if (progressFill != null)
            progressFill.style.width = Length.Percent(fillPercent);
        if (progressLabel != null)
            progressLabel.text = "Reading model file... " + Mathf.RoundToInt(cappedP * 100f) + "%";
    }

    /// <summary>
    /// Switches from phase 1 (file import progress) to phase 2 (the smooth ease) without hiding
    /// the dialog. Swaps the copy and raises the fill ceiling to at least 75%.
    /// </summary>
    public void BeginColliderPhase()
    {
        honestProgressMode = false;
        // Taking the max keeps the ease from targeting below the current fill; since the ease only
        // runs while fill is under the ceiling, the bar continues from where import left off.
        workingFillPercent = Mathf.Max(fillPercent, 75f);
        if (titleLabel != null) titleLabel.text = "Generation Optimizations...";
        if (messageLabel != null)
            messageLabel.text = "Caching the model's vertex data for painting. This usually takes only a moment - feel free to look around while it finishes.";
    }

    /// <summary>
    /// Builds the progress body INTO the dialog box: a heading, an explanation, and a progress bar with
    /// a live status label. The bar is NOT a Unity <c>ProgressBar</c> - its fill is a width-animated element.
    /// </summary>
    void BuildProgressView()
    {
        box.Clear();
        titleLabel = new Label("Generation Optimizations...");
        titleLabel.AddToClassList("modal-title");
        box.Add(titleLabel);

        messageLabel = new Label("Caching the model's vertex data for painting. This usually takes only a moment - feel free to look around while it finishes.");
        messageLabel.AddToClassList("modal-message");
        box.Add(messageLabel);

        // Progress bar: fixed inner track with a width-animated fill.
        var barBg = new VisualElement();
        barBg.style.height = 12;
        barBg.style.marginTop = 6;
        barBg.style.marginBottom = 8;
        barBg.style.overflow = Overflow.Hidden;
        barBg.style.borderTopLeftRadius = 6;
        barBg.style.borderTopRightRadius = 6;
        barBg.style.borderBottomLeftRadius = 6;
        barBg.style.borderBottomRightRadius = 6;
        barBg.style.backgroundColor = new Color(0f, 0f, 0f, 0.35f);
        box.Add(barBg);

        Color accent = theme != null ? theme.GetAccent() : new Color(0.45f, 0.85f, 0.95f); // fallback
        // The fill starts from zero for every fresh view, matching the zero width set on the
        // element below.
        fillPercent = 0;

        progressFill = new VisualElement();
        progressFill.style.height = 12;
        progressFill.style.width = Length.Percent(0f);
        progressFill.style.borderTopLeftRadius = 6;
        progressFill.style.borderBottomLeftRadius = 6;
        progressFill.style.backgroundColor = accent;
        barBg.Add(progressFill);

        // Sliding highlight (~28% wide) clipped to the bar track, overlays the fill. Animated
        // by shifting its left inset.
        shimmer = new VisualElement();
        shimmer.style.position = Position.Absolute;
        shimmer.style.top = 0; shimmer.style.height = 12; shimmer.style.width = Length.Percent(28);
        // Left at -28% puts the 28%-wide highlight just outside the track, where the track's
        // hidden overflow clips it.
        shimmer.style.left = Length.Percent(-28);          // start off-screen left
        shimmer.style.backgroundColor = new Color(accent.r, accent.g, accent.b, 0.45f);
        barBg.Add(shimmer);

        progressLabel = new Label("Working...");
        progressLabel.AddToClassList("modal-message");
        box.Add(progressLabel);
    }

    void AnimateShimmer()
    {
        if (!running) return;

        // Ease toward the working percentage unless import progress is driving the fill.
        if (!honestProgressMode && progressFill != null && fillPercent < workingFillPercent)
        {
            // Each tick covers 8% of the remaining gap, so from 0 toward 50 the first step is 4
            // and later steps shrink.
            fillPercent += (workingFillPercent - fillPercent) * 0.08f;
            // Snaps onto the ceiling once within 0.3, since the shrinking steps would otherwise
            // never reach it exactly.
            if (workingFillPercent - fillPercent < 0.3f) fillPercent = workingFillPercent;
            progressFill.style.width = Length.Percent(fillPercent);
        }

        if (shimmer == null) return;

        // At 0.018 per 16 ms tick, one sweep takes about 56 ticks, just under a second.
        shimmerPhase += 0.018f;
        if (shimmerPhase > 1f) shimmerPhase -= 1f;
        // Maps phase 0..1 to left -28..100, so the highlight enters fully hidden and leaves past
        // the right edge.
        float left = -28f + shimmerPhase * (100f + 28f);
        shimmer.style.left = Length.Percent(left);
    }
    float shimmerPhase;

    /// <summary>Legacy hook; does nothing.</summary>
    public void OnProgress(float p) { }

    /// <summary>Updates the status line under the bar.</summary>
    public void SetStep(string text)
    {
        if (progressLabel != null) progressLabel.text = text;
    }

    /// <summary>Sets the phase message and raises the fill ceiling to at least 80%.</summary>
    public void SetPhase(string message)
    {
        if (messageLabel != null) messageLabel.text = message;
        // Only raises the ceiling; a ceiling already above 80 is kept.
        workingFillPercent = Mathf.Max(workingFillPercent, 80f);
    }

    public void OnDone(bool success)
    {
        // Clearing running stops the ease and shimmer on the next tick, so they cannot overwrite
        // the full bar during the delay before Hide.
        running = false;
        if (shimmer != null) shimmer.style.display = DisplayStyle.None; // bar is complete
        fillPercent = 100;
        if (progressFill != null) progressFill.style.width = Length.Percent(100f);
        if (progressLabel != null) progressLabel.text = success ? "Done" : "Done (with warnings)";

        if (statusBar != null) statusBar.SetStatus("Model ready to paint.");

        // Brief beat then remove the modal to reveal the scene.
        if (box != null)
            box.schedule.Execute(Hide).ExecuteLater(450);
        else
            Hide();
    }
}
