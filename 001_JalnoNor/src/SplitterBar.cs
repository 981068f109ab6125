/*
 * Horizontal drag handle for resizing split panes. It reports vertical movement through onDrag and
 * signals release through onDragEnd. A press captures the pointer and records its start position.
 * Moves from that same pointer report the offset from the press point. The matching release clears
 * the drag state and frees the capture.
 */
using System;
using UnityEngine;
using UnityEngine.UIElements;

public class SplitterBar : VisualElement
{
    public VisualElement line;
    public bool dragging;
    public Vector2 startPos;
    public event Action<float> onDrag;
    public event Action onDragEnd;
    /// <summary>
    /// -1 means no pointer owns a drag; set on press and reset on release.
    /// </summary>
    public int pointerId = -1;

    public SplitterBar()
    {
        AddToClassList("splitter-bar");

        line = new VisualElement();
        line.AddToClassList("splitter-bar-line");
        line.pickingMode = PickingMode.Ignore;
        Add(line);

        RegisterCallback<PointerDownEvent>(OnDown);
        RegisterCallback<PointerMoveEvent>(OnMove);
        RegisterCallback<PointerUpEvent>(OnUp);
    }

    void OnDown(PointerDownEvent evt)
    {
        dragging = true;
        pointerId = evt.pointerId;
        startPos = evt.position;
        // Capture keeps move and up events coming to this bar even when the pointer leaves it
        // mid-drag.
        PointerCaptureHelper.CapturePointer(this, evt.pointerId);
        AddToClassList("splitter-bar-active");
        evt.StopPropagation();
    }

    void OnMove(PointerMoveEvent evt)
    {
        if (!dragging || evt.pointerId != pointerId) return;

        // The offset is cumulative from the press, not per event: press at y=200, move to 230
        // gives 30, then to 220 gives 20; x is ignored.
        float delta = evt.position.y - startPos.y;
        if (onDrag != null)
        {
            onDrag.Invoke(delta);
        }
        evt.StopPropagation();
    }

    void OnUp(PointerUpEvent evt)
    {
        if (!dragging || evt.pointerId != pointerId) return;

        dragging = false;
        pointerId = -1;
        // Releases only if the capture is still held, since it may already have been lost.
        if (PointerCaptureHelper.HasPointerCapture(this, evt.pointerId))
        {
            PointerCaptureHelper.ReleasePointer(this, evt.pointerId);
        }
        RemoveFromClassList("splitter-bar-active");

        if (onDragEnd != null)
            onDragEnd.Invoke();

        evt.StopPropagation();
    }
}
