// Stand-in for the Unity engine (UnityEngine.Camera): real projection and screen/viewport/world conversions; Render draws nothing.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>What a camera clears its target to.</summary>
    public enum CameraClearFlags { Skybox = 1, Color = 2, SolidColor = 2, Depth = 3, Nothing = 4 }

    /// <summary>A camera: OpenGL-style projection, view matrix looking down +Z of its transform (the view flips Z).</summary>
    public class Camera : Behaviour
    {
        /// <summary>How the physical sensor gate is fitted to the resolution gate.</summary>
        public enum GateFitMode { None = 0, Vertical = 1, Horizontal = 2, Fill = 3, Overscan = 4 }

        private float? _aspect;
        private Matrix4x4? _projection;
        private Matrix4x4? _worldToCamera;

        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; } = new Color(0.19215687f, 0.3019608f, 0.4745098f, 0f);
        public int cullingMask { get; set; } = -1;
        public float depth { get; set; }
        public RenderTexture targetTexture { get; set; }
        public bool allowHDR { get; set; } = true;
        public bool allowMSAA { get; set; } = true;
        public bool useOcclusionCulling { get; set; } = true;
        public bool usePhysicalProperties { get; set; }
        public Vector2 sensorSize { get; set; } = new Vector2(36f, 24f);
        public Vector2 lensShift { get; set; }
        public GateFitMode gateFit { get; set; } = GateFitMode.Horizontal;

        /// <summary>Normalized viewport rect on the target.</summary>
        public Rect rect { get; set; } = new Rect(0f, 0f, 1f, 1f);

        /// <summary>Focal length in mm, tied to fieldOfView through the sensor height.</summary>
        public float focalLength
        {
            get => sensorSize.y * 0.5f / (float)Math.Tan(fieldOfView * 0.5f * Math.PI / 180.0);
            set => fieldOfView = (float)(2.0 * Math.Atan(sensorSize.y * 0.5 / Math.Max(1e-4f, value)) * 180.0 / Math.PI);
        }

        private float TargetWidth => targetTexture is object ? targetTexture.width : Screen.width;
        private float TargetHeight => targetTexture is object ? targetTexture.height : Screen.height;

        public Rect pixelRect
        {
            get
            {
                float tw = TargetWidth, th = TargetHeight;
                Rect r = rect;
                float x0 = Mathf.Clamp01(r.x) * tw, y0 = Mathf.Clamp01(r.y) * th;
                float x1 = Mathf.Clamp01(r.x + r.width) * tw, y1 = Mathf.Clamp01(r.y + r.height) * th;
                return new Rect(x0, y0, x1 - x0, y1 - y0);
            }
            set
            {
                float tw = Math.Max(1f, TargetWidth), th = Math.Max(1f, TargetHeight);
                rect = new Rect(value.x / tw, value.y / th, value.width / tw, value.height / th);
            }
        }

        public int pixelWidth => (int)Math.Round(pixelRect.width);
        public int pixelHeight => (int)Math.Round(pixelRect.height);

        /// <summary>Width over height of the pixel rect unless set.</summary>
        public float aspect
        {
            get
            {
                if (_aspect.HasValue) { return _aspect.Value; }
                Rect p = pixelRect;
                return p.height > 0f ? p.width / p.height : 1f;
            }
            set => _aspect = value;
        }

        public void ResetAspect() => _aspect = null;

        public Matrix4x4 projectionMatrix
        {
            get
            {
                if (_projection.HasValue) { return _projection.Value; }
                Matrix4x4 p = orthographic
                    ? Matrix4x4.Ortho(-orthographicSize * aspect, orthographicSize * aspect, -orthographicSize, orthographicSize, nearClipPlane, farClipPlane)
                    : Matrix4x4.Perspective(fieldOfView, aspect, nearClipPlane, farClipPlane);
                // gateFit is never read here, so the frustum always comes from fieldOfView and
                // aspect, with only lens shift written into the matrix. Unity, with physical
                // properties on, also fits the sensor gate to the resolution gate according to
                // gateFit, which can change the field of view.
                if (usePhysicalProperties && !orthographic)
                {
                    p.m02 = lensShift.x * 2f;
                    p.m12 = lensShift.y * 2f;
                }
                return p;
            }
            set => _projection = value;
        }

        public void ResetProjectionMatrix() => _projection = null;

        /// <summary>World to camera space (right-handed, camera looks down -Z).</summary>
        public Matrix4x4 worldToCameraMatrix
        {
            get
            {
                if (_worldToCamera.HasValue) { return _worldToCamera.Value; }
                Transform t = transform;
                Matrix4x4 camToWorld = t is object ? Matrix4x4.TRS(t.position, t.rotation, Vector3.one) : Matrix4x4.identity;
                return Matrix4x4.Scale(new Vector3(1f, 1f, -1f)) * camToWorld.inverse;
            }
            set => _worldToCamera = value;
        }

        public Matrix4x4 cameraToWorldMatrix => worldToCameraMatrix.inverse;

        /// <summary>The first enabled camera tagged MainCamera, else the first enabled camera.</summary>
        public static Camera main
        {
            get
            {
                Camera first = null;
                foreach (Camera c in EnumerateObjects<Camera>(false))
                {
                    if (!c.enabled) { continue; }
                    if (c.gameObject.CompareTag("MainCamera")) { return c; }
                    // When no enabled camera carries the MainCamera tag, this stub falls back to
                    // the first enabled camera it enumerates; Unity gives null in that case.
                    first ??= c;
                }
                return first;
            }
        }

        public static Camera[] allCameras => EnumerateObjects<Camera>(false).Where(c => c.enabled).ToArray();

        private Vector3 Project(Matrix4x4 m, Vector3 p, out float w)
        {
            Vector4 c = m * new Vector4(p.x, p.y, p.z, 1f);
            w = c.w;
            float iw = Math.Abs(c.w) > 1e-12f ? 1f / c.w : 1f;
            return new Vector3(c.x * iw, c.y * iw, c.z * iw);
        }

        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            Vector3 view = worldToCameraMatrix.MultiplyPoint(position);
            Vector3 ndc = Project(projectionMatrix, view, out _);
            return new Vector3((ndc.x + 1f) * 0.5f, (ndc.y + 1f) * 0.5f, -view.z);
        }

        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 v = WorldToViewportPoint(position);
            return ViewportToScreenPoint(v);
        }

        public Vector3 ViewportToScreenPoint(Vector3 position)
        {
            Rect p = pixelRect;
            return new Vector3(p.x + position.x * p.width, p.y + position.y * p.height, position.z);
        }

        public Vector3 ScreenToViewportPoint(Vector3 position)
        {
            Rect p = pixelRect;
            return new Vector3(p.width != 0f ? (position.x - p.x) / p.width : 0f, p.height != 0f ? (position.y - p.y) / p.height : 0f, position.z);
        }

        /// <summary>The view-space points on the near and far planes under a viewport point.</summary>
        private void Unproject(Vector3 viewport, out Vector3 nearView, out Vector3 farView)
        {
            Matrix4x4 inv = projectionMatrix.inverse;
            float nx = viewport.x * 2f - 1f, ny = viewport.y * 2f - 1f;
            nearView = Project(inv, new Vector3(nx, ny, -1f), out _);
            farView = Project(inv, new Vector3(nx, ny, 1f), out _);
        }

        /// <summary>World point under a viewport point at z world units in front of the camera.</summary>
        public Vector3 ViewportToWorldPoint(Vector3 position)
        {
            Unproject(position, out Vector3 a, out Vector3 b);
            float dz = b.z - a.z;
            float t = Math.Abs(dz) > 1e-12f ? (-position.z - a.z) / dz : 0f;
            Vector3 view = a + (b - a) * t;
            return cameraToWorldMatrix.MultiplyPoint(view);
        }

        public Vector3 ScreenToWorldPoint(Vector3 position) => ViewportToWorldPoint(ScreenToViewportPoint(position));

        /// <summary>Ray from the near plane through a viewport point.</summary>
        public Ray ViewportPointToRay(Vector3 position)
        {
            Unproject(position, out Vector3 a, out Vector3 b);
            Matrix4x4 c2w = cameraToWorldMatrix;
            Vector3 origin = c2w.MultiplyPoint(a);
            Vector3 far = c2w.MultiplyPoint(b);
            return new Ray(origin, (far - origin).normalized);
        }

        public Ray ScreenPointToRay(Vector3 position) => ViewportPointToRay(ScreenToViewportPoint(position));

        public Ray ScreenPointToRay(Vector2 position) => ScreenPointToRay(new Vector3(position.x, position.y, 0f));

        /// <summary>No renderer: the target keeps its pixels.</summary>
        public void Render()
        {
        }

        /// <summary>No renderer: reports success without drawing.</summary>
        public bool RenderToCubemap(Cubemap cubemap, int faceMask = 63) => true;

        /// <summary>
        /// Like the Cubemap overload, this reports success without drawing anything. Unity renders
        /// the faces selected by faceMask into the texture and can return false when it fails.
        /// </summary>
        public bool RenderToCubemap(RenderTexture cubemap, int faceMask = 63) => true;

        public void CopyFrom(Camera other)
        {
            if (other is null) { return; }
            fieldOfView = other.fieldOfView; nearClipPlane = other.nearClipPlane; farClipPlane = other.farClipPlane;
            orthographic = other.orthographic; orthographicSize = other.orthographicSize; clearFlags = other.clearFlags;
            backgroundColor = other.backgroundColor; cullingMask = other.cullingMask; depth = other.depth; targetTexture = other.targetTexture;
            allowHDR = other.allowHDR; allowMSAA = other.allowMSAA; useOcclusionCulling = other.useOcclusionCulling; rect = other.rect;
            usePhysicalProperties = other.usePhysicalProperties; sensorSize = other.sensorSize; lensShift = other.lensShift; gateFit = other.gateFit;
            _aspect = other._aspect; _projection = other._projection; _worldToCamera = other._worldToCamera;
            if (transform is object && other.transform is object)
            {
                transform.SetPositionAndRotation(other.transform.position, other.transform.rotation);
            }
        }
    }
}
