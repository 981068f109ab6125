using JalnoNor.AssetForge;
using UnityEngine;
namespace JalnoNor.Skybox
{
    /// <summary>
    /// Settings for the SKYBOX editor: cube size and name, canvas resolutions, the guide layer,
    /// PlayerPrefs keys, the per-engine sky presets, the framing aspects and the zoom range.
    /// </summary>
    public static class SkyboxMap
    {
        public const float CubeSize = 10f;
        public const string CubeName = "Skybox";
        public const int DefaultResolution = 1024;
        public const int HeroResolution = 2048;

        public const string GuideLayerName = "Sky Guide";

        public const string PrefKeyEngine = "smp.skybox.engine";
        public const string PrefKeyResolution = "smp.skybox.res";

        // ================= Sky presets =================
        //   Roblox     - 6 cube faces at the engine's maximum face size
        //   Polytoria  - 6 cube faces at the engine's maximum face size
        //   1k/2k/4k   - ONE equirectangular panorama (W x W/2)
        public static readonly string[] PresetNames     = { "Roblox", "Polytoria", "1k Eq", "2k Eq", "4k Eq" };
        // 0 = cube preset (per-face square = the engine cap); > 0 = equirect panorama (W x H/2).
        public static readonly int[]    PresetEquirectWidths = { 0, 0, 1024, 2048, 4096 };
        /// <summary>
        /// This array must line up index by index with PresetNames and PresetEquirectWidths.
        /// </summary>
        public static readonly TargetEngine[] PresetEngines  =
            { TargetEngine.Roblox, TargetEngine.Polytoria, TargetEngine.Unity, TargetEngine.Unity, TargetEngine.Unity };
        public const int DefaultPresetIndex = 0;
        public const string PrefKeyPreset = "smp.skybox.preset";
        // An equirect preset's paint canvas never drops below this per face.
        public const int MinPresetCanvas = 512;
        /// <summary>
        /// A cube preset returns the engine's face cap. An equirect preset returns a quarter of its
        /// width, never below 512, so 1k gives 512, 2k gives 512 and 4k gives 1024.
        /// </summary>
        public static int PresetCanvasResolution(int presetIndex)
        {
            presetIndex = ClampPresetIndex(presetIndex);
            int pano = PresetEquirectWidths[presetIndex];
            if (pano <= 0) return EngineExportPreset.MaxSkyboxFaceResolution(PresetEngines[presetIndex]);
            int face = pano / 4;
            return face >= MinPresetCanvas ? face : MinPresetCanvas;
        }
        public static bool PresetIsEquirect(int presetIndex)
        {
            return PresetEquirectWidths[ClampPresetIndex(presetIndex)] > 0;
        }
        public static string PresetSummary(int presetIndex)
        {
            presetIndex = ClampPresetIndex(presetIndex);
            if (PresetIsEquirect(presetIndex))
            {
                int pano = PresetEquirectWidths[presetIndex];
                return PresetNames[presetIndex] + ": one " + pano + " x " + (pano / 2) +
                       " panorama PNG. Paint canvas " + PresetCanvasResolution(presetIndex) + " per face.";
            }
            int res = PresetCanvasResolution(presetIndex);
            return PresetNames[presetIndex] + ": six " + res + " x " + res + " face PNGs (the platform's maximum).";
        }

        /// <summary>
        /// An out-of-range index is clamped instead of throwing, so a stale saved preference still
        /// picks a valid preset.
        /// </summary>
        public static int ClampPresetIndex(int presetIndex)
        {
            if (presetIndex < 0) return 0;
            if (presetIndex >= PresetNames.Length) return PresetNames.Length - 1;
            return presetIndex;
        }

        // The framing menu: camera aspects a viewer plays a skybox in.
        public static readonly string[] AspectNames = { "16:9", "3:2", "4:3", "1:1" };
        public static readonly float[] AspectRatios =
            { 16f / 9f, 3f / 2f, 4f / 3f, 1f };

        // Camera zoom range, as field of view in degrees.
        public const float DefaultZoomFov = 60f;
        public const float MinZoomFov = 25f;
        public const float MaxZoomFov = 100f;
    }
}
