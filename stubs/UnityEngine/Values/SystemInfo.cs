// Stand-in for the Unity engine (UnityEngine.SystemInfo): the machine as seen by a player without a GPU.
using System;
using System.Runtime.InteropServices;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    /// <summary>Graphics API of the device (SystemInfo.graphicsDeviceType).</summary>
    public enum GraphicsDeviceType
    {
        OpenGLCore = 17,
        Direct3D11 = 2,
        Null = 4,
        Vulkan = 21,
        Direct3D12 = 18,
        Metal = 16
    }
}

namespace UnityEngine
{
    /// <summary>Hardware and OS facts; graphics values describe a null device (nothing renders).</summary>
    public static class SystemInfo
    {
        public static string operatingSystem => RuntimeInformation.OSDescription;
        public static string processorType => RuntimeInformation.ProcessArchitecture.ToString();
        public static int processorCount => Environment.ProcessorCount;

        /// <summary>Physical memory in MB.</summary>
        public static int systemMemorySize => (int)(GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / (1024L * 1024L));

        public static GraphicsDeviceType graphicsDeviceType => GraphicsDeviceType.Null;
        public static string graphicsDeviceName => "Null Device";
        public static string graphicsDeviceVersion => "NULL 1.0 [1.0]";
        public static int graphicsMemorySize => 0;
        public static int maxTextureSize => 16384;
        public static bool supportsComputeShaders => false;

        /// <summary>Texture rows start at the bottom, as in OpenGL; the CPU textures here need no flip.</summary>
        public static bool graphicsUVStartsAtTop => false;

        /// <summary>Every render texture format is held on the CPU, so all are supported.</summary>
        public static bool SupportsRenderTextureFormat(RenderTextureFormat format) => true;
    }
}
