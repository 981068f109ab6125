using System.Collections;
using UnityEngine;

/// <summary>
/// LwoContentAnnouncer — watches model load for LightWave sources. When the current LightWave source
/// lies inside a LightWave3D Content Directory, the status bar shows DetectedMessage.
/// While the component is active, the status is written after statusDelayFrames frames.
/// </summary>
public class LwoContentAnnouncer : MonoBehaviour {
	public ModelImporter modelImporter;
	public StatusBarController statusBar;

	public const string DetectedMessage = "LightWave3D Content Directory Detected";

	public LightwaveContentTree.Report lastReport;
	public string lastAnnouncedPath = "";
	public int statusDelayFrames = 1;

	private void OnEnable() {
		Subscribe();
	}

	private void OnDisable() {
		if (modelImporter != null) {
			modelImporter.OnModelLoaded -= HandleModelLoaded;
		}
	}

	public void Subscribe() {
		if (modelImporter == null) {
			return;
		}
		// Removing before adding keeps repeated calls from subscribing the handler twice.
		modelImporter.OnModelLoaded -= HandleModelLoaded;
		modelImporter.OnModelLoaded += HandleModelLoaded;
	}

	private void HandleModelLoaded(GameObject model) {
		LwoContentSource.Clear(); // a fresh load: the LightWave source, if any, is learned again below
		AnnounceForCurrentObject();
	}

	public void AnnounceForCurrentObject() {
		Announce(LwoContentSource.Current());
	}

	/// <summary>
	/// An empty path or a path outside a content directory resets lastAnnouncedPath, so a later
	/// load of the same file announces again.
	/// </summary>
	public void Announce(string lwoPath) {
		if (string.IsNullOrEmpty(lwoPath)) {
			lastAnnouncedPath = "";
			return;
		}

		LightwaveContentTree.Report report = LightwaveContentTree.Detect(lwoPath);
		lastReport = report;
		if (!report.detected) {
			lastAnnouncedPath = "";
			return;
		}

		// The same file detected twice in a row logs and shows the status only once; the
		// comparison ignores case.
		if (string.Equals(lastAnnouncedPath, lwoPath, System.StringComparison.OrdinalIgnoreCase)) {
			return;
		}
		lastAnnouncedPath = lwoPath;

		Debug.Log("[LightWave] " + DetectedMessage + " - " + report.contentFolder + " (found: " + report.FoundFolderNames() + ")");

		// While active, the status waits a few frames; otherwise it is written at once.
		if (isActiveAndEnabled) {
			StartCoroutine(ShowStatusAfterDelay());
		}
		else {
			WriteStatus();
		}
	}

	/// <summary>
	/// With statusDelayFrames at 0 or below the status is written in the first step, with no frame
	/// of delay.
	/// </summary>
	private IEnumerator ShowStatusAfterDelay() {
		for (int i = 0; i < statusDelayFrames; i++) {
			yield return null;
		}
		WriteStatus();
	}

	private void WriteStatus() {
		if (statusBar == null) {
			return;
		}
		statusBar.SetStatus(DetectedMessage);
	}
}
