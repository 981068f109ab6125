/*
 * Loads a reference model file, by a synchronous OBJ importer or an asynchronous TriLib load for
 * other formats, and makes the result the single current reference. Adopting a model first removes
 * the old reference without raising the cleared event. It then scales the model to the app's
 * target height, grounds and centres it, and records the authored and fitted heights with the fit.
 * Finally it passes the root to the ghost renderer and the transfer source. Failures are logged
 * and raised through OnReferenceError.
 */
using System;
using System.IO;
using TriLibCore;
using TriLibCore.SFB;
using UnityEngine;

/// <summary>
/// Loads the reference model (GLB/GLTF/FBX/OBJ) that a Model-mode paint is judged against. The
/// reference is fitted like an imported model (normalised to the app's model height, grounded and
/// centred), captured as the <see cref="ReferenceFit"/> baseline, shown through the ghost renderer
/// and handed to <see cref="ReferenceMeshSource"/> for colour transfer.
/// </summary>
public class ReferenceMeshLoader : MonoBehaviour
{
    [Tooltip("Draws the reference as a see-through ghost.")]
    public ReferenceMeshRenderer ghost;
    [Tooltip("Atlases and indexes the reference's surfaces for transfer brushes.")]
    public ReferenceMeshSource source;
    [Tooltip("Keeps the automatic fit and the user's adjustments.")]
    public ReferenceFit fit;
    [Tooltip("Target height and fit mode the reference is normalised to.")]
    public AppManager appManager;

    public event Action OnReferenceLoaded;
    public event Action OnReferenceCleared;
    public event Action<string> OnReferenceError;

    public GameObject root;
    public string filePath = "";
    public bool isLoading;

    /// <summary>
    /// Extensions are listed without dots because they feed the file-dialog filter; Load checks the
    /// ".obj" case separately.
    /// </summary>
    static readonly string[] Extensions = { "glb", "gltf", "fbx", "obj" };

    public bool HasReference()
    {
        return root != null;
    }

    public string ReferenceFileName()
    {
        return string.IsNullOrEmpty(filePath) ? "" : Path.GetFileName(filePath);
    }

    public void OpenFileDialog()
    {
        ExtensionFilter[] filters = { new ExtensionFilter("3D Models", Extensions), new ExtensionFilter("All Files", new[] { "*" }) };
        var items = NativeDialogs.OpenFilePanel("Load Reference Model", "", filters, false);
        // A cancelled dialog or an empty first entry ends quietly with no error; only the first
        // picked file is used.
        if (items == null || items.Count == 0 || !items[0].HasData) return;
        Load(items[0].Name);
    }

    /// <summary>Loads a reference model file, replacing the current reference once it has loaded.</summary>
    public void Load(string path)
    {
        // While a TriLib load is in flight, further requests are dropped rather than queued, and
        // no error is reported.
        if (isLoading) return;
        if (string.IsNullOrEmpty(path) || !File.Exists(path))
        {
            Error("File not found: " + path);
            return;
        }
        // OBJ files load synchronously, so isLoading is never set on this path; an importer
        // exception becomes an error report and leaves the current reference untouched.
        if (Path.GetExtension(path).Equals(".obj", StringComparison.OrdinalIgnoreCase))
        {
            GameObject obj;
            try
            {
                obj = FastObjImporter.Load(path, null, false);
            }
            catch (Exception e)
            {
                Error(e.Message);
                return;
            }
            Adopt(obj, path);
            return;
        }
        isLoading = true;
        AssetLoaderOptions options = AssetLoader.CreateDefaultLoaderOptions(false, true);
        options.GenerateColliders = false;
        AssetLoader.LoadModelFromFile(
            path,
            null,
            context =>
            {
                // Both callbacks reset the flag so that, after success or failure, the next Load
                // call is accepted again.
                isLoading = false;
                GameObject loaded = context != null ? context.RootGameObject : null;
                if (loaded == null) Error("The file did not contain anything JalnoNor could read.");
                else Adopt(loaded, path);
            },
            null,
            err =>
            {
                isLoading = false;
                Exception inner = err != null ? err.GetInnerException() : null;
                Error(inner != null ? inner.Message : "The reference model could not be read.");
            },
            null,
            options);
    }

    void Adopt(GameObject loaded, string path)
    {
        // Passing false clears the old reference silently, so a replacement raises only
        // OnReferenceLoaded.
        ClearReference(false);
        root = loaded;
        root.name = "Reference: " + Path.GetFileName(path);
        filePath = path;

        // Height is measured before normalising so the fit keeps both values; with no AppManager
        // or a non-positive target, no scaling happens and measured equals authored.
        float authored = ModelPlacement.MeasuredHeight(root);
        if (appManager != null && appManager.targetModelHeight > 0f)
            ModelPlacement.NormalizeToFit(root, appManager.targetModelHeight, appManager.modelFitMode);
        float measured = ModelPlacement.MeasuredHeight(root);
        bool placed = ModelPlacement.GroundAndCenter(root);
        if (fit != null) fit.CaptureBaseline(root.transform, authored, measured, placed);
        if (ghost != null) ghost.Adopt(root);
        if (source != null) source.Build(root);

        Debug.Log("[ReferenceMeshLoader] Loaded " + ReferenceFileName() + " (authored height " + authored.ToString("0.###") + ", fitted " + measured.ToString("0.###") + ").");
        if (OnReferenceLoaded != null) OnReferenceLoaded();
    }

    public void ClearReference()
    {
        ClearReference(true);
    }

    /// <summary>
    /// With no reference this is a no-op, and no cleared event fires.
    /// </summary>
    void ClearReference(bool notify)
    {
        if (root == null) return;
        if (ghost != null) ghost.Forget();
        if (source != null) source.Release();
        Destroy(root);
        // Destroy takes effect later in the frame, so root is nulled at once to make HasReference
        // false immediately.
        root = null;
        filePath = "";
        if (fit != null) fit.Clear();
        if (notify && OnReferenceCleared != null) OnReferenceCleared();
    }

    void Error(string message)
    {
        Debug.LogWarning("[ReferenceMeshLoader] " + message);
        if (OnReferenceError != null) OnReferenceError(message);
    }
}
