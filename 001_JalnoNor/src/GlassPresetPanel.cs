using JalnoNor.PBR;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// The "Glass" flyout window: a grid of preset materials, clicked to arm the
/// next stroke. Each preset sets the brush colour, roughness, metallic, ambient
/// occlusion and a goal opacity, and switches the matching paint channels on so
/// the stroke actually lands on the model.
/// </summary>
public class GlassPresetPanel : MonoBehaviour
{
    public PaintEngine paintEngine;
    public PlainStrokeChannels plainStroke;
    public ChannelWriteMask channelMask;
    public ModelOpacityController modelOpacity;

    // The library materials, in grid order.
    public static readonly GlassMaterialPreset.Kind[] Order =
    {
        GlassMaterialPreset.Kind.ClearGlass,
        GlassMaterialPreset.Kind.WindowGlass,
        GlassMaterialPreset.Kind.Windshield,
        GlassMaterialPreset.Kind.DirtyGlass,
        GlassMaterialPreset.Kind.FrostedGlass,
        GlassMaterialPreset.Kind.TintedGlass,
        GlassMaterialPreset.Kind.Acrylic,
        GlassMaterialPreset.Kind.Crystal,
        GlassMaterialPreset.Kind.Water,
    };

    VisualElement grid;
    Label status;
    /// <summary>
    /// Stays -1 until a preset is picked; RefreshStatus and RefreshSelection treat -1 as no
    /// selection.
    /// </summary>
    public int selectedIndex = -1;

    bool built;

    public void Initialize(UIDocument doc)
    {
        if (doc == null || doc.rootVisualElement == null) return;
        var root = doc.rootVisualElement;
        grid = root.Q("glass-grid");
        status = root.Q<Label>("glass-status");

        // Subscribed here and removed in OnDestroy, so the status line follows opacity changes
        // made outside this panel.
        if (modelOpacity != null) modelOpacity.OnChanged += RefreshStatus;
    }

    void OnDestroy()
    {
        if (modelOpacity != null) modelOpacity.OnChanged -= RefreshStatus;
    }

    /// <summary>
    /// The flyout host calls this on open. The grid is built on open rather than
    /// at startup so a window the user never opens costs nothing.
    /// </summary>
    public void OnWindowOpened()
    {
        // RebuildGrid sets built only when the grid element exists, so a missing grid is retried
        // on every open.
        if (!built) RebuildGrid();
        RefreshStatus();
    }

    public void OnWindowClosed() { /* nothing to tear down: it paints on demand, not per frame */ }

    // ---------------- grid ----------------

    public void RebuildGrid()
    {
        if (grid == null) return;
        grid.Clear();

        for (int i = 0; i < Order.Length; i++)
        {
            var kind = Order[i];
            // A copy of the loop index, so each click handler picks its own tile and not the final
            // value of i.
            int captured = i;

            var tile = new VisualElement();
            tile.AddToClassList("glass-tile");
            tile.tooltip = GlassMaterialPreset.Description(kind);

            var swatch = new VisualElement();
            swatch.AddToClassList("glass-tile-thumb");
            // The swatch and label ignore picking so a click lands on the tile, which owns the
            // handler and the glass-tile class.
            swatch.pickingMode = PickingMode.Ignore;
            var tex = GlassPresetIcons.For(kind);
            if (tex != null) swatch.style.backgroundImage = new StyleBackground(tex);
            tile.Add(swatch);

            var label = new Label(GlassMaterialPreset.DisplayName(kind));
            label.AddToClassList("glass-tile-label");
            label.pickingMode = PickingMode.Ignore;
            tile.Add(label);

            tile.RegisterCallback<ClickEvent>(_ =>
            {
                Pick(captured);
                // Stops the click so the window's frame handling does not also act on it.
                _.StopPropagation();
            });

            grid.Add(tile);
        }

        built = true;
        RefreshSelection();
    }

    public void Pick(int index)
    {
        // Out-of-range indices are ignored and leave the current selection unchanged.
        if (index < 0 || index >= Order.Length) return;
        selectedIndex = index;
        Apply(Order[index]);
        RefreshSelection();
        RefreshStatus();
    }

    // ---------------- material ----------------

    /// <summary>
    /// Bind the brush maps and the goal opacity to a material, in one go.
    /// </summary>
    public void Apply(GlassMaterialPreset.Kind kind)
    {
        var baseValues = new BaseMaterialValues();
        var glassValues = new GlassOpticalValues();
        GlassMaterialPreset.ApplyBoth(baseValues, glassValues, kind);

        // Albedo goes to the brush colour.
        if (paintEngine != null) paintEngine.SetBrushColorFromTool(baseValues.albedo);

        // Switch the channels on. Without this the stroke paints nothing.
        if (channelMask != null)
        {
            channelMask.Set(PaintChannel.Albedo, true);
            channelMask.Set(PaintChannel.Rough, true);
            channelMask.Set(PaintChannel.Metallic, true);
            channelMask.Set(PaintChannel.Opacity, true);
        }

        if (plainStroke != null)
        {
            plainStroke.SetRoughness(baseValues.rough);
            plainStroke.SetMetallic(baseValues.metallic);
            plainStroke.SetAmbientOcclusion(baseValues.ao);
        }

        // The goal opacity is derived: the complement of the preset's
        // transmission.
        float goal = Mathf.Clamp01(1f - glassValues.transmission);
        if (plainStroke != null) plainStroke.SetTargetOpacity(goal);
    }

    void RefreshSelection()
    {
        if (grid == null) return;
        for (int i = 0; i < grid.childCount; i++)
        {
            var child = grid[i];
            // Relies on grid children matching Order one-to-one, which holds because RebuildGrid
            // clears the grid before filling it.
            if (i == selectedIndex) child.AddToClassList("glass-tile-selected");
            else child.RemoveFromClassList("glass-tile-selected");
        }
    }

    public void RefreshStatus()
    {
        if (status == null) return;
        if (selectedIndex < 0)
        {
            status.text = "Pick a glass. It sets the brush colour, roughness, metallic " +
                          "and paint opacity.";
            return;
        }

        var kind = Order[selectedIndex];
        // Reads the opacity back from the stroke settings rather than recomputing it from the
        // preset; without stroke settings it shows 1.
        float goal = plainStroke != null ? plainStroke.ValueFor(PaintChannel.Opacity) : 1f;
        status.text = GlassMaterialPreset.DisplayName(kind) +
                      " set - colour, roughness, metallic and a goal opacity of " +
                      goal.ToString("0.00") + ". Paint it up to that; the mesh turns " +
                      "see-through on the first stroke.";
    }
}
