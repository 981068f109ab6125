/*
 * Shows a UI Toolkit strip for lighting only while the tools panel's current tool is "light",
 * letting the user pick ambient and key light colours, set their strengths and toggle key-light
 * shadows. Initialize stores its references, falling back to scene searches for any null one, then
 * builds the strip once, paints it and hides it. Update polls every frame: on entering the light
 * tool it prepares the key light and refreshes everything, on leaving it closes the chip popup,
 * and while shown it keeps the strip visible and refreshed. All light values are read from and
 * written to LightingPanel, while PopupChipBar builds and drives the strength chips. The colour
 * dots and the shadow button repaint only when their cached values change, so the per-frame
 * refreshes stay cheap.
 */
using System;
using PaintCore;
using UnityEngine;
using UnityEngine.UIElements;

public class LightOptionBar : MonoBehaviour
{
    /// <summary>
    /// Upper bounds for the strength chips, whose ranges both start at 0, so by default ambient
    /// runs 0 to 2 and key runs 0 to 5.
    /// </summary>
    public float ambientStrengthMax = 2f;
    public float keyStrengthMax = 5f;
    /// <summary>
    /// Initialize overwrites the first three fields with its arguments and searches the scene,
    /// inactive objects included, only for those still null; the theme is never passed in and is
    /// only searched for.
    /// </summary>
    public ToolsPanel toolsPanel;
    public PaintEngine paintEngine;
    public LightingPanel lightingPanel;
    public UIThemeController theme;

    private UIDocument uiDocument;
    private VisualElement barRoot;
    private VisualElement ambientDot;
    private VisualElement keyDot;
    /// <summary>
    /// The -1 components cannot match a colour with non-negative channels, so the first RefreshDots
    /// after a dot exists always paints it.
    /// </summary>
    private Color lastAmbientDot = new Color(-1, -1, -1, -1);
    private Color lastKeyDot = new Color(-1, -1, -1, -1);

    private PopupChipBar chipBar;

    // Shadow toggle: an inline Button with a text label followed by a check mark
    // icon. The icon shows an empty frame for "off" and a checked frame for "on",
    // so it carries the state itself.
    private Button shadowBtn;
    private VisualElement shadowCheck;
    private Label shadowLabel;
    private Texture2D checkEmptyTex;
    private Texture2D checkOnTex;

    /// <summary>
    /// Starts false, so Update does its show-transition work on the first frame the light tool is
    /// active.
    /// </summary>
    private bool lastShown;
    // Last-value cache for the shadow button. lastShadowsValid stays false until the
    // first refresh, so that refresh always paints the button's initial state.
    private bool lastShadows;
    private bool lastShadowsValid;

    public void Initialize(UIDocument doc, ToolsPanel tools, PaintEngine engine, LightingPanel panel)
    {
        uiDocument = doc;
        toolsPanel = tools;
        paintEngine = engine;
        lightingPanel = panel;

        if (toolsPanel == null)
            toolsPanel = FindObjectOfType<ToolsPanel>(true);
        if (paintEngine == null)
            paintEngine = FindObjectOfType<PaintEngine>(true);
        if (lightingPanel == null)
            lightingPanel = FindObjectOfType<LightingPanel>(true);

        if (theme == null)
            theme = FindObjectOfType<UIThemeController>(true);

        // The strip must be built before the refresh calls, which do nothing while the dots and
        // shadow button are null. If EnsureBar fails, barRoot stays null and Update keeps the
        // strip hidden, because shouldShow requires barRoot.
        EnsureBar();
        RefreshDots();
        RefreshShadowButton();

        HideBar();
    }

    private void Update()
    {
        // An exact, case-sensitive string match against "light".
        bool shouldShow = barRoot != null && toolsPanel != null && toolsPanel.CurrentTool == "light";
        if (shouldShow != lastShown)
        {
            lastShown = shouldShow;
            if (shouldShow)
            {
                // Runs once per entry into the light tool, before any values are read for display.
                if (lightingPanel != null)
                    lightingPanel.EnsureKeyLight();
                if (chipBar != null)
                {
                    chipBar.RefreshTheme();
                    chipBar.RefreshValues();
                }
                RefreshDots();
                RefreshShadowButton();
            }
            else if (chipBar != null)
            {
                // Leaving the tool closes any open chip popup so it does not stay on screen.
                chipBar.ClosePopup();
            }
        }

        if (!shouldShow)
        {
            // Runs every frame while hidden; HideBar ignores a null barRoot.
            HideBar();
            return;
        }

        // While shown, the chip bar is ticked and all values are re-read every frame, so changes
        // made elsewhere to the lights also appear here.
        barRoot.style.display = DisplayStyle.Flex;
        if (chipBar != null)
            chipBar.Tick(barRoot);
        if (chipBar != null)
            chipBar.RefreshValues();
        RefreshDots();
        RefreshShadowButton();
    }

    private void HideBar()
    {
        if (barRoot != null)
            barRoot.style.display = DisplayStyle.None;
    }

    // Builds the strip once: a colour dot and a value chip for each light, then the
    // shadow toggle. Clicking a dot samples the active brush colour.
    private bool EnsureBar()
    {
        // Building is one-time: later calls return at once because barRoot is set.
        if (barRoot != null)
            return true;

        if (uiDocument == null || uiDocument.rootVisualElement == null)
            return false;

        if (theme == null)
            theme = FindObjectOfType<UIThemeController>(true);

        VisualElement root = uiDocument.rootVisualElement;
        // The strip goes into the first of these named elements that exists, else the document
        // root.
        VisualElement viewport = root.Q<VisualElement>("central-tool-settings")
                                 ?? root.Q<VisualElement>("viewport-overlay")
                                 ?? root.Q<VisualElement>("app")
                                 ?? root;

        barRoot = new VisualElement();
        barRoot.name = "light-options";
        // The full-width row ignores picking so clicks outside the container pass through to the
        // viewport, while the container keeps its default picking.
        barRoot.pickingMode = PickingMode.Ignore;
        barRoot.style.flexDirection = FlexDirection.Row;
        barRoot.style.justifyContent = Justify.Center;
        barRoot.style.alignItems = Align.Center;

        VisualElement container = new VisualElement();
        container.style.flexDirection = FlexDirection.Row;
        container.style.alignItems = Align.Center;
        container.style.backgroundColor = new Color(0.08f, 0.08f, 0.09f, 0.88f);
        container.style.borderTopLeftRadius = 8f;
        container.style.borderTopRightRadius = 8f;
        container.style.borderBottomLeftRadius = 8f;
        container.style.borderBottomRightRadius = 8f;
        container.style.paddingLeft = 12f;
        container.style.paddingRight = 12f;
        container.style.paddingTop = 4f;
        container.style.paddingBottom = 4f;
        container.style.height = 48f;
        barRoot.Add(container);

        chipBar = new PopupChipBar(uiDocument, theme);
        chipBar.chipWidth = 132f;

        ambientDot = BuildDot("Ambient light color. Click to use the current brush color.", OnAmbientDotClicked);
        container.Add(ambientDot);
        // The getter reports 0 and the setter does nothing while lightingPanel is null; the
        // formatter shows two decimals, so a strength of 1.5 displays as "1.50".
        container.Add(chipBar.BuildChip("Ambient", 0f, ambientStrengthMax,
            () => lightingPanel != null ? lightingPanel.GetAmbientStrength() : 0f,
            v => { if (lightingPanel != null) lightingPanel.SetAmbientStrength(v); },
            v => v.ToString("0.00"),
            "Ambient light strength: the flat light that reaches every surface from all directions."));

        container.Add(Spacer(12));

        keyDot = BuildDot("Key light color. Click to use the current brush color.", OnKeyDotClicked);
        container.Add(keyDot);
        container.Add(chipBar.BuildChip("Key", 0f, keyStrengthMax,
            () => lightingPanel != null ? lightingPanel.GetKeyStrength() : 0f,
            v => { if (lightingPanel != null) lightingPanel.SetKeyStrength(v); },
            v => v.ToString("0.00"),
            "Key light strength: the directional light you aim by dragging in the viewport."));

        // Called once, after both chips exist.
        chipBar.EnsurePopup();

        container.Add(Spacer(12));

        // ToggleShadows is the click handler; the label and check icon added below replace the
        // button's own text.
        shadowBtn = new Button(ToggleShadows);
        shadowBtn.text = string.Empty;
        shadowBtn.AddToClassList("tbtn");
        shadowBtn.AddToClassList("tbtn-edged");
        shadowBtn.style.marginTop = 0;
        shadowBtn.style.marginBottom = 0;
        shadowBtn.style.flexDirection = FlexDirection.Row;
        shadowBtn.style.alignItems = Align.Center;
        shadowBtn.style.justifyContent = Justify.Center;
        shadowBtn.style.paddingLeft = 8f;
        shadowBtn.style.paddingRight = 8f;

        shadowLabel = new Label("Shadow");
        // The label and the icon ignore picking so every click lands on the button itself.
        shadowLabel.pickingMode = PickingMode.Ignore;
        shadowLabel.style.marginRight = 4f;
        shadowBtn.Add(shadowLabel);

        shadowCheck = new VisualElement();
        shadowCheck.pickingMode = PickingMode.Ignore;
        shadowCheck.style.width = 14;
        shadowCheck.style.height = 14;
        shadowCheck.style.flexShrink = 0;
        shadowBtn.Add(shadowCheck);

        container.Add(shadowBtn);

        viewport.Add(barRoot);
        // Added hidden, and Update shows it only while the light tool is active; the theme is
        // applied after the strip is in the tree.
        barRoot.style.display = DisplayStyle.None;

        if (theme != null)
            theme.Apply();

        return true;
    }

    /// <summary>
    /// Makes a 22-pixel circle (radius 11, half the width) with a faint white border. Its fill is
    /// left empty here and set by RefreshDots, and a click calls onClick.
    /// </summary>
    private VisualElement BuildDot(string tooltip, Action onClick)
    {
        VisualElement dot = new VisualElement
        {
            tooltip = tooltip,
            style =
            {
                width = 22f,
                height = 22f,
                marginRight = 8f,
                borderTopLeftRadius = 11f,
                borderTopRightRadius = 11f,
                borderBottomLeftRadius = 11f,
                borderBottomRightRadius = 11f,
                borderTopWidth = 1f,
                borderBottomWidth = 1f,
                borderLeftWidth = 1f,
                borderRightWidth = 1f
            }
        };
        Color border = new Color(1f, 1f, 1f, 0.35f);
        dot.style.borderTopColor = border;
        dot.style.borderBottomColor = border;
        dot.style.borderLeftColor = border;
        dot.style.borderRightColor = border;
        dot.RegisterCallback<ClickEvent>(evt => onClick());
        return dot;
    }

    private static VisualElement Spacer(float width)
    {
        // A 1-pixel-high, click-through gap of the given width.
        return new VisualElement { pickingMode = PickingMode.Ignore, style = { width = width, height = 1f } };
    }

    // Clicking a dot copies the brush colour, made opaque, into that light.
    private void OnAmbientDotClicked()
    {
        if (paintEngine == null || lightingPanel == null)
            return;
        // Alpha is forced to 1, so a brush colour of (1, 0, 0, 0.4) becomes (1, 0, 0, 1).
        // RefreshDots runs right away so the dot shows the new colour on the click itself.
        Color c = paintEngine.brushColor;
        c.a = 1f;
        lightingPanel.SetAmbientColor(c);
        RefreshDots();
    }

    private void OnKeyDotClicked()
    {
        if (paintEngine == null || lightingPanel == null)
            return;
        Color c = paintEngine.brushColor;
        c.a = 1f;
        lightingPanel.SetKeyColor(c);
        RefreshDots();
    }

    // Live shadow state, read back from the panel so the button reflects whatever
    // is driving the key light rather than a toggle nobody is watching.
    private bool ShadowsOn()
    {
        // Reports shadows as on when there is no lighting panel.
        return lightingPanel == null || lightingPanel.GetShadowsOn();
    }

    // Repaint both dots only when a sampled colour actually changed. RefreshDots runs
    // in Update while the light tool is visible, so an unconditional update re-issued
    // the background-colour style every frame for a value that had not moved.
    private void RefreshDots()
    {
        if (lightingPanel == null)
            return;

        Color ambient = lightingPanel.GetAmbientColor();
        // A dot is repainted only if it exists and its colour moved past the tolerance in
        // ColorsEqual.
        if (ambientDot != null && !ColorsEqual(ambient, lastAmbientDot))
        {
            ambientDot.style.backgroundColor = ambient;
            lastAmbientDot = ambient;
        }

        Color key = lightingPanel.GetKeyColor();
        if (keyDot != null && !ColorsEqual(key, lastKeyDot))
        {
            keyDot.style.backgroundColor = key;
            lastKeyDot = key;
        }
    }

    // A click re-reads the live shadow state, flips it through the panel, and reflects
    // the new state back on the button.
    private void ToggleShadows()
    {
        if (lightingPanel == null)
            return;

        // Flips the live state read from the panel, not the cached lastShadows, so a change made
        // elsewhere is not undone by a stale value.
        lightingPanel.SetShadowsOn(!lightingPanel.GetShadowsOn());
        // Repaints at once instead of waiting for the next Update.
        RefreshShadowButton();
    }

    // Repaint the tooltip, tint and check only when the shadow state changed,
    // instead of every frame while the tool shows.
    private void RefreshShadowButton()
    {
        if (shadowBtn == null)
            return;

        bool on = ShadowsOn();
        // Returns without repainting when the state matches the last painted one; the first call
        // always passes because lastShadowsValid starts false.
        if (lastShadowsValid && on == lastShadows)
            return;

        lastShadows = on;
        lastShadowsValid = true;

        shadowBtn.tooltip = on
            ? "The key light casts shadows. Click to turn shadows off."
            : "The key light casts no shadows. Click to turn shadows on.";

        if (theme == null)
            theme = FindObjectOfType<UIThemeController>(true);
        // Without a theme, a fixed orange accent is used.
        Color accent = theme != null ? theme.GetAccentVivid() : new Color(1f, 0.55f, 0.15f, 1f);

        // Lazily load the checkbox icons from Resources.
        if (checkEmptyTex == null)
            checkEmptyTex = Resources.Load<Texture2D>("Icons/Checkbox/CheckboxIcon_Empty_64");
        if (checkOnTex == null)
            checkOnTex = Resources.Load<Texture2D>("Icons/Checkbox/CheckboxIcon_Check_64");

        // The check mark IS the checkbox: an empty frame when off, a ticked frame when
        // on. Tinted accent when on, neutral when off.
        if (shadowCheck != null)
        {
            Texture2D tex = on ? checkOnTex : checkEmptyTex;
            // If an icon fails to load, the previous image stays, but the tint is still updated.
            if (tex != null)
                shadowCheck.style.backgroundImage = new StyleBackground(tex);
            shadowCheck.style.unityBackgroundImageTintColor = on
                ? accent
                : new Color(0.72f, 0.74f, 0.78f, 1f);
        }
        if (shadowLabel != null)
            shadowLabel.style.color = on ? accent : Color.white;

        // The on state adds the accent class, accent text and a 1-pixel accent border, coloured
        // through the theme when present and through SetBorder otherwise.
        if (on)
        {
            shadowBtn.AddToClassList("accent-vivid-fg");
            shadowBtn.style.color = accent;
            shadowBtn.style.borderTopWidth = 1f;
            shadowBtn.style.borderRightWidth = 1f;
            shadowBtn.style.borderBottomWidth = 1f;
            shadowBtn.style.borderLeftWidth = 1f;
            if (theme != null)
                theme.SetBorderColor(shadowBtn, accent);
            else
                SetBorder(shadowBtn, accent);
        }
        else
        {
            shadowBtn.RemoveFromClassList("accent-vivid-fg");
            shadowBtn.style.color = Color.white;
            // StyleKeyword.Null clears the inline border widths and colours set for the on state,
            // so the stylesheet classes on the button decide the border again.
            shadowBtn.style.borderTopWidth = StyleKeyword.Null;
            shadowBtn.style.borderRightWidth = StyleKeyword.Null;
            shadowBtn.style.borderBottomWidth = StyleKeyword.Null;
            shadowBtn.style.borderLeftWidth = StyleKeyword.Null;
            shadowBtn.style.borderTopColor = StyleKeyword.Null;
            shadowBtn.style.borderRightColor = StyleKeyword.Null;
            shadowBtn.style.borderBottomColor = StyleKeyword.Null;
            shadowBtn.style.borderLeftColor = StyleKeyword.Null;
        }
    }

    private static void SetBorder(VisualElement e, Color c)
    {
        e.style.borderTopColor = c;
        e.style.borderRightColor = c;
        e.style.borderBottomColor = c;
        e.style.borderLeftColor = c;
    }

    // RGB only: dots are always opaque, so alpha carries nothing worth comparing.
    private static bool ColorsEqual(Color a, Color b)
    {
        // Each channel must match within 0.001, so 0.5 and 0.5004 count as equal, while a change
        // to 0.502 triggers a repaint.
        return Mathf.Abs(a.r - b.r) < 0.001f
               && Mathf.Abs(a.g - b.g) < 0.001f
               && Mathf.Abs(a.b - b.b) < 0.001f;
    }
}
