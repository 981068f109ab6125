/*
 * Runs the notes tool on top of a UI Toolkit document. Initialize finds an overlay host, hands
 * itself and the store to the pointer layer, marker layer, badge, option bar and list window, and
 * subscribes to the store's events. Store changes then flow through HandleStoreChanged into
 * SyncWindows, which keeps a dictionary of NoteWindow components, each on its own child
 * GameObject, in step with store.items. The camera, model and raycast helpers let the layers turn
 * screen points and model-local anchors into positions in layer space. Nothing happens in
 * SyncWindows until Initialize has finished.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

public class NotesController : MonoBehaviour
{
    public UIDocument uiDocument;
    public NotesStore store;
    public OrbitCamera orbitCamera;
    public Camera viewCamera;
    public ModelImporter modelImporter;
    public SubmeshVisibilityController submeshVisibility;
    public ToolsPanel toolsPanel;
    public NotesPointerLayer pointerLayer;
    public NotesMarkerLayer markerLayer;
    public NotesBadge badge;
    public NotesOptionBar optionBar;
    public NotesListWindow listWindow;
    VisualElement host;
    VisualElement appRoot; // whole document - the list window's safe-area clamp
    /// <summary>
    /// Set only at the end of a successful Initialize. It makes Initialize run once and gates
    /// SyncWindows.
    /// </summary>
    bool built;

    public bool IsActive { get; private set; }
    /// One window per note, keyed by note id.
    readonly Dictionary<int, NoteWindow> windows = new Dictionary<int, NoteWindow>();

    public void Initialize(UIDocument doc)
    {
        // A second run would subscribe HandleStoreChanged again, and every store change would then
        // sync twice.
        if (built)
        {
            return;
        }

        // A null argument keeps whatever uiDocument was already assigned.
        if (doc != null)
        {
            uiDocument = doc;
        }
        if (uiDocument == null || uiDocument.rootVisualElement == null)
        {
            return;
        }

        var root = uiDocument.rootVisualElement;
        // Fallback chain: the element named viewport-overlay, then the one named app, then the
        // document root itself.
        host = root.Q("viewport-overlay") ?? root.Q("app") ?? root;
        // Q(null, "app") matches by USS class, so a class of app wins over a name of app.
        appRoot = root.Q(null, "app") ?? root.Q("app") ?? root;
        if (pointerLayer != null)
        {
            pointerLayer.controller = this;
            pointerLayer.store = store;
            pointerLayer.Initialize(host);
        }
        if (markerLayer != null)
        {
            markerLayer.controller = this;
            markerLayer.store = store;
            markerLayer.Initialize(host);
        }
        if (badge != null)
        {
            badge.controller = this;
            badge.store = store;
            badge.Initialize(host);
        }
        if (optionBar != null)
        {
            optionBar.controller = this;
            // The option bar starts hidden and only SetActive(true) shows it.
            optionBar.SetVisible(false);
        }
        if (listWindow != null)
        {
            listWindow.controller = this;
            listWindow.store = store;
            listWindow.Initialize(host, appRoot);
        }
        if (store != null)
        {
            store.OnChanged += HandleStoreChanged;
            store.OnNoteEdited += HandleNoteEdited;
        }

        // This must be set before SyncWindows, which returns early while built is false.
        built = true;
        SyncWindows();
    }

    public VisualElement OverlayHost() { return host; }

    void OnDestroy()
    {
        if (store != null)
        {
            store.OnChanged -= HandleStoreChanged;
            store.OnNoteEdited -= HandleNoteEdited;
        }
    }

    /// <summary>
    /// The badge is left alone here, so it stays visible while the tool is off. Turning on doesn't
    /// reopen the list window; only turning off closes it.
    /// </summary>
    public void SetActive(bool on)
    {
        IsActive = on;

        if (optionBar != null)
        {
            optionBar.SetVisible(on);
        }
        if (markerLayer != null)
        {
            markerLayer.SetVisible(on);
        }
        if (pointerLayer != null)
        {
            pointerLayer.SetInteractive(on);
        }
        if (!on && listWindow != null)
        {
            listWindow.Close();
        }
    }

    public void NotePointerAimed(NoteData n)
    {
        if (n == null)
        {
            return;
        }
        NoteWindow win;
        // The null check also catches a window whose component has already been destroyed but
        // whose entry is still in the dictionary.
        if (windows.TryGetValue(n.id, out win) && win != null)
        {
            win.PointerAimed();
        }
    }

    public void ActivateFromBadge()
    {
        // With a tools panel present, activation goes through its selection. SetActive is called
        // directly only when no panel is assigned.
        if (toolsPanel != null)
        {
            toolsPanel.SelectNotes();
        }
        else
        {
            SetActive(true);
        }
    }

    public NoteData NewNote()
    {
        if (store == null)
        {
            return null;
        }
        var n = store.Add();
        // The new window cascades by 26 px on a cycle of six. With Count at 3, col is 2 and the
        // window lands at 112, 122. With Count at 7, col is 0 and it is back at 60, 70.
        int col = (store.Count - 1) % 6;
        n.windowX = 60f + col * 26f;
        n.windowY = 70f + col * 26f;
        // The window has to exist before OpenNote, which does nothing for an id with no window.
        SyncWindows();
        OpenNote(n.id);
        return n;
    }
    public void DeleteNote(int id)
    {
        if (store == null)
        {
            return;
        }
        var n = store.Find(id);
        if (n == null)
        {
            return; //idempotent
        }

        store.Remove(n);
        // This sync tears down and destroys the removed note's window.
        SyncWindows();
    }
    public void OpenNote(int id)
    {
        NoteWindow win;
        if (!windows.TryGetValue(id, out win) || win == null)
        {
            return;
        }
        win.Open();
    }
    public void ToggleList()
    {
        if (listWindow != null)
        {
            listWindow.Toggle();
        }
    }
    public void StartPointer(NoteData n)
    {
        if (pointerLayer != null)
        {
            pointerLayer.StartPointer(n);
        }
    }

    public void ClearPointer(NoteData n)
    {
        if (pointerLayer != null)
        {
            pointerLayer.ClearPointer(n);
        }
    }

    void HandleStoreChanged()
    {
        SyncWindows();
        if (badge != null)
        {
            badge.Refresh();
        }
        if (optionBar != null)
        {
            optionBar.RefreshReadout();
        }
    }
    /// A note's text or title changed.
    void HandleNoteEdited(NoteData n)
    {
        if (optionBar != null)
        {
            optionBar.RefreshReadout();
        }
    }

    /// Keeps exactly one window per note, mirroring store.items.
    public void SyncWindows()
    {
        // Before Initialize, or without a store or host, there is nowhere to build windows, so
        // this returns.
        if (!built || store == null || host == null)
        {
            return;
        }

        // Removals
        List<int> stale = null;
        // Stale ids are only collected here, because removing from the dictionary while
        // enumerating it throws. The list is allocated only when something is stale.
        foreach (var kv in windows)
        {
            if (store.Find(kv.Key) == null)
            {
                (stale ?? (stale = new List<int>())).Add(kv.Key);
            }
        }
        if (stale != null)
        {
            for (int i = 0; i < stale.Count; i++)
            {
                var win = windows[stale[i]];
                if (win != null)
                {
                    win.Teardown();
                    Destroy(win.gameObject);
                }
                // The entry is dropped even when its window is already null, so dead entries don't
                // pile up.
                windows.Remove(stale[i]);
            }
        }

        // Create new ones and Refresh
        for (int i = 0; i < store.items.Count; i++)
        {
            var n = store.items[i];
            if (n == null)
            {
                continue;
            }

            NoteWindow win;
            // An existing window is rebound to the current NoteData instance before it refreshes,
            // so it never holds an object the store no longer lists.
            if (windows.TryGetValue(n.id, out win) && win != null)
            {
                win.note = n;
                win.Refresh();
                continue;
            }

            var go = new GameObject("NoteWindow " + n.id);
            // Parenting under the controller ties the window objects' lifetime to it.
            go.transform.SetParent(transform, false); // controller's child
            win = go.AddComponent<NoteWindow>();
            win.controller = this;
            win.store = store;
            win.note = n;
            // The window builds into the same host as the other layers before it is registered
            // under its note id.
            win.Build(host);
            windows[n.id] = win;
        }
    }

    /// The paint raycast and projection camera: the serialized hook first, then the
    /// orbit camera's own camera, then Camera.main. Cached on success.
    public Camera ResolveCamera()
    {
        // Once found, the camera is stored in viewCamera, so later calls return at once. If every
        // lookup fails, null is returned and the next call searches again.
        if (viewCamera != null)
        {
            return viewCamera;
        }

        if (orbitCamera != null)
        {
            viewCamera = orbitCamera.GetComponent<Camera>();
        }
        if (viewCamera == null)
        {
            viewCamera = Camera.main;
        }
        return viewCamera;
    }
    /// The loaded model's root, or null when nothing is loaded.
    public Transform ModelRoot()
    {
        return modelImporter != null && modelImporter.currentModel != null
            ? modelImporter.currentModel.transform
            : null;
    }

    /// World center of the model's combined renderer bounds, or model origin when there are no renderers.
    public Vector3 ModelCenterWorld()
    {
        var root = ModelRoot();
        if (root == null)
        {
            return Vector3.zero;
        }
        // Unity leaves out inactive children here, so hidden parts don't count toward the center.
        var renderers = root.GetComponentsInChildren<Renderer>();
        if (renderers == null || renderers.Length == 0)
        {
            return root.position;
        }
        // Starting from the first renderer's bounds, not a default Bounds, keeps the world origin
        // out of the combined box.
        var b = renderers[0].bounds;
        for (int i = 1; i < renderers.Length; i++)
        {
            b.Encapsulate(renderers[i].bounds);
        }
        return b.center;
    }

    /// Screen point to the same surface the paint raycast hits.
    public bool RaycastModel(Vector2 screenPos, out Vector3 world)
    {
        world = Vector3.zero;
        var cam = ResolveCamera();
        if (cam == null)
        {
            return false;
        }

        var ray = cam.ScreenPointToRay(screenPos);
        // This is the same layer mask the paint raycast uses, so notes land on the surfaces
        // painting hits.
        int mask = OrientationGizmo.PaintRaycastMask();

        RaycastHit hit;
        // The submesh visibility controller gets the ray when present, so hidden submeshes are
        // skipped. Otherwise a plain physics raycast with unlimited range is used.
        bool did = submeshVisibility != null
            ? submeshVisibility.RaycastVisible(ray, float.PositiveInfinity, mask, out hit)
            : Physics.Raycast(ray, out hit, float.PositiveInfinity, mask);
        if (!did)
        {
            return false;
        }
        world = hit.point;
        return true;
    }

    /// A note's anchor in host-local UI space: where its line starts. The open
    /// window's center when there is one, else the pin, else the collapsed badge.
    public bool NoteOriginLocal(NoteData n, VisualElement layer, out Vector2 local)
    {
        // Zeroed first so every false return still leaves a defined value.
        local = Vector2.zero;
        if (n == null || layer == null)
        {
            return false;
        }

        NoteWindow win;
        // A collapsed note ignores its window even when one exists, and falls through to the pin
        // or badge.
        if (!n.collapsed && windows.TryGetValue(n.id, out win) && win != null)
        {
            return win.CenterIn(layer, out local);
        }

        if (n.hasPointer)
        {
            var cam = ResolveCamera();
            // anchorLocal is stored in model space, so it follows the model through ModelRoot
            // before being projected into the layer.
            var world = NotesProjection.ModelLocalToWorld(ModelRoot(), n.anchorLocal);
            return NotesProjection.WorldToLayer(cam, layer, world, out local);
        }

        // This is the collapsed badge position, offset 12 px into the window's corner. A note at
        // 60, 70 gives 72, 82.
        local = new Vector2(n.windowX + 12f, n.windowY + 12f);
        return true;
    }
}
