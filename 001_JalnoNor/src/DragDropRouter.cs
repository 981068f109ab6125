using System;
using System.IO;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

/// <summary>
/// Runtime drag-and-drop router.
/// <para/>
/// Subscribes to <see cref="CWDragDropReceiver.Instance"/> and routes each dropped path by
/// extension. Folders and zip archives go through <see cref="MaterialFolderImporter.ImportPath"/>
/// (first one wins). Models go through <see cref="AppManager.LoadModelFromPath"/> (first one wins).
/// Images go through <see cref="ReferenceImageController.LoadReferenceFromFile"/>, placed at the
/// drop point with a small cascade between successive files. An image dropped on the UV display
/// while the UV panel is open is only logged as a possible alternate texture.
/// <para/>
/// Screen coordinates: the cursor position is read via the Input System (bottom-left-origin
/// Unity screen pixels) the same frame the drop arrives. When it is used to place a reference
/// image it is flipped to a top-left origin and converted to UI Toolkit panel-local space via
/// <see cref="RuntimePanelUtils.ScreenToPanel"/>. The UV-pane hit-test compares that panel-local
/// position against the UV display element's world bound, so both share one coordinate space.
/// </summary>
public class DragDropRouter : MonoBehaviour
{
    [Header("Wiring")]
    [Tooltip("The app manager providing LoadModelFromPath.")]
    public AppManager appManager;
    [Tooltip("The reference image controller providing LoadReferenceFromFile / PlaceWindowAtPanelPoint.")]
    public ReferenceImageController referenceImages;
    [Tooltip("The UV preview panel controller (used to test whether the UV pane is open).")]
    public UVPreviewController uvPreview;
    [Tooltip("The shared UIDocument the UV pane lives in (used to convert the drop point to panel space).")]
    public UIDocument uiDocument;
    [Tooltip("Name of the UI Toolkit element that displays the UV map.")]
    public string uvDisplayElementName = "uv-display";

    [Header("Extension Routing")]
    [Tooltip("Lowercase extensions (no dot) treated as models and loaded through LoadModelFromPath.")]
    public string[] modelExtensions = new string[] { "fbx", "obj", "lwo", "gltf", "glb", "dae", "stl", "ply", "3mf", "usd", "usda", "usdc" };
    [Tooltip("Lowercase extensions (no dot) treated as reference images and placed at the drop point.")]
    public string[] imageExtensions = ImageFileExtensions.All;

    [Header("Behaviour")]
    [Tooltip("Screen-pixel offset applied between successive images from the same drag so multiple " +
             "files don't stack perfectly on the same spot.")]
    public float multiImageCascadePx = 32f;
    public ClipboardStarterController clipboardStarter;
    public MaterialFolderImporter materialFolderImporter;

    private bool subscribed;
    private bool dropBatchHasModel;
    private bool dropMadePlane;

    private void Update()
    {
        // CWDragDropReceiver.Instance may not exist yet, so subscribe lazily here until it
        // becomes available.
        if (!subscribed && CWDragDropReceiver.Instance != null)
        {
            CWDragDropReceiver.Instance.FilesDropped += OnFilesDropped;
            subscribed = true;
            Debug.Log("[DragDropRouter] Subscribed to drag-and-drop receiver.");
        }
    }

    private void OnDestroy()
    {
        // The handler is only removed if it was added and the receiver still exists.
        if (subscribed && CWDragDropReceiver.Instance != null)
            CWDragDropReceiver.Instance.FilesDropped -= OnFilesDropped;
        subscribed = false;
    }

    /// <summary>
    /// Entry point bound to <see cref="CWDragDropReceiver.FilesDropped"/>. Splits a drop into
    /// materials (first one wins), models (first one wins and replaces the current model) and
    /// images (cascaded), then logs anything that doesn't match any known set.
    /// </summary>
    public void OnFilesDropped(string[] paths)
    {
        if (paths == null || paths.Length == 0) return;

        // Sampled once per drop batch; every image in the batch shares the same starting point
        // (then each one after the first gets nudged by multiImageCascadePx).
        Vector2 dropScreen = GetCursorScreenPosition();

        bool modelLoaded = false;
        bool materialImported = false;
        int imageIndex = 0;

        // This is computed for the whole batch before the loop. An image listed before a model
        // still knows a model is coming, and skips the clipboard-plane route.
        dropBatchHasModel = BatchContainsModel(paths);
        dropMadePlane = false;

        for (int i = 0; i < paths.Length; i++)
        {
            string path = paths[i];
            if (string.IsNullOrEmpty(path)) continue;

            string ext = GetExtension(path);

            // A directory check comes before the extension check, so a folder whose name ends in a
            // model or image extension is still treated as material.
            if (Directory.Exists(path) || ext == "zip")
            {
                if (!materialImported)
                {
                    if (materialFolderImporter != null)
                    {
                        // The flag is set only when an importer is present. With none wired, each
                        // later folder or zip also logs a warning.
                        materialImported = true;
                        materialFolderImporter.ImportPath(path);
                    }
                    else
                        Debug.LogWarning("[DragDropRouter] No MaterialFolderImporter wired; cannot import the dropped material: " + path);
                }
                else
                    Debug.Log("[DragDropRouter] Only the first material in a drop is imported. Ignored: " + path);
                continue;
            }

            // usdz packages are not supported; reject them here with a clear instruction
            // instead of letting them fall through to the generic model branch.
            if (ext == "usdz")
            {
                Debug.LogWarning("[DragDropRouter] USDZ packages are not supported yet. " +
                    "Export the model as .usd, .usda, or .usdc and drop that file: " + path);
                OpenImportConsoleWarnings();
                continue;
            }

            if (IsIn(ext, modelExtensions))
            {
                if (!modelLoaded)
                {
                    // The flag is set even when appManager is missing, so only one warning is
                    // logged per drop.
                    modelLoaded = true;
                    if (appManager != null)
                    {
                        // Drag-and-drop is an explicit per-file load, so re-prompt for
                        // resolution on this load.
                        appManager.askResolutionOnNextLoad = true;
                        appManager.LoadModelFromPath(path);
                    }
                    else
                        Debug.LogWarning("[DragDropRouter] No AppManager wired; cannot load model.");
                }
                // Subsequent model files in the same drop are ignored (first one wins).
                continue;
            }

            if (IsIn(ext, imageExtensions))
            {
                // Offsets are in bottom-left-origin screen pixels. The third image (index 2) at 32
                // px moves +64 x and -64 y, that is, right and down on screen.
                Vector2 offsetScreen = dropScreen + new Vector2(
                    multiImageCascadePx * imageIndex,
                    -multiImageCascadePx * imageIndex);
                HandleImageDrop(path, offsetScreen);
                imageIndex++;
                continue;
            }

            Debug.Log("[DragDropRouter] Ignoring unsupported file: " + path);
        }
    }

    /// <summary>Open the Console scoped to Warnings (the useful severity for an import the user
    /// is about to retry). Used by the usdz path.</summary>
    private void OpenImportConsoleWarnings()
    {
        ConsoleWindowController consoleWindow = UnityEngine.Object.FindObjectOfType<ConsoleWindowController>(true);
        if (consoleWindow == null) return;
        consoleWindow.SetFilter(ConsoleSeverityFilter.Warning);
        consoleWindow.Open();
    }

    private bool BatchContainsModel(string[] paths)
    {
        for (int i = 0; i < paths.Length; i++)
        {
            if (string.IsNullOrEmpty(paths[i])) continue;
            if (IsIn(GetExtension(paths[i]), modelExtensions)) return true;
            if (Directory.Exists(paths[i])) return true;
            if (GetExtension(paths[i]) == "zip") return true;
        }
        return false;
    }

    private void HandleImageDrop(string path, Vector2 screenPos)
    {
        // The clipboard plane is used only when no model is in the scene or in this drop, and only
        // once per drop. Later images fall through to reference windows.
        if (clipboardStarter != null &&
            !dropBatchHasModel &&
            !dropMadePlane &&
            !clipboardStarter.SceneHasModel() &&
            clipboardStarter.RouteImage(path))
        {
            dropMadePlane = true;
            return;
        }

        IPanel panel = uiDocument != null && uiDocument.rootVisualElement != null
            ? uiDocument.rootVisualElement.panel
            : null;

        // Without a panel, the image is still loaded as a reference. It is just not positioned and
        // the UV test is skipped.
        Vector2 panelPos = Vector2.zero;
        bool havePanel = panel != null;
        if (havePanel)
            panelPos = RuntimePanelUtils.ScreenToPanel(panel, new Vector2(screenPos.x, Screen.height - screenPos.y));

        if (havePanel && IsUVPanelOpen() && IsPointInUVMap(panelPos))
        {
            Debug.Log("Alternate texture? " + path);
            return;
        }

        if (referenceImages == null)
        {
            Debug.LogWarning("[DragDropRouter] No ReferenceImageController wired; cannot load reference image.");
            return;
        }

        ReferenceImageWindow window = referenceImages.LoadReferenceFromFile(path);
        if (window == null) return;

        if (havePanel)
            referenceImages.PlaceWindowAtPanelPoint(window, panelPos);
    }

    private bool IsUVPanelOpen()
    {
        // The controller's flag takes precedence. The resolved display style of the uv-panel
        // element is only a fallback.
        if (uvPreview != null) return uvPreview.isVisible;
        VisualElement root = QueryRoot("uv-panel");
        return root != null && root.resolvedStyle.display != DisplayStyle.None;
    }

    private bool IsPointInUVMap(Vector2 panelPos)
    {
        VisualElement uvDisplay = QueryRoot(uvDisplayElementName);
        if (uvDisplay == null) return false;
        Rect bounds = uvDisplay.worldBound;
        // A zero-size bound means the element is not laid out yet, so nothing counts as inside it.
        if (bounds.width <= 0f || bounds.height <= 0f) return false;
        return bounds.Contains(panelPos);
    }

    private VisualElement QueryRoot(string elementName)
    {
        if (uiDocument == null || uiDocument.rootVisualElement == null) return null;
        return uiDocument.rootVisualElement.Q<VisualElement>(elementName);
    }

    /// <summary>
    /// Current cursor position in Unity screen pixels (bottom-left origin), read through the
    /// Input System: the mouse first, then any pointer, else the screen centre. Sampled on the
    /// main thread the same frame the drop is dispatched, so it still reflects the drop point.
    /// </summary>
    private Vector2 GetCursorScreenPosition()
    {
        if (Mouse.current != null)
            return Mouse.current.position.ReadValue();
        if (Pointer.current != null)
            return Pointer.current.position.ReadValue();
        return new Vector2(Screen.width * 0.5f, Screen.height * 0.5f);
    }

    private static string GetExtension(string path)
    {
        string ext = Path.GetExtension(path);
        if (string.IsNullOrEmpty(ext)) return "";
        // The dot is removed and the result lowercased so it matches the dotless lowercase lists.
        // A path without an extension yields an empty string, which never matches.
        return ext.TrimStart('.').ToLowerInvariant();
    }

    private static bool IsIn(string ext, string[] set)
    {
        // The match is exact and ordinal against the lists, so entries must be lowercase without a
        // dot.
        if (string.IsNullOrEmpty(ext) || set == null) return false;
        for (int i = 0; i < set.Length; i++)
            if (ext == set[i]) return true;
        return false;
    }
}
