using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Toolbar quick toggle for the Brush Angle Cutoff (BrushAngleCutoff).
/// When enabled, faces tilted more than BrushAngleCutoff.maxAngleDegrees are skipped
/// while painting.
/// This button also exposes a small dropdown slider for adjusting the angle without leaving the viewport.
/// </summary>
public class SteepToggleButton : MonoBehaviour
{
    public BrushAngleCutoff cutoff;
    public UIDocument uiDocument;
    public UIThemeController theme;

    public Color iconCyan = new Color(0.18039216f, 0.9019608f, 0.7882353f, 1f);
    public Color iconGray = new Color(0.55f, 0.58f, 0.64f, 1f);

    Button button;
    VisualElement glyph;
    Texture2D keepTex, skipTex;

    // The steep pill holds the toggle button plus a themed slider popup to tweak
    // the angle without leaving the viewport.
    VisualElement steepPill;
    PopupChipBar angleChip;
    VisualElement angleChipRoot;
    bool skipSteep;   // mirrors cutoff.cutoffEnabled
    float lastSeenAngle = float.NaN; // angle the chip value box was last synced to

    public void Initialize(UIDocument doc)
    {
        uiDocument = doc;
        if (theme == null) theme = FindObjectOfType<UIThemeController>(true);
        if (uiDocument == null || uiDocument.rootVisualElement == null) return;
        var root = uiDocument.rootVisualElement;

        // 1. Find the existing steep button in UI Builder
        button = root.Q<Button>("steep-toggle-btn");
        
        // Without the button nothing else is wired, including the angle chip and the Update sync.
        if (button == null) return;

        // 2. Load icons
        keepTex = Resources.Load<Texture2D>("Icons/SteepKeepIcon");
        skipTex = Resources.Load<Texture2D>("Icons/SteepSkipIcon");

        // 3. Clear text, it will be populated by the glyph
        button.text = string.Empty;

        // 4. Create glyph element
        glyph = new VisualElement();
        glyph.AddToClassList("btn-glyph");
        // Ignoring picking keeps clicks on the icon landing on the button itself.
        glyph.pickingMode = PickingMode.Ignore;
        button.Add(glyph);

        // ---- Move the steep pill just before the symmetry pill ----
        steepPill = root.Q("toolbar-steep");
        var symmetryPill = root.Q("toolbar-symmetry");
        if (steepPill != null && symmetryPill != null && symmetryPill.parent != null)
        {
            var rowParent = symmetryPill.parent;
            // The pill is detached first so the index is read after removal; inserting at the
            // symmetry pill's index places it directly before it.
            if (steepPill.parent != null) steepPill.parent.Remove(steepPill);
            int symIndex = rowParent.IndexOf(symmetryPill);
            rowParent.Insert(symIndex, steepPill);
        }

        // 5. Sync state: cutoff 0 = all faces painted.
        if (cutoff != null) cutoff.minAngleDegrees = 0f;
        // The saved preference wins, and the component's current flag serves only as the default
        // when nothing has been saved.
        bool enabled = UserPreferences.GetBrushAngleEnabled(cutoff != null && cutoff.cutoffEnabled);
        skipSteep = enabled;
        if (cutoff != null) cutoff.SetEnabled(enabled);
        // The chip must exist before Apply so its grayed state matches the loaded flag.
        BuildAngleChip();
        Apply();

        // 6. Bind click event
        button.clicked += Toggle;
    }

    void OnDestroy()
    {
        if (button != null) button.clicked -= Toggle;
    }

    // Small slider popup for the steep pill: max angle 0..360, bound to BrushAngleCutoff.
    void BuildAngleChip()
    {
        if (steepPill == null) return;
        angleChip = new PopupChipBar(uiDocument, theme);
        angleChip.chipWidth = 87f;
        // The 30 fallback only feeds the display when no cutoff is assigned; setting a value still
        // saves it to preferences.
        var chip = angleChip.BuildChip("", 0f, 360f,
            () => cutoff != null ? cutoff.maxAngleDegrees : 30f,
            (v) =>
            {
                if (cutoff != null) cutoff.SetAngle(v);
                UserPreferences.SaveBrushAngleDegrees(v);
            },
            (v) => Mathf.RoundToInt(v).ToString("000"),
            "Max Angle: surface tilt (degrees) that still receives paint. Faces tilted more than this are skipped when Skip Steep Faces is on.");
        chip.style.marginLeft = 8f;
        angleChipRoot = chip;
        steepPill.Add(chip);
        angleChip.CenterChipContent(chip, 3f, 6f);
        angleChip.EnsurePopup();

        // Anchor the cached value so Update() only refreshes the box when the angle actually
        // changes externally (a popup drag fires OnChanged directly and refreshes itself).
        lastSeenAngle = cutoff != null ? cutoff.maxAngleDegrees : 30f;
    }

    // Refresh the chip's popup anchoring against the pill, and sync the
    // displayed angle only when it changed since the last sync.
    void Update()
    {
        if (angleChip == null) return;
        angleChip.Tick(steepPill);
        // With no cutoff the current value equals the cached one, so no refresh happens.
        float currentAngle = cutoff != null ? cutoff.maxAngleDegrees : lastSeenAngle;
        // Approximately avoids refreshing every frame over float noise.
        if (!Mathf.Approximately(currentAngle, lastSeenAngle))
        {
            lastSeenAngle = currentAngle;
            angleChip.RefreshValues();
        }
    }

    public void Toggle()
    {
        // Flip the angle-cutoff enabled flag and swap glyph.
        skipSteep = !skipSteep;
        bool nowActive = skipSteep;
        if (cutoff != null) cutoff.SetEnabled(nowActive);
        UserPreferences.SaveBrushAngleEnabled(nowActive);
        Apply();
    }

    void Apply()
    {
        if (button == null) return;

        // The angle box follows the master switch: faded out when the angle cutoff is off.
        if (angleChip != null && angleChipRoot != null)
            angleChip.SetChipGrayed(angleChipRoot, !skipSteep);

        // Update icon from texture assets
        if (glyph != null)
        {
            Texture2D texToUse = skipSteep ? skipTex : keepTex;
            // A missing texture keeps the previous image rather than clearing it.
            if (texToUse != null)
                glyph.style.backgroundImage = new StyleBackground(texToUse);
        }

        if (skipSteep)
        {
            button.AddToClassList("accent-soft-bg");
            button.AddToClassList("accent-border");
            if (glyph != null) glyph.style.unityBackgroundImageTintColor = iconCyan;
            
            if (theme != null)
            {
                var c = theme.GetAccent();
                // The theme accent overrides the class colours at fixed alphas: 0.13 for the fill
                // and 0.45 for the border.
                button.style.backgroundColor = new Color(c.r, c.g, c.b, 0.13f);
                theme.SetBorderColor(button, new Color(c.r, c.g, c.b, 0.45f));
            }
        }
        else
        {
            button.RemoveFromClassList("accent-soft-bg");
            button.RemoveFromClassList("accent-border");
            if (glyph != null) glyph.style.unityBackgroundImageTintColor = iconGray;
            
            // Each border side is reset separately because the enabled branch set the border
            // colour through the theme.
            button.style.backgroundColor = StyleKeyword.Null;
            button.style.borderTopColor = StyleKeyword.Null;
            button.style.borderRightColor = StyleKeyword.Null;
            button.style.borderBottomColor = StyleKeyword.Null;
            button.style.borderLeftColor = StyleKeyword.Null;
        }
    }
}
