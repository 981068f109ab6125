/*
 * Exports a GameObject hierarchy, or a list of mesh parts assembled into one, to an FBX file
 * through TriLibExporter's AssetWriter. ExportParts copies each part's triangles into a new mesh
 * under a temporary root and passes Export a cleanup action that destroys what it created. Export
 * refuses overlapping runs through isRunning and fills the writer options from the public flags.
 * MaterialSwap puts painted materials on the renderers for the call, and Export restores them in a
 * finally block. The writer's callbacks run the cleanup and end in Finish, which clears isRunning
 * and raises OnFinished.
 */
using System;
using System.Collections.Generic;
using System.IO;
using TriLibExporter;
using UnityEngine;

/// <summary>
/// Writes a model (or a list of mesh parts) to an FBX file through the TriLibExporter writer. The
/// file is written on a worker thread; <see cref="OnFinished"/> reports on the main thread.
/// </summary>
public class FbxSceneExporter : MonoBehaviour
{
    /// <summary>
    /// This flag also turns off CompressData, which is only set for binary output.
    /// </summary>
    [Tooltip("Write the text (ASCII) FBX instead of the binary one.")]
    public bool exportAsAscii;
    [Tooltip("Store the textures inside the FBX instead of beside it.")]
    public bool embedTextures = true;
    /// <summary>
    /// Only ExtractPart uses this, for ExportParts; ExportGameObject writes its meshes as they are.
    /// </summary>
    [Tooltip("Weld part vertices that share position, normal and UV (part exports).")]
    public bool mergeVertices;
    /// <summary>
    /// This drives both ExportSkinning and ExportAnimations, and adds the bone count to
    /// lastRigReport.
    /// </summary>
    [Tooltip("Also write the bones, skin weights and animations of the model.")]
    public bool exportSceneRig;
    [Tooltip("Puts the painted textures on the exported materials.")]
    public MaterialSwap materialSwap = new MaterialSwap();

    /// <summary>Raised once per export: success and a message.</summary>
    public event Action<bool, string> OnFinished;

    /// <summary>
    /// Export sets this before writing, and only Finish clears it; while it is set, a new export is
    /// refused.
    /// </summary>
    public bool isRunning;
    /// <summary>
    /// This is the on-disk size of the file the last successful export wrote, read in the success
    /// callback; it is 0 until then.
    /// </summary>
    public long lastFileSize;
    /// <summary>
    /// MaterialSwap.Apply sets this on each export that reaches it, for example "2 painted
    /// materials"; it stays empty when nothing is swapped.
    /// </summary>
    public string lastMaterialReport = "";
    public string lastRigReport = "";

    /// <summary>
    /// Swaps each painted submesh's material for one carrying its painted composite while the
    /// scene is read, and puts the originals back afterwards.
    /// </summary>
    [Serializable]
    public class MaterialSwap
    {
        [Tooltip("Supplies the painted submeshes.")]
        public PaintEngine paintEngine;
        [Tooltip("Bakes each submesh's composite.")]
        public LayeredTextureExporter layeredExporter;
        [Tooltip("The textures go out as one shared set beside the file: materials keep no texture of their own.")]
        public bool sharedTexture;

        /// <summary>Swaps the materials under <paramref name="root"/>; the returned action restores them.</summary>
        public Action Apply(GameObject root, out string report)
        {
            report = "";
            // Without a paint engine, an exporter or a root, nothing is swapped and the returned
            // restore action does nothing.
            if (paintEngine == null || layeredExporter == null || root == null) return () => { };
            var restore = new List<(Renderer renderer, Material[] materials)>();
            var made = new List<UnityEngine.Object>();
            int painted = 0;
            for (int i = 0; i < paintEngine.GetSubmeshCount(); i++)
            {
                var pm = paintEngine.GetPaintManagerByIndex(i);
                // Submeshes painted on objects outside the exported hierarchy are left alone.
                if (pm == null || pm.ObjectForPainting == null || !pm.ObjectForPainting.transform.IsChildOf(root.transform)) continue;
                var renderer = pm.ObjectForPainting.GetComponent<Renderer>();
                if (renderer == null) continue;
                var materials = renderer.sharedMaterials;
                // The paint manager's submesh index picks the material slot, clamped into range.
                // Max keeps the upper bound at 0 for a renderer without materials, which the next
                // line then skips.
                int slot = Mathf.Clamp(pm.SubMesh, 0, Mathf.Max(0, materials.Length - 1));
                if (materials.Length == 0) continue;
                // The original array is saved once per renderer, before its first swap. This way,
                // several painted submeshes on one renderer still restore to the original
                // materials.
                if (!restore.Exists(r => r.renderer == renderer)) restore.Add((renderer, (Material[])materials.Clone()));
                // Each swapped material is new and named after the submesh's display name, with
                // "Submesh" plus the index passed as the fallback.
                var material = CreateFallbackMaterial(MeshGroupExporter.SanitizeFileName(paintEngine.GetSubmeshDisplayName(i), "Submesh" + i));
                made.Add(material);
                // With a shared texture set, the materials stay untextured. Otherwise each gets
                // its submesh composite, named after the material plus _albedo.
                if (!sharedTexture)
                {
                    Texture2D composite = layeredExporter.GetSubmeshComposite(i, false);
                    if (composite != null)
                    {
                        composite.name = material.name + "_albedo";
                        material.mainTexture = composite;
                        made.Add(composite);
                    }
                }
                materials[slot] = material;
                // The whole array is assigned back, because sharedMaterials hands out a copy and
                // editing its elements alone would not reach the renderer.
                renderer.sharedMaterials = materials;
                painted++;
            }
            // For example, three swaps with a shared set read "3 painted materials, shared texture
            // set beside the file".
            report = painted == 0 ? "" : painted + " painted material" + (painted == 1 ? "" : "s") + (sharedTexture ? ", shared texture set beside the file" : "");
            // Restoring puts back every saved array and destroys the materials and composites made
            // here.
            return () =>
            {
                foreach (var (renderer, materials) in restore) renderer.sharedMaterials = materials;
                foreach (var o in made) Destroy(o);
            };
        }
    }

    /// <summary>A plain Standard material named <paramref name="name"/>, for parts without one.</summary>
    public static Material CreateFallbackMaterial(string name)
    {
        // Uses the built-in Standard shader with a white colour.
        return new Material(Shader.Find("Standard")) { name = name, color = Color.white };
    }

    /// <summary>Exports <paramref name="model"/> and everything under it to <paramref name="path"/>.</summary>
    public void ExportGameObject(GameObject model, string path)
    {
        Export(model, path, null);
    }

    /// <summary>
    /// Exports the parts as children of a root named <paramref name="rootName"/>, each with its own
    /// mesh and material. False when nothing could start (the reason goes through OnFinished).
    /// </summary>
    public bool ExportParts(string rootName, List<FbxExportPart> parts, string path)
    {
        // The failure goes through Finish, so OnFinished fires even though no export started.
        if (parts == null || parts.Count == 0)
        {
            Finish(false, "No parts to export.");
            return false;
        }
        // The root, the extracted meshes and any fallback materials go into temporary for the
        // cleanup to destroy; the parts' own materials are not added.
        var root = new GameObject(string.IsNullOrEmpty(rootName) ? "Model" : rootName);
        var temporary = new List<UnityEngine.Object> { root };
        foreach (var part in parts)
        {
            Mesh mesh = ExtractPart(part, mergeVertices);
            // Parts without a mesh or without triangles are skipped rather than failing the
            // export.
            if (mesh == null) continue;
            temporary.Add(mesh);
            var child = new GameObject(string.IsNullOrEmpty(part.name) ? "Part" : part.name);
            child.transform.SetParent(root.transform, false);
            // The part matrix is split into position, rotation and scale on the child, relative to
            // the new root.
            child.transform.localPosition = part.localMatrix.GetPosition();
            child.transform.localRotation = part.localMatrix.rotation;
            child.transform.localScale = part.localMatrix.lossyScale;
            child.AddComponent<MeshFilter>().sharedMesh = mesh;
            Material material = part.material;
            if (material == null)
            {
                material = CreateFallbackMaterial(child.name);
                temporary.Add(material);
            }
            child.AddComponent<MeshRenderer>().sharedMaterial = material;
        }
        return Export(root, path, () =>
        {
            foreach (var o in temporary) Destroy(o);
        });
    }

    bool Export(GameObject root, string path, Action cleanup)
    {
        if (isRunning)
        {
            Finish(false, "An FBX export is already running.");
            return false;
        }
        // The cleanup runs at once here, because no writer callback will follow.
        if (root == null || string.IsNullOrEmpty(path))
        {
            cleanup?.Invoke();
            Finish(false, "Nothing to export.");
            return false;
        }
        isRunning = true;
        lastFileSize = 0;
        lastRigReport = "";
        // A fresh options object is made for each export and destroyed in finally, whatever the
        // outcome.
        var options = ScriptableObject.CreateInstance<AssetWriterOptions>();
        options.AsciiFormat = exportAsAscii;
        options.CompressData = !exportAsAscii;
        options.EmbedTextures = embedTextures;
        options.ExportSkinning = exportSceneRig;
        options.ExportAnimations = exportSceneRig;
        // Cameras, lights and inactive objects are left out of the file.
        options.ExportCameras = false;
        options.ExportLights = false;
        options.ExportInactiveGameObjects = false;
        Action restore = null;
        try
        {
            // Apply runs inside the try, so restore is set before writing starts and finally
            // restores the materials even when the writer throws.
            restore = materialSwap != null ? materialSwap.Apply(root, out lastMaterialReport) : null;
            AssetWriter.ExportToFile(root, path, options, context =>
            {
                // The success callback reads the written file's size and, with the rig flag set,
                // the bone count the writer reports.
                lastFileSize = File.Exists(path) ? new FileInfo(path).Length : 0L;
                if (exportSceneRig) lastRigReport = context.BonesCount > 0 ? "(rig: " + context.BonesCount + " bones)" : "(no rig found)";
                cleanup?.Invoke();
                Finish(true, "Exported " + Path.GetFileName(path));
            }, error =>
            {
                cleanup?.Invoke();
                // The inner exception's message is reported when there is one.
                var inner = error.GetInnerException();
                Finish(false, inner != null ? inner.Message : "unknown error");
            });
        }
        catch (Exception e)
        {
            // A throw from the call itself still runs the cleanup and reports failure.
            cleanup?.Invoke();
            Finish(false, e.Message);
        }
        finally
        {
            restore?.Invoke();
            Destroy(options);
        }
        // True means the export was started; the result arrives through OnFinished.
        return true;
    }

    /// <summary>
    /// Clears isRunning, logs success or a warning, then raises OnFinished with the same message.
    /// </summary>
    void Finish(bool ok, string message)
    {
        isRunning = false;
        if (ok) Debug.Log("[FbxSceneExporter] " + message);
        else Debug.LogWarning("[FbxSceneExporter] " + message);
        OnFinished?.Invoke(ok, message);
    }

    /// <summary>
    /// A one-submesh copy of the part's triangles holding only the vertices they use; welded on
    /// equal position, normal and UV when <paramref name="weld"/>.
    /// </summary>
    static Mesh ExtractPart(FbxExportPart part, bool weld)
    {
        var mesh = part.mesh;
        if (mesh == null) return null;
        // A submesh index out of range, including the default -1, takes the whole mesh's
        // triangles.
        int[] tris = part.submeshIndex >= 0 && part.submeshIndex < mesh.subMeshCount ? mesh.GetTriangles(part.submeshIndex) : mesh.triangles;
        if (tris.Length == 0) return null;
        Vector3[] vertices = mesh.vertices, normals = mesh.normals;
        Vector2[] uvs = mesh.uv;
        // Normals or UVs whose count differs from the vertex count are treated as absent: their
        // part of the key is zero and they are not copied.
        bool hasNormals = normals.Length == vertices.Length, hasUv = uvs.Length == vertices.Length;
        // map sends each source vertex to its new index, so a vertex shared by several triangles
        // is copied once. When welding, keys finds an earlier copy with equal position, normal and
        // UV.
        var map = new Dictionary<int, int>();
        var keys = new Dictionary<(Vector3, Vector3, Vector2), int>();
        var v = new List<Vector3>();
        var n = new List<Vector3>();
        var uv = new List<Vector2>();
        var indices = new int[tris.Length];
        for (int i = 0; i < tris.Length; i++)
        {
            int src = tris[i];
            if (!map.TryGetValue(src, out int dst))
            {
                var key = (vertices[src], hasNormals ? normals[src] : Vector3.zero, hasUv ? uvs[src] : Vector2.zero);
                // Without welding, each newly seen source vertex gets the next slot. For example,
                // triangles using vertices 10, 11 and 12 of a 1000-vertex mesh become vertices 0,
                // 1 and 2.
                if (!weld || !keys.TryGetValue(key, out dst))
                {
                    dst = v.Count;
                    v.Add(vertices[src]);
                    if (hasNormals) n.Add(normals[src]);
                    if (hasUv) uv.Add(uvs[src]);
                    if (weld) keys[key] = dst;
                }
                map[src] = dst;
            }
            indices[i] = dst;
        }
        var result = new Mesh { name = string.IsNullOrEmpty(part.name) ? mesh.name : part.name };
        // More than 65535 vertices need 32-bit indices, since the default 16-bit format cannot
        // address them.
        if (v.Count > 65535) result.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
        result.SetVertices(v);
        if (hasNormals) result.SetNormals(n);
        if (hasUv) result.SetUVs(0, uv);
        result.SetTriangles(indices, 0);
        // A mesh without normals gets them computed from its new triangles.
        if (!hasNormals) result.RecalculateNormals();
        result.RecalculateBounds();
        return result;
    }
}
