using UnityEngine;

namespace JalnoNor.AssetForge
{
    /// <summary>
    /// The one mapping between panorama UVs, directions and cube-face UVs that the sphere,
    /// the cube, the slicer and the exporter all share.
    /// </summary>
    /// <remarks>
    /// Panorama UVs are texture UVs: v = 0 is straight down, v = 1 straight up. u = 0.5 looks
    /// down -Z (the Front face) and u grows toward -X, so seen from inside the image reads
    /// left to right unmirrored; u = 0 and u = 1 meet at +Z. Face UVs follow
    /// <see cref="MeshBuild.FaceBasis"/>, the basis the cube mesh is built from.
    /// </remarks>
    public static class CubePano
    {
        /// <summary>The unit direction a panorama UV looks along.</summary>
        public static Vector3 PanoUVToDirection(float u, float v)
        {
            float lon = (u - 0.5f) * 2f * Mathf.PI;
            float lat = (v - 0.5f) * Mathf.PI;
            float c = Mathf.Cos(lat);
            return new Vector3(-Mathf.Sin(lon) * c, Mathf.Sin(lat), -Mathf.Cos(lon) * c);
        }

        /// <summary>The panorama UV a direction lands on (need not be normalised); u in [0, 1).</summary>
        public static Vector2 DirectionToPanoUV(Vector3 dir)
        {
            float len = dir.magnitude;
            if (len < 1e-12f) return new Vector2(0.5f, 0.5f);
            float u = Mathf.Atan2(-dir.x, -dir.z) / (2f * Mathf.PI) + 0.5f;
            if (u >= 1f) u -= 1f;
            float v = Mathf.Asin(Mathf.Clamp(dir.y / len, -1f, 1f)) / Mathf.PI + 0.5f;
            return new Vector2(u, v);
        }

        /// <summary>The unit direction through a point (u, v in 0..1) of a cube face.</summary>
        public static Vector3 FaceUVToDirection(CubeFace face, float u, float v)
        {
            MeshBuild.FaceBasis(face, out Vector3 outward, out Vector3 uDir, out Vector3 vDir);
            return (outward + uDir * (2f * u - 1f) + vDir * (2f * v - 1f)).normalized;
        }

        /// <summary>
        /// The face a direction hits and where on it (u, v in 0..1); false for a zero direction.
        /// </summary>
        public static bool DirectionToFaceUV(Vector3 dir, out CubeFace face, out float u, out float v)
        {
            face = CubeFace.Front;
            u = v = 0.5f;
            float ax = Mathf.Abs(dir.x), ay = Mathf.Abs(dir.y), az = Mathf.Abs(dir.z);
            float m = Mathf.Max(ax, Mathf.Max(ay, az));
            if (m < 1e-12f) return false;
            if (m == ay) face = dir.y > 0f ? CubeFace.Up : CubeFace.Down;
            else if (m == az) face = dir.z > 0f ? CubeFace.Back : CubeFace.Front;
            else face = dir.x > 0f ? CubeFace.Right : CubeFace.Left;
            MeshBuild.FaceBasis(face, out Vector3 outward, out Vector3 uDir, out Vector3 vDir);
            Vector3 p = dir / Vector3.Dot(dir, outward);
            u = Mathf.Clamp01((Vector3.Dot(p, uDir) + 1f) * 0.5f);
            v = Mathf.Clamp01((Vector3.Dot(p, vDir) + 1f) * 0.5f);
            return true;
        }
    }
}
