/*
 * Exports the photo mesh builder's last mesh as an OBJ, with a matching MTL and a PNG of the photo
 * beside it, all named after the chosen file. SaveFace needs a built mesh, asks for a path, runs
 * Write and records the folder only when writing succeeds. Write bakes the live depth into z and
 * negates x, because the builder keeps depth outside the mesh data.
 */
using System.Globalization;
using System.IO;
using System.Text;
using UnityEngine;

namespace JalnoNor.PBR
{
    /// <summary>
    /// "Save Face": writes the photo mesh's front sheet, at its current depth, as an OBJ file
    /// with its photo as the material's texture.
    /// </summary>
    public class PhotoMeshFaceSaver : MonoBehaviour
    {
        [Tooltip("The builder whose last mesh is saved.")]
        public PhotoMeshBuilder meshBuilder;

        public bool CanSaveFace()
        {
            return meshBuilder != null && meshBuilder.HasMesh();
        }

        public void SaveFace()
        {
            if (!CanSaveFace()) { Debug.LogWarning("[PhotoMeshFaceSaver] generate a photo mesh first."); return; }
            var picked = NativeDialogs.SaveFilePanel("Save Face", FolderRouter.Start(FolderPurpose.ExportModel), "PhotoFace", "obj");
            // A cancelled or empty pick ends here without writing anything.
            if (picked == null || !picked.HasData) return;
            string path = picked.Name;
            try { Write(path); }
            catch (System.Exception e) { Debug.LogError("[PhotoMeshFaceSaver] could not write '" + path + "': " + e.Message); return; }
            FolderRouter.RecordUse(FolderPurpose.ExportModel, path);
            Debug.Log("[PhotoMeshFaceSaver] saved " + path);
        }

        /// <summary>Writes the OBJ, its MTL and the photo as PNG beside it.</summary>
        void Write(string path)
        {
            Mesh mesh = meshBuilder.GetLastMesh();
            float depth = meshBuilder.GetEffectiveDepthScale();
            string stem = Path.GetFileNameWithoutExtension(path), dir = Path.GetDirectoryName(path) ?? "";
            // Invariant culture keeps a period as the decimal separator whatever the system
            // locale.
            var ci = CultureInfo.InvariantCulture;
            var obj = new StringBuilder("mtllib " + stem + ".mtl\nusemtl face\n");
            // The mesh stores relief in 0..1 with the photo's left at +x. The builder applies
            // depth as the root's z scale, so z is multiplied by it here, and x is negated.
            foreach (Vector3 p in mesh.vertices)
                obj.Append("v ").Append((-p.x).ToString(ci)).Append(' ').Append(p.y.ToString(ci)).Append(' ').Append((p.z * depth).ToString(ci)).Append('\n');
            foreach (Vector2 t in mesh.uv)
                obj.Append("vt ").Append(t.x.ToString(ci)).Append(' ').Append(t.y.ToString(ci)).Append('\n');
            int[] tris = mesh.triangles;
            for (int i = 0; i + 2 < tris.Length; i += 3)
            {
                // OBJ indices are 1-based. Vertex and uv share an index because each vertex has
                // exactly one uv.
                int a = tris[i] + 1, b = tris[i + 1] + 1, c = tris[i + 2] + 1;
                // Writing a, c, b reverses the winding to cancel the mirror from negating x. For
                // example, triangle 0, gw, 1 becomes f 1/1 2/2 (gw+1)/(gw+1).
                obj.Append("f ").Append(a).Append('/').Append(a).Append(' ').Append(c).Append('/').Append(c).Append(' ').Append(b).Append('/').Append(b).Append('\n');
            }
            File.WriteAllText(path, obj.ToString());
            var mtl = new StringBuilder("newmtl face\nKd 1 1 1\n");
            if (meshBuilder.sourcePhoto != null)
            {
                File.WriteAllBytes(Path.Combine(dir, stem + ".png"), meshBuilder.sourcePhoto.EncodeToPNG());
                // The MTL refers to the PNG by bare file name, so the files only work while they
                // stay in one folder.
                mtl.Append("map_Kd ").Append(stem).Append(".png\n");
            }
            File.WriteAllText(Path.Combine(dir, stem + ".mtl"), mtl.ToString());
        }
    }
}
