using System.Text;
using UnityEngine;

// Reports the settings that can make a standalone player render differently
// from the editor:
//   - color space: GAMMA in a player means no sRGB<->linear conversion, so
//     lighting, vertex colours and blend maths all shift.
//   - mipmap limit: dropped mip levels make textures softer.
//   - anisotropic filtering, LOD bias, shadow distance, shadows, HDR,
//     ambient mode, reflection resolution and skybox.
public class RenderPathReport : MonoBehaviour
{
    public string report = "";
    public bool logOnStart = true;

    public void Start()
    {
        if (logOnStart)
        {
            LogReport();
        }
    }

    // Public so the report can be re-read after a setting changes.
    public void LogReport()
    {
        report = BuildReport();
        Debug.Log(report);
    }

    public string BuildReport()
    {
        var sb = new StringBuilder();
        sb.AppendLine("RENDER PATH REPORT");
        sb.AppendLine("  running in: " + (Application.isEditor ? "EDITOR" : "STANDALONE PLAYER"));
        // This is the active color space at run time, which can differ from the project setting
        // when the graphics API cannot do Linear.
        sb.AppendLine("  color space: " + QualitySettings.activeColorSpace.ToString()
            + (QualitySettings.activeColorSpace == ColorSpace.Gamma
                ? "   <-- GAMMA. If the editor says Linear, this is the difference."
                : ""));
        sb.AppendLine("  graphics API: " + SystemInfo.graphicsDeviceType.ToString()
            + "  (a Gamma result above is usually this API refusing Linear)");
        sb.AppendLine("  quality level: " + QualityLevelName());
        // Each step of the limit halves the resolution used. Example: 1 renders a 2048 texture at
        // 1024.
        int mipLimit = QualitySettings.globalTextureMipmapLimit;
        sb.AppendLine("  texture mipmap limit: " + mipLimit
            + (mipLimit > 0 ? "   <-- top mip(s) DROPPED, textures are softer here" : ""));
        sb.AppendLine("  anisotropic filtering: " + QualitySettings.anisotropicFiltering);
        sb.AppendLine("  shadows: " + QualitySettings.shadows);
        sb.AppendLine("  shadow distance: " + QualitySettings.shadowDistance);
        sb.AppendLine("  lod bias: " + QualitySettings.lodBias);
        sb.AppendLine("  camera HDR: " + CameraHdrState());
        sb.AppendLine("  ambient mode: " + RenderSettings.ambientMode);
        sb.AppendLine("  reflection resolution: " + RenderSettings.defaultReflectionResolution);
        sb.AppendLine("  skybox: " + (RenderSettings.skybox == null ? "NONE" : RenderSettings.skybox.name));
        return sb.ToString();
    }

    public string QualityLevelName()
    {
        int q = QualitySettings.GetQualityLevel();
        var names = QualitySettings.names;
        if (names != null && q >= 0 && q < names.Length)
        {
            return names[q] + " (index " + q + ")";
        }
        return "index " + q + " (out of range of the current quality list)";
    }

    public string CameraHdrState()
    {
        // Camera.main finds the camera tagged MainCamera. Untagged cameras give the "no main
        // camera" line even when one is rendering.
        Camera cam = Camera.main;
        if (cam == null)
        {
            return "no main camera at report time";
        }
        return cam.allowHDR ? "on" : "OFF   <-- no HDR means no tonemapping";
    }
}
