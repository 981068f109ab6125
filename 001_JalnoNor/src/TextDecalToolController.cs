/*
 * Runs the Text Decal tool's floating options bar: a row of chips, one for each entry in the
 * manager's decal list, plus a button that opens the Text Decal window. Initialize subscribes to
 * the manager's change event, builds the bar once (hidden) under the first anchor it finds, and
 * fills the chips; each later manager change rebuilds them. SetActive(true) records the engine's
 * brush hardness when first armed, shows the bar, refreshes it and applies the current decal.
 * SetActive(false) hides the bar, closes the window, clears the stamp, leaves stamp mode and
 * restores the saved hardness. The active flag guards both directions, so repeated calls neither
 * overwrite the saved hardness nor restore it twice.
 */
using UnityEngine;
using UnityEngine.UIElements;
using TriLibCore;
using XDPaint;

/// <summary>
/// Controller for the Text Decal tool.
///
/// While the tool is active, shows a floating options bar with one chip per
/// saved text decal (clicking a chip applies that decal) and a button that
/// opens the Text Decal window. The brush hardness is saved on activation and
/// restored when the tool is disarmed, together with closing the window and
/// clearing the stamp.
/// </summary>
public class TextDecalToolController : MonoBehaviour
{
    [Tooltip("Shared manager holding the list of decals.")]
    public TextDecalManager manager;
    [Tooltip("The Text Decal window control (opens on add, carries the sliders).")]
    public TextDecalWindowController window;
    [Tooltip("Stamp tool (reused for the text stamp; we arm it ourselves while this tool is active).")]
    public StampManager stampManager;
    [Tooltip("Paint core whose brush hardness is saved on activation and restored when the tool is disarmed.")]
    public PaintEngine paintEngine;
    [Tooltip("UI theme controller. Drives the decal bar chips and the add button.")]
    public UIThemeController theme;

    UIDocument uiDoc;
    VisualElement barRoot;     // decal options bar
    VisualElement stampsRow;   // chip row inside barRoot
    Button plusBtn;            // add button
    /// <summary>
    /// True between a SetActive(true) and the next SetActive(false); it gates the hardness save and
    /// restore and the highlight on the current chip.
    /// </summary>
    bool active;
    /// <summary>
    /// Overwritten on each first arming when paintEngine is set; the restore on disarm checks the
    /// same condition.
    /// </summary>
    float savedHardness = 0.9f;

    // Longest chip label before it is truncated.
    public int maxChipChars = 7;

    public void Initialize(UIDocument doc)
    {
        // With a null document, uiDoc stays unset and the manager subscription is skipped, so
        // EnsureBar returns false and no bar is built.
        if (doc == null) return;
        uiDoc = doc;
        if (manager != null) manager.OnChanged += OnManagerChanged;
        EnsureBar();
        ShowBar(false);
        RefreshBar();
    }

    void OnDestroy()
    {
        if (manager != null) manager.OnChanged -= OnManagerChanged;
    }

    void OnManagerChanged()
    {
        RefreshBar();
    }

    /// <summary>Called when the Text Decal tool is armed/disarmed.</summary>
    public void SetActive(bool on)
    {
        if (on)
        {
            // Arming again while already active skips the hardness save, so hardness changed
            // during use does not replace the value saved before the first arming; the refresh and
            // apply steps still run on every call.
            if (!active)
            {
                active = true;
                if (paintEngine != null) savedHardness = paintEngine.brushHardness;
                // The bar is shown only if it already exists or can be built now, which covers a
                // root that was not ready during Initialize.
                if (EnsureBar()) ShowBar(true);
            }
            RefreshBar();
            // The current decal is applied only when the manager reports at least one decal.
            if (manager != null && manager.HasAny) manager.ApplyCurrent();
        }
        else
        {
            // Disarming when not armed does nothing, so hardness is never restored without a prior
            // save.
            if (!active) return;
            active = false;
            ShowBar(false);
            if (window != null) window.Close();
            // The stamp is cleared before stamp mode is turned off.
            if (stampManager != null) { stampManager.ClearStamp(); stampManager.SetStampMode(false); }
            if (paintEngine != null) paintEngine.SetBrushHardness(savedHardness);
        }
    }

    // --- bar ---------------------------------------------------------

    /// <summary>Rebuild the decal chips from the manager.</summary>
    public void RefreshBar()
    {
        if (stampsRow == null) return;
        // Chips are rebuilt from scratch on each call; stampsRow stays null until EnsureBar
        // succeeds, which makes this a no-op before then.
        stampsRow.Clear();
        if (manager == null) return;
        for (int i = 0; i < manager.decals.Count; i++)
        {
            // A per-iteration copy, so each chip's lambda keeps its own index instead of sharing
            // the loop variable.
            int idx = i;
            TextDecalManager.TextDecal d = manager.decals[i];
            // Null list entries are labelled "(empty)".
            string name = d != null ? d.label : "(empty)";
            // The bar is rebuilt only when Apply returns true, which moves the highlight to the
            // new current chip.
            var chip = new Button(() => { if (manager.Apply(idx)) RefreshBar(); });
            chip.text = Truncate(name);
            chip.tooltip = name;
            // The current chip is highlighted only while the tool is active.
            StyleChip(chip, active && i == manager.currentIndex);
            stampsRow.Add(chip);
        }
    }

    void OpenWindow() { if (window != null) window.Open(); }

    void ShowBar(bool show)
    {
        if (barRoot != null) barRoot.style.display = show ? DisplayStyle.Flex : DisplayStyle.None;
    }

    // The chip label is truncated to keep the bar single-line; the full
    // label rides on the tooltip instead.
    string Truncate(string s)
    {
        // Null or empty labels also show "(empty)".
        if (string.IsNullOrEmpty(s)) return "(empty)";
        return s.Length <= maxChipChars ? s : s.Substring(0, maxChipChars) + "...";
    }

    /// <summary>Make sure the decal options bar exists; it is built only once.</summary>
    bool EnsureBar()
    {
        // Returns early once built, so the bar, row and add button are created only once.
        if (barRoot != null) return true;
        if (uiDoc == null || uiDoc.rootVisualElement == null) return false;
        if (theme == null) theme = FindObjectOfType<UIThemeController>(true);
        VisualElement r = uiDoc.rootVisualElement;
        // Attaches to the first named container found, falling back to the document root itself.
        VisualElement anchor = r.Q<VisualElement>("central-tool-settings") 
                           ?? r.Q<VisualElement>("viewport-overlay") 
                           ?? r.Q<VisualElement>("app") 
                           ?? r;

        barRoot = new VisualElement();
        barRoot.name = "text-decal-options";
        // barRoot ignores pointer events itself, while its child elements can still receive
        // clicks.
        barRoot.pickingMode = PickingMode.Ignore;
        var s = barRoot.style;
        s.flexDirection = FlexDirection.Row;
        s.justifyContent = Justify.Center;
        s.alignItems = Align.Center;

        var combined = new VisualElement();
        var cs = combined.style;
        cs.flexDirection = FlexDirection.Row;
        cs.alignItems = Align.Center;
        cs.paddingLeft = 8;
        cs.paddingRight = 8;
        cs.paddingTop = 5;
        cs.paddingBottom = 5;
        cs.height = 48;
        var floatBg = new Color(0.05f, 0.07f, 0.09f, 0.92f);
        cs.backgroundColor = floatBg;
        cs.borderTopLeftRadius = 10;
        cs.borderTopRightRadius = 10;
        cs.borderBottomLeftRadius = 10;
        cs.borderBottomRightRadius = 10;
        var faintBorder = new Color(1f, 1f, 1f, 0.14f);
        cs.borderTopWidth = 1;
        cs.borderBottomWidth = 1;
        cs.borderLeftWidth = 1;
        cs.borderRightWidth = 1;
        cs.borderTopColor = faintBorder;
        cs.borderBottomColor = faintBorder;
        cs.borderLeftColor = faintBorder;
        cs.borderRightColor = faintBorder;

        stampsRow = new VisualElement();
        stampsRow.style.flexDirection = FlexDirection.Row;
        stampsRow.style.alignItems = Align.Center;
        combined.Add(stampsRow);

        // The add button only opens the window and creates no decal itself.
        plusBtn = new Button(OpenWindow);
        plusBtn.text = "Create Text Stamp";
        plusBtn.tooltip = "New text decal...";
        var ps = plusBtn.style;
        ps.height = 24;
        ps.width = StyleKeyword.Auto;
        ps.marginLeft = 2;
        ps.marginRight = 0;
        ps.marginTop = 0;
        ps.marginBottom = 0;
        ps.paddingLeft = 10;
        ps.paddingRight = 10;
        ps.paddingTop = 0;
        ps.paddingBottom = 0;
        ps.fontSize = 12;
        ps.unityFontStyleAndWeight = FontStyle.Bold;
        ps.unityTextAlign = TextAnchor.MiddleCenter;
        ps.borderTopLeftRadius = 5;
        ps.borderTopRightRadius = 5;
        ps.borderBottomLeftRadius = 5;
        ps.borderBottomRightRadius = 5;
        var plusBg = new Color(1f, 1f, 1f, 0.08f);
        var plusBorder = new Color(1f, 1f, 1f, 0.22f);
        ps.backgroundColor = plusBg;
        ps.borderTopWidth = 1;
        ps.borderBottomWidth = 1;
        ps.borderLeftWidth = 1;
        ps.borderRightWidth = 1;
        ps.borderTopColor = plusBorder;
        ps.borderBottomColor = plusBorder;
        ps.borderLeftColor = plusBorder;
        ps.borderRightColor = plusBorder;
        ps.color = new Color(0.9f, 0.9f, 0.9f, 1.0f);
        combined.Add(plusBtn);

        barRoot.Add(combined);

        anchor.Add(barRoot);
        // The bar starts hidden; ShowBar switches it between Flex and None.
        barRoot.style.display = DisplayStyle.None;
        return true;
    }

    // While active the current decal reads as a solid accent chip, others as
    // low-emphasis chips.
    void StyleChip(Button chip, bool current)
    {
        var s = chip.style;
        s.height = 24;
        s.marginLeft = 0;
        s.marginRight = 4;
        s.marginTop = 0;
        s.marginBottom = 0;
        s.paddingLeft = 9;
        s.paddingRight = 9;
        s.paddingTop = 0;
        s.paddingBottom = 0;
        s.fontSize = 12;
        s.unityTextAlign = TextAnchor.MiddleCenter;
        s.borderTopLeftRadius = 5;
        s.borderTopRightRadius = 5;
        s.borderBottomLeftRadius = 5;
        s.borderBottomRightRadius = 5;
        s.borderTopWidth = 1;
        s.borderBottomWidth = 1;
        s.borderLeftWidth = 1;
        s.borderRightWidth = 1;
        // Without a theme the current chip falls back to the faint style, the same as the other
        // chips.
        if (current && theme != null)
        {
            theme.SetAccentFill(chip, true);
        }
        else
        {
            var faintBg = new Color(1f, 1f, 1f, 0.06f);
            var faintBorder = new Color(1f, 1f, 1f, 0.18f);
            s.backgroundColor = faintBg;
            s.borderTopColor = faintBorder;
            s.borderBottomColor = faintBorder;
            s.borderLeftColor = faintBorder;
            s.borderRightColor = faintBorder;
            s.color = new Color(0.88f, 0.88f, 0.88f, 1.0f);
        }
    }
}
