using System.IO;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Ties the file watcher to the loader and to the painting.
///
/// THE FLOW
/// 1. The loaded model's file changes on disk -> ModelFileWatcher raises OnModelFileChanged
///    -> a Reload button appears. Nothing is loaded and nothing is discarded yet.
/// 2. Pressing it captures the current layers into a snapshot (when there are any), then
///    reloads the model from its file.
/// 3. When the new model has loaded and is paintable again, the snapshot is turned back into
///    layers on it (ModelReloadTransferBaker). If that does not happen within the timeout,
///    the transfer is abandoned and the snapshot released.
/// </summary>
public class ModelReloadController : MonoBehaviour
{
    public AppManager appManager;
    public ModelImporter modelImporter;
    public PaintEngine paintEngine;
    public LayerManager layerManager;
    public StatusBarController statusBar;
    public ModelFileWatcher watcher;
    public ModelSurfaceSnapshot snapshot;
    public ModelReloadTransferBaker baker;

    private UnityEngine.UIElements.Button reloadButton;
    /// <summary>
    /// These fields are public so the state can be read from outside without the button.
    /// </summary>
    public bool promptShowing;
    public string reloadPath = "";
    /// <summary>
    /// Measured in unscaled time, so a paused or slowed time scale neither stops nor stretches the
    /// timeout.
    /// </summary>
    public float transferTimeoutSeconds = 60f;
    public bool transferPending;
    public bool loadObserved;
    float pendingSince;
    public string lastResult = "";
    /// <summary>True once a snapshot was actually captured for the pending reload.</summary>
    bool armed;

    public void Initialize(UIDocument doc, AppManager app, ModelImporter importer, PaintEngine engine, LayerManager layers, StatusBarController status, ModelFileWatcher fileWatcher, ModelSurfaceSnapshot surfaceSnapshot, ModelReloadTransferBaker transferBaker)
    {
        appManager = app;
        modelImporter = importer;
        paintEngine = engine;
        layerManager = layers;
        statusBar = status;
        watcher = fileWatcher;
        snapshot = surfaceSnapshot;
        baker = transferBaker;

        var root = doc.rootVisualElement;
        reloadButton = root.Q<Button>("model-reload-btn");
        if (reloadButton != null)
        {
            reloadButton.clicked += OnReloadPressed;
            reloadButton.style.display = DisplayStyle.None;
        }

        if (watcher != null)
        {
            // The saved preference defaults to watching when nothing has been stored yet.
            watcher.watchEnabled = UserPreferences.GetModelWatch(true);
            watcher.OnModelFileChanged += HandleFileChanged;
        }

        if (modelImporter != null) modelImporter.OnModelLoaded += HandleModelLoaded;
    }

    void OnDestroy()
    {
        if (watcher != null) watcher.OnModelFileChanged -= HandleFileChanged;
        if (modelImporter != null) modelImporter.OnModelLoaded -= HandleModelLoaded;
    }

    /// <summary>
    /// Switches file watching on or off and remembers the choice. Turning it off also closes
    /// the prompt, because with the watcher stopped it can never be answered.
    /// </summary>
    public void SetWatchEnabled(bool value)
    {
        if (watcher != null) watcher.watchEnabled = value;
        UserPreferences.SaveModelWatch(value);
        if (!value) HidePrompt();
    }

    public bool IsWatchEnabled()
    {
        return watcher != null && watcher.watchEnabled;
    }

    public bool CanReload()
    {
        if (appManager == null || modelImporter == null) return false;
        if (modelImporter.isLoading) return false;
        // A reload is refused while an earlier transfer still waits, since a second capture would
        // replace its snapshot.
        if (transferPending) return false;
        if (watcher == null) return false;
        return watcher.HasWatchableFile();
    }

    public bool HasPaintingToPreserve()
    {
        if (appManager == null) return false;
        if (appManager.currentState != AppManager.AppState.Painting) return false;
        return layerManager != null && layerManager.HasLayers();
    }

    void HandleFileChanged(string path)
    {
        if (appManager == null) return;

        // During the load there are no paint managers yet and no layers to hand over.
        if (appManager.currentState == AppManager.AppState.Loading) return;
        // The empty state has no model to reload onto.
        if (appManager.currentState == AppManager.AppState.Empty) return;

        // Our own reload consumes the pending file.
        if (transferPending) return;

        if (modelImporter == null || modelImporter.isLoading) return;
        if (modelImporter.currentModel == null) return;

        ShowPrompt(path);
    }

    void ShowPrompt(string path)
    {
        promptShowing = true;
        reloadPath = path;

        if (reloadButton != null) reloadButton.style.display = DisplayStyle.Flex;
        if (statusBar != null)
        {
            statusBar.SetStatus(HasPaintingToPreserve()
                ? "Model changed on disk - reload to bring your painting onto it."
                : "Model changed on disk - reload to pick up the new version.");
        }
    }

    public void HidePrompt()
    {
        promptShowing = false;
        if (reloadButton != null) reloadButton.style.display = DisplayStyle.None;

        // Closing the prompt also accepts the current file, so the same change is not offered
        // again.
        if (watcher != null) watcher.AcceptCurrentFile();
    }

    void OnReloadPressed()
    {
        ReloadNow();
    }

    /// <summary>
    /// Headless trigger. Everything the button does, minus the button's existence.
    /// </summary>
    public bool ReloadNow()
    {
        if (!CanReload())
        {
            Report("There is no model file to reload.");
            return false;
        }

        string path = modelImporter.currentFilePath;
        bool captured = false;
        // Capture is tried only when there are layers; a model without painting reloads without a
        // transfer.
        if (snapshot != null && layerManager != null && layerManager.HasLayers() && modelImporter.currentModel != null)
        {
            string failure;
            captured = snapshot.Capture(paintEngine, layerManager, modelImporter.currentModel, path, out failure);
            if (!captured && !string.IsNullOrEmpty(failure))
                Debug.LogWarning("[ModelReloadController] " + failure);
        }

        // Hiding the prompt accepts the file before loading starts, so the load's own read does
        // not reopen the prompt.
        HidePrompt();
        reloadPath = path;
        // When nothing was captured no transfer waits and loads are ignored, so the timeout never
        // runs.
        armed = captured;
        loadObserved = false;
        transferPending = captured;
        // The timeout counts from the press, so it includes the whole load, not just the rebuild.
        pendingSince = Time.unscaledTime;
        lastResult = "";

        Report(captured
            ? "Reloading " + Path.GetFileName(path) + " and carrying the painting over..."
            : "Reloading " + Path.GetFileName(path) + "...");

        // This file already passed the loader's approval once; asking again would stop the
        // hand-off at the screen it is supposed to land on.
        appManager.askResolutionOnNextLoad = false;
        appManager.LoadModelFromPath(path);
        return true;
    }

    void HandleModelLoaded(GameObject model)
    {
        // Only a load THIS reload asked for. A user can load a new file at any moment, and
        // that must never be mistaken for the transfer result.
        if (!armed) return;
        // Only marks the load; the transfer waits in Update until painting is possible again.
        loadObserved = true;
    }

    void Update()
    {
        if (!transferPending) return;

        // Checked before the readiness tests, so a model that never reaches Painting still
        // releases the snapshot.
        if (Time.unscaledTime - pendingSince > transferTimeoutSeconds)
        {
            AbortPending("The reloaded model did not become paintable, so the painting was not carried over.");
            return;
        }

        // OnModelLoaded may fire before the paint managers have been rebuilt.
        if (!loadObserved) return;
        if (appManager == null || appManager.currentState != AppManager.AppState.Painting) return;
        // New layers have to exist before the snapshot can be written into them.
        if (layerManager == null || !layerManager.HasLayers()) return;
        if (paintEngine == null || paintEngine.GetSubmeshCount() <= 0) return;
        if (modelImporter == null || modelImporter.currentModel == null) return;

        RunTransfer();
    }

    void RunTransfer()
    {
        // Flags are cleared first so a failing transfer cannot run again on the next frame.
        transferPending = false;
        armed = false;

        if (baker == null || snapshot == null || !snapshot.hasCapture)
        {
            ClearSnapshot();
            return;
        }

        string info;
        bool ok = baker.TransferOntoCurrentModel(snapshot, modelImporter.currentModel, out info);
        if (ok && baker.lastUsedFastPath)
        {
            lastResult = "Reloaded and kept all " + baker.lastLayerCount + " layer" + (baker.lastLayerCount == 1 ? "" : "s") + " exactly - the UVs did not change, so nothing had to be redrawn.";
        }
        else if (ok)
        {
            // The fraction is rounded to whole percent, so 0.876 reads as 88%.
            int pct = Mathf.RoundToInt(baker.lastMatchFraction * 100f);
            lastResult = "Reloaded and carried " + baker.lastLayerCount + " layer" + (baker.lastLayerCount == 1 ? "" : "s") + " over - " + pct + "% of the new surface matched the old one.";
        }
        else
        {
            lastResult = info;
        }

        Report(lastResult);
        ClearSnapshot();

        // Absorb any further writes the new file reports, so the panel settles instead of
        // offering the reload it has just used.
        if (watcher != null) watcher.AcceptCurrentFile();
    }

    void AbortPending(string reason)
    {
        transferPending = false;
        armed = false;
        lastResult = reason;
        Report(reason);
        // Accepting the file here keeps a late write from the same save from reopening the prompt.
        ClearSnapshot();
        if (watcher != null) watcher.AcceptCurrentFile();
    }

    void ClearSnapshot()
    {
        if (snapshot != null) snapshot.Release();
    }

    void Report(string msg)
    {
        Debug.Log("[ModelReloadController] " + msg);
        if (statusBar != null) statusBar.SetStatus(msg);
    }
}
