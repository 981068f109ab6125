/*
 * Connects the bake panel's controls to the bake manager, the high-poly source list and the normal
 * baker. Initialize must run first: it finds controls by name, seeds cage, resolution and
 * flip-green from saved preferences and subscribes to control and source-list events. Each Apply
 * method pushes one value onto the manager or baker and saves it at once. Pressing Bake may pass
 * through a confirmation dialog for dense sources. RunBake then sets the shared baking flag and
 * shows progress, and its completion callback restores the button, reports a summary and refreshes
 * the picker.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Drives the 'Bake Normal' panel. The user picks a high-poly source, sets Cage / Resolution /
/// Flip Green and presses Bake Normal Map; the bake itself runs in MeshBakeManager.
///
/// Persisted via UserPreferences:
/// - cage (float)                 - cage multiplier
/// - resolution (int, 256-2048)   - target map resolution
/// - flipGreen (bool)             - green-channel convention
/// </summary>
public class NormalBakePanel : MonoBehaviour
{
    [Header("Theme")]
    public UIThemeController theme;

    [Header("Scene References")]
    public MeshBakeManager bakeManager;
    public HighPolyBakeSource bakeSource;
    public NormalMapBaker normalBaker;
    public StatusBarController statusBar;
    public BakeProgressDialogController bakeProgress;
    public HeavyBakeConfirmDialogController heavyConfirm;

    // ----- UI refs -----
    private DarkDropdown sourceDropdown;
    private VisualElement sourceSlot;
    private Toggle showSourceToggle;
    private Slider cageSlider;
    private Label cageValue;
    private Slider resSlider;
    private Label resValue;
    private Toggle flipGreenToggle;
    private Label statusLabel;
    private Button bakeButton;

    /// <summary>
    /// True from RunBake until its completion callback; it blocks a second BakeNow and keeps the
    /// bake button disabled whenever RefreshSourcePicker runs.
    /// </summary>
    private bool baking;

    public void Initialize(UIDocument doc, MeshBakeManager manager, HighPolyBakeSource source)
    {
        bakeManager = manager;
        bakeSource = source;
        // Manager and source are stored before this check, so they stay assigned even when there
        // is no UI to wire.
        if (doc == null || doc.rootVisualElement == null) return;

        var root = doc.rootVisualElement;

        if (theme == null)
            theme = UnityEngine.Object.FindObjectOfType<UIThemeController>(true);

        sourceSlot = root.Q<VisualElement>("hpbake-source-slot");
        if (sourceSlot != null)
        {
            // Replace the slot's contents with the app's own dropdown so the popup matches
            // the other dropdowns.
            sourceSlot.Clear();
            sourceDropdown = new DarkDropdown();
            sourceDropdown.name = "hpbake-source-dropdown";
            sourceDropdown.placeholder = "No high-poly source";
            sourceDropdown.theme = theme;
            sourceSlot.Add(sourceDropdown);
        }
        showSourceToggle = root.Q<Toggle>("hpbake-show-source");
        cageSlider = root.Q<Slider>("hpbake-cage-slider");
        cageValue = root.Q<Label>("hpbake-cage-value");
        resSlider = root.Q<Slider>("hpbake-res-slider");
        resValue = root.Q<Label>("hpbake-res-value");
        flipGreenToggle = root.Q<Toggle>("hpbake-flip-green");
        statusLabel = root.Q<Label>("hpbake-status");
        bakeButton = root.Q<Button>("hpbake-bake-btn");

        // Seed controls from prefs, falling back to the manager's / baker's current values.
        if (cageSlider != null)
        {
            float cage = UserPreferences.GetHPBakeCage(bakeManager != null ? bakeManager.cageMultiplier : 1f);
            // SetValueWithoutNotify seeds the slider before any callback exists; ApplyCage is then
            // called directly so the manager, label and saved value all match the seeded value.
            cageSlider.SetValueWithoutNotify(cage);
            cageSlider.RegisterValueChangedCallback(e => { ApplyCage(e.newValue); });
            ApplyCage(cage);
        }

        if (resSlider != null)
        {
            float res = UserPreferences.GetHPBakeResolution(bakeManager != null ? bakeManager.resolution : 1024);
            resSlider.SetValueWithoutNotify(res);
            resSlider.RegisterValueChangedCallback(e => { ApplyResolution(e.newValue); });
            // The seeded value is snapped as well, so a saved off-ladder value such as 700 becomes
            // 512 and is written back to the slider and to preferences.
            ApplyResolution(v: res);
        }

        if (flipGreenToggle != null)
        {
            // With no baker assigned the fallback passed in is false.
            bool flip = UserPreferences.GetHPBakeFlipGreen(normalBaker != null && normalBaker.flipGreen);
            flipGreenToggle.SetValueWithoutNotify(flip);
            flipGreenToggle.RegisterValueChangedCallback(e => { ApplyFlipGreen(e.newValue); });
            CheckboxToggle.Attach(flipGreenToggle, theme);
            ApplyFlipGreen(flip);
        }

        if (sourceDropdown != null)
            sourceDropdown.onIndexChanged += OnSourceChanged;

        if (showSourceToggle != null)
        {
            showSourceToggle.RegisterValueChangedCallback(e => { ApplyShowSource(e.newValue); });
            CheckboxToggle.Attach(showSourceToggle, theme);
        }

        if (bakeButton != null)
            bakeButton.clicked += BakeNow;

        // Picker contents track the bake source as its list of sources changes.
        if (bakeSource != null)
            bakeSource.OnSourcesChanged += RefreshSourcePicker;

        // Populates the picker and sets enabled states once, even if the source never raises
        // OnSourcesChanged.
        RefreshSourcePicker();
    }

    void OnDestroy()
    {
        if (bakeSource != null)
            bakeSource.OnSourcesChanged -= RefreshSourcePicker;
        if (sourceDropdown != null)
            sourceDropdown.ClosePopup();
    }

    // ----- Public refresh -----
    public void RefreshSourcePicker()
    {
        bool haveSources = bakeSource != null && bakeSource.SourceCount > 0;
        if (sourceDropdown != null)
        {
            if (haveSources)
            {
                sourceDropdown.SetChoices(new List<string>(bakeSource.sourceNames));
                // Clamps the source's stored selection into range, e.g. index 5 with three names
                // selects 2 and index -1 selects 0.
                int idx = Mathf.Clamp(bakeSource.selectedIndex, 0, bakeSource.sourceNames.Count - 1);
                sourceDropdown.SetIndex(idx);
            }
            else
            {
                sourceDropdown.SetChoices(new List<string>());
                // An index of -1 clears the selection to go with the empty choice list.
                sourceDropdown.SetIndex(-1);
            }
            // Closes any open popup so it is not left showing the replaced choices.
            sourceDropdown.ClosePopup();
            sourceDropdown.SetEnabled(haveSources);
        }
        if (showSourceToggle != null)
        {
            showSourceToggle.SetEnabled(haveSources);
            showSourceToggle.SetValueWithoutNotify(bakeSource != null && bakeSource.sourceVisible);
            CheckboxToggle.Refresh(showSourceToggle, theme);
        }
        if (bakeButton != null)
            bakeButton.SetEnabled(haveSources && !baking);

        UpdateStatusLabel();
    }

    // ----- Handlers -----
    private void OnSourceChanged(int index)
    {
        if (bakeSource == null) return;
        // The selection is held by the bake source; the panel only mirrors it in the status text.
        bakeSource.SetSelectedIndex(index);
        UpdateStatusLabel();
    }

    private void ApplyShowSource(bool on)
    {
        if (bakeSource == null) return;
        // The check below handles the case where sourceVisible differs from the requested value
        // after this call.
        bakeSource.SetSourceVisible(on);
        // Keep the toggle in sync with the source's actual visibility.
        if (showSourceToggle != null && showSourceToggle.value != bakeSource.sourceVisible)
        {
            showSourceToggle.SetValueWithoutNotify(bakeSource.sourceVisible);
            CheckboxToggle.Refresh(showSourceToggle, theme);
        }
        UpdateStatusLabel();
    }

    private void UpdateStatusLabel()
    {
        if (statusLabel == null) return;
        // Three states in order: no sources at all, sources but none picked (HasSource false), and
        // a picked source whose triangle count and heaviness are reported.
        if (bakeSource == null || bakeSource.SourceCount == 0)
        {
            statusLabel.text = "No high-poly source available. Load a model whose file carries a denser level (LODs), or import the sculpt alongside the low-poly, then pick it here.";
            return;
        }
        if (!bakeSource.HasSource)
        {
            statusLabel.text = "Pick a source to bake from.";
            return;
        }

        long tris = bakeSource.SelectedTriangleCount();
        string name = bakeSource.SelectedName();
        // N0 with the invariant culture groups digits with commas whatever the user's locale, e.g.
        // 1234567 shows as 1,234,567.
        string line = "Baking from " + name + " (" + tris.ToString("N0", CultureInfo.InvariantCulture) + " triangles).";
        if (bakeSource.IsSelectedHeavy())
            line += " That is dense enough that preparing it will take a while - JalnoNor will ask before it starts.";
        statusLabel.text = line;
    }

    // Cage multiplier, shown relative to the automatic cage.
    private void ApplyCage(float v)
    {
        if (bakeManager != null)
            bakeManager.cageMultiplier = v;
        if (cageValue != null)
            cageValue.text = v.ToString("0.00") + "x auto";
        // Saved on every value change, which includes each step of a slider drag.
        UserPreferences.SaveHPBakeCage(v);
    }

    // Resolution snaps to a powers-of-two ladder (256/512/1024/2048).
    private void ApplyResolution(float v)
    {
        // Rounds first, then snaps: 700.4 becomes 700, then 512.
        int snapped = SnapResolution(Mathf.RoundToInt(v));
        if (bakeManager != null)
            bakeManager.resolution = snapped;
        if (resValue != null)
            resValue.text = snapped.ToString() + "px";
        // Moves the slider thumb onto the snapped rung without re-entering this handler.
        if (resSlider != null && !Mathf.Approximately(resSlider.value, snapped))
            resSlider.SetValueWithoutNotify(snapped);
        UserPreferences.SaveHPBakeResolution(snapped);
    }

    private static int SnapResolution(int v)
    {
        // Thresholds sit halfway between rungs (384, 768, 1536); anything below 384, negatives
        // included, gives 256 and anything at or above 1536 gives 2048.
        if (v < 384) return 256;
        if (v < 768) return 512;
        if (v < 1536) return 1024;
        return 2048;
    }

    private void ApplyFlipGreen(bool v)
    {
        if (normalBaker != null)
            normalBaker.flipGreen = v;
        UserPreferences.SaveHPBakeFlipGreen(v);
    }

    private void BakeNow()
    {
        // Both the panel's own flag and the manager's isBaking are checked, so a bake started
        // elsewhere also blocks this one.
        if (baking || bakeManager == null || bakeSource == null) return;
        if (bakeManager.isBaking) return;
        if (!bakeSource.HasSource)
        {
            SetStatus("Pick a high-poly source to bake from.");
            return;
        }

        // Heavy sources go through the confirm dialog, whose first callback runs the bake and
        // second reports cancellation; with no dialog assigned the bake starts straight away.
        if (bakeSource.IsSelectedHeavy() && heavyConfirm != null)
        {
            heavyConfirm.Show(bakeSource.SelectedTriangleCount(), bakeSource.SelectedName(),
                () => { RunBake(); },
                () => { SetStatus("Normal bake cancelled."); });
            return;
        }
        RunBake();
    }

    private void RunBake()
    {
        baking = true;

        // Captured before the text changes to Baking..., so the completion callback can restore
        // it.
        string origText = bakeButton != null ? bakeButton.text : "Bake Normal Map";
        if (bakeButton != null)
        {
            bakeButton.text = "Baking...";
            bakeButton.SetEnabled(false);
        }
        SetStatus("Baking the normal map...");

        if (bakeProgress != null)
        {
            // The dialog's cancel action only asks the manager to stop; the panel's state is reset
            // solely in the completion callback below.
            bakeProgress.Show("Baking Normal Map",
                "Tracing every point on the low-poly surface out to the high-poly mesh and recording which way it faces. You can cancel any time.",
                () => { bakeManager.RequestCancel(); });
        }

        // The progress value and detail string go straight to the dialog; the completion callback
        // receives whether the bake succeeded.
        bakeManager.StartBakeNormals(
            (p, detail) => { if (bakeProgress != null) bakeProgress.SetProgress(p, detail); },
            (ok) =>
            {
                if (bakeButton != null)
                {
                    bakeButton.text = origText;
                    // Re-enabled here unconditionally; RefreshSourcePicker at the end disables it
                    // again if no source remains.
                    bakeButton.SetEnabled(true);
                }
                // A failed bake is split by lastBakeCancelled into a cancel message or a generic
                // failure hint.
                string summary;
                if (ok)
                {
                    int n = bakeManager.lastSubmeshesBaked;
                    summary = "Normal map baked onto " + n.ToString() + " submesh" + (n == 1 ? "" : "es") + ".";
                    // Warns when missed texels exceed a quarter of encoded ones: with 4000 encoded
                    // the limit is 1000 by integer division, so 1001 missed adds the hint and 1000
                    // does not.
                    if (normalBaker != null && normalBaker.lastTexelsMissed > 0
                        && normalBaker.lastTexelsEncoded > 0
                        && normalBaker.lastTexelsMissed > normalBaker.lastTexelsEncoded / 4)
                    {
                        summary += " A lot of the surface found nothing to trace - try raising Cage.";
                    }
                }
                else if (bakeManager.lastBakeCancelled)
                {
                    summary = "Normal bake cancelled.";
                }
                else
                {
                    summary = "Normal bake failed - check that a model is loaded and that the source is not the same mesh you are painting.";
                }

                if (bakeProgress != null)
                    bakeProgress.Finish(ok, summary);
                SetStatus(summary);
                // Cleared before the refresh so the bake button can be enabled again.
                baking = false;
                RefreshSourcePicker();
            });
    }

    /// <summary>
    /// Writes to the app status bar only; the panel's own status label is handled by
    /// UpdateStatusLabel.
    /// </summary>
    private void SetStatus(string msg)
    {
        if (statusBar != null)
            statusBar.SetStatus(msg);
    }
}
