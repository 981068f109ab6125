using System.IO;
using UnityEngine;
using UnityEngine.UIElements;
using TriLibCore.SFB;

/// <summary>
/// Transfers paint from an old UV layout onto the loaded model's new UVs.
/// Triggered by the UV Transfer button, which is enabled only while painting.
///
/// Inputs it gathers:
///   - OLD .obj       — the previous UVs  (picked)
///   - painted image  — the texture painted onto the OLD UVs (picked)
///   - NEW .obj       — the current UVs    (defaults to the loaded model when it
///                      is an .obj; otherwise picked)
///
/// The transfer itself is done by the baker.
/// </summary>
public class UVTransferController : MonoBehaviour
{
    public AppManager appManager;
    public UVTransferBaker baker;
    public ModelImporter modelImporter;
    public StatusBarController statusBar;

    private Button transferBtn;

    public void Initialize(UIDocument doc, AppManager app, UVTransferBaker transferBaker, ModelImporter importer)
    {
        appManager = app;
        baker = transferBaker;
        modelImporter = importer;

        var root = doc.rootVisualElement;
        transferBtn = root.Q<Button>("uvtransfer-btn");
        // Subscribed once here; calling Initialize again adds a second handler and starts two
        // transfers per click.
        if (transferBtn != null) transferBtn.clicked += OnClicked;

        if (appManager != null)
        {
            appManager.OnStateChanged += HandleStateChanged;
            // Applies the current state at once, since OnStateChanged only reports later changes.
            HandleStateChanged(appManager.currentState);
        }
    }

    private void OnDestroy()
    {
        if (appManager != null) appManager.OnStateChanged -= HandleStateChanged;
    }

    private void OnClicked()
    {
        BeginTransfer();
    }

    /// <summary>Gather the three inputs and hand them to the baker.</summary>
    public void BeginTransfer()
    {
        if (baker == null)
        {
            Debug.LogWarning("[UVTransferController] No baker assigned.");
            return;
        }

        // A saved model-import entry may be a file or a folder; FolderStart turns a file into its
        // folder.
        var modelStart = FolderStart(FolderRouter.Start(FolderPurpose.ImportModel));
        var imageStart = ImageDialogFolder.Start();

        // 1) the OLD .obj — what the painted texture is keyed to.
        string oldObj = PickFile("Select the OLD UV .obj", ObjFilter(), modelStart);
        // Cancelling any dialog ends the whole transfer without calling the baker.
        if (oldObj == null) return;

        // 2) the texture painted onto the OLD UVs.
        string oldTex = PickFile("Select the texture for the OLD UVs", ImageFilter(), imageStart);
        if (oldTex == null) return;

        // 3) the NEW .obj — the loaded model's UVs when it's an .obj, else pick it.
        string newObj = LoadedObjPath();
        if (newObj == null)
        {
            newObj = PickFile("Select the NEW UV .obj (the loaded layout)", ObjFilter(), modelStart);
            if (newObj == null) return;
        }

        Report("Transferring UVs...");
        baker.Transfer(oldObj, newObj, oldTex);
    }

    /// <summary>The currently-loaded file, when it is an .obj so its UVs can be read.</summary>
    private string LoadedObjPath()
    {
        if (modelImporter == null) return null;
        string path = modelImporter.currentFilePath;
        if (string.IsNullOrEmpty(path)) return null;
        // The extension check ignores case, so "Model.OBJ" also counts.
        if (!path.ToLowerInvariant().EndsWith(".obj")) return null;
        return File.Exists(path) ? path : null;
    }

    private static ExtensionFilter[] ObjFilter()
        => new[] { new ExtensionFilter("Wavefront OBJ", "obj"), new ExtensionFilter("All Files", "*") };

    private static ExtensionFilter[] ImageFilter() => ImageFileExtensions.Filters();

    /// <summary>Picks one file; null on cancel. <paramref name="startDir"/> null lets the OS remember.</summary>
    private static string PickFile(string title, ExtensionFilter[] filters, string startDir)
    {
        var result = NativeDialogs.OpenFilePanel(title, startDir == null ? "" : startDir, filters, false);
        // Cancelled dialogs can return null, an empty list or an entry without data; all three
        // count as cancel.
        if (result == null || result.Count == 0 || !result[0].HasData) return null;
        return result[0].Name;
    }

    /// <summary>Folder of a previously-saved file; otherwise the saved value as it is.</summary>
    private static string FolderStart(string saved)
    {
        // For a saved "C:/art/old.obj" that exists, the dialog opens in "C:/art"; a missing path
        // or a folder is passed through unchanged.
        if (!string.IsNullOrEmpty(saved) && File.Exists(saved))
            return Path.GetDirectoryName(saved);
        return saved;
    }

    private void HandleStateChanged(AppManager.AppState state)
    {
        // The button is usable only in the Painting state; every other state disables it.
        bool editing = state == AppManager.AppState.Painting;
        if (transferBtn == null) return;
        transferBtn.SetEnabled(editing);
        // The "tbtn-disabled" class is toggled alongside SetEnabled so that toolbar styling
        // matches the enabled state.
        if (editing) transferBtn.RemoveFromClassList("tbtn-disabled");
        else transferBtn.AddToClassList("tbtn-disabled");
    }

    private void Report(string msg)
    {
        if (statusBar != null) statusBar.SetStatus(msg);
    }
}
