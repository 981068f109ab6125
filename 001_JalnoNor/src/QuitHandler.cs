using UnityEngine;

/// <summary>
/// Owns Application.wantsToQuit. A close (the window's close button, the system's quit) with work
/// that could be lost is refused and handed to <see cref="QuitCommand.Quit"/>, which asks; the
/// quit the user then confirms goes through. With nothing unsaved every close goes through.
/// </summary>
public class QuitHandler : MonoBehaviour
{
    [Tooltip("Decides whether work could be lost and asks the user before quitting.")]
    public QuitCommand quitCommand;

    /// <summary>Set when the user confirmed quitting; the next wantsToQuit then lets the quit through.</summary>
    public bool quitConfirmed;

    void OnEnable()
    {
        Application.wantsToQuit -= WantsToQuit;
        Application.wantsToQuit += WantsToQuit;
    }

    void OnDisable()
    {
        Application.wantsToQuit -= WantsToQuit;
    }

    /// <summary>The user answered "quit" to the question: quits, and this handler lets it through.</summary>
    public void ConfirmQuit()
    {
        quitConfirmed = true;
        Application.Quit();
    }

    bool WantsToQuit()
    {
        if (quitConfirmed || quitCommand == null || !quitCommand.HasUnsavedWork()) return true;
        quitCommand.Quit();
        Debug.Log("[QuitHandler] Close held back to ask first (" + quitCommand.lastQuitReason + ").");
        return false;
    }
}
