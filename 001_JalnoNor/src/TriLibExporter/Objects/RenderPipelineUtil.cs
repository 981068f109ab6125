/*
 * Sorts the active render pipeline by the type name of the pipeline asset. No asset means the
 * built-in pipeline, an HDRP marker in the name means HDRP, and any other asset counts as
 * Universal.
 */
using UnityEngine.Rendering;

namespace TriLibExporter.Objects
{
    /// <summary>Which render pipeline the project runs, from the active pipeline asset.</summary>
    public static class RenderPipelineUtil
    {
        static string AssetType => GraphicsSettings.currentRenderPipeline != null ? GraphicsSettings.currentRenderPipeline.GetType().Name : "";

        public static bool IsUsingStandardPipeline => GraphicsSettings.currentRenderPipeline == null;

        /// <summary>
        /// Any custom pipeline that is not HDRP also reports true here.
        /// </summary>
        public static bool IsUsingUniversalPipeline => GraphicsSettings.currentRenderPipeline != null && !IsUsingHDRPPipeline;

        public static bool IsUsingHDRPPipeline => AssetType.Contains("HDRenderPipeline") || AssetType.Contains("HighDefinition");
    }
}
