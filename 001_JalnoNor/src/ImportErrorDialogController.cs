/*
 * Shows a modal error or message box, built in code inside the app's UI Toolkit tree. Initialize
 * must run first: it finds the host container, builds a hidden full-screen scrim that holds the
 * window, and hooks Escape on that host. ShowFileError and ShowMessage fill the labels, record the
 * path and reason, and then call SetOpen to show the scrim. The close box, OK, a press outside the
 * window and Escape all route back through SetOpen(false). CopyDetails puts the full path and the
 * untruncated reason on the system clipboard.
 */
using System.IO;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// A themed, in-app error modal shown when import fails instead of an OS
/// popup. Backdrop-dismissing; "Copy details" uses
/// GUIUtility.systemCopyBuffer.
/// </summary>
public class ImportErrorDialogController : MonoBehaviour
{
    /// <summary>
    /// Limits how many characters the reason label shows. Trim cuts longer text, but CopyDetails
    /// still copies the whole reason.
    /// </summary>
    public int maxReasonChars = 600;

    private VisualElement appRoot;
    private VisualElement scrim;
    private VisualElement window;
    private Label titleLabel;
    private Label fileLabel;
    private Label reasonLabel;
    private Button okBtn;
    private Button copyBtn;
    private Button closeBox;
    /// <summary>
    /// Tracks visibility apart from the scrim style, so IsOpen and the dismiss handlers can check
    /// it. It is set even when the scrim was never built.
    /// </summary>
    private bool open;
    /// <summary>
    /// Full path and untruncated reason of the last dialog, kept so CopyDetails can report them.
    /// ShowMessage clears the path.
    /// </summary>
    private string lastFilePath = "";
    private string lastReason = "";

    public void Initialize(UIDocument doc)
    {
        if (doc == null) return;
        VisualElement rootDoc = doc.rootVisualElement;
        // Uses the first descendant with class "app" as the host and falls back to the document
        // root, so the overlay is sized against that container.
        appRoot = rootDoc.Q(className: "app") ?? rootDoc;
        Build();
        // Registered in the trickle-down phase, so the host sees Escape before any focused child
        // and can close the dialog and stop the event.
        if (appRoot != null)
            appRoot.RegisterCallback<KeyDownEvent>(OnRootKeyDown, TrickleDown.TrickleDown);
    }

    public void ShowImportError(string filePath, string reason)
    {
        ShowFileError("Could not open this model", filePath, reason);
    }

    /// <summary>
    /// The shared error presenter: errors are rendered as the same themed
    /// modal rather than a native OS dialog. <paramref name="filePath"/>
    /// may be empty/null (shows "(no file path)").
    /// </summary>
    public void ShowFileError(string title, string filePath, string reason)
    {
        lastFilePath = string.IsNullOrEmpty(filePath) ? "" : filePath;
        // A null or empty reason becomes a fixed placeholder, so both the label and the copied
        // text always have a reason line.
        lastReason = string.IsNullOrEmpty(reason) ? "No reason reported." : reason;
        // An empty or null title falls back to "JalnoNor".
        if (titleLabel != null) titleLabel.text = string.IsNullOrEmpty(title) ? "JalnoNor" : title;
        // ShowMessage hides the file label and the copy button, so each error call has to show
        // them again.
        if (fileLabel != null) fileLabel.style.display = DisplayStyle.Flex;
        if (copyBtn != null) copyBtn.style.display = DisplayStyle.Flex;
        if (fileLabel != null)
        {
            // Shows only the file name, so "C:\models\car.fbx" becomes "car.fbx"; the full path
            // stays available in the tooltip.
            fileLabel.text = string.IsNullOrEmpty(lastFilePath) ? "(no file path)" : Path.GetFileName(lastFilePath);
            fileLabel.tooltip = lastFilePath;
        }
        if (reasonLabel != null) reasonLabel.text = Trim(lastReason);
        // If Initialize has not built the UI, the labels are null and only the recorded state and
        // the open flag change.
        SetOpen(true);
    }

    public void ShowMessage(string title, string message)
    {
        // Clearing the path keeps a later CopyDetails from reporting an older file.
        lastFilePath = "";
        lastReason = string.IsNullOrEmpty(message) ? "" : message;
        if (titleLabel != null) titleLabel.text = string.IsNullOrEmpty(title) ? "JalnoNor" : title;
        if (fileLabel != null) fileLabel.style.display = DisplayStyle.None;
        if (copyBtn != null) copyBtn.style.display = DisplayStyle.None;
        if (reasonLabel != null) reasonLabel.text = Trim(lastReason);
        SetOpen(true);
    }

    public void Close() => SetOpen(false);

    public bool IsOpen() => open;

    private void Build()
    {
        // Returns early without a host or when already built, so repeated calls do not add a
        // second scrim.
        if (appRoot == null || window != null) return;

        scrim = new VisualElement();
        scrim.name = "import-error-scrim";
        scrim.style.position = Position.Absolute;
        // Pinning all four edges at 0 stretches the absolutely positioned scrim over the whole
        // host, so it both dims the app and catches presses outside the window.
        scrim.style.left = 0; scrim.style.top = 0; scrim.style.right = 0; scrim.style.bottom = 0;
        scrim.style.backgroundColor = new Color(0f, 0f, 0f, 0.45f);
        scrim.style.alignItems = Align.Center;
        scrim.style.justifyContent = Justify.Center;
        // Starts hidden; SetOpen switches it to Flex.
        scrim.style.display = DisplayStyle.None;
        // Without trickle-down, the scrim also receives presses that bubble up from inside the
        // window; OnScrimDown filters those out.
        scrim.RegisterCallback<PointerDownEvent>(OnScrimDown, TrickleDown.NoTrickleDown);

        window = new VisualElement();
        window.name = "import-error-window";
        window.style.width = 460;
        window.style.backgroundColor = new Color(0.059f, 0.071f, 0.09f);
        window.style.borderTopWidth = 1; window.style.borderRightWidth = 1; window.style.borderBottomWidth = 1; window.style.borderLeftWidth = 1;
        SetBorderColor(window, new Color(0.149f, 0.169f, 0.204f));
        window.style.borderTopLeftRadius = 8; window.style.borderTopRightRadius = 8; window.style.borderBottomLeftRadius = 8; window.style.borderBottomRightRadius = 8;
        window.style.paddingTop = 0; window.style.paddingBottom = 14; window.style.paddingLeft = 0; window.style.paddingRight = 0;

        // Title bar with the red close box.
        var titleRow = new VisualElement();
        titleRow.style.flexDirection = FlexDirection.Row;
        titleRow.style.alignItems = Align.Center;
        titleRow.style.paddingTop = 8; titleRow.style.paddingBottom = 8; titleRow.style.paddingLeft = 10; titleRow.style.paddingRight = 10;
        titleRow.style.borderBottomWidth = 1; titleRow.style.borderBottomColor = new Color(0.11f, 0.125f, 0.153f);

        closeBox = new Button(() => SetOpen(false));
        closeBox.name = "import-error-close-box";
        closeBox.text = "";
        closeBox.style.width = 13; closeBox.style.height = 13;
        closeBox.style.marginLeft = 0; closeBox.style.marginRight = 8; closeBox.style.marginTop = 0; closeBox.style.marginBottom = 0;
        closeBox.style.paddingTop = 0; closeBox.style.paddingBottom = 0; closeBox.style.paddingLeft = 0; closeBox.style.paddingRight = 0;
        closeBox.style.backgroundColor = new Color(1f, 0.42f, 0.47f);
        closeBox.style.borderTopLeftRadius = 3; closeBox.style.borderTopRightRadius = 3; closeBox.style.borderBottomLeftRadius = 3; closeBox.style.borderBottomRightRadius = 3;
        closeBox.style.borderTopWidth = 0; closeBox.style.borderRightWidth = 0; closeBox.style.borderBottomWidth = 0; closeBox.style.borderLeftWidth = 0;
        titleRow.Add(closeBox);

        titleLabel = new Label("Could not open this model");
        titleLabel.style.color = new Color(0.902f, 0.914f, 0.937f);
        titleLabel.style.fontSize = 13;
        titleLabel.style.unityFontStyleAndWeight = FontStyle.Bold;
        // Ignoring picking lets presses on the title text fall through to the row beneath it.
        titleLabel.pickingMode = PickingMode.Ignore;
        titleRow.Add(titleLabel);
        window.Add(titleRow);

        var body = new VisualElement();
        body.style.paddingTop = 12; body.style.paddingBottom = 4; body.style.paddingLeft = 14; body.style.paddingRight = 14;

        fileLabel = new Label("");
        fileLabel.style.color = new Color(0.760f, 0.780f, 0.816f);
        fileLabel.style.fontSize = 12;
        fileLabel.style.marginBottom = 8;
        // Normal white space wraps long names and reasons inside the 460-wide window instead of
        // letting them overflow.
        fileLabel.style.whiteSpace = WhiteSpace.Normal;
        body.Add(fileLabel);

        reasonLabel = new Label("");
        reasonLabel.style.color = new Color(0.541f, 0.569f, 0.627f);
        reasonLabel.style.fontSize = 12;
        reasonLabel.style.whiteSpace = WhiteSpace.Normal;
        reasonLabel.style.marginBottom = 14;
        body.Add(reasonLabel);

        var buttons = new VisualElement();
        buttons.style.flexDirection = FlexDirection.Row;
        buttons.style.justifyContent = Justify.FlexEnd;
        copyBtn = new Button(CopyDetails);
        copyBtn.text = "Copy details";
        StyleButton(copyBtn);
        // Only the copy button gets a right margin, which separates it from OK at the row's right
        // end.
        copyBtn.style.marginRight = 8;
        buttons.Add(copyBtn);
        okBtn = new Button(() => SetOpen(false));
        okBtn.text = "OK";
        StyleButton(okBtn);
        buttons.Add(okBtn);
        body.Add(buttons);

        window.Add(body);
        scrim.Add(window);
        appRoot.Add(scrim);
    }

    private void StyleButton(Button b)
    {
        b.style.height = 26;
        b.style.paddingLeft = 14; b.style.paddingRight = 14;
        // The right margin is left unset so callers can add their own, as the copy button does.
        b.style.marginTop = 0; b.style.marginBottom = 0; b.style.marginLeft = 0;
        b.style.fontSize = 12;
        b.style.color = new Color(0.760f, 0.780f, 0.816f);
        b.style.backgroundColor = new Color(0.082f, 0.094f, 0.118f);
        b.style.borderTopWidth = 1; b.style.borderRightWidth = 1; b.style.borderBottomWidth = 1; b.style.borderLeftWidth = 1;
        SetBorderColor(b, new Color(0.149f, 0.169f, 0.204f));
        b.style.borderTopLeftRadius = 5; b.style.borderTopRightRadius = 5; b.style.borderBottomLeftRadius = 5; b.style.borderBottomRightRadius = 5;
    }

    private static void SetBorderColor(VisualElement e, Color c)
    {
        e.style.borderTopColor = c; e.style.borderRightColor = c; e.style.borderBottomColor = c; e.style.borderLeftColor = c;
    }

    private void SetOpen(bool value)
    {
        open = value;
        // If Build never ran, only the flag changes.
        if (scrim == null) return;
        scrim.style.display = open ? DisplayStyle.Flex : DisplayStyle.None;
        // BringToFront moves the scrim to the end of its siblings, so it draws over anything added
        // to the host after Build.
        if (open) scrim.BringToFront();
    }

    private void CopyDetails()
    {
        // Writes one field per line: the full path (or "(none)" if empty), the untruncated reason
        // and Application.version.
        GUIUtility.systemCopyBuffer = "JalnoNor import failure\nFile: " + (string.IsNullOrEmpty(lastFilePath) ? "(none)" : lastFilePath)
            + "\nReason: " + lastReason + "\nApp version: " + Application.version;
    }

    private string Trim(string s)
    {
        if (string.IsNullOrEmpty(s)) return "";
        // With the default 600, a 1000-character reason shows its first 600 characters plus the
        // hint, while a 600-character reason is shown whole.
        if (s.Length <= maxReasonChars) return s;
        return s.Substring(0, maxReasonChars) + "... (use Copy details for the full text)";
    }

    private void OnScrimDown(PointerDownEvent evt)
    {
        if (!open) return;
        // Walks up from the pressed element through its parents. Reaching the window means the
        // press landed inside the dialog, so the dialog stays open.
        for (var n = evt.target as VisualElement; n != null; n = n.parent)
        {
            if (n == window) return;
        }
        SetOpen(false);
        // Keeps a press that closed the dialog from reaching handlers further up the tree.
        evt.StopPropagation();
    }

    private void OnRootKeyDown(KeyDownEvent evt)
    {
        if (open && evt.keyCode == KeyCode.Escape)
        {
            SetOpen(false);
            evt.StopPropagation();
        }
    }
}
