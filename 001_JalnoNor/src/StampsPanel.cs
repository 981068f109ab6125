using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Stamps window content: thumbnail grid, Open…, Invert toggle. Selection goes through
/// StampManager.SelectStamp / ClearStamp.
/// </summary>
public class StampsPanel : MonoBehaviour
{
    public UIThemeController theme;
    public StampsWindowController stampsWindow;
    // Stamp offset mode (Direct/Follow toggle), shared with BrushSettingsPanel so both
    // "Follow stroke" toggles show one value and write the same field.
    public DecalSettings decalSettings;
    public BrushSettingsPanel brushSettingsPanel;
    public BrushBuilderWindowController brushBuilderWindow;
    public AbrImporter abrImporter;

    private StampManager stampManager;
    private UIDocument uiDocument;
    private VisualElement stampGrid;
    private Button stampEditorBtn;
    private Button stampLoadBtn;
    private Button stampAbrBtn;
    private Toggle stampInvert;
    // Set of stamp indices flagged inverted. Read by HighlightGrid and the Invert callback to
    // sync the Invert toggle.
    private HashSet<int> invertedStamps = new HashSet<int>();
    private List<VisualElement> stampThumbs = new List<VisualElement>();
    private int activeIndex = -1;
    // Last selection made in this panel; -1 for None.
    private int pendingIndex = -1;
    private Toggle stampFollow;
    // Toggles a stamp between its original colors and a luminance → alpha mask.
    private Toggle stampLumaAlpha;
    // Large preview of the current stamp under the grid.
    private VisualElement currentPreview;
    private Label currentLabel;
    // True while None is the selection made in this panel.
    private bool pendingNone;
    // The "None" thumbnail; HighlightGrid restyles it along with the stamp thumbnails.
    private VisualElement noneThumb;

    public void Initialize(UIDocument uiDoc, StampManager manager)
    {
        uiDocument = uiDoc;
        stampManager = manager;
        VisualElement root = uiDoc.rootVisualElement;
        stampGrid = root.Q("stamp-grid");
        stampEditorBtn = root.Q<Button>("stamp-editor-btn");
        stampLoadBtn = root.Q<Button>("stamp-load-btn");
        stampAbrBtn = root.Q<Button>("stamp-abr-btn");
        stampInvert = root.Q<Toggle>("stamp-invert");
        stampFollow = root.Q<Toggle>("stamp-follow");
        stampLumaAlpha = root.Q<Toggle>("stamp-luma-alpha");
        currentPreview = root.Q("stamp-current-preview");
        currentLabel = root.Q<Label>("stamp-current-label");
        // Loads textures only on first use, so a second Initialize does not reload an already
        // filled list.
        if (stampManager.stampTextures.Count == 0)
        {
            stampManager.LoadStampTextures();
        }
        RebuildGrid();

        if (stampEditorBtn != null)
        {
            if (brushBuilderWindow == null)
            {
                // No Brush Editor wired in this scene; hide the button instead of leaving a dead control.
                stampEditorBtn.style.display = DisplayStyle.None;
            }
            else
            {
                // Close Stamps first, then open the editor.
                stampEditorBtn.clicked += () =>
                {
                    CloseWindow();
                    brushBuilderWindow.SetOpen(true);
                };
            }
        }
        if (stampLoadBtn != null)
        {
            stampLoadBtn.clicked += () =>
            {
                // Returns the index of the stamp to select, or -1 when nothing was loaded.
                int loaded = stampManager.LoadImageStampFromDialog();
                // A cancelled or failed load leaves the grid and selection untouched.
                if (loaded < 0)
                {
                    return;
                }
                // Rebuild before selecting, so the new index already has a thumbnail to highlight.
                RebuildGrid();
                CommitSelection(loaded);
                // A white brush color keeps a loaded image stamp showing its own colors.
                if (stampManager.paintEngine != null)
                {
                    stampManager.paintEngine.SetBrushColorFromTool(Color.white);
                }
                // A multi-file pick imports every file; keep the panel open so they can be reviewed.
                if (stampManager.lastImportCount <= 1)
                {
                    CloseWindow();
                }
            };
        }
        if (stampInvert != null)
        {
            CheckboxToggle.Attach(stampInvert, Theme());
            stampInvert.RegisterValueChangedCallback(evt =>
            {
                int target = CurrentInvertTarget();
                // With no stamp to act on, the toggle snaps back to off rather than showing a
                // state nothing holds.
                if (target < 0 || stampManager == null)
                {
                    stampInvert.SetValueWithoutNotify(false);
                    CheckboxToggle.Refresh(stampInvert, Theme());
                    return;
                }
                // Refused stamps don't register; revert the toggle to its real state.
                if (!stampManager.InvertStamp(target))
                {
                    // The local set is only changed after InvertStamp succeeds, so it matches the
                    // stamps that really were inverted.
                    stampInvert.SetValueWithoutNotify(invertedStamps.Contains(target));
                    CheckboxToggle.Refresh(stampInvert, Theme());
                    return;
                }
                if (evt.newValue)
                {
                    invertedStamps.Add(target);
                }
                else
                {
                    invertedStamps.Remove(target);
                }
                // Rebuild refreshes the thumbnails with the changed textures; HighlightGrid then
                // restores selection and toggle states lost by the rebuild.
                RebuildGrid();
                HighlightGrid(target);
            });
        }
        if (stampLumaAlpha != null)
        {
            CheckboxToggle.Attach(stampLumaAlpha, Theme());
            stampLumaAlpha.RegisterValueChangedCallback(evt =>
            {
                int target = CurrentInvertTarget();
                if (target < 0 || stampManager == null)
                {
                    stampLumaAlpha.SetValueWithoutNotify(false);
                    CheckboxToggle.Refresh(stampLumaAlpha, Theme());
                    return;
                }
                bool ok = evt.newValue
                    ? stampManager.ConvertToLuminanceMask(target)
                    : stampManager.RestoreColorStamp(target);
                // On refusal, revert the toggle to the stamp's actual state.
                if (!ok)
                {
                    // The toggle is reset from the manager's IsLuminanceMask, not from the
                    // requested value.
                    stampLumaAlpha.SetValueWithoutNotify(stampManager.IsLuminanceMask(target));
                    CheckboxToggle.Refresh(stampLumaAlpha, Theme());
                    return;
                }
                // Only on enable: a mask stamp starts painting with a white brush color.
                if (evt.newValue && stampManager.paintEngine != null)
                {
                    stampManager.paintEngine.SetBrushColorFromTool(Color.white);
                }
                RebuildGrid();
                HighlightGrid(target);
            });
        }
        if (stampAbrBtn != null)
        {
            stampAbrBtn.clicked += () =>
            {
                if (abrImporter == null)
                {
                    return;
                }
                int found = abrImporter.ImportFromDialog();
                // The grid is rebuilt even when nothing was found, since an import may have added
                // stamps without returning one to select.
                RebuildGrid();
                if (found >= 0)
                {
                    // A white brush color keeps an imported ABR stamp showing its own colors.
                    if (stampManager.paintEngine != null)
                    {
                        stampManager.paintEngine.SetBrushColorFromTool(Color.white);
                    }
                    pendingNone = false;
                    CommitSelection(found);
                }
            };
        }
        if (stampFollow != null)
        {
            CheckboxToggle.Attach(stampFollow, Theme());
            SyncFollowToggle();
            stampFollow.RegisterValueChangedCallback(evt =>
            {
                if (decalSettings != null)
                {
                    // Writes the shared DecalSettings field; the Brush panel reads the same field
                    // when synced below.
                    decalSettings.followStroke = evt.newValue;
                }
                // Remember the choice for the next app launch.
                UserPreferences.SaveBrushFollowStroke(evt.newValue);
                // Keep the Brush panel's own Direct/Follow toggle in step with this one.
                if (brushSettingsPanel != null)
                {
                    // This sync writes without notify, so it does not call back into this panel.
                    brushSettingsPanel.SyncFollowStrokeFromBrush();
                }
            });
        }
    }

    /// Called by BrushSettingsPanel when the stamp offset mode changes there, so this panel's
    /// Follow toggle doesn't keep a stale value.
    public void SyncFollowStrokeFromBrush()
    {
        SyncFollowToggle();
    }

    private void SyncFollowToggle()
    {
        if (stampFollow == null || decalSettings == null)
        {
            return;
        }
        // SetValueWithoutNotify keeps a sync from firing the change callback, which would save
        // preferences again.
        stampFollow.SetValueWithoutNotify(decalSettings.followStroke);
        CheckboxToggle.Refresh(stampFollow, Theme());
    }

    public void OnWindowOpened()
    {
        // Opening the window drops any earlier panel selection and starts from the manager's
        // current stamp; -1 when there is no manager.
        pendingIndex = stampManager != null ? stampManager.currentStampIndex : -1;
        pendingNone = pendingIndex < 0;
        HighlightGrid(pendingIndex);
        SyncFollowToggle();
    }

    private void CommitSelection(int index)
    {
        // Any negative index means None and clears the manager's stamp.
        if (index < 0)
        {
            stampManager.ClearStamp();
        }
        else
        {
            stampManager.SelectStamp(index);
        }
        pendingIndex = index;
        pendingNone = index < 0;
        // Unlike HighlightGrid alone, this also updates the large preview and label.
        HighlightStamp(index);
    }

    private void CloseWindow()
    {
        if (stampsWindow != null)
        {
            stampsWindow.SetOpen(false);
        }
    }

    /// <summary>Select a stamp by index; an out-of-range index selects None.</summary>
    public void ApplyStampSelection(int index)
    {
        if (stampManager == null)
        {
            return;
        }
        if (index >= 0 && index < stampManager.stampTextures.Count)
        {
            stampManager.SelectStamp(index);
        }
        else
        {
            stampManager.ClearStamp();
            // Normalised to -1 so pendingIndex and the highlight agree that None is selected.
            index = -1;
        }
        pendingIndex = index;
        HighlightStamp(index);
    }

    /// Rebuilds the grid and selects the given stamp (None when out of range).
    public void RefreshAndSelect(int index)
    {
        RebuildGrid();
        ApplyStampSelection(index);
    }

    private void RebuildGrid()
    {
        if (stampGrid == null)
        {
            return;
        }
        // The grid is built from scratch each time: None thumb first, then one thumb per texture,
        // so grid child i+1 is stamp i.
        stampGrid.Clear();
        stampThumbs.Clear();
        stampGrid.Add(BuildNoneThumb());
        for (int i = 0; i < stampManager.stampTextures.Count; i++)
        {
            // A copy per iteration so each click handler keeps its own index.
            int index = i;
            Texture2D tex = stampManager.stampTextures[i];
            VisualElement thumb = new VisualElement();
            thumb.AddToClassList("stamp-thumb");
            // A null texture still gets a thumbnail so the list positions stay aligned with stamp
            // indices.
            if (tex != null)
            {
                thumb.style.backgroundImage = new StyleBackground(tex);
            }
            // A double click also closes the window.
            thumb.RegisterCallback<ClickEvent>(evt =>
            {
                pendingNone = false;
                CommitSelection(index);
                if (evt.clickCount >= 2)
                {
                    CloseWindow();
                }
            }, TrickleDown.NoTrickleDown);
            stampGrid.Add(thumb);
            stampThumbs.Add(thumb);
        }
        // The panel's own selection wins; the manager's current stamp is used only when the panel
        // has none.
        int show = pendingIndex >= 0 ? pendingIndex : stampManager.currentStampIndex;
        HighlightGrid(show);
    }

    private void HighlightStamp(int index)
    {
        HighlightGrid(index);
        UpdateCurrentPreview(index);
    }

    private VisualElement BuildNoneThumb()
    {
        VisualElement none = new VisualElement();
        none.AddToClassList("stamp-thumb");
        none.style.borderTopWidth = 1f;
        none.style.borderRightWidth = 1f;
        none.style.borderBottomWidth = 1f;
        none.style.borderLeftWidth = 1f;
        none.style.justifyContent = Justify.Center;
        none.style.alignItems = Align.Center;
        Label label = new Label("None");
        label.AddToClassList("stamp-none-label");
        // The label ignores picking so clicks on the text reach the None element's handler.
        label.pickingMode = PickingMode.Ignore;
        none.Add(label);
        none.RegisterCallback<ClickEvent>(evt =>
        {
            pendingNone = true;
            CommitSelection(-1);
            if (evt.clickCount >= 2)
            {
                CloseWindow();
            }
        }, TrickleDown.NoTrickleDown);
        // Kept so HighlightGrid can restyle the None thumb after each rebuild replaces it.
        noneThumb = none; // HighlightGrid owns this element's colors from here on
        ApplyNoneIdleBorder();
        return none;
    }

    /// Neutral border for an idle "None" button. Called from BuildNoneThumb and from
    /// HighlightGrid when "None" is deselected again.
    private void ApplyNoneIdleBorder()
    {
        if (noneThumb == null)
        {
            return;
        }
        // Mid grey at 0.9 alpha, set inline so it overrides the class styling.
        Color idle = new Color(0.55f, 0.55f, 0.55f, 0.9f);
        noneThumb.style.borderTopColor = idle;
        noneThumb.style.borderRightColor = idle;
        noneThumb.style.borderBottomColor = idle;
        noneThumb.style.borderLeftColor = idle;
    }

    private void HighlightGrid(int index)
    {
        activeIndex = index;
        UIThemeController themeController = Theme();
        if (noneThumb != null)
        {
            bool noneSelected = index < 0;
            if (noneSelected)
            {
                noneThumb.AddToClassList("stamp-thumb-active");
            }
            else
            {
                noneThumb.RemoveFromClassList("stamp-thumb-active");
            }
            if (themeController != null)
            {
                themeController.SetAccentBorder(noneThumb, noneSelected);
            }
            // Re-applied after SetAccentBorder so a deselected None shows the neutral border
            // again.
            if (!noneSelected)
            {
                ApplyNoneIdleBorder();
            }
        }
        for (int i = 0; i < stampThumbs.Count; i++)
        {
            // Any negative index leaves every stamp thumb unselected.
            bool selected = i == index;
            if (selected)
            {
                stampThumbs[i].AddToClassList("stamp-thumb-active");
            }
            else
            {
                stampThumbs[i].RemoveFromClassList("stamp-thumb-active");
            }
            if (themeController != null)
            {
                themeController.SetAccentBorder(stampThumbs[i], selected);
            }
        }

        if (stampInvert != null)
        {
            // Both toggles are set without notify, so highlighting never triggers an invert or
            // conversion.
            stampInvert.SetValueWithoutNotify(index >= 0 && invertedStamps.Contains(index));
            CheckboxToggle.Refresh(stampInvert, themeController);
        }
        if (stampLumaAlpha != null)
        {
            bool converted = index >= 0 && stampManager != null && stampManager.IsLuminanceMask(index);
            stampLumaAlpha.SetValueWithoutNotify(converted);
            CheckboxToggle.Refresh(stampLumaAlpha, themeController);
            // A stamp that ignores stamp color has nothing for this to change, and the
            // Luma→Alpha checkbox should say so rather than being silently inert. A stamp
            // already converted to a mask can always be toggled back, regardless of its
            // current preserveColor flag.
            bool preservesColor = converted
                || (index >= 0 && stampManager != null
                    && index < stampManager.stampPreserveColor.Count
                    && stampManager.stampPreserveColor[index]);
            stampLumaAlpha.SetEnabled(preservesColor);
        }
    }

    /// The stamp the Invert and Luma→Alpha toggles act on: the panel's last selection,
    /// otherwise the manager's current stamp.
    private int CurrentInvertTarget()
    {
        // A pending selection takes priority over the manager's current stamp.
        if (pendingIndex >= 0)
        {
            return pendingIndex;
        }
        if (stampManager == null)
        {
            return -1;
        }
        return stampManager.currentStampIndex;
    }

    private void UpdateCurrentPreview(int index)
    {
        // Preview shows only for an in-range index with a non-null texture; anything else shows
        // None.
        bool has = stampManager != null && index >= 0 && index < stampManager.stampTextures.Count
            && stampManager.stampTextures[index] != null;
        if (currentPreview != null)
        {
            if (has)
            {
                currentPreview.style.backgroundImage = new StyleBackground(stampManager.stampTextures[index]);
            }
            else
            {
                currentPreview.style.backgroundImage = StyleKeyword.None;
            }
        }
        if (currentLabel != null)
        {
            currentLabel.text = has ? "Brush selected" : "None";
        }
    }

    private UIThemeController Theme()
    {
        if (theme == null)
        {
            theme = FindObjectOfType<UIThemeController>(true);
        }
        return theme;
    }
}
