/*
 * Steps through the model files that share a folder with the loaded model, loading the previous or
 * next one while keeping the model's rotation and the orbit camera's view. Siblings scans the
 * folder for files whose extension is listed in modelExtensions, sorts them by name and caches the
 * list briefly; CurrentIndex finds the loaded file in it by normalized path. StepBy captures the
 * pose, sets the pending flag and appManager.quietModelSwap, then asks AppManager to load; the
 * importer's loaded or error event clears both, and a successful load restores the captured pose.
 * CanStep, PositionText and BlockedReason report the same checks for display.
 */
using System.Collections.Generic;
using System.IO;
using UnityEngine;

public class ScreenshotModelStepper : MonoBehaviour
{
    /// <summary>
    /// Entries are lowercase with no dot because IsModelFile compares them against a trimmed,
    /// lower-cased extension.
    /// </summary>
    public string[] modelExtensions = new string[12]
    {
        "fbx", "obj", "lwo", "gltf", "glb", "dae", "stl", "ply", "3mf", "usd",
        "usda", "usdc"
    };

    /// <summary>
    /// This and the other pending* pose fields hold what CapturePose recorded until
    /// HandleModelLoaded applies it.
    /// </summary>
    private Quaternion pendingRotation = Quaternion.identity;

    public AppManager appManager;

    public ModelImporter modelImporter;

    public OrbitCamera orbitCamera;

    public StatusBarController statusBar;

    public float rescanSeconds = 2f;

    public bool logSteps = true;

    /// <summary>
    /// True from the start of a stepped load until the importer's loaded or error event; while set,
    /// further steps are refused.
    /// </summary>
    private bool pending;

    private bool pendingView;

    private Vector3 pendingOffset;

    private float pendingDistance;

    private float pendingYaw;

    private float pendingPitch;

    private float pendingOrthoSize;

    /// <summary>
    /// Both Initialize and OnEnable call Subscribe, so this flag keeps the handlers from being
    /// attached twice; an OnEnable that runs while modelImporter is still null subscribes nothing
    /// and Initialize does it later.
    /// </summary>
    private bool subscribed;

    private string cachedFolder;

    private List<string> cachedSiblings;

    private float cachedAt;

    public void Initialize(AppManager app, ModelImporter importer, OrbitCamera camera, StatusBarController bar)
    {
        appManager = app;
        modelImporter = importer;
        orbitCamera = camera;
        statusBar = bar;
        Subscribe();
    }

    private void OnEnable()
    {
        Subscribe();
    }

    private void Subscribe()
    {
        if (!subscribed && !(modelImporter == null))
        {
            modelImporter.OnModelLoaded += HandleModelLoaded;
            modelImporter.OnModelError += HandleModelError;
            subscribed = true;
        }
    }

    private void OnDisable()
    {
        if (subscribed && !(modelImporter == null))
        {
            modelImporter.OnModelLoaded -= HandleModelLoaded;
            modelImporter.OnModelError -= HandleModelError;
            subscribed = false;
        }
    }

    public string CurrentFolder()
    {
        string text = CurrentPath();
        if (string.IsNullOrEmpty(text))
        {
            return "";
        }
        try
        {
            // GetDirectoryName can throw on malformed paths; that case is treated as having no
            // folder.
            return Path.GetDirectoryName(text);
        }
        catch (System.Exception)
        {
            return "";
        }
    }

    public string CurrentPath()
    {
        if (modelImporter == null)
        {
            return "";
        }
        return modelImporter.currentFilePath;
    }

    public List<string> Siblings()
    {
        string text = CurrentFolder();
        float unscaledTime = Time.unscaledTime;
        // A cached list is reused only for the same folder within rescanSeconds of unscaled time;
        // with 2 s, a call 1.5 s after a scan reuses it and one at 2.0 s rescans.
        if (text == cachedFolder && cachedSiblings != null && unscaledTime - cachedAt < rescanSeconds)
        {
            return cachedSiblings;
        }
        List<string> result = ScanFolder(text);
        cachedFolder = text;
        cachedSiblings = result;
        cachedAt = unscaledTime;
        return result;
    }

    /// <summary>
    /// Clearing both fields makes the next Siblings call rescan regardless of elapsed time.
    /// </summary>
    public void InvalidateCache()
    {
        cachedSiblings = null;
        cachedFolder = null;
    }

    private List<string> ScanFolder(string folder)
    {
        List<string> list = new List<string>();
        if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder))
        {
            return list;
        }
        string[] files;
        try
        {
            files = Directory.GetFiles(folder);
        }
        catch (System.Exception ex)
        {
            Debug.LogWarning($"[ScreenshotModelStepper] Could not read {folder}: {ex.Message}");
            return list;
        }
        for (int i = 0; i < files.Length; i++)
        {
            if (IsModelFile(files[i]))
            {
                list.Add(files[i]);
            }
        }
        // Sorting is by file name alone, ordinal and case-insensitive, so "b.obj" comes before
        // "C.fbx".
        list.Sort((string a, string b) => string.Compare(Path.GetFileName(a), Path.GetFileName(b), System.StringComparison.OrdinalIgnoreCase));
        return list;
    }

    private bool IsModelFile(string path)
    {
        string extension = Path.GetExtension(path);
        if (string.IsNullOrEmpty(extension))
        {
            return false;
        }
        // e.g. ".FBX" becomes "fbx" before the lookup.
        extension = extension.TrimStart('.').ToLowerInvariant();
        for (int i = 0; i < modelExtensions.Length; i++)
        {
            if (extension == modelExtensions[i])
            {
                return true;
            }
        }
        return false;
    }

    public int CurrentIndex(List<string> siblings)
    {
        string currentPath = CurrentPath();
        if (siblings == null || string.IsNullOrEmpty(currentPath))
        {
            return -1;
        }
        string text = Normalize(currentPath);
        for (int i = 0; i < siblings.Count; i++)
        {
            // Both sides are normalized and compared case-insensitively, so differing slashes,
            // relative forms or letter case still match.
            if (string.Equals(Normalize(siblings[i]), text, System.StringComparison.OrdinalIgnoreCase))
            {
                return i;
            }
        }
        return -1;
    }

    public static string Normalize(string path)
    {
        if (string.IsNullOrEmpty(path))
        {
            return "";
        }
        try
        {
            // If GetFullPath throws, the original string is kept and only slashes are normalized.
            path = Path.GetFullPath(path);
        }
        catch (System.Exception)
        {
        }
        // e.g. "C:\Models\" becomes "C:/Models".
        return path.Replace('\\', '/').TrimEnd('/');
    }

    public bool CanStep()
    {
        if (modelImporter == null || modelImporter.isLoading || pending)
        {
            return false;
        }
        List<string> siblings = Siblings();
        // Stepping needs at least two model files in the folder.
        if (siblings.Count <= 1)
        {
            return false;
        }
        return CurrentIndex(siblings) >= 0;
    }

    public string PositionText()
    {
        List<string> siblings = Siblings();
        int num = CurrentIndex(siblings);
        if (num < 0)
        {
            return "";
        }
        return (num + 1) + " of " + siblings.Count;
    }

    /// <summary>
    /// Returns a message for the first failing condition, or "" when stepping is possible; unlike
    /// CanStep it does not consider whether a load is in progress.
    /// </summary>
    public string BlockedReason()
    {
        if (modelImporter == null || appManager == null)
        {
            return "Model stepping is not wired up.";
        }
        if (modelImporter.currentModel == null)
        {
            return "No model loaded.";
        }
        string text = CurrentPath();
        if (string.IsNullOrEmpty(text))
        {
            return "This model has no file on disk (project or primitive) - Import a model file to step.";
        }
        string text2 = CurrentFolder();
        if (string.IsNullOrEmpty(text2) || !Directory.Exists(text2))
        {
            return "That model's folder is gone: " + text2;
        }
        List<string> siblings = Siblings();
        if (CurrentIndex(siblings) < 0)
        {
            return "Cannot see " + Path.GetFileName(text) + " in its own folder.";
        }
        if (siblings.Count < 2)
        {
            return "Only model in " + new DirectoryInfo(text2).Name + ".";
        }
        return "";
    }

    public void StepPrevious()
    {
        StepBy(-1);
    }

    public void StepNext()
    {
        StepBy(1);
    }

    public bool StepBy(int direction)
    {
        if (direction == 0)
        {
            return false;
        }
        if (appManager == null || modelImporter == null)
        {
            Report("Cannot step models: the stepper is not wired up.");
            return false;
        }
        if (modelImporter.isLoading || pending)
        {
            Report("Still loading - one model at a time.");
            return false;
        }
        List<string> list = Siblings();
        if (list.Count == 0)
        {
            Report("No other models here - the current model was not loaded from a folder.");
            return false;
        }
        int num = CurrentIndex(list);
        if (num < 0)
        {
            Report("Cannot find the current model in its folder.");
            return false;
        }
        if (list.Count < 2)
        {
            Report("This is the only model in " + Path.GetFileName(CurrentFolder()) + ".");
            return false;
        }
        // Modulo binds tighter than addition, so this is num + (direction % count) + count, kept
        // non-negative before the final wrap; with five files, index 0 and direction -1 give 4,
        // and index 4 with direction 1 gives 0.
        int index = (num + direction % list.Count + list.Count) % list.Count;
        string text = list[index];
        // The pose must be captured before the load replaces the current model.
        CapturePose();
        pending = true;
        // Set before the load call so it is in effect during the load; the event handlers clear
        // it.
        appManager.quietModelSwap = true;
        if (logSteps)
        {
            Debug.Log($"[ScreenshotModelStepper] Quiet swap {num + 1} -> {index + 1} of {list.Count}: {Path.GetFileName(text)}");
        }
        Report("Loading " + Path.GetFileNameWithoutExtension(text) + "  (" + (index + 1) + " of " + list.Count + ")");
        appManager.LoadModelFromPath(text);
        // If the call returned with the importer not loading and no event having cleared pending,
        // the flags are reset here so later steps are not blocked.
        if (pending && !modelImporter.isLoading)
        {
            pending = false;
            appManager.quietModelSwap = false;
        }
        return true;
    }

    private void CapturePose()
    {
        GameObject gameObject = ((modelImporter != null) ? modelImporter.currentModel : null);
        pendingRotation = ((gameObject != null) ? gameObject.transform.rotation : Quaternion.identity);
        pendingView = false;
        if (orbitCamera != null)
        {
            // pendingView records whether GetViewState produced a view; HandleModelLoaded restores
            // the camera only when it did.
            pendingView = orbitCamera.GetViewState(out pendingOffset, out pendingDistance, out pendingYaw, out pendingPitch);
            pendingOrthoSize = orbitCamera.GetOrthoSize();
        }
    }

    private void HandleModelError(string message)
    {
        if (pending)
        {
            pending = false;
            if (appManager != null)
            {
                appManager.quietModelSwap = false;
            }
        }
    }

    private void HandleModelLoaded(GameObject model)
    {
        // Loads that this stepper did not start are ignored.
        if (!pending)
        {
            return;
        }
        pending = false;
        if (appManager != null)
        {
            appManager.quietModelSwap = false;
        }
        // The loaded file may sit in another folder, so the next Siblings call rescans.
        InvalidateCache();
        if (!(model == null))
        {
            // Rotation is applied before grounding and centring so those work on the restored
            // orientation.
            model.transform.rotation = pendingRotation;
            if (appManager != null)
            {
                appManager.GroundAndCenterCurrentModel();
            }
            if (orbitCamera != null && pendingView)
            {
                orbitCamera.SetViewState(pendingOffset, pendingDistance, pendingYaw, pendingPitch);
                // Ortho size is restored only when a positive value was captured.
                if (pendingOrthoSize > 0f)
                {
                    orbitCamera.SetOrthoSize(pendingOrthoSize);
                }
            }
            if (logSteps)
            {
                Debug.Log("[ScreenshotModelStepper] Swapped in " + Path.GetFileName((modelImporter != null) ? modelImporter.currentFilePath : "") + " at the previous rotation; camera unchanged.");
            }
        }
    }

    /// <summary>
    /// Messages go to the status bar when one is set, otherwise to the Unity log.
    /// </summary>
    private void Report(string message)
    {
        if (statusBar != null)
        {
            statusBar.SetStatus(message);
        }
        else
        {
            Debug.Log("[ScreenshotModelStepper] " + message);
        }
    }
}
