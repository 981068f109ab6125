/*
 * Draws a click-through outline on a UI Toolkit overlay around the region that ScreenshotCapture
 * reports, padded by a margin and clipped to the overlay's bounds. Initialize must run first: it
 * looks up the "viewport-overlay" element, builds the box hidden, and without it SetVisible and
 * Update have nothing to act on. While the guide is visible, Update re-fits the box every frame
 * and restyles the borders only when the theme's accent colour differs from the last one applied.
 */
using UnityEngine;
using UnityEngine.UIElements;

public class ScreenshotFrameGuide : MonoBehaviour
{
    public ScreenshotCapture capture;

    public UIThemeController theme;

    public float marginPixels = 7f;

    public float borderWidth = 2f;

    public Color fallbackColor = new Color(0.1803922f, 0.9019608f, 0.7882353f, 1f);

    public bool visible;

    private VisualElement host;

    private VisualElement box;

    /// <summary>
    /// Last colour written to the four borders; Update compares the current colour against it so
    /// unchanged frames skip restyling.
    /// </summary>
    private Color appliedColor = new Color(0f, 0f, 0f, 0f);

    public void Initialize(UIDocument doc, ScreenshotCapture screenshotCapture)
    {
        capture = screenshotCapture;
        if (theme == null)
        {
            // Passing true lets the search also find a controller on an inactive object.
            theme = Object.FindObjectOfType<UIThemeController>(true);
        }
        if (!(doc == null) && !(doc.rootVisualElement == null))
        {
            host = doc.rootVisualElement.Q("viewport-overlay");
            // Without the overlay element no box is built, so SetVisible and Update only record
            // the flag.
            if (host != null)
            {
                BuildBox();
                SetVisible(on: false);
            }
        }
    }

    private void BuildBox()
    {
        box = new VisualElement();
        box.name = "screenshot-frame-guide";
        box.style.position = Position.Absolute;
        // Ignoring picking lets clicks and drags pass through the outline to whatever lies beneath
        // it.
        box.pickingMode = PickingMode.Ignore;
        box.style.backgroundColor = Color.clear;
        box.style.borderTopWidth = borderWidth;
        box.style.borderBottomWidth = borderWidth;
        box.style.borderLeftWidth = borderWidth;
        box.style.borderRightWidth = borderWidth;
        box.style.display = DisplayStyle.None;
        host.Add(box);
        ApplyColor(CurrentColor());
    }

    public void SetVisible(bool on)
    {
        visible = on;
        if (box != null)
        {
            box.style.display = ((!on) ? DisplayStyle.None : DisplayStyle.Flex);
            if (on)
            {
                // Placing the box at once avoids waiting for the next Update to position it.
                Reposition();
            }
        }
    }

    private void Update()
    {
        if (visible && box != null)
        {
            Reposition();
            Color color = CurrentColor();
            if (color != appliedColor)
            {
                ApplyColor(color);
            }
        }
    }

    private void Reposition()
    {
        if (!(capture == null) && !(host == null) && capture.HasViewport())
        {
            Rect rect = capture.RegionInOverlay();
            // Regions one pixel or smaller in either dimension are skipped, and the box keeps its
            // last placement.
            if (!(rect.width <= 1f) && !(rect.height <= 1f))
            {
                // Half the margin goes on each side, e.g. margin 7 and region x 100..300 give left
                // 96.5 and width 207.
                float num = marginPixels * 0.5f;
                float a = rect.xMin - num;
                float a2 = rect.yMin - num;
                float num2 = rect.width + marginPixels;
                float num3 = rect.height + marginPixels;
                Rect contentRect = host.contentRect;
                // Right and bottom edges come from the unclamped origin before it is clamped, so
                // overflow past the top or left trims the box rather than shifting it; e.g. left
                // -3.5 with width 50 gives right 46.5, left 0, width 46.5.
                float num4 = Mathf.Min(a + num2, contentRect.width);
                float num5 = Mathf.Min(a2 + num3, contentRect.height);
                a = Mathf.Max(0f, a);
                a2 = Mathf.Max(0f, a2);
                box.style.left = a;
                box.style.top = a2;
                box.style.width = Mathf.Max(0f, num4 - a);
                box.style.height = Mathf.Max(0f, num5 - a2);
            }
        }
    }

    private Color CurrentColor()
    {
        if (!(theme != null))
        {
            return fallbackColor;
        }
        return theme.GetAccentVivid();
    }

    private void ApplyColor(Color c)
    {
        appliedColor = c;
        if (box != null)
        {
            box.style.borderTopColor = c;
            box.style.borderBottomColor = c;
            box.style.borderLeftColor = c;
            box.style.borderRightColor = c;
        }
    }
}
