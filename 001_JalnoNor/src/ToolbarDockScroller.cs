using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Scrolls the tool dock's button column when it is taller than the window: a left-button drag
/// on the dock (or a gesture driven by DockLabelOverlay) moves it, and it coasts on after release.
/// </summary>
public class ToolbarDockScroller : MonoBehaviour
{
    public UIDocument uiDocument;
    [Tooltip("Name of the dock element; its first child is the column that moves.")]
    public string dockName = "tool-dock";
    [Tooltip("The scroller follows left-button drags on the dock itself; off while another component drives it.")]
    public bool handleLeftDrag = true;
    [Tooltip("Momentum in pixels per second, decaying after a release.")]
    public float velocity;
    [Tooltip("Fraction of the momentum lost per second.")]
    public float damping = 4f;

    /// <summary>How far the column is scrolled, 0 = top.</summary>
    public float Offset { get; private set; }

    /// <summary>True when the column is taller than the dock, so there is something to scroll.</summary>
    public bool CanDrag => MaxOffset() > 0.5f;

    private VisualElement dock;
    private bool gesture;
    private float lastDragOffset;
    private float lastDragTime;
    private bool ownDrag;
    private float ownDragStartY;
    private float ownDragStartOffset;

    VisualElement Dock()
    {
        if (dock == null && uiDocument != null && uiDocument.rootVisualElement != null) dock = uiDocument.rootVisualElement.Q(dockName);
        return dock;
    }

    float MaxOffset()
    {
        VisualElement d = Dock();
        if (d == null || d.childCount == 0) return 0f;
        float content = d[0].layout.height, view = d.layout.height;
        return float.IsNaN(content) || float.IsNaN(view) ? 0f : Mathf.Max(0f, content - view);
    }

    /// <summary>Moves the column to <paramref name="offset"/>, held within the scrollable range.</summary>
    public void SetOffset(float offset)
    {
        Offset = Mathf.Clamp(offset, 0f, MaxOffset());
        VisualElement d = Dock();
        if (d != null && d.childCount > 0) d[0].style.top = -Offset;
    }

    public void BeginGesture()
    {
        gesture = true;
        velocity = 0f;
        lastDragOffset = Offset;
        lastDragTime = Time.unscaledTime;
    }

    /// <summary>Follows a drag; the speed of the last move becomes the momentum at release.</summary>
    public void DragTo(float offset)
    {
        float now = Time.unscaledTime;
        SetOffset(offset);
        float dt = now - lastDragTime;
        if (dt > 1e-4f) velocity = (Offset - lastDragOffset) / dt;
        lastDragOffset = Offset;
        lastDragTime = now;
    }

    public void EndGesture()
    {
        gesture = false;
    }

    void Update()
    {
        if (handleLeftDrag) FollowOwnDrag();
        if (gesture || ownDrag || Mathf.Abs(velocity) < 1f) return;
        SetOffset(Offset + velocity * Time.unscaledDeltaTime);
        velocity *= Mathf.Clamp01(1f - damping * Time.unscaledDeltaTime);
        if (Offset <= 0f || Offset >= MaxOffset()) velocity = 0f;
    }

    void FollowOwnDrag()
    {
        VisualElement d = Dock();
        if (d == null) return;
        Vector2 screen = PointerInput.Position();
        Vector2 panel = new Vector2(screen.x, Screen.height - screen.y);
        if (!ownDrag && PointerInput.WasPressedThisFrame() && CanDrag && d.worldBound.Contains(panel))
        {
            ownDrag = true;
            ownDragStartY = panel.y;
            ownDragStartOffset = Offset;
            BeginGesture();
        }
        if (!ownDrag) return;
        if (PointerInput.IsPressed()) DragTo(ownDragStartOffset - (panel.y - ownDragStartY));
        else
        {
            ownDrag = false;
            EndGesture();
        }
    }
}
