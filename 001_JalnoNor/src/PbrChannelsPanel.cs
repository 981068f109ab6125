using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;
using JalnoNor.PBR;

// Left "PBR" panel. Real rows for the six texture channels, straight off the
// PBR model - Albedo, Normal, Metallic, Roughness, AO, Height. Nothing here is
// simulated: each row's presence is read off the selected slot's PaintManager
// via PaintEngine.ChannelManagerFor, so the status you see is the status the
// renderer uses.
public class PbrChannelsPanel : MonoBehaviour
{
    public PaintEngine paintEngine;
    public SubmeshSelectionController submeshSelection;     // the Geometry dropdown
    public PbrChannelExpansion expansion;                  // per-channel inline content
    public ChannelMapSetLoader setLoader;                  // imports a whole texture set
    public UVPreviewController uvPreview;
    public UIThemeController theme;
    public JalnoNor.PBR.PhotoMaterialController photoMaterial;
    public LayerManager layerManager;
    public StatusBarController statusBar;
    public PhotoParamSidebarController paramSidebar;        // the gear opens its content here

    // Which map the box views. Set by clicking a channel row.
    public PaintChannel activeChannel = PaintChannel.Albedo;

    // What a colour stroke also writes.
    public PlainStrokeChannels plainStroke;

    // "Color only": when on, a colour stroke touches the color and nothing else, so a
    // bumpy or shiny part keeps its bumps and its shine under the paint. When off, a
    // plain colour stroke also lays down a flat bump, roughness and metal.
    private Toggle colorOnlyToggle;

    // Seconds between presence polls.
    public float refreshInterval = 1f;

    private readonly Dictionary<PaintChannel, VisualElement> channelRows = new Dictionary<PaintChannel, VisualElement>();

    // The small "Not Found" tag on each row. Shown only while the channel is
    // unallocated on the selected submesh.
    private readonly Dictionary<PaintChannel, Label> emptyTags = new Dictionary<PaintChannel, Label>();

    // Each row's outer container, where per-channel expansion content mounts.
    private readonly Dictionary<PaintChannel, VisualElement> channelContainers = new Dictionary<PaintChannel, VisualElement>();
    private VisualElement listRoot;

    // The gear button on the PBR header row, which opens the PhotoPBR sidebar for the active
    // layer's extracted maps. It stays dim until there is an extract to tune - hiding it
    // would shift the two buttons beside it and read as the layout jumping.
    private Button gearBtn;

    // Canonical view order.
    private static readonly PaintChannel[] ChannelOrder =
    {
        PaintChannel.Albedo, PaintChannel.Normal, PaintChannel.Metallic, PaintChannel.Rough, PaintChannel.AO, PaintChannel.Height,
    };

    public void Initialize(UIDocument doc)
    {
        if (doc == null || doc.rootVisualElement == null) return;
        var root = doc.rootVisualElement;

        if (theme == null) theme = FindObjectOfType<UIThemeController>(true);

        listRoot = root.Q<VisualElement>("pbr-channel-list");
        if (listRoot == null) return;

        // Initialize can run again, so the lists and maps are cleared first; without this, a
        // second call would add a second set of six rows and leave stale row references behind.
        listRoot.Clear();
        channelRows.Clear();
        channelContainers.Clear();
        emptyTags.Clear();
        foreach (var ch in ChannelOrder) listRoot.Add(BuildRow(ch));

        if (submeshSelection != null)
        {
            // Removing before adding keeps exactly one subscription however many times Initialize
            // runs, so a selection change never refreshes twice.
            submeshSelection.OnSelectionChanged -= HandleSelectionChanged;
            submeshSelection.OnSelectionChanged += HandleSelectionChanged;
        }

        // Poll rather than hook paint-completion: maps get imported from dialogs too,
        // and those don't have a handy single event to listen to. One cheap poll over
        // six small fields keeps every source of a texture change honest.
        long intervalMs = (long)(Mathf.Max(0.2f, refreshInterval) * 1000);
        // The interval has a floor of 0.2 s: a refreshInterval of 0 or less still polls every 200
        // ms, and the default 1 s gives 1000 ms.
        listRoot.schedule.Execute(RefreshAllocation).Every(intervalMs);
        // Runs once right away, because the scheduled poll only fires after the first interval and
        // until then the tags would show their default state.
        RefreshAllocation();
        ApplySelectionStyles();
        // Header buttons from an earlier Initialize are removed first, so the row holds one set.
        var pbrHeader = root.Q<CollapsibleSection>("section-pbr")?.Q(null, "collapsible-header");
        if (pbrHeader != null)
            foreach (var oldBtn in pbrHeader.Query<Button>(className: "pbr-header-btn").ToList()) oldBtn.RemoveFromHierarchy();
        // The gear and Extract buttons are added before Load Set, so they come first in the header
        // row.
        AddHeaderButton(root);
        AddLoadSetButton(root);
        AddSectionCollapseHook(root);
        BuildColorOnlyToggle();
    }

    // Appended below the gallery rather than in it - a toggle is not a channel and does
    // not belong in the texture list. Styled as a custom check box via CheckboxToggle.
    private void BuildColorOnlyToggle()
    {
        if (listRoot == null) return;
        if (plainStroke == null) return;

        colorOnlyToggle = new Toggle("Color only");
        colorOnlyToggle.name = "pbr-color-only-toggle";
        colorOnlyToggle.AddToClassList("pbr-color-only-toggle");
        // It restyles every surface you paint from now on, so its tooltip covers BOTH states.
        colorOnlyToggle.tooltip =
            "OFF (normal): a plain color stroke also lays down a flat bump, the roughness and the metal, so painting over a material covers it completely instead of recoloring it while its bumps still show through.\n\n" +
            "ON: a stroke touches the color and nothing else, so whatever is underneath keeps its bumps and its shine. Turn it on to glaze or tint over a material on purpose.\n\n" +
            "Either way, a channel this part does not already have is left alone - nothing is created just to write a flat value into it.";
        colorOnlyToggle.value = plainStroke.colorOnly;
        colorOnlyToggle.RegisterValueChangedCallback(evt =>
        {
            // The null check guards against plainStroke being cleared after the toggle was built;
            // the callback runs for as long as the element lives.
            if (plainStroke != null) plainStroke.SetColorOnly(evt.newValue);
        });
        // Follow the setting when it changes elsewhere, e.g. a loaded save.
        plainStroke.OnChanged += RefreshColorOnlyToggle;
        CheckboxToggle.Attach(colorOnlyToggle, theme);
        listRoot.Add(colorOnlyToggle);
    }

    // Show a freshly loaded save's value.
    public void RefreshColorOnlyToggle()
    {
        if (colorOnlyToggle == null || plainStroke == null) return;
        // SetValueWithoutNotify keeps the value-changed callback from firing, so showing a loaded
        // value never writes it back through SetColorOnly.
        colorOnlyToggle.SetValueWithoutNotify(plainStroke.colorOnly);
    }

    // Header-level button that opens the texture-set picker. It sits on the PBR
    // section header row: loads are a PBR-wide action, not any one channel's, so a
    // per-channel control on a row was the wrong home for it.
    private void AddLoadSetButton(VisualElement root)
    {
        if (setLoader == null) return;
        var section = root.Q<CollapsibleSection>("section-pbr");
        if (section == null) return;
        var header = section.Q(null, "collapsible-header");
        if (header == null) return;

        var loadSet = new Button();
        loadSet.text = "Load PBR Set...";
        loadSet.AddToClassList("pbr-header-btn");
        loadSet.tooltip = "Pick the ALBEDO of a texture set. Every other map beside it with the same name - normal, roughness, metallic, AO, height - is found and loaded into its own channel.";
        loadSet.clicked += () => setLoader.ChooseAndLoadSet();
        // The header is a collapse toggle; a header button is not
        loadSet.RegisterCallback<ClickEvent>(evt => evt.StopPropagation(), TrickleDown.NoTrickleDown);
        header.Add(loadSet);

        // Matching the Extract button beside it: both actions belong to the whole set, so
        // hiding one while the other stayed visible would be the layout changing shape for
        // no reason.
        System.Action<bool> applyCollapsed = collapsed =>
        {
            loadSet.style.display = collapsed ? DisplayStyle.None : DisplayStyle.Flex;
        };
        applyCollapsed(section.IsCollapsed);
        // The initial state is applied before the OnToggled subscription, so a section that starts
        // collapsed also starts with the button hidden.
        section.OnToggled += collapsed => applyCollapsed(collapsed);
    }

    // Header click = section collapse (see CollapsibleSection). Toggling the whole PBR
    // section shuts its open channels too.
    private void AddSectionCollapseHook(VisualElement root)
    {
        var section = root.Q<CollapsibleSection>("section-pbr");
        if (section == null) return;
        // Both the open and the close of the section collapse every expanded channel, because the
        // toggle state is ignored.
        section.OnToggled += _ =>
        {
            if (expansion != null) expansion.CollapseAll();
        };
    }

    // Header-level buttons that drive PhotoPBR. The gear is icon-only and does nothing
    // until a layer has been extracted.
    private void AddHeaderButton(VisualElement root)
    {
        if (photoMaterial == null) return;
        var section = root.Q<CollapsibleSection>("section-pbr");
        if (section == null) return;
        // Put the buttons on the section's own header row rather than building a second
        // header inside the box.
        var header = section.Q(null, "collapsible-header");
        if (header == null) return;

        var extract = new Button();
        extract.text = "Extract PBR";
        extract.AddToClassList("pbr-header-btn");
        extract.tooltip = "Run the PhotoPBR engine on the active layer's pixels and write Normal/Metallic/Roughness/AO/Height into the channels below (the layer's color is untouched)";
        extract.clicked += RunExtract;
        header.Add(extract);

        gearBtn = new Button();
        gearBtn.AddToClassList("pbr-header-btn");
        gearBtn.AddToClassList("pbr-header-gear");
        gearBtn.tooltip = "Tune the PhotoPBR settings (run Extract PBR first). Opens the PhotoPBR controls in place of this sidebar.";
        var gearIcon = new VisualElement();
        gearIcon.AddToClassList("btn-glyph");
        gearIcon.pickingMode = PickingMode.Ignore;
        var gearTex = Resources.Load<Texture2D>("Icons/gear-six");
        if (gearTex != null) gearIcon.style.backgroundImage = new StyleBackground(gearTex);
        else gearBtn.text = "*";
        gearBtn.Add(gearIcon);
        gearBtn.clicked += OpenParams;
        gearBtn.SetEnabled(false); // nothing extracted yet
        header.Add(gearBtn);

        // Neither button may toggle the section
        extract.RegisterCallback<ClickEvent>(evt => evt.StopPropagation(), TrickleDown.NoTrickleDown);
        gearBtn.RegisterCallback<ClickEvent>(evt => evt.StopPropagation(), TrickleDown.NoTrickleDown);

        // When the section is closed there's no content box to sit above,
        // so these buttons (which are NOT inside it) hide with it.
        System.Action<bool> applyCollapsed = collapsed =>
        {
            var d = collapsed ? DisplayStyle.None : DisplayStyle.Flex;
            extract.style.display = d;
            gearBtn.style.display = d;
        };
        applyCollapsed(section.IsCollapsed);
        section.OnToggled += collapsed => applyCollapsed(collapsed);

        RefreshGear();
    }

    // The gear is live whenever there is an extract to tune.
    private void RefreshGear()
    {
        if (gearBtn == null) return;
        // The gear needs a sidebar to open into as well as an extract, so it stays dim without
        // paramSidebar even after an extract.
        bool ready = paramSidebar != null && photoMaterial != null && photoMaterial.hasExtractedFromLayer;
        gearBtn.SetEnabled(ready);
    }

    // Open the PhotoPBR controls for the active layer's extract.
    private void OpenParams()
    {
        if (paramSidebar == null || photoMaterial == null || layerManager == null) return;
        // The gear is normally disabled in this state, but a click can still arrive before the
        // next RefreshGear, so the flag is checked again.
        if (!photoMaterial.hasExtractedFromLayer) return;
        paramSidebar.ShowForLayerExtract(layerManager.GetActiveLayerIndex());
    }

    private void RunExtract()
    {
        if (photoMaterial == null || layerManager == null) return;
        int active = layerManager.GetActiveLayerIndex();
        if (statusBar != null)
            statusBar.SetStatus($"Extracting PBR from layer '{layerManager.GetLayerName(active)}'...");
        // The extract runs synchronously here, so the refreshes after it already see the new maps
        // and the hasExtractedFromLayer flag.
        photoMaterial.ExtractPbrFromLayer(active);
        RefreshAllocation();
        RefreshGear();
    }

    private void OnDestroy()
    {
        if (submeshSelection != null)
            submeshSelection.OnSelectionChanged -= HandleSelectionChanged;
        if (plainStroke != null)
            plainStroke.OnChanged -= RefreshColorOnlyToggle;
    }

    private void HandleSelectionChanged(int index)
    {
        RefreshAllocation();
    }

    // ---- channel clicks -- choose what the box is viewing ----------------------------
    //
    // Clicking a row selects that channel for viewing and expands its inline content.

    public event System.Action<PaintChannel> OnChannelSelected;

    private VisualElement BuildRow(PaintChannel ch)
    {
        var container = new VisualElement();
        container.AddToClassList("pbr-channel-container");
        channelContainers[ch] = container;

        // Only the row itself. Expansion content lives on the container, under it.
        var row = new VisualElement();
        row.AddToClassList("pbr-channel-row");
        row.tooltip = $"Show the {DisplayName(ch)} channel in the Texture panel";

        var icon = new VisualElement();
        icon.AddToClassList("pbr-channel-icon");
        icon.pickingMode = PickingMode.Ignore; // the whole row is the click target
        var iconTex = Resources.Load<Texture2D>("Icons/" + IconFor(ch));
        if (iconTex != null) icon.style.backgroundImage = new StyleBackground(iconTex);
        row.Add(icon);

        var name = new Label(DisplayName(ch));
        name.AddToClassList("pbr-channel-name");
        name.pickingMode = PickingMode.Ignore;
        row.Add(name);

        var empty = new Label("Not Found");
        empty.AddToClassList("pbr-channel-empty");
        empty.AddToClassList("pbr-channel-tag-missing");
        empty.pickingMode = PickingMode.Ignore;
        row.Add(empty);
        emptyTags[ch] = empty;

        row.RegisterCallback<ClickEvent>(_ => HandleRowClicked(ch));

        channelRows[ch] = row;
        container.Add(row);
        return container;
    }

    // Click a channel = expand it AND make it the one the PBR box views. Click the open
    // channel again to collapse it. Selection is NOT a toggle: clicking a row always
    // makes it the active one, because there is always exactly one channel being viewed.
    private void HandleRowClicked(PaintChannel ch)
    {
        // Selection comes before the expansion toggle, so expansion content built for the channel
        // already sees it as the active one.
        SelectChannel(ch);
        if (expansion != null) expansion.Toggle(ch);
    }

    public void SelectChannel(PaintChannel ch)
    {
        activeChannel = ch;
        ApplySelectionStyles();
        // The UV preview's display follows the channel the user just picked.
        if (uvPreview != null && uvPreview.previewPanel != null)
            uvPreview.previewPanel.SetDisplayChannel(ch);
        // Listeners are told after the row styles and the UV preview have changed, so they never
        // see the old channel highlighted.
        OnChannelSelected?.Invoke(ch);
    }

    private void ApplySelectionStyles()
    {
        foreach (var kv in channelRows)
        {
            bool isActive = kv.Key == activeChannel;
            var row = kv.Value;
            if (isActive)
            {
                row.AddToClassList("pbr-channel-row-active");
                if (theme != null) theme.SetAccentBorder(row, true);
            }
            else
            {
                row.RemoveFromClassList("pbr-channel-row-active");
                if (theme != null) theme.SetAccentBorder(row, false);
            }
        }
    }

    // ---- presence ------------------------------------------------------------

    // The panel's own container for a channel, expansion content mounting point.
    public VisualElement GetRowContainer(PaintChannel ch)
    {
        // Returns null for a channel that has no row, or before Initialize has built the rows.
        return channelContainers.TryGetValue(ch, out var c) ? c : null;
    }

    public void RefreshAllocation()
    {
        if (paintEngine == null || listRoot == null) return;

        // With no selection controller the panel reads slot 0. A negative index, meaning nothing
        // is selected, leaves pm null and marks all six channels as missing.
        int slot = submeshSelection != null ? submeshSelection.SelectedIndex : 0;
        XDPaint.PaintManager pm = slot >= 0 ? paintEngine.GetPaintManagerByIndex(slot) : null;

        foreach (var ch in ChannelOrder)
        {
            if (!channelRows.TryGetValue(ch, out var row)) continue;

            // Albedo is the base layer - when it's missing the slot simply has no
            // PaintManager at all, which is exactly "albedo is not allocated".
            bool present = ch == PaintChannel.Albedo
                ? pm != null
                : pm != null && paintEngine.ChannelManagerFor(pm, ch) != null;

            if (present) row.RemoveFromClassList("pbr-channel-unallocated");
            else         row.AddToClassList("pbr-channel-unallocated");

            if (emptyTags.TryGetValue(ch, out var empty))
                empty.style.display = present ? DisplayStyle.None : DisplayStyle.Flex;
        }

        // Every poll also re-checks the gear, so an extract made from somewhere other than this
        // panel still enables it within one interval.
        RefreshGear();
    }

    /// <summary>
    /// Rough is shown as "Roughness"; any enum value not listed here falls back to its enum name.
    /// </summary>
    private static string DisplayName(PaintChannel ch)
    {
        switch (ch)
        {
            case PaintChannel.Albedo:   return "Albedo";
            case PaintChannel.Normal:   return "Normal";
            case PaintChannel.Metallic: return "Metallic";
            case PaintChannel.Rough:    return "Roughness";
            case PaintChannel.AO:       return "AO";
            case PaintChannel.Height:   return "Height";
            default:                    return ch.ToString();
        }
    }

    // Per-channel row icon, loaded from Resources at runtime, so no sprite-atlas
    // asset needs to be wired or maintained by hand.
    private static string IconFor(PaintChannel ch)
    {
        switch (ch)
        {
            case PaintChannel.Albedo:   return "image";
            case PaintChannel.Normal:   return "triangle";
            case PaintChannel.Metallic: return "flask";
            case PaintChannel.Rough:    return "blur";
            case PaintChannel.AO:       return "lightbulb";
            case PaintChannel.Height:   return "SteepSkip";
            default:                    return "question";
        }
    }
}
