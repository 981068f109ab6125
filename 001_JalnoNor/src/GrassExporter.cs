using System.Globalization;
using System.IO;
using System.Text;
using JalnoNor.Grass;
using TriLibCore.SFB;
using UnityEngine;

/// <summary>
/// The single-file grass exports: the painted card texture as a PNG and the card mesh as OBJ + MTL.
/// Also holds the card composite and OBJ writing the card-set exporter shares.
/// </summary>
public class GrassExporter : MonoBehaviour
{
    public PaintEngine paintEngine;
    public LayerManager layerManager;
    public LayeredTextureExporter layeredExporter;
    public TextureExporter textureExporter;
    public GrassController grass;
    public GrassCardBuilder builder;
    public StatusBarController statusBar;

    [Tooltip("Default file name of the exports.")]
    public string fileName = "grass_card";

    /// <summary>Saves the painted card (guide and base hidden) as a PNG through a save dialog.</summary>
    public void ExportTexture()
    {
        if (!Ready()) return;
        Texture2D tex = CardComposite(paintEngine, layerManager, layeredExporter, grass.guideLayerName);
        if (tex == null)
        {
            Report("Could not composite the grass card.", true);
            return;
        }
        Color32[] px = GrassMapSet.Dilate(tex.GetPixels32(), tex.width, tex.height, 8);
        tex.SetPixels32(px);
        tex.Apply();
        textureExporter.ExportSingleTexture(tex, fileName);
        Destroy(tex);
    }

    /// <summary>Saves the card mesh as OBJ + MTL, in centimetres for Unreal and metres otherwise.</summary>
    public void ExportCardMesh()
    {
        if (!Ready() || builder.lastMesh == null) return;
        ItemWithStream item = NativeDialogs.SaveFilePanel("Export Grass Mesh",
            FolderRouter.Start(FolderPurpose.ExportModel), fileName, "obj");
        if (item == null || !item.HasData) return;
        string path = SaveFileExtension.Ensure(item.Name, "obj");
        GrassEngine engine = (GrassEngine)Mathf.Clamp(UserPreferences.GetGrassExportEngine(0), 0, 3);
        float scale = engine == GrassEngine.Unreal ? 100f : 1f;
        string stem = Path.GetFileNameWithoutExtension(path);
        if (WriteObj(builder.lastMesh, path, stem, stem + ".png", scale))
        {
            FolderRouter.RecordUse(FolderPurpose.ExportModel, path);
            Report("Grass mesh exported: " + path, false);
        }
        else
        {
            Report("Could not write " + path + ".", true);
        }
    }

    /// <summary>
    /// The card's painted composite (first submesh) with the guide layer and the base layer
    /// hidden, so only the artist's paint and its alpha remain; layers are restored afterwards.
    /// </summary>
    public static Texture2D CardComposite(PaintEngine engine, LayerManager layers, LayeredTextureExporter exporter, string guideLayerName)
    {
        if (engine == null || layers == null || exporter == null || engine.GetSubmeshCount() == 0) return null;
        int guide = layers.FindLayerByName(guideLayerName);
        bool guideShown = guide >= 0 && layers.IsLayerVisible(guide);
        bool baseShown = layers.GetLayerCount() > 1 && layers.IsLayerVisible(0);
        if (guideShown) layers.SetLayerVisible(guide, false);
        if (baseShown) layers.SetLayerVisible(0, false);
        try
        {
            return exporter.GetSubmeshComposite(0, false);
        }
        finally
        {
            if (guideShown) layers.SetLayerVisible(guide, true);
            if (baseShown) layers.SetLayerVisible(0, true);
        }
    }

    /// <summary>
    /// Writes the mesh's first submesh as a Wavefront OBJ (right-handed: X mirrored, winding
    /// reversed) with an MTL next to it whose diffuse and alpha maps name <paramref name="textureFile"/>.
    /// </summary>
    public static bool WriteObj(Mesh mesh, string path, string materialName, string textureFile, float scale)
    {
        if (mesh == null || string.IsNullOrEmpty(path)) return false;
        CultureInfo ci = CultureInfo.InvariantCulture;
        Vector3[] v = mesh.vertices;
        Vector2[] uv = mesh.uv;
        Vector3[] n = mesh.normals;
        int[] tris = mesh.GetTriangles(0);
        bool hasUv = uv != null && uv.Length == v.Length;
        bool hasN = n != null && n.Length == v.Length;
        string mtlName = Path.GetFileNameWithoutExtension(path) + ".mtl";

        StringBuilder sb = new StringBuilder();
        sb.AppendLine("# Grass card exported by JalnoNor");
        sb.AppendLine("mtllib " + mtlName);
        sb.AppendLine("o " + materialName);
        foreach (Vector3 p in v)
            sb.AppendLine(string.Format(ci, "v {0:0.######} {1:0.######} {2:0.######}", (0f - p.x) * scale + 0f, p.y * scale + 0f, p.z * scale + 0f));
        if (hasUv) foreach (Vector2 t in uv) sb.AppendLine(string.Format(ci, "vt {0:0.######} {1:0.######}", t.x, t.y));
        if (hasN) foreach (Vector3 q in n) sb.AppendLine(string.Format(ci, "vn {0:0.####} {1:0.####} {2:0.####}", 0f - q.x, q.y + 0f, q.z + 0f));
        sb.AppendLine("usemtl " + materialName);
        for (int i = 0; i + 2 < tris.Length; i += 3)
            sb.AppendLine("f " + Corner(tris[i] + 1, hasUv, hasN) + " " + Corner(tris[i + 2] + 1, hasUv, hasN) + " " + Corner(tris[i + 1] + 1, hasUv, hasN));

        StringBuilder mtl = new StringBuilder();
        mtl.AppendLine("newmtl " + materialName);
        mtl.AppendLine("Kd 1 1 1");
        mtl.AppendLine("d 1");
        mtl.AppendLine("map_Kd " + textureFile);
        mtl.AppendLine("map_d " + textureFile);
        try
        {
            File.WriteAllText(path, sb.ToString());
            File.WriteAllText(Path.Combine(Path.GetDirectoryName(path) ?? "", mtlName), mtl.ToString());
            return true;
        }
        catch (IOException ex)
        {
            Debug.LogError("[GrassExporter] " + ex.Message);
            return false;
        }
    }

    private static string Corner(int i, bool uv, bool n)
    {
        if (uv && n) return i + "/" + i + "/" + i;
        if (n) return i + "//" + i;
        return uv ? i + "/" + i : i.ToString();
    }

    private bool Ready()
    {
        if (paintEngine == null || layerManager == null || layeredExporter == null || textureExporter == null || builder == null)
            return false;
        if (grass == null || !grass.IsGrassCardLoaded())
        {
            Report("Load a grass card first (Starters > Grass).", true);
            return false;
        }
        return true;
    }

    private void Report(string message, bool isError)
    {
        if (isError) Debug.LogWarning("[GrassExport] " + message);
        else Debug.Log("[GrassExport] " + message);
        if (statusBar != null) statusBar.SetStatus(message);
    }
}
