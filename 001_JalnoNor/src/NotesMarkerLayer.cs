using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Screen-space note markers: collapsed notes show as a small marker at
/// their anchor on the model. Positions are recomputed every LateUpdate so
/// orbiting the model keeps them glued to the surface.
///
/// The layer itself ignores picking so the model viewport behind it keeps
/// orbit/pan/zoom; each marker is an explicit Button the user must click.
/// </summary>
public class NotesMarkerLayer : MonoBehaviour
{
    public NotesController controller;
    public NotesStore store;

    // Marker box size; markers are offset by half so they center on the anchor.
    const float MarkerSize = 24f;

    VisualElement layer;
    readonly Dictionary<int, Button> markers = new Dictionary<int, Button>();

    public void Initialize(VisualElement host)
    {
        if (host == null || layer != null) return;
        layer = new VisualElement { name = "notes-marker-layer" };
        layer.pickingMode = PickingMode.Ignore;   // never consume viewport input
        var s = layer.style;
        s.position = Position.Absolute;
        s.left = 0; s.top = 0; s.right = 0; s.bottom = 0;
        s.display = DisplayStyle.None;
        // Inserted at index 2 (or at the end when the host has fewer children), so it sits above
        // the first host children and under anything added later.
        host.Insert(Mathf.Min(2, host.childCount), layer);
    }

    public void SetVisible(bool value)
    {
        if (layer == null) return;
        layer.style.display = value ? DisplayStyle.Flex : DisplayStyle.None;
    }

    void LateUpdate()
    {
        if (layer == null || store == null || controller == null) return;
        // Hidden layer does no projection work; markers keep their last state until shown again.
        if (layer.style.display == DisplayStyle.None) return;

        Camera cam = controller.ResolveCamera();
        Transform modelRoot = controller.ModelRoot();
        // Pruning runs before the loop so removed notes never get repositioned or re-shown.
        PruneStale();
        for (int i = 0; i < store.items.Count; i++)
        {
            NoteData n = store.items[i];
            // Null entries are skipped without touching markers; a marker for a note that still
            // Finds stays as it was.
            if (n == null) continue;
            // Markers are created lazily and only hidden, never removed, when a note stops
            // qualifying; PruneStale alone removes them.
            if (!n.collapsed || !n.showMarker || !n.CanMinimizeToAnchor())
            {
                // Open notes show as windows, so their markers must leave; an
                // anchorless collapsed note has no anchor to draw.
                Button hide;
                if (markers.TryGetValue(n.id, out hide) && hide != null)
                    hide.style.display = DisplayStyle.None;
                continue;
            }
            Button m;
            if (!markers.TryGetValue(n.id, out m) || m == null)
            {
                m = BuildMarker(n);
                markers[n.id] = m;
                layer.Add(m);
            }
            bool drawn = false;
            Vector2 layerPos = Vector2.zero;
            if (cam != null)
            {
                Vector3 world = NotesProjection.ModelLocalToWorld(modelRoot, n.anchorLocal);
                // A false result covers points the camera cannot place on the layer.
                drawn = NotesProjection.WorldToLayer(cam, layer, world, out layerPos);
            }
            if (!drawn)
            {
                // Not projectable onto the layer: hide rather than pin to an edge.
                m.style.display = DisplayStyle.None;
                continue;
            }
            m.style.display = DisplayStyle.Flex;
            // Half-size offset centres the 24 px box: an anchor at (100, 50) gives left 88, top
            // 38.
            m.style.left = layerPos.x - MarkerSize * 0.5f;
            m.style.top = layerPos.y - MarkerSize * 0.5f;
            // Tooltip refreshes every frame so title edits show without rebuilding the marker.
            m.tooltip = n.DisplayTitle();
        }
    }

    // Drop markers whose note left the store.
    void PruneStale()
    {
        // Keys are gathered first because the dictionary cannot change while it is being
        // enumerated; the list is allocated only when something is stale.
        List<int> stale = null;
        foreach (var kv in markers)
        {
            if (store.Find(kv.Key) == null)
            {
                if (stale == null) stale = new List<int>();
                stale.Add(kv.Key);
            }
        }
        if (stale == null) return;
        for (int s = 0; s < stale.Count; s++)
        {
            Button m = markers[stale[s]];
            if (m != null && m.parent != null) m.parent.Remove(m);
            markers.Remove(stale[s]);
        }
    }

    // Icon-variant toolbar button with a dark rounded backing and a note glyph;
    // margins and paddings are zeroed so the absolute box stays MarkerSize.
    Button BuildMarker(NoteData note)
    {
        var m = new Button();
        m.AddToClassList("tbtn");
        m.AddToClassList("tbtn-icon");
        m.name = "note-marker-" + note.id;
        m.text = string.Empty;
        var s = m.style;
        s.position = Position.Absolute;
        s.width = MarkerSize;
        s.height = MarkerSize;
        // Min sizes and zero shrink stop class styles or flex layout from resizing the box, which
        // would break the half-size centring.
        s.minWidth = MarkerSize;
        s.minHeight = MarkerSize;
        s.flexShrink = 0;
        s.paddingTop = 0; s.paddingBottom = 0; s.paddingLeft = 0; s.paddingRight = 0;
        s.marginLeft = 0; s.marginRight = 0; s.marginTop = 0; s.marginBottom = 0;
        s.alignItems = Align.Center;
        s.justifyContent = Justify.Center;
        s.backgroundColor = new Color(0.059f, 0.071f, 0.086f, 0.94f);
        s.borderTopWidth = 1; s.borderBottomWidth = 1; s.borderLeftWidth = 1; s.borderRightWidth = 1;
        Color mBorder = new Color(0.031f, 0.039f, 0.051f, 0.9f);
        s.borderTopColor = mBorder; s.borderBottomColor = mBorder; s.borderLeftColor = mBorder; s.borderRightColor = mBorder;
        s.borderTopLeftRadius = 6; s.borderTopRightRadius = 6; s.borderBottomLeftRadius = 6; s.borderBottomRightRadius = 6;

        m.Add(NoteGlyphs.Note(14f,
            new Color(0.902f, 0.914f, 0.937f, 1f),
            true));

        int id = note.id;
        // Only the id is captured, so a marker outliving its note opens by id through the
        // controller.
        m.clicked += () => { if (controller != null) controller.OpenNote(id); };
        return m;
    }

    void OnDestroy()
    {
        if (layer != null && layer.parent != null) layer.parent.Remove(layer);
        // Markers live in the layer, so removing the layer takes them off screen as well.
        markers.Clear();
    }
}
