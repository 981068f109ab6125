/*
 * Provides one on/off switch for every cursor reticle. Initialize loads the saved preference,
 * pushes it to each assigned overlay through Apply, then builds a two-option SegmentedControl
 * inside the "brush-cursor-seg" element. Picking an option calls Set, which saves the choice and
 * applies it again. Overlays left unassigned are skipped.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

public class BrushCursorSettingsPanel : MonoBehaviour
{
    public BrushCursorOverlay brushCursorOverlay;
    public EraseCursorOverlay eraseCursorOverlay;
    public MirrorCursorOverlay mirrorCursorOverlay;
    public MultiverseCursorOverlay multiverseCursorOverlay;
    public QuickTextureCursorOverlay quickTextureCursorOverlay;
    public BlurCursorOverlay blurCursorOverlay;
    public GlowCursorOverlay glowCursorOverlay;
    public DodgeBurnCursorOverlay dodgeBurnCursorOverlay;
    public SmudgeCursorOverlay smudgeCursorOverlay;
    public SharpenCursorOverlay sharpenCursorOverlay;
    public StreakCursorOverlay streakCursorOverlay;
    public DirtCursorOverlay dirtCursorOverlay;
    public SandCursorOverlay sandCursorOverlay;
    public FaceViewCursorOverlay faceViewCursorOverlay;
    public ReferenceOverlayCursorOverlay referenceOverlayCursorOverlay;
    public UIThemeController theme;

    SegmentedControl seg;
    bool show = true;

    public void Initialize(UIDocument doc, BrushCursorOverlay overlay)
    {
        // The overlay is stored before the document check, so it is kept even when Initialize
        // returns early.
        brushCursorOverlay = overlay;
        if (doc == null || doc.rootVisualElement == null) return;
        VisualElement root = doc.rootVisualElement;

        if (theme == null)
            theme = FindObjectOfType<UIThemeController>(true);

        // The saved state is applied before the control is built, so the overlays match the
        // preference even if the host element is missing.
        show = UserPreferences.GetBrushReticle(true);
        Apply(show);

        VisualElement host = root.Q("brush-cursor-seg");
        if (host == null) return;
        seg = new SegmentedControl(theme);
        // Only the value "on" enables reticles; any other value disables them.
        seg.onChange = v => Set(v == "on");
        host.Add(seg.Build(new List<SegmentedControl.Option>
        {
            new SegmentedControl.Option { value = "on", label = "On" },
            new SegmentedControl.Option { value = "off", label = "Off" }
        }, show ? "on" : "off"));
    }

    /// <summary>
    /// Saves the preference first, then pushes it to the overlays, so the saved value and the
    /// visible state stay the same.
    /// </summary>
    void Set(bool on)
    {
        show = on;
        UserPreferences.SaveBrushReticle(on);
        Apply(on);
    }

    /// <summary>
    /// Every non-null overlay receives the same flag; overlays that were never assigned are
    /// ignored.
    /// </summary>
    void Apply(bool on)
    {
        if (brushCursorOverlay != null) brushCursorOverlay.SetReticleEnabled(on);
        if (eraseCursorOverlay != null) eraseCursorOverlay.SetReticleEnabled(on);
        if (mirrorCursorOverlay != null) mirrorCursorOverlay.SetReticleEnabled(on);
        if (multiverseCursorOverlay != null) multiverseCursorOverlay.SetReticleEnabled(on);
        if (quickTextureCursorOverlay != null) quickTextureCursorOverlay.SetReticleEnabled(on);
        if (blurCursorOverlay != null) blurCursorOverlay.SetReticleEnabled(on);
        if (glowCursorOverlay != null) glowCursorOverlay.SetReticleEnabled(on);
        if (dodgeBurnCursorOverlay != null) dodgeBurnCursorOverlay.SetReticleEnabled(on);
        if (smudgeCursorOverlay != null) smudgeCursorOverlay.SetReticleEnabled(on);
        if (sharpenCursorOverlay != null) sharpenCursorOverlay.SetReticleEnabled(on);
        if (streakCursorOverlay != null) streakCursorOverlay.SetReticleEnabled(on);
        if (dirtCursorOverlay != null) dirtCursorOverlay.SetReticleEnabled(on);
        if (sandCursorOverlay != null) sandCursorOverlay.SetReticleEnabled(on);
        if (faceViewCursorOverlay != null) faceViewCursorOverlay.SetReticleEnabled(on);
        if (referenceOverlayCursorOverlay != null) referenceOverlayCursorOverlay.SetReticleEnabled(on);
    }
}
