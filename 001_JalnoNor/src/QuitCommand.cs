using System;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Asks before JalnoNor closes, but only when the app really has work that could be lost.
/// Closing the app raises Application.wantsToQuit; QuitHandler owns that hook and routes here.
/// </summary>
public class QuitCommand : MonoBehaviour
{
    /// <summary>
    /// Delegating to this button keeps the close prompt and the Save control from disagreeing;
    /// without it nothing ever counts as unsaved.
    /// </summary>
    [Tooltip("The same SAVE control the project menu and the IDE use. Its CanSave answer is the single " +
             "truth for 'the project has unsaved work', so closing can not disagree with Save enabling.")]
    public ProjectSaveButton saveButton;

    [Tooltip("True from the moment a close was held back for confirmation until the user has answered. " +
             "QuitHandler reads it to put the app back in a state where the native close button works again, " +
             "because every later close is held by design.")]
    public bool lastQuitWasGuarded;

    public string lastQuitReason = "";

    [Tooltip("Owns Application.wantsToQuit; told when the quit is decided, so it lets that quit through.")]
    public QuitHandler quitHandler;

    VisualElement appRoot;

    /// <summary>
    /// Finds the app root and remembers it, because the confirmation dialog has to be parented to it.
    /// </summary>
    public void Initialize(UIDocument doc)
    {
        if (doc == null)
            return;
        VisualElement root = doc.rootVisualElement;
        // Falls back to the document root when no element has the "app" class, so a dialog can
        // still be parented somewhere.
        appRoot = root.Q(null, "app") ?? root;
    }

    /// <summary>
    /// The whole definition of "unsaved work" lives in ProjectSaveButton.CanSave. Delegate rather than
    /// re-test the conditions, so the menu item and this confirmation can't drift apart.
    /// </summary>
    public bool HasUnsavedWork()
    {
        // A missing save button counts as "nothing unsaved", so the app closes without asking.
        return saveButton != null && saveButton.CanSave();
    }

    public void Quit()
    {
        if (!HasUnsavedWork())
        {
            // Cleared here so QuitHandler sees this close as unguarded and lets it through.
            lastQuitWasGuarded = false;
            lastQuitReason = "nothing unsaved";
            QuitNow();
            return;
        }

        lastQuitWasGuarded = true;
        // The reason is recorded before the dialog so the refusal warning below can name it.
        lastQuitReason = saveButton != null ? saveButton.dirtyReason : "unsaved work";

        if (appRoot == null)
        {
            // No dialog can be parented. Refuse loudly instead of quitting silently, because
            // failing to ask and still quitting would defeat the entire purpose of this guard.
            Debug.LogWarning("[QuitCommand] Unsaved work and no app root to ask with. Refusing to quit. " +
                             "Reason: " + lastQuitReason);
            return;
        }

        // Cancel has no callback: declining leaves the app running with lastQuitWasGuarded still
        // true.
        DestructiveConfirmDialog.Show(
            appRoot,
            "Quit JalnoNor?",
            "There are unsaved changes in this project. Quitting now will lose them.\n\n" +
            "Cancel and press Save first if you want to keep this work.",
            "Quit Without Saving",
            QuitNow,
            null);
    }

    /// <summary>
    /// Ends the application; QuitHandler lets the close the operator confirmed go through.
    /// </summary>
    void QuitNow()
    {
        if (quitHandler != null) quitHandler.ConfirmQuit();
        else Application.Quit();
    }
}
