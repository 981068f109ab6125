// Stand-in for the Unity engine (UnityEngine.RectTransform, RectTransformUtility, Canvas): uGUI rectangles with
// anchors, pivot and offsets, laid out in screen pixels (no canvas scaling, rotation or drawing).
namespace UnityEngine
{
    /// <summary>How a canvas is placed.</summary>
    public enum RenderMode
    {
        ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace
    }

    /// <summary>Root of a uGUI hierarchy; kept values only, nothing is drawn.</summary>
    public class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; } = RenderMode.ScreenSpaceOverlay;
        public int sortingOrder { get; set; }
    }

    /// <summary>Transform of a uGUI element: a rectangle placed by anchors (fractions of the parent rectangle),
    /// a pivot, an anchored position and a size delta. A parent that is no RectTransform counts as the screen.</summary>
    public class RectTransform : Transform
    {
        static readonly Vector2 Half = new Vector2(0.5f, 0.5f);

        public Vector2 anchorMin { get; set; } = Half;
        public Vector2 anchorMax { get; set; } = Half;
        public Vector2 pivot { get; set; } = Half;
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);

        /// <summary>Lower-left corner relative to the lower-left anchor.</summary>
        public Vector2 offsetMin
        {
            get { return new Vector2(anchoredPosition.x - sizeDelta.x * pivot.x, anchoredPosition.y - sizeDelta.y * pivot.y); }
            set
            {
                Vector2 d = value - offsetMin;
                sizeDelta -= d;
                anchoredPosition += new Vector2(d.x * (1f - pivot.x), d.y * (1f - pivot.y));
            }
        }

        /// <summary>Upper-right corner relative to the upper-right anchor.</summary>
        public Vector2 offsetMax
        {
            get { return new Vector2(anchoredPosition.x + sizeDelta.x * (1f - pivot.x), anchoredPosition.y + sizeDelta.y * (1f - pivot.y)); }
            set
            {
                Vector2 d = value - offsetMax;
                sizeDelta += d;
                anchoredPosition += new Vector2(d.x * pivot.x, d.y * pivot.y);
            }
        }

        /// <summary>The rectangle in local space: origin at the pivot.</summary>
        public Rect rect
        {
            get
            {
                Vector2 size = Size(ParentScreenRect().size);
                return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
            }
        }

        Vector2 Size(Vector2 parentSize)
        {
            return new Vector2(parentSize.x * (anchorMax.x - anchorMin.x) + sizeDelta.x, parentSize.y * (anchorMax.y - anchorMin.y) + sizeDelta.y);
        }

        Rect ParentScreenRect()
        {
            RectTransform p = parent as RectTransform;
            return p != null ? p.ScreenRect() : new Rect(0f, 0f, Screen.width, Screen.height);
        }

        /// <summary>Screen position of the pivot.</summary>
        internal Vector2 ScreenPivot()
        {
            Rect pr = ParentScreenRect();
            float ax = anchorMin.x + (anchorMax.x - anchorMin.x) * pivot.x;
            float ay = anchorMin.y + (anchorMax.y - anchorMin.y) * pivot.y;
            return new Vector2(pr.x + pr.width * ax + anchoredPosition.x, pr.y + pr.height * ay + anchoredPosition.y);
        }

        /// <summary>The rectangle in screen pixels (origin bottom-left).</summary>
        internal Rect ScreenRect()
        {
            Vector2 size = Size(ParentScreenRect().size);
            Vector2 p = ScreenPivot();
            return new Rect(p.x - pivot.x * size.x, p.y - pivot.y * size.y, size.x, size.y);
        }
    }

    /// <summary>Screen and rectangle conversions for uGUI.</summary>
    public static class RectTransformUtility
    {
        /// <summary>Converts a screen point to the rectangle's local space (origin at its pivot). The camera is
        /// not used: every canvas is laid out in screen pixels.</summary>
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            localPoint = Vector2.zero;
            if (rect == null) return false;
            localPoint = screenPoint - rect.ScreenPivot();
            return true;
        }
    }
}
