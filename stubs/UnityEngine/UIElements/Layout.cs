// Stand-in for the Unity engine (UnityEngine.UIElements layout): a simple flex-like layout computed from the inline
// style (px and % sizes, margins, padding, borders, row/column flow, flex-grow, justify, align, absolute offsets).
using System;

namespace UnityEngine.UIElements
{
    public partial class VisualElement
    {
        private static int layoutVersion = 1;
        private int layoutStamp, intrinsicStamp;
        private float intrinsicW, intrinsicH;
        private Rect layoutRect;
        private Box box;

        /// <summary>The inline style values the layout reads, copied once per style change.</summary>
        private sealed class Box
        {
            public readonly bool none, abs, row;
            public readonly Align alignSelf, alignItems;
            public readonly Justify justify;
            public readonly float grow, shrink, bL, bT, bR, bB;
            public readonly StyleLength width, height, minW, maxW, minH, maxH, left, top, right, bottom, mL, mT, mR, mB, pL, pT, pR, pB, fontSize;

            /// <summary>
            /// Only the inline style is read here, so values set by USS style sheets never reach
            /// this layout, unlike Unity, where the layout uses the resolved style that combines
            /// style sheets and inline values.
            /// </summary>
            public Box(IStyle s)
            {
                none = s.display.value == DisplayStyle.None;
                abs = s.position.value == Position.Absolute;
                FlexDirection d = s.flexDirection.value;
                row = d == FlexDirection.Row || d == FlexDirection.RowReverse;
                alignSelf = s.alignSelf.keyword == StyleKeyword.Undefined ? s.alignSelf.value : Align.Auto;
                alignItems = s.alignItems.keyword == StyleKeyword.Undefined && s.alignItems.value != Align.Auto ? s.alignItems.value : Align.Stretch;
                justify = s.justifyContent.value;
                grow = Px(s.flexGrow);
                shrink = s.flexShrink.keyword == StyleKeyword.Undefined ? s.flexShrink.value : 1f;
                bL = Px(s.borderLeftWidth); bT = Px(s.borderTopWidth); bR = Px(s.borderRightWidth); bB = Px(s.borderBottomWidth);
                width = s.width; height = s.height; minW = s.minWidth; maxW = s.maxWidth; minH = s.minHeight; maxH = s.maxHeight;
                left = s.left; top = s.top; right = s.right; bottom = s.bottom;
                mL = s.marginLeft; mT = s.marginTop; mR = s.marginRight; mB = s.marginBottom;
                pL = s.paddingLeft; pT = s.paddingTop; pR = s.paddingRight; pB = s.paddingBottom;
                fontSize = s.fontSize;
            }
        }

        private Box B => box ??= new Box(style);

        /// <summary>The element's rectangle relative to its parent, from the simple layout of its tree.</summary>
        public Rect layout
        {
            get
            {
                // Reading layout in this stub lays out the whole tree from its root whenever the
                // shared version has moved on, while Unity returns the rectangle from its last
                // layout pass and does not compute one on access.
                if (layoutStamp != layoutVersion)
                {
                    VisualElement root = this;
                    while (root.hierarchyParent != null) root = root.hierarchyParent;
                    root.LayoutAsRoot();
                }
                return layoutRect;
            }
        }

        public Rect contentRect
        {
            get
            {
                Rect l = layout;
                Edges pad = Padding(ParentContentWidth());
                return new Rect(pad.l, pad.t, Math.Max(0f, l.width - pad.l - pad.r), Math.Max(0f, l.height - pad.t - pad.b));
            }
        }

        public Rect localBound
        {
            get { Rect l = layout; Vector2 o = Offset(); return new Rect(l.x + o.x, l.y + o.y, l.width, l.height); }
        }

        public Rect worldBound
        {
            get
            {
                // The rectangle keeps the layout width and height and moves only by translate and
                // transform position, unlike Unity's worldBound, which also applies scale and
                // rotation.
                Rect l = layout;
                Vector2 p = WorldOrigin();
                return new Rect(p.x, p.y, l.width, l.height);
            }
        }

        public Vector2 WorldToLocal(Vector2 p) { Vector2 o = WorldOrigin(); return new Vector2(p.x - o.x, p.y - o.y); }
        public Vector2 LocalToWorld(Vector2 p) { Vector2 o = WorldOrigin(); return new Vector2(p.x + o.x, p.y + o.y); }
        public Rect WorldToLocal(Rect r) { Vector2 p = WorldToLocal(r.position); return new Rect(p.x, p.y, r.width, r.height); }
        public Rect LocalToWorld(Rect r) { Vector2 p = LocalToWorld(r.position); return new Rect(p.x, p.y, r.width, r.height); }
        public Vector2 ChangeCoordinatesTo(VisualElement dest, Vector2 point) => dest.WorldToLocal(LocalToWorld(point));

        private Vector2 WorldOrigin()
        {
            Rect l = layout;
            Vector2 o = Offset();
            Vector2 p = hierarchyParent != null ? hierarchyParent.WorldOrigin() : Vector2.zero;
            return new Vector2(p.x + l.x + o.x, p.y + l.y + o.y);
        }

        /// <summary>Pixel offset of style.translate and transform.position.</summary>
        private Vector2 Offset()
        {
            Vector3 tp = ((ITransform)this).position;
            float x = tp.x, y = tp.y;
            StyleTranslate t = style.translate;
            if (t.keyword == StyleKeyword.Undefined)
            {
                x += t.value.x.Resolve(layoutRect.width);
                y += t.value.y.Resolve(layoutRect.height);
            }
            return new Vector2(x, y);
        }

        /// <summary>Offset added to the children in the flow (a scroll view's content moves by its scroll offset).</summary>
        internal virtual Vector2 FlowOffset => Vector2.zero;

        /// <summary>Font size in pixels: the inline size, else the parent's, else 14.</summary>
        internal float FontSize
        {
            get
            {
                for (VisualElement e = this; e != null; e = e.hierarchyParent)
                    if (TryPx(e.B.fontSize, 0f, out float px)) return px;
                return 14f;
            }
        }

        /// <summary>The size of the element's own text, if it shows one.</summary>
        internal virtual Vector2 MeasureOwnText() => Vector2.zero;

        private struct Edges { public float l, t, r, b; }

        private static bool TryPx(StyleLength v, float basis, out float px)
        {
            px = v.keyword == StyleKeyword.Undefined ? v.value.Resolve(basis) : 0f;
            return v.keyword == StyleKeyword.Undefined;
        }

        private static float Px(StyleLength v, float basis) => TryPx(v, basis, out float px) ? px : 0f;
        private static float Px(StyleFloat v) => v.keyword == StyleKeyword.Undefined ? v.value : 0f;
        private static bool IsFixedPx(StyleLength v) => v.keyword == StyleKeyword.Undefined && v.value.unit == LengthUnit.Pixel;

        private float ParentContentWidth() => hierarchyParent != null ? hierarchyParent.layoutRect.width : 0f;

        private Edges Padding(float basis)
        {
            Box b = B;
            return new Edges { l = Px(b.pL, basis) + b.bL, t = Px(b.pT, basis) + b.bT, r = Px(b.pR, basis) + b.bR, b = Px(b.pB, basis) + b.bB };
        }

        private Edges Margins(float basis)
        {
            Box b = B;
            return new Edges { l = Px(b.mL, basis), t = Px(b.mT, basis), r = Px(b.mR, basis), b = Px(b.mB, basis) };
        }

        private bool InFlow => !B.abs && !B.none;

        private float ClampW(float w, float basis) => Clamp(w, B.minW, B.maxW, basis);
        private float ClampH(float h, float basis) => Clamp(h, B.minH, B.maxH, basis);

        /// <summary>Holds a size within its min and max; a percent max counts only once the parent's size is known.</summary>
        private static float Clamp(float v, StyleLength min, StyleLength max, float basis)
        {
            if (TryPx(max, basis, out float mx) && (basis > 0f || max.value.unit != LengthUnit.Percent)) v = Math.Min(v, mx);
            if (TryPx(min, basis, out float mn)) v = Math.Max(v, mn);
            return Math.Max(0f, v);
        }

        private float IntrinsicWidth()
        {
            if (intrinsicStamp != layoutVersion) { intrinsicStamp = layoutVersion; intrinsicW = intrinsicH = -1f; }
            return intrinsicW >= 0f ? intrinsicW : intrinsicW = Intrinsic(true);
        }

        private float IntrinsicHeight()
        {
            if (intrinsicStamp != layoutVersion) { intrinsicStamp = layoutVersion; intrinsicW = intrinsicH = -1f; }
            return intrinsicH >= 0f ? intrinsicH : intrinsicH = Intrinsic(false);
        }

        /// <summary>Size from the content: children (summed along the flow, the largest across it) and the element's text.</summary>
        private float Intrinsic(bool horizontal)
        {
            Box b = B;
            StyleLength fixedSize = horizontal ? b.width : b.height;
            if (IsFixedPx(fixedSize)) return horizontal ? ClampW(fixedSize.value.value, 0f) : ClampH(fixedSize.value.value, 0f);
            float content = 0f;
            bool along = b.row == horizontal;
            foreach (VisualElement c in children)
            {
                if (!c.InFlow) continue;
                Edges m = c.Margins(0f);
                float size = horizontal ? c.IntrinsicWidth() + m.l + m.r : c.IntrinsicHeight() + m.t + m.b;
                content = along ? content + size : Math.Max(content, size);
            }
            Edges p = Padding(0f);
            Vector2 text = MeasureOwnText();
            return horizontal ? ClampW(Math.Max(content, text.x) + p.l + p.r, 0f) : ClampH(Math.Max(content, text.y) + p.t + p.b, 0f);
        }

        private void LayoutAsRoot()
        {
            float w, h;
            if (elementPanel != null && elementPanel.visualTree == this)
            {
                w = Screen.width;
                h = Screen.height;
            }
            else
            {
                w = TryPx(B.width, 0f, out float sw) ? sw : IntrinsicWidth();
                h = TryPx(B.height, 0f, out float sh) ? sh : IntrinsicHeight();
            }
            layoutRect = new Rect(Px(B.left, 0f), Px(B.top, 0f), w, h);
            layoutStamp = layoutVersion;
            LayoutChildren();
        }

        private void LayoutChildren()
        {
            Box pb = B;
            float W = layoutRect.width, H = layoutRect.height;
            Edges pad = Padding(W);
            float cw = Math.Max(0f, W - pad.l - pad.r), ch = Math.Max(0f, H - pad.t - pad.b);
            bool row = pb.row;
            int n = children.Count;
            var sizes = new Vector2[n];
            float used = 0f, grow = 0f;
            int flowCount = 0;
            for (int i = 0; i < n; i++)
            {
                VisualElement c = children[i];
                Box s = c.B;
                if (s.none) continue;
                Edges m = c.Margins(cw);
                Align align = s.alignSelf != Align.Auto ? s.alignSelf : pb.alignItems;
                float w, h;
                if (TryPx(s.width, cw, out float ew)) w = ew;
                else if (s.abs && TryPx(s.left, cw, out float l) && TryPx(s.right, cw, out float r)) w = W - l - r - m.l - m.r;
                else if (!s.abs && !row && align == Align.Stretch) w = cw - m.l - m.r;
                else w = c.IntrinsicWidth();
                w = c.ClampW(w, cw);
                if (TryPx(s.height, ch, out float eh)) h = eh;
                else if (s.abs && TryPx(s.top, ch, out float t) && TryPx(s.bottom, ch, out float b)) h = H - t - b - m.t - m.b;
                else if (!s.abs && row && align == Align.Stretch) h = ch - m.t - m.b;
                else h = c.IntrinsicHeight();
                h = c.ClampH(h, ch);
                sizes[i] = new Vector2(w, h);
                if (s.abs) continue;
                flowCount++;
                used += row ? w + m.l + m.r : h + m.t + m.b;
                grow += Math.Max(0f, s.grow);
            }
            // Children always stay on one line here because flex-wrap is never read, unlike Unity,
            // where wrapping moves overflowing children onto a new line.
            float free = (row ? cw : ch) - used;
            if (free > 0f && grow > 0f)
            {
                for (int i = 0; i < n; i++)
                {
                    VisualElement c = children[i];
                    float g = c.B.grow;
                    if (!c.InFlow || g <= 0f) continue;
                    if (row) sizes[i].x += free * g / grow;
                    else sizes[i].y += free * g / grow;
                }
                free = 0f;
            }
            else if (free < 0f)
            {
                float weighted = 0f;
                for (int i = 0; i < n; i++)
                    if (children[i].InFlow) weighted += Math.Max(0f, children[i].B.shrink) * (row ? sizes[i].x : sizes[i].y);
                for (int i = 0; weighted > 0f && i < n; i++)
                {
                    VisualElement c = children[i];
                    if (!c.InFlow) continue;
                    float cut = -free * Math.Max(0f, c.B.shrink) * (row ? sizes[i].x : sizes[i].y) / weighted;
                    if (row) sizes[i].x = c.ClampW(sizes[i].x - cut, cw);
                    else sizes[i].y = c.ClampH(sizes[i].y - cut, ch);
                }
                free = 0f;
            }
            float cursor = 0f, gap = 0f;
            if (free > 0f)
            {
                Justify j = pb.justify;
                if (j == Justify.Center) cursor = free / 2f;
                else if (j == Justify.FlexEnd) cursor = free;
                else if (j == Justify.SpaceBetween && flowCount > 1) gap = free / (flowCount - 1);
                else if (j == Justify.SpaceAround && flowCount > 0) { gap = free / flowCount; cursor = gap / 2f; }
                else if (j == Justify.SpaceEvenly) { gap = free / (flowCount + 1); cursor = gap; }
            }
            Vector2 flowOffset = FlowOffset;
            for (int i = 0; i < n; i++)
            {
                VisualElement c = children[i];
                Box s = c.B;
                float x, y, w = sizes[i].x, h = sizes[i].y;
                Edges m = c.Margins(cw);
                if (s.none)
                {
                    x = y = w = h = 0f;
                }
                else if (s.abs)
                {
                    x = TryPx(s.left, cw, out float l) ? l + m.l : TryPx(s.right, cw, out float r) ? W - r - w - m.r : pad.l + m.l;
                    y = TryPx(s.top, ch, out float t) ? t + m.t : TryPx(s.bottom, ch, out float b) ? H - b - h - m.b : pad.t + m.t;
                }
                else
                {
                    Align align = s.alignSelf != Align.Auto ? s.alignSelf : pb.alignItems;
                    float crossFree = row ? ch - h - m.t - m.b : cw - w - m.l - m.r;
                    float cross = align == Align.Center ? crossFree / 2f : align == Align.FlexEnd ? crossFree : 0f;
                    if (row)
                    {
                        x = pad.l + cursor + m.l;
                        y = pad.t + m.t + cross;
                        cursor += w + m.l + m.r + gap;
                    }
                    else
                    {
                        x = pad.l + m.l + cross;
                        y = pad.t + cursor + m.t;
                        cursor += h + m.t + m.b + gap;
                    }
                    x += Px(s.left, cw) - Px(s.right, cw) + flowOffset.x;
                    y += Px(s.top, ch) - Px(s.bottom, ch) + flowOffset.y;
                }
                c.layoutRect = new Rect(x, y, w, h);
                c.layoutStamp = layoutVersion;
                c.LayoutChildren();
            }
        }
    }
}
