/*
 * Shows a modal for one interrupted save and turns the button chosen into a file action. Show
 * attaches an overlay to the first element with class "app", or to the document root. Each
 * button's callback ends in Finish, which stores the outcome, logs it and removes the overlay.
 * Errors from Recover or Discard are caught and reported as the outcome rather than escaping the
 * click handler.
 */
using System;
using System.IO;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// The start-up modal offering an interrupted save: Recover puts the complete temp in place of
/// the project file (the old file kept as .bak), Discard deletes it, Not Now leaves it for the
/// next start.
/// </summary>
public class InterruptedSaveDialog : MonoBehaviour
{
    [Tooltip("Document whose app root hosts the modal.")]
    public UIDocument uiDocument;

    /// <summary>What the last choice did, for the log and tests.</summary>
    public string lastOutcome = "";

    private VisualElement overlay;

    /// <summary>
    /// The overlay field is set only while the modal is attached, so this is true exactly then.
    /// </summary>
    public bool IsShowing => overlay != null;

    public void Show(InterruptedSaveFind find)
    {
        // Hides first, so a second Show replaces the modal rather than stacking a second overlay.
        Hide();
        // With no find or no document nothing is shown and IsShowing stays false.
        if (find == null || uiDocument == null) return;
        VisualElement root = uiDocument.rootVisualElement;
        VisualElement appRoot = root.Q(null, "app") ?? root;

        overlay = new VisualElement();
        overlay.AddToClassList("modal-overlay");
        var box = new VisualElement();
        box.AddToClassList("modal-box");
        overlay.Add(box);

        var title = new Label("Recover an unfinished save?");
        title.AddToClassList("modal-title");
        box.Add(title);
        var message = new Label("A save of '" + ProjectLocation.DisplayName(find.targetPath) + "' from "
            + find.writtenAt.ToString("yyyy-MM-dd HH:mm") + " was written completely but not put in place. "
            + "Recover it to replace the project file with it; the current file is kept as a backup.");
        message.AddToClassList("modal-message");
        message.style.whiteSpace = WhiteSpace.Normal;
        box.Add(message);

        var row = new VisualElement();
        row.AddToClassList("modal-buttons");
        box.Add(row);
        // Not Now only closes the modal; the temp stays on disk, so InterruptedSave.Find offers it
        // again on the next start.
        row.Add(MakeButton("Not Now", "interrupted-later-btn", () => Finish("left for later")));
        row.Add(MakeButton("Discard", "interrupted-discard-btn", () => Discard(find)));
        row.Add(MakeButton("Recover", "interrupted-recover-btn", () => Recover(find)));
        appRoot.Add(overlay);
    }

    Button MakeButton(string text, string name, Action onClick)
    {
        var b = new Button(onClick);
        b.text = text;
        b.name = name;
        b.AddToClassList("modal-btn");
        return b;
    }

    void Recover(InterruptedSaveFind find)
    {
        try
        {
            SaveSwap.Install(find.tempPath, find.targetPath);
            // Reached only when Install returns without throwing, so a failed recovery leaves the
            // recent list unchanged.
            RecentProjectFiles.Add(find.targetPath);
            Finish("recovered " + find.targetPath);
        }
        catch (Exception e)
        {
            // The modal closes on failure too, with the exception message as the outcome.
            Finish("recovery failed: " + e.Message);
        }
    }

    void Discard(InterruptedSaveFind find)
    {
        try
        {
            FileOpRetry.Run(() => File.Delete(find.tempPath), "delete the interrupted save");
            Finish("discarded " + find.tempPath);
        }
        catch (Exception e)
        {
            Finish("discard failed: " + e.Message);
        }
    }

    void Finish(string outcome)
    {
        lastOutcome = outcome;
        Debug.Log("[InterruptedSaveDialog] " + outcome);
        Hide();
    }

    public void Hide()
    {
        if (overlay != null) overlay.RemoveFromHierarchy();
        overlay = null;
    }
}
