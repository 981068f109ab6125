// Stand-in for the Unity engine (UnityEngine.UIElements.VisualElement): a real element tree with classes, inline
// style, a simple flex-like layout, focus, enabled state and event callbacks; nothing is drawn.
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    /// <summary>
    /// Imitates Unity's element tree. Each element keeps its children, class list, inline style and
    /// event callbacks. Dispatcher sends an event down from the root to the target and then back
    /// up, running on each element the callbacks for that phase. Tree changes raise the layout
    /// version and move a subtree's panel, which sends detach and attach events. Style changes
    /// raise it too unless the property only affects painting. A translate, rotate, scale or
    /// opacity change queues a transition end unless a duration list is set whose entries are all
    /// zero or less. Actions passed to Dispatcher.Later wait until the outermost dispatch returns.
    /// </summary>
    public enum PickingMode { Position, Ignore }
    public enum TrickleDown { NoTrickleDown, TrickleDown }

    /// <summary>An event callback.</summary>
    public delegate void EventCallback<in TEventType>(TEventType evt);
    /// <summary>An event callback with user arguments.</summary>
    public delegate void EventCallback<in TEventType, in TCallbackArgs>(TEventType evt, TCallbackArgs userArgs);

    /// <summary>Something events can be sent to.</summary>
    public interface IEventHandler
    {
        void SendEvent(EventBase e);
    }

    /// <summary>Keeps the event callbacks of an element, by event type and phase.</summary>
    public abstract class CallbackEventHandler : IEventHandler
    {
        private sealed class Callback
        {
            public Type type;
            public Delegate key;
            public bool trickle;
            public Action<EventBase> invoke;
        }

        private List<Callback> callbacks;

        public void RegisterCallback<TEventType>(EventCallback<TEventType> callback, TrickleDown useTrickleDown = TrickleDown.NoTrickleDown)
            where TEventType : EventBase<TEventType>, new()
        {
            Add(typeof(TEventType), callback, useTrickleDown, e => callback((TEventType)e));
        }

        public void RegisterCallback<TEventType, TUserArgsType>(EventCallback<TEventType, TUserArgsType> callback, TUserArgsType userArgs,
            TrickleDown useTrickleDown = TrickleDown.NoTrickleDown) where TEventType : EventBase<TEventType>, new()
        {
            Add(typeof(TEventType), callback, useTrickleDown, e => callback((TEventType)e, userArgs));
        }

        public void UnregisterCallback<TEventType>(EventCallback<TEventType> callback, TrickleDown useTrickleDown = TrickleDown.NoTrickleDown)
            where TEventType : EventBase<TEventType>, new()
        {
            Remove(typeof(TEventType), callback, useTrickleDown);
        }

        public void UnregisterCallback<TEventType, TUserArgsType>(EventCallback<TEventType, TUserArgsType> callback,
            TrickleDown useTrickleDown = TrickleDown.NoTrickleDown) where TEventType : EventBase<TEventType>, new()
        {
            Remove(typeof(TEventType), callback, useTrickleDown);
        }

        private void Add(Type type, Delegate key, TrickleDown trickle, Action<EventBase> invoke)
        {
            callbacks ??= new List<Callback>();
            bool t = trickle == TrickleDown.TrickleDown;
            foreach (Callback c in callbacks)
                if (c.type == type && c.trickle == t && Equals(c.key, key)) return;
            callbacks.Add(new Callback { type = type, key = key, trickle = t, invoke = invoke });
        }

        private void Remove(Type type, Delegate key, TrickleDown trickle)
        {
            bool t = trickle == TrickleDown.TrickleDown;
            callbacks?.RemoveAll(c => c.type == type && c.trickle == t && Equals(c.key, key));
        }

        internal bool HasCallbacks(Type type)
        {
            if (callbacks == null) return false;
            foreach (Callback c in callbacks) if (c.type == type) return true;
            return false;
        }

        /// <summary>Runs the callbacks for the event's phase; at the target both trickle and bubble callbacks run.</summary>
        internal void InvokeCallbacks(EventBase evt)
        {
            if (callbacks == null) return;
            Type type = evt.GetType();
            PropagationPhase phase = evt.propagationPhase;
            foreach (Callback c in callbacks.ToArray())
            {
                if (c.type != type) continue;
                if (phase == PropagationPhase.TrickleDown && !c.trickle) continue;
                if (phase == PropagationPhase.BubbleUp && c.trickle) continue;
                if (!callbacks.Contains(c)) continue;
                try { c.invoke(evt); }
                catch (Exception ex) { Debug.LogException(ex); }
                if (evt.isImmediatePropagationStopped) return;
            }
        }

        public abstract void SendEvent(EventBase e);
    }

    /// <summary>An element that can take the keyboard focus.</summary>
    public abstract class Focusable : CallbackEventHandler
    {
        public virtual bool focusable { get; set; }
        public int tabIndex { get; set; }
        public bool delegatesFocus { get; set; }
        public abstract FocusController focusController { get; }
        public virtual bool canGrabFocus => focusable;
        public virtual void Focus() { focusController?.SetFocus(this); }
        public virtual void Blur() { if (focusController != null && focusController.focusedElement == this) focusController.SetFocus(null); }
    }

    /// <summary>The element's local transform (position, rotation, scale); only position shifts its world rectangle.</summary>
    public interface ITransform
    {
        Vector3 position { get; set; }
        Quaternion rotation { get; set; }
        Vector3 scale { get; set; }
    }

    /// <summary>Schedules actions on an element, run by the panel at the start of a frame.</summary>
    public interface IVisualElementScheduler
    {
        IVisualElementScheduledItem Execute(Action updateEvent);
    }

    /// <summary>A VisualElement: a node of the UI tree.</summary>
    public partial class VisualElement : Focusable, ITransform, IVisualElementScheduler
    {
        /// <summary>How MeasureTextSize treats a width or height.</summary>
        public enum MeasureMode { Undefined, Exactly, AtMost }

        public static readonly string disabledUssClassName = "unity-disabled";

        private readonly List<VisualElement> children = new List<VisualElement>();
        private readonly List<string> classes = new List<string>();
        private VisualElement hierarchyParent;
        private InlineStyle inlineStyle;
        private ResolvedStyle resolved;
        private bool enabledSelfValue = true;
        internal Rect lastReportedLayout = new Rect(float.NaN, float.NaN, float.NaN, float.NaN);
        internal Panel elementPanel;

        public string name { get; set; }
        public object userData { get; set; }
        public string tooltip { get; set; }
        public string viewDataKey { get; set; }
        public PickingMode pickingMode { get; set; }
        public IStyle style => inlineStyle ??= new InlineStyle(this);
        public IResolvedStyle resolvedStyle => resolved ??= new ResolvedStyle(this);
        public IPanel panel => elementPanel;
        public IVisualElementScheduler schedule => this;
        public ITransform transform => this;
        public override FocusController focusController => elementPanel?.focusController;

        private Action<MeshGenerationContext> generateVisualContentValue;

        /// <summary>Called to fill the element's mesh when it is repainted (on the panel update after a change); nothing is drawn.</summary>
        public Action<MeshGenerationContext> generateVisualContent
        {
            get => generateVisualContentValue;
            set { generateVisualContentValue = value; MarkDirtyRepaint(); }
        }

        Vector3 ITransform.position { get; set; }
        Quaternion ITransform.rotation { get; set; } = Quaternion.identity;
        Vector3 ITransform.scale { get; set; } = Vector3.one;

        // Tree

        /// <summary>Where Add and the child accessors of this element go; controls with an inner container override it.</summary>
        public virtual VisualElement contentContainer => this;
        public Hierarchy hierarchy => new Hierarchy(this);
        public VisualElement parent => hierarchyParent;
        public int childCount => contentContainer == this ? children.Count : contentContainer.childCount;
        public VisualElement this[int index] => contentContainer == this ? children[index] : contentContainer[index];

        public void Add(VisualElement child)
        {
            if (contentContainer == this) HierarchyInsert(children.Count, child);
            else contentContainer.Add(child);
        }

        public void Insert(int index, VisualElement element)
        {
            if (contentContainer == this) HierarchyInsert(index, element);
            else contentContainer.Insert(index, element);
        }

        public void Remove(VisualElement element)
        {
            if (contentContainer != this) { contentContainer.Remove(element); return; }
            if (element == null || element.hierarchyParent != this) throw new ArgumentException("This VisualElement is not my child");
            HierarchyRemoveAt(children.IndexOf(element));
        }

        public void RemoveAt(int index)
        {
            if (contentContainer == this) HierarchyRemoveAt(index);
            else contentContainer.RemoveAt(index);
        }

        public void Clear()
        {
            if (contentContainer == this) HierarchyClear();
            else contentContainer.Clear();
        }

        public int IndexOf(VisualElement element) => contentContainer == this ? children.IndexOf(element) : contentContainer.IndexOf(element);
        public VisualElement ElementAt(int index) => this[index];
        public IEnumerable<VisualElement> Children() => contentContainer == this ? children.ToArray() : contentContainer.Children();

        public void RemoveFromHierarchy()
        {
            hierarchyParent?.HierarchyRemoveAt(hierarchyParent.children.IndexOf(this));
        }

        /// <summary>True when <paramref name="child"/> is this element or one of its descendants.</summary>
        public bool Contains(VisualElement child)
        {
            for (VisualElement e = child; e != null; e = e.hierarchyParent)
                if (e == this) return true;
            return false;
        }

        public T GetFirstAncestorOfType<T>() where T : class
        {
            for (VisualElement e = hierarchyParent; e != null; e = e.hierarchyParent)
                if (e is T t) return t;
            return null;
        }

        public void BringToFront() => MoveInParent(int.MaxValue);
        public void SendToBack() => MoveInParent(0);
        public void PlaceBehind(VisualElement sibling) => PlaceNextTo(sibling, 0);
        public void PlaceInFront(VisualElement sibling) => PlaceNextTo(sibling, 1);

        private void PlaceNextTo(VisualElement sibling, int after)
        {
            if (sibling == null || sibling.hierarchyParent != hierarchyParent || hierarchyParent == null || sibling == this) return;
            List<VisualElement> list = hierarchyParent.children;
            list.Remove(this);
            list.Insert(list.IndexOf(sibling) + after, this);
            layoutVersion++;
        }

        private void MoveInParent(int index)
        {
            if (hierarchyParent == null) return;
            List<VisualElement> list = hierarchyParent.children;
            list.Remove(this);
            list.Insert(Math.Min(index, list.Count), this);
            layoutVersion++;
        }

        private void HierarchyInsert(int index, VisualElement child)
        {
            if (child == null) throw new ArgumentException("Cannot add null child");
            if (child == this || child.Contains(this)) throw new ArgumentException("Cannot add an element to itself or its descendants");
            if (child.hierarchyParent == this)
            {
                int old = children.IndexOf(child);
                children.RemoveAt(old);
                if (old < index) index--;
                children.Insert(Math.Min(index, children.Count), child);
                layoutVersion++;
                return;
            }
            child.RemoveFromHierarchy();
            children.Insert(index, child);
            child.hierarchyParent = this;
            layoutVersion++;
            if (elementPanel != null) child.SetPanel(elementPanel);
        }

        private void HierarchyRemoveAt(int index)
        {
            VisualElement child = children[index];
            children.RemoveAt(index);
            child.hierarchyParent = null;
            layoutVersion++;
            if (child.elementPanel != null) child.SetPanel(null);
        }

        private void HierarchyClear()
        {
            for (int i = children.Count - 1; i >= 0; i--) HierarchyRemoveAt(i);
        }

        /// <summary>Sets the panel on this subtree, sending DetachFromPanelEvent before leaving and AttachToPanelEvent after joining.</summary>
        internal void SetPanel(Panel p)
        {
            Panel old = elementPanel;
            if (old == p) return;
            if (old != null)
            {
                using (var e = DetachFromPanelEvent.GetPooled(old, p)) { e.target = this; Dispatcher.Dispatch(e, this); }
                old.OnDetach(this);
            }
            elementPanel = p;
            if (p != null)
            {
                lastReportedLayout = new Rect(float.NaN, float.NaN, float.NaN, float.NaN);
                if (generateVisualContent != null) p.MarkDirty(this);
                using (var e = AttachToPanelEvent.GetPooled(old, p)) { e.target = this; Dispatcher.Dispatch(e, this); }
            }
            foreach (VisualElement c in children.ToArray()) c.SetPanel(p);
        }

        internal List<VisualElement> HierarchyChildren => children;

        /// <summary>Access to the element's own children, bypassing contentContainer.</summary>
        public readonly struct Hierarchy
        {
            private readonly VisualElement owner;
            internal Hierarchy(VisualElement owner) { this.owner = owner; }
            public VisualElement parent => owner.hierarchyParent;
            public int childCount => owner.children.Count;
            public VisualElement this[int index] => owner.children[index];
            public void Add(VisualElement child) => owner.HierarchyInsert(owner.children.Count, child);
            public void Insert(int index, VisualElement child) => owner.HierarchyInsert(index, child);
            /// <summary>
            /// Removing an element that is not a child does nothing here. Unity's hierarchy.Remove
            /// throws ArgumentException for it, as VisualElement.Remove does in this stub.
            /// </summary>
            public void Remove(VisualElement child) { if (child != null && child.hierarchyParent == owner) owner.HierarchyRemoveAt(owner.children.IndexOf(child)); }
            public void RemoveAt(int index) => owner.HierarchyRemoveAt(index);
            public void Clear() => owner.HierarchyClear();
            public int IndexOf(VisualElement child) => owner.children.IndexOf(child);
            public VisualElement ElementAt(int index) => owner.children[index];
            public IEnumerable<VisualElement> Children() => owner.children.ToArray();
        }

        // Classes

        public void AddToClassList(string className)
        {
            if (string.IsNullOrEmpty(className) || classes.Contains(className)) return;
            classes.Add(className);
            if (InlineStyle.classRules.ContainsKey(className)) OnStyleChanged(className);
        }

        public void RemoveFromClassList(string className)
        {
            if (classes.Remove(className) && InlineStyle.classRules.ContainsKey(className)) OnStyleChanged(className);
        }

        /// <summary>The value a style-sheet rule of one of the element's classes gives the style property, else null.</summary>
        internal object ClassRuleValue(string property)
        {
            foreach (string c in classes)
                if (InlineStyle.classRules.TryGetValue(c, out Dictionary<string, object> rule) && rule.TryGetValue(property, out object v)) return v;
            return null;
        }

        public void ToggleInClassList(string className) => EnableInClassList(className, !ClassListContains(className));
        public void ClearClassList() => classes.Clear();
        public bool ClassListContains(string cls) => classes.Contains(cls);
        public IEnumerable<string> GetClasses() => classes.ToArray();

        public void EnableInClassList(string className, bool enable)
        {
            if (enable) AddToClassList(className);
            else RemoveFromClassList(className);
        }

        // State

        public bool visible
        {
            get => style.visibility.value != Visibility.Hidden;
            set => style.visibility = value ? Visibility.Visible : Visibility.Hidden;
        }

        public bool enabledSelf => enabledSelfValue;
        public bool enabledInHierarchy => enabledSelfValue && (hierarchyParent == null || hierarchyParent.enabledInHierarchy);

        public void SetEnabled(bool value)
        {
            enabledSelfValue = value;
            EnableInClassList(disabledUssClassName, !value);
        }

        public override bool canGrabFocus => focusable && enabledInHierarchy && elementPanel != null && IsDisplayed();

        internal bool IsDisplayed()
        {
            for (VisualElement e = this; e != null; e = e.hierarchyParent)
                if (e.style.display.value == DisplayStyle.None) return false;
            return true;
        }

        public override void SendEvent(EventBase e)
        {
            if (elementPanel == null || e == null) return;
            if (e.target == null) e.target = this;
            Dispatcher.Dispatch(e, (VisualElement)e.target);
        }

        public void MarkDirtyRepaint() => elementPanel?.MarkDirty(this);

        IVisualElementScheduledItem IVisualElementScheduler.Execute(Action updateEvent) => new ScheduledItem(this, updateEvent);

        /// <summary>Style properties that leave the layout as it is.</summary>
        private static readonly HashSet<string> paintOnly = new HashSet<string>
        {
            "color", "backgroundColor", "borderLeftColor", "borderTopColor", "borderRightColor", "borderBottomColor",
            "borderTopLeftRadius", "borderTopRightRadius", "borderBottomLeftRadius", "borderBottomRightRadius",
            "backgroundImage", "backgroundSize", "unityBackgroundImageTintColor", "unityBackgroundScaleMode", "opacity",
            "unityFont", "unityFontStyleAndWeight", "unityTextAlign", "textOverflow", "whiteSpace", "overflow", "visibility",
            "translate", "rotate", "scale", "transitionDuration", "letterSpacing",
        };

        internal void OnStyleChanged(string property)
        {
            if (!paintOnly.Contains(property)) layoutVersion++;
            box = null;
            if (elementPanel != null && (property == "translate" || property == "rotate" || property == "scale" || property == "opacity"))
            {
                StyleList<TimeValue> d = style.transitionDuration;
                bool zero = d.value != null && d.value.TrueForAll(t => t.value <= 0f);
                if (!zero) elementPanel.QueueTransitionEnd(this);
            }
        }

        internal static void InvalidateLayout() => layoutVersion++;

        /// <summary>
        /// Gives only the type name and the name. Unity's ToString also appends the layout
        /// rectangle and the world bound.
        /// </summary>
        public override string ToString() => GetType().Name + (string.IsNullOrEmpty(name) ? "" : " " + name);
    }

    /// <summary>Runs event dispatch: trickle-down from the root, the target, then bubble-up.</summary>
    internal static class Dispatcher
    {
        static int depth;
        static readonly List<Action> later = new List<Action>();

        /// <summary>Runs the action once the event being dispatched has been handled (at once when none is).</summary>
        internal static void Later(Action action)
        {
            if (depth == 0) action();
            else later.Add(action);
        }

        internal static void Dispatch(EventBase evt, VisualElement target)
        {
            depth++;
            try { DispatchNow(evt, target); }
            finally { depth--; }
            while (depth == 0 && later.Count > 0)
            {
                Action action = later[0];
                later.RemoveAt(0);
                action();
            }
        }

        static void DispatchNow(EventBase evt, VisualElement target)
        {
            if (target == null) return;
            evt.target ??= target;
            var path = new List<VisualElement>();
            for (VisualElement e = target.parent; e != null; e = e.parent) path.Add(e);
            bool skipDisabled = evt.SkipDisabledElements;
            if (evt.tricklesDown)
            {
                evt.propagationPhase = PropagationPhase.TrickleDown;
                for (int i = path.Count - 1; i >= 0 && !evt.isPropagationStopped; i--) Invoke(evt, path[i], skipDisabled);
            }
            if (!evt.isPropagationStopped)
            {
                evt.propagationPhase = PropagationPhase.AtTarget;
                Invoke(evt, target, skipDisabled);
            }
            if (evt.bubbles)
            {
                evt.propagationPhase = PropagationPhase.BubbleUp;
                for (int i = 0; i < path.Count && !evt.isPropagationStopped; i++) Invoke(evt, path[i], skipDisabled);
            }
            evt.currentTarget = target;
            evt.propagationPhase = PropagationPhase.None;
            evt.PostDispatch();
        }

        private static void Invoke(EventBase evt, VisualElement e, bool skipDisabled)
        {
            if (skipDisabled && !e.enabledInHierarchy) return;
            evt.currentTarget = e;
            e.InvokeCallbacks(evt);
        }
    }
}
