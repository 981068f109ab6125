// Stand-in for the XDPaint package (XDPaint.Utils.SingletonScriptableObject<T>): one shared settings asset.
using UnityEngine;

namespace XDPaint.Utils
{
    /// <summary>A ScriptableObject with one shared instance, made on first use.</summary>
    public class SingletonScriptableObject<T> : ScriptableObject where T : ScriptableObject
    {
        private static T instance;

        public static T Instance
        {
            get
            {
                if (instance == null) instance = CreateInstance<T>();
                return instance;
            }
        }
    }
}
