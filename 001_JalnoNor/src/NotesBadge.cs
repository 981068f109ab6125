using UnityEngine;
using UnityEngine.UIElements;
public class NotesBadge : MonoBehaviour
{
    public NotesController controller;
    public NotesStore store;

    // The badge square's side length in px.
    const float BadgeSize = 34f;

    // Hover is an explicit state, not :hover. :hover is pseudo state which
    // UI Toolkit re-communicates only through USS restyles and fires no
    // events of its own, move the cursor away and a missed style change leaves
    // the badge lit forever. Enter/leave events fire reliably and clear in a
    // single move.
    Button badge;
    VisualElement glyph;
    Label count;
    /// <summary>
    /// shownDim holds what the count asks for and hovering holds the pointer; the badge only dims
    /// when both allow it.
    /// </summary>
    bool hovering;
    bool shownDim;
    /// <summary>
    /// dimApplied is false until the first paint, so that first ApplyDim always draws even when
    /// wasDim happens to match.
    /// </summary>
    bool dimApplied;
    bool wasDim;
    /// <summary>
    /// Starts at -1 so the first Refresh never matches a real count and always sets the text, the
    /// tooltip and the dim state.
    /// </summary>
    int shownCount = -1;

    //colors
    /// Glyph colour while the scene has notes or the badge is hovered.
    static readonly Color GlyphLive = new Color(0.761f, 0.780f, 0.816f, 1f);
    /// Glyph colour while the scene has no notes.
    static readonly Color GlyphDim = new Color(0.761f, 0.780f, 0.816f, 0.34f);
    /// Plate colour, live.
    static readonly Color PlateLive = new Color(0.086f, 0.102f, 0.129f, 0.82f);
    /// Plate colour, dimmed.
    static readonly Color PlateDim = new Color(0.086f, 0.102f, 0.129f, 0.45f);
    /// Edge colour, live.
    static readonly Color EdgeLive = new Color(0.031f, 0.039f, 0.051f, 0.9f);
    /// Edge colour, dimmed.
    static readonly Color EdgeDim = new Color(0.031f, 0.039f, 0.051f, 0.35f);

    /// Adds the badge into the overlay layer
    public void Initialize(VisualElement host)
    {
        // A second call, or a null host, does nothing, so the badge is never added twice.
        if (host == null || badge != null)
        {
            return;
        }

        badge = new Button();
        badge.name = "notes-badge";
        badge.AddToClassList("tbtn");
        badge.AddToClassList("tbtn-icon");
        badge.text = string.Empty;
        badge.tooltip = "Notes - click for the Notes tool";
        var bs = badge.style;
        bs.position = Position.Absolute;
        bs.left = 106f;
        bs.top = 12f;
        bs.width = BadgeSize;
        bs.height = BadgeSize;
        bs.minWidth = BadgeSize;
        bs.minHeight = BadgeSize;
        bs.flexShrink = 0f;
        bs.paddingTop = 0f;
        bs.paddingBottom = 0f;
        bs.paddingLeft = 0f;
        bs.paddingRight = 0f;
        bs.marginLeft = 0f;
        bs.marginRight = 0f;
        bs.marginTop = 0f;
        bs.marginBottom = 0f;
        bs.alignItems = Align.Center;
        bs.justifyContent = Justify.Center;
        bs.backgroundColor = PlateLive;
        bs.borderTopWidth = 1f;
        bs.borderBottomWidth = 1f;
        bs.borderLeftWidth = 1f;
        bs.borderRightWidth = 1f;
        bs.borderTopColor = EdgeLive;
        bs.borderBottomColor = EdgeLive;
        bs.borderLeftColor = EdgeLive;
        bs.borderRightColor = EdgeLive;
        bs.borderTopLeftRadius = 8f;
        bs.borderTopRightRadius = 8f;
        bs.borderBottomLeftRadius = 8f;
        bs.borderBottomRightRadius = 8f;

        // The glyph is added before the count label, and BuildGlyph moves the label back to the
        // end on each rebuild, so the number draws above the page.
        BuildGlyph(GlyphLive);

        // Events, not :hover, per the hover note above.
        badge.RegisterCallback<MouseEnterEvent>(_ => { hovering = true; ApplyDim(); });
        badge.RegisterCallback<MouseLeaveEvent>(_ => { hovering = false; ApplyDim(); });

        count = new Label("");
        count.name = "notes-badge-count";
        // The label ignores picking so clicks go through it to the button.
        count.pickingMode = PickingMode.Ignore;
        var cs = count.style;
        cs.position = Position.Absolute;
        cs.color = new Color(0.902f, 0.914f, 0.937f, 1f);
        cs.fontSize = 11f;
        cs.unityFontStyleAndWeight = FontStyle.Bold;
        cs.unityTextAlign = TextAnchor.MiddleCenter;
        cs.marginTop = 3f;
        badge.Add(count);

        badge.clicked += () =>
        {
            if (controller != null)
            {
                controller.ActivateFromBadge();
            }
        };

        host.Add(badge);
        // This forces the next ApplyDim to paint, even if a hover event has already run during
        // setup.
        dimApplied = false;
        Refresh();
    }

    /// Rebuilds the glyph in the given colour; the count stays on top.
    void BuildGlyph(Color c)
    {
        // The old glyph is taken out before a new one is made, so dimming never piles up icons in
        // the badge.
        if (glyph != null && glyph.parent != null)
        {
            glyph.parent.Remove(glyph);
        }

        glyph = NoteGlyphs.Note(24f, c, false);
        glyph.style.position = Position.Absolute;
        badge.Add(glyph);
        if (count != null)
        {
            badge.Remove(count);
            badge.Add(count); // re-add so it always sits on top
        }
    }
    void ApplyDim()
    {
        if (badge == null)
        {
            return;
        }

        bool dim = shownDim && !hovering;
        // Nothing is rebuilt while the visible state is unchanged; without this check the glyph
        // would be recreated on every LateUpdate.
        if (dimApplied && dim == wasDim)
        {
            return; // This is the state that's already on screen
        }

        dimApplied = true;
        wasDim = dim;
        BuildGlyph(dim ? GlyphDim : GlyphLive);
        badge.style.backgroundColor = dim ? PlateDim : PlateLive;
        Color e = dim ? EdgeDim : EdgeLive;
        badge.style.borderTopColor = e;
        badge.style.borderBottomColor = e;
        badge.style.borderLeftColor = e;
        badge.style.borderRightColor = e;
    }
    public void Refresh()
    {
        if (count == null || store == null)
        {
            return;
        }

        int n = store.Count;
        if (n == shownCount)
        {
            // The count did not move, but the state is still applied again; ApplyDim returns at
            // once when nothing changed.
            ApplyDim(); //here guard against a missed hover
            return;
        }

        shownCount = n;
        // Zero notes dims the badge and leaves the label empty.
        shownDim = n == 0;
        ApplyDim();
        count.text = n > 0 ? n.ToString() : "";
        // Counts of zero or below fall under the "No notes" text, and exactly 1 uses the singular.
        badge.tooltip = n <= 0
            ? "No notes in this scene - click for the Notes tool"
            : (n == 1
                ? "1 note in this scene - click for the Notes tool"
                : n + " notes in this scene - click for the Notes tool");
    }

    void LateUpdate()
    {
        // Cheap compare per frame, rebuilds only when the count moved.
        Refresh();
    }

    /// Hides or shows the badge
    public void SetVisible(bool value)
    {
        if (badge == null)
        {
            return;
        }

        badge.style.display = value ? DisplayStyle.Flex : DisplayStyle.None;
    }

    void OnDestroy()
    {
        if (badge != null && badge.parent != null)
        {
            badge.parent.Remove(badge);
        }
    }
}
