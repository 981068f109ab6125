using System.Collections.Generic;
using System.IO;
using System.Text;
using JalnoNor.AssetForge;
using JalnoNor.Grass;
using TriLibCore.SFB;
using UnityEngine;

/// <summary>
/// Exports the painted grass card as a full foliage set named off one file name: the basecolor
/// with dilated edges (hard or soft alpha), and optionally normal maps in the engines' green
/// conventions, translucency, the packed AO/roughness/metallic maps, a wind weight mask, card
/// meshes (quad, crossed quads, blade fan) and a README with the import settings.
/// </summary>
public class GrassCardSetExporter : MonoBehaviour
{
    public PaintEngine paintEngine;
    public LayerManager layerManager;
    public LayeredTextureExporter layeredExporter;
    public TextureExporter textureExporter;
    public GrassController grass;
    public GrassCardBuilder builder;
    public StatusBarController statusBar;

    [Tooltip("Default stem of the exported file names.")]
    public string defaultStem = "grass_card";
    [Tooltip("Pixels the paint colour is bled out past the cutout edge.")]
    public int dilatePixels = 16;
    [Tooltip("Strength of the derived normal map.")]
    public float normalStrength = 6f;

    /// <summary>The card composite with its colour dilated into the clear pixels; null when nothing is loaded.</summary>
    public Texture2D GetDilatedComposite()
    {
        if (grass == null || !grass.IsGrassCardLoaded()) return null;
        Texture2D tex = GrassExporter.CardComposite(paintEngine, layerManager, layeredExporter, grass.guideLayerName);
        if (tex == null) return null;
        tex.SetPixels32(GrassMapSet.Dilate(tex.GetPixels32(), tex.width, tex.height, dilatePixels));
        tex.Apply();
        return tex;
    }

    /// <summary>Asks for the file name, then writes the set. False when cancelled or nothing was written.</summary>
    public bool ExportSet(GrassEngine engine, bool hardAlpha, bool normal, bool translucency, bool packedMaps,
                          bool windMask, bool cardMeshes, bool readme)
    {
        Texture2D composite = GetDilatedComposite();
        if (composite == null)
        {
            Report("Load and paint a grass card first (Starters > Grass).", true);
            return false;
        }
        ItemWithStream item = NativeDialogs.SaveFilePanel("Export Grass Card Set",
            FolderRouter.Start(FolderPurpose.ExportTexture), defaultStem, "png");
        if (item == null || !item.HasData)
        {
            Destroy(composite);
            return false;
        }
        string folder = Path.GetDirectoryName(item.Name) ?? "";
        string stem = Path.GetFileNameWithoutExtension(item.Name);
        bool ok = WriteSet(composite, folder, stem, engine, hardAlpha, normal, translucency, packedMaps, windMask, cardMeshes, readme);
        Destroy(composite);
        if (ok) FolderRouter.RecordUse(FolderPurpose.ExportTexture, item.Name);
        return ok;
    }

    /// <summary>Writes every chosen file of the set into <paramref name="folder"/>; false when any write failed.</summary>
    public bool WriteSet(Texture2D composite, string folder, string stem, GrassEngine engine, bool hardAlpha, bool normal,
                         bool translucency, bool packedMaps, bool windMask, bool cardMeshes, bool readme)
    {
        int w = composite.width, h = composite.height;
        Color32[] px = composite.GetPixels32();
        GrassEngine[] targets = GrassEnginePreset.Targets(engine);
        List<string> written = new List<string>();
        bool ok = true;

        Color32[] baseColor = (Color32[])px.Clone();
        if (hardAlpha) GrassMapSet.HardenAlpha(baseColor, GrassEnginePreset.AlphaCutoff(engine == GrassEngine.All ? GrassEngine.Unity : engine));
        ok &= Write(baseColor, w, h, folder, stem + "_BaseColor", written);

        if (normal)
        {
            bool gl = false, dx = false;
            foreach (GrassEngine t in targets)
            {
                if (GrassEnginePreset.NormalGreenUp(t)) gl = true;
                else dx = true;
            }
            if (gl) ok &= Write(GrassMapSet.Normal(px, w, h, true, normalStrength), w, h, folder, stem + "_Normal_GL", written);
            if (dx) ok &= Write(GrassMapSet.Normal(px, w, h, false, normalStrength), w, h, folder, stem + "_Normal_DX", written);
        }
        if (translucency) ok &= Write(GrassMapSet.Translucency(px, w, h), w, h, folder, stem + "_Translucency", written);
        if (packedMaps)
        {
            bool orm = false, extra = false;
            foreach (GrassEngine t in targets)
            {
                if (GrassEnginePreset.WantsOrm(t)) orm = true;
                else extra = true;
            }
            if (orm) ok &= Write(GrassMapSet.PackOrm(px, w, h), w, h, folder, stem + "_ORM", written);
            if (extra) ok &= Write(GrassMapSet.PackExtra(px, w, h), w, h, folder, stem + "_Extra", written);
        }
        if (windMask) ok &= Write(GrassMapSet.WindMask(w, h), w, h, folder, stem + "_WindMask", written);

        if (cardMeshes)
        {
            float scale = engine == GrassEngine.Unreal ? 100f : 1f;
            float cw = builder != null ? builder.cardWidth : 1f, ch = builder != null ? builder.cardHeight : 1f;
            int blades = builder != null ? builder.bladeCount : 7;
            int seed = builder != null ? builder.seed : 0;
            string tex = stem + "_BaseColor.png";
            ok &= WriteMesh(MeshBuild.MakeCrossedQuads(1, cw, ch, true), folder, stem + "_Quad", tex, scale, written);
            ok &= WriteMesh(MeshBuild.MakeCrossedQuads(3, cw, ch, true), folder, stem + "_Crossed", tex, scale, written);
            ok &= WriteMesh(MeshBuild.MakeBladeFan(blades, cw, ch, 8f, 0.1f, seed, true), folder, stem + "_BladeFan", tex, scale, written);
        }

        if (readme)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("Grass card set \"" + stem + "\" (" + w + "x" + h + ")");
            sb.AppendLine("Files: " + string.Join(", ", written.ToArray()));
            sb.AppendLine("Color spaces: BaseColor is sRGB; every other map is linear data (sRGB off).");
            sb.AppendLine();
            foreach (GrassEngine t in targets) sb.AppendLine(GrassEnginePreset.ImportNotes(t, stem, hardAlpha));
            string path = Path.Combine(folder, stem + "_README.txt");
            try
            {
                File.WriteAllText(path, sb.ToString());
                written.Add(Path.GetFileName(path));
            }
            catch (IOException ex)
            {
                Debug.LogError("[GrassCardSet] " + ex.Message);
                ok = false;
            }
        }

        Report((ok ? "Grass card set exported: " : "Grass card set partly exported: ") + written.Count + " files in " + folder, !ok);
        return ok && written.Count > 0;
    }

    private bool Write(Color32[] px, int w, int h, string folder, string name, List<string> written)
    {
        Texture2D tex = GrassMapSet.ToTexture(px, w, h, name);
        bool ok = textureExporter != null && textureExporter.WriteTextureToPath(tex, Path.Combine(folder, name + ".png"));
        Destroy(tex);
        if (ok) written.Add(name + ".png");
        return ok;
    }

    private static bool WriteMesh(Mesh mesh, string folder, string name, string textureFile, float scale, List<string> written)
    {
        bool ok = GrassExporter.WriteObj(mesh, Path.Combine(folder, name + ".obj"), name, textureFile, scale);
        Destroy(mesh);
        if (ok)
        {
            written.Add(name + ".obj");
            written.Add(name + ".mtl");
        }
        return ok;
    }

    private void Report(string message, bool isError)
    {
        if (isError) Debug.LogWarning("[GrassCardSet] " + message);
        else Debug.Log("[GrassCardSet] " + message);
        if (statusBar != null) statusBar.SetStatus(message);
    }
}
