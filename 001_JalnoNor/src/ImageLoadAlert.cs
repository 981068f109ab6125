using System;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using System.Runtime.InteropServices;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using UnityEngine.UIElements;
using TriLibCore;
using TriLibCore.SFB;

/// <summary>
/// The one place a file that could not be turned into an image reports itself.
///
/// <see cref="ImageFileLoader"/> returns null and records why in LastError. Every caller's failure
/// is routed through here so the user is told, and every failure is written to the log.
///
/// Both reactions are independent: the in-app dialog / status bar (when assigned) and the log
/// warning (always).
/// </summary>
public class ImageLoadAlert : MonoBehaviour
{
    /// Most recent instance in the scene. Static so code without a scene reference can announce a
    /// failure.
    public static ImageLoadAlert Instance;

    /// The reusable error dialog. Left null, only the log record fires.
    public ImportErrorDialogController errorDialog;

    /// Optional status bar that shows the warning too.
    public StatusBarController statusBar;

    /// How many failure lines a multi-file summary may list before it says "and N more".
    public int maxSummaryLines = 12;

    public void Awake()
    {
        // The last instance to wake replaces any earlier one.
        Instance = this;
    }

    public void OnDestroy()
    {
        // Clears only its own registration, so destroying an older instance keeps a newer one in
        // place.
        if (Instance == this) Instance = null;
    }

    /// <summary>
    /// One file failed to load. Safe to call with no dialog assigned - then only the log record fires.
    /// </summary>
    public void ShowFailure(string filePath, string reason)
    {
        // With no reason given, the loader's last recorded error is used, so call this right after
        // the failed load before another load overwrites it.
        string text = string.IsNullOrEmpty(reason) ? ImageFileLoader.LastError : reason;
        if (string.IsNullOrEmpty(text)) text = "JalnoNor could not read that image file.";
        // The log record is written before and regardless of any UI, so a failure is logged even
        // when neither the dialog nor the status bar is assigned.
        Debug.LogWarning("[ImageLoadAlert] " + filePath + " - " + text);
        if (statusBar != null) statusBar.SetWarning(text);
        if (errorDialog != null) errorDialog.ShowFileError("Could not open this image", filePath, text);
    }

    public void ShowFailure(string filePath)
    {
        ShowFailure(filePath, null);
    }

    /// <summary>
    /// Several files failed - ONE message, not a dialog per file. Lists at most maxSummaryLines of them.
    /// </summary>
    public void ShowSummary(string title, IList<string> failures)
    {
        if (failures == null || failures.Count == 0) return;
        string body = "";
        // Lists up to maxSummaryLines, e.g. 20 failures with the limit at 12 list 12 and end with
        // "and 8 more".
        int listed = failures.Count < maxSummaryLines ? failures.Count : maxSummaryLines;
        for (int i = 0; i < listed; i++)
        {
            if (i > 0) body += "\n";
            body += failures[i];
        }
        if (failures.Count > listed) body += "\n... and " + (failures.Count - listed) + " more.";

        Debug.LogWarning("[ImageLoadAlert] " + title + "\n" + body);
        // The status bar shows only the title and the total count; the full list goes to the log
        // and the dialog.
        if (statusBar != null) statusBar.SetWarning(title + " (" + failures.Count + ")");
        if (errorDialog != null) errorDialog.ShowMessage(title, body);
    }

    /// Static mirror of ShowFailure for code without a scene reference.
    public static void Failure(string filePath, string reason)
    {
        if (Instance != null) { Instance.ShowFailure(filePath, reason); return; }
        // No alert in the scene: still a log record.
        Debug.LogWarning("[ImageLoadAlert] (no alert in scene) " + filePath + " - " + (string.IsNullOrEmpty(reason) ? ImageFileLoader.LastError : reason));
    }

    public static void Failure(string filePath)
    {
        Failure(filePath, null);
    }

    public static void Summary(string title, IList<string> failures)
    {
        // An empty or null list is dropped before the instance check, so nothing is logged for it.
        if (failures == null || failures.Count == 0) return;
        if (Instance != null) { Instance.ShowSummary(title, failures); return; }
        Debug.LogWarning("[ImageLoadAlert] (no alert in scene) " + title + " - " + failures.Count + " file(s) unread.");
    }
}
