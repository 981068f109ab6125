using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

// Writes the single .mtl and the per-material albedo images the multi-material export promises.
public static class ObjMultiMaterialMtlWriter
{
    const string LogPrefix = "[ObjMultiMaterialMtlWriter]";

    // Writes a .mtl next to the .obj with one material per name and a blank albedo PNG for each.
    // Hands back the .mtl file name, the sanitized material names and where each material's
    // albedo was written, so the exporter can overwrite it afterwards.
    public static bool WriteBlankLibrary(string objPath, List<string> rawMaterialNames,
        List<int> resolutions, out string mtlFileName, out List<string> materialNames,
        out List<string> albedoPaths)
    {
        mtlFileName = null;
        materialNames = null;
        albedoPaths = null;

        if (string.IsNullOrEmpty(objPath)) return false;

        if (rawMaterialNames == null || rawMaterialNames.Count == 0) return false;

        string directory = System.IO.Path.GetDirectoryName(objPath);
        // A bare file name has no directory, so the files go to the working directory.
        if (string.IsNullOrEmpty(directory)) directory = Directory.GetCurrentDirectory();

        string objBase = System.IO.Path.GetFileNameWithoutExtension(objPath);
        string fileBase = ObjNameSanitizer.FileBase(objBase);
        string resolvedMtlFile = fileBase + ".mtl";
        int numMaterials = rawMaterialNames.Count;

        // A single material falls back to the model's name; several fall back to the model's
        // name with a running number.
        var names = new List<string>(numMaterials);
        var albedos = new List<string>(numMaterials);
        var texPaths = new List<string>(numMaterials);
        // Separate sets, because two different material names can sanitize to the same file base.
        var usedMaterialNames = new HashSet<string>();
        var usedAlbedoBases = new HashSet<string>();

        for (int i = 0; i < numMaterials; i++)
        {
            // Fallbacks are 1-based: three materials for "bot" give bot_1, bot_2, bot_3.
            string fallback = numMaterials == 1 ? objBase : objBase + "_" + (i + 1);
            string resolved = Unique(ObjNameSanitizer.MaterialName(rawMaterialNames[i], fallback), usedMaterialNames);
            names.Add(resolved);

            // The albedo is written as PNG next to the .obj, named after the material.
            string albedoFile = Unique(ObjNameSanitizer.FileBase(resolved), usedAlbedoBases) + "_albedo.png";
            albedos.Add(albedoFile);
            texPaths.Add(System.IO.Path.Combine(directory, albedoFile));
        }

        try
        {
            StringBuilder mtlSb = new StringBuilder(160 * numMaterials);
            mtlSb.Append("# JalnoNor multi-material export\n");

            for (int i = 0; i < numMaterials; i++)
            {
                // A missing or short resolutions list falls back to 1024.
                int resolution = resolutions != null && i < resolutions.Count ? resolutions[i] : 1024;
                // Returns on the first image that fails, before the .mtl is written; blanks
                // written earlier stay on disk.
                if (!WriteBlankTexture(texPaths[i], resolution)) return false;

                mtlSb.Append("newmtl ").Append(names[i]).Append('\n');
                mtlSb.Append("Ka 0 0 0\n");
                mtlSb.Append("Kd 1 1 1\n");
                mtlSb.Append("d 1\n");
                mtlSb.Append("illum 1\n");
                // The file name only, so the .mtl stays valid if the folder is moved together with
                // the images.
                mtlSb.Append("map_Kd ").Append(albedos[i]).Append('\n');
                mtlSb.Append('\n');
            }

            File.WriteAllText(System.IO.Path.Combine(directory, resolvedMtlFile), mtlSb.ToString());
        }
        catch (System.Exception e)
        {
            Debug.LogError($"{LogPrefix} Failed to write the material library for '{objPath}': {e.Message}");
            return false;
        }

        // The out values are set only on success, so on any failure the caller sees nulls.
        mtlFileName = resolvedMtlFile;
        materialNames = names;
        albedoPaths = texPaths;
        return true;
    }

    // Returns the name, or the name with the first free "_N" suffix, and claims it.
    static string Unique(string name, HashSet<string> used)
    {
        if (!used.Contains(name)) { used.Add(name); return name; }
        // "a", "a", "a" give a, a_2, a_3.
        for (int n = 2; n < 10000; n++)
        {
            string candidate = name + "_" + n;
            if (!used.Contains(candidate)) { used.Add(candidate); return candidate; }
        }
        used.Add(name);  // only reached when every suffix is taken
        return name;
    }

    // A pure white square PNG at the material's resolution (clamped to 256..4096), so the
    // .mtl's texture slots already exist before the exporter writes the painted albedo.
    static bool WriteBlankTexture(string texPath, int resolution)
    {
        // Zero or negative becomes 1024; 100 becomes 256 and 8192 becomes 4096.
        int size = Mathf.Clamp(resolution > 0 ? resolution : 1024, 256, 4096);
        var tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
        try
        {
            var pixels = new Color32[size * size];
            var white = new Color32(255, 255, 255, 255);
            for (int p = 0; p < pixels.Length; p++) pixels[p] = white;
            tex.SetPixels32(pixels);
            tex.Apply(false, false);

            File.WriteAllBytes(texPath, tex.EncodeToPNG());
            return true;
        }
        catch (System.Exception e)
        {
            Debug.LogError($"{LogPrefix} Failed to write blank albedo '{texPath}': {e.Message}");
            return false;
        }
        finally { Object.Destroy(tex); }
    }

    // Encodes the painted albedo over the blank the library file handed out. Logs its own
    // failures.
    public static bool WriteAlbedo(string pngPath, Texture2D tex)
    {
        if (string.IsNullOrEmpty(pngPath) || tex == null) return false;
        try
        {
            File.WriteAllBytes(pngPath, tex.EncodeToPNG());
            return true;
        }
        catch (System.Exception e)
        {
            Debug.LogError($"{LogPrefix} Failed to write albedo '{pngPath}': {e.Message}");
            return false;
        }
    }
}

// Result of writing an .obj in multi-material mode.
public class ObjMultiMaterialWriteResult
{
    public string objPath;
    public string mtlPath;
    public List<string> materialNames = new List<string>();
    public List<string> albedoPaths = new List<string>();
    /// <summary>
    /// Zero when materialNames is null.
    /// </summary>
    public int PartCount => materialNames?.Count ?? 0;
}
