using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using TriLibCore;
using TriLibCore.SFB;
using UnityEngine;

/// <summary>
/// Loads the model to paint and keeps it as the current model. Files are read by extension:
/// .obj through FastObjImporter, .lwo through the LightWave importer, .usd/.usda/.usdc through
/// CWUSDBridge and every other format through TriLib's AssetLoader. The starter shapes come from
/// the mesh factories. A finished load replaces the previous model and raises OnModelLoaded; a
/// failed one raises OnModelError.
/// </summary>
public class ModelImporter : MonoBehaviour
{
    [Tooltip("Axis conversion for OBJ files read by the fast OBJ importer.")]
    public FastObjImporter.AxisConversion fastObjAxisConversion = FastObjImporter.AxisConversion.FlipX;

    [Tooltip("Import the textures a model file references.")]
    public bool importTextures = true;

    [Tooltip("LightWave: flip the V texture coordinate on import.")]
    public bool lwoFlipV;

    [Tooltip("LightWave: reverse the triangle winding on import.")]
    public bool lwoFlipWinding;

    [Tooltip("Extensions offered by the Import Model dialog.")]
    public string[] modelExtensions = { "fbx", "obj", "lwo", "gltf", "glb", "dae", "stl", "ply", "3mf", "usd", "usda", "usdc" };

    /// <summary>Path of the file the current model came from; empty for starter shapes.</summary>
    public string currentFilePath = "";

    /// <summary>The model on screen, or null.</summary>
    public GameObject currentModel { get; private set; }

    /// <summary>True from the start of a file load until it finishes or fails.</summary>
    public bool isLoading { get; private set; }

    /// <summary>The material slot names the last loaded file authored, kept on its root.</summary>
    public ImportedMaterialSlotNames lastMaterialSlotNames { get; private set; }

    public event Action<GameObject> OnModelLoaded;
    public event Action<string> OnModelError;
    /// <summary>Load progress from 0 to 1.</summary>
    public event Action<float> OnModelProgress;

    private const string LogPrefix = "[ModelImporter]";

    /// <summary>Asks for a model file and loads it. A cancelled dialog loads nothing.</summary>
    public void OpenFileDialog()
    {
        if (isLoading) return;
        var filters = new[]
        {
            new ExtensionFilter("3D Models", modelExtensions),
            new ExtensionFilter("All Files", "*")
        };
        IList<ItemWithStream> picked = NativeDialogs.OpenFilePanel("Import Model", FolderRouter.Start(FolderPurpose.ImportModel), filters, false);
        if (picked == null || picked.Count == 0 || picked[0] == null || !picked[0].HasData) return;
        FolderRouter.RecordUse(FolderPurpose.ImportModel, picked[0].Name);
        LoadModel(picked[0].Name);
    }

    /// <summary>
    /// Starts loading a model file. isLoading is true when this returns unless the file could not
    /// be started (then OnModelError has already been raised).
    /// </summary>
    public void LoadModel(string filePath)
    {
        if (isLoading)
        {
            Debug.LogWarning(LogPrefix + " A model is already loading; ignored " + filePath);
            return;
        }
        currentFilePath = filePath ?? "";
        if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath))
        {
            Fail("The model file could not be found: " + filePath);
            return;
        }
        isLoading = true;
        OnModelProgress?.Invoke(0f);
        Debug.Log(LogPrefix + " Loading " + filePath);
        StartCoroutine(LoadNextFrame(filePath));
    }

    /// <summary>Waits a frame so the loading state shows, then reads the file.</summary>
    private IEnumerator LoadNextFrame(string filePath)
    {
        yield return null;
        string ext = Path.GetExtension(filePath).TrimStart('.').ToLowerInvariant();
        GameObject model = null;
        string error = null;
        try
        {
            switch (ext)
            {
                case "obj":
                    model = FastObjImporter.Load(filePath, null, true, fastObjAxisConversion, importTextures);
                    MeshFilter objMesh = model != null ? model.GetComponent<MeshFilter>() : null;
                    if (objMesh != null && objMesh.sharedMesh.vertexCount == 0)
                    {
                        Destroy(model);
                        model = null;
                    }
                    if (model == null) error = "The OBJ file holds no readable geometry.";
                    break;
                case "lwo":
                    model = LwoImporter.Load(filePath, importTextures, lwoFlipV, lwoFlipWinding, out error);
                    break;
                case "usd":
                case "usda":
                case "usdc":
                    CWUSDBridge.TryLoad(filePath, ImportedMaterialFactory.CreateWhite("Default"), out model, out error);
                    break;
                default:
                    LoadWithTriLib(filePath);
                    yield break;
            }
        }
        catch (Exception e)
        {
            error = e.Message;
        }
        if (model == null)
        {
            Fail(string.IsNullOrEmpty(error) ? "The model could not be read." : error);
            yield break;
        }
        FinishFileLoad(model, filePath);
    }

    private void LoadWithTriLib(string filePath)
    {
        AssetLoaderOptions options = AssetLoader.CreateDefaultLoaderOptions(false, true);
        options.ImportTextures = importTextures;
        options.GenerateColliders = true;
        AssetLoader.LoadModelFromFile(
            filePath,
            null,
            context =>
            {
                if (!isLoading) return;
                GameObject root = context != null ? context.RootGameObject : null;
                if (root == null) Fail("The file did not contain anything JalnoNor could read.");
                else FinishFileLoad(root, filePath);
            },
            (context, progress) => OnModelProgress?.Invoke(progress),
            err =>
            {
                Exception inner = err != null ? err.GetInnerException() : null;
                Fail(inner != null ? inner.Message : "The model could not be read.");
            },
            null,
            options);
    }

    /// <summary>Gives meshes without a collider a MeshCollider so brush rays can hit them.</summary>
    private static void AddColliders(GameObject model)
    {
        foreach (MeshFilter filter in model.GetComponentsInChildren<MeshFilter>(true))
        {
            if (filter.sharedMesh == null || filter.GetComponent<Collider>() != null) continue;
            filter.gameObject.AddComponent<MeshCollider>().sharedMesh = filter.sharedMesh;
        }
    }

    private void FinishFileLoad(GameObject model, string filePath)
    {
        AddColliders(model);
        lastMaterialSlotNames = ImportedMaterialSlotNames.Record(model);
        HandOn(model, filePath);
    }

    /// <summary>Shows an object built elsewhere (image plane, rebuilt model) as the current model.</summary>
    public void SetExternallyLoadedModel(GameObject model, string sourcePath)
    {
        if (model == null) return;
        lastMaterialSlotNames = model.GetComponent<ImportedMaterialSlotNames>();
        HandOn(model, sourcePath ?? "");
    }

    /// <summary>Removes the current model from the scene.</summary>
    public void ClearCurrentModel()
    {
        if (currentModel != null) Destroy(currentModel);
        currentModel = null;
        lastMaterialSlotNames = null;
    }

    public void LoadQuad() { LoadBuiltIn(BuildGrid("Quad", 1)); }

    public void LoadBox() { LoadBuiltIn(BoxMeshFactory.Build()); }

    public void LoadSphere() { LoadBuiltIn(SphereMeshFactory.Build()); }

    public void LoadDodecahedron() { LoadBuiltIn(DodecahedronMeshFactory.Build()); }

    /// <summary>A flat square split into 3 x 3 cells.</summary>
    public void LoadNineSquare() { LoadBuiltIn(BuildGrid("NineSquare", 3)); }

    private void LoadBuiltIn(GameObject model)
    {
        lastMaterialSlotNames = null;
        HandOn(model, "");
    }

    private void HandOn(GameObject model, string filePath)
    {
        if (currentModel != null && currentModel != model) Destroy(currentModel);
        currentModel = model;
        currentFilePath = filePath;
        isLoading = false;
        OnModelProgress?.Invoke(1f);
        Debug.Log(LogPrefix + " Loaded " + model.name + (string.IsNullOrEmpty(filePath) ? "" : " from " + filePath));
        OnModelLoaded?.Invoke(model);
    }

    private void Fail(string error)
    {
        isLoading = false;
        Debug.LogWarning(LogPrefix + " " + error);
        OnModelError?.Invoke(error);
    }

    /// <summary>
    /// A one-unit square facing +Z (toward OrbitCamera.SetFrontView, U running left to right there) of
    /// cells x cells quads, UVs over 0..1, with a MeshCollider on the same mesh.
    /// </summary>
    private static GameObject BuildGrid(string name, int cells)
    {
        int side = cells + 1;
        var verts = new Vector3[side * side];
        var uvs = new Vector2[verts.Length];
        var normals = new Vector3[verts.Length];
        for (int y = 0; y < side; y++)
        {
            for (int x = 0; x < side; x++)
            {
                int i = y * side + x;
                uvs[i] = new Vector2((float)x / cells, (float)y / cells);
                verts[i] = new Vector3(0.5f - uvs[i].x, uvs[i].y - 0.5f, 0f);
                normals[i] = Vector3.forward;
            }
        }
        var tris = new int[cells * cells * 6];
        int t = 0;
        for (int y = 0; y < cells; y++)
        {
            for (int x = 0; x < cells; x++)
            {
                int i = y * side + x;
                tris[t++] = i; tris[t++] = i + side; tris[t++] = i + side + 1;
                tris[t++] = i; tris[t++] = i + side + 1; tris[t++] = i + 1;
            }
        }
        var mesh = new Mesh { name = name, vertices = verts, normals = normals, uv = uvs, triangles = tris };
        mesh.RecalculateBounds();
        mesh.RecalculateTangents();
        var root = new GameObject(name);
        root.AddComponent<MeshFilter>().sharedMesh = mesh;
        root.AddComponent<MeshRenderer>().sharedMaterial = QuadMeshFactory.BuildMaterial();
        root.AddComponent<MeshCollider>().sharedMesh = mesh;
        return root;
    }
}
