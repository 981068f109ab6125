/*
 * Shows, for the selected submesh, the layer stack of five paint channels as lists that sit inside
 * the row containers of the channel panel, and turns clicks on those lists into calls on the layer
 * manager. Initialize finds any missing references, creates one hidden list root per channel,
 * subscribes to four events and fills the lists. Rebuild and RebuildChannel empty a root and
 * rebuild its rows from the manager's queries for the current submesh. Each button handler keeps
 * the submesh and layer index it was built with, so those values are only valid until the rows are
 * rebuilt.
 */
using System.Collections.Generic;
using JalnoNor.PBR;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// The channel layers list. It sits inside the row container that PbrChannelsPanel gives each
/// channel and shows that channel's layer stack for the selected submesh, one row per layer.
/// A channel without a stack shows only its header and a hint on how to fill it.
/// </summary>
public class ChannelLayersPanel : MonoBehaviour
{
    /// <summary>
    /// Holds all layer data and receives every row action; if none is assigned or found, Initialize
    /// stops early and nothing is built.
    /// </summary>
    public ChannelLayerManager channelLayers;
    public PbrChannelsPanel channelsPanel;
    /// <summary>
    /// Never searched for: when it is null, submesh 0 is used everywhere and selection changes go
    /// unheard.
    /// </summary>
    public SubmeshSelectionController submeshSelection;
    public UIThemeController theme;
    /// <summary>
    /// Optional; only the add-layer button reports to it.
    /// </summary>
    public StatusBarController statusBar;
    public PbrChannelExpansion expansion;
    public ChannelMapFileLoader mapFileLoader;

    /// <summary>
    /// Only these five channels get a list; any other channel has no key in listRoots, so
    /// RebuildChannel ignores it.
    /// </summary>
    private static readonly PaintChannel[] StackChannels =
    {
        PaintChannel.Normal,
        PaintChannel.Metallic,
        PaintChannel.Rough,
        PaintChannel.AO,
        PaintChannel.Height
    };

    /// <summary>
    /// One root per stack channel, created in Initialize; later rebuilds clear and refill these
    /// roots instead of replacing them.
    /// </summary>
    private readonly Dictionary<PaintChannel, VisualElement> listRoots = new Dictionary<PaintChannel, VisualElement>();

    public void Initialize(UIDocument doc)
    {
        // Passing true lets the search also find inactive objects; submeshSelection and statusBar
        // are not searched for.
        if (theme == null) { theme = Object.FindObjectOfType<UIThemeController>(true); }
        if (channelsPanel == null) { channelsPanel = Object.FindObjectOfType<PbrChannelsPanel>(true); }
        if (channelLayers == null) { channelLayers = Object.FindObjectOfType<ChannelLayerManager>(true); }
        if (expansion == null) { expansion = Object.FindObjectOfType<PbrChannelExpansion>(true); }
        if (mapFileLoader == null) { mapFileLoader = Object.FindObjectOfType<ChannelMapFileLoader>(true); }

        // Both panels have to exist before the lists inside their rows can be built.
        if (channelsPanel == null || channelLayers == null) { return; }

        // Gives the channel panel the same expansion instance when it has none, so both panels
        // read one expansion state.
        if (channelsPanel.expansion == null) { channelsPanel.expansion = expansion; }

        listRoots.Clear();
        for (int i = 0; i < StackChannels.Length; i++)
        {
            PaintChannel ch = StackChannels[i];
            VisualElement root = new VisualElement();
            root.AddToClassList("channel-layer-list");
            // Starts hidden; RebuildChannel shows it only when the channel is expanded.
            root.style.display = DisplayStyle.None;
            listRoots[ch] = root;

            // When the panel returns no container, the root is still stored and rebuilt but is not
            // attached anywhere.
            VisualElement slot = channelsPanel.GetRowContainer(ch);
            if (slot != null)
            {
                slot.Add(root);
            }
        }

        if (expansion != null)
        {
            // Removing the handler before adding it keeps a repeated Initialize from registering
            // it twice; removing a handler that was never added does nothing.
            expansion.OnExpansionChanged -= HandleExpansionChanged;
            expansion.OnExpansionChanged += HandleExpansionChanged;
        }

        if (mapFileLoader != null)
        {
            mapFileLoader.OnChannelFileLoaded -= HandleChannelFileLoaded;
            mapFileLoader.OnChannelFileLoaded += HandleChannelFileLoaded;
        }

        channelLayers.OnChannelLayersChanged -= HandleStackChanged;
        channelLayers.OnChannelLayersChanged += HandleStackChanged;

        if (submeshSelection != null)
        {
            submeshSelection.OnSelectionChanged -= HandleSubmeshChanged;
            submeshSelection.OnSelectionChanged += HandleSubmeshChanged;
        }

        // First fill, so the lists match the current submesh and expansion state without waiting
        // for an event.
        Rebuild();
    }

    private void OnDestroy()
    {
        if (expansion != null) { expansion.OnExpansionChanged -= HandleExpansionChanged; }
        if (mapFileLoader != null) { mapFileLoader.OnChannelFileLoaded -= HandleChannelFileLoaded; }
        if (channelLayers != null) { channelLayers.OnChannelLayersChanged -= HandleStackChanged; }
        if (submeshSelection != null) { submeshSelection.OnSelectionChanged -= HandleSubmeshChanged; }
    }

    private void HandleSubmeshChanged(int index)
    {
        Rebuild();
    }

    /// <summary>
    /// positional is the submesh index. Changes to other submeshes are ignored, and so are changes
    /// to collapsed channels, whose lists are already hidden and empty.
    /// </summary>
    private void HandleStackChanged(int positional, PaintChannel ch)
    {
        if (positional != CurrentSubmesh()) { return; }
        if (expansion != null && !expansion.IsExpanded(ch)) { return; }
        RebuildChannel(ch);
    }

    private void HandleExpansionChanged()
    {
        Rebuild();
    }

    /// <summary>
    /// Expands the channel so the newly loaded map is visible, rebuilds only that channel, then
    /// asks the channel panel to refresh its allocation.
    /// </summary>
    private void HandleChannelFileLoaded(PaintChannel ch)
    {
        if (expansion != null) { expansion.Expand(ch); }
        RebuildChannel(ch);
        if (channelsPanel != null) { channelsPanel.RefreshAllocation(); }
    }

    private int CurrentSubmesh()
    {
        // Falls back to submesh 0 when there is no selection controller.
        return submeshSelection == null ? 0 : submeshSelection.SelectedIndex;
    }

    /// Rebuilds every channel's list. Only what is expanded actually gets drawn - RebuildChannel
    /// shows or hides the list itself.
    public void Rebuild()
    {
        for (int i = 0; i < StackChannels.Length; i++)
        {
            RebuildChannel(StackChannels[i]);
        }
    }

    /// Rebuilds one channel's list from the currently selected submesh's stack. A collapsed
    /// channel's list is hidden and left empty.
    public void RebuildChannel(PaintChannel channel)
    {
        if (channelLayers == null) { return; }
        // Returns for channels outside StackChannels, and for every channel before Initialize has
        // filled listRoots.
        if (!listRoots.TryGetValue(channel, out VisualElement root)) { return; }

        // Clears before the expansion check, so a collapsed channel keeps no stale rows.
        root.Clear();
        if (expansion != null && !expansion.IsExpanded(channel))
        {
            root.style.display = DisplayStyle.None;
            return;
        }

        root.style.display = DisplayStyle.Flex;

        int submesh = CurrentSubmesh();
        // Decides between the empty hint and the layer rows; the header is built in both cases.
        bool hasStack = channelLayers.HasStack(submesh, channel);

        root.Add(BuildHeader(submesh, channel, hasStack));

        if (!hasStack)
        {
            Label hint = new Label("No " + ChannelLayerManager.DisplayName(channel) + " on this part yet. Apply a material or bake into this channel and its layers appear here.");
            hint.AddToClassList("channel-layer-empty");
            root.Add(hint);
            return;
        }

        int count = channelLayers.GetLayerCount(submesh, channel);
        int active = channelLayers.GetActiveLayerIndex(submesh, channel);

        // Top layer first.
        for (int i = count - 1; i >= 0; i--)
        {
            // Indices run downward. For example, with count 3 and active 1, the rows are built for
            // 2, then 1 (marked active), then 0.
            root.Add(BuildRow(submesh, channel, i, i == active));
        }
    }

    /// The labelled header of a channel's list, with its layer actions: Load... puts an image
    /// file into the channel (as a new layer when it already has a stack), and the plus adds an
    /// empty layer above the active one.
    private VisualElement BuildHeader(int submesh, PaintChannel shownChannel, bool hasStack)
    {
        VisualElement bar = new VisualElement();
        bar.AddToClassList("layer-actions-header");

        Label label = new Label(ChannelLayerManager.DisplayName(shownChannel) + " layers");
        label.AddToClassList("channel-layer-title");
        bar.Add(label);

        if (mapFileLoader != null)
        {
            Button load = new Button();
            load.text = "Load...";
            load.AddToClassList("layer-menu-btn");
            load.tooltip = hasStack
                ? "Load an image file as a new " + ChannelLayerManager.DisplayName(shownChannel) + " layer on top of this stack. The map this channel arrived with stays where it is."
                : "Load an image file into the " + ChannelLayerManager.DisplayName(shownChannel) + " channel, which has nothing in it yet.";
            // The lambda captures the channel of this header, so each channel's button loads into
            // its own channel.
            load.clicked += () => mapFileLoader.ChooseAndLoad(shownChannel);
            bar.Add(load);
        }

        // Needs a stack to stack onto.
        if (!hasStack) { return bar; }

        Button add = new Button();
        add.text = "+";
        add.AddToClassList("layer-menu-btn");
        add.tooltip = "Add an empty " + ChannelLayerManager.DisplayName(shownChannel) + " layer above the active one";
        add.clicked += () =>
        {
            // A negative index means no layer was added, and then no status is shown.
            int index = channelLayers.AddLayer(submesh, shownChannel);
            if (index >= 0 && statusBar != null)
            {
                statusBar.SetStatus("Added a " + ChannelLayerManager.DisplayName(shownChannel) + " layer.");
            }
        };
        bar.Add(add);

        return bar;
    }

    private VisualElement BuildRow(int submesh, PaintChannel shownChannel, int index, bool isActive)
    {
        VisualElement row = new VisualElement();
        row.AddToClassList("layer-row");
        if (isActive)
        {
            row.AddToClassList("layer-row-active");
            // The theme draws the accent border only when a theme controller exists; the active
            // class is added either way.
            if (theme != null) { theme.SetAccentBorder(row, true); }
        }

        VisualElement main = new VisualElement();
        main.AddToClassList("layer-row-main");
        row.Add(main);

        bool visible = channelLayers.IsLayerVisible(submesh, shownChannel, index);
        Button vis = new Button();
        SetButtonIcon(vis, visible ? "eye" : "eye-slash");
        vis.AddToClassList("layer-vis-btn");
        if (!visible) { vis.AddToClassList("layer-vis-off"); }
        vis.tooltip = visible ? "Hide this layer" : "Show this layer";
        // Toggles the stored visibility; the icon and tooltip only change when this row is built
        // again.
        vis.clicked += () => channelLayers.ToggleVisibility(submesh, shownChannel, index);
        main.Add(vis);

        // Click the name to make this layer the one edits land on.
        string layerName = channelLayers.GetLayerName(submesh, shownChannel, index);
        Label nameLabel = new Label(layerName);
        nameLabel.AddToClassList("layer-name");
        // The name reacts to ClickEvent, so clicking anywhere on the label selects this index.
        nameLabel.RegisterCallback<ClickEvent>(evt => channelLayers.SetActiveLayer(submesh, shownChannel, index));
        main.Add(nameLabel);

        if (channelLayers.IsImportedBaseLayer(submesh, shownChannel, index))
        {
            Label importedTag = new Label("Imported");
            importedTag.AddToClassList("pbr-channel-empty");
            importedTag.AddToClassList("pbr-channel-tag-present");
            importedTag.tooltip = "The map this channel arrived with. Rename this layer if you really mean to delete it.";
            // Ignoring picking lets clicks on the tag fall through to the row instead of stopping
            // at the tag.
            importedTag.pickingMode = PickingMode.Ignore;
            main.Add(importedTag);
        }

        Button up = new Button();
        up.text = "^";
        up.AddToClassList("layer-menu-btn");
        up.tooltip = "Move up";
        // Disabled on the top layer. With count 3, index 2 cannot move up, while indices 0 and 1
        // can.
        up.SetEnabled(index < channelLayers.GetLayerCount(submesh, shownChannel) - 1);
        up.clicked += () => channelLayers.MoveUp(submesh, shownChannel, index);
        main.Add(up);

        Button down = new Button();
        down.text = "v";
        down.AddToClassList("layer-menu-btn");
        down.tooltip = "Move down";
        // Disabled on index 0, the bottom of the stack.
        down.SetEnabled(index > 0);
        down.clicked += () => channelLayers.MoveDown(submesh, shownChannel, index);
        main.Add(down);

        Button del = new Button();
        del.text = "-";
        del.AddToClassList("layer-menu-btn");
        bool removable = channelLayers.CanRemoveLayer(submesh, shownChannel, index);
        del.SetEnabled(removable);
        // When the layer cannot be removed, the tooltip names the reason: the imported-base
        // message when IsImportedBaseLayer is true, and the last-layer message otherwise.
        del.tooltip = removable
            ? "Delete this layer"
            : channelLayers.IsImportedBaseLayer(submesh, shownChannel, index)
                ? "This is the map the channel arrived with. Rename the layer first if you really mean to delete it."
                : "The last layer in a channel cannot be deleted";
        del.clicked += () => channelLayers.RemoveLayer(submesh, shownChannel, index);
        main.Add(del);

        VisualElement opacityRow = new VisualElement();
        opacityRow.AddToClassList("layer-opacity-row");
        row.Add(opacityRow);

        float opacity = channelLayers.GetLayerOpacity(submesh, shownChannel, index);
        Slider slider = new Slider(0f, 1f);
        slider.AddToClassList("layer-opacity-slider");
        // Setting the value without notification keeps building the row from calling
        // SetLayerOpacity.
        slider.SetValueWithoutNotify(opacity);
        opacityRow.Add(slider);

        Label value = new Label(FormatPercent(opacity));
        value.AddToClassList("layer-opacity-value");
        opacityRow.Add(value);

        slider.RegisterValueChangedCallback(evt =>
        {
            // Every value change during a drag writes the opacity and updates the percentage label
            // in place.
            channelLayers.SetLayerOpacity(submesh, shownChannel, index, evt.newValue);
            value.text = FormatPercent(evt.newValue);
        });

        // A drag is one gesture, not many moves. The pointer-down is caught on the trickle-down
        // phase, and the capture-out callback covers a release that lands somewhere else.
        slider.RegisterCallback<PointerDownEvent>(evt => channelLayers.BeginOpacityDrag(), TrickleDown.TrickleDown);
        // Ends the drag on a normal release over the slider.
        slider.RegisterCallback<PointerUpEvent>(evt => channelLayers.EndOpacityDrag());
        // Ends the drag when pointer capture is lost, for example when the pointer is released
        // elsewhere.
        slider.RegisterCallback<PointerCaptureOutEvent>(evt => channelLayers.EndOpacityDrag());

        return row;
    }

    private static string FormatPercent(float v)
    {
        // Clamps, then rounds to a whole percent: 0.456 gives 45.6 and then "46%", and 1.2 gives
        // "100%".
        return Mathf.RoundToInt(Mathf.Clamp01(v) * 100f) + "%";
    }

    // The glyph goes on a child element loaded from Resources/Icons/{name}; without the texture
    // the button falls back to a text glyph.
    private static void SetButtonIcon(Button btn, string iconName)
    {
        // Clears the text and children first, so a repeated call does not stack a second glyph or
        // keep old text.
        btn.text = "";
        btn.Clear();

        VisualElement icon = new VisualElement();
        icon.AddToClassList("btn-glyph");
        icon.pickingMode = PickingMode.Ignore;

        // The path is relative to a Resources folder; Resources.Load returns null when no texture
        // of that type exists there.
        Texture2D tex = Resources.Load<Texture2D>("Icons/" + iconName);
        if (tex != null)
        {
            icon.style.backgroundImage = new StyleBackground(tex);
        }
        else
        {
            // Without a texture, "eye" shows "o" and any other name shows "-"; the empty glyph
            // element is still added.
            btn.text = iconName == "eye" ? "o" : "-";
        }

        btn.Add(icon);
    }
}
