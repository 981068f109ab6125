using System;
using System.Collections.Generic;
using System.IO;
using TriLibCore;
using TriLibCore.General;
using UnityEngine;
using UnityEngine.InputSystem;
using Debug = UnityEngine.Debug;

/// <summary>
/// Runtime verification harness for FbxSceneExporter's MULTI-MESH path.
///
/// Proves that an FBX written from a MULTI-part model imports back as multiple geometries with
/// every part and every triangle intact. A model made of one submesh cannot tell a multi-mesh
/// writer from a single-mesh one, so both test cases here are multi-part.
///
/// THE CHECKS (per case, after re-importing through TriLibCore):
///     1. the export call reports success,
///     2. the file is readable and non-trivial, has the requested format and, for binary, version 7300,
///     3. the imported tree contains exactly the exported number of meshes,
///     4. the imported geometry count is at least the exported part count,
///     5. the triangle total matches the source mesh(es) within 2 percent,
///     6. no imported mesh is missing its UVs (a UV-less part would be unpaintable on reload).
///
/// Two cases:
///     - SYNTHETIC: four builtin primitives, each on its own transform, each its own material. No
///       paint machinery involved, so a failure here is unambiguously the writer.
///     - LIVE MODEL: the currently loaded model, collected part by part through PaintEngine.
///
/// INPUT: F9 runs the synthetic case, F10 runs the live-model case. Both are also public methods,
/// for ContextMenu use, and a busy exporter makes them log and return.
/// </summary>
public class FbxMultiMeshExportTest : MonoBehaviour
{
    public Key syntheticTestKey = Key.F9;
    public Key liveModelTestKey = Key.F10;

    public bool embedTextures = true;
    public bool keepFiles = true;

    public FbxSceneExporter exporter;
    public AppManager appManager;
    public PaintEngine paintEngine;
    public ModelImporter modelImporter;

    /// <summary>Serialization format under test.</summary>
    public bool exportAsAscii = false;

    /// <summary>Where the most recent result landed.</summary>
    public string lastOutputPath;
    public int lastPassCount;
    public int lastFailCount;

    private int expectedMeshCount;
    private int expectedTriangleCount;
    /// <summary>Which case produced the current result, for the result line.</summary>
    private string runLabel;

    public void Start()
    {
        if (appManager == null) appManager = FindObjectOfType<AppManager>();
        if (paintEngine == null) paintEngine = FindObjectOfType<PaintEngine>();
        if (modelImporter == null) modelImporter = FindObjectOfType<ModelImporter>();
        if (exporter == null) exporter = FindObjectOfType<FbxSceneExporter>();
        // If none is found in the scene, an exporter is added here, so both tests always have one.
        if (exporter == null) exporter = gameObject.AddComponent<FbxSceneExporter>();
        Debug.Log("[FbxMultiMeshExportTest] Ready. " + syntheticTestKey + " = synthetic four-mesh test, " +
                  liveModelTestKey + " = live model test. Output folder: " + OutputFolder());
    }

    public void Update()
    {
        // Keyboard.current is null when no keyboard is present.
        if (Keyboard.current == null) return;
        if (Keyboard.current[syntheticTestKey].wasPressedThisFrame) RunSyntheticTest();
        if (Keyboard.current[liveModelTestKey].wasPressedThisFrame) RunLiveModelTest();
    }

    [ContextMenu("Run Synthetic Four-Mesh FBX Test")]
    public void RunSyntheticTest()
    {
        // This refuses to overlap runs. Both cases write into the same counters and expected
        // values, so a second run would mix its results into the first.
        if (exporter == null || exporter.isRunning)
        {
            Debug.LogWarning("[FbxMultiMeshExportTest] Exporter busy or missing.");
            return;
        }

        runLabel = "SYNTHETIC";
        // Check adds into these fields, so every run must start them at zero.
        lastPassCount = 0;
        lastFailCount = 0;
        Debug.Log("[FbxMultiMeshExportTest] ===== SYNTHETIC FOUR-MESH TEST =====");

        /// <summary>
        /// Four DIFFERENT primitive meshes, not one borrowed four times: the writer must write four
        /// separate meshes whose material assignments stay independent.
        /// </summary>
        List<FbxExportPart> parts = new List<FbxExportPart>();
        List<Mesh> temps = new List<Mesh>();
        List<Material> tempMaterials = new List<Material>();

        PrimitiveType[] types = new[] { PrimitiveType.Cube, PrimitiveType.Sphere, PrimitiveType.Capsule, PrimitiveType.Cylinder };
        /// <summary>
        /// A distinct color per part, so parts that share (or lose) their texture are easy to spot.
        /// </summary>
        Color[] testColors = { Color.red, Color.green, Color.blue, Color.yellow };
        expectedTriangleCount = 0;
        for (int i = 0; i < types.Length; i++)
        {
            Mesh mesh = BorrowPrimitiveMesh(types[i]);
            // A primitive that yields no mesh adds no part and no triangles. expectedMeshCount
            // comes from parts.Count, so the expectations stay consistent.
            if (mesh == null) continue;
            temps.Add(mesh);
            // Three indices make one triangle. For example, 36 indices count as 12 triangles.
            expectedTriangleCount += mesh.triangles.Length / 3;

            /// <summary>
            /// Each part gets its OWN material AND its own texture rather than one shared pair.
            /// </summary>
            Material m = FbxSceneExporter.CreateFallbackMaterial("Part" + i);
            // testColors is indexed alongside types, so both arrays must stay the same length.
            m.color = testColors[i];
            SetMainTexture(m, MakeSolidTexture(testColors[i]));
            tempMaterials.Add(m);

            FbxExportPart part = FbxExportPart.FromMesh(types[i] + "_" + i, mesh, m);
            // Parts are spaced 2.5 units apart along X, at x = 0, 2.5, 5 and 7.5.
            part.localMatrix = Matrix4x4.TRS(new Vector3(i * 2.5f, 0f, 0f), Quaternion.identity, Vector3.one);
            parts.Add(part);
        }
        expectedMeshCount = parts.Count;

        string path = Path.Combine(OutputFolder(), "synthetic_multimesh.fbx");
        Debug.Log("[FbxMultiMeshExportTest] " + expectedMeshCount + " parts, " +
                  expectedTriangleCount + " triangles expected. Writing " + path);
        ExportAndVerify(parts, "SyntheticModel", path, temps, tempMaterials);
    }

    [ContextMenu("Run Live Model FBX Test")]
    public void RunLiveModelTest()
    {
        if (exporter == null || exporter.isRunning)
        {
            Debug.LogWarning("[FbxMultiMeshExportTest] Exporter busy or missing.");
            return;
        }
        if (paintEngine == null)
        {
            Debug.LogError("[FbxMultiMeshExportTest] No PaintEngine in the scene.");
            return;
        }

        int submeshCount = paintEngine.GetSubmeshCount();
        if (submeshCount <= 0)
        {
            Debug.LogError("[FbxMultiMeshExportTest] No submeshes. Load a model first. " +
                           "A MULTI-SUBMESH model is the only one that can fail this test - a " +
                           "single-submesh model passes on a writer that only ever writes one mesh.");
            return;
        }

        /// <summary>
        /// The imported model root, so the parts can be expressed in its space.
        /// </summary>
        GameObject modelRoot = modelImporter != null ? modelImporter.currentModel : null;
        if (modelRoot == null)
        {
            Debug.LogError("[FbxMultiMeshExportTest] No current model on ModelImporter.");
            return;
        }

        runLabel = "LIVE";
        lastPassCount = 0;
        lastFailCount = 0;
        Debug.Log("[FbxMultiMeshExportTest] ===== LIVE MODEL TEST, " + submeshCount + " positional submeshes =====");

        List<FbxExportPart> parts = new List<FbxExportPart>();
        expectedTriangleCount = 0;
        for (int i = 0; i < submeshCount; i++)
        {
            XDPaint.PaintManager paintManager = paintEngine.GetPaintManagerByIndex(i);
            // Skipped entries lower expectedMeshCount. They do not fail a check.
            if (paintManager == null || paintManager.ObjectForPainting == null) continue;

            Mesh mesh = PaintEngine.GetPaintManagerMesh(paintManager);
            if (mesh == null) continue;

            int submesh = paintManager.SubMesh;
            // With a valid submesh index, only that submesh's indices are counted. For example,
            // 300 indices give 100 triangles. Otherwise the whole mesh is counted. GetIndexCount
            // returns an unsigned value, hence the cast.
            expectedTriangleCount += submesh >= 0 && submesh < mesh.subMeshCount
                ? (int)(mesh.GetIndexCount(submesh) / 3)
                : mesh.triangles.Length / 3;

            // The part's local-to-world matrix is applied first and the root's world-to-local
            // second. The product maps part space into the model root's space.
            Matrix4x4 localMatrix = modelRoot.transform.worldToLocalMatrix *
                                    paintManager.ObjectForPainting.transform.localToWorldMatrix;

            Material material = null;
            Renderer renderer = paintManager.ObjectForPainting.GetComponent<Renderer>();
            if (renderer != null)
            {
                Material[] mats = renderer.sharedMaterials;
                // The material slot matches the submesh index, falling back to the first slot.
                // With no renderer the material stays null.
                if (mats != null && submesh >= 0 && submesh < mats.Length) material = mats[submesh];
                else if (mats != null && mats.Length > 0) material = mats[0];
            }

            string name = paintEngine.GetSubmeshDisplayName(i);
            if (string.IsNullOrEmpty(name)) name = "Submesh" + i;
            // The second argument is the fallback name.
            name = MeshGroupExporter.SanitizeFileName(name, "Submesh" + i);

            parts.Add(FbxExportPart.FromSubmesh(name, mesh, submesh, localMatrix, material));
            Debug.Log("[FbxMultiMeshExportTest]   part " + i + ": '" + name + "' mesh='" + mesh.name +
                      "' submesh=" + submesh + " of " + mesh.subMeshCount);
        }
        expectedMeshCount = parts.Count;
        if (expectedMeshCount == 0)
        {
            Debug.LogError("[FbxMultiMeshExportTest] Collected no exportable parts.");
            return;
        }

        string path = Path.Combine(OutputFolder(), "live_multimesh.fbx");
        Debug.Log("[FbxMultiMeshExportTest] " + expectedMeshCount + " parts, " +
                  expectedTriangleCount + " triangles expected. Writing " + path);

        /// <summary>No temporary meshes here: the parts reference the imported model's own meshes.</summary>
        ExportAndVerify(parts, modelRoot.name, path, null, null);
    }

    /// <summary>
    /// Export, then subscribe to the completion callback and verify once the file is on disk. The
    /// callback is unsubscribed before verifying so back-to-back cases can never double-count.
    /// </summary>
    private void ExportAndVerify(List<FbxExportPart> parts, string rootName, string path,
                                 List<Mesh> temps, List<Material> tempMaterials)
    {
        lastOutputPath = path;
        exporter.exportAsAscii = exportAsAscii;
        exporter.embedTextures = embedTextures;
        exporter.mergeVertices = false;

        // The handler is declared before it is assigned so the lambda can refer to itself and
        // unsubscribe.
        Action<bool, string> handler = null;
        handler = (success, message) =>
        {
            exporter.OnFinished -= handler;
            // Temporaries are freed before any check runs, whether or not the export succeeded.
            // Null lists, as in the live case, do nothing.
            CleanUpTemps(temps, tempMaterials);

            Check("STEP 1  export reported success", success, message);
            // If the export failed, the file and reimport checks are skipped and the result is
            // reported at once.
            if (!success)
            {
                Report();
                return;
            }
            VerifyFile(path);
        };
        exporter.OnFinished += handler;

        exporter.ExportParts(rootName, parts, path);
    }

    /// <summary>
    /// Inspect the exported file's header, then re-import it through TriLibCore and count what
    /// comes back.
    /// </summary>
    public void VerifyFile(string path)
    {
        /// <summary>STEP 2 - the written bytes themselves, independent of any importer.</summary>
        bool isBinary;
        int version;
        long size;
        string detail;
        bool readable = FbxFileProbe.Probe(path, out isBinary, out version, out size, out detail);
        // A file of 1024 bytes or less counts as a failure.
        Check("STEP 2a file is readable and non-trivial", readable && size > 1024, detail);
        if (exportAsAscii)
        {
            Check("STEP 2b format is ASCII as requested", !isBinary, detail);
        }
        else
        {
            Check("STEP 2b format is BINARY as requested", isBinary, detail);
            // The version is checked only for binary output.
            Check("STEP 2c binary version is 7300 (FBX 7.3.0)", version == 7300, "version=" + version);
        }

        /// <summary>STEP 3 - how many nodes come BACK out.</summary>
        Debug.Log("[FbxMultiMeshExportTest] STEP 3  reimporting " + path + " with TriLibCore ...");

        AssetLoaderOptions options = TriLibCore.AssetLoader.CreateDefaultLoaderOptions(true, true);
        // Animation and colliders are turned off, since only geometry is counted.
        options.AnimationType = AnimationType.None;
        options.GenerateColliders = false;
        AssetLoader.LoadModelFromFile(
            path,
            null,
            context => OnReimported(context),
            null,
            error =>
            {
                string msg = error != null && error.GetInnerException() != null ? error.GetInnerException().Message : "unknown";
                Check("STEP 3  reimport succeeded", false, msg);
                Report();
            },
            null,
            options);
    }

    private void OnReimported(AssetLoaderContext context)
    {
        GameObject root = context != null ? context.RootGameObject : null;
        if (root == null)
        {
            Check("STEP 3  reimport produced a root object", false, "root was null");
            Report();
            return;
        }

        MeshFilter[] filters = root.GetComponentsInChildren<MeshFilter>(true);
        SkinnedMeshRenderer[] skinned = root.GetComponentsInChildren<SkinnedMeshRenderer>(true);

        int rendererCount = 0;
        int geometryCount = 0;
        int triangleCount = 0;
        List<string> names = new List<string>();

        for (int i = 0; i < filters.Length; i++)
        {
            Mesh m = filters[i].sharedMesh;
            if (m == null) continue;
            rendererCount++;
            // A mesh reporting zero submeshes still counts as one geometry.
            geometryCount += Mathf.Max(1, m.subMeshCount);
            triangleCount += m.triangles.Length / 3;
            names.Add(filters[i].gameObject.name + " (" + m.subMeshCount + " sub, " +
                      (m.triangles.Length / 3) + " tris, " + m.vertexCount + " verts)");
        }
        for (int i = 0; i < skinned.Length; i++)
        {
            Mesh m = skinned[i].sharedMesh;
            if (m == null) continue;
            rendererCount++;
            geometryCount += Mathf.Max(1, m.subMeshCount);
            triangleCount += m.triangles.Length / 3;
            names.Add(skinned[i].gameObject.name + " (skinned, " + (m.triangles.Length / 3) + " tris)");
        }

        Debug.Log("[FbxMultiMeshExportTest] Reimported nodes:\n  " + string.Join("\n  ", names.ToArray()));

        Check("STEP 3a every part came back as a separate node",
              rendererCount == expectedMeshCount,
              "expected " + expectedMeshCount + " meshes, got " + rendererCount);
        // The comparison is at-least because one reimported node may carry several submeshes.
        Check("STEP 3b geometry count matches",
              geometryCount >= expectedMeshCount,
              "expected at least " + expectedMeshCount + " geometries, got " + geometryCount);

        // For example, with 1000 expected triangles, 1015 back gives 1.015 and passes, while 1030
        // gives 1.030 and fails. An expected count of zero always fails.
        float triRatio = expectedTriangleCount > 0
            ? triangleCount / (float)expectedTriangleCount
            : 0f;
        Check("STEP 3c triangle total is within 2 percent of the source",
              expectedTriangleCount > 0 && Mathf.Abs(triRatio - 1f) <= 0.02f,
              "expected " + expectedTriangleCount + " triangles, got " + triangleCount + " (ratio " + triRatio.ToString("0.000") + ")");

        Check("STEP 3d every reimported mesh has UVs", AllHaveUVs(filters), "checked " + filters.Length + " mesh filters");

        // The reimported copy is removed so repeated runs do not pile up objects in the scene.
        Destroy(root);
        Report();
    }

    private bool AllHaveUVs(MeshFilter[] filters)
    {
        for (int i = 0; i < filters.Length; i++)
        {
            Mesh m = filters[i].sharedMesh;
            if (m == null) continue;
            Vector2[] uvs = m.uv;
            // The channel 0 UV count must equal the vertex count. A mesh without UVs returns an
            // empty array here.
            if (uvs == null || uvs.Length != m.vertexCount)
            {
                Debug.LogWarning("[FbxMultiMeshExportTest]   '" + filters[i].gameObject.name +
                                 "' has no channel 0 UVs - it would be unpaintable on reimport.");
                return false;
            }
        }
        return true;
    }

    private void Check(string label, bool passed, string detail)
    {
        if (passed)
        {
            lastPassCount++;
            Debug.Log("[FbxMultiMeshExportTest] PASS  " + label + (string.IsNullOrEmpty(detail) ? "" : "  |  " + detail));
        }
        else
        {
            lastFailCount++;
            Debug.LogError("[FbxMultiMeshExportTest] FAIL  " + label + (string.IsNullOrEmpty(detail) ? "" : "  |  " + detail));
        }
    }

    private void Report()
    {
        string verdict = lastFailCount == 0 ? "ALL CHECKS PASSED" : lastFailCount + " CHECK(S) FAILED";
        Debug.Log("[FbxMultiMeshExportTest] ===== " + runLabel + " RESULT: " + verdict +
                  " (" + lastPassCount + " passed, " + lastFailCount + " failed) =====" +
                  "\nFile: " + lastOutputPath);

        if (!keepFiles && File.Exists(lastOutputPath))
        {
            // A failed delete is ignored and the report is already written.
            try { File.Delete(lastOutputPath); } catch (Exception) { }
        }
    }

    private void CleanUpTemps(List<Mesh> temps, List<Material> materials)
    {
        if (temps != null)
        {
            for (int i = 0; i < temps.Count; i++)
            {
                if (temps[i] != null) Destroy(temps[i]);
            }
            temps.Clear();
        }
        if (materials != null)
        {
            for (int i = 0; i < materials.Count; i++)
            {
                if (materials[i] != null) Destroy(materials[i]);
            }
            materials.Clear();
        }
    }

    /// <summary>
    /// Borrow a builtin primitive's mesh via a throwaway GameObject, then destroy the object and
    /// hand back an independent copy.
    /// </summary>
    public static Mesh BorrowPrimitiveMesh(PrimitiveType type)
    {
        GameObject temp = GameObject.CreatePrimitive(type);
        MeshFilter mf = temp.GetComponent<MeshFilter>();
        // A copy is taken so the temporaries can be destroyed later without touching the builtin
        // shared mesh.
        Mesh copy = mf != null && mf.sharedMesh != null ? Instantiate(mf.sharedMesh) : null;
        if (copy != null) copy.name = type + "Copy";
        // DestroyImmediate removes the primitive object now rather than at the end of the frame.
        DestroyImmediate(temp);
        return copy;
    }

    public static Texture2D MakeSolidTexture(Color color)
    {
        Texture2D tex = new Texture2D(64, 64, TextureFormat.RGBA32, false);
        Color[] pixels = new Color[64 * 64];
        for (int i = 0; i < pixels.Length; i++) pixels[i] = color;
        tex.SetPixels(pixels);
        tex.Apply();
        return tex;
    }

    /// <summary>Set whichever main-texture slot the shader actually has, URP's or the built-in's.</summary>
    public static void SetMainTexture(Material material, Texture2D texture)
    {
        if (material == null || texture == null) return;
        if (material.HasProperty("_BaseMap")) material.SetTexture("_BaseMap", texture);
        else if (material.HasProperty("_MainTex")) material.SetTexture("_MainTex", texture);
    }

    public static string OutputFolder()
    {
        string folder = Path.Combine(Application.persistentDataPath, "FbxExportTest");
        if (!Directory.Exists(folder))
        {
            // A failure to create the folder is swallowed, so the returned path may not exist.
            try { Directory.CreateDirectory(folder); } catch (Exception) { }
        }
        return folder;
    }
}
