// Stand-in for the Unity engine (UnityEngine.Screen / Cursor / GUIUtility): window values the host can set, cursor and clipboard kept in memory.
namespace UnityEngine
{
    /// <summary>Size of the (virtual) window; 1920x1080 unless the host sets another.</summary>
    public static class Screen
    {
        public static int width { get; private set; } = 1920;
        public static int height { get; private set; } = 1080;
        public static float dpi { get; set; } = 96f;
        public static bool fullScreen { get; set; }

        /// <summary>Changes the window size.</summary>
        public static void SetResolution(int width, int height, bool fullscreen)
        {
            Screen.width = width;
            Screen.height = height;
            fullScreen = fullscreen;
        }
    }

    /// <summary>Mouse cursor image and visibility (kept, nothing shown).</summary>
    public static class Cursor
    {
        public static bool visible { get; set; } = true;
        public static CursorLockMode lockState { get; set; }

        /// <summary>Texture of the last SetCursor call (null = system arrow).</summary>
        public static Texture2D CurrentTexture { get; private set; }

        public static Vector2 CurrentHotspot { get; private set; }

        public static void SetCursor(Texture2D texture, Vector2 hotspot, CursorMode cursorMode)
        {
            CurrentTexture = texture;
            CurrentHotspot = hotspot;
        }
    }

    /// <summary>IMGUI utilities; the system clipboard is a string kept in memory.</summary>
    public static class GUIUtility
    {
        private static string copyBuffer = string.Empty;

        public static string systemCopyBuffer
        {
            get => copyBuffer;
            set => copyBuffer = value ?? string.Empty;
        }
    }
}
