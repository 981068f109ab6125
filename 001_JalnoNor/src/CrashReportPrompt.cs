/*
 * Shows a consent modal before a crash report is uploaded. Initialize must run first: it finds the
 * root the modal attaches to. Offer returns silently when there is no scan or no configured
 * uploader. If the stored "always send" preference is set, it uploads at once; otherwise it builds
 * the overlay and keeps the scan in pending. Accept and Decline both clear pending and remove the
 * overlay, but only Accept saves the preference and sends.
 */
using UnityEngine;
using UnityEngine.UIElements;

// Asks before sending a crash report. The "always send" toggle is opt-in and
// OFF by default. Shown as a UI Toolkit modal over the app root.
public class CrashReportPrompt : MonoBehaviour
{
    public UIThemeController theme;
    public CrashReportUploader uploader;

    private UIDocument uiDocument;
    private VisualElement appRoot;
    private VisualElement overlay;
    private VisualElement box;
    private Toggle alwaysToggle;
    private PlayerLogScanResult pending;

    public void Initialize(UIDocument doc)
    {
        uiDocument = doc;
        if (uiDocument != null)
        {
            var root = uiDocument.rootVisualElement;
            // Uses the first descendant with the "app" class, or the document root if there is
            // none.
            appRoot = root.Q(null, "app") ?? root;
        }
        if (theme == null)
        {
            // Passing true lets the search also find an inactive controller.
            theme = FindObjectOfType<UIThemeController>(true);
        }
    }

    // scan is null after a clean exit - then there is nothing to offer.
    public void Offer(PlayerLogScanResult scan)
    {
        if (scan == null)
        {
            return;
        }

        // This runs before the preference check, so a silent send can never go to an unconfigured
        // uploader.
        if (uploader == null || !uploader.IsConfigured())
        {
            return;
        }

        if (UserPreferences.GetAlwaysSendCrashReports())
        {
            uploader.Send(scan, "");   // silent: the user opted into exactly this
            return;
        }

        if (appRoot == null)
        {
            Debug.LogWarning("[CrashReportPrompt] Not initialized; no report sent.");
            return;
        }

        // Removes any modal still open, so a second Offer replaces the first one rather than
        // stacking another overlay on top.
        Hide();
        pending = scan;

        // A click outside the box declines.
        overlay = new VisualElement();
        overlay.AddToClassList("modal-overlay");
        overlay.RegisterCallback<PointerDownEvent>(evt =>
        {
            // A press on the box or its children has a different target, so only a press on the
            // bare backdrop declines.
            if (evt.target == overlay) Decline();
        });
        // Escape declines.
        overlay.RegisterCallback<KeyDownEvent>(evt =>
        {
            if (evt.keyCode != KeyCode.Escape) return;
            Decline();
            // Stops the Escape press from travelling any further through the element tree once it
            // has declined.
            evt.StopPropagation();
        });

        box = new VisualElement();
        box.AddToClassList("modal-box");
        overlay.Add(box);

        BuildView();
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
        alwaysToggle = null;
    }

    void BuildView()
    {
        box.Clear();

        var title = new Label("Last Session Ended With an Error");
        title.AddToClassList("modal-title");
        box.Add(title);

        var message = new Label(BuildMessage());
        message.AddToClassList("modal-message");
        box.Add(message);

        alwaysToggle = new Toggle("Always send reports like this");
        alwaysToggle.value = false;
        box.Add(alwaysToggle);

        var row = new VisualElement();
        row.AddToClassList("modal-buttons");
        box.Add(row);

        var skipBtn = new Button();
        skipBtn.text = "No thanks";
        skipBtn.AddToClassList("modal-btn");
        skipBtn.clicked += Decline;
        row.Add(skipBtn);

        var sendBtn = new Button();
        sendBtn.text = "Send report";
        sendBtn.AddToClassList("modal-btn");
        sendBtn.AddToClassList("save-opt-confirm");
        sendBtn.clicked += Accept;
        row.Add(sendBtn);

        // The focus call is deferred because the overlay is only attached to appRoot after
        // BuildView returns.
        skipBtn.schedule.Execute(() => skipBtn.Focus());
    }

    public string BuildMessage()
    {
        // With no pending scan, the lead falls back to the "ran into an error" wording.
        string lead = pending != null && pending.endedAbruptly
            ? "JalnoNor closed unexpectedly during your last session."
            : "JalnoNor ran into an error during your last session.";

        return lead
             + "\n\nMay I tell JalnoNor HQ what went wrong? It helps us find and fix the cause, and it is the only way we hear about problems that only happen on your machine."
             + "\n\nWHAT IS SENT: the error messages themselves, and JalnoNor's own log of what it was doing - with your Windows user name and every folder path removed."
             + "\n\nWHAT IS NOT SENT: no project files, no images, no models, no folder names, and nothing else on your computer.";
    }

    void Accept()
    {
        // The toggle must be read here, because Hide sets alwaysToggle to null.
        bool always = alwaysToggle != null && alwaysToggle.value;
        // The scan is copied to a local first, so it survives pending being cleared before the
        // upload.
        var scan = pending;
        pending = null;
        Hide();

        if (always)
        {
            UserPreferences.SetAlwaysSendCrashReports(true);
        }

        if (uploader != null && scan != null)
        {
            uploader.Send(scan, "");   // consented above - nothing more to ask
        }
    }

    void Decline()
    {
        // Declining leaves the stored preference unchanged, so the prompt appears again after the
        // next failed session.
        pending = null;
        Hide();
    }

}
