using JalnoNor.AssetForge;
using UnityEngine;

namespace JalnoNor.SpherePainter
{
    /// <summary>
    /// Builds the dome or sphere a panorama is pasted onto, and nothing else.
    /// </summary>
    public class SphereCanvasBuilder : MonoBehaviour
    {
        public float radius = 5f;
        public int stacks = 96;
        public int slices = 192;

        public string canvasName = "Panorama";

        public bool runValidateOnStart;

        public Mesh lastMesh;
        public GameObject lastRoot;
        public Vector2Int lastSourceSize;

        private void Start()
        {
            if (runValidateOnStart) Validate();
        }

        /// <summary>
        /// Builds the full-sphere canvas. <paramref name="panorama"/> is used unchanged
        /// as the base colour, so its own width and height are the canvas's.
        /// </summary>
        public GameObject BuildSphere(Texture2D panorama)
        {
            // Clamped here and again in Validate with the same bounds; the two must stay in step
            // or Validate checks a different mesh.
            int stackCount = Mathf.Clamp(stacks, 8, 512);
            int sliceCount = Mathf.Clamp(slices, 16, 1024);
            lastMesh = MeshBuild.MakeInwardUvSphere(radius, stackCount, sliceCount);
            lastMesh.name = canvasName;
            // Zero when built without a panorama, as Validate does.
            lastSourceSize = panorama != null
                ? new Vector2Int(panorama.width, panorama.height)
                : Vector2Int.zero;

            GameObject root = new GameObject(canvasName);
            MeshFilter filter = root.AddComponent<MeshFilter>();
            filter.sharedMesh = lastMesh;

            MeshRenderer renderer = root.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = BuildCanvasMaterial(panorama);

            MeshCollider collider = root.AddComponent<MeshCollider>();
            // Sharing one mesh keeps paint hits from the collider on the same triangles and UVs
            // that are drawn; Validate checks exactly this.
            collider.sharedMesh = lastMesh;   // the same instance the MeshFilter carries

            lastRoot = root;
            return root;
        }

        /// <summary>
        /// The plain material from <c>QuadMeshFactory.BuildMaterial</c>, with the
        /// panorama set on the pipeline's base-map property.
        /// </summary>
        /// <remarks>
        /// The texture is assigned in place of the one <c>BuildMaterial</c> creates: that
        /// blank texture is destroyed straight away rather than handed back for the
        /// caller to clean up.
        /// </remarks>
        public Material BuildCanvasMaterial(Texture2D panorama)
        {
            Material material = QuadMeshFactory.BuildMaterial();
            material.name = canvasName;
            // A null panorama keeps BuildMaterial's own blank texture, which the caller must then
            // destroy.
            if (panorama == null) return material;

            string property = material.HasProperty("_BaseMap") ? "_BaseMap" : "_MainTex";
            Texture blank = material.GetTexture(property);
            material.SetTexture(property, panorama);
            // Skipped when the material already held the panorama itself, so the image is never
            // destroyed with the blank.
            if (blank != null && blank != panorama) Destroy(blank);
            return material;
        }

        public bool Validate()
        {
            int stackCount = Mathf.Clamp(stacks, 8, 512);
            int sliceCount = Mathf.Clamp(slices, 16, 1024);

            string error;
            Mesh fresh = MeshBuild.MakeInwardUvSphere(radius, stackCount, sliceCount);
            bool ok = MeshBuild.ValidateInwardUvSphere(fresh, radius, stackCount, sliceCount, out error);
            // This mesh is only for the check and is destroyed before anything else happens.
            Destroy(fresh);

            if (ok)
            {
                // The same mesh, built the way the canvas uses it.
                Mesh keep = lastMesh;
                GameObject keepRoot = lastRoot;
                Vector2Int keepSize = lastSourceSize;

                GameObject built = BuildSphere(null);
                MeshFilter f = built.GetComponent<MeshFilter>();
                MeshCollider c = built.GetComponent<MeshCollider>();
                if (f == null || c == null) error = "the built surface is missing a MeshFilter or MeshCollider";
                else if (f.sharedMesh != c.sharedMesh) error = "the MeshFilter mesh and the MeshCollider mesh are not the same mesh";

                // BuildSphere(null) makes a material that still holds its own blank texture.
                MeshRenderer r = built.GetComponent<MeshRenderer>();
                if (r != null && r.sharedMaterial != null)
                {
                    string prop = r.sharedMaterial.HasProperty("_BaseMap") ? "_BaseMap" : "_MainTex";
                    Texture leftover = r.sharedMaterial.GetTexture(prop);
                    if (leftover != null) Destroy(leftover);
                    Destroy(r.sharedMaterial);
                }
                // Destroys the mesh the throwaway sphere made, not the kept lastMesh, which is
                // restored just below.
                if (f != null && f.sharedMesh != null) Destroy(f.sharedMesh);
                Destroy(built);

                lastMesh = keep;
                lastRoot = keepRoot;
                lastSourceSize = keepSize;

                // Any error text from the built-surface check turns a passing mesh check into a
                // failure.
                ok = error == null || error.Length == 0;
            }

            if (ok) Debug.Log($"[SphereCanvasBuilder] Validate PASS (normals inward, winding inward, UVs 0..1, seam duplicated, collider mesh shared) at {stackCount} stacks x {sliceCount} slices");
            else Debug.LogWarning($"[SphereCanvasBuilder] Validate FAIL: {error}");
            return ok;
        }
    }
}
