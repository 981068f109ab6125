// Stand-in for the Unity engine (Light, ReflectionProbe, RenderSettings, QualitySettings, DynamicGI): settings are kept; nothing is lit.
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum LightType { Spot = 0, Directional = 1, Point = 2, Rectangle = 3, Disc = 4 }

    public enum LightShadows { None = 0, Hard = 1, Soft = 2 }

    public enum ShadowQuality { Disable = 0, HardOnly = 1, All = 2 }

    public enum ShadowProjection { CloseFit = 0, StableFit = 1 }

    public enum ColorSpace { Uninitialized = -1, Gamma = 0, Linear = 1 }

    public enum AnisotropicFiltering { Disable = 0, Enable = 1, ForceEnable = 2 }

    /// <summary>A light: its settings are kept.</summary>
    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = new Color(1f, 1f, 1f, 1f);
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public float spotAngle { get; set; } = 30f;
        public float innerSpotAngle { get; set; } = 21.80208f;
        public float colorTemperature { get; set; } = 6570f;
        public bool useColorTemperature { get; set; }
        public LightShadows shadows { get; set; } = LightShadows.None;
        public float shadowStrength { get; set; } = 1f;
        public float shadowBias { get; set; } = 0.05f;
        public float shadowNormalBias { get; set; } = 0.4f;
        public float shadowNearPlane { get; set; } = 0.2f;
        public int cullingMask { get; set; } = -1;
    }

    /// <summary>A reflection probe: settings are kept, RenderProbe draws nothing.</summary>
    public class ReflectionProbe : Behaviour
    {
        private static Texture _default;
        private int _renderId;

        public ReflectionProbeMode mode { get; set; } = ReflectionProbeMode.Baked;
        public ReflectionProbeRefreshMode refreshMode { get; set; } = ReflectionProbeRefreshMode.OnAwake;
        public ReflectionProbeTimeSlicingMode timeSlicingMode { get; set; } = ReflectionProbeTimeSlicingMode.AllFacesAtOnce;
        public ReflectionProbeClearFlags clearFlags { get; set; } = ReflectionProbeClearFlags.Skybox;
        public int cullingMask { get; set; } = -1;
        public int resolution { get; set; } = 128;
        public bool hdr { get; set; } = true;
        public bool boxProjection { get; set; }
        public int importance { get; set; } = 1;
        public float intensity { get; set; } = 1f;
        public Vector3 size { get; set; } = new Vector3(10f, 10f, 10f);
        public Vector3 center { get; set; }
        public Texture bakedTexture { get; set; }
        public RenderTexture realtimeTexture { get; set; }
        public Texture texture => mode == ReflectionProbeMode.Realtime ? realtimeTexture : bakedTexture;

        /// <summary>The reflection cubemap used when no probe applies (a blank cube: nothing renders the sky).</summary>
        public static Texture defaultTexture => _default != null ? _default : (_default = new Cubemap(16, TextureFormat.RGBA32, false) { name = "DefaultReflection" });

        /// <summary>Starts a (no-op) render and returns its id.</summary>
        public int RenderProbe(RenderTexture targetTexture = null) => ++_renderId;
    }

    /// <summary>Scene lighting settings, kept.</summary>
    public static class RenderSettings
    {
        public static Material skybox { get; set; }
        public static AmbientMode ambientMode { get; set; } = AmbientMode.Skybox;
        public static Color ambientLight { get; set; } = new Color(0.212f, 0.227f, 0.259f, 1f);
        public static float ambientIntensity { get; set; } = 1f;
        public static DefaultReflectionMode defaultReflectionMode { get; set; } = DefaultReflectionMode.Skybox;
        public static int defaultReflectionResolution { get; set; } = 128;
        public static Texture customReflectionTexture { get; set; }
        public static float reflectionIntensity { get; set; } = 1f;
        public static bool fog { get; set; }
        public static Color fogColor { get; set; } = new Color(0.5f, 0.5f, 0.5f, 1f);
    }

    /// <summary>Realtime GI calls (nothing to update without a renderer).</summary>
    public static class DynamicGI
    {
        public static void UpdateEnvironment()
        {
        }
    }

    /// <summary>Quality settings, kept.</summary>
    public static class QualitySettings
    {
        private static int _level = 5;

        /// <summary>
        /// This is settable here. In Unity this property is read-only and reflects the project's
        /// colour space.
        /// </summary>
        public static ColorSpace activeColorSpace { get; set; } = ColorSpace.Linear;
        public static float shadowDistance { get; set; } = 50f;
        public static ShadowQuality shadows { get; set; } = ShadowQuality.All;
        public static ShadowProjection shadowProjection { get; set; } = ShadowProjection.StableFit;
        public static int shadowCascades { get; set; } = 4;
        public static bool realtimeReflectionProbes { get; set; } = true;
        public static AnisotropicFiltering anisotropicFiltering { get; set; } = AnisotropicFiltering.Enable;
        public static int globalTextureMipmapLimit { get; set; }
        public static float lodBias { get; set; } = 1f;
        /// <summary>
        /// This is a fixed list of six names, whereas Unity returns the quality levels configured
        /// for the project.
        /// </summary>
        public static string[] names { get; } = { "Very Low", "Low", "Medium", "High", "Very High", "Ultra" };

        /// <summary>
        /// Always 5, the index of "Ultra" in names, since nothing here changes _level. Unity
        /// returns the currently active level.
        /// </summary>
        public static int GetQualityLevel() => _level;
    }
}
