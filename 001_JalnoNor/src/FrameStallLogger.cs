using UnityEngine;

// Catches main-thread freezes after a model load by measuring real frame
// time with Time.realtimeSinceStartupAsDouble:
//   * one enormous frame = one discrete main-thread block;
//   * many slow frames   = continuous but cheap per-frame work;
//   * a big real delta with normal Time.deltaTime = time spent outside the
//     frame.
//
// Armed by BeginWatch; stops once the load profiler is no longer active or
// after maxFramesToWatch frames.
public class FrameStallLogger : MonoBehaviour
{
	public static FrameStallLogger Instance;

	public float slowFrameThresholdMs = 40f;
	public int maxFramesToWatch = 4000;

	// True while frames are being measured.
	public bool watching;
	public int framesWatched;
	public int slowFrames;
	public double totalWatchedMs;
	public double maxFrameMs;
	private double lastRealtime;

	void Awake()
	{
		// The first instance wins; later ones stay unregistered but still measure if armed
		// directly.
		if (Instance == null)
		{
			Instance = this;
		}
	}

	public void BeginWatch()
	{
		watching = true;
		framesWatched = 0;
		slowFrames = 0;
		totalWatchedMs = 0;
		maxFrameMs = 0;
		// The baseline is taken now so the first measured frame covers only the time since arming.
		lastRealtime = Time.realtimeSinceStartupAsDouble;
		Debug.Log(
			"[FrameStall] Watching post-setup frames (threshold " +
			slowFrameThresholdMs.ToString() + " ms)...");
	}

	public void StopWatch()
	{
		// Guards against logging the summary twice when Update and another caller both stop it.
		if (!watching)
		{
			return;
		}
		watching = false;
		Debug.Log(
			"[FrameStall] DONE. " +
			framesWatched.ToString() + " frames over " +
			totalWatchedMs.ToString("F0") + " ms; " +
			slowFrames.ToString() + " slow; biggest single frame " +
			maxFrameMs.ToString("F0") + " ms. " +
			"(One huge frame = main-thread block the Profiler should catch; " +
			"many slow frames = per-frame work; big real delta with normal " +
			"Time.deltaTime = GPU/native time outside the frame.)");
	}

	void Update()
	{
		if (!watching)
		{
			return;
		}
		double now = Time.realtimeSinceStartupAsDouble;
		// Real time is used instead of Time.deltaTime, which Unity caps and scales, so a long
		// stall shows at its full length.
		double frameMs = (now - lastRealtime) * 1000.0;
		lastRealtime = now;

		framesWatched++;
		totalWatchedMs += frameMs;
		if (frameMs > maxFrameMs)
		{
			maxFrameMs = frameMs;
		}
		if (frameMs > slowFrameThresholdMs)
		{
			slowFrames++;
			Debug.Log(
				"[FrameStall] frame " + Time.frameCount.ToString() +
				": REAL " + frameMs.ToString("F0") + " ms  vs  " +
				"Time.deltaTime " + (Time.deltaTime * 1000.0f)
					.ToString("F0") + " ms");
		}

		// With no profiler present, only the frame limit ends the watch, after 4000 frames by
		// default.
		if ((LoadProfiler.Instance != null && !LoadProfiler.Instance.IsActive)
			|| framesWatched >= maxFramesToWatch)
		{
			StopWatch();
		}
	}
}
