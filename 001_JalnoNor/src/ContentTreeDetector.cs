using System.IO;
using UnityEngine;

/// <summary>
/// Static "this came out of that application" awareness: finds the content
/// tree a model file lives in (LightWave, Maya, 3ds Max or Modo — see
/// <see cref="ContentTreeRules"/>) and exposes the folder each file purpose
/// resolves to in that tree.
///
/// Scope is per loaded model, never global: <see cref="kind"/> and the
/// resolved folders are those of <b>the model currently loaded</b>, and a
/// refresh re-detects against the new model the moment it changes — no tree at
/// all when nothing is loaded or the model lives outside any content tree.
/// </summary>
public class ContentTreeDetector : MonoBehaviour
{
    /// <summary>The scene's singleton, created on demand (with DontDestroyOnLoad)
    /// so the answers survive scene loads.</summary>
    public static ContentTreeDetector instance;

    public ContentTreeKind kind;
    public string root = "";
    public string detectedFrom = "";

    public string importModelFolder = "";
    public string importTextureFolder = "";
    public string exportModelFolder = "";
    public string exportTextureFolder = "";
    public string projectFolder = "";

    public void Awake()
    {
        // The most recent component to wake becomes the instance, replacing any earlier one.
        instance = this;
    }

    /// <summary>Creates the detector after the scene loads when none exists yet.</summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
    public static void Bootstrap()
    {
        // Runs after the first scene loads, so a detector placed in that scene is found and no
        // second one is made.
        if (Instance() != null) return;

        var go = new GameObject("ContentTreeDetector");
        instance = go.AddComponent<ContentTreeDetector>();
        // Kept across scene loads so the instance stays valid.
        DontDestroyOnLoad(go);
    }

    /// <summary>Re-detects from the currently loaded model (via the model
    /// importer), falling back to the project LWO path.</summary>
    public void Refresh()
    {
        DetectFrom(CurrentModelPath());
    }

    /// <summary>Re-detects from an explicit model path (a file, or a folder to
    /// start the walk at). An empty/absent path clears the detection — a scene
    /// with no loaded model has no content tree to offer.</summary>
    public void DetectFrom(string modelPath)
    {
        ContentTreeKind detectedKind;
        // An empty path gives kind None and a null root, so every resolved folder below becomes
        // "".
        string detectedRoot = ContentTreeRules.FindRoot(modelPath, out detectedKind);
        kind = detectedKind;
        root = string.IsNullOrEmpty(detectedRoot) ? "" : detectedRoot;
        // Records the path these answers came from; EnsureFresh compares against it to skip repeat
        // walks.
        detectedFrom = string.IsNullOrEmpty(modelPath) ? "" : modelPath;

        importModelFolder = Resolve(FolderPurpose.ImportModel);
        importTextureFolder = Resolve(FolderPurpose.ImportTexture);
        exportModelFolder = Resolve(FolderPurpose.ExportModel);
        exportTextureFolder = Resolve(FolderPurpose.ExportTexture);
        projectFolder = Resolve(FolderPurpose.Project);
    }

    /// <summary>Refreshes only when the loaded model is NOT the one the current
    /// answers describe — cheap enough for the file-dialog opening path to run
    /// on every invocation, so sequential dialogs always start at the model at
    /// hand rather than a tree detected earlier.</summary>
    public void EnsureFresh()
    {
        // The ?? "" makes "no model" equal to the "" stored by DetectFrom, so it does not
        // re-detect every time.
        string path = CurrentModelPath() ?? "";
        // The comparison is ordinal, so a path that differs only in case still triggers a fresh
        // walk.
        if (string.Equals(path, detectedFrom, System.StringComparison.Ordinal)) return;
        DetectFrom(path);
    }

    /// <summary>The resolved folder for a purpose in the currently loaded
    /// model's content tree ("" when that purpose has no folder in the tree,
    /// or the model lives in none).</summary>
    public string FolderFor(FolderPurpose purpose)
    {
        // Every lookup first makes sure the answers belong to the model loaded now.
        EnsureFresh();
        switch (purpose)
        {
            case FolderPurpose.ImportModel: return importModelFolder;
            case FolderPurpose.ImportTexture: return importTextureFolder;
            case FolderPurpose.ExportModel: return exportModelFolder;
            case FolderPurpose.ExportTexture: return exportTextureFolder;
            case FolderPurpose.Project: return projectFolder;
            default: return "";
        }
    }

    public static string Detected(FolderPurpose purpose)
    {
        var detector = Instance();
        return detector == null ? "" : detector.FolderFor(purpose);
    }

    public static ContentTreeDetector Instance()
    {
        if (instance != null) return instance;
        // Falls back to a scene search when Awake has not yet run or the instance was destroyed.
        instance = FindObjectOfType<ContentTreeDetector>();
        return instance;
    }

    /// <summary>Human-readable "X project at Y" line for the UI.</summary>
    public string Describe()
    {
        return (kind == ContentTreeKind.None || string.IsNullOrEmpty(root))
            ? "no content tree"
            : ContentTreeRules.DisplayName(kind) + " project at " + root;
    }

    /// <summary>The loaded model's source path: the model importer's
    /// currentFilePath, falling back to the project LWO path.</summary>
    string CurrentModelPath()
    {
        var importer = ImageDialogFolder.CurrentModelImporter();
        if (importer != null && !string.IsNullOrEmpty(importer.currentFilePath))
            return importer.currentFilePath;

        // May itself be empty, which leaves no content tree.
        return LwoContentSource.projectLwoPath;
    }

    string Resolve(FolderPurpose purpose)
    {
        return ContentTreeRules.Subfolder(root, kind, purpose);
    }
}

/// <summary>
/// Rules for content tree detection: which files and folders mark a content
/// tree root (and in what precedence), which subfolders each application lays
/// out, and how a file is mapped up to its tree root.
/// </summary>
public static class ContentTreeRules
{
    /// <summary>Maya's classic project file: a file named exactly this.</summary>
    public const string MayaMarker = "workspace.mel";

    /// <summary>Modo's project marker: a FILE named ".luxproject".</summary>
    public const string ModoMarker = ".luxproject";

    /// <summary>Maximum folders walked up before giving up.</summary>
    public const int MaxWalkDepth = 24;

    /// <summary>
    /// Walks up from a file path (or directly from a folder path) to the nearest
    /// content tree root, applying this precedence: root markers first —
    /// 1) a folder containing Maya's workspace.mel, 2) a folder containing
    /// Modo's .luxproject, 3) LightWave's Objects + Images + Scenes trio; then
    /// 4) a folder containing both scenes and sceneassets, treated as 3ds Max.
    /// Because the walk is nearest-first from the model, a nested structure
    /// resolves to its INNERMOST root.
    ///
    /// Never throws; unreadable/invalid paths simply yield no root.
    /// </summary>
    public static string FindRoot(string filePath, out ContentTreeKind kind)
    {
        kind = ContentTreeKind.None;
        if (string.IsNullOrEmpty(filePath)) return null;

        try
        {
            // A folder starts the walk itself; a file starts at the folder that contains it.
            string start = Directory.Exists(filePath)
                ? Path.GetFullPath(filePath)
                : Path.GetDirectoryName(Path.GetFullPath(filePath));

            string current = start;
            // The depth cap bounds the walk on very deep paths and on any loop through links.
            for (int depth = 0; depth < MaxWalkDepth && !string.IsNullOrEmpty(current); depth++)
            {
                var dir = new DirectoryInfo(current);
                if (!dir.Exists) return null;   // the walk left the filesystem

                ContentTreeKind found = KindAt(dir);
                if (found != ContentTreeKind.None)
                {
                    kind = found;
                    return dir.FullName;
                }

                DirectoryInfo parent = dir.Parent;
                // Stops when the parent is missing or the same as the folder, which happens only
                // at the filesystem root.
                if (parent == null || string.Equals(parent.FullName, dir.FullName, System.StringComparison.OrdinalIgnoreCase))
                    break;   // reached the filesystem root

                current = parent.FullName;
            }
        }
        catch (System.Exception)
        {
            return null;   // never throw into the importer-setup path
        }

        return null;
    }

    /// <summary>
    /// The content tree a FOLDER is the root of, by exactly the
    /// <see cref="FindRoot"/> markers (and in exactly the same precedence);
    /// only the folder itself is tested, never its parents.
    /// </summary>
    public static ContentTreeKind KindAt(string folder)
    {
        if (string.IsNullOrEmpty(folder)) return ContentTreeKind.None;
        try
        {
            var info = new DirectoryInfo(folder);
            return info.Exists ? KindAt(info) : ContentTreeKind.None;
        }
        catch (System.Exception)
        {
            return ContentTreeKind.None;
        }
    }

    /// <summary>
    /// The root-level content-tree markers — the SAME marker tests
    /// <see cref="FindRoot"/> walks with.
    /// </summary>
    private static ContentTreeKind KindAt(DirectoryInfo info)
    {
        // The checks run in order, so a folder that holds both markers counts as Maya: the marker
        // files come before the folder layouts.
        if (HasFile(info, MayaMarker)) return ContentTreeKind.Maya;
        if (HasFile(info, ModoMarker)) return ContentTreeKind.Modo;
        if (HasAll(info, "Objects", "Images", "Scenes")) return ContentTreeKind.LightWave;
        // The null third name makes this a two-folder check.
        if (HasAll(info, "scenes", "sceneassets", null)) return ContentTreeKind.Max;
        return ContentTreeKind.None;
    }

    /// <summary>
    /// The subfolder of a tree root a purpose resolves to, or "" when no
    /// candidate folder exists — callers fall through to their defaults.
    /// <para>3ds Max (candidates tried in order): model imports prefer import,
    /// else scenes; model exports prefer export, else scenes; textures prefer
    /// sceneassets/images, else sceneassets, else downloads.</para>
    /// </summary>
    public static string Subfolder(string root, ContentTreeKind kind, FolderPurpose purpose)
    {
        if (string.IsNullOrEmpty(root) || kind == ContentTreeKind.None) return "";

        var candidates = CandidateNames(kind, purpose);
        if (candidates == null) return "";

        for (int i = 0; i < candidates.Length; i++)
        {
            // The first candidate folder that exists wins, so later names only count when the
            // earlier ones are missing.
            string found = ChildFolder(root, candidates[i]);
            if (!string.IsNullOrEmpty(found)) return found;
        }

        return "";
    }

    /// <summary>
    /// The relative folder names a tree kind uses for a purpose, IN PREFERENCE
    /// ORDER (first that EXISTS wins); null for an unknown kind.
    /// LightWave's Objects/Images/Scenes; Maya's data/assets/scenes,
    /// sourceimages and scenes; 3ds Max's import/export/sceneassets layout with
    /// scenes and downloads fallbacks; Modo's Assets/Meshes/Scenes,
    /// Images/Textures and Scenes.
    /// </summary>
    public static string[] CandidateNames(ContentTreeKind kind, FolderPurpose purpose)
    {
        bool modelish = purpose == FolderPurpose.ImportModel || purpose == FolderPurpose.ExportModel;
        bool textureish = purpose == FolderPurpose.ImportTexture || purpose == FolderPurpose.ExportTexture;

        if (kind == ContentTreeKind.LightWave)
        {
            if (modelish) return new[] { "Objects" };
            if (textureish) return new[] { "Images" };
            return new[] { "Scenes" };
        }

        if (kind == ContentTreeKind.Maya)
        {
            if (modelish) return new[] { "data", "assets", "scenes" };
            if (textureish) return new[] { "sourceimages" };
            return new[] { "scenes" };
        }

        if (kind == ContentTreeKind.Max)
        {
            // Imports and exports split here only for 3ds Max; every other kind uses one list for
            // both model purposes.
            if (purpose == FolderPurpose.ImportModel) return new[] { "import", "scenes" };
            if (purpose == FolderPurpose.ExportModel) return new[] { "export", "scenes" };
            if (textureish) return new[] { "sceneassets/images", "sceneassets", "downloads" };
            return new[] { "scenes" };
        }

        if (kind == ContentTreeKind.Modo)
        {
            if (modelish) return new[] { "Assets", "Meshes", "Scenes" };
            if (textureish) return new[] { "Images", "Textures" };
            return new[] { "Scenes" };
        }

        return null;
    }

    /// <summary>Human-readable tree name for labels/logs.</summary>
    public static string DisplayName(ContentTreeKind kind)
    {
        switch (kind)
        {
            case ContentTreeKind.LightWave: return "LightWave";
            case ContentTreeKind.Maya: return "Maya";
            case ContentTreeKind.Max: return "3ds Max";
            case ContentTreeKind.Modo: return "Modo";
            default: return "none";
        }
    }

    /// <summary>
    /// Resolves a possibly multi-segment relative name ("sceneassets/images")
    /// under <paramref name="parent"/>, child names case-insensitively; "" when
    /// any segment is missing. Never throws.
    /// </summary>
    public static string ChildFolder(string parent, string relative)
    {
        if (string.IsNullOrEmpty(parent) || string.IsNullOrEmpty(relative)) return "";

        try
        {
            string current = parent;
            string[] parts = relative.Split('/');
            for (int i = 0; i < parts.Length; i++)
            {
                // Skips empty segments, so "a//b" or a trailing "/" still resolves.
                if (string.IsNullOrEmpty(parts[i])) continue;

                var dir = new DirectoryInfo(current);
                if (!dir.Exists) return "";

                string next = null;
                DirectoryInfo[] children = dir.GetDirectories();
                for (int c = 0; c < children.Length; c++)
                {
                    // The match ignores case, so "images" finds "Images" even on a case-sensitive
                    // filesystem; on a case-sensitive filesystem the first child in listing order
                    // wins.
                    if (string.Equals(children[c].Name, parts[i], System.StringComparison.OrdinalIgnoreCase))
                    {
                        next = children[c].FullName;
                        break;
                    }
                }

                if (next == null) return "";
                current = next;
            }

            return current;
        }
        catch (System.Exception)
        {
            return "";
        }
    }

    /// <summary>Case-insensitive existence of a file directly in a folder.</summary>
    private static bool HasFile(DirectoryInfo info, string name)
    {
        try
        {
            // Lists the folder and compares the names itself, so the match ignores case the same
            // way on every filesystem.
            FileInfo[] files = info.GetFiles();
            for (int i = 0; i < files.Length; i++)
            {
                if (string.Equals(files[i].Name, name, System.StringComparison.OrdinalIgnoreCase))
                    return true;
            }
        }
        catch (System.Exception)
        {
            // An unreadable folder counts as having no marker, so the walk moves on to the parent.
            return false;
        }

        return false;
    }

    /// <summary>True when every named child folder exists (a null third name
    /// means a pair, not a trio).</summary>
    private static bool HasAll(DirectoryInfo info, string a, string b, string c)
    {
        if (a != null && string.IsNullOrEmpty(ChildFolder(info.FullName, a))) return false;
        if (b != null && string.IsNullOrEmpty(ChildFolder(info.FullName, b))) return false;
        if (c != null && string.IsNullOrEmpty(ChildFolder(info.FullName, c))) return false;
        return true;
    }
}
