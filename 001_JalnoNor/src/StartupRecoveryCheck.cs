using System.Collections;
using UnityEngine;

/// <summary>
/// Runs on startup, after a short delay. Offers to recover an interrupted
/// save first, then, if the previous run's log shows errors or an unclean
/// end, offers a crash report. Nothing in this class sends anything; it
/// only offers.
/// </summary>
public class StartupRecoveryCheck : MonoBehaviour
{
    /// <summary>Shown when the last run ended without being saved.</summary>
    public InterruptedSaveDialog interruptedSaveDialog;

    /// <summary>Offered when there is something worth reporting.</summary>
    public CrashReportPrompt crashReportPrompt;

    /// <summary>When false, nothing is checked or offered.</summary>
    public bool checkOnStart = true;

    /// <summary>
    /// Frames to wait before looking, so the project has finished opening and
    /// the dialog is not competing with the loading screen.
    /// </summary>
    public int startupDelayFrames = 30;

    /// <summary>True when an interrupted save was found this session.</summary>
    public bool foundInterruptedSave;

    /// <summary>True when an error or crash was seen in the previous run's log.</summary>
    public bool foundPreviousError;

    private void Start()
    {
        if (!checkOnStart)
        {
            return;
        }

        // Nothing is checked when running in the editor.
        if (Application.isEditor)
        {
            return;
        }

        StartCoroutine(RunChecks());
    }

    private IEnumerator RunChecks()
    {
        for (int i = 0; i < startupDelayFrames; i++)
        {
            yield return null;
        }

        // The interrupted save is shown first; the crash report is offered
        // only once that dialog has been closed.
        InterruptedSaveFind interrupted = InterruptedSave.Find();
        // Recorded even when no dialog is assigned, so the flag reflects what was found, not what
        // was shown.
        foundInterruptedSave = interrupted != null;
        if (interrupted != null && interruptedSaveDialog != null)
        {
            interruptedSaveDialog.Show(interrupted);

            // Stay out of the way until the user is done with it.
            while (interruptedSaveDialog.IsShowing)
            {
                yield return null;
            }

            // Leave a beat before raising the next dialog.
            yield return null;
        }

        // Runs after the save dialog has closed, so both dialogs are never up at once.
        PlayerLogScanResult scan = PlayerLogScan.ScanPreviousSession();
        foundPreviousError = scan != null;
        if (scan != null && crashReportPrompt != null)
        {
            // This only offers a report; sending is left to the prompt, which acts after consent.
            crashReportPrompt.Offer(scan);
        }
    }
}
