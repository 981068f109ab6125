/*
 * Shows a modal progress dialog with a Cancel button and lets the caller push progress into it. It
 * is built in code on UI Toolkit, and `Initialize` must run first to find the parent element.
 * `Show` creates the overlay and keeps references to the bar, labels and button. `SetProgress`
 * updates those references. `Hide` removes the overlay and nulls every reference, so later
 * `SetProgress` or `RequestCancel` calls hit the null checks and do nothing. The caller's cancel
 * callback is stored per `Show` and is invoked at most once.
 */
using System;
using UnityEngine;
using UnityEngine.UIElements;

public class BakeProgressDialogController : MonoBehaviour
{
    public UIThemeController theme;

    private UIDocument uiDocument;
    private VisualElement appRoot;

    private VisualElement overlay;
    private VisualElement box;
    private VisualElement progressFill;
    private Label progressLabel;
    private Label detailLabel;
    private Button cancelBtn;

    private Action onCancelRequested;
    private bool running;

    public void Initialize(UIDocument doc)
    {
        uiDocument = doc;
        // When the document or its root is missing, `appRoot` stays null, and `Show` then only
        // logs a warning.
        if (uiDocument == null || uiDocument.rootVisualElement == null) return;

        var root = uiDocument.rootVisualElement;
        // An element named "app" is used as the parent when present; otherwise the overlay goes
        // straight onto the document root.
        appRoot = root.Q("app") ?? root;

        if (theme == null)
            theme = FindObjectOfType<UIThemeController>(true);
    }

    /// <summary>
    /// Open means an overlay exists; `Hide` is the only place that clears it.
    /// </summary>
    public bool IsOpen => overlay != null;

    public void Show(string title, string message, Action onCancel)
    {
        if (appRoot == null)
        {
            Debug.LogWarning("[BakeProgressDialog] Not initialized.");
            return;
        }

        // This replaces any dialog already open rather than stacking a second overlay. It also
        // drops the previous cancel callback, so the earlier caller is never notified.
        Hide();

        running = true;
        onCancelRequested = onCancel;

        overlay = new VisualElement();
        overlay.AddToClassList("modal-overlay");

        // Keyboard: Esc cancels.
        overlay.RegisterCallback<KeyDownEvent>(evt =>
        {
            // Key events reach the overlay only while focus is inside it, which the
            // `cancelBtn.Focus()` at the end of `Show` provides. Stopping propagation keeps Escape
            // from reaching handlers further up.
            if (evt.keyCode == KeyCode.Escape)
            {
                RequestCancel();
                evt.StopPropagation();
            }
        }, TrickleDown.NoTrickleDown);

        box = new VisualElement();
        box.AddToClassList("modal-box");
        overlay.Add(box);

        var titleLbl = new Label(title) { };
        titleLbl.AddToClassList("modal-title");
        box.Add(titleLbl);

        var messageLbl = new Label(message) { };
        messageLbl.AddToClassList("modal-message");
        box.Add(messageLbl);

        // Progress bar
        var barBg = new VisualElement();
        barBg.style.height = 12;
        barBg.style.marginTop = 6;
        barBg.style.marginBottom = 8;
        barBg.style.borderTopLeftRadius = 6;
        barBg.style.borderTopRightRadius = 6;
        barBg.style.borderBottomLeftRadius = 6;
        barBg.style.borderBottomRightRadius = 6;
        barBg.style.backgroundColor = new Color(0f, 0f, 0f, 0.35f);
        box.Add(barBg);

        // The fill is a child of the track, so its percent width is relative to the bar. Only its
        // left corners are rounded, so a partial fill ends in a square edge.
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

        detailLabel = new Label("Preparing...");
        detailLabel.AddToClassList("modal-message");
        detailLabel.style.opacity = 0.8f;
        box.Add(detailLabel);

        var btns = new VisualElement();
        btns.AddToClassList("modal-buttons");
        box.Add(btns);

        cancelBtn = new Button(RequestCancel) { text = "Cancel" };
        cancelBtn.AddToClassList("modal-btn");
        btns.Add(cancelBtn);

        appRoot.Add(overlay);
        // Focus is set after the overlay joins the hierarchy, so Escape works without a click
        // first.
        cancelBtn.Focus();
    }

    public void SetProgress(float progress, string detail)
    {
        // For example, 0.456 gives a width of 45.6% and the label "46%" (`RoundToInt`). An input
        // of 1.3 clamps to 1 and shows "100%".
        float p = Mathf.Clamp01(progress);

        if (progressFill != null)
            progressFill.style.width = Length.Percent(p * 100f);

        if (progressLabel != null)
            progressLabel.text = Mathf.RoundToInt(p * 100f).ToString() + "%";

        // A null or empty detail keeps the previous detail text.
        if (detailLabel != null && !string.IsNullOrEmpty(detail))
            detailLabel.text = detail;
    }

    public void Finish(bool success, string message)
    {
        Hide();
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
        detailLabel = null;
        cancelBtn = null;

        onCancelRequested = null;
        running = false;
    }

    public void RequestCancel()
    {
        // After `Hide`, `running` is false, so stray Escape presses or clicks are ignored.
        if (!running) return;

        if (cancelBtn != null)
        {
            cancelBtn.text = "Cancelling...";
            cancelBtn.SetEnabled(false);
        }

        if (detailLabel != null)
            detailLabel.text = "Stopping at the next safe point...";

        // Fire cancel once.
        var cb = onCancelRequested;
        // The field is cleared before invoking, so a second Escape, or a re-entrant call from
        // inside the callback, finds null and fires nothing.
        onCancelRequested = null;
        cb?.Invoke();
    }
}
