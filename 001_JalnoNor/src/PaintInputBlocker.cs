using UnityEngine;
using UnityEngine.UIElements;
using XDPaint.Controllers;

/// <summary>
/// Decides each frame whether a stroke of the base brush may start: not while the pointer is over
/// a UI panel and not while any tool that takes the clicks over is armed. It turns XDPaint's
/// InputController off while blocked. <see cref="ToolsDormant"/> tells the other tools that a
/// picking tool or an open panel has the pointer, so they stay idle too.
/// </summary>
public class PaintInputBlocker : MonoBehaviour
{
    [Tooltip("The main UI; a press on one of its panels never paints.")]
    public UIDocument uiDocument;

    [Tooltip("When set, the blocker leaves XDPaint's InputController to whoever set it (e.g. projection painting).")]
    public bool blockingSuppressed;

    // Tools that paint by themselves: the base brush must not also take their strokes.
    public bool decalBrushActive;
    public bool lineToolActive;
    public bool fillToolActive;
    public bool stampToolActive;
    public bool mirrorBrushActive;
    public bool ghostToolActive;
    public bool faceToolActive;
    public bool multiverseBrushActive;
    public bool blurBrushActive;
    public bool colorAdjustActive;
    public bool connectedSelectToolActive;
    public bool dirtToolActive;
    public bool dodgeBurnActive;
    public bool eraserLassoActive;
    public bool faceViewToolActive;
    public bool gemToolActive;
    public bool glowBrushActive;
    public bool grooveFlowActive;
    public bool lassoToolActive;
    public bool regionFillToolActive;
    public bool sandingToolActive;
    public bool seedFillToolActive;
    public bool sharpenBrushActive;
    public bool smudgeToolActive;
    public bool sprayToolActive;
    public bool streakToolActive;

    // Picking tools and panels that take the pointer over: every other tool goes dormant.
    public bool hoverInfoActive;
    public bool nanoBrushActive;
    public bool quickTextureActive;
    public bool focusMeshToolActive;
    public bool focusToolGroupActive;
    public bool alsavanPickActive;
    public bool measureRulerActive;
    public bool meshGroupExportActive;
    public bool onlineMaterialsActive;
    public bool cs2WeaponsActive;
    public bool dockLabelsOpen;

    /// <summary>True while the pointer is over a UI panel or a picking tool / panel has the pointer.</summary>
    public bool ToolsDormant => Dormant(false, false, false);
    public bool ToolsDormantExceptHoverInfo => Dormant(true, false, false);
    public bool ToolsDormantExceptNanoBrush => Dormant(false, true, false);
    public bool ToolsDormantExceptQuickTexture => Dormant(false, false, true);

    private bool Dormant(bool skipHover, bool skipNano, bool skipQuick)
    {
        if (blockingSuppressed) return false;
        return PointerOverUI()
            || (hoverInfoActive && !skipHover) || (nanoBrushActive && !skipNano) || (quickTextureActive && !skipQuick)
            || focusMeshToolActive || focusToolGroupActive || alsavanPickActive || measureRulerActive
            || meshGroupExportActive || onlineMaterialsActive || cs2WeaponsActive || dockLabelsOpen;
    }

    /// <summary>True when any tool that draws by itself is armed.</summary>
    private bool OwnToolActive()
    {
        return decalBrushActive || lineToolActive || fillToolActive || stampToolActive || mirrorBrushActive
            || ghostToolActive || faceToolActive || multiverseBrushActive || blurBrushActive || colorAdjustActive
            || connectedSelectToolActive || dirtToolActive || dodgeBurnActive || eraserLassoActive
            || faceViewToolActive || gemToolActive || glowBrushActive || grooveFlowActive || lassoToolActive
            || regionFillToolActive || sandingToolActive || seedFillToolActive || sharpenBrushActive
            || smudgeToolActive || sprayToolActive || streakToolActive;
    }

    /// <summary>True when the pointer is over a pickable element of the UI other than the root.</summary>
    private bool PointerOverUI()
    {
        if (uiDocument == null || uiDocument.rootVisualElement == null || uiDocument.rootVisualElement.panel == null) return false;
        IPanel panel = uiDocument.rootVisualElement.panel;
        Vector2 p = PointerInput.Position();
        Vector2 panelPos = RuntimePanelUtils.ScreenToPanel(panel, new Vector2(p.x, Screen.height - p.y));
        VisualElement hit = panel.Pick(panelPos);
        return hit != null && hit != uiDocument.rootVisualElement;
    }

    private void Update()
    {
        if (blockingSuppressed || InputController.Instance == null) return;
        // A stroke already under way is left to finish; only its start is gated.
        if (PointerInput.IsPressed() && !PointerInput.WasPressedThisFrame()) return;
        InputController.Instance.enabled = !(ToolsDormant || OwnToolActive());
    }
}
