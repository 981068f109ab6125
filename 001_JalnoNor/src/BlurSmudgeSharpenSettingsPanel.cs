/*
 * Drives four brush controllers from one popup. A segmented toggle chooses which brush's Amount
 * and Falloff the two shared chips edit, and a Momentum chip appears only in streak mode.
 * Initialize stores the controllers; if the UI root exists, it loads every saved value, pushes
 * them to the brushes and builds the bar. Update completes a deferred Initialize, follows
 * whichever brush reports active, keeps the toggle and chips in step, and shows or hides the bar
 * when activity changes. The field current is the shared key: chip getters, setters, toggle and
 * momentum visibility all read it.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Combined settings panel for the Blur, Smudge, Sharpen and Streak tools, shown as a single
/// popup while any of them is the active tool.
///
/// A segmented toggle switches between Blur, Smudge, Sharpen and Streak. The modes are
/// alternatives, one is always current, so a toggle is the right control.
///
/// Layout, left to right:  [Blur | Smudge | Sharpen | Streak]   [Amount] [Falloff] [Momentum]
/// (Momentum only for Streak.)
///
/// Per-brush values are kept on their own controllers so each keeps its own settings, and are
/// mirrored to UserPreferences.
/// </summary>
public class BlurSmudgeSharpenSettingsPanel : MonoBehaviour
{
    static readonly Color PanelBg = new Color(0.05f, 0.07f, 0.09f, 0.92f);
    static readonly Color EdgeCol = new Color(1f, 1f, 1f, 0.14f);

    public ToolsPanel toolsPanel;
    public BlurBrushController blurBrush;
    public SmudgeBrushController smudgeBrush;
    public SharpenBrushController sharpenBrush;
    public StreakBrushController streakBrush;
    public UIThemeController theme;

    public const string ModeBlur = "blur";
    public const string ModeSmudge = "smudge";
    public const string ModeSharpen = "sharpen";
    public const string ModeStreak = "streak";

    UIDocument uiDocument;
    VisualElement uiRoot;

    float blurAmount = 0.5f, blurFalloff = 0.5f;
    float smudgeStrength = 0.5f, smudgeFalloff = 0.5f;
    float sharpenAmount = 0.5f, sharpenFalloff = 0.5f;
    float streakAmount = 0.5f, streakFalloff = 0.5f, streakMomentum = 0.4f;

    string current = ModeBlur;

    VisualElement barRoot;
    PopupChipBar chipBar;
    SegmentedControl toggle;
    VisualElement momentumChip;
    string lastChipMode;
    bool lastActive;

    public void Initialize(UIDocument doc, BlurBrushController blur, SmudgeBrushController smudge, SharpenBrushController sharpen, StreakBrushController streak)
    {
        uiDocument = doc;
        blurBrush = blur;
        smudgeBrush = smudge;
        sharpenBrush = sharpen;
        streakBrush = streak;
        // Returning here skips loading preferences as well as building the bar, so the brushes
        // keep their own values until Update repeats this call once the root exists.
        if (doc == null || doc.rootVisualElement == null) return;
        uiRoot = doc.rootVisualElement;
        if (theme == null) theme = FindObjectOfType<UIThemeController>(true);

        blurAmount = UserPreferences.GetBlurAmount(blurBrush != null ? blurBrush.blurAmount : 0.5f);
        blurFalloff = UserPreferences.GetBlurFalloff(blurBrush != null ? blurBrush.blurFalloff : 0.5f);
        smudgeStrength = UserPreferences.GetSmudgeStrength(smudgeBrush != null ? smudgeBrush.smudgeStrength : 0.5f);
        smudgeFalloff = UserPreferences.GetSmudgeFalloff(smudgeBrush != null ? smudgeBrush.smudgeFalloff : 0.5f);
        sharpenAmount = UserPreferences.GetSharpenAmount(sharpenBrush != null ? sharpenBrush.sharpenAmount : 0.5f);
        sharpenFalloff = UserPreferences.GetSharpenFalloff(sharpenBrush != null ? sharpenBrush.sharpenFalloff : 0.5f);
        // With no streak brush, amount and momentum fall back to 1, not 0.5 or the field's initial
        // 0.4.
        streakAmount = UserPreferences.GetStreakAmount(streakBrush != null ? streakBrush.streakAmount : 1f);
        streakFalloff = UserPreferences.GetStreakFalloff(streakBrush != null ? streakBrush.streakFalloff : 0.5f);
        streakMomentum = UserPreferences.GetStreakMomentum(streakBrush != null ? streakBrush.streakMomentum : 1f);
        PushAllToBrushes();
        EnsureBar();
    }

    void Update()
    {
        // Finishes an Initialize that returned early before the UI root existed.
        if (uiRoot == null && uiDocument != null && uiDocument.rootVisualElement != null)
        {
            // Once the root exists, this call sets uiRoot, so the condition is false from then on.
            // Resetting lastActive to false forces the activity block below to run if a tool is
            // already active, which reveals the newly built bar.
            Initialize(uiDocument, blurBrush, smudgeBrush, sharpenBrush, streakBrush);
            lastActive = false;
        }

        // ActiveMode checks blur, smudge, sharpen and streak in that order, so if two brushes
        // report active, the earlier one wins; it returns null when none is active.
        string active = ActiveMode();
        bool anyActive = active != null;

        // The mode in use when the panel appears is the one you want to adjust.
        if (anyActive && active != current)
        {
            // When no tool is active, current keeps its last value, so the toggle and chips stay
            // on the last used mode.
            current = active;
            if (toggle != null) toggle.SetValue(current);
            if (chipBar != null) chipBar.RefreshValues();
        }

        // This runs every frame but does work only when current differs from lastChipMode.
        SyncChipVisibility();

        if (anyActive != lastActive)
        {
            // As in the blur-only panel, display changes and refreshes happen on transitions, not
            // every frame.
            lastActive = anyActive;
            if (barRoot == null && anyActive) EnsureBar();
            if (barRoot != null) barRoot.style.display = anyActive ? DisplayStyle.Flex : DisplayStyle.None;
            if (anyActive && chipBar != null) { chipBar.RefreshTheme(); chipBar.RefreshValues(); }
            if (!anyActive && chipBar != null) chipBar.ClosePopup();
        }
        if (anyActive && chipBar != null) chipBar.Tick(barRoot);
    }

    string ActiveMode()
    {
        if (blurBrush != null && blurBrush.blurActive) return ModeBlur;
        if (smudgeBrush != null && smudgeBrush.smudgeActive) return ModeSmudge;
        if (sharpenBrush != null && sharpenBrush.sharpenActive) return ModeSharpen;
        if (streakBrush != null && streakBrush.streakActive) return ModeStreak;
        return null;
    }

    bool EnsureBar()
    {
        if (barRoot != null) return true;
        // Unlike Update, this never fetches the root itself; it relies on Initialize having set
        // uiRoot.
        if (uiRoot == null) return false;

        VisualElement host = uiRoot.Q("central-tool-settings");
        if (host == null) host = uiRoot.Q("viewport-overlay") ?? uiRoot.Q("app") ?? uiRoot;

        barRoot = new VisualElement();
        barRoot.name = "blur-smudge-sharpen-options";
        barRoot.pickingMode = PickingMode.Ignore;
        var rs = barRoot.style;
        rs.flexDirection = FlexDirection.Row;
        rs.justifyContent = Justify.Center;
        rs.alignItems = Align.FlexEnd;

        VisualElement panel = new VisualElement();
        var ps = panel.style;
        ps.flexDirection = FlexDirection.Row;
        ps.alignItems = Align.Center;
        ps.height = 48f;
        ps.paddingLeft = 8f; ps.paddingRight = 8f;
        ps.paddingTop = 5f; ps.paddingBottom = 5f;
        ps.backgroundColor = PanelBg;
        ps.borderTopLeftRadius = 10f; ps.borderTopRightRadius = 10f;
        ps.borderBottomLeftRadius = 10f; ps.borderBottomRightRadius = 10f;
        ps.borderTopWidth = 1f; ps.borderBottomWidth = 1f;
        ps.borderLeftWidth = 1f; ps.borderRightWidth = 1f;
        ps.borderTopColor = EdgeCol; ps.borderBottomColor = EdgeCol;
        ps.borderLeftColor = EdgeCol; ps.borderRightColor = EdgeCol;

        // Mode toggle on the left.
        toggle = new SegmentedControl(theme);
        // onChange is set before Build, so any change the control reports goes to OnToggle.
        toggle.onChange = OnToggle;
        var topt = new List<SegmentedControl.Option>();
        topt.Add(new SegmentedControl.Option { value = ModeBlur, label = "Blur", tooltip = "Blur brush (soften paint under the brush)" });
        topt.Add(new SegmentedControl.Option { value = ModeSmudge, label = "Smudge", tooltip = "Smudge (drag colors together, like a finger through wet paint)" });
        topt.Add(new SegmentedControl.Option { value = ModeSharpen, label = "Sharpen", tooltip = "Sharpen brush (accentuate detail under the brush)" });
        topt.Add(new SegmentedControl.Option { value = ModeStreak, label = "Streak", tooltip = "Streak (hold and the paint runs downhill like water; it keeps running for a moment after you let go)" });
        VisualElement tog = toggle.Build(topt, current);
        tog.AddToClassList("smear-toolbar-seg");
        tog.style.marginRight = 8f;
        panel.Add(tog);

        chipBar = new PopupChipBar(uiDocument, theme);
        // chipWidth is 126 when Amount is built and 118 for Falloff and Momentum.
        chipBar.useValueBar = true;
        chipBar.compactChip = true;
        chipBar.chipWidth = 126f;

        // The two shared values read and write whichever mode is current.
        panel.Add(chipBar.BuildChip("Amount", 0f, 1f, () => CurrentAmount(), v => SetAmount(v),
            v => v.ToString("0.00"), "How strong the effect is under the brush."));
        chipBar.chipWidth = 118f;
        panel.Add(chipBar.BuildChip("Falloff", 0f, 1f, () => CurrentFalloff(), v => SetFalloff(v),
            v => v.ToString("0.00"), "How softly the effect fades from the brush center to its edge."));

        // Only the streak uses momentum, so this one is hidden for the others.
        momentumChip = chipBar.BuildChip("Momentum", 0f, 1f, () => streakMomentum, v => SetMomentum(v),
            v => v.ToString("0.00"), "How long the paint keeps running after you release the button.");
        // The Momentum chip is always in the layout; SyncChipVisibility hides it with display
        // rather than removing it.
        panel.Add(momentumChip);

        chipBar.EnsurePopup();
        // Clearing lastChipMode defeats SyncChipVisibility's early return, so the new chip's
        // display is set straight away; with current at "blur", it starts hidden.
        lastChipMode = null;
        SyncChipVisibility();

        barRoot.Add(panel);
        host.Add(barRoot);
        barRoot.style.display = DisplayStyle.None;
        return true;
    }

    void OnToggle(string mode)
    {
        // current changes before the chips refresh, so RefreshValues reads the newly chosen mode's
        // fields.
        current = mode;
        // Selecting a mode is selecting its tool, not just switching which values the chips show.
        if (toolsPanel != null)
        {
            if (mode == ModeBlur) toolsPanel.SelectBlur();
            else if (mode == ModeSmudge) toolsPanel.SelectSmudge();
            else if (mode == ModeSharpen) toolsPanel.SelectSharpen();
            else if (mode == ModeStreak) toolsPanel.SelectStreak();
        }
        // For example, switching from blur to streak makes the Amount chip re-read CurrentAmount,
        // which now returns streakAmount instead of blurAmount.
        if (chipBar != null) chipBar.RefreshValues();
        SyncChipVisibility();
    }

    // The Momentum chip only means something for the streak, so the other modes hide it rather
    // than offer a dud control.
    void SyncChipVisibility()
    {
        if (momentumChip == null) return;
        if (lastChipMode == current) return;
        lastChipMode = current;
        // Only ModeStreak gets Flex; every other value of current, including blur, hides the chip.
        momentumChip.style.display = current == ModeStreak ? DisplayStyle.Flex : DisplayStyle.None;
    }

    /// <summary>
    /// Any mode that matches none of the checks falls through to the blur values, and current
    /// starts as ModeBlur.
    /// </summary>
    float CurrentAmount()
    {
        if (current == ModeSmudge) return smudgeStrength;
        if (current == ModeSharpen) return sharpenAmount;
        if (current == ModeStreak) return streakAmount;
        return blurAmount;
    }
    float CurrentFalloff()
    {
        if (current == ModeSmudge) return smudgeFalloff;
        if (current == ModeSharpen) return sharpenFalloff;
        if (current == ModeStreak) return streakFalloff;
        return blurFalloff;
    }

    void SetAmount(float v)
    {
        v = Mathf.Clamp01(v);
        // Only the current mode's field and preference change. In smudge mode the Amount chip
        // edits smudgeStrength and saves it through SaveSmudgeStrength.
        if (current == ModeSmudge) { smudgeStrength = v; UserPreferences.SaveSmudgeStrength(v); }
        else if (current == ModeSharpen) { sharpenAmount = v; UserPreferences.SaveSharpenAmount(v); }
        else if (current == ModeStreak) { streakAmount = v; UserPreferences.SaveStreakAmount(v); }
        else { blurAmount = v; UserPreferences.SaveBlurAmount(v); }
        // Every present brush is rewritten, not only the current one; the others receive their
        // unchanged values again.
        PushAllToBrushes();
    }

    void SetFalloff(float v)
    {
        v = Mathf.Clamp01(v);
        if (current == ModeSmudge) { smudgeFalloff = v; UserPreferences.SaveSmudgeFalloff(v); }
        else if (current == ModeSharpen) { sharpenFalloff = v; UserPreferences.SaveSharpenFalloff(v); }
        else if (current == ModeStreak) { streakFalloff = v; UserPreferences.SaveStreakFalloff(v); }
        else { blurFalloff = v; UserPreferences.SaveBlurFalloff(v); }
        PushAllToBrushes();
    }

    void SetMomentum(float v)
    {
        // Momentum is saved and pushed in any mode, although its chip is shown only in streak
        // mode.
        streakMomentum = Mathf.Clamp01(v);
        UserPreferences.SaveStreakMomentum(streakMomentum);
        PushAllToBrushes();
    }

    // Every brush keeps its own values so each tool still remembers its settings;
    // switching modes restores them.
    void PushAllToBrushes()
    {
        // A null controller is skipped, and its values remain only in this panel and in the
        // preferences.
        if (blurBrush != null) { blurBrush.blurAmount = blurAmount; blurBrush.blurFalloff = blurFalloff; }
        if (smudgeBrush != null) { smudgeBrush.smudgeStrength = smudgeStrength; smudgeBrush.smudgeFalloff = smudgeFalloff; }
        if (sharpenBrush != null) { sharpenBrush.sharpenAmount = sharpenAmount; sharpenBrush.sharpenFalloff = sharpenFalloff; }
        if (streakBrush != null)
        {
            streakBrush.streakAmount = streakAmount;
            streakBrush.streakFalloff = streakFalloff;
            streakBrush.streakMomentum = streakMomentum;
        }
    }
}
