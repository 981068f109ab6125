using System;
using System.Collections;
using UnityEngine;
using UnityEngine.Networking;

/// <summary>
/// Checks a small plain-text manifest for a newer version. The startup check runs only when the
/// "check for updates on startup" preference is on (see UserPreferences); a check can also be run
/// on demand. Only the public version number is read - nothing is sent beyond the single GET.
///
/// The manifest is plain text: one "key = value" per line, e.g.
///   version = 1.9
/// Unknown keys are ignored - extra fields never break an old client.
///
/// Flow: StartupCheck() -> after a short delay -> GET -> if version > current, tell the user
/// through the status bar. Any failure (offline, manifest missing, nonsense text) on a startup
/// check degrades silently to "no information".
/// </summary>
public class UpdateChecker : MonoBehaviour
{
    /// <summary>Status bar that announces the outcome of a check.</summary>
    public StatusBarController statusBar;

    /// <summary>
    /// Manifest location, as plain text. Override per build via the inspector if it ever moves.
    /// </summary>
    public string manifestUrl = "https://updates.example/latest.txt";

    /// <summary>Fallback page when the manifest offers no url of its own.</summary>
    public string fallbackDownloadUrl = "https://updates.example/";

    public int requestTimeoutSeconds = 10;
    public float startupDelaySeconds = 4f;        // let the app settle first

    /// <summary>Whether a check is in flight right now.</summary>
    public bool isChecking = false;

    /// <summary>True once a check has finished at least once this run (success OR quiet failure).</summary>
    public bool hasResult = false;

    /// <summary>Version string the manifest reported (empty until hasResult and success).</summary>
    public string latestVersion = "";

    /// <summary>True when latestVersion is strictly newer than the running build.</summary>
    public bool updateAvailable = false;

    /// <summary>Release notes from the manifest (empty when none given).</summary>
    public string releaseNotes = "";

    /// <summary>Last failure reason, for a diagnostics display - empty on success.</summary>
    public string lastError = "";

    /// <summary>
    /// True when the last check was started with userInitiated = true rather than the silent
    /// startup path - decides whether failures and "up to date" get announced (see AnnounceInStatusBar).
    /// </summary>
    public bool lastCheckWasUserInitiated = false;
    UpdateInfo lastInfo;                          // parsed manifest - url comes from here

    /// <summary>Fired whenever an observable piece of the state above changes.</summary>
    public event Action OnStateChanged;

    // a coroutine stopped by disabling must not leave the in-flight flag set
    void OnDisable()
    {
        // Without this, CheckNow would ignore every later call once a coroutine was killed
        // mid-request.
        isChecking = false;
    }

    /// <summary>
    /// This app's current version - Application.version is set in Player Settings.
    /// </summary>
    public string CurrentVersion()
    {
        return Application.version;
    }

    /// <summary>
    /// Where "Download" should send the user: the manifest's own url when present, else the known page.
    /// </summary>
    public string DownloadUrl()
    {
        if (lastInfo != null && !string.IsNullOrEmpty(lastInfo.url)) return lastInfo.url;
        return fallbackDownloadUrl;
    }

    /// <summary>
    /// Opens the download page in the user's browser - the app never downloads anything by itself.
    /// </summary>
    public void OpenDownloadPage()
    {
        string url = DownloadUrl();
        if (!string.IsNullOrEmpty(url)) Application.OpenURL(url);
    }

    /// <summary>
    /// Startup entry point. No-op unless the saved "check for updates on startup" preference is
    /// ON (default).
    /// </summary>
    public void StartupCheck()
    {
        // Defaults to true, so the startup check runs when no preference was saved.
        if (!UserPreferences.GetUpdateCheckOnStartup(true)) return;
        StartCoroutine(DelayedStartupCheck());
    }

    IEnumerator DelayedStartupCheck()
    {
        // Negative inspector values are clamped to no delay.
        yield return new WaitForSeconds(Mathf.Max(0f, startupDelaySeconds));
        CheckNow(false);
    }

    /// <summary>
    /// Runs one check immediately. Multiple calls while busy are ignored.
    /// </summary>
    public void CheckNow(bool userInitiated)
    {
        // One request at a time; a second call does not queue.
        if (isChecking) return;
        // Set before the coroutine so Finish announces according to this check, not the previous
        // one.
        lastCheckWasUserInitiated = userInitiated;
        StartCoroutine(CheckRoutine());
    }

    IEnumerator CheckRoutine()
    {
        // Set inside the coroutine, so CheckNow on an inactive object leaves the flag unchanged.
        isChecking = true;
        lastError = "";
        Notify();

        if (string.IsNullOrEmpty(manifestUrl))
        {
            Finish("No update URL is configured.");
            yield break;
        }

        // Cache-busting query string: a cache must not hand back a stale manifest.
        string url = manifestUrl + (manifestUrl.Contains("?") ? "&" : "?") +
                     "t=" + DateTime.UtcNow.Ticks;

        string transportError = null;
        string body;
        using (UnityWebRequest req = UnityWebRequest.Get(url))
        {
            // UnityWebRequest treats 0 as no timeout, so at least 1 second is forced.
            req.timeout = Mathf.Max(1, requestTimeoutSeconds);
            req.SetRequestHeader("Cache-Control", "no-cache");
            yield return req.SendWebRequest();

            if (req.result != UnityWebRequest.Result.Success)
            {
                transportError = string.IsNullOrEmpty(req.error) ? "Could not reach the update server." : req.error;
                // body is assigned on both paths because C# requires it assigned before use after
                // the using block.
                body = "";
            }
            else
            {
                body = req.downloadHandler != null ? req.downloadHandler.text : "";
            }
        }

        // The error is handled outside the using block so the request is disposed before Finish
        // runs.
        if (transportError != null)
        {
            Finish(transportError);
            yield break;
        }

        UpdateInfo info = UpdateInfo.Parse(body);
        // A reply that parsed but lacks a valid version counts as a failure, not as "up to date".
        if (!info.IsUsable())
        {
            Finish("The update file could not be read.");
            yield break;
        }

        lastInfo = info;
        latestVersion = info.version;
        releaseNotes = info.notes;
        // Unparseable versions compare equal, so a bad local version never reports an update.
        updateAvailable = VersionCompare.IsNewer(info.version, CurrentVersion());
        Finish("");
    }

    void Finish(string error)
    {
        lastError = error;
        // A failed check must not keep a previous check's result.
        if (!string.IsNullOrEmpty(error))
        {
            updateAvailable = false;
            latestVersion = "";
            releaseNotes = "";
        }
        isChecking = false;
        hasResult = true;
        Notify();
        AnnounceInStatusBar();
    }

    /// <summary>
    /// Surfaces the outcome of a check in the status bar. Startup failures stay silent; manual
    /// failures get a short diagnostic.
    /// </summary>
    void AnnounceInStatusBar()
    {
        StatusBarController bar = statusBar;
        if (bar == null) return;
        if (!string.IsNullOrEmpty(lastError))
        {
            // Startup failures return without any message, so the user is never bothered by
            // offline starts.
            if (lastCheckWasUserInitiated) bar.SetStatus("Update check failed: " + lastError);
            return;
        }
        // An available update is announced even from the silent startup check.
        if (updateAvailable)
        {
            bar.SetStatus("JalnoNor " + latestVersion + " is available (you have " +
                          CurrentVersion() + ") - see the Welcome window.",
                          new Color(0.18f, 0.9f, 0.79f, 1f));
        }
        else if (lastCheckWasUserInitiated)
        {
            bar.SetStatus("JalnoNor " + CurrentVersion() + " is up to date.");
        }
    }

    void Notify()
    {
        if (OnStateChanged != null) OnStateChanged();
    }

    /// <summary>
    /// Human-readable one-liner for a dialog or status display.
    /// </summary>
    public string StatusLine()
    {
        if (isChecking) return "Checking...";
        if (!hasResult) return "Not checked yet.";
        if (!string.IsNullOrEmpty(lastError)) return "Check failed: " + lastError;
        if (updateAvailable) return "Version " + latestVersion + " is available. You have " + CurrentVersion() + ".";
        return "You are up to date (version " + CurrentVersion() + ").";
    }
}
