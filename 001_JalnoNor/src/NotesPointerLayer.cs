/*
 * Draws note pointers each frame on an overlay added to a host element. LateUpdate walks the
 * store's notes, finds each pointer tip's layer position, places a draggable square there and
 * queues a line from the note to the tip; Draw then strokes those lines. An unaimed tip sits at a
 * parked layer position, and an aimed one is the model-local anchor projected through the camera.
 * Dragging a tip moves its parked spot, and releasing it calls AimAt, which raycasts the model and
 * turns the hit into a new anchor. Initialize must run before LateUpdate does anything.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Note pointers: an arrow from a note to a spot on the model. Starting a pointer parks its tip
/// beside the note; dragging the tip onto the model aims it there (the anchor is kept in the
/// model's local space, so it follows the model). Lines are redrawn every LateUpdate.
/// The layer ignores picking so the viewport keeps its input; only the tips take the pointer,
/// and only while the Notes tool is on.
/// </summary>
public class NotesPointerLayer : MonoBehaviour
{
    [HideInInspector] public NotesController controller;
    [HideInInspector] public NotesStore store;

    const float TipSize = 16f;
    [Tooltip("Colour of the arrows.")]
    public Color lineColor = new Color(0.45f, 0.9f, 0.45f, 1f);

    VisualElement layer;
    bool interactive;
    /// <summary>
    /// Tip squares keyed by note id; an entry is removed whenever its note stops being drawn.
    /// </summary>
    readonly Dictionary<int, VisualElement> tips = new Dictionary<int, VisualElement>();
    /// <summary>
    /// Layer-local tip positions for pointers not yet aimed; they are not saved with the note.
    /// </summary>
    readonly Dictionary<int, Vector2> parked = new Dictionary<int, Vector2>();
    /// <summary>
    /// Filled by LateUpdate and read by Draw after the repaint request, so the two must see the
    /// same list.
    /// </summary>
    readonly List<Vector2[]> segments = new List<Vector2[]>();
    /// <summary>
    /// Id of the note whose tip is being dragged; -1 means no drag.
    /// </summary>
    int dragId = -1;

    public void Initialize(VisualElement host)
    {
        // A second call, or a null host, leaves the existing layer alone.
        if (host == null || layer != null) return;
        layer = new VisualElement { name = "notes-pointer-layer" };
        layer.pickingMode = PickingMode.Ignore;
        layer.style.position = Position.Absolute;
        layer.style.left = 0; layer.style.top = 0; layer.style.right = 0; layer.style.bottom = 0;
        layer.generateVisualContent += Draw;
        // Later children of the host draw over the layer, so at most the first two children sit
        // beneath it.
        host.Insert(Mathf.Min(2, host.childCount), layer);
    }

    /// <summary>Tips can be dragged only while the Notes tool is on.</summary>
    public void SetInteractive(bool on)
    {
        interactive = on;
        // Tips created afterwards read the same flag in EnsureTip.
        foreach (var kv in tips) kv.Value.pickingMode = on ? PickingMode.Position : PickingMode.Ignore;
    }

    /// <summary>Gives the note a pointer with its tip parked beside the note, ready to be dragged onto the model.</summary>
    public void StartPointer(NoteData n)
    {
        if (n == null) return;
        n.hasPointer = true;
        n.pointerAimed = false;
        // Parks the tip 30 px right of the window and 20 px below its top: a window at (60, 70)
        // that is 260 wide gives (350, 90).
        parked[n.id] = new Vector2(n.windowX + n.windowW + 30f, n.windowY + 20f);
        if (store != null) store.NoteEdited(n);
    }

    public void ClearPointer(NoteData n)
    {
        if (n == null) return;
        n.hasPointer = false;
        n.pointerAimed = false;
        parked.Remove(n.id);
        RemoveTip(n.id);
        if (store != null) store.NoteEdited(n);
    }

    /// <summary>Aims the note's pointer at the model point under a screen position; false (tip stays parked) on a miss.</summary>
    public bool AimAt(NoteData n, Vector2 screenPos)
    {
        Vector3 world;
        Transform model = controller != null ? controller.ModelRoot() : null;
        if (n == null || model == null || !controller.RaycastModel(screenPos, out world)) return false;
        // Storing the hit in model space keeps the anchor on the same spot when the model moves.
        n.anchorLocal = model.InverseTransformPoint(world);
        n.hasPointer = true;
        n.pointerAimed = true;
        parked.Remove(n.id);
        controller.NotePointerAimed(n);
        if (store != null) store.NoteEdited(n);
        return true;
    }

    void LateUpdate()
    {
        if (layer == null || store == null || controller == null) return;
        segments.Clear();
        var live = new HashSet<int>();
        for (int i = 0; i < store.items.Count; i++)
        {
            NoteData n = store.items[i];
            // Collapsed notes lose their tip and line, because they never reach the live set.
            if (n == null || !n.hasPointer || n.collapsed) continue;
            Vector2 tip;
            if (!TipLocal(n, out tip)) continue;
            live.Add(n.id);
            Vector2 from;
            // The tip is still placed even when the note gives no origin; only the line is
            // dropped.
            if (controller.NoteOriginLocal(n, layer, out from)) segments.Add(new[] { from, tip });
            VisualElement t = EnsureTip(n);
            t.style.left = tip.x - TipSize * 0.5f;
            t.style.top = tip.y - TipSize * 0.5f;
        }
        var stale = new List<int>();
        foreach (var kv in tips) if (!live.Contains(kv.Key)) stale.Add(kv.Key);
        for (int i = 0; i < stale.Count; i++) RemoveTip(stale[i]);
        // Draw runs after this request, so lines always match this frame's segments.
        layer.MarkDirtyRepaint();
    }

    bool TipLocal(NoteData n, out Vector2 tip)
    {
        tip = Vector2.zero;
        if (n.pointerAimed)
        {
            Vector3 world = NotesProjection.ModelLocalToWorld(controller.ModelRoot(), n.anchorLocal);
            // When the projection fails, the note is skipped and its tip is removed as stale.
            return NotesProjection.WorldToLayer(controller.ResolveCamera(), layer, world, out tip);
        }
        // Without a parked entry, for example after loading a project, the tip uses the same
        // default spot as StartPointer.
        if (!parked.TryGetValue(n.id, out tip)) tip = new Vector2(n.windowX + n.windowW + 30f, n.windowY + 20f);
        return true;
    }

    VisualElement EnsureTip(NoteData n)
    {
        VisualElement t;
        if (tips.TryGetValue(n.id, out t)) return t;
        // The id is copied so the handlers keep working with the note looked up again by id.
        int id = n.id;
        t = new VisualElement { name = "note-pointer-tip" };
        t.tooltip = "Drag onto the model to aim this note's arrow";
        t.style.position = Position.Absolute;
        t.style.width = TipSize;
        t.style.height = TipSize;
        t.style.backgroundColor = lineColor;
        t.pickingMode = interactive ? PickingMode.Position : PickingMode.Ignore;
        t.RegisterCallback<PointerDownEvent>(e =>
        {
            if (e.button != 0) return;
            dragId = id;
            // Capturing the pointer sends move and up events to this tip even when the cursor
            // leaves it, and stopping propagation keeps the viewport from acting on the press.
            t.CapturePointer(e.pointerId);
            e.StopPropagation();
        });
        t.RegisterCallback<PointerMoveEvent>(e =>
        {
            if (dragId != id) return;
            parked[id] = layer.WorldToLocal(new Vector2(e.position.x, e.position.y));
            NoteData d = store.Find(id);
            // Clearing the flag makes TipLocal follow the parked position while the drag runs.
            if (d != null) d.pointerAimed = false;
        });
        t.RegisterCallback<PointerUpEvent>(e =>
        {
            if (dragId != id) return;
            dragId = -1;
            if (t.HasPointerCapture(e.pointerId)) t.ReleasePointer(e.pointerId);
            NoteData d = store.Find(id);
            // On a miss, the tip stays where it was dropped, and the note is still reported as
            // edited because the drag cleared pointerAimed.
            if (d != null && !AimAt(d, PanelToScreen(new Vector2(e.position.x, e.position.y))) && store != null) store.NoteEdited(d);
        });
        layer.Add(t);
        tips[id] = t;
        return t;
    }

    void RemoveTip(int id)
    {
        VisualElement t;
        if (!tips.TryGetValue(id, out t)) return;
        t.RemoveFromHierarchy();
        tips.Remove(id);
    }

    Vector2 PanelToScreen(Vector2 p)
    {
        Rect r = layer.panel != null ? layer.panel.visualTree.worldBound : new Rect(0, 0, Screen.width, Screen.height);
        float sx = r.width >= 1f ? Screen.width / r.width : 1f;
        float sy = r.height >= 1f ? Screen.height / r.height : 1f;
        // Scales panel units to pixels and flips Y, since screen space starts at the bottom: a
        // 960×540 panel on a 1920×1080 screen maps (100, 50) to (200, 980).
        return new Vector2(p.x * sx, Screen.height - p.y * sy);
    }

    void Draw(MeshGenerationContext ctx)
    {
        Painter2D p = ctx.painter2D;
        p.strokeColor = lineColor;
        // Each segment is stroked as its own 2 px path.
        p.lineWidth = 2f;
        for (int i = 0; i < segments.Count; i++)
        {
            p.BeginPath();
            p.MoveTo(segments[i][0]);
            p.LineTo(segments[i][1]);
            p.Stroke();
        }
    }
}
