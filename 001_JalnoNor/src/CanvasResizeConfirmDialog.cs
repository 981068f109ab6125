using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Asks the user before a canvas size change, because a resize can throw detail away
/// and clears the undo history.
///
/// Confirmation goes through DestructiveConfirmDialog.Show. When there is nothing to
/// ask - the target equals the current size, or a resize cannot run at all - this
/// shows its own single-button notice using the same .modal-overlay/.modal-box/
/// .modal-title/.modal-message markup.
/// </summary>
public class CanvasResizeConfirmDialog : MonoBehaviour
{
    public CanvasResizer resizer;

    VisualElement appRoot;
    VisualElement overlay;

    // The question line of the most recently shown confirmation.
    public string lastQuestion = "";
    /// <summary>
    /// Recorded before any early return, so it holds the last requested size even when only a
    /// notice was shown.
    /// </summary>
    public int lastTargetLongEdge;

    public void Initialize(UIDocument doc)
    {
        if (doc == null || doc.rootVisualElement == null) return;
        VisualElement root = doc.rootVisualElement;
        appRoot = root.Q(null, "app") ?? root;
    }

    public void AskThenResize(int targetLongEdge)
    {
        if (resizer == null)
        {
            Debug.LogWarning("[CanvasResizeConfirmDialog] No CanvasResizer wired - nothing to ask about.");
            return;
        }

        lastTargetLongEdge = targetLongEdge;

        // A non-null refusal means no resize can run now; null means it may proceed.
        string refusal = resizer.RefusalReason();
        if (refusal != null)
        {
            ShowNotice("Cannot resize\nright now.", refusal);
            return;
        }

        // Checked after refusal so an unavailable resizer reports why rather than claiming the
        // size already matches.
        if (resizer.WouldChangeNothing(targetLongEdge))
        {
            ShowNotice("Already at\nthat size.",
                "Every part of this model is already " + SizeLabel(targetLongEdge)
                + ". Resizing would rebuild the canvas, clear your undo history, and give you back"
                + " the pixels you already have, so JalnoNor has left it alone.");
            return;
        }

        bool downsizing = resizer.WouldLoseDetail(targetLongEdge);
        int current = resizer.GetCurrentLongEdge();

        string question = downsizing
            ? "Resize down and\nlose detail?"
            : "Resize the\npaint canvas?";
        string description = downsizing
            ? DownMessage(current, targetLongEdge)
            : UpMessage(current, targetLongEdge);
        string confirmText = (downsizing ? "Resize Down To " : "Resize To ")
            + SizeLabel(targetLongEdge);

        // Only set for real confirmations; notices leave the previous question in place.
        lastQuestion = question;

        // Any notice or confirmation already up is removed first, so at most one overlay tracked
        // here is on screen.
        Hide();
        overlay = DestructiveConfirmDialog.Show(appRoot, question, description, confirmText,
            () =>
            {
                // Re-checks resizer because it can be cleared between showing the dialog and the
                // click.
                if (resizer != null) resizer.BeginResize(targetLongEdge);
            }, null);
    }

    // A downsizing resize discards fine detail, and after undo history is cleared there
    // is no in-app way to bring it back.
    string DownMessage(int current, int target)
    {
        return "Every layer will be resampled from " + SizeLabel(current) + " down to "
            + SizeLabel(target) + ". Detail finer than the smaller canvas is thrown away"
            + " permanently, and no undo brings it back - the only copy is a project file"
            + " you saved before now. Your layers, their names, opacity, blend modes, PBR"
            + " channels, masking tape and painted transparency all carry across. Undo"
            + " history is cleared either way.";
    }

    string UpMessage(int current, int target)
    {
        return "Every layer will be resampled from " + SizeLabel(current) + " up to "
            + SizeLabel(target) + ", giving you room to paint finer detail from here on."
            + " It does not sharpen what you have already painted - those strokes are simply"
            + " carried across at the larger size, along with your layer settings, PBR"
            + " channels, masking tape and painted transparency. Nothing you have made is"
            + " lost, but the undo history is cleared, and a bigger canvas uses more memory.";
    }

    // A one-button notice in the same overlay/box language as DestructiveConfirmDialog,
    // used only when there is nothing to confirm.
    void ShowNotice(string title, string message)
    {
        Hide();
        // Without a host element nothing is shown; overlay stays null after Hide.
        if (appRoot == null) return;

        overlay = new VisualElement();
        overlay.AddToClassList("modal-overlay");
        // Focusable so the overlay can receive the key events handled below.
        overlay.focusable = true;
        overlay.RegisterCallback<KeyDownEvent>(evt =>
        {
            // Esc, Enter, keypad Enter, and Ctrl or Cmd with Delete all dismiss, matching the
            // single OK action.
            if (evt.keyCode == KeyCode.Escape || evt.keyCode == KeyCode.Return
                || evt.keyCode == KeyCode.KeypadEnter
                || (evt.keyCode == KeyCode.Delete && (evt.commandKey || evt.ctrlKey)))
            {
                Hide();
                evt.StopPropagation();
            }
        });

        var box = new VisualElement();
        box.AddToClassList("modal-box");
        overlay.Add(box);

        var titleLabel = new Label(title);
        titleLabel.AddToClassList("modal-title");
        box.Add(titleLabel);

        var messageLabel = new Label(message);
        messageLabel.AddToClassList("modal-message");
        box.Add(messageLabel);

        var buttons = new VisualElement();
        buttons.AddToClassList("modal-buttons");
        box.Add(buttons);

        var okBtn = new Button { text = "OK" };
        okBtn.AddToClassList("modal-btn");
        okBtn.AddToClassList("modal-btn-default");
        okBtn.clicked += Hide;
        buttons.Add(okBtn);

        appRoot.Add(overlay);
        // Focus goes to OK after the overlay is in the hierarchy, since an unattached element
        // cannot take focus.
        okBtn.Focus();
    }

    public void Hide()
    {
        if (overlay != null)
        {
            overlay.RemoveFromHierarchy();
            overlay = null;
        }
    }

    /// <summary>
    /// Thresholds sit halfway between presets: 3072 is between 2K and 4K, 1536 between 1K and 2K.
    /// So 3000 reads "2K" and 3100 reads "4K"; below 384 the raw size is printed, as in "300px".
    /// </summary>
    public static string SizeLabel(int px)
    {
        // Rounds a long edge to the nearest preset label.
        if (px >= 3072) return "4K";
        if (px >= 1536) return "2K";
        if (px >= 768) return "1K";
        if (px >= 384) return "512";
        return px + "px";
    }
}
