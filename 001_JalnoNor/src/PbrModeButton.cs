using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem.UI;

/// <summary>
/// The PBR chip's UI Toolkit Button in the side panel. On gives the chip
/// colour-plus-extra-channels painting; off keeps the plain paint-only chip
/// (unless the clicked part already carries PBR).
/// Clicks come in through the button's own clicked event.
/// </summary>
public class PbrModeButton : MonoBehaviour
{
    // White=off/cyan=on.
    public static readonly Color OnTextColor = new Color(0f, 1f, 1f, 1f);
    public static readonly Color OffColor = new Color(1f, 1f, 1f, 1f);

    /// <summary>The mode</summary>
    public PbrPaintMode mode;
    /// <summary>For live recolour when the paint colour changes without
    /// toggling.</summary>
    public PaintEngine paintEngine;

    /// <summary>The button's name in the UI tree.</summary>
    public const string ButtonName = "color-pbr-btn";

    public Button button;

    /// <summary>Called once the panel's UIDocument is available; binding
    /// may have to wait until the button is in the tree.</summary>
    public void Initialize(UIDocument uiDoc)
    {
        if (uiDoc == null)
        {
            Debug.LogWarning("[PbrModeButton] uiDoc is null.");
            return;
        }
        VisualElement root = uiDoc.rootVisualElement;
        if (root == null)
        {
            Debug.LogWarning("[PbrModeButton] no rootVisualElement.");
            return;
        }
        if (Bind(root))
        {
            return;
        }
        // The button may not be in the tree yet - retry on the next
        // scheduler tick.
        root.schedule.Execute(() => { Bind(root); });
    }

    /// <summary>Looks up the button and wires it to the mode; hides it when
    /// no mode is assigned. Returns false if the button isn't in the tree
    /// yet.</summary>
    bool Bind(VisualElement root)
    {
        // Once a button is bound, later calls return at once, so the scheduled retry after a
        // successful bind never subscribes the handlers a second time.
        if (button != null)
        {
            return true;
        }
        button = root.Q<Button>(ButtonName);
        if (button == null)
        {
            return false;
        }
        if (mode == null)
        {
            // No PBR mode wired up - hide the chip instead of leaving a
            // dead button.
            button.style.display = DisplayStyle.None;
            return true;
        }
        button.clicked += Toggle;
        mode.OnChanged += Refresh;
        if (paintEngine != null)
        {
            paintEngine.OnBrushColorChanged += OnBrushColor;
            // Both events lead to the same refresh, so a colour picked live or set outright both
            // recolour the ring.
            paintEngine.OnBrushColorSet += OnBrushColor;
        }
        Refresh();
        return true;
    }

    /// <summary>
    /// Unsubscribing stops the mode and engine, which may outlive this object, from calling Refresh
    /// on a destroyed component. The button's clicked handler is left attached.
    /// </summary>
    void OnDestroy()
    {
        if (mode != null)
        {
            mode.OnChanged -= Refresh;
        }
        if (paintEngine != null)
        {
            paintEngine.OnBrushColorChanged -= OnBrushColor;
            paintEngine.OnBrushColorSet -= OnBrushColor;
        }
    }

    void OnBrushColor(Color c) { Refresh(); }

    public void Toggle()
    {
        if (mode == null)
        {
            return;
        }
        mode.Toggle();
        // Refresh runs here as well as through OnChanged, so the chip updates even if the mode
        // does not raise that event on toggle.
        Refresh();
    }

    /// <summary>Pulls the chip button to follow state.</summary>
    public void Refresh()
    {
        if (button == null)
        {
            return;
        }
        // Refresh is public, so it hides the chip again if mode is cleared after binding.
        if (mode == null)
        {
            button.style.display = DisplayStyle.None;
            return;
        }
        bool on = mode.on;
        Color ring = OffColor;
        // With no paint engine the ring stays white even when on; only the cyan text then shows
        // the state.
        if (on && paintEngine != null)
        {
            Color c = paintEngine.brushColor;
            // Alpha is forced to 1 so a translucent brush colour still gives a fully visible ring.
            ring = new Color(c.r, c.g, c.b, 1f);
        }
        SetBorderColor(button, ring);
        button.style.color = on ? OnTextColor : OffColor;
        button.tooltip = on
            ? "PBR mode ON - painting also writes the channels the chips have lit"
            : "PBR mode OFF - painting writes colour only, except where a part already carries PBR";
    }

    static void SetBorderColor(VisualElement el, Color c)
    {
        el.style.borderTopColor = c;
        el.style.borderRightColor = c;
        el.style.borderBottomColor = c;
        el.style.borderLeftColor = c;
    }

}
