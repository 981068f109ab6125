/*
 * Points the user to the active layer row after a refusal. Show switches to Paint mode and expands
 * a collapsed layers section. On the next UI scheduler tick it scrolls the row into view and
 * flashes it. A flash is a coroutine that pulses the row's border and background in RefusalRed.
 * Restore clears those inline styles and asks the theme to reapply its own. Only one row flashes
 * at a time, because StartFlash stops and restores the previous one first.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.UIElements;

public class HiddenLayerReveal : MonoBehaviour
{
    public ModeController modeController;
    public SidebarController sidebar;
    public LayersPanel layersPanel;
    public UIThemeController theme;
    public UIDocument uiDocument;

    public float flashSeconds = 0.85f;
    public float washAlpha = 0.35f;

    public static readonly Color RefusalRed = new Color(1f, 0.42f, 0.471f, 1f);

    VisualElement flashing;
    Coroutine flashRoutine;

    void Awake()
    {
        if (theme == null) theme = FindObjectOfType<UIThemeController>(true);
    }

    public void Show()
    {
        if (modeController != null) modeController.SetMode(ModeController.UIMode.Paint);
        if (sidebar != null && sidebar.layersSection != null && sidebar.layersSection.IsCollapsed)
            sidebar.layersSection.SetCollapsed(false);

        VisualElement root = uiDocument != null ? uiDocument.rootVisualElement : null;
        // Without a document there is no scheduler, so the row flashes at once without scrolling.
        if (root == null) { FlashActiveRow(); return; }

        // Deferred so the row lookup and scroll happen after the mode switch and section expansion
        // reach the layout.
        root.schedule.Execute(() =>
        {
            VisualElement row = layersPanel != null ? layersPanel.GetActiveRow() : null;
            if (row == null) return;
            // Walks up to the nearest enclosing ScrollView, since the row may sit inside nested
            // containers.
            for (VisualElement p = row.parent; p != null; p = p.parent)
            {
                if (p is ScrollView sv) { sv.ScrollTo(row); break; }
            }
            StartFlash(row);
        });
    }

    public void FlashActiveRow()
    {
        if (layersPanel == null) return;
        StartFlash(layersPanel.GetActiveRow());
    }

    public void StartFlash(VisualElement target)
    {
        if (target == null) return;
        StopFlash();
        flashing = target;
        flashRoutine = StartCoroutine(FlashRoutine(target));
    }

    public void StopFlash()
    {
        if (flashRoutine != null) { StopCoroutine(flashRoutine); flashRoutine = null; }
        if (flashing != null) { Restore(flashing); flashing = null; }
    }

    IEnumerator FlashRoutine(VisualElement target)
    {
        float elapsed = 0f;
        while (elapsed < flashSeconds)
        {
            // a rises from 0 to 1 and back over one flash. It is 0 at the start and 1 at half of
            // flashSeconds, which is 0.425 s with the default 0.85 s.
            float a = 0.5f - 0.5f * Mathf.Cos(elapsed / flashSeconds * Mathf.PI * 2f);
            Apply(target, a);
            elapsed += Time.deltaTime;
            yield return null;
        }
        // This covers normal completion; a coroutine stopped by StopFlash never reaches here, so
        // StopFlash restores the row itself.
        Restore(target);
        // flashing is cleared only if no newer flash has replaced it.
        if (flashing == target) flashing = null;
        flashRoutine = null;
    }

    void Apply(VisualElement e, float a)
    {
        Color border = new Color(RefusalRed.r, RefusalRed.g, RefusalRed.b, a);
        // The wash uses the same hue scaled by washAlpha, so with the defaults its peak alpha is
        // 0.35.
        Color wash = new Color(RefusalRed.r, RefusalRed.g, RefusalRed.b, a * washAlpha);
        IStyle s = e.style;
        s.borderTopColor = border;
        s.borderBottomColor = border;
        s.borderLeftColor = border;
        s.borderRightColor = border;
        s.backgroundColor = wash;
    }

    void Restore(VisualElement e)
    {
        IStyle s = e.style;
        // StyleKeyword.Null removes the inline value, which lets stylesheet rules apply again.
        s.borderTopColor = StyleKeyword.Null;
        s.borderBottomColor = StyleKeyword.Null;
        s.borderLeftColor = StyleKeyword.Null;
        s.borderRightColor = StyleKeyword.Null;
        s.backgroundColor = StyleKeyword.Null;
        if (theme != null) theme.Reapply(e);
    }
}
