using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Lets the user drag the LEFT EDGE of a sidebar to widen or narrow it.
/// 
/// A thin handle sits on the left edge of each sidebar, and the pointer is
/// captured for the whole drag so the gesture keeps tracking even when the
/// cursor leaves the handle. The width is saved when the drag ends.
/// </summary>
public class SidebarResizeController : MonoBehaviour
{
    /// <summary>
    /// Names of the UIDocument elements whose edge should be draggable. Each one
    /// gets its own handle.
    /// </summary>
    public string[] sidebarNames = { "sidebar", "meshes-sidebar", "lighting-sidebar", "settings-sidebar", "ideal-texel-help-sidebar" };
    public UIDocument uiDocument;
    public float defaultWidth = 264f;
    public float minWidth = 200f;
    /// <summary>
    /// How much of the row must remain for the viewport, as a ceiling on the
    /// sidebar width.
    /// </summary>
    public float minViewportReserve = 380f;
    public float gripWidth = 8f;

    /// <summary>
    /// One width is shared by every sidebar, so resizing any one of them resizes them all.
    /// </summary>
    public float currentWidth;

    private readonly List<VisualElement> panels = new List<VisualElement>();
    private readonly List<VisualElement> grips = new List<VisualElement>();

    private bool resizing;
    private Vector2 grabStart;
    private float grabWidth;

    /// <summary>
    /// Finds each named element and attaches a drag handle to its left edge.
    /// </summary>
    public void Initialize(UIDocument doc)
    {
        uiDocument = doc;

        if (uiDocument == null || uiDocument.rootVisualElement == null)
            return;

        VisualElement root = uiDocument.rootVisualElement;
        // Loaded before the panels are found; ApplyWidth clamps it once they are known.
        currentWidth = UserPreferences.GetSidebarWidth(defaultWidth);

        // Clearing makes a repeat Initialize rebuild the lists, though grips added earlier stay on
        // the panels.
        panels.Clear();
        grips.Clear();

        foreach (string name in sidebarNames)
        {
            var panel = root.Q<VisualElement>(name);
            if (panel == null)
                continue;
            panels.Add(panel);

            var grip = new VisualElement();
            grip.name = name + "-resize";
            grip.AddToClassList("sidebar-resize");
            grip.tooltip = "Drag to resize width";
            grip.style.width = gripWidth;

            grip.RegisterCallback<PointerDownEvent>(OnGripDown);
            grip.RegisterCallback<PointerMoveEvent>(OnGripMove);
            grip.RegisterCallback<PointerUpEvent>(OnGripUp);

            panel.Add(grip);
            grips.Add(grip);
        }

        ApplyWidth();
    }

    /// <summary>
    /// Pushes the current width onto every sidebar, since the ceiling depends
    /// on how much room the row has.
    /// </summary>
    public void ApplyWidth()
    {
        ClampWidth();
        for (int i = 0; i < panels.Count; i++)
            panels[i].style.width = currentWidth;
    }

    /// <summary>
    /// Pulls the current width back inside the range that currently fits.
    /// </summary>
    public void ClampWidth()
    {
        float body = BodyWidth();
        // Max keeps minWidth as a floor even when the row is too narrow for the reserve. Example:
        // row 1000, reserve 380 gives max 620; row 500 gives 120, raised to 200.
        float max = Mathf.Max(minWidth, body - minViewportReserve);
        currentWidth = Mathf.Clamp(currentWidth, minWidth, max);
    }

    /// <summary>
    /// The width of the row the sidebars sit in, asking the laid-out panel rather
    /// than assuming its own width.
    /// </summary>
    private float BodyWidth()
    {
        if (panels.Count > 0 && panels[0].parent != null)
        {
            float w = panels[0].parent.resolvedStyle.width;
            // A resolved width of 1 or less means layout has not run, so the next source is tried.
            if (w > 1f)
                return w;
        }
        if (uiDocument != null && uiDocument.rootVisualElement != null)
        {
            float w = uiDocument.rootVisualElement.resolvedStyle.width;
            if (w > 1f)
                return w;
        }
        // Layout has not run yet, so fall back to a reference width rather than
        // shrinking to nothing.
        return 1000f;
    }

    /// <summary>
    /// The sidebar sits on the right edge, so the handle is on its left and
    /// dragging LEFT makes it WIDER. That is why the move handler subtracts
    /// rather than adds.
    /// </summary>
    private void OnGripDown(PointerDownEvent evt)
    {
        // Only the primary button starts a drag.
        if (evt.button != 0)
            return;

        resizing = true;
        grabStart = evt.position;
        // The drag is measured from the width at grab time, not built up move by move, so clamping
        // during the drag never adds drift.
        grabWidth = currentWidth;

        // Without capture, a fast drag off the 8px strip would drop the gesture.
        ((VisualElement)evt.currentTarget).CapturePointer(evt.pointerId);
        evt.StopPropagation();
    }

    private void OnGripMove(PointerMoveEvent evt)
    {
        var grip = (VisualElement)evt.currentTarget;
        // Needs both the flag and capture, so a move over another grip while one drag is running
        // is ignored.
        if (!resizing || !grip.HasPointerCapture(evt.pointerId))
            return;

        float deltaX = evt.position.x - grabStart.x;
        // Example: grab at width 300, pointer moves 40 px left (deltaX -40), width becomes 340
        // before clamping.
        currentWidth = grabWidth - deltaX;
        ApplyWidth();
        evt.StopPropagation();
    }

    private void OnGripUp(PointerUpEvent evt)
    {
        // An up event with no drag in progress saves nothing.
        if (!resizing)
            return;

        resizing = false;

        var grip = (VisualElement)evt.currentTarget;
        if (grip.HasPointerCapture(evt.pointerId))
            grip.ReleasePointer(evt.pointerId);

        // Saved only on release, not on every move, so preferences are written once per drag.
        UserPreferences.SaveSidebarWidth(currentWidth);
        evt.StopPropagation();
    }
}
