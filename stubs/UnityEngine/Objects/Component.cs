// Stand-in for the Unity engine (UnityEngine.Component, Behaviour, MonoBehaviour): lifecycle messages, coroutines and Invoke.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>Part attached to a GameObject.</summary>
    public class Component : Object
    {
        /// <summary>Lifecycle state: Awake ran, Start ran, OnEnable was delivered last (not OnDisable).</summary>
        internal bool awoken, started, liveEnabled;

        public GameObject gameObject { get; internal set; }

        public Transform transform => gameObject?.transform;

        public string tag
        {
            get => gameObject.tag;
            set => gameObject.tag = value;
        }

        internal override string GetName() => gameObject != null ? gameObject.name : base.GetName();

        internal override void SetName(string value)
        {
            if (gameObject != null) gameObject.name = value;
            else base.SetName(value);
        }

        public bool CompareTag(string value) => gameObject.CompareTag(value);

        public T GetComponent<T>() => gameObject.GetComponent<T>();

        public Component GetComponent(Type type) => gameObject.GetComponent(type);

        public bool TryGetComponent<T>(out T component) => gameObject.TryGetComponent(out component);

        public T[] GetComponents<T>() => gameObject.GetComponents<T>();

        public void GetComponents<T>(List<T> results) => gameObject.GetComponents(results);

        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);

        public T[] GetComponentsInChildren<T>() => gameObject.GetComponentsInChildren<T>(false);

        public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObject.GetComponentsInChildren<T>(includeInactive);

        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) => gameObject.GetComponentsInChildren(includeInactive, results);

        public T GetComponentInParent<T>(bool includeInactive = false) => gameObject.GetComponentInParent<T>(includeInactive);

        public T[] GetComponentsInParent<T>(bool includeInactive = false) => gameObject.GetComponentsInParent<T>(includeInactive);

        /// <summary>True when the component counts as enabled (always for components that are not Behaviours).</summary>
        internal virtual bool SelfEnabled => true;

        /// <summary>Runs Awake, OnEnable or OnDisable as the active/enabled state requires.</summary>
        internal void RefreshLifecycle()
        {
            if (destroyed || gameObject == null) return;
            LifeMethods life = LifeMethods.For(GetType());
            if (!gameObject.activeInHierarchy)
            {
                if (liveEnabled)
                {
                    liveEnabled = false;
                    life.Call(life.OnDisable, this);
                }
                EngineLoop.StopCoroutines(this);
                return;
            }
            if (!awoken)
            {
                awoken = true;
                life.Call(life.Awake, this);
                if (destroyed || !gameObject.activeInHierarchy) return;
            }
            bool want = SelfEnabled;
            if (want && !liveEnabled)
            {
                liveEnabled = true;
                life.Call(life.OnEnable, this);
                if (!started && life.HasLoopWork) EngineLoop.QueueStart(this);
            }
            else if (!want && liveEnabled)
            {
                liveEnabled = false;
                life.Call(life.OnDisable, this);
            }
        }

        /// <summary>OnDisable and OnDestroy, then removal from the GameObject.</summary>
        internal override void DestroyNow()
        {
            if (destroyed) return;
            if (this is Transform && gameObject != null && !gameObject.destroyed)
            {
                Debug.LogError("Destroying the transform component is not permitted. Destroy the GameObject instead.");
                return;
            }
            LifeMethods life = LifeMethods.For(GetType());
            if (liveEnabled)
            {
                liveEnabled = false;
                life.Call(life.OnDisable, this);
            }
            if (awoken) life.Call(life.OnDestroy, this);
            destroyed = true;
            EngineLoop.StopCoroutines(this);
            EngineLoop.CancelInvokes(this, null);
            gameObject?.components.Remove(this);
        }

        /// <summary>Clears the lifecycle state of a field copy made by Instantiate.</summary>
        internal virtual void ResetForClone(GameObject owner)
        {
            gameObject = owner;
            awoken = false;
            started = false;
            liveEnabled = false;
        }
    }

    /// <summary>Component that can be enabled and disabled.</summary>
    public class Behaviour : Component
    {
        private bool enabledValue = true;

        /// <summary>Enabling runs OnEnable, disabling runs OnDisable (when the GameObject is active).</summary>
        public bool enabled
        {
            get => enabledValue;
            set
            {
                if (enabledValue == value) return;
                enabledValue = value;
                RefreshLifecycle();
            }
        }

        internal override bool SelfEnabled => enabledValue;

        public bool isActiveAndEnabled => enabledValue && !destroyed && gameObject != null && gameObject.activeInHierarchy;
    }

    /// <summary>Script component driven by the player loop.</summary>
    public class MonoBehaviour : Behaviour
    {
        public bool useGUILayout { get; set; } = true;

        /// <summary>Starts a coroutine; it runs at once up to its first yield. Fails with an error on an inactive GameObject.</summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (destroyed || gameObject == null || !gameObject.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the the game object '" + name + "' is inactive!");
                return null;
            }
            return EngineLoop.StartCoroutine(this, routine);
        }

        public void StopCoroutine(Coroutine routine) => EngineLoop.StopCoroutine(this, routine, null);

        public void StopCoroutine(IEnumerator routine) => EngineLoop.StopCoroutine(this, null, routine);

        public void StopAllCoroutines() => EngineLoop.StopCoroutines(this);

        /// <summary>Calls the named method of this behaviour after <paramref name="time"/> seconds.</summary>
        public void Invoke(string methodName, float time) => EngineLoop.AddInvoke(this, methodName, time, -1f);

        public void InvokeRepeating(string methodName, float time, float repeatRate) => EngineLoop.AddInvoke(this, methodName, time, repeatRate);

        public void CancelInvoke() => EngineLoop.CancelInvokes(this, null);

        public void CancelInvoke(string methodName) => EngineLoop.CancelInvokes(this, methodName);

        public bool IsInvoking(string methodName) => EngineLoop.IsInvoking(this, methodName);

        public static void print(object message) => Debug.Log(message);
    }

    /// <summary>The message methods (Awake, Update, ...) a MonoBehaviour or ScriptableObject type declares, found once per type.</summary>
    internal sealed class LifeMethods
    {
        private static readonly Dictionary<Type, LifeMethods> cache = new Dictionary<Type, LifeMethods>();

        /// <summary>
        /// Only these messages are ever looked up and called. FixedUpdate, OnGUI and the physics
        /// and collision messages that Unity sends are never run by this stub.
        /// </summary>
        public MethodInfo Awake, OnEnable, Start, Update, LateUpdate, OnDisable, OnDestroy, OnApplicationQuit, OnApplicationFocus;

        /// <summary>True when the type has Start, Update or LateUpdate.</summary>
        public bool HasLoopWork => Start != null || Update != null || LateUpdate != null;

        public static LifeMethods For(Type type)
        {
            lock (cache)
            {
                if (cache.TryGetValue(type, out LifeMethods found)) return found;
                LifeMethods m = new LifeMethods();
                if (typeof(MonoBehaviour).IsAssignableFrom(type) || typeof(ScriptableObject).IsAssignableFrom(type))
                {
                    m.Awake = Find(type, "Awake");
                    m.OnEnable = Find(type, "OnEnable");
                    m.Start = Find(type, "Start");
                    m.Update = Find(type, "Update");
                    m.LateUpdate = Find(type, "LateUpdate");
                    m.OnDisable = Find(type, "OnDisable");
                    m.OnDestroy = Find(type, "OnDestroy");
                    m.OnApplicationQuit = Find(type, "OnApplicationQuit");
                    m.OnApplicationFocus = Find(type, "OnApplicationFocus", typeof(bool));
                }
                cache[type] = m;
                return m;
            }
        }

        private static MethodInfo Find(Type type, string methodName, params Type[] parameters)
        {
            for (Type t = type; t != null && t != typeof(MonoBehaviour) && t != typeof(ScriptableObject); t = t.BaseType)
            {
                MethodInfo mi = t.GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, parameters, null);
                if (mi != null && !mi.IsAbstract && !mi.ContainsGenericParameters) return mi;
            }
            return null;
        }

        /// <summary>Calls a message method; an exception is logged and the caller goes on (Unity's behaviour). Returns what the method returned.</summary>
        public object Call(MethodInfo method, Object target, params object[] args)
        {
            if (method == null) return null;
            try
            {
                return method.Invoke(target, args.Length == 0 ? null : args);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e);
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
            return null;
        }
    }
}
