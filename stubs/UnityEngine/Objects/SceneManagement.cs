// Stand-in for the Unity engine (UnityEngine.SceneManagement): one scene built in code; LoadScene tears it down, builds it again and raises sceneLoaded.
using System;
using System.Collections.Generic;

namespace UnityEngine.SceneManagement
{
    /// <summary>How a scene is loaded.</summary>
    public enum LoadSceneMode
    {
        Single = 0,
        Additive = 1
    }

    /// <summary>Handle of a scene: the stand-in's one scene, or the DontDestroyOnLoad scene.</summary>
    public struct Scene : IEquatable<Scene>
    {
        internal const string MainName = "SampleScene_Debug";
        private readonly int handle;

        private Scene(int handle)
        {
            this.handle = handle;
        }

        internal static Scene Main => new Scene(1);

        internal static Scene DontDestroy => new Scene(2);

        public string name => handle == 1 ? MainName : handle == 2 ? "DontDestroyOnLoad" : null;

        public string path => handle == 1 ? "Assets/Scenes/" + MainName + ".unity" : "";

        public int buildIndex => handle == 1 ? 0 : -1;

        public bool isLoaded => handle != 0;

        public bool IsValid() => handle != 0;

        public int rootCount => GetRootGameObjects().Length;

        /// <summary>Root GameObjects that belong to this scene, in creation order.</summary>
        public GameObject[] GetRootGameObjects()
        {
            List<GameObject> roots = new List<GameObject>();
            foreach (GameObject go in GameObject.Live())
            {
                if (go.transform.parent == null && go.scene.handle == handle) roots.Add(go);
            }
            return roots.ToArray();
        }

        public bool Equals(Scene other) => handle == other.handle;

        public override bool Equals(object obj) => obj is Scene s && Equals(s);

        public override int GetHashCode() => handle;

        public static bool operator ==(Scene a, Scene b) => a.handle == b.handle;

        public static bool operator !=(Scene a, Scene b) => a.handle != b.handle;
    }

    /// <summary>
    /// Scene loading. The scene's content is what the host builds (<see cref="SetContent"/>), the part a scene file
    /// plays in the engine. LoadScene takes effect at the end of the frame: the scene's objects (not DontDestroyOnLoad
    /// ones) are destroyed, the content is built again (Awake and OnEnable run), then sceneLoaded is raised.
    /// </summary>
    public static class SceneManager
    {
        private static bool loadPending;
        private static Action content;

        public static event Action<Scene, LoadSceneMode> sceneLoaded;

        public static event Action<Scene> sceneUnloaded;

        public static int sceneCount => 1;

        public static Scene GetActiveScene() => Scene.Main;

        public static void LoadScene(string sceneName) => LoadScene(sceneName, LoadSceneMode.Single);

        public static void LoadScene(string sceneName, LoadSceneMode mode)
        {
            if (sceneName != Scene.MainName)
            {
                Debug.LogError("Scene '" + sceneName + "' couldn't be loaded because it has not been added to the build settings.");
                return;
            }
            loadPending = true;
        }

        public static void LoadScene(int sceneBuildIndex)
        {
            if (sceneBuildIndex != 0)
            {
                Debug.LogError("Cannot load scene: Invalid scene with build index " + sceneBuildIndex + ".");
                return;
            }
            loadPending = true;
        }

        /// <summary>The host: builds the scene's content now and again on each load of the scene.</summary>
        public static void SetContent(Action build)
        {
            content = build;
            build?.Invoke();
        }

        /// <summary>Forgets a pending load and the scene's content.</summary>
        internal static void Reset()
        {
            loadPending = false;
            content = null;
        }

        /// <summary>Carries out a LoadScene call made during the frame.</summary>
        internal static void RunPendingLoad()
        {
            if (!loadPending) return;
            loadPending = false;
            foreach (GameObject go in GameObject.Live())
            {
                if (!go.destroyed && go.transform.parent == null && !go.keepOnLoad) go.DestroyNow();
            }
            sceneUnloaded?.Invoke(Scene.Main);
            content?.Invoke();
            sceneLoaded?.Invoke(Scene.Main, LoadSceneMode.Single);
        }
    }
}
