/*
 * Copies a Unity camera's projection settings into plain fields when it is built, so later changes
 * to the scene camera do not reach this copy.
 */
namespace TriLibExporter.Objects
{
    /// <summary>Represents a Camera.</summary>
    public class Camera : ObjectBase
    {
        public float FieldOfView;
        public float NearClipPlane;
        public float FarClipPlane;
        /// <summary>
        /// Width over height, as Unity reports it at construction.
        /// </summary>
        public float Aspect;
        public bool Orthographic;
        /// <summary>
        /// Copied even for perspective cameras; Orthographic says which projection applies.
        /// </summary>
        public float OrthographicSize;

        public Camera(AssetWriterContext assetWriterContext, UnityEngine.Camera camera) : base(assetWriterContext, camera.name)
        {
            FieldOfView = camera.fieldOfView;
            NearClipPlane = camera.nearClipPlane;
            FarClipPlane = camera.farClipPlane;
            Aspect = camera.aspect;
            Orthographic = camera.orthographic;
            OrthographicSize = camera.orthographicSize;
        }
    }
}
