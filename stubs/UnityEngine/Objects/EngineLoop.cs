// Stand-in for the Unity engine (the player loop and UnityEngine.Time): the host runs frames; time advances a fixed step per frame.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    /// <summary>
    /// The player loop. Frame order: EarlyUpdate, Start of new components, Update, coroutines and Invokes, LateUpdate,
    /// end-of-frame coroutines, EndOfFrame, pending Destroys, a pending scene load.
    /// </summary>
    public static class EngineLoop
    {
        /// <summary>Seconds per frame.</summary>
        internal const double Step = 1.0 / 60.0;

        private static readonly List<Component> startQueue = new List<Component>();
        private static readonly List<Component> updatables = new List<Component>();
        private static readonly List<Coroutine> coroutines = new List<Coroutine>();
        private static readonly List<PendingInvoke> invokes = new List<PendingInvoke>();
        private static readonly List<Object> pendingDestroys = new List<Object>();
        private static readonly List<MethodInfo> afterSceneLoad = new List<MethodInfo>();
        private static bool started;
        private static bool inFrame;
        private static bool inEndOfFrame;

        /// <summary>Raised at the start of each frame before Update (input devices and UI schedules advance here).</summary>
        internal static event Action EarlyUpdate;

        /// <summary>Raised after LateUpdate and the end-of-frame coroutines, before pending Destroys.</summary>
        internal static event Action EndOfFrame;

        static EngineLoop()
        {
            Application.quitting += () => Broadcast(l => l.OnApplicationQuit);
            Application.focusChanged += focused => Broadcast(l => l.OnApplicationFocus, focused);
        }

        /// <summary>Frames run so far.</summary>
        public static int FrameCount { get; private set; }

        /// <summary>Frame whose end-of-frame phase a WaitForEndOfFrame yielded now resumes in.</summary>
        internal static int EndOfFrameTarget => inFrame && !inEndOfFrame ? FrameCount : FrameCount + 1;

        /// <summary>Runs the [RuntimeInitializeOnLoadMethod] methods once: the earlier load types now, AfterSceneLoad ones at the start of the first frame.</summary>
        public static void Start()
        {
            if (started) return;
            started = true;
            List<(int rank, MethodInfo method)> found = new List<(int, MethodInfo)>();
            foreach (Assembly asm in CandidateAssemblies())
            {
                Type[] types;
                try
                {
                    types = asm.GetTypes();
                }
                catch (ReflectionTypeLoadException e)
                {
                    types = Array.FindAll(e.Types, t => t != null);
                }
                foreach (Type type in types)
                {
                    foreach (MethodInfo m in type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        RuntimeInitializeOnLoadMethodAttribute attr = m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>();
                        if (attr == null || m.GetParameters().Length != 0 || m.ContainsGenericParameters) continue;
                        found.Add((Rank(attr.loadType), m));
                    }
                }
            }
            found.Sort((a, b) => a.rank.CompareTo(b.rank));
            foreach ((int rank, MethodInfo method) in found)
            {
                if (rank == Rank(RuntimeInitializeLoadType.AfterSceneLoad)) afterSceneLoad.Add(method);
                else CallStatic(method);
            }
        }

        private static int Rank(RuntimeInitializeLoadType type)
        {
            switch (type)
            {
                case RuntimeInitializeLoadType.SubsystemRegistration: return 0;
                case RuntimeInitializeLoadType.AfterAssembliesLoaded: return 1;
                case RuntimeInitializeLoadType.BeforeSplashScreen: return 2;
                case RuntimeInitializeLoadType.BeforeSceneLoad: return 3;
                default: return 4;
            }
        }

        /// <summary>Loaded assemblies plus the entry assembly's direct references, leaving out the framework's.</summary>
        private static IEnumerable<Assembly> CandidateAssemblies()
        {
            Entry = Assembly.GetEntryAssembly();
            if (Entry != null)
            {
                foreach (AssemblyName reference in Entry.GetReferencedAssemblies())
                {
                    if (IsFramework(reference.Name)) continue;
                    try
                    {
                        Assembly.Load(reference);
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            foreach (Assembly asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (!asm.IsDynamic && !IsFramework(asm.GetName().Name)) yield return asm;
            }
        }

        private static Assembly Entry;

        private static bool IsFramework(string name)
        {
            return name == null || name.StartsWith("System", StringComparison.Ordinal) || name.StartsWith("Microsoft", StringComparison.Ordinal)
                || name == "netstandard" || name == "mscorlib" || name.StartsWith("xunit", StringComparison.Ordinal);
        }

        private static void CallStatic(MethodInfo method)
        {
            try
            {
                method.Invoke(null, null);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e);
            }
        }

        /// <summary>Runs <paramref name="count"/> frames.</summary>
        public static void RunFrames(int count)
        {
            for (int i = 0; i < count; i++) Frame();
        }

        /// <summary>Runs one frame.</summary>
        public static void Frame()
        {
            Start();
            inFrame = true;
            FrameCount++;
            Time.BeginFrame(FrameCount, Step);
            try
            {
                if (afterSceneLoad.Count > 0)
                {
                    MethodInfo[] methods = afterSceneLoad.ToArray();
                    afterSceneLoad.Clear();
                    foreach (MethodInfo m in methods) CallStatic(m);
                }
                Raise(EarlyUpdate);
                RunStarts();
                RunLoop(l => l.Update);
                RunCoroutines(false);
                RunInvokes();
                RunLoop(l => l.LateUpdate);
                inEndOfFrame = true;
                RunCoroutines(true);
                Raise(EndOfFrame);
                RunPendingDestroys();
                SceneManager.RunPendingLoad();
            }
            finally
            {
                inFrame = false;
                inEndOfFrame = false;
            }
        }

        /// <summary>Destroys every object and clears the loop, the clock, a recorded quit and the logged error count.</summary>
        public static void Reset()
        {
            foreach (GameObject go in GameObject.Live())
            {
                if (!go.destroyed && go.transform.parent == null) go.DestroyNow();
            }
            foreach (ScriptableObject so in ScriptableObject.Live()) Object.DestroyImmediate(so);
            startQueue.Clear();
            updatables.Clear();
            coroutines.Clear();
            invokes.Clear();
            pendingDestroys.Clear();
            afterSceneLoad.Clear();
            SceneManager.Reset();
            Application.QuitRequested = false;
            started = false;
            FrameCount = 0;
            Time.ResetClock();
            Debug.ResetCounts();
        }

        private static void Raise(Action handlers)
        {
            if (handlers == null) return;
            foreach (Action a in handlers.GetInvocationList())
            {
                try
                {
                    a();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
            }
        }

        internal static void QueueStart(Component c)
        {
            if (!startQueue.Contains(c)) startQueue.Add(c);
        }

        private static void RunStarts()
        {
            if (startQueue.Count == 0) return;
            Component[] batch = startQueue.ToArray();
            startQueue.Clear();
            foreach (Component c in batch)
            {
                if (c.destroyed || c.started || !c.liveEnabled) continue;
                c.started = true;
                LifeMethods life = LifeMethods.For(c.GetType());
                if (life.Update != null || life.LateUpdate != null) updatables.Add(c);
                if (life.Call(life.Start, c) is IEnumerator routine && c is MonoBehaviour mb && !c.destroyed) mb.StartCoroutine(routine);
            }
        }

        private static void RunLoop(Func<LifeMethods, MethodInfo> pick)
        {
            if (updatables.RemoveAll(c => c.destroyed) > 0 && updatables.Count == 0) return;
            Component[] batch = updatables.ToArray();
            foreach (Component c in batch)
            {
                if (c.destroyed || !c.liveEnabled) continue;
                LifeMethods life = LifeMethods.For(c.GetType());
                life.Call(pick(life), c);
            }
        }

        private static void Broadcast(Func<LifeMethods, MethodInfo> pick, params object[] args)
        {
            foreach (MonoBehaviour mb in Object.FindObjectsOfType<MonoBehaviour>(false))
            {
                LifeMethods life = LifeMethods.For(mb.GetType());
                life.Call(pick(life), mb, args);
            }
        }

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            Coroutine c = new Coroutine(owner, routine);
            coroutines.Add(c);
            c.Step();
            return c;
        }

        internal static void StopCoroutine(MonoBehaviour owner, Coroutine coroutine, IEnumerator routine)
        {
            foreach (Coroutine c in coroutines)
            {
                if (c.owner == owner && ((coroutine != null && c == coroutine) || (routine != null && c.routine == routine))) c.done = true;
            }
        }

        internal static void StopCoroutines(Component owner)
        {
            foreach (Coroutine c in coroutines)
            {
                if (ReferenceEquals(c.owner, owner)) c.done = true;
            }
        }

        private static void RunCoroutines(bool endOfFramePhase)
        {
            coroutines.RemoveAll(c => c.done);
            Coroutine[] batch = coroutines.ToArray();
            foreach (Coroutine c in batch)
            {
                if (c.owner.destroyed || !c.owner.gameObject.activeInHierarchy)
                {
                    c.done = true;
                    continue;
                }
                if (c.Ready(endOfFramePhase)) c.Step();
            }
        }

        /// <summary>A method call scheduled by Invoke/InvokeRepeating.</summary>
        private sealed class PendingInvoke
        {
            public MonoBehaviour owner;
            public string method;
            public double time;
            public float repeat;
        }

        internal static void AddInvoke(MonoBehaviour owner, string method, float delay, float repeatRate)
        {
            invokes.Add(new PendingInvoke { owner = owner, method = method, time = Time.timeAsDouble + delay, repeat = repeatRate });
        }

        internal static void CancelInvokes(Component owner, string method)
        {
            invokes.RemoveAll(i => ReferenceEquals(i.owner, owner) && (method == null || i.method == method));
        }

        internal static bool IsInvoking(MonoBehaviour owner, string method)
        {
            return invokes.Exists(i => ReferenceEquals(i.owner, owner) && (method == null || i.method == method));
        }

        private static void RunInvokes()
        {
            PendingInvoke[] batch = invokes.ToArray();
            foreach (PendingInvoke inv in batch)
            {
                if (inv.owner.destroyed)
                {
                    invokes.Remove(inv);
                    continue;
                }
                if (Time.timeAsDouble + 1e-6 < inv.time) continue;
                if (inv.repeat > 0f) inv.time += inv.repeat;
                else invokes.Remove(inv);
                MethodInfo m = null;
                for (Type t = inv.owner.GetType(); t != null && m == null; t = t.BaseType)
                {
                    m = t.GetMethod(inv.method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                }
                if (m == null)
                {
                    Debug.LogError("Trying to Invoke method: " + inv.owner.GetType().Name + "." + inv.method + " couldn't be called.");
                    continue;
                }
                LifeMethods.For(inv.owner.GetType()).Call(m, inv.owner);
            }
        }

        internal static void QueueDestroy(Object obj) => pendingDestroys.Add(obj);

        private static void RunPendingDestroys()
        {
            while (pendingDestroys.Count > 0)
            {
                Object[] batch = pendingDestroys.ToArray();
                pendingDestroys.Clear();
                foreach (Object o in batch)
                {
                    o.destroyPending = false;
                    if (!o.destroyed) o.DestroyNow();
                }
            }
        }
    }

    /// <summary>Frame clock of the loop: a fixed 1/60 s step per frame, scaled by <see cref="timeScale"/> for scaled time.</summary>
    public static class Time
    {
        private static double scaledTime, unscaledTimeValue;
        private static float timeScaleValue = 1f;

        public static float time => (float)scaledTime;

        public static double timeAsDouble => scaledTime;

        public static float deltaTime { get; private set; }

        public static float unscaledTime => (float)unscaledTimeValue;

        public static double unscaledTimeAsDouble => unscaledTimeValue;

        public static float unscaledDeltaTime { get; private set; }

        /// <summary>
        /// This stub returns deltaTime unchanged, while Unity's smoothDeltaTime is a smoothed
        /// average of recent frame times.
        /// </summary>
        public static float smoothDeltaTime => deltaTime;

        /// <summary>
        /// Here realtimeSinceStartup is the fixed-step unscaled frame clock and moves only when a
        /// frame runs, while Unity's reads wall-clock time since startup and keeps advancing
        /// between frames.
        /// </summary>
        public static float realtimeSinceStartup => (float)unscaledTimeValue;

        public static double realtimeSinceStartupAsDouble => unscaledTimeValue;

        public static int frameCount { get; private set; }

        public static float fixedDeltaTime { get; set; } = 0.02f;

        public static float timeScale
        {
            get => timeScaleValue;
            set => timeScaleValue = Mathf.Max(0f, value);
        }

        internal static void BeginFrame(int frame, double step)
        {
            frameCount = frame;
            unscaledDeltaTime = (float)step;
            deltaTime = (float)(step * timeScaleValue);
            if (frame <= 1) return;
            unscaledTimeValue += step;
            scaledTime += step * timeScaleValue;
        }

        internal static void ResetClock()
        {
            scaledTime = 0;
            unscaledTimeValue = 0;
            deltaTime = 0f;
            unscaledDeltaTime = 0f;
            frameCount = 0;
            timeScaleValue = 1f;
        }
    }
}
