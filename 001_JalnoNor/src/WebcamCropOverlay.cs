/*
 * Overlays a webcam preview element with four dim panels and four draggable edge handles that read
 * and write the crop fractions of a WebcamFeed. Attach builds the children and hooks the preview's
 * GeometryChangedEvent so Layout reruns on every resize. A drag on a handle turns the pointer
 * position into a 0..1 fraction of the preview, writes it to the matching feed edge, lays
 * everything out again and invokes onChanged. The dragPointer and dragHandle pair is the only drag
 * state, so only one handle drags at a time.
 */
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Drag-to-crop overlay for the webcam preview.
///
/// Four independent draggable lines (left / right / top / bottom). Each line drags exactly
/// one edge: moving it inward raises that edge's crop fraction
/// (<see cref="WebcamFeed.cropLeft"/> etc.). The cropped-away parts of the preview are dimmed.
/// </summary>
public class WebcamCropOverlay
{
    /// <summary>Width of the grab area around each line.</summary>
    public float handleThickness = 12f;
    /// <summary>The visible guide drawn inside each handle.</summary>
    public float lineThickness = 2f;

    /// <summary>
    /// Black at 62% opacity, so the cropped parts stay faintly visible under the panels.
    /// </summary>
    static readonly Color DimColor = new Color(0, 0, 0, 0.62f);
    static readonly Color LineColor = new Color(0.7607843f, 0.78039217f, 0.8156863f, 0.9f);
    static readonly Color LineHoverColor = new Color(1, 1, 1, 1);

    public WebcamFeed feed;
    public VisualElement preview;
    public System.Action onChanged;

    public VisualElement dimLeft, dimRight, dimTop, dimBottom;
    public VisualElement handleLeft, handleRight, handleTop, handleBottom;
    /// <summary>
    /// -1 means no drag is in progress; OnDown sets it and OnUp resets it.
    /// </summary>
    int dragPointer = -1;
    VisualElement dragHandle;

    /// <summary>
    /// The overlay is returned even when previewElement is null; Build then adds nothing and every
    /// panel and handle field stays null.
    /// </summary>
    public static WebcamCropOverlay Attach(VisualElement previewElement, WebcamFeed feed, System.Action onChanged)
    {
        var o = new WebcamCropOverlay { preview = previewElement, feed = feed, onChanged = onChanged };
        o.Build();
        return o;
    }

    void Build()
    {
        if (preview == null) return;

        // Panels are added before handles, so the later handles draw above them; the panels also
        // ignore picking and never block a drag.
        dimLeft = Dim();
        dimRight = Dim();
        dimTop = Dim();
        dimBottom = Dim();
        preview.Add(dimLeft);
        preview.Add(dimRight);
        preview.Add(dimTop);
        preview.Add(dimBottom);

        handleLeft = Handle(vertical: true, "Drag to crop the left edge");
        handleRight = Handle(vertical: true, "Drag to crop the right edge");
        handleTop = Handle(vertical: false, "Drag to crop the top edge");
        handleBottom = Handle(vertical: false, "Drag to crop the bottom edge");
        preview.Add(handleLeft);
        preview.Add(handleRight);
        preview.Add(handleTop);
        preview.Add(handleBottom);

        // Positions are pixels derived from fractions, so they must be recomputed whenever the
        // preview changes size.
        preview.RegisterCallback<GeometryChangedEvent>(_ => Layout());
        // This can return early if the preview has no resolved size yet; the geometry callback
        // then does the first real placement.
        Layout();
    }

    VisualElement Dim()
    {
        return new VisualElement
        {
            pickingMode = PickingMode.Ignore,
            style =
            {
                position = Position.Absolute,
                backgroundColor = DimColor,
            },
        };
    }

    /// <summary>
    /// The handle is the wide hit area, and the line child is only drawn and ignores picking, so
    /// hover and pointer events land on the handle. lineThickness is read here, at build time.
    /// </summary>
    VisualElement Handle(bool vertical, string tooltip)
    {
        var h = new VisualElement();
        h.tooltip = tooltip;
        h.style.position = Position.Absolute;
        h.style.justifyContent = Justify.Center;
        h.style.alignItems = Align.Center;

        var line = new VisualElement();
        line.pickingMode = PickingMode.Ignore;
        line.style.backgroundColor = LineColor;
        if (vertical)
        {
            line.style.width = lineThickness;
            line.style.height = Length.Percent(100);
        }
        else
        {
            line.style.height = lineThickness;
            line.style.width = Length.Percent(100);
        }
        h.Add(line);

        h.RegisterCallback<MouseEnterEvent>(_ => line.style.backgroundColor = LineHoverColor);
        h.RegisterCallback<MouseLeaveEvent>(_ => line.style.backgroundColor = LineColor);
        h.RegisterCallback<PointerDownEvent>(evt => OnDown(evt, h));
        h.RegisterCallback<PointerMoveEvent>(evt => OnMove(evt, h));
        h.RegisterCallback<PointerUpEvent>(evt => OnUp(evt, h));
        return h;
    }

    void OnDown(PointerDownEvent evt, VisualElement h)
    {
        // Only the primary button (0) starts a drag.
        if (evt.button != 0) return;
        dragPointer = evt.pointerId;
        dragHandle = h;
        // Capture keeps move and up events coming to this handle after the cursor leaves its
        // narrow hit area.
        PointerCaptureHelper.CapturePointer(h, evt.pointerId);
        evt.StopPropagation();
    }

    void OnMove(PointerMoveEvent evt, VisualElement h)
    {
        // Ignores moves over a handle that is not being dragged, and moves from any other pointer.
        if (dragHandle != h || evt.pointerId != dragPointer) return;
        if (feed == null || preview == null) return;

        // Max with 1 keeps the division finite before the preview has a size.
        float w = Mathf.Max(1f, preview.resolvedStyle.width);
        float hgt = Mathf.Max(1f, preview.resolvedStyle.height);
        Vector2 local = preview.WorldToLocal(evt.position);
        // Clamping keeps the fraction within 0..1 when the pointer leaves the preview.
        float x = Mathf.Clamp01(local.x / w);
        float y = Mathf.Clamp01(local.y / hgt);

        // Left and top take the fraction as is; right and bottom measure from the far edge, so a
        // pointer at x = 0.75 gives cropRight 0.25.
        if (h == handleLeft) feed.SetCropLeft(x);
        else if (h == handleRight) feed.SetCropRight(1f - x);
        else if (h == handleTop) feed.SetCropTop(y);
        else if (h == handleBottom) feed.SetCropBottom(1f - y);

        // Layout reads the crop values back from the feed, so the handles follow whatever the
        // setter stored.
        Layout();
        onChanged?.Invoke();
        evt.StopPropagation();
    }

    void OnUp(PointerUpEvent evt, VisualElement h)
    {
        if (dragHandle != h || evt.pointerId != dragPointer) return;
        // Releases only if this handle still holds the capture.
        if (PointerCaptureHelper.HasPointerCapture(h, evt.pointerId))
            PointerCaptureHelper.ReleasePointer(h, evt.pointerId);
        dragHandle = null;
        dragPointer = -1;
        evt.StopPropagation();
    }

    /// <summary>Position every line and dim panel from the current preview size + fractions.</summary>
    public void Layout()
    {
        if (preview == null || feed == null) return;
        float w = preview.resolvedStyle.width;
        float h = preview.resolvedStyle.height;
        if (float.IsNaN(w) || float.IsNaN(h) || w < 2f || h < 2f) return; // not laid out yet

        // Fractions become pixels; for example, width 400 and cropLeft 0.1 give l = 40.
        float l = feed.cropLeft * w;
        float r = feed.cropRight * w;
        float t = feed.cropTop * h;
        float b = feed.cropBottom * h;

        // Dim panels: the crossed-out parts of the preview, behind the handles.
        Place(dimLeft, 0, 0, l, h);
        // Side panels take the full height; top and bottom panels span only between them, so the
        // corners are not dimmed twice. Max with 0 stops a negative width when the left and right
        // crops together pass the width.
        Place(dimRight, w - r, 0, r, h);
        Place(dimTop, l, 0, Mathf.Max(0f, w - l - r), t);
        Place(dimBottom, l, h - b, Mathf.Max(0f, w - l - r), b);

        // Handles sit centered on their edge, across the whole dimension.
        float o = handleThickness * 0.5f;
        // Subtracting o centers each handle on its edge: with handleThickness 12 and l = 40 the
        // left handle spans x 34 to 46. Top and bottom handles run the full width and cross the
        // side handles at the corners.
        Place(handleLeft, l - o, 0, handleThickness, h);
        Place(handleRight, w - r - o, 0, handleThickness, h);
        Place(handleTop, 0, t - o, w, handleThickness);
        Place(handleBottom, 0, h - b - o, w, handleThickness);
    }

    /// <summary>
    /// Null elements are skipped. Sizes are clamped to zero, but positions are not, so at a zero
    /// crop a handle reaches half its thickness past the preview edge.
    /// </summary>
    static void Place(VisualElement e, float x, float y, float width, float height)
    {
        if (e == null) return;
        e.style.left = x;
        e.style.top = y;
        e.style.width = Mathf.Max(0f, width);
        e.style.height = Mathf.Max(0f, height);
    }

    /// <summary>
    /// Changes only the display of the eight children; the feed's crop values stay as they are.
    /// </summary>
    public void SetVisible(bool on)
    {
        var d = on ? DisplayStyle.Flex : DisplayStyle.None;
        if (dimLeft != null) dimLeft.style.display = d;
        if (dimRight != null) dimRight.style.display = d;
        if (dimTop != null) dimTop.style.display = d;
        if (dimBottom != null) dimBottom.style.display = d;
        if (handleLeft != null) handleLeft.style.display = d;
        if (handleRight != null) handleRight.style.display = d;
        if (handleTop != null) handleTop.style.display = d;
        if (handleBottom != null) handleBottom.style.display = d;
    }
}
