using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

/// <summary>
/// Zoom and pan of the 2D UV view: the wheel zooms about the cursor and the middle button drags
/// the view. The visible window of the UV square (pan = its lower-left corner, 1/zoom its side)
/// is written to both displays' uvRect.
/// </summary>
public class UVPanController : MonoBehaviour
{
    public RawImage textureDisplay;
    public RawImage wireframeOverlay;

    [Tooltip("Highest zoom factor.")]
    public float maxZoom = 16f;
    [Tooltip("Zoom factor per wheel notch.")]
    public float zoomStep = 1.2f;

    float zoom = 1f;
    Vector2 pan;
    Vector2 lastPointer;
    bool dragging;

    public float GetZoomLevel() => zoom;

    public Vector2 GetPanOffset() => pan;

    public void ResetView()
    {
        zoom = 1f;
        pan = Vector2.zero;
        Apply();
    }

    void Update()
    {
        Mouse mouse = Mouse.current;
        if (mouse == null || textureDisplay == null) return;
        Vector2 pointer = mouse.position.ReadValue();
        RectTransform rt = textureDisplay.rectTransform;
        bool over = RectTransformUtility.ScreenPointToLocalPointInRectangle(rt, pointer, null, out Vector2 local);
        Rect rect = rt.rect;
        Vector2 view = over && rect.width > 0f && rect.height > 0f
            ? new Vector2((local.x - rect.x) / rect.width, (local.y - rect.y) / rect.height)
            : new Vector2(-1f, -1f);
        bool inside = view.x >= 0f && view.x <= 1f && view.y >= 0f && view.y <= 1f;

        float wheel = mouse.scroll.ReadValue().y;
        if (inside && Mathf.Abs(wheel) > 0.01f)
        {
            // The UV under the cursor stays under the cursor.
            Vector2 uv = pan + view / zoom;
            zoom = Mathf.Clamp(zoom * (wheel > 0f ? zoomStep : 1f / zoomStep), 1f, maxZoom);
            pan = uv - view / zoom;
            Apply();
        }

        if (mouse.middleButton.isPressed && (dragging || inside))
        {
            if (dragging && rect.width > 0f && rect.height > 0f)
            {
                Vector2 d = pointer - lastPointer;
                pan -= new Vector2(d.x / rect.width, d.y / rect.height) / zoom;
                Apply();
            }
            dragging = true;
        }
        else dragging = false;
        lastPointer = pointer;
    }

    void Apply()
    {
        float side = 1f / zoom;
        pan = new Vector2(Mathf.Clamp(pan.x, 0f, 1f - side), Mathf.Clamp(pan.y, 0f, 1f - side));
        Rect window = new Rect(pan.x, pan.y, side, side);
        if (textureDisplay != null) textureDisplay.uvRect = window;
        if (wireframeOverlay != null) wireframeOverlay.uvRect = window;
    }
}
