// Stand-in for the Unity engine (UnityEngine.Rendering, UnityEngine.Rendering.Universal): render settings and volumes are kept values; nothing renders.
using System;
using System.Collections.Generic;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off = 0, On = 1, TwoSided = 2, ShadowsOnly = 3 }

    public enum BlendMode { Zero = 0, One = 1, DstColor = 2, SrcColor = 3, OneMinusDstColor = 4, SrcAlpha = 5, OneMinusSrcColor = 6, DstAlpha = 7, OneMinusDstAlpha = 8, SrcAlphaSaturate = 9, OneMinusSrcAlpha = 10 }

    public enum RenderQueue { Background = 1000, Geometry = 2000, AlphaTest = 2450, GeometryLast = 2500, Transparent = 3000, Overlay = 4000 }

    public enum AmbientMode { Skybox = 0, Trilight = 1, Flat = 3, Custom = 4 }

    public enum DefaultReflectionMode { Skybox = 0, Custom = 1 }

    public enum CullMode { Off = 0, Front = 1, Back = 2 }

    public enum CompareFunction { Disabled = 0, Never = 1, Less = 2, Equal = 3, LessEqual = 4, Greater = 5, NotEqual = 6, GreaterEqual = 7, Always = 8 }

    [Flags]
    public enum ShaderPropertyFlags { None = 0, HideInInspector = 1, PerRendererData = 2, NoScaleOffset = 4, Normal = 8, HDR = 16, Gamma = 32, NonModifiableTextureData = 64, MainTexture = 128, MainColor = 256 }

    public enum ShaderPropertyType { Color = 0, Vector = 1, Float = 2, Range = 3, Texture = 4, Int = 5 }

    public enum TextureDimension { Unknown = -1, None = 0, Any = 1, Tex2D = 2, Tex3D = 3, Cube = 4, Tex2DArray = 5, CubeArray = 6 }

    public enum ReflectionProbeMode { Baked = 0, Realtime = 1, Custom = 2 }

    public enum ReflectionProbeRefreshMode { OnAwake = 0, EveryFrame = 1, ViaScripting = 2 }

    public enum ReflectionProbeTimeSlicingMode { AllFacesAtOnce = 0, IndividualFaces = 1, NoTimeSlicing = 2 }

    public enum ReflectionProbeClearFlags { Skybox = 1, SolidColor = 2 }

    public enum LightProbeUsage { Off = 0, BlendProbes = 1, UseProxyVolume = 2, CustomProvided = 4 }

    public enum ReflectionProbeUsage { Off = 0, BlendProbes = 1, BlendProbesAndSkybox = 2, Simple = 3 }

    /// <summary>A render pipeline asset (URP's, when the code asks for one).</summary>
    public class RenderPipelineAsset : ScriptableObject
    {
    }

    /// <summary>Graphics settings: the active render pipeline asset, kept.</summary>
    public static class GraphicsSettings
    {
        public static RenderPipelineAsset defaultRenderPipeline { get; set; }
        /// <summary>
        /// Always returns defaultRenderPipeline in this stub, unlike Unity, where a render pipeline
        /// set for the current quality level takes precedence over the default one.
        /// </summary>
        public static RenderPipelineAsset currentRenderPipeline => defaultRenderPipeline;
    }

    /// <summary>A value in a volume component with its override flag.</summary>
    public class VolumeParameter<T>
    {
        public VolumeParameter(T value = default, bool overrideState = false)
        {
            this.value = value;
            this.overrideState = overrideState;
        }

        public T value { get; set; }
        public bool overrideState { get; set; }

        public void Override(T x)
        {
            overrideState = true;
            value = x;
        }

        public static implicit operator T(VolumeParameter<T> p) => p.value;
    }

    /// <summary>Settings block held by a VolumeProfile.</summary>
    public class VolumeComponent : ScriptableObject
    {
        public bool active { get; set; } = true;

        /// <summary>Sets the override flag of every VolumeParameter field.</summary>
        public void SetAllOverridesTo(bool state)
        {
            foreach (var f in GetType().GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public))
            {
                f.FieldType.GetProperty("overrideState")?.SetValue(f.GetValue(this), state);
            }
        }
    }

    /// <summary>A list of volume components.</summary>
    public class VolumeProfile : ScriptableObject
    {
        public List<VolumeComponent> components = new List<VolumeComponent>();

        public T Add<T>(bool overrides = false) where T : VolumeComponent
        {
            if (components.Exists(x => x is T))
            {
                throw new InvalidOperationException("Component already exists in the volume");
            }
            T c = CreateInstance<T>();
            c.SetAllOverridesTo(overrides);
            components.Add(c);
            return c;
        }

        public bool TryGet<T>(out T component) where T : VolumeComponent
        {
            component = components.Find(c => c is T) as T;
            return component is object;
        }
    }

    /// <summary>A post-processing volume: settings and profile kept.</summary>
    public class Volume : MonoBehaviour
    {
        public bool isGlobal = true;
        public float priority;
        public float weight = 1f;
        public VolumeProfile sharedProfile;

        public VolumeProfile profile
        {
            // Hands back sharedProfile itself in this stub, creating it only when null, so edits
            // through profile change the shared asset; Unity instead gives the volume its own copy
            // of sharedProfile the first time profile is read.
            get => sharedProfile ?? (sharedProfile = ScriptableObject.CreateInstance<VolumeProfile>());
            set => sharedProfile = value;
        }
    }
}

namespace UnityEngine.Rendering.Universal
{
    public enum TonemappingMode { None = 0, Neutral = 1, ACES = 2 }

    public enum CameraRenderType { Base = 0, Overlay = 1 }

    public enum CameraOverrideOption { Off = 0, On = 1, UsePipelineSettings = 2 }

    /// <summary>A TonemappingMode volume parameter.</summary>
    public sealed class TonemappingModeParameter : VolumeParameter<TonemappingMode>
    {
        public TonemappingModeParameter(TonemappingMode value, bool overrideState = false) : base(value, overrideState)
        {
        }
    }

    /// <summary>URP tonemapping override.</summary>
    public sealed class Tonemapping : VolumeComponent
    {
        public TonemappingModeParameter mode = new TonemappingModeParameter(TonemappingMode.None);
    }

    /// <summary>URP per-camera settings.</summary>
    public class UniversalAdditionalCameraData : MonoBehaviour
    {
        public bool renderPostProcessing { get; set; }
        public bool renderShadows { get; set; } = true;
        public CameraRenderType renderType { get; set; } = CameraRenderType.Base;
        public CameraOverrideOption requiresColorOption { get; set; } = CameraOverrideOption.UsePipelineSettings;
        public CameraOverrideOption requiresDepthOption { get; set; } = CameraOverrideOption.UsePipelineSettings;
    }

    /// <summary>URP's camera extension methods.</summary>
    public static class CameraExtensions
    {
        /// <summary>The camera's UniversalAdditionalCameraData, added when missing.</summary>
        public static UniversalAdditionalCameraData GetUniversalAdditionalCameraData(this Camera camera)
        {
            GameObject go = camera.gameObject;
            UniversalAdditionalCameraData data = go.GetComponent<UniversalAdditionalCameraData>();
            return data != null ? data : go.AddComponent<UniversalAdditionalCameraData>();
        }
    }
}

namespace UnityEngine.Experimental.Rendering
{
    /// <summary>Graphics formats (the subset the code uses).</summary>
    public enum GraphicsFormat
    {
        None = 0, R8_SRGB = 1, R8G8_SRGB = 2, R8G8B8_SRGB = 3, R8G8B8A8_SRGB = 4, R8_UNorm = 5, R8G8_UNorm = 6, R8G8B8_UNorm = 7,
        R8G8B8A8_UNorm = 8, R16_UNorm = 21, R16G16_UNorm = 22, R16G16B16A16_UNorm = 24, R16_SFloat = 45, R16G16_SFloat = 46,
        R16G16B16A16_SFloat = 48, R32_SFloat = 49, R32G32_SFloat = 50, R32G32B32A32_SFloat = 52, B8G8R8A8_SRGB = 56, B8G8R8A8_UNorm = 57,
        B10G11R11_UFloatPack32 = 74, D24_UNorm_S8_UInt = 92, D32_SFloat = 93
    }

    [Flags]
    public enum TextureCreationFlags { None = 0, MipChain = 1, DontInitializePixels = 4, Crunch = 64, DontUploadUponCreate = 1024, IgnoreMipmapLimit = 2048 }

    /// <summary>Conversions between GraphicsFormat and the texture format enums.</summary>
    public static class GraphicsFormatUtility
    {
        public static bool IsSRGBFormat(GraphicsFormat format) => format.ToString().EndsWith("_SRGB", StringComparison.Ordinal);

        public static TextureFormat GetTextureFormat(GraphicsFormat format)
        {
            switch (format)
            {
                case GraphicsFormat.R8_SRGB: case GraphicsFormat.R8_UNorm: return TextureFormat.R8;
                case GraphicsFormat.R8G8_SRGB: case GraphicsFormat.R8G8_UNorm: return TextureFormat.RG16;
                case GraphicsFormat.R8G8B8_SRGB: case GraphicsFormat.R8G8B8_UNorm: return TextureFormat.RGB24;
                case GraphicsFormat.B8G8R8A8_SRGB: case GraphicsFormat.B8G8R8A8_UNorm: return TextureFormat.BGRA32;
                case GraphicsFormat.R16_UNorm: return TextureFormat.R16;
                case GraphicsFormat.R16G16_UNorm: return TextureFormat.RG32;
                case GraphicsFormat.R16G16B16A16_UNorm: return TextureFormat.RGBA64;
                case GraphicsFormat.R16_SFloat: return TextureFormat.RHalf;
                case GraphicsFormat.R16G16_SFloat: return TextureFormat.RGHalf;
                case GraphicsFormat.R16G16B16A16_SFloat: case GraphicsFormat.B10G11R11_UFloatPack32: return TextureFormat.RGBAHalf;
                case GraphicsFormat.R32_SFloat: case GraphicsFormat.D32_SFloat: return TextureFormat.RFloat;
                case GraphicsFormat.R32G32_SFloat: return TextureFormat.RGFloat;
                case GraphicsFormat.R32G32B32A32_SFloat: return TextureFormat.RGBAFloat;
                default: return TextureFormat.RGBA32;
            }
        }

        public static GraphicsFormat GetGraphicsFormat(TextureFormat format, bool isSRGB)
        {
            switch (format)
            {
                case TextureFormat.R8: case TextureFormat.Alpha8: return isSRGB ? GraphicsFormat.R8_SRGB : GraphicsFormat.R8_UNorm;
                case TextureFormat.RG16: return isSRGB ? GraphicsFormat.R8G8_SRGB : GraphicsFormat.R8G8_UNorm;
                case TextureFormat.RGB24: return isSRGB ? GraphicsFormat.R8G8B8_SRGB : GraphicsFormat.R8G8B8_UNorm;
                case TextureFormat.BGRA32: return isSRGB ? GraphicsFormat.B8G8R8A8_SRGB : GraphicsFormat.B8G8R8A8_UNorm;
                case TextureFormat.R16: return GraphicsFormat.R16_UNorm;
                case TextureFormat.RG32: return GraphicsFormat.R16G16_UNorm;
                case TextureFormat.RGBA64: return GraphicsFormat.R16G16B16A16_UNorm;
                case TextureFormat.RHalf: return GraphicsFormat.R16_SFloat;
                case TextureFormat.RGHalf: return GraphicsFormat.R16G16_SFloat;
                case TextureFormat.RGBAHalf: return GraphicsFormat.R16G16B16A16_SFloat;
                case TextureFormat.RFloat: return GraphicsFormat.R32_SFloat;
                case TextureFormat.RGFloat: return GraphicsFormat.R32G32_SFloat;
                case TextureFormat.RGBAFloat: return GraphicsFormat.R32G32B32A32_SFloat;
                default: return isSRGB ? GraphicsFormat.R8G8B8A8_SRGB : GraphicsFormat.R8G8B8A8_UNorm;
            }
        }

        public static GraphicsFormat GetGraphicsFormat(RenderTextureFormat format, bool isSRGB)
        {
            switch (format)
            {
                case RenderTextureFormat.ARGBHalf: case RenderTextureFormat.DefaultHDR: return GraphicsFormat.R16G16B16A16_SFloat;
                case RenderTextureFormat.ARGBFloat: return GraphicsFormat.R32G32B32A32_SFloat;
                case RenderTextureFormat.RGFloat: return GraphicsFormat.R32G32_SFloat;
                case RenderTextureFormat.RGHalf: return GraphicsFormat.R16G16_SFloat;
                case RenderTextureFormat.RFloat: return GraphicsFormat.R32_SFloat;
                case RenderTextureFormat.RHalf: return GraphicsFormat.R16_SFloat;
                case RenderTextureFormat.R8: return GraphicsFormat.R8_UNorm;
                case RenderTextureFormat.R16: return GraphicsFormat.R16_UNorm;
                case RenderTextureFormat.RG16: return GraphicsFormat.R8G8_UNorm;
                case RenderTextureFormat.RG32: return GraphicsFormat.R16G16_UNorm;
                case RenderTextureFormat.ARGB64: case RenderTextureFormat.RGBAUShort: return GraphicsFormat.R16G16B16A16_UNorm;
                case RenderTextureFormat.RGB111110Float: return GraphicsFormat.B10G11R11_UFloatPack32;
                case RenderTextureFormat.Depth: return GraphicsFormat.D32_SFloat;
                case RenderTextureFormat.BGRA32: return isSRGB ? GraphicsFormat.B8G8R8A8_SRGB : GraphicsFormat.B8G8R8A8_UNorm;
                default: return isSRGB ? GraphicsFormat.R8G8B8A8_SRGB : GraphicsFormat.R8G8B8A8_UNorm;
            }
        }

        public static RenderTextureFormat GetRenderTextureFormat(GraphicsFormat format)
        {
            switch (format)
            {
                case GraphicsFormat.R16G16B16A16_SFloat: return RenderTextureFormat.ARGBHalf;
                case GraphicsFormat.R32G32B32A32_SFloat: return RenderTextureFormat.ARGBFloat;
                case GraphicsFormat.R32G32_SFloat: return RenderTextureFormat.RGFloat;
                case GraphicsFormat.R16G16_SFloat: return RenderTextureFormat.RGHalf;
                case GraphicsFormat.R32_SFloat: return RenderTextureFormat.RFloat;
                case GraphicsFormat.R16_SFloat: return RenderTextureFormat.RHalf;
                case GraphicsFormat.R8_UNorm: case GraphicsFormat.R8_SRGB: return RenderTextureFormat.R8;
                case GraphicsFormat.R16_UNorm: return RenderTextureFormat.R16;
                case GraphicsFormat.R8G8_UNorm: case GraphicsFormat.R8G8_SRGB: return RenderTextureFormat.RG16;
                case GraphicsFormat.R16G16_UNorm: return RenderTextureFormat.RG32;
                case GraphicsFormat.R16G16B16A16_UNorm: return RenderTextureFormat.ARGB64;
                case GraphicsFormat.B10G11R11_UFloatPack32: return RenderTextureFormat.RGB111110Float;
                case GraphicsFormat.D32_SFloat: case GraphicsFormat.D24_UNorm_S8_UInt: return RenderTextureFormat.Depth;
                case GraphicsFormat.B8G8R8A8_UNorm: case GraphicsFormat.B8G8R8A8_SRGB: return RenderTextureFormat.BGRA32;
                default: return RenderTextureFormat.ARGB32;
            }
        }
    }
}
