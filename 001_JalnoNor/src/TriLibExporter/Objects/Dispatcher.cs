using System.Collections.Concurrent;
using UnityEngine;

namespace TriLibExporter.Objects
{
    /// <summary>Runs actions queued from the writer threads on the main thread, once per frame.</summary>
    public class Dispatcher : MonoBehaviour
    {
        static Dispatcher instance;
        static readonly ConcurrentQueue<IContextualizedAction> Queue = new ConcurrentQueue<IContextualizedAction>();

        /// <summary>Makes sure a dispatcher object exists in the scene.</summary>
        public static void CheckInstance()
        {
            if (instance != null) return;
            var go = new GameObject("TriLibExporterDispatcher");
            DontDestroyOnLoad(go);
            instance = go.AddComponent<Dispatcher>();
        }

        /// <summary>Queues an action for the next frame.</summary>
        public static void InvokeAsync(IContextualizedAction action)
        {
            Queue.Enqueue(action);
        }

        void Update()
        {
            while (Queue.TryDequeue(out var action))
            {
                action.Invoke();
            }
        }
    }
}
