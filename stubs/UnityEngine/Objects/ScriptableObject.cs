// Stand-in for the Unity engine (UnityEngine.ScriptableObject): data object not attached to a GameObject.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>Data object created with CreateInstance; gets Awake and OnEnable on creation, OnDisable and OnDestroy when destroyed.</summary>
    public class ScriptableObject : Object
    {
        private static readonly List<ScriptableObject> live = new List<ScriptableObject>();

        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));

        public static ScriptableObject CreateInstance(Type type)
        {
            if (type == null || !typeof(ScriptableObject).IsAssignableFrom(type) || type.IsAbstract)
            {
                Debug.LogError("CreateInstance: '" + type + "' is not a ScriptableObject type that can be created.");
                return null;
            }
            ScriptableObject so = (ScriptableObject)Activator.CreateInstance(type, true);
            live.Add(so);
            LifeMethods life = LifeMethods.For(type);
            life.Call(life.Awake, so);
            life.Call(life.OnEnable, so);
            return so;
        }

        /// <summary>ScriptableObjects made with CreateInstance that are not destroyed.</summary>
        internal static List<ScriptableObject> Live()
        {
            live.RemoveAll(s => s.destroyed);
            return new List<ScriptableObject>(live);
        }

        internal override void DestroyNow()
        {
            if (destroyed) return;
            LifeMethods life = LifeMethods.For(GetType());
            life.Call(life.OnDisable, this);
            life.Call(life.OnDestroy, this);
            destroyed = true;
        }
    }
}
