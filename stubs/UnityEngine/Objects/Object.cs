// Stand-in for the Unity engine (UnityEngine.Object): base of every engine object; destroyed objects compare equal to null.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;

namespace UnityEngine
{
    /// <summary>Base class of every object the engine stand-in manages.</summary>
    public class Object
    {
        private static int nextInstanceId;
        private int instanceId = Interlocked.Increment(ref nextInstanceId);
        private string objectName = "";

        /// <summary>True once the object was destroyed; it then compares equal to null.</summary>
        internal bool destroyed;

        /// <summary>True while a deferred Destroy waits for the end of the frame.</summary>
        internal bool destroyPending;

        public string name
        {
            get => GetName();
            set => SetName(value);
        }

        public HideFlags hideFlags { get; set; }

        internal virtual string GetName() => objectName;

        internal virtual void SetName(string value) => objectName = value ?? "";

        public int GetInstanceID() => instanceId;

        /// <summary>Identifier of the object (the instance id in this stand-in).</summary>
        public int GetEntityId() => instanceId;

        public override string ToString() => destroyed ? "null" : name + " (" + GetType().FullName + ")";

        public override bool Equals(object other) => other is Object o ? this == o : other == null && destroyed;

        public override int GetHashCode() => instanceId;

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.destroyed;
            bool bNull = b is null || b.destroyed;
            if (a is null || b is null) return aNull && bNull;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public static implicit operator bool(Object o) => !(o is null) && !o.destroyed;

        /// <summary>Destroys the object at the end of the current frame (a GameObject with its children and components).</summary>
        public static void Destroy(Object obj)
        {
            if (obj is null || obj.destroyed || obj.destroyPending) return;
            obj.destroyPending = true;
            EngineLoop.QueueDestroy(obj);
        }

        /// <summary>Destroys the object at once.</summary>
        public static void DestroyImmediate(Object obj)
        {
            if (obj is null || obj.destroyed) return;
            obj.DestroyNow();
        }

        /// <summary>Tears the object down; GameObject and Component run their callbacks first.</summary>
        internal virtual void DestroyNow()
        {
            destroyed = true;
        }

        /// <summary>Keeps the object's root GameObject across scene loads.</summary>
        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (go != null) go.transform.root.gameObject.keepOnLoad = true;
        }

        /// <summary>Copies an object. A GameObject or Component is copied with its whole hierarchy; other objects get own copies of their arrays and lists.</summary>
        public static T Instantiate<T>(T original) where T : Object
        {
            if (original == null) throw new ArgumentException("The Object you want to instantiate is null.");
            if (original is GameObject go) return (T)(Object)GameObject.CloneHierarchy(go);
            if (original is Component c)
            {
                GameObject copy = GameObject.CloneHierarchy(c.gameObject);
                int index = c.gameObject.components.IndexOf(c);
                return (T)(Object)copy.components[index];
            }
            Object clone = original is Mesh mesh ? mesh.Duplicate(mesh.name) : original.CloneObject();
            clone.name = original.name + "(Clone)";
            return (T)clone;
        }

        /// <summary>Shallow copy with a fresh identity and own copies of array, list and dictionary fields.</summary>
        internal virtual Object CloneObject()
        {
            Object clone = MemberwiseCopy(this);
            for (Type t = GetType(); t != typeof(Object); t = t.BaseType)
            {
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    object v = f.GetValue(clone);
                    object copy = CopyContainer(v, null);
                    if (!ReferenceEquals(copy, v)) f.SetValue(clone, copy);
                }
            }
            return clone;
        }

        /// <summary>MemberwiseClone with a new instance id and the lifecycle state cleared.</summary>
        internal static Object MemberwiseCopy(Object source)
        {
            Object clone = (Object)source.MemberwiseClone();
            clone.instanceId = Interlocked.Increment(ref nextInstanceId);
            clone.destroyed = false;
            clone.destroyPending = false;
            return clone;
        }

        /// <summary>Copies an array, List or Dictionary (remapping engine objects through <paramref name="map"/>); other values are returned as they are.</summary>
        internal static object CopyContainer(object value, Dictionary<Object, Object> map)
        {
            switch (value)
            {
                case null:
                    return null;
                case Object o:
                    return map != null && map.TryGetValue(o, out Object m) ? m : o;
                case Array a:
                {
                    Array copy = (Array)a.Clone();
                    if (a.Rank == 1 && !a.GetType().GetElementType().IsValueType)
                    {
                        for (int i = 0; i < copy.Length; i++)
                        {
                            object e = copy.GetValue(i);
                            if (e is Array || (map != null && e is Object)) copy.SetValue(CopyContainer(e, map), i);
                        }
                    }
                    return copy;
                }
                case IList list when value.GetType().IsGenericType && value.GetType().GetGenericTypeDefinition() == typeof(List<>):
                {
                    IList copy = (IList)Activator.CreateInstance(value.GetType(), list.Count);
                    foreach (object e in list) copy.Add(e is Object eo && map != null && map.TryGetValue(eo, out Object r) ? r : e);
                    return copy;
                }
                case IDictionary dict when value.GetType().IsGenericType && value.GetType().GetGenericTypeDefinition() == typeof(Dictionary<,>):
                    return Activator.CreateInstance(value.GetType(), dict);
                default:
                    return value;
            }
        }

        public static T FindObjectOfType<T>() where T : Object => FindObjectOfType<T>(false);

        public static T FindObjectOfType<T>(bool includeInactive) where T : Object
        {
            foreach (T found in EnumerateObjects<T>(includeInactive)) return found;
            return null;
        }

        public static T FindFirstObjectByType<T>() where T : Object => FindObjectOfType<T>(false);

        public static T FindAnyObjectByType<T>() where T : Object => FindObjectOfType<T>(false);

        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType<T>(false);

        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object
        {
            return new List<T>(EnumerateObjects<T>(includeInactive)).ToArray();
        }

        /// <summary>Live GameObjects, their components and ScriptableObjects of type T, in creation order.</summary>
        internal static IEnumerable<T> EnumerateObjects<T>(bool includeInactive) where T : Object
        {
            bool wantGameObjects = typeof(T).IsAssignableFrom(typeof(GameObject));
            bool wantComponents = typeof(Component).IsAssignableFrom(typeof(T)) || typeof(T) == typeof(Object);
            foreach (GameObject go in GameObject.Live())
            {
                if (!includeInactive && !go.activeInHierarchy) continue;
                if (wantGameObjects) yield return (T)(Object)go;
                if (!wantComponents) continue;
                for (int i = 0; i < go.components.Count; i++)
                {
                    if (go.components[i] is T c && !c.destroyed) yield return c;
                }
            }
            if (typeof(T).IsAssignableFrom(typeof(ScriptableObject)) || typeof(ScriptableObject).IsAssignableFrom(typeof(T)))
            {
                foreach (ScriptableObject so in ScriptableObject.Live())
                {
                    if (so is T t) yield return t;
                }
            }
        }
    }
}
