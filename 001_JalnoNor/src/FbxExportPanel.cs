/*
 * Exports the currently loaded model to an FBX file from a dock subpage. Initialize finds the
 * button, status label and rig toggle, restores the rig option from user preferences, and
 * subscribes to model-loaded and app-state events so the button's enabled state follows whether a
 * model exists and the exporter is idle. A click checks the exporter and the model, asks for a
 * save path, copies the panel options onto the exporter, attaches a one-shot finished handler and
 * starts the export. Initialize must run before any of this reacts, and OnDestroy removes what it
 * subscribed.
 */
using System.IO;
using TriLibCore.SFB;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Dock tool that exports the current model to an Autodesk FBX file via <see cref="FbxSceneExporter"/>.
///
/// Wiring: the dock's fbx-export-btn, fbx-export-status and fbx-export-rig-toggle elements.
/// </summary>
public class FbxExportPanel : MonoBehaviour
{
    /// <summary>
    /// Does the actual export; the panel reads isRunning, lastFileSize and lastRigReport and
    /// listens to OnFinished. When it is unset, the button stays disabled and a click only reports
    /// that export is unavailable.
    /// </summary>
    public FbxSceneExporter exporter;

    /// <summary>Optional: used for the current model and as a fallback source of the model importer.</summary>
    public AppManager appManager;

    /// <summary>Optional: supplies the current model and fires OnModelLoaded; falls back to <see cref="AppManager.modelImporter"/>.</summary>
    public ModelImporter modelImporter;

    public StatusBarController statusBar;
    /// <summary>
    /// These two options are copied onto the exporter at every click, so a change applies to the
    /// next export.
    /// </summary>
    public bool exportAsAscii = false;
    public bool embedTextures = true;

    /// <summary>
    /// Passed to <see cref="FbxSceneExporter.exportSceneRig"/>. Persisted in UserPreferences.
    /// </summary>
    public bool exportSceneRig = false;

    /// <summary>Optional UIThemeController, resolved at Initialize.</summary>
    public UIThemeController theme;

    Button exportBtn;
    Toggle rigToggle;
    Label statusLabel;

    /// <summary>
    /// Kept so the handler can be detached again; it is set for each export and cleared when it
    /// fires or when the panel is destroyed.
    /// </summary>
    System.Action<bool, string> finishedHandler;

    /// <summary>
    /// Wires the dock subpage elements, the rig toggle and the model/state change handlers.
    /// </summary>
    public void Initialize(UIDocument doc)
    {
        // With no document nothing is wired: no button handler, no toggle and no event
        // subscriptions.
        if (doc == null)
        {
            return;
        }
        // The fallback importer is resolved first so the OnModelLoaded subscription further down
        // also uses it.
        if (modelImporter == null && appManager != null)
        {
            modelImporter = appManager.modelImporter;
        }

        var root = doc.rootVisualElement;
        exportBtn = root.Q<Button>("fbx-export-btn");
        statusLabel = root.Q<Label>("fbx-export-status");
        if (exportBtn != null)
        {
            exportBtn.clicked += OnExportClicked;
        }

        if (theme == null)
        {
            theme = FindObjectOfType<UIThemeController>(true);
        }

        // A stored preference wins over the inspector value, which is passed only as the default.
        exportSceneRig = UserPreferences.GetFbxExportSceneRig(exportSceneRig);
        rigToggle = root.Q<Toggle>("fbx-export-rig-toggle");
        if (rigToggle != null)
        {
            // Setting the restored value without notifying keeps the callback below from writing
            // it straight back to preferences.
            rigToggle.SetValueWithoutNotify(exportSceneRig);
            rigToggle.RegisterValueChangedCallback(evt =>
            {
                exportSceneRig = evt.newValue;
                UserPreferences.SaveFbxExportSceneRig(evt.newValue);
            });
            CheckboxToggle.Attach(rigToggle, theme);
        }

        if (modelImporter != null)
        {
            modelImporter.OnModelLoaded += OnModelLoaded;
        }
        if (appManager != null)
        {
            appManager.OnStateChanged += OnStateChanged;
        }

        // An empty message hides the status label.
        SetStatusLabel("");
        RefreshEnabled();
    }

    void OnDestroy()
    {
        if (modelImporter != null)
        {
            modelImporter.OnModelLoaded -= OnModelLoaded;
        }
        if (appManager != null)
        {
            appManager.OnStateChanged -= OnStateChanged;
        }
        // Detaching here stops the exporter from calling back into a destroyed panel if it
        // finishes later.
        if (exporter != null && finishedHandler != null)
        {
            exporter.OnFinished -= finishedHandler;
            finishedHandler = null;
        }
    }

    void OnModelLoaded(GameObject model)
    {
        RefreshEnabled();
    }

    void OnStateChanged(AppManager.AppState state)
    {
        RefreshEnabled();
    }

    public void OnExportClicked()
    {
        if (exporter == null)
        {
            Report("FBX export is not available (no exporter wired).");
            return;
        }
        if (exporter.isRunning)
        {
            Report("An FBX export is already running.");
            return;
        }

        var model = CurrentModel();
        if (model == null)
        {
            Report("Load a model first.");
            return;
        }

        var start = FolderRouter.Start(FolderPurpose.ExportModel);
        var result = NativeDialogs.SaveFilePanel("Export Model as FBX", start, DefaultName(), "fbx");
        // A null result or an empty name both count as a cancelled dialog.
        if (result == null || string.IsNullOrEmpty(result.Name))
        {
            Report("FBX export cancelled.");
            return;
        }

        var filePath = SaveFileExtension.Ensure(result.Name, "fbx");
        // The chosen path is recorded under the same purpose that Start reads, so the next dialog
        // opens from there.
        FolderRouter.RecordUse(FolderPurpose.ExportModel, filePath);

        // Apply panel options to the worker before starting it.
        exporter.exportAsAscii = exportAsAscii;
        exporter.embedTextures = embedTextures;
        // Vertex merging is forced off for every export.
        exporter.mergeVertices = false;
        exporter.exportSceneRig = exportSceneRig;

        // The lambda captures this export's filePath and unsubscribes itself first, so it runs
        // once per export.
        finishedHandler = (success, message) =>
        {
            if (exporter != null)
            {
                exporter.OnFinished -= finishedHandler;
            }
            finishedHandler = null;
            OnExportFinished(success, message, filePath);
        };
        exporter.OnFinished += finishedHandler;

        Report("Exporting FBX...");
        RefreshEnabled();
        exporter.ExportGameObject(model, filePath);
        // Refreshing again after the call picks up the exporter's running state, which disables
        // the button while it works.
        RefreshEnabled();
    }

    void OnExportFinished(bool success, string message, string path)
    {
        if (success)
        {
            // A missing exporter gives size 0, which DescribeSize turns into "unknown size".
            var size = exporter != null ? exporter.lastFileSize : 0L;
            var sizeNote = DescribeSize(size);
            var file = Path.GetFileName(path);
            var summary = "Exported FBX: " + file + " (" + sizeNote + ")";

            // Append the exporter's rig report when there is one.
            var rigNote = exporter != null ? exporter.lastRigReport : "";
            if (!string.IsNullOrEmpty(rigNote))
            {
                summary += " " + rigNote;
            }

            Report(summary);
            Debug.Log("[FbxExportPanel] Wrote " + path);
        }
        else
        {
            Report("FBX export failed: " + message);
        }
        RefreshEnabled();
    }

    public GameObject CurrentModel()
    {
        // The panel's own importer is preferred; the fallback returns its current model even when
        // that is null.
        if (modelImporter != null && modelImporter.currentModel != null)
        {
            return modelImporter.currentModel;
        }
        if (appManager != null && appManager.modelImporter != null)
        {
            return appManager.modelImporter.currentModel;
        }
        return null;
    }

    public bool HasModel()
    {
        return CurrentModel() != null;
    }

    void RefreshEnabled()
    {
        bool enabled = HasModel() && exporter != null && !exporter.isRunning;
        if (exportBtn != null)
        {
            exportBtn.SetEnabled(enabled);
        }
    }

    /// <summary>
    /// A loaded file such as robot.obj yields "robot_export".
    /// </summary>
    public string DefaultName()
    {
        if (modelImporter != null && !string.IsNullOrEmpty(modelImporter.currentFilePath))
        {
            return Path.GetFileNameWithoutExtension(modelImporter.currentFilePath) + "_export";
        }
        if (appManager != null && !string.IsNullOrEmpty(appManager.currentModelName))
        {
            return MeshGroupExporter.SanitizeFileName(appManager.currentModelName, "model") + "_export";
        }
        return "model_export";
    }

    /// <summary>
    /// Binary units: 1536 gives "1.5 KB", 3145728 gives "3.0 MB", and zero or negative gives
    /// "unknown size".
    /// </summary>
    static string DescribeSize(long bytes)
    {
        if (bytes <= 0)
        {
            return "unknown size";
        }
        if (bytes < 1024)
        {
            return bytes + " B";
        }
        if (bytes < 1024 * 1024)
        {
            return (bytes / 1024f).ToString("0.0") + " KB";
        }
        return (bytes / (1024f * 1024f)).ToString("0.0") + " MB";
    }

    void SetStatusLabel(string message)
    {
        if (statusLabel == null)
        {
            return;
        }
        statusLabel.text = message ?? "";
        statusLabel.style.display = string.IsNullOrEmpty(message) ? DisplayStyle.None : DisplayStyle.Flex;
    }

    /// <summary>
    /// Each message goes to the log, the status bar when one is set, and the dock label.
    /// </summary>
    void Report(string message)
    {
        Debug.Log("[FbxExportPanel] " + message);
        if (statusBar != null)
        {
            statusBar.SetStatus(message);
        }
        SetStatusLabel(message);
    }
}
