// Stand-in for the Unity engine (UnityEngine.Application): paths, platform, URL opening and quit recorded, log events.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;

namespace UnityEngine
{
    /// <summary>Platform the player runs on.</summary>
    public enum RuntimePlatform
    {
        OSXEditor = 0,
        OSXPlayer = 1,
        WindowsPlayer = 2,
        WindowsEditor = 7,
        IPhonePlayer = 8,
        Android = 11,
        LinuxPlayer = 13,
        LinuxEditor = 16,
        WebGLPlayer = 17
    }

    /// <summary>Kinds of user authorization a player can ask for.</summary>
    public enum UserAuthorization
    {
        WebCam = 1,
        Microphone = 2
    }

    /// <summary>Application-wide values and events.</summary>
    public static class Application
    {
        /// <summary>Receives each log message.</summary>
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        private static string persistentPath;

        /// <summary>Raised on the logging thread for each message.</summary>
        public static event LogCallback logMessageReceived;

        /// <summary>Raised for each message from any thread.</summary>
        public static event LogCallback logMessageReceivedThreaded;

        /// <summary>Asked when the app is about to quit; any false cancels.</summary>
        public static event Func<bool> wantsToQuit;

        public static event Action quitting;
        public static event Action<bool> focusChanged;

        /// <summary>URLs passed to <see cref="OpenURL"/>, in order (nothing is opened).</summary>
        public static readonly List<string> OpenedUrls = new List<string>();

        /// <summary>True once <see cref="Quit()"/> went through.</summary>
        public static bool QuitRequested;

        /// <summary>Exit code passed to the last <see cref="Quit(int)"/>.</summary>
        public static int QuitExitCode;

        public static bool isPlaying => true;
        public static bool isEditor => false;
        public static bool isBatchMode => true;
        public static bool isMobilePlatform => false;
        public static bool isFocused { get; set; } = true;
        public static bool runInBackground { get; set; } = true;
        public static int targetFrameRate { get; set; } = -1;
        /// <summary>Version of the program (the entry assembly's version; the player settings' version in Unity).</summary>
        public static string version { get; set; } = (Assembly.GetEntryAssembly() ?? typeof(Application).Assembly).GetName().Version?.ToString(3) ?? "1.0.0";
        public static string productName { get; set; } = "JalnoNor";
        public static string companyName { get; set; } = "JalnoNor";
        public static string identifier { get; set; } = "com.JalnoNor.JalnoNor";
        public static string unityVersion => "6000.0.0f1";
        public static SystemLanguage systemLanguage => SystemLanguage.English;
        public static NetworkReachability internetReachability { get; set; } = NetworkReachability.ReachableViaLocalAreaNetwork;

        public static RuntimePlatform platform
        {
            get
            {
                if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                {
                    return RuntimePlatform.WindowsPlayer;
                }
                if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
                {
                    return RuntimePlatform.OSXPlayer;
                }
                return RuntimePlatform.LinuxPlayer;
            }
        }

        /// <summary>Env var UNITY_PERSISTENT_DATA_PATH, else ~/.local/share/JalnoNor; created on first use.</summary>
        public static string persistentDataPath
        {
            get
            {
                string env = Environment.GetEnvironmentVariable("UNITY_PERSISTENT_DATA_PATH");
                string path = !string.IsNullOrEmpty(env) ? env : persistentPath;
                if (string.IsNullOrEmpty(path))
                {
                    string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                    path = Path.Combine(home, ".local", "share", "JalnoNor");
                    persistentPath = path;
                }
                Directory.CreateDirectory(path);
                return path;
            }
        }

        /// <summary>Folder of the running program (the player's data folder).</summary>
        public static string dataPath => AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

        public static string streamingAssetsPath => Path.Combine(dataPath, "StreamingAssets");

        public static string temporaryCachePath
        {
            get
            {
                string path = Path.Combine(Path.GetTempPath(), "JalnoNor");
                Directory.CreateDirectory(path);
                return path;
            }
        }

        /// <summary>Log file of the player: Player.log under persistentDataPath.</summary>
        public static string consoleLogPath => Path.Combine(persistentDataPath, "Player.log");

        /// <summary>Records the URL in <see cref="OpenedUrls"/>; nothing is opened.</summary>
        public static void OpenURL(string url)
        {
            lock (OpenedUrls)
            {
                OpenedUrls.Add(url);
            }
        }

        public static void Quit() => Quit(0);

        /// <summary>Asks wantsToQuit; when none refuses, raises quitting and sets <see cref="QuitRequested"/>.</summary>
        public static void Quit(int exitCode)
        {
            if (wantsToQuit != null)
            {
                foreach (Func<bool> handler in wantsToQuit.GetInvocationList())
                {
                    if (!handler())
                    {
                        return;
                    }
                }
            }
            QuitExitCode = exitCode;
            QuitRequested = true;
            quitting?.Invoke();
        }

        /// <summary>No devices here: authorization is never granted.</summary>
        public static bool HasUserAuthorization(UserAuthorization mode) => false;

        /// <summary>Completes at once without granting anything.</summary>
        public static AsyncOperation RequestUserAuthorization(UserAuthorization mode)
        {
            var op = new AsyncOperation();
            op.MarkDone();
            return op;
        }

        /// <summary>Lets the host change focus and raise focusChanged.</summary>
        public static void SetFocus(bool focused)
        {
            isFocused = focused;
            focusChanged?.Invoke(focused);
        }

        internal static void RaiseLog(string condition, string stackTrace, LogType type)
        {
            logMessageReceived?.Invoke(condition, stackTrace, type);
            logMessageReceivedThreaded?.Invoke(condition, stackTrace, type);
        }
    }

    /// <summary>Network reachability as reported to the player.</summary>
    public enum NetworkReachability
    {
        NotReachable = 0,
        ReachableViaCarrierDataNetwork = 1,
        ReachableViaLocalAreaNetwork = 2
    }

    /// <summary>Language of the operating system.</summary>
    public enum SystemLanguage
    {
        English = 10,
        German = 15,
        Unknown = 42
    }
}
