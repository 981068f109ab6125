using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Shows the user where a feature lives: selects its tool when it has one, scrolls its control
/// into view and flashes it with the "feature-reveal-flash" class.
/// </summary>
public class FeatureRevealHighlighter : MonoBehaviour
{
    public const string FlashClass = "feature-reveal-flash";

    public UIDocument uiDocument;
    public ToolsPanel toolsPanel;
    [Tooltip("How many times the control blinks.")]
    public int flashCount = 4;
    [Tooltip("Milliseconds per blink half-period.")]
    public long flashIntervalMs = 250;

    private VisualElement flashing;
    private IVisualElementScheduledItem flashTimer;
    private int flashStep;

    /// <summary>Reveals a Search result: prepares its panel, selects its tool, then flashes its control.</summary>
    public void Reveal(FeatureEntry entry)
    {
        if (entry == null) return;
        entry.revealPrepare?.Invoke();
        if (!string.IsNullOrEmpty(entry.revealTool) && toolsPanel != null) toolsPanel.Select(entry.revealTool);
        if (!string.IsNullOrEmpty(entry.revealElement)) RevealElement(entry.revealElement);
    }

    /// <summary>Flashes the element with this name (or class, written ".name").</summary>
    public void RevealElement(string selector)
    {
        VisualElement root = uiDocument != null ? uiDocument.rootVisualElement : null;
        if (root == null || string.IsNullOrEmpty(selector)) return;
        VisualElement target = selector.StartsWith(".") ? root.Q(null, selector.Substring(1)) : root.Q(selector);
        if (target == null)
        {
            Debug.LogWarning("[FeatureRevealHighlighter] Nothing named '" + selector + "' to reveal.");
            return;
        }
        NavigateTo(target);
    }

    /// <summary>Shows the element (and its hidden parents), scrolls to it and starts the flash.</summary>
    public void NavigateTo(VisualElement target)
    {
        if (target == null) return;
        StopFlash();
        for (VisualElement e = target; e != null; e = e.parent)
        {
            if (e.resolvedStyle.display == DisplayStyle.None) e.style.display = DisplayStyle.Flex;
            ScrollView scroll = e.parent as ScrollView ?? (e.parent != null ? e.parent.parent as ScrollView : null);
            if (scroll != null) scroll.ScrollTo(target);
        }
        flashing = target;
        flashStep = 0;
        flashTimer = target.schedule.Execute(Blink).Every(flashIntervalMs);
    }

    void Blink()
    {
        if (flashing == null) return;
        if (flashStep >= flashCount * 2)
        {
            StopFlash();
            return;
        }
        if (flashStep % 2 == 0) flashing.AddToClassList(FlashClass);
        else flashing.RemoveFromClassList(FlashClass);
        flashStep++;
    }

    public void StopFlash()
    {
        if (flashTimer != null) flashTimer.Pause();
        flashTimer = null;
        if (flashing != null) flashing.RemoveFromClassList(FlashClass);
        flashing = null;
    }
}
