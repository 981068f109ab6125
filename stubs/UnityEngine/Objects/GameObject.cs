// Stand-in for the Unity engine (UnityEngine.GameObject): holds components, active state, tag and layer; copies hierarchies.
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    /// <summary>Scene object holding a Transform and components.</summary>
    public sealed partial class GameObject : Object
    {
        private static readonly List<GameObject> live = new List<GameObject>();
        private static int deadCount;

        /// <summary>Components in the order they were added; the Transform is first.</summary>
        internal readonly List<Component> components = new List<Component>();
        private bool activeSelfValue = true;

        /// <summary>Set by DontDestroyOnLoad: the object survives scene loads and Reset keeps nothing anyway.</summary>
        internal bool keepOnLoad;

        public GameObject() : this("New Game Object")
        {
        }

        public GameObject(string name) : this(name, null)
        {
        }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            Transform t = Transform.Create();
            Attach(t);
            transform = t;
            live.Add(this);
            if (components == null) return;
            foreach (Type type in components) AddComponent(type);
        }

        public Transform transform { get; private set; }

        /// <summary>
        /// The setter accepts any int, while Unity only allows layers 0 to 31 and reports an error
        /// for other values.
        /// </summary>
        public int layer { get; set; }

        public string tag { get; set; } = "Untagged";

        /// <summary>Editor static flag; kept, nothing batches.</summary>
        public bool isStatic { get; set; }

        public bool activeSelf => activeSelfValue;

        public bool activeInHierarchy
        {
            get
            {
                for (Transform t = transform; t != null; t = t.parent)
                {
                    if (!t.gameObject.activeSelfValue) return false;
                }
                return !destroyed;
            }
        }

        public GameObject gameObject => this;

        /// <summary>
        /// Every live object not marked keepOnLoad reports the active scene here, while Unity
        /// returns the scene the object actually belongs to, which can differ when several scenes
        /// are loaded.
        /// </summary>
        public Scene scene => destroyed ? default : keepOnLoad ? Scene.DontDestroy : SceneManager.GetActiveScene();

        /// <summary>
        /// This is a plain string comparison, so an undefined tag just gives false, while Unity
        /// reports an error for a tag that is not defined in its tag list.
        /// </summary>
        public bool CompareTag(string value) => tag == value;

        /// <summary>GameObjects that are not destroyed, in creation order.</summary>
        internal static List<GameObject> Live()
        {
            if (deadCount > 0)
            {
                live.RemoveAll(g => g.destroyed);
                deadCount = 0;
            }
            return new List<GameObject>(live);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        /// <summary>Adds a component; Awake then OnEnable run at once when the object is active.</summary>
        public Component AddComponent(Type componentType)
        {
            if (componentType == null || !typeof(Component).IsAssignableFrom(componentType) || componentType.IsAbstract)
            {
                Debug.LogError("AddComponent: '" + componentType + "' is not a component type that can be added.");
                return null;
            }
            if (typeof(Transform).IsAssignableFrom(componentType))
            {
                if (transform.GetType() == componentType) return transform;
                Transform replacement = (Transform)Activator.CreateInstance(componentType, true);
                replacement.TakeOver(transform);
                components[0] = replacement;
                replacement.gameObject = this;
                transform.destroyed = true;
                transform = replacement;
                return replacement;
            }
            Component c = (Component)Activator.CreateInstance(componentType, true);
            Attach(c);
            c.RefreshLifecycle();
            return c;
        }

        private void Attach(Component c)
        {
            c.gameObject = this;
            components.Add(c);
        }

        public T GetComponent<T>()
        {
            for (int i = 0; i < components.Count; i++)
            {
                if (components[i] is T t && !components[i].destroyed) return t;
            }
            return default;
        }

        public Component GetComponent(Type type)
        {
            for (int i = 0; i < components.Count; i++)
            {
                if (type.IsInstanceOfType(components[i]) && !components[i].destroyed) return components[i];
            }
            return null;
        }

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null;
        }

        public bool TryGetComponent(Type type, out Component component)
        {
            component = GetComponent(type);
            return component != null;
        }

        public T[] GetComponents<T>()
        {
            List<T> list = new List<T>();
            GetComponents(list);
            return list.ToArray();
        }

        public void GetComponents<T>(List<T> results)
        {
            results.Clear();
            for (int i = 0; i < components.Count; i++)
            {
                if (components[i] is T t && !components[i].destroyed) results.Add(t);
            }
        }

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            List<T> list = new List<T>();
            CollectInChildren(transform, includeInactive, list, true);
            return list.Count > 0 ? list[0] : default;
        }

        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            List<T> list = new List<T>();
            CollectInChildren(transform, includeInactive, list, false);
            return list.ToArray();
        }

        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results)
        {
            results.Clear();
            CollectInChildren(transform, includeInactive, results, false);
        }

        public void GetComponentsInChildren<T>(List<T> results) => GetComponentsInChildren(false, results);

        private static bool CollectInChildren<T>(Transform t, bool includeInactive, List<T> results, bool firstOnly)
        {
            GameObject go = t.gameObject;
            if (!includeInactive && !go.activeInHierarchy) return false;
            foreach (Component c in go.components)
            {
                if (c is T found && !c.destroyed)
                {
                    results.Add(found);
                    if (firstOnly) return true;
                }
            }
            foreach (Transform child in t.children)
            {
                if (CollectInChildren(child, includeInactive, results, firstOnly) && firstOnly) return true;
            }
            return false;
        }

        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);

        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy) continue;
                T found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }

        public T[] GetComponentsInParent<T>(bool includeInactive = false)
        {
            List<T> list = new List<T>();
            for (Transform t = transform; t != null; t = t.parent)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy) continue;
                foreach (Component c in t.gameObject.components)
                {
                    if (c is T found && !c.destroyed) list.Add(found);
                }
            }
            return list.ToArray();
        }

        /// <summary>Sets the active state; components of objects whose activeInHierarchy changes get Awake/OnEnable or OnDisable.</summary>
        public void SetActive(bool value)
        {
            if (activeSelfValue == value || destroyed) return;
            activeSelfValue = value;
            RefreshHierarchy();
        }

        /// <summary>Brings every component of this object and its children in line with the current active state.</summary>
        internal void RefreshHierarchy()
        {
            for (int i = 0; i < components.Count; i++)
            {
                if (!components[i].destroyed) components[i].RefreshLifecycle();
            }
            Transform[] children = transform.children.ToArray();
            foreach (Transform child in children) child.gameObject.RefreshHierarchy();
        }

        /// <summary>Destroys the children, then the components (OnDisable, OnDestroy), then the object.</summary>
        internal override void DestroyNow()
        {
            if (destroyed) return;
            Transform[] children = transform.children.ToArray();
            foreach (Transform child in children) child.gameObject.DestroyNow();
            for (int i = components.Count - 1; i >= 1; i--) components[i].DestroyNow();
            transform.DetachForDestroy();
            transform.destroyed = true;
            destroyed = true;
            deadCount++;
        }

        /// <summary>Copies a GameObject hierarchy: components are field-copied and references into the copied hierarchy remapped.</summary>
        internal static GameObject CloneHierarchy(GameObject original)
        {
            Dictionary<Object, Object> map = new Dictionary<Object, Object>();
            List<Component> clones = new List<Component>();
            GameObject root = CloneNode(original, null, map, clones);
            root.name = original.name + "(Clone)";
            root.transform.SetPositionAndRotation(original.transform.position, original.transform.rotation);
            foreach (Component clone in clones) RemapFields(clone, map);
            root.RefreshHierarchy();
            return root;
        }

        private static GameObject CloneNode(GameObject original, Transform parent, Dictionary<Object, Object> map, List<Component> clones)
        {
            GameObject copy = new GameObject(original.name);
            copy.activeSelfValue = original.activeSelfValue;
            copy.layer = original.layer;
            copy.tag = original.tag;
            copy.hideFlags = original.hideFlags;
            map[original] = copy;
            Transform t = (Transform)MemberwiseCopy(original.transform);
            t.ResetForClone(copy);
            copy.components[0] = t;
            copy.transform = t;
            map[original.transform] = t;
            if (parent != null) t.SetParentRaw(parent);
            for (int i = 1; i < original.components.Count; i++)
            {
                Component src = original.components[i];
                if (src.destroyed) continue;
                Component c = (Component)MemberwiseCopy(src);
                c.ResetForClone(copy);
                copy.components.Add(c);
                map[src] = c;
                clones.Add(c);
            }
            foreach (Transform child in original.transform.children) CloneNode(child.gameObject, t, map, clones);
            return copy;
        }

        private static void RemapFields(Component clone, Dictionary<Object, Object> map)
        {
            for (Type type = clone.GetType(); type != typeof(Component) && type != null; type = type.BaseType)
            {
                if (type == typeof(Behaviour) || type == typeof(MonoBehaviour)) continue;
                foreach (FieldInfo f in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    object value = f.GetValue(clone);
                    if (value == null || value is Delegate) continue;
                    object copy = CopyContainer(value, map);
                    if (!ReferenceEquals(copy, value)) f.SetValue(clone, copy);
                }
            }
        }
    }
}
