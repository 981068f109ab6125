// Stand-in for the Unity engine (UnityEngine.UIElements panels): the runtime panel, its schedule run from the player
// loop, focus, pointer capture, picking and element queries; nothing is drawn.
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    /// <summary>
    /// Runtime panels built per PanelSettings (one shared panel when the settings are null) hang
    /// their per-frame work on EngineLoop.EarlyUpdate, and Hook unsubscribes before subscribing so
    /// the handler stays single. Each frame, a change in screen size invalidates layout, due
    /// scheduled items run, and then each panel sends queued TransitionEndEvents, sends
    /// GeometryChangedEvent to elements with such callbacks whose layout moved, and calls
    /// generateVisualContent on elements marked dirty. The panel's captures map is shared by the
    /// capture helpers and the panel's detach handling, which also clears focus. Picking walks
    /// children last-first, and queries walk the tree depth first.
    /// </summary>
    public enum ContextType { Player, Editor }

    /// <summary>The panel a tree of elements lives in.</summary>
    public interface IPanel
    {
        VisualElement visualTree { get; }
        FocusController focusController { get; }
        ContextType contextType { get; }
        VisualElement Pick(Vector2 point);
    }

    /// <summary>A runtime panel: one per PanelSettings (or the default one), updated at the start of each frame.</summary>
    internal sealed class Panel : IPanel
    {
        private static readonly Dictionary<PanelSettings, Panel> bySettings = new Dictionary<PanelSettings, Panel>();
        private static Panel defaultPanel;
        internal static readonly List<Panel> panels = new List<Panel>();

        private readonly HashSet<VisualElement> dirty = new HashSet<VisualElement>();
        private readonly List<VisualElement> transitionEnds = new List<VisualElement>();
        internal readonly Dictionary<int, VisualElement> captures = new Dictionary<int, VisualElement>();

        public VisualElement visualTree { get; }
        public FocusController focusController { get; }
        public ContextType contextType => ContextType.Player;

        private Panel()
        {
            focusController = new FocusController(this);
            visualTree = new VisualElement { name = "runtime-panel", pickingMode = PickingMode.Ignore };
            visualTree.SetPanel(this);
            panels.Add(this);
            Hook();
        }

        internal static Panel For(PanelSettings settings)
        {
            if (settings == null) return defaultPanel ??= new Panel();
            if (!bySettings.TryGetValue(settings, out Panel p)) bySettings[settings] = p = new Panel();
            return p;
        }

        /// <summary>Subscribes the panel update to the player loop (once; again after a loop reset).</summary>
        internal static void Hook()
        {
            EngineLoop.EarlyUpdate -= UpdateAll;
            EngineLoop.EarlyUpdate += UpdateAll;
        }

        private static Vector2Int screenSize;

        private static void UpdateAll()
        {
            var screen = new Vector2Int(Screen.width, Screen.height);
            if (screen != screenSize) VisualElement.InvalidateLayout();
            screenSize = screen;
            ScheduledItem.RunDue();
            foreach (Panel p in panels.ToArray()) p.Update();
        }

        private void Update()
        {
            foreach (VisualElement e in transitionEnds.ToArray())
            {
                transitionEnds.Remove(e);
                if (e.elementPanel != this) continue;
                using (var evt = TransitionEndEvent.GetPooled()) { evt.target = e; e.SendEvent(evt); }
            }
            SendGeometryChanged(visualTree);
            foreach (VisualElement e in new List<VisualElement>(dirty))
            {
                dirty.Remove(e);
                if (e.elementPanel != this || e.generateVisualContent == null) continue;
                try { e.generateVisualContent(new MeshGenerationContext(e)); }
                catch (Exception ex) { Debug.LogException(ex); }
            }
        }

        private static void SendGeometryChanged(VisualElement e)
        {
            if (e.HasCallbacks(typeof(GeometryChangedEvent)))
            {
                Rect now = e.layout, old = e.lastReportedLayout;
                if (now.x != old.x || now.y != old.y || now.width != old.width || now.height != old.height)
                {
                    e.lastReportedLayout = now;
                    using (var evt = GeometryChangedEvent.GetPooled(old, now)) { evt.target = e; e.SendEvent(evt); }
                }
            }
            List<VisualElement> kids = e.HierarchyChildren;
            for (int i = 0; i < kids.Count; i++) SendGeometryChanged(kids[i]);
        }

        internal void MarkDirty(VisualElement e) => dirty.Add(e);

        internal void QueueTransitionEnd(VisualElement e)
        {
            if (!transitionEnds.Contains(e)) transitionEnds.Add(e);
        }

        internal void OnDetach(VisualElement e)
        {
            dirty.Remove(e);
            if (focusController.focusedElement == e) focusController.SetFocus(null);
            foreach (KeyValuePair<int, VisualElement> kv in new List<KeyValuePair<int, VisualElement>>(captures))
                if (kv.Value == e) PointerCaptureHelper.ReleasePointer(e, kv.Key);
        }

        /// <summary>
        /// The topmost element under <paramref name="point"/> that is displayed, visible and picks by position, outside
        /// what an overflow-hidden ancestor clips.
        /// </summary>
        public VisualElement Pick(Vector2 point) => Pick(visualTree, point);

        private static VisualElement Pick(VisualElement e, Vector2 point)
        {
            if (e.style.display.value == DisplayStyle.None || !e.visible) return null;
            if (e.style.overflow.value == Overflow.Hidden && !e.worldBound.Contains(point)) return null;
            List<VisualElement> kids = e.HierarchyChildren;
            for (int i = kids.Count - 1; i >= 0; i--)
            {
                VisualElement hit = Pick(kids[i], point);
                if (hit != null) return hit;
            }
            return e.pickingMode == PickingMode.Position && e.worldBound.Contains(point) ? e : null;
        }
    }

    /// <summary>Which element of a panel has the keyboard focus.</summary>
    public class FocusController
    {
        private readonly IPanel owner;
        internal FocusController(IPanel owner) { this.owner = owner; }

        public Focusable focusedElement { get; private set; }

        internal void SetFocus(Focusable f)
        {
            if (f == focusedElement) return;
            if (f is VisualElement ve && (ve.panel != owner || !ve.canGrabFocus)) return;
            Focusable old = focusedElement;
            focusedElement = f;
            if (old is VisualElement o)
                using (var e = FocusOutEvent.GetPooled(o, f)) o.SendEvent(e);
            if (f is VisualElement n)
                using (var e = FocusInEvent.GetPooled(n, old)) n.SendEvent(e);
        }
    }

    /// <summary>A scheduled action of an element.</summary>
    public interface IVisualElementScheduledItem
    {
        VisualElement element { get; }
        bool isActive { get; }
        void Resume();
        void Pause();
        void ExecuteLater(long delayMs);
        IVisualElementScheduledItem StartingIn(long delayMs);
        IVisualElementScheduledItem Every(long intervalMs);
        IVisualElementScheduledItem Until(Func<bool> stopCondition);
        IVisualElementScheduledItem ForDuration(long durationMs);
    }

    /// <summary>Runs on the panel update once its delay has passed (then every interval, if one is set) while its element is in a panel.</summary>
    internal sealed class ScheduledItem : IVisualElementScheduledItem
    {
        private static readonly List<ScheduledItem> active = new List<ScheduledItem>();
        private readonly Action action;
        private long startMs, delayMs, intervalMs, durationMs = -1, lastRunMs = -1;
        private Func<bool> until;

        internal ScheduledItem(VisualElement element, Action action)
        {
            this.element = element;
            this.action = action;
            Panel.Hook();
            Resume();
        }

        private static long Now => (long)(Time.unscaledTime * 1000.0);

        public VisualElement element { get; }
        public bool isActive { get; private set; }

        public void Resume()
        {
            startMs = Now;
            lastRunMs = -1;
            if (!isActive) active.Add(this);
            isActive = true;
        }

        public void Pause()
        {
            isActive = false;
            active.Remove(this);
        }

        public void ExecuteLater(long delay) { delayMs = delay; Pause(); Resume(); }
        public IVisualElementScheduledItem StartingIn(long delay) { delayMs = delay; return this; }
        public IVisualElementScheduledItem Every(long interval) { intervalMs = interval; return this; }
        public IVisualElementScheduledItem Until(Func<bool> stop) { until = stop; return this; }
        public IVisualElementScheduledItem ForDuration(long duration) { durationMs = duration; return this; }

        internal static void RunDue()
        {
            long now = Now;
            foreach (ScheduledItem s in active.ToArray())
            {
                if (!s.isActive || s.element.panel == null) continue;
                if (s.until != null && s.until()) { s.Pause(); continue; }
                if (s.durationMs >= 0 && now - s.startMs > s.delayMs + s.durationMs) { s.Pause(); continue; }
                long due = s.lastRunMs < 0 ? s.startMs + s.delayMs : s.lastRunMs + s.intervalMs;
                if (now < due) continue;
                s.lastRunMs = now;
                if (s.intervalMs <= 0) s.Pause();
                try { s.action(); }
                catch (Exception ex) { Debug.LogException(ex); }
            }
        }
    }

    /// <summary>Pointer ids the code uses.</summary>
    public static class PointerId
    {
        public static readonly int maxPointers = 32;
        public static readonly int invalidPointerId = -1;
        public static readonly int mousePointerId = 0;
        public static readonly int touchPointerIdBase = 1;
        public static readonly int touchPointerCount = 20;
        public static readonly int penPointerIdBase = 21;
        public static readonly int penPointerCount = 2;
    }

    /// <summary>Pointer capture: pointer events of a captured pointer go to the capturing element.</summary>
    public static class PointerCaptureHelper
    {
        public static bool HasPointerCapture(this IEventHandler handler, int pointerId)
        {
            return handler is VisualElement e && e.elementPanel != null
                && e.elementPanel.captures.TryGetValue(pointerId, out VisualElement c) && c == e;
        }

        public static void CapturePointer(this IEventHandler handler, int pointerId)
        {
            if (!(handler is VisualElement e) || e.elementPanel == null) return;
            Panel p = e.elementPanel;
            if (p.captures.TryGetValue(pointerId, out VisualElement old))
            {
                if (old == e) return;
                ReleasePointer(old, pointerId);
            }
            p.captures[pointerId] = e;
            using (var evt = PointerCaptureEvent.GetPooled(e, null, pointerId)) e.SendEvent(evt);
        }

        public static void ReleasePointer(this IEventHandler handler, int pointerId)
        {
            if (!(handler is VisualElement e) || e.elementPanel == null || !HasPointerCapture(e, pointerId)) return;
            e.elementPanel.captures.Remove(pointerId);
            // As in the engine, the element hears it has lost the pointer after the event that released it.
            Dispatcher.Later(() => { using (var evt = PointerCaptureOutEvent.GetPooled(e, null, pointerId)) e.SendEvent(evt); });
        }

        public static IEventHandler GetCapturingElement(this IPanel panel, int pointerId)
        {
            return panel is Panel p && p.captures.TryGetValue(pointerId, out VisualElement e) ? e : null;
        }
    }

    /// <summary>Screen to panel coordinates: the runtime panel has scale 1 and the caller already flips y.</summary>
    public static class RuntimePanelUtils
    {
        public static Vector2 ScreenToPanel(IPanel panel, Vector2 screenPosition) => screenPosition;
    }

    /// <summary>A query over an element and its descendants (depth first) by type, name and classes.</summary>
    public struct UQueryBuilder<T> where T : VisualElement
    {
        private readonly VisualElement root;
        private readonly string name;
        private readonly string[] classes;

        public UQueryBuilder(VisualElement root, string name, string[] classes)
        {
            this.root = root;
            this.name = name;
            this.classes = classes;
        }

        private void Walk(VisualElement e, Func<T, bool> visit, ref bool stop)
        {
            if (stop) return;
            if (e is T t && (name == null || e.name == name) && HasClasses(e) && !visit(t)) { stop = true; return; }
            List<VisualElement> kids = e.HierarchyChildren;
            for (int i = 0; i < kids.Count && !stop; i++) Walk(kids[i], visit, ref stop);
        }

        private bool HasClasses(VisualElement e)
        {
            if (classes == null) return true;
            foreach (string c in classes)
                if (c != null && !e.ClassListContains(c)) return false;
            return true;
        }

        /// <summary>Visits the matches in order until <paramref name="visit"/> returns false.</summary>
        private void Visit(Func<T, bool> visit)
        {
            bool stop = false;
            if (root != null) Walk(root, visit, ref stop);
        }

        public T First()
        {
            T found = null;
            Visit(t => { found = t; return false; });
            return found;
        }

        public T Last()
        {
            T found = null;
            Visit(t => { found = t; return true; });
            return found;
        }

        public T AtIndex(int index)
        {
            T found = null;
            int i = 0;
            Visit(t => { if (i++ != index) return true; found = t; return false; });
            return found;
        }

        public List<T> ToList()
        {
            var list = new List<T>();
            ToList(list);
            return list;
        }

        public void ToList(List<T> results) => Visit(t => { results.Add(t); return true; });

        public void ForEach(Action<T> funcCall)
        {
            foreach (T t in ToList()) funcCall(t);
        }

        public List<TFuncType> ForEach<TFuncType>(Func<T, TFuncType> funcCall)
        {
            var result = new List<TFuncType>();
            foreach (T t in ToList()) result.Add(funcCall(t));
            return result;
        }

        public UQueryBuilder<T> Build() => this;
    }

    /// <summary>Q and Query on elements.</summary>
    public static class UQueryExtensions
    {
        public static T Q<T>(this VisualElement e, string name = null, params string[] classes) where T : VisualElement
            => new UQueryBuilder<T>(e, name, classes).First();

        public static T Q<T>(this VisualElement e, string name = null, string className = null) where T : VisualElement
            => new UQueryBuilder<T>(e, name, className == null ? null : new[] { className }).First();

        public static VisualElement Q(this VisualElement e, string name = null, params string[] classes)
            => new UQueryBuilder<VisualElement>(e, name, classes).First();

        public static VisualElement Q(this VisualElement e, string name = null, string className = null)
            => new UQueryBuilder<VisualElement>(e, name, className == null ? null : new[] { className }).First();

        public static UQueryBuilder<T> Query<T>(this VisualElement e, string name = null, params string[] classes) where T : VisualElement
            => new UQueryBuilder<T>(e, name, classes);

        public static UQueryBuilder<T> Query<T>(this VisualElement e, string name = null, string className = null) where T : VisualElement
            => new UQueryBuilder<T>(e, name, className == null ? null : new[] { className });

        public static UQueryBuilder<VisualElement> Query(this VisualElement e, string name = null, params string[] classes)
            => new UQueryBuilder<VisualElement>(e, name, classes);

        public static UQueryBuilder<VisualElement> Query(this VisualElement e, string name = null, string className = null)
            => new UQueryBuilder<VisualElement>(e, name, className == null ? null : new[] { className });
    }
}

namespace UnityEngine.UIElements.Experimental
{
    /// <summary>Makes the namespace exist for the code that imports it; nothing in it is used.</summary>
    internal static class NamespaceAnchor
    {
    }
}
