using TriLibExporter.Mappers;
using UnityEngine;

namespace TriLibExporter
{
    /// <summary>
    /// What <see cref="AssetWriter"/> exports and how: which parts of the scene, texture handling,
    /// compression and threading.
    /// </summary>
    public class AssetWriterOptions : ScriptableObject
    {
        [Tooltip("Material mappers tried in priority order; defaults are filled in when empty.")]
        public ExporterMaterialMapper[] MaterialMappers;
        [Tooltip("Receives texture files instead of writing them next to the model, when it returns a stream.")]
        public ExternalDataMapper ExternalDataMapper;
        [Tooltip("Export children that are inactive in the hierarchy.")]
        public bool ExportInactiveGameObjects = true;
        [Tooltip("Export materials.")]
        public bool ExportMaterials = true;
        [Tooltip("Export the textures the materials use.")]
        public bool ExportTextures = true;
        /// <summary>
        /// A texture is embedded only when it also carries data. Otherwise only its file name and
        /// path are written.
        /// </summary>
        [Tooltip("Store textures inside the file instead of beside it.")]
        public bool EmbedTextures = true;
        /// <summary>
        /// When this is off, no deformers are written, even for models that have bones.
        /// </summary>
        [Tooltip("Export bones and skin weights.")]
        public bool ExportSkinning = true;
        [Tooltip("Sample and export the animation clips.")]
        public bool ExportAnimations = true;
        [Tooltip("Export lights.")]
        public bool ExportLights = true;
        [Tooltip("Export cameras.")]
        public bool ExportCameras = true;
        [Tooltip("Objects that share a mesh or material share it in the file.")]
        public bool PreserveInstances = true;
        [Tooltip("Sample the whole scene into one animation instead of one per clip.")]
        public bool BakeEntireSceneAnimation;
        [Tooltip("Length in seconds of the baked scene animation.")]
        public float SceneAnimationLength;
        [Tooltip("Frames per second of the baked scene animation.")]
        public float SceneFramerate = 30f;
        [Tooltip("Zlib-compress the binary arrays.")]
        public bool CompressData = true;
        [Tooltip("Close the stream once the file is written.")]
        public bool CloseStream = true;
        /// <summary>
        /// FBXWriter picks text or binary from this. Array compression is set up only for binary
        /// files, so CompressData does nothing in ASCII.
        /// </summary>
        [Tooltip("Write the text (ASCII) form of the format instead of the binary one.")]
        public bool AsciiFormat;
        [Tooltip("Seconds the writer thread may take before the export is reported as failed.")]
        public int Timeout = 180;
        [Tooltip("Start the writer thread at once.")]
        public bool StartThreadsImmediately = true;
    }
}
