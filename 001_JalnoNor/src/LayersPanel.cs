/*
 * Builds and drives a UI Toolkit layer list on top of a LayerManager, with one row per layer and
 * the highest layer index at the top. Initialize finds the list and buttons, subscribes
 * RebuildList to OnLayersChanged and draws the rows. Each row's buttons, opacity slider and pop-up
 * menus call into LayerManager, LayerGroups or the assigned bakers and controllers, and report
 * results through the status bar. Every open method first calls ClosePopup, so at most one popup
 * exists, tracked by popup and popupKey, and a root-level pointer handler closes it on outside
 * presses. Row drag-and-drop is a small state machine in the drag fields that turns a drop slot
 * into a layer move; layerManager and uiDocument are set only in Initialize, which the other
 * members rely on.
 */
using UnityEngine;
using UnityEngine.UIElements;
using System.Collections.Generic;
using System;
using System.IO;
using TriLibCore.SFB;
using XDPaint.Core;

public class LayersPanel : MonoBehaviour
{
    /// <summary>
    /// Scene references wired in the inspector. Any of them may be left empty: most code paths
    /// check for null and then skip the action, disable the matching menu item, or fall back to a
    /// simpler path.
    /// </summary>
    public PaintEngine paintEngine;
    public AmbientOcclusionBaker aoBaker;
    public LightingBaker lightingBaker;
    public BakeQualityDialogController bakeQualityDialog;
    public WireframeBaker wireframeBaker;
    public EdgeWearBaker edgeWearBaker;
    public SandpaperBaker sandpaperBaker;
    public BakeProgressDialogController bakeProgress;
    public SymmetrizeController symmetrizer;
    public HueSatAdjustWindow adjustWindow;
    public StatusBarController statusBar;
    public CopyImageController copyImage;
    public UIThemeController theme;
    public SliderStyler sliderStyler;
    public UVPreviewController uvPreview;
    public SubmeshSelectionController submeshSelection;
    public DecalSettings brushSettings;
    public ModelOpacityController modelOpacity;
    public BlendPreviewWindow blendPreview;
    public LayerGroups layerGroups;
    /// <summary>
    /// Fallbacks for texture fills. The tile size is used only when the brush settings carry no
    /// positive tile size, and the cylinder axis replaces the grain axis only in Cylindrical mode.
    /// </summary>
    public float textureFillTileSize = 0.25f;
    public Vector3 textureFillGrainAxis = Vector3.right;
    public Vector3 textureFillCylinderAxis = Vector3.up;
    private LayerManager layerManager;
    private UIDocument uiDocument;
    private VisualElement layerList;
    private Button addBtn;
    private Button removeBtn;
    /// <summary>
    /// Row elements in display order, where index 0 is the top row; row i shows layer
    /// GetLayerCount() - 1 - i. RebuildList keeps this list in step with layerList's children.
    /// </summary>
    private List<VisualElement> rows = new List<VisualElement>();
    private VisualElement popup;
    /// <summary>
    /// Identifies the open popup as "blend:&lt;index&gt;" or "menu:&lt;index&gt;", so a second
    /// press on the same button can be told apart from a press on another row's button or another
    /// kind of button.
    /// </summary>
    private string popupKey;
    // The popup was just closed by an outside click; the button the same click lands on
    // must not reopen it, or its menu flickers instead of closing.
    private string recentlyClosedKey;
    /// <summary>
    /// Unscaled time of that outside-click close; HandlePopupButton treats a press on the same key
    /// within 0.3 seconds as a dismiss.
    /// </summary>
    private float recentlyClosedTime;
    /// <summary>
    /// Drag state for reordering rows. dragRow and dragLayerIndex mark the pressed row, dragPending
    /// is true between the press and the first move past dragThreshold, and dragging is true after
    /// it. CancelDrag resets all of them to null, -1 or false.
    /// </summary>
    private VisualElement dragRow;
    private int dragLayerIndex = -1;
    private int dragPointerId = -1;
    private bool dragPending;
    private bool dragging;
    private Vector2 dragStartPos;
    /// <summary>
    /// Number of non-dragged rows above the pointer, or -1 when no drop is marked; dropMarkRow and
    /// dropMarkAfter record which row carries the insertion line and on which edge.
    /// </summary>
    private int dropSlot = -1;
    private VisualElement dropMarkRow;
    private bool dropMarkAfter;
    /// <summary>
    /// Distance in panel units the pointer must travel from the press before a drag starts, so an
    /// ordinary click on a name still selects the layer.
    /// </summary>
    public float dragThreshold = 6f;

    /// <summary>
    /// Binds the panel to a document and a layer manager. It finds the list and buttons by name,
    /// moves the action buttons into the section header, wires the add, remove and outside-click
    /// handlers, then subscribes to OnLayersChanged and draws the first list. Each call adds
    /// another set of handlers and another subscription.
    /// </summary>
    public void Initialize(UIDocument uiDoc, LayerManager manager)
    {
        uiDocument = uiDoc;
        layerManager = manager;

        VisualElement root = uiDoc.rootVisualElement;
        layerList = root.Q<VisualElement>("layer-list");
        addBtn = root.Q<Button>("layer-add-btn");
        removeBtn = root.Q<Button>("layer-remove-btn");

        // The text arguments are shown only when the icon asset can't be loaded.
        SetButtonIcon(addBtn, "plus", "+");
        SetButtonIcon(removeBtn, "minus", "-");
        MoveActionsIntoHeader(root);

        if (addBtn != null)
            addBtn.clicked += () => layerManager.AddLayer();

        if (removeBtn != null)
        {
            removeBtn.clicked += () =>
            {
                // Removing acts on the active layer. If that layer is the color layer of a
                // material group, the whole group is deleted instead; a refused deletion leaves
                // everything in place and shows the reason in the status bar.
                int idx = layerManager.GetActiveLayerIndex();
                int groupId = layerGroups != null ? layerGroups.GroupOfAlbedoIndex(idx) : -1;
                if (groupId < 0) layerManager.RemoveLayer(idx);
                else if (!layerGroups.DeleteGroup(groupId)) SetStatus(layerGroups.GroupDeleteRefusal(groupId));
            };
        }

        // Registered on the trickle-down pass at the root, so it sees every press before the
        // element under it does. A press outside the open popup closes it and records which popup
        // it was and when, which HandlePopupButton reads when the same press reaches the popup's
        // own button.
        root.RegisterCallback<PointerDownEvent>(evt =>
        {
            if (popup == null) return;
            if (!popup.worldBound.Contains(evt.position))
            {
                recentlyClosedKey = popupKey;
                recentlyClosedTime = UnityEngine.Time.unscaledTime;
                ClosePopup();
            }
        }, TrickleDown.TrickleDown);

        // Any change the manager reports redraws the list from scratch; OnDestroy removes this
        // subscription.
        layerManager.OnLayersChanged += RebuildList;
        RebuildList();
    }

    private void OnDestroy()
    {
        // Unsubscribes so the manager stops calling RebuildList on a destroyed panel.
        if (layerManager != null)
            layerManager.OnLayersChanged -= RebuildList;
    }

    // Move the actions cluster onto the section header's right-hand side, next to the
    // LAYERS title. If anything here can't be found the original footer stays in place.
    private void MoveActionsIntoHeader(VisualElement root)
    {
        VisualElement actions = root.Q("layer-actions");
        if (actions == null) return;
        CollapsibleSection section = root.Q<CollapsibleSection>("section-layers");
        if (section == null) return;
        VisualElement header = section.Q(null, "collapsible-header");
        if (header == null) return;

        actions.RemoveFromHierarchy();
        // The extra class lets the stylesheet lay the cluster out for its new place in the header.
        actions.AddToClassList("layer-actions-header");
        header.Add(actions);

        // Stops clicks on the add and remove buttons from bubbling on into the header, whose own
        // click handling would otherwise receive them as well.
        actions.RegisterCallback<ClickEvent>(evt => evt.StopPropagation(), TrickleDown.NoTrickleDown);

        // Tucked away with the rest of the layer list while the section is collapsed.
        actions.style.display = section.IsCollapsed ? DisplayStyle.None : DisplayStyle.Flex;
        section.OnToggled += collapsed =>
            actions.style.display = collapsed ? DisplayStyle.None : DisplayStyle.Flex;
    }

    private void RebuildList()
    {
        if (layerList == null) return;

        // The popup and any drag refer to rows that are about to be discarded, so both are torn
        // down before the list is cleared.
        ClosePopup();
        CancelDrag();
        layerList.Clear();
        rows.Clear();

        // With no layers, only a placeholder label is shown and the rows list stays empty, which
        // GetActiveRow and RestyleActiveRow then treat as nothing to do.
        if (!layerManager.HasLayers())
        {
            Label placeholder = new Label("No model loaded");
            placeholder.AddToClassList("placeholder-label");
            layerList.Add(placeholder);
            UpdateActionButtons();
            return;
        }

        int count = layerManager.GetLayerCount();
        int active = layerManager.GetActiveLayerIndex();
        // Walks from the highest layer index down, so the top row is the last layer; with 3 layers
        // the rows hold layers 2, 1, 0 in that order.
        for (int i = count - 1; i >= 0; i--)
        {
            VisualElement row = BuildRow(i, i == active);
            layerList.Add(row);
            rows.Add(row);
        }
        UpdateActionButtons();

        // The slider styler is asked to refresh because the rebuild just created new opacity
        // sliders.
        if (sliderStyler != null)
            sliderStyler.Refresh();
    }

    // Make one layer the working target.
    private void SelectLayer(int index)
    {
        // Clicking the layer that is already active does nothing. Otherwise the NoEvent setter is
        // followed by an in-place restyle rather than a full rebuild.
        if (layerManager.GetActiveLayerIndex() == index) return;
        layerManager.SetActiveLayerNoEvent(index);
        RestyleActiveRow();
    }

    // Move the active accent onto whichever row is active now, without rebuilding the list -
    // selecting a layer doesn't change its content, so tearing down the popup, the drag state
    // and every row for it would be a bug.
    private void RestyleActiveRow()
    {
        int active = layerManager.GetActiveLayerIndex();
        UIThemeController theme = Theme();
        int count = layerManager.GetLayerCount();
        for (int i = 0; i < rows.Count; i++)
        {
            // Row i holds layer count - 1 - i. With 4 layers and layer 1 active, only row 2 gets
            // the active class and accent border, and every other row has both removed. The remove
            // button's state is then recomputed from the manager.
            bool isActive = (count - 1 - i) == active;
            VisualElement row = rows[i];
            if (isActive)
            {
                row.AddToClassList("layer-row-active");
                if (theme != null) theme.SetAccentBorder(row, true);
            }
            else
            {
                row.RemoveFromClassList("layer-row-active");
                if (theme != null) theme.SetAccentBorder(row, false);
            }
        }
        UpdateActionButtons();
    }

    // The row for the active layer, for docking palettes under the list. Rows are newest-first,
    // so this maps the layer index back onto the row order the same way RebuildList does.
    public VisualElement GetActiveRow()
    {
        if (layerManager == null || rows == null || rows.Count == 0) return null;
        int active = layerManager.GetActiveLayerIndex();
        if (active < 0) return null;
        int count = layerManager.GetLayerCount();
        // With 5 layers and layer 0 active this gives row 4, the bottom one; any index outside the
        // rows list returns null.
        int row = count - 1 - active;
        if (row < 0 || row >= rows.Count) return null;
        return rows[row];
    }

    /// <summary>
    /// Creates one row: a main line with the visibility, name, optional blend-preview, blend and
    /// menu buttons, and an opacity line below it. Every handler captures index and groupId as they
    /// were at build time, so a handler always refers to the layer position the row was built for.
    /// </summary>
    private VisualElement BuildRow(int index, bool isActive)
    {
        VisualElement row = new VisualElement();
        row.AddToClassList("layer-row");

        if (isActive)
        {
            row.AddToClassList("layer-row-active");
            UIThemeController theme = Theme();
            if (theme != null) theme.SetAccentBorder(row, true);
        }

        VisualElement mainLine = new VisualElement();
        mainLine.AddToClassList("layer-row-main");
        row.Add(mainLine);

        // A material group shows up as ONE row that owns several layers, so its eye button,
        // opacity slider and delete act on that whole cluster instead of on the one layer
        // selected here.
        int groupId = layerGroups != null ? layerGroups.GroupOfAlbedoIndex(index) : -1;

        bool visible = layerManager.IsLayerVisible(index);
        Button visBtn = new Button();
        SetButtonIcon(visBtn, visible ? "eye" : "eye-slash");
        visBtn.AddToClassList("layer-vis-btn");
        visBtn.tooltip = visible ? "Hide layer" : "Show layer";
        if (!visible) visBtn.AddToClassList("layer-vis-off");
        visBtn.clicked += () =>
        {
            bool nowVisible;
            // For a group, the new state is read from this layer and then applied to the whole
            // group, so members that were out of step end up the same. A single layer toggles
            // itself and returns its new state.
            if (groupId >= 0)
            {
                nowVisible = !layerManager.IsLayerVisible(index);
                layerGroups.SetGroupVisible(groupId, nowVisible);
            }
            else
            {
                nowVisible = layerManager.ToggleVisibilityNoEvent(index);
            }
            // The icon, tooltip and dimmed class are updated in place on this button instead of
            // through a rebuild.
            SetButtonIcon(visBtn, nowVisible ? "eye" : "eye-slash");
            visBtn.tooltip = nowVisible ? "Hide layer" : "Show layer";
            if (nowVisible) visBtn.RemoveFromClassList("layer-vis-off");
            else visBtn.AddToClassList("layer-vis-off");
            // Toggling visibility is reported silently, so the row list doesn't rebuild
            // under the pointer - just restyle the rows.
            RestyleActiveRow();
        };
        mainLine.Add(visBtn);

        Label nameLabel = new Label(layerManager.GetLayerName(index));
        nameLabel.AddToClassList("layer-name");
        if (groupId >= 0)
        {
            // The tooltip has three cases: the recorded channels listed by name; no recorded
            // channels at all; or a count when recorded members exist but give no name summary.
            // For example, a count of 1 reads "1 linked channel layer" and a count of 2 reads "2
            // linked channel layers".
            string carried = layerGroups.GroupChannelSummaryRecorded(groupId);
            int recordedChannels = layerGroups.RecordedChannelMemberCount(groupId);
            if (carried.Length > 0)
            {
                nameLabel.tooltip =
                    $"Material group - also carries: {carried}. The eye, opacity and Delete act on all of it together.";

                // Warn when the recorded channels no longer all resolve to live layers.
                string carriedNow = layerGroups.GroupChannelSummary(groupId);
                if (carriedNow.Length != carried.Length)
                    Debug.LogWarning($"[LayerGroups] Group {groupId} records [{carried}] but only [{carriedNow}] resolve to live layers. Group operations will skip the missing ones.");
            }
            else if (recordedChannels == 0)
            {
                nameLabel.tooltip =
                    "Material group - color only, because this material carries no other maps. The eye, opacity and Delete act on the whole group.";
            }
            else
            {
                nameLabel.tooltip =
                    $"Material group with {recordedChannels} linked channel layer{(recordedChannels == 1 ? "" : "s")}. The eye, opacity and Delete act on all of it together.";
            }
        }
        // Clicking the name selects the layer, unless the click ends a drag.
        nameLabel.RegisterCallback<ClickEvent>(evt => { if (!dragging) SelectLayer(index); });
        mainLine.Add(nameLabel);

        // The preview button is added only when a blend preview window is assigned.
        if (blendPreview != null)
        {
            Button previewBtn = new Button();
            SetButtonIcon(previewBtn, "stack");
            previewBtn.AddToClassList("layer-preview-btn");
            previewBtn.tooltip = "Preview every blend mode...";
            previewBtn.clicked += () => blendPreview.OpenForLayer(index);
            mainLine.Add(previewBtn);
        }

        BlendingMode blendMode = layerManager.GetLayerBlendingMode(index);
        Button blendBtn = new Button();
        blendBtn.text = GetBlendShortName(blendMode);
        blendBtn.tooltip = blendMode.ToString();
        blendBtn.AddToClassList("layer-blend-btn");
        // Only modes other than Normal get the accent text and border, so a changed blend mode
        // stands out in the list.
        if (blendMode != BlendingMode.Normal)
        {
            blendBtn.AddToClassList("layer-blend-btn-nondefault");
            UIThemeController theme = Theme();
            if (theme != null)
            {
                theme.SetAccentText(blendBtn, true);
                theme.SetAccentBorder(blendBtn, true);
            }
        }
        // Both popup buttons go through HandlePopupButton, so a second press on the same button
        // closes its popup instead of opening a fresh copy.
        blendBtn.clicked += () => HandlePopupButton($"blend:{index}", blendBtn, () => OpenBlendPopup(index, blendBtn));
        mainLine.Add(blendBtn);

        Button menuBtn = new Button { text = "..." };
        menuBtn.AddToClassList("layer-menu-btn");
        menuBtn.clicked += () => HandlePopupButton($"menu:{index}", menuBtn, () => OpenLayerMenu(index, menuBtn));
        mainLine.Add(menuBtn);

        VisualElement opacityLine = new VisualElement();
        opacityLine.AddToClassList("layer-opacity-row");
        row.Add(opacityLine);

        float currentOpacity = layerManager.GetLayerOpacity(index);
        // The slider ranges from 0 to 1, and its initial value is set without notification, so
        // building the row doesn't fire the change callback and write the opacity back.
        Slider opacitySlider = new Slider(0f, 1f, SliderDirection.Horizontal, 0f);
        opacitySlider.AddToClassList("layer-opacity-slider");
        opacitySlider.SetValueWithoutNotify(currentOpacity);
        opacityLine.Add(opacitySlider);

        Label opacityValueLabel = new Label(FormatPercent(currentOpacity));
        opacityValueLabel.AddToClassList("layer-opacity-value");
        opacityLine.Add(opacityValueLabel);

        // Each value change writes straight through to the layer or to the whole group, and
        // updates the percentage label.
        opacitySlider.RegisterValueChangedCallback(evt =>
        {
            if (groupId >= 0)
                layerGroups.SetGroupOpacity(groupId, evt.newValue);
            else
                layerManager.SetLayerOpacity(index, evt.newValue);
            opacityValueLabel.text = FormatPercent(evt.newValue);
        });

        // Begin and End bracket one slider gesture for the manager or the group. The press is
        // taken on the trickle-down pass, so it is seen on its way to whichever child of the
        // slider is hit.
        opacitySlider.RegisterCallback<PointerDownEvent>(_ =>
        {
            if (groupId >= 0) layerGroups.BeginGroupOpacityDrag(groupId);
            else layerManager.BeginOpacityDrag();
        }, TrickleDown.TrickleDown);
        opacitySlider.RegisterCallback<PointerUpEvent>(_ =>
        {
            if (groupId >= 0) layerGroups.EndGroupOpacityDrag(groupId);
            else layerManager.EndOpacityDrag();
        }, TrickleDown.NoTrickleDown);
        // Losing capture without a PointerUp (alt-tab mid-drag, a modal opening) must end
        // the drag as well.
        opacitySlider.RegisterCallback<PointerCaptureOutEvent>(_ =>
        {
            if (groupId >= 0) layerGroups.EndGroupOpacityDrag(groupId);
            else layerManager.EndOpacityDrag();
        }, TrickleDown.NoTrickleDown);

        // Reordering by drag is handled on the row itself, separately from the controls above.
        RegisterDragHandlers(row, index);

        return row;
    }

    private static string FormatPercent(float value01)
    {
        // Clamps the value to 0..1, then rounds to a whole percent: 0.456 gives "46%", 1.2 gives
        // "100%" and -0.1 gives "0%".
        return Mathf.RoundToInt(Mathf.Clamp01(value01) * 100f) + "%";
    }

    private void UpdateActionButtons()
    {
        // Remove follows the manager's own rule. Add is enabled whenever any layers exist, so it
        // stays disabled while nothing is loaded.
        if (removeBtn != null)
            removeBtn.SetEnabled(layerManager.CanRemoveLayer());
        if (addBtn != null)
            addBtn.SetEnabled(layerManager.HasLayers());
    }

    private void HandlePopupButton(string key, VisualElement anchor, Action open)
    {
        // The PointerDown that reached the panel's handler just closed this very popup
        // - ordinarily because the user clicked this button to dismiss it - and the
        // same event then sees the button underneath and reopens, which reads as the
        // popup flashing. Treat the immediate follow-up as a dismiss.
        bool justClosed = recentlyClosedKey == key
            && UnityEngine.Time.unscaledTime - recentlyClosedTime < 0.3f;
        // Cleared on every press, so the grace window covers only the very next popup-button
        // press. For example, if an outside press closes "menu:2" at 10.0 s and the menu button of
        // row 2 is pressed at 10.1 s, nothing reopens, while a press on "blend:2" opens normally.
        recentlyClosedKey = null;

        if (justClosed || (popup != null && popupKey == key))
        {
            ClosePopup();
            return;
        }
        open();
        // Assigned after open() because every open method starts with ClosePopup, which clears
        // popupKey.
        popupKey = key;
    }

    /// <summary>
    /// Builds the row's menu from top to bottom. Each item's enabled flag reflects whether the
    /// component or condition it needs is present, so unavailable actions show greyed out rather
    /// than hidden. The symmetrize items appear only with a symmetrizer, and group rows get group
    /// versions of move and delete.
    /// </summary>
    private void OpenLayerMenu(int index, VisualElement anchor)
    {
        ClosePopup();

        int groupId = layerGroups != null ? layerGroups.GroupOfAlbedoIndex(index) : -1;

        popup = new VisualElement();
        popup.AddToClassList("layer-popup");

        AddPopupItem(popup, "Bake Max Quality...", bakeQualityDialog != null, () => OpenBakeQualityDialog());
        AddPopupItem(popup, "Rename", true, () => StartRename(index));
        AddPopupItem(popup, "Duplicate", true, () => layerManager.DuplicateLayer(index));
        AddPopupItem(popup, "Adjust Color...", adjustWindow != null, () => adjustWindow.Open(index));
        bool canFillTexture = brushSettings != null && brushSettings.patternTexture != null;
        AddPopupItem(popup, "Fill With Color", paintEngine != null, () => ColorFillLayer(index));
        AddPopupItem(popup, "Fill With Texture", canFillTexture, () => TextureFillLayer(index, LayerManager.TextureFillMode.Directional));
        AddPopupItem(popup, "Fill Triplanar", canFillTexture, () => TextureFillLayer(index, LayerManager.TextureFillMode.Triplanar));
        AddPopupItem(popup, "Fill Cylindrical", canFillTexture, () => TextureFillLayer(index, LayerManager.TextureFillMode.Cylindrical));
        AddPopupItem(popup, "Fill UV 1:1", canFillTexture, () => TextureFillLayer(index, LayerManager.TextureFillMode.UV));
        AddPopupItem(popup, "Import Image...", layerManager != null, () => ImportImageIntoLayer(index));
        AddPopupItem(popup, "Copy to Clipboard", copyImage != null, () => CopyLayerToClipboard(index));
        AddPopupItem(popup, "Paste From Clipboard", layerManager != null, () => PasteClipboardIntoLayer(index));
        AddPopupItem(popup, "Bake AO", aoBaker != null, () => BakeAOIntoLayer(index));
        AddPopupItem(popup, "Bake Wireframe", wireframeBaker != null && paintEngine != null, () => BakeWireframeIntoLayer(index));
        AddPopupItem(popup, "Bake Edge Wear", edgeWearBaker != null && paintEngine != null, () => BakeEdgeWearIntoLayer(index));
        AddPopupItem(popup, "Bake Sandpaper", sandpaperBaker != null && paintEngine != null, () => BakeSandpaperIntoLayer(index));
        AddPopupItem(popup, "Fix Seams", paintEngine != null, () => layerManager.DilateLayer(index, 0));
        if (symmetrizer != null)
        {
            string symAxis = symmetrizer.AxisLetter();
            AddPopupItem(popup, $"Symmetrize: -{symAxis} to +{symAxis}", true, () => SymmetrizeLayer(index, true));
            AddPopupItem(popup, $"Symmetrize: +{symAxis} to -{symAxis}", true, () => SymmetrizeLayer(index, false));
        }
        AddPopupItem(popup, "Merge Down", layerManager.CanMergeDown(index), () => layerManager.MergeDown(index));
        if (groupId >= 0)
        {
            // A group is one unit, so its moves act on the whole cluster instead of splitting
            // the layers apart one notch at a time.
            AddPopupItem(popup, "Move Group Up", (index < layerManager.GetLayerCount() - 1), () => layerGroups.MoveGroupUp(groupId));
            AddPopupItem(popup, "Move Group Down", (index > 0), () => layerGroups.MoveGroupDown(groupId));
        }
        else
        {
            AddPopupItem(popup, "Move Up", (index < layerManager.GetLayerCount() - 1), () => layerManager.MoveUp(index));
            AddPopupItem(popup, "Move Down", (index > 0), () => layerManager.MoveDown(index));
        }
        AddPopupItem(popup, "Clear", paintEngine != null, () => layerManager.ClearLayerAllSubmeshes(index));
        if (groupId >= 0)
        {
            // Say why instead of leaving the item disabled with no explanation.
            string refusal = layerGroups.GroupDeleteRefusal(groupId);
            // The click still checks DeleteGroup's result and reports a refusal in the status bar
            // instead of failing silently.
            AddPopupItem(popup, "Delete Group", refusal.Length == 0, () =>
            {
                if (!layerGroups.DeleteGroup(groupId))
                    SetStatus(layerGroups.GroupDeleteRefusal(groupId));
            }, danger: true);
        }
        else AddPopupItem(popup, "Delete", layerManager.CanRemoveLayer(), () => layerManager.RemoveLayer(index), danger: true);

        AttachPopup(anchor);
    }

    private void OpenBlendPopup(int index, VisualElement anchor)
    {
        ClosePopup();

        popup = new VisualElement();
        popup.AddToClassList("layer-popup");
        popup.AddToClassList("layer-popup-blend");

        ScrollView scroll = new ScrollView(ScrollViewMode.Vertical);
        scroll.AddToClassList("layer-popup-scroll");
        popup.Add(scroll);

        BlendingMode current = layerManager.GetLayerBlendingMode(index);
        // Lists every BlendingMode value in enum order inside a scroll view and highlights the
        // current one; picking a mode just forwards it to the manager.
        foreach (BlendingMode mode in Enum.GetValues(typeof(BlendingMode)))
        {
            BlendingMode captured = mode;
            Button item = AddPopupItem(scroll.contentContainer, captured.ToString(), true,
                () => layerManager.SetLayerBlendingMode(index, captured));
            if (captured == current)
            {
                item.AddToClassList("layer-popup-item-active");
                UIThemeController theme = Theme();
                if (theme != null) theme.SetAccentText(item, true);
            }
        }

        AttachPopup(anchor);
    }

    private Button AddPopupItem(VisualElement parent, string text, bool enabled, Action action, bool danger = false)
    {
        Button btn = new Button();
        btn.text = text;
        btn.AddToClassList("layer-popup-item");
        if (danger) btn.AddToClassList("layer-popup-item-danger");
        btn.SetEnabled(enabled);
        // The popup is closed before the action runs, so an action that opens another window or
        // rebuilds the list doesn't leave this popup behind.
        btn.clicked += () => { ClosePopup(); action(); };
        parent.Add(btn);
        return btn;
    }

    private void AttachPopup(VisualElement anchor)
    {
        VisualElement root = uiDocument.rootVisualElement;
        // Prefers the element with class "app" as the parent, so the popup is laid over the whole
        // app; otherwise it falls back to the document root.
        VisualElement appRoot = root.Q(null, "app");
        if (appRoot == null) appRoot = root;
        appRoot.Add(popup);

        // Open to the left of the button, level with its top.
        Rect anchorBounds = anchor.worldBound;
        // The popup is placed 150 units left of the anchor's x position, at the anchor's top.
        popup.style.left = anchorBounds.x - 150f;
        popup.style.top = anchorBounds.y;

        // Keep the menu on screen - long popups used to run off the bottom.
        popup.RegisterCallback<GeometryChangedEvent>(evt =>
        {
            if (popup == null) return;
            float panelHeight = root.worldBound.height;
            float popupHeight = popup.worldBound.height;
            // With a 600-high panel and a 300-high popup at y 400, the bottom edge at 700 exceeds
            // 596, so top becomes 296. A popup taller than the panel is pinned at 4.
            if (popup.worldBound.y + popupHeight > panelHeight - 4f)
                popup.style.top = Mathf.Max(4f, panelHeight - popupHeight - 4f);
        });
    }

    private void ClosePopup()
    {
        // With no popup open this only clears popupKey, so it can be called freely before opening
        // or rebuilding.
        if (popup != null)
        {
            popup.RemoveFromHierarchy();
            popup = null;
        }
        popupKey = null;
    }

    /// <summary>
    /// Returns three-letter labels for the row's blend button; any mode without a case here is
    /// shown by its full enum name.
    /// </summary>
    public static string GetBlendShortName(BlendingMode mode)
    {
        switch (mode)
        {
            case BlendingMode.Normal: return "Nrm";
            case BlendingMode.Darken: return "Drk";
            case BlendingMode.Multiply: return "Mul";
            case BlendingMode.ColorBurn: return "CBn";
            case BlendingMode.LinearBurn: return "LBn";
            case BlendingMode.DarkerColor: return "DkC";
            case BlendingMode.Lighten: return "Lit";
            case BlendingMode.Screen: return "Scr";
            case BlendingMode.ColorDodge: return "CDg";
            case BlendingMode.LinearDodge: return "LDg";
            case BlendingMode.LighterColor: return "LtC";
            case BlendingMode.Overlay: return "Ovl";
            case BlendingMode.SoftLight: return "SfL";
            case BlendingMode.HardLight: return "HdL";
            case BlendingMode.VividLight: return "VvL";
            case BlendingMode.LinearLight: return "LnL";
            case BlendingMode.PinLight: return "PnL";
            case BlendingMode.HardMix: return "HMx";
            case BlendingMode.Difference: return "Dif";
            case BlendingMode.Exclusion: return "Exc";
            case BlendingMode.Subtract: return "Sub";
            case BlendingMode.Divide: return "Div";
            case BlendingMode.Hue: return "Hue";
            case BlendingMode.Saturation: return "Sat";
            case BlendingMode.Color: return "Col";
            case BlendingMode.Luminosity: return "Lum";
            default: return mode.ToString();
        }
    }

    private void ColorFillLayer(int index)
    {
        if (paintEngine == null) return;

        string layerName = layerManager.GetLayerName(index);
        // The target alpha from the brush settings sets the fill's alpha, which is what
        // lets a fill sit as an overlay over material colour instead of blanking it out.
        float targetOpacity = brushSettings != null ? brushSettings.targetAlpha : 1f;
        // Fills with the current brush color and passes the model opacity controller to the
        // manager along with the fill alpha.
        layerManager.FillLayer(index, paintEngine.brushColor, modelOpacity, targetOpacity);
        SetStatus($"Layer '{layerName}' filled (visible polygons).");
    }

    private void TextureFillLayer(int index, LayerManager.TextureFillMode mode)
    {
        if (brushSettings == null || brushSettings.patternTexture == null) return;

        // The brush color tints the pattern with its alpha forced to 1, and the tint is white when
        // no paint engine is assigned.
        Color tint = Color.white;
        if (paintEngine != null)
        {
            Color c = paintEngine.brushColor;
            tint = new Color(c.r, c.g, c.b, 1f);
        }

        // A brush tile size of 0 or less falls back to textureFillTileSize, which defaults to
        // 0.25.
        float tileSize = brushSettings.tileSize > 0f ? brushSettings.tileSize : textureFillTileSize;
        // Cylindrical fills wrap around the cylinder axis; every other mode gets the grain axis.
        Vector3 axis = mode == LayerManager.TextureFillMode.Cylindrical ? textureFillCylinderAxis : textureFillGrainAxis;

        string layerName = layerManager.GetLayerName(index);
        layerManager.FillLayerWithTexture(index, brushSettings.patternTexture, tint, tileSize, mode, axis);
        SetStatus($"Layer '{layerName}' filled with the current texture ({mode}).");
    }

    /// <summary>
    /// Public entry point that imports into whichever layer is active.
    /// </summary>
    public void ImportImageIntoActiveLayer()
    {
        if (layerManager == null) return;
        ImportImageIntoLayer(layerManager.GetActiveLayerIndex());
    }

    private void ImportImageIntoLayer(int index)
    {
        if (layerManager == null)
            return;

        var filters = ImageFileExtensions.Filters();
        string startDir = ImageDialogFolder.Start();
        // Opens a single-selection file dialog. Cancelling or picking nothing returns quietly, and
        // only the first result is used.
        var items = NativeDialogs.OpenFilePanel("Import Image", startDir, filters, false);
        if (items == null || items.Count == 0)
            return;

        var stream = items[0];
        if (!stream.HasData)
            return;

        string sourceFile = stream.Name;
        Texture2D source = null;
        try
        {
            // A null load is treated as a failure and reported through the alert; an exception is
            // logged and reported in the status bar instead.
            source = ImageFileLoader.Load(sourceFile);
            if (source == null)
            {
                ImageLoadAlert.Failure(sourceFile);
                return;
            }
        }
        catch (Exception e)
        {
            if (source != null) Destroy(source);
            Debug.LogError($"[LayersPanel] Image import failed: {e.Message}");
            SetStatus("Image import failed. Check console.");
            return;
        }

        string layerName = layerManager.GetLayerName(index);
        // The image goes into the submesh chosen in the UI, or -1 when no submesh controller is
        // assigned.
        int targetSubmesh = ResolveTargetSubmesh();
        layerManager.OverwriteLayerWithImage(index, source, targetSubmesh);
        // The loaded texture belongs to this method and is destroyed as soon as
        // OverwriteLayerWithImage returns.
        Destroy(source);
        SetStatus($"Layer '{layerName}' replaced with {Path.GetFileName(sourceFile)}.");
    }

    /// <summary>
    /// Picks the submesh an image goes into. An explicit selection of 0 or more wins; otherwise the
    /// UV preview's current submesh is used, or 0 if the preview has no panel; otherwise -1 when
    /// neither controller is assigned.
    /// </summary>
    private int ResolveTargetSubmesh()
    {
        if (submeshSelection != null)
        {
            int selected = submeshSelection.SelectedIndex;
            if (selected >= 0) return selected;
        }
        if (uvPreview != null)
            return uvPreview.previewPanel != null ? uvPreview.previewPanel.currentSubmeshIndex : 0;
        return -1;
    }

    private void CopyLayerToClipboard(int index)
    {
        if (copyImage == null) return;
        copyImage.CopyLayerToClipboard(index);
    }

    private void PasteClipboardIntoLayer(int index)
    {
        if (layerManager == null) return;
        // HasImage is checked first so that an empty clipboard gets its own message, separate from
        // a read failure.
        if (!CWClipboardBridge.HasImage())
        {
            SetStatus("Clipboard has no image to paste.");
            return;
        }
        if (!CWClipboardBridge.TryGetImageTexture(out Texture2D clipboard) || clipboard == null)
        {
            SetStatus("Could not read a clipboard image (native plugin missing?).");
            return;
        }

        int targetSubmesh = ResolveTargetSubmesh();
        string layerName = layerManager.GetLayerName(index);
        layerManager.OverwriteLayerWithImage(index, clipboard, targetSubmesh);
        // The clipboard texture is destroyed once its pixels have been written into the layer.
        Destroy(clipboard);
        SetStatus($"Layer '{layerName}' replaced with the clipboard image.");
    }

    private void SymmetrizeLayer(int index, bool destPositive)
    {
        if (symmetrizer == null || layerManager == null) return;

        // The symmetrize target is the active layer - make sure the row the menu was
        // opened on is the one that actually gets mirrored.
        layerManager.SetActiveLayer(index);

        string layerName = layerManager.GetLayerName(index);
        SetStatus($"Symmetrizing '{layerName}'...");
        // Returns whether anything changed; false gets a hint message rather than an error.
        bool changed = symmetrizer.SymmetrizeActiveLayer(destPositive);
        SetStatus(changed
            ? $"Symmetrized '{layerName}' across {symmetrizer.AxisLetter()}."
            : "Symmetrize did nothing (check symmetry axis / model).");
    }

    /// <summary>
    /// Runs in one of two ways. With no progress dialog, the bake runs inline and reports at once.
    /// With a dialog, the dialog shows progress and its cancel calls RequestCancel, and the
    /// completion callback tells a cancel from a failure through lastBakeCancelled. isBaking
    /// rejects a second bake while one is running.
    /// </summary>
    private void BakeAOIntoLayer(int index)
    {
        if (aoBaker == null) return;
        if (aoBaker.isBaking)
        {
            SetStatus("An AO bake is already running.");
            return;
        }

        // The name is captured before baking, so the final message uses the name the layer had
        // when the bake started.
        string layerName = layerManager.GetLayerName(index);

        // No dialog wired (older scenes) - keep the original blocking path.
        if (bakeProgress == null)
        {
            SetStatus("Baking AO...");
            bool ok = aoBaker.BakeAOIntoLayer(index);
            SetStatus(ok ? $"AO baked into layer '{layerName}'." : "AO bake failed. Check console.");
            return;
        }

        SetStatus("Baking AO...");
        bakeProgress.Show(
            "Baking Ambient Occlusion",
            "Casting occlusion rays from every textured point on the model. Large models can take a while - you can cancel any time.",
            () => aoBaker.RequestCancel());

        aoBaker.StartBakeAOIntoLayer(index,
            (p, detail) => bakeProgress.SetProgress(p, detail),
            ok =>
            {
                string msg = ok ? $"AO baked into layer '{layerName}'."
                    : (aoBaker.lastBakeCancelled ? "AO bake cancelled." : "AO bake failed. Check console.");
                bakeProgress.Finish(ok, msg);
                SetStatus(msg);
            });
    }

    private void OpenBakeQualityDialog()
    {
        if (bakeQualityDialog != null)
            bakeQualityDialog.Show();
    }

    private void BakeWireframeIntoLayer(int index)
    {
        if (wireframeBaker == null || paintEngine == null) return;

        string layerName = layerManager.GetLayerName(index);
        Color color = paintEngine.brushColor;
        // Runs synchronously only: it draws in the current brush color and reports at once.
        bool ok = wireframeBaker.BakeWireframeIntoLayer(index, color);
        SetStatus(ok ? $"Wireframe baked into layer '{layerName}'." : "Wireframe bake failed. Check console.");
    }

    /// <summary>
    /// Follows the same two-path flow as BakeAOIntoLayer, with the edge wear baker and its own
    /// messages; the inline path sets no "Baking" status first.
    /// </summary>
    private void BakeEdgeWearIntoLayer(int index)
    {
        if (edgeWearBaker == null) return;
        if (edgeWearBaker.isBaking)
        {
            SetStatus("An edge wear bake is already running.");
            return;
        }

        string layerName = layerManager.GetLayerName(index);

        // No dialog wired (older scenes) - keep the original blocking path.
        if (bakeProgress == null)
        {
            bool ok = edgeWearBaker.BakeEdgeWearIntoLayer(index);
            SetStatus(ok
                ? $"Edge wear baked into layer '{layerName}'."
                : "Edge wear bake failed (no hard edges, or no paintable model?).");
            return;
        }

        SetStatus("Baking edge wear...");
        bakeProgress.Show(
            "Baking Edge Wear",
            "Finding the model's convex hard edges and drawing wear along them. You can cancel any time.",
            () => edgeWearBaker.RequestCancel());

        edgeWearBaker.StartBakeEdgeWearIntoLayer(index,
            (p, detail) => bakeProgress.SetProgress(p, detail),
            ok =>
            {
                string msg = ok
                    ? $"Edge wear baked into layer '{layerName}'."
                    : (edgeWearBaker.lastBakeCancelled
                        ? "Edge wear bake cancelled."
                        : "Edge wear bake failed (no hard edges, or no paintable model?).");
                bakeProgress.Finish(ok, msg);
                SetStatus(msg);
            });
    }

    /// <summary>
    /// Follows the same two-path flow as BakeEdgeWearIntoLayer, using the sandpaper baker and its
    /// messages.
    /// </summary>
    private void BakeSandpaperIntoLayer(int index)
    {
        if (sandpaperBaker == null) return;
        if (sandpaperBaker.isBaking)
        {
            SetStatus("A sandpaper bake is already running.");
            return;
        }

        string layerName = layerManager.GetLayerName(index);

        // No dialog wired (older scenes) - keep the original blocking path.
        if (bakeProgress == null)
        {
            bool ok = sandpaperBaker.BakeSandpaperIntoLayer(index);
            SetStatus(ok
                ? $"Sandpaper wear baked into layer '{layerName}'."
                : "Sandpaper bake failed (no sharp corners, or no paintable model?).");
            return;
        }

        SetStatus("Baking sandpaper wear...");
        bakeProgress.Show(
            "Baking Sandpaper",
            "Finding the model's sharp protruding corners and sanding the paint down around them. You can cancel any time.",
            () => sandpaperBaker.RequestCancel());

        sandpaperBaker.StartBakeSandpaperIntoLayer(index,
            (p, detail) => bakeProgress.SetProgress(p, detail),
            ok =>
            {
                string msg = ok
                    ? $"Sandpaper wear baked into layer '{layerName}'."
                    : (sandpaperBaker.lastBakeCancelled
                        ? "Sandpaper bake cancelled."
                        : "Sandpaper bake failed (no sharp corners, or no paintable model?).");
                bakeProgress.Finish(ok, msg);
                SetStatus(msg);
            });
    }

    private void SetStatus(string message)
    {
        // Every message goes through here and is dropped when no status bar is assigned.
        if (statusBar != null) statusBar.SetStatus(message);
    }

    private void StartRename(int index)
    {
        if (layerList == null) return;
        // Maps the layer index to a list child the same way RebuildList orders rows; with 4
        // layers, layer 0 is child 3. An out-of-range index or a row without a name label aborts
        // quietly.
        int rowChildIndex = layerManager.GetLayerCount() - 1 - index;
        if (rowChildIndex < 0 || rowChildIndex >= layerList.childCount) return;
        VisualElement row = layerList[rowChildIndex];
        Label nameLabel = row.Q<Label>(className: "layer-name");
        if (nameLabel == null) return;

        TextField field = new TextField();
        field.value = layerManager.GetLayerName(index);
        field.AddToClassList("layer-name-edit");
        // Restyle the field again once it is on a panel and laid out.
        ForceWhiteRenameText(field);
        field.RegisterCallback<AttachToPanelEvent>(_ => ForceWhiteRenameText(field));
        field.RegisterCallback<GeometryChangedEvent>(_ => ForceWhiteRenameText(field));

        // The text field takes the label's exact slot in the main line, so the row layout doesn't
        // shift.
        VisualElement parent = nameLabel.parent;
        int nameIndex = parent.IndexOf(nameLabel);
        parent.Remove(nameLabel);
        parent.Insert(nameIndex, field);

        // Enter and the focus loss that follows can both reach Commit, so this flag makes the
        // rename happen once. Escape sets the flag without renaming, so its focus loss doesn't
        // commit either, and the rebuild puts the label back.
        bool committed = false;
        void Commit()
        {
            if (committed) return;
            committed = true;
            // Renaming one of a group's layers renames the whole group (name shared).
            int groupId = layerGroups != null ? layerGroups.GroupOfAlbedoIndex(index) : -1;
            if (groupId >= 0) layerGroups.RenameGroup(groupId, field.value);
            else layerManager.RenameLayer(index, field.value);
            RebuildList();
        }

        field.RegisterCallback<KeyDownEvent>(evt =>
        {
            if (evt.keyCode == KeyCode.Return || evt.keyCode == KeyCode.KeypadEnter)
                Commit();
            else if (evt.keyCode == KeyCode.Escape)
            {
                committed = true;
                RebuildList();
            }
        });

        field.RegisterCallback<FocusOutEvent>(_ => Commit());

        field.Focus();
        field.SelectAll();
    }

    // Applies the rename field styling.
    public static void ForceWhiteRenameText(TextField field)
    {
        RenameFieldStyler.Apply(field);
    }

    private void RegisterDragHandlers(VisualElement row, int index)
    {
        row.RegisterCallback<PointerDownEvent>(evt =>
        {
            // Only a left press on the row itself, its name, or its main line background arms a
            // drag. Presses that target the buttons or the slider are ignored here.
            if (evt.button != 0) return;
            VisualElement target = evt.target as VisualElement;
            bool isRowMain = target == row || (target != null && (target.ClassListContains("layer-name") || target.ClassListContains("layer-row-main")));
            if (!isRowMain) return;

            dragPending = true;
            dragging = false;
            dragRow = row;
            dragLayerIndex = index;
            dragStartPos = evt.position;
            dragPointerId = evt.pointerId;
        }, TrickleDown.NoTrickleDown);

        row.RegisterCallback<PointerMoveEvent>(evt =>
        {
            if (dragRow != row) return;

            // Nothing happens until the pointer moves past the threshold. After that, the row
            // captures the pointer so move and up events keep arriving even when the pointer
            // leaves the row.
            if (dragPending && !dragging)
            {
                if (Vector2.Distance(evt.position, dragStartPos) < dragThreshold) return;
                dragging = true;
                dragPending = false;
                row.CapturePointer(dragPointerId);
                row.AddToClassList("layer-row-dragging");
            }
            else if (dragging)
            {
                UpdateDropMark(evt.position);
            }
        }, TrickleDown.NoTrickleDown);

        row.RegisterCallback<PointerUpEvent>(evt =>
        {
            if (dragRow != row) return;

            if (dragging)
            {
                row.ReleasePointer(dragPointerId);
                // dropSlot and dragLayerIndex are read before CancelDrag, which resets both. With
                // 4 layers, dragging layer 1 to slot 1 gives toLayerIndex = 4 - 1 - 1 = 2; a group
                // then takes 2 - 1 = 1 MoveGroupUp step, while a plain layer goes straight to
                // index 2.
                int target = dropSlot;
                int fromLayerIndex = dragLayerIndex;
                CancelDrag();
                if (target >= 0)
                {
                    int count = layerManager.GetLayerCount();
                    int toLayerIndex = count - 1 - target;
                    int groupId = layerGroups != null ? layerGroups.GroupOfAlbedoIndex(fromLayerIndex) : -1;
                    if (groupId >= 0)
                    {
                        for (int i = fromLayerIndex; i < toLayerIndex; i++) layerGroups.MoveGroupUp(groupId);
                        for (int i = fromLayerIndex; i > toLayerIndex; i--) layerGroups.MoveGroupDown(groupId);
                    }
                    else layerManager.MoveLayer(fromLayerIndex, toLayerIndex);
                }
            }
            else
            {
                CancelDrag();
            }
        }, TrickleDown.NoTrickleDown);

        // If the capture is lost mid-drag, the drag is cancelled without moving anything.
        row.RegisterCallback<PointerCaptureOutEvent>(evt =>
        {
            if (dragRow != row) return;
            if (dragging) CancelDrag();
        }, TrickleDown.NoTrickleDown);
    }

    private void UpdateDropMark(Vector2 pointerPos)
    {
        ClearDropMark();

        // Walks the rows top to bottom, skipping the dragged one. The first row whose vertical
        // middle lies below the pointer gets a line on its top edge; otherwise each passed row
        // raises the slot and the last passed row gets a line on its bottom edge. With the pointer
        // above every row the slot is 0, and below all of them it equals the number of other rows.
        int targetSlot = 0;
        VisualElement targetRow = null;
        bool markAfter = false;

        foreach (VisualElement candidate in rows)
        {
            if (candidate == dragRow) continue;
            Rect r = candidate.worldBound;
            float midY = r.center.y;
            if (pointerPos.y < midY)
            {
                targetRow = candidate;
                markAfter = false;
                break;
            }
            targetSlot++;
            targetRow = candidate;
            markAfter = true;
        }

        dropSlot = targetSlot;
        dropMarkRow = targetRow;
        dropMarkAfter = markAfter;

        if (dropMarkRow != null)
        {
            dropMarkRow.AddToClassList(markAfter ? "layer-drop-after" : "layer-drop-before");
            UIThemeController theme = Theme();
            if (theme != null)
            {
                // The insertion line is colored inline with the theme accent on whichever edge was
                // chosen.
                if (markAfter) dropMarkRow.style.borderBottomColor = theme.GetAccent();
                else dropMarkRow.style.borderTopColor = theme.GetAccent();
            }
        }
    }

    private void ClearDropMark()
    {
        if (dropMarkRow != null)
        {
            dropMarkRow.RemoveFromClassList("layer-drop-before");
            dropMarkRow.RemoveFromClassList("layer-drop-after");
            // Resetting the inline colors to StyleKeyword.Null hands the borders back to the
            // stylesheet, and then the theme reapplies its own styling to that row.
            dropMarkRow.style.borderTopColor = StyleKeyword.Null;
            dropMarkRow.style.borderBottomColor = StyleKeyword.Null;
            UIThemeController theme = Theme();
            if (theme != null) theme.Reapply(dropMarkRow);
            dropMarkRow = null;
        }
        // The slot is reset even when no row was marked, so a drop without a mark never moves a
        // layer.
        dropSlot = -1;
    }

    private UIThemeController Theme()
    {
        // When no theme controller is assigned, one is looked up lazily, inactive objects
        // included, and kept in the field. It stays null if the scene has none, and every caller
        // checks for that.
        if (theme == null)
            theme = UnityEngine.Object.FindObjectOfType<UIThemeController>(true);
        return theme;
    }

    // Sets a layer-button's glyph to an icon sprite from Resources/Icons/<iconName>.png.
    // Falls back to the plain text glyph if the asset is missing, so a bad asset path
    // never produces a blank, unlabelled button.
    private void SetButtonIcon(Button btn, string iconName)
    {
        SetButtonIcon(btn, iconName, null);
    }

    private void SetButtonIcon(Button btn, string iconName, string fallbackText)
    {
        if (btn == null) return;

        // Clears the text and removes any earlier glyph child first, so calling this again, as the
        // eye button does on each toggle, swaps the icon instead of stacking a second one.
        btn.text = string.Empty;
        for (int i = btn.childCount - 1; i >= 0; i--)
            if (btn[i].ClassListContains("btn-glyph")) btn.RemoveAt(i);

        Texture2D tex = Resources.Load<Texture2D>("Icons/" + iconName);
        if (tex == null)
        {
            Debug.LogWarning($"LayersPanel: missing icon Resources/Icons/{iconName} - falling back to a text label.");
            if (!string.IsNullOrEmpty(fallbackText)) btn.text = fallbackText;
            return;
        }

        VisualElement glyph = new VisualElement();
        glyph.AddToClassList("btn-glyph");
        // Picking is ignored so presses on the icon reach the button itself.
        glyph.pickingMode = PickingMode.Ignore;
        glyph.style.backgroundImage = new StyleBackground(tex);
        btn.Add(glyph);
    }

    private void CancelDrag()
    {
        if (dragRow != null)
        {
            dragRow.RemoveFromClassList("layer-row-dragging");
            // Capture is released only if this row still holds it; a pending drag that never
            // crossed the threshold captured nothing.
            if (dragging && dragRow.HasPointerCapture(dragPointerId))
                dragRow.ReleasePointer(dragPointerId);
        }
        ClearDropMark();
        dragRow = null;
        dragLayerIndex = -1;
        dragPending = false;
        dragging = false;
        dragPointerId = -1;
    }
}
