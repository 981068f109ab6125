using System.Collections;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// The NanoBanana brush tool: aim a square at the model, and the engine's own render of that
/// square (albedo by default) is opened in a session window where the prompt can be edited, then
/// sent to the NanoBanana image model for a redraw. The returned picture is projected back onto
/// the model like a normal brush stroke, and Undo removes it in one step.
/// </summary>
public class NanoBananaBrushController : MonoBehaviour
{
    public AppManager appManager;
    public Camera viewCamera;
    public OrbitCamera orbitCamera;
    public UnityEngine.UIElements.UIDocument uiDocument;
    public PaintEngine paintEngine;
    public PaintInputBlocker paintInputBlocker;
    public ScreenshotCapture screenshotCapture;
    public NanoBananaClient client;
    public NanoBananaProjector projector;
    public NanoBananaSessionWindow sessionWindow;

    /// <summary>Every picture NanoBanana returns is handed to the archive before it can be
    /// replaced.</summary>
    public AiIterationArchive archive;

    public DecalSettings brushSettings;
    public StatusBarController statusBar;

    /// <summary>Capture the model's ALBEDO rather than its lit pixels. OFF captures the rendered
    /// look instead.</summary>
    public bool captureAlbedo = true;

    /// <summary>Final blend of the projected result back into the model (1 = full).</summary>
    public float opacity = 1f;

    /// <summary>Soften the square's border when projecting.</summary>
    public bool seamFix = true;

    /// <summary>Largest side of the picture sent to the model.</summary>
    public int maxSendSide = 1024;

    public bool nanoBrushActive;
    public bool busy;
    public string lastRefusal = "";
    public string lastResult = "";
    public string phase = "";

    /// <summary>The shot currently open, if any. Only ONE at a time - a second press needs the
    /// first dealt with.</summary>
    public NanoBananaShot shot;

    /// <summary>How many patches have been projected this session.</summary>
    public int patchesPainted;

    private bool suppressPaintUntilRelease;

    public bool cancelRequested;
    float runStartTime;
    bool cameraLocked;
    bool cameraLockPrev;

    public void Initialize(UnityEngine.UIElements.UIDocument doc, OrbitCamera orbit)
    {
        uiDocument = doc;
        if (orbit != null) orbitCamera = orbit;
        if (viewCamera == null && orbitCamera != null)
            viewCamera = orbitCamera.GetComponent<Camera>();
        if (viewCamera == null)
            viewCamera = Camera.main;
    }

    public float ElapsedSeconds()
    { return busy ? (Time.realtimeSinceStartup - runStartTime) : 0f; }

    public void SetActive(bool value)
    {
        if (nanoBrushActive == value) return;
        nanoBrushActive = value;
        if (!value) lastRefusal = "";
        SyncBlocker();
    }

    void SyncBlocker()
    {
        if (paintInputBlocker == null) return;
        // The blocker stays engaged while the tool is armed, while a request or paint is running,
        // and until the press that took a shot is released; dropping any of the three lets paint
        // input through.
        paintInputBlocker.nanoBrushActive = nanoBrushActive || busy || suppressPaintUntilRelease;
    }

    // ------------------------------------------------------------- region

    /// <summary>Work out the square under the cursor (capture rect on screen), and say why if it
    /// cannot. The square is sized by the brush's own radius.</summary>
    public bool TryCaptureSquare(Vector2 screenPos, out Rect region, out string refusal)
    {
        float ignoredWorld; Vector3 ignoredCenter;
        return TryCaptureSquare(screenPos, out region, out refusal, out ignoredWorld, out ignoredCenter);
    }

    /// <summary>Same, plus the WORLD size of the square and the world point it is centred on.</summary>
    public bool TryCaptureSquare(Vector2 screenPos, out Rect region, out string refusal,
        out float worldSize, out Vector3 centerWorld)
    {
        if (viewCamera == null && orbitCamera != null)
            viewCamera = orbitCamera.GetComponent<Camera>();
        if (viewCamera == null) viewCamera = Camera.main;
        float radius = brushSettings != null ? brushSettings.radius : 0.25f;
        bool aimedAtModel;
        if (!CaptureSquareMath.TrySquare(viewCamera, orbitCamera, paintEngine, screenshotCapture,
                radius, screenPos, true, out region, out refusal, out worldSize, out centerWorld,
                out aimedAtModel))
            return false;
        // The square math can succeed with its centre off the model; capture is refused then,
        // since the result would have nothing to project onto.
        if (!aimedAtModel) { refusal = "Aim the middle of the square at the model."; return false; }
        return true;
    }

    // -------------------------------------------------------------- update

    void Update()
    {
        if (suppressPaintUntilRelease)
        {
            // The tool is finished but the user has not let the button go. Without this the same
            // press would go on to paint once the blocker lets input back through.
            if (!PointerInput.HasDevice() || !PointerInput.IsPressed())
                suppressPaintUntilRelease = false;
            SyncBlocker();
        }

        if (!nanoBrushActive || busy) return;
        if (appManager == null || appManager.currentState != AppManager.AppState.Painting) return;
        if (orbitCamera == null) return;

        if (viewCamera == null) viewCamera = orbitCamera.GetComponent<Camera>();
        if (viewCamera == null) viewCamera = Camera.main;
        if (viewCamera == null) return;

        if (!PointerInput.HasDevice()) return;

        // Act once per press, on the first frame only.
        if (!PointerInput.WasPressedThisFrame()) return;

        Vector2 screenPos = PointerInput.Position();

        // Same guards as the draw tool: orbit/camera gestures and UI are not ours.
        if (orbitCamera.isRotating || orbitCamera.isRecentering || orbitCamera.paintSuppressedByNav
            || orbitCamera.IsInMagicArea(screenPos) || IsPointerOverUI(screenPos)) return;

        // Only one shot at a time.
        if (shot != null)
        {
            lastRefusal = "There is already a photograph open. Paint it or close it first.";
            Report(lastRefusal);
            return;
        }

        if (!NanoBananaKeyStore.HasApiKey())
        {
            lastRefusal = "No API key yet. Click the key button in the top toolbar and paste one in.";
            Report(lastRefusal); return;
        }

        Rect region; string refusal;
        if (!TryCaptureSquare(screenPos, out region, out refusal))
        {
            lastRefusal = refusal;
            return;
        }

        lastRefusal = ""; lastResult = "";
        // Set before the coroutine starts so the press that took the shot cannot also paint a
        // stroke once the tool finishes.
        suppressPaintUntilRelease = true;
        SyncBlocker();
        StartCoroutine(TakeShotRoutine(region));
    }

    IEnumerator TakeShotRoutine(Rect region)
    {
        // ONE render - the square, and nothing around it, with the overlays hidden.
        if (screenshotCapture != null) screenshotCapture.SetOverlaysHidden(true);
        // Two waits: one frame for the hidden overlays to leave the screen, then end of frame so
        // the render reads a finished image.
        yield return null;
        yield return new WaitForEndOfFrame();
        Texture2D tex = null;
        try
        {
            // Square output, the side capped at maxSendSide.
            int px = Mathf.Clamp(Mathf.RoundToInt(Mathf.Min(region.width, region.height)), 16, maxSendSide);
            if (screenshotCapture != null)
                tex = captureAlbedo
                    ? screenshotCapture.RenderRegionAlbedo(region, px)
                    : screenshotCapture.RenderRegion(region, px);
        }
        finally
        {
            // Overlays are restored in finally so an exception during the render cannot leave them
            // hidden.
            if (screenshotCapture != null) screenshotCapture.SetOverlaysHidden(false);
        }

        if (tex == null)
        {
            lastRefusal = "The capture did not render - there is nothing to send.";
            Report(lastRefusal); yield break;
        }

        // Open the session window FIRST, with the picture and nothing else, so the maker can edit
        // the prompt before anything is sent.
        shot = new NanoBananaShot();
        shot.capture = tex;
        shot.region = region;
        // The view is stored with the shot because painting later restores this exact camera pose;
        // the region is only valid in it.
        shot.CaptureViewState(orbitCamera, viewCamera);
        if (sessionWindow != null) { sessionWindow.SyncPrompt(); sessionWindow.ShowShot(); }
        Report("Photographed. Edit the prompt if you want to, then press Send.");
    }

    /// <summary>Called by the session window's Send button. Reads the prompt the maker has
    /// actually got on screen.</summary>
    public void SendCurrentShot()
    {
        if (busy) return;
        if (shot == null || shot.capture == null) { lastRefusal = "There is no photograph to send."; return; }
        if (client == null) { lastRefusal = "The NanoBanana brush is not wired up in this session."; return; }

        lastRefusal = ""; lastResult = "";
        cancelRequested = false;
        busy = true;
        runStartTime = Time.realtimeSinceStartup;
        phase = "Waiting for the image service";
        SyncBlocker();

        string userPrompt = NanoBananaKeyStore.LoadPrompt();
        string sent = NanoBananaPrompt.Compose(userPrompt);

        Texture2D capture = shot.capture;
        // Counted before the request; both failure paths below take it back, so attempts counts
        // only requests that returned a kept picture.
        shot.attempts++;
        Texture2D style = NanoBananaStyleRef.Load();

        client.Send(capture, style, sent, delegate (Texture2D result, string error)
        {
            busy = false;
            phase = "";
            SyncBlocker();

            if (result == null)
            {
                // Distinguish a human stop from a real failure.
                bool stopped = cancelRequested || (client != null && client.lastRunCancelled);
                shot.attempts--;
                lastRefusal = stopped ? "Cancelled. Nothing was painted."
                                      : (string.IsNullOrEmpty(error) ? "Nothing came back." : error);
                Report(lastRefusal);
                if (sessionWindow != null) sessionWindow.Refresh();
                return;
            }

            // A picture that arrives after a cancel is destroyed, never shown.
            if (cancelRequested)
            {
                Destroy(result);
                shot.attempts--;
                lastRefusal = "Cancelled. The picture arrived but was not kept.";
                Report(lastRefusal);
                if (sessionWindow != null) sessionWindow.Refresh();
                return;
            }

            // Keep it on disk before it can be replaced.
            if (archive != null)
                archive.Archive(shot, result, userPrompt);

            shot.SetResult(result);
            lastResult = "";
            Report("Came back " + result.width + " x " + result.height + ". Compare them, then Paint or Try Again.");
            if (sessionWindow != null) sessionWindow.Refresh();
        });
        // Refreshes straight away so the window shows the busy state; the delegate refreshes again
        // when the request ends.
        if (sessionWindow != null) sessionWindow.Refresh();
    }

    /// <summary>Stop a request that is taking too long. Anything that arrives afterwards is
    /// thrown away by the delegate above.</summary>
    public void RequestCancel()
    {
        // Only a running request can be cancelled; cancelRequested is reset at the start of each
        // send.
        if (!busy) return;
        cancelRequested = true;
        phase = "Stopping...";
        if (client != null) client.Cancel();
    }

    /// <summary>Project the returned result back onto the model.</summary>
    public void PaintCurrentResult()
    {
        if (busy) return;
        if (shot == null || !shot.HasResult) { lastRefusal = "There is nothing to paint yet."; return; }
        StartCoroutine(PaintRoutine());
    }

    IEnumerator PaintRoutine()
    {
        busy = true; phase = "Painting"; lastRefusal = "";
        SyncBlocker();

        // Put the camera back where it was when the shot was photographed, and lock it while the
        // patch is projected.
        string whyNot;
        // If the view cannot be restored the projection would land in the wrong place, so the
        // paint is refused and busy is cleared before leaving.
        if (!shot.TryRestoreView(orbitCamera, viewCamera, out whyNot))
        {
            busy = false; phase = "";
            SyncBlocker();
            lastRefusal = whyNot;
            Report(whyNot);
            if (sessionWindow != null) sessionWindow.Refresh();
            yield break;
        }

        // Locked only after the view is restored so orbit input cannot move the camera between
        // restore and projection.
        LockCamera(true);

        yield return null;
        // Waiting to end of frame lets the restored camera pose render before the projector reads
        // it.
        yield return new WaitForEndOfFrame();

        // With no projector wired up, hit is 0 and the paint is reported as taking nothing.
        int hit = projector != null ? projector.Project(shot.result, shot.region, opacity, seamFix) : 0;
        int pw = shot.result.width, ph = shot.result.height;

        // The camera and busy state are released before the result is checked so both exits leave
        // input usable.
        LockCamera(false);
        busy = false; phase = "";
        SyncBlocker();

        if (hit <= 0)
        {
            lastRefusal = "Nothing took the paint - the square may be over empty space, "
                  + "or the parts under it are locked or hidden.";
            Report(lastRefusal);
            if (sessionWindow != null) sessionWindow.Refresh();
            yield break;
        }

        patchesPainted++;
        lastResult = "Painted a " + pw + " x " + ph + " patch onto " + hit + (hit == 1 ? " part." : " parts.")
                     + " Undo takes it back in one step.";
        Report(lastResult);
        // The shot is disposed only after a successful paint; on failure it stays open so the user
        // can try again.
        DiscardShot();
    }

    /// <summary>Keep the picture just produced as the style reference for later shots.</summary>
    public bool PinResultAsStyle(out string error)
    {
        error = "";
        if (shot == null || !shot.HasResult) { error = "There is no picture to pin yet."; return false; }
        if (!NanoBananaStyleRef.Pin(shot.result, out error)) return false;
        Report("Pinned as the style reference. Later patches will be asked to match it.");
        return true;
    }

    public void ClearStyle()
    {
        NanoBananaStyleRef.Clear();
        Report("Style reference cleared.");
    }

    public void DiscardShot()
    {
        // Dispose before clearing the reference, and close the window, so no window is left
        // showing a released shot.
        if (shot != null) { shot.Dispose(); shot = null; }
        if (sessionWindow != null && sessionWindow.IsOpen) sessionWindow.SetOpen(false);
    }

    /// <summary>Stop the user's orbit gestures from fighting the camera while a patch is being
    /// painted.</summary>
    public void LockCamera(bool on)
    {
        if (orbitCamera == null) return;
        if (on)
        {
            // A second lock is ignored so cameraLockPrev keeps the state from before the first
            // lock; otherwise unlocking would restore true.
            if (cameraLocked) return;
            cameraLockPrev = orbitCamera.blockInput;
            orbitCamera.blockInput = true;
            cameraLocked = true;
        }
        else
        {
            // Unlocking without a lock does nothing, so OnDisable can call this unconditionally.
            if (!cameraLocked) return;
            orbitCamera.blockInput = cameraLockPrev;
            cameraLocked = false;
        }
    }

    void OnDisable()
    {
        LockCamera(false);
        // Disabling mid-request leaves busy false and drops the shot; a late client callback would
        // then find shot null.
        DiscardShot();
        busy = false;
        SyncBlocker();
    }

    bool IsPointerOverUI(Vector2 screenPos)
    {
        if (uiDocument == null || uiDocument.rootVisualElement == null) return false;
        IPanel panel = uiDocument.rootVisualElement.panel;
        if (panel == null) return false;
        Vector2 panelPos = RuntimePanelUtils.ScreenToPanel(panel,
            new Vector2(screenPos.x, Screen.height - screenPos.y));
        return panel.Pick(panelPos) != null;
    }

    void Report(string message)
    {
        if (statusBar != null && !string.IsNullOrEmpty(message)) statusBar.SetStatus(message);
    }

    public string DebugState()
    {
        // The last message prefers the refusal because lastResult is cleared whenever a new action
        // starts.
        return "nanoBrush armed=" + nanoBrushActive + " busy=" + busy
            + " shot=" + (shot != null ? ("open, attempts=" + shot.attempts + ", result=" + shot.HasResult) : "none")
            + " hasKey=" + NanoBananaKeyStore.HasApiKey()
            + " model=" + NanoBananaKeyStore.LoadModel()
            + " painted=" + patchesPainted
            + " last=" + (lastRefusal.Length > 0 ? lastRefusal : lastResult);
    }
}
