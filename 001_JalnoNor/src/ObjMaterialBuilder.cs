using System.Collections.Generic;
using System.IO;
using UnityEngine;

// Reads the .mtl libraries of a Fast OBJ import: the diffuse color (Kd) and the diffuse
// texture (map_Kd and its common aliases) of each material.
public static class ObjMtlLibrary
{
    const string LogPrefix = "[ObjMtlLibrary]";

    public static Dictionary<string, ObjMtlMaterial> Load(List<string> mtlPaths, string objDirectory)
    {
        // Exact case is tried first, and Find supplies the case-insensitive fallback.
        var library = new Dictionary<string, ObjMtlMaterial>(System.StringComparer.Ordinal);
        if (mtlPaths == null) return library;

        for (int i = 0; i < mtlPaths.Count; i++)
        {
            // A library that fails to read is logged and skipped, so the other libraries still
            // load.
            try { ReadOne(mtlPaths[i], objDirectory, library); }
            catch (System.Exception e)
            {
                Debug.LogWarning($"{LogPrefix} Could not read {mtlPaths[i]}: {e.Message}");
            }
        }
        return library;
    }

    public static ObjMtlMaterial Find(Dictionary<string, ObjMtlMaterial> library, string name)
    {
        if (library == null || string.IsNullOrEmpty(name)) return null;
        if (library.TryGetValue(name, out var found)) return found;

        // Case-insensitive fallback: exporters differ on "Material5" versus "material5", and
        // an untextured result for that reads as a broken import rather than a case mismatch.
        foreach (var kv in library)
            if (string.Equals(kv.Key, name, System.StringComparison.OrdinalIgnoreCase))
                return kv.Value;
        return null;
    }

    static void ReadOne(string mtlPath, string objDirectory,
        Dictionary<string, ObjMtlMaterial> library)
    {
        string mtlDir = Path.GetDirectoryName(mtlPath);
        ObjMtlMaterial current = null;

        using (StreamReader reader = new StreamReader(mtlPath))
        {
            string line;
            while ((line = reader.ReadLine()) != null)
            {
                line = line.Trim();
                // Whole-line comments only; a "#" later in a line is kept as data.
                if (line.Length == 0 || line[0] == '#') continue;

                if (line.StartsWith("newmtl ", System.StringComparison.Ordinal))
                {
                    current = new ObjMtlMaterial();
                    current.name = line.Substring(7).Trim();
                    // When a name is defined twice, the first definition wins; the later one is
                    // parsed but never stored.
                    if (!string.IsNullOrEmpty(current.name) && !library.ContainsKey(current.name))
                        library.Add(current.name, current);
                    continue;
                }
                // Property lines that come before any newmtl have no material to belong to.
                if (current == null) continue;

                if (line.StartsWith("Kd ", System.StringComparison.Ordinal))
                {
                    if (TryParseColor(line.Substring(3), out var color))
                    {
                        current.diffuseColor = color;
                        current.hasDiffuseColor = true;
                    }
                }
                else if (IsDiffuseTextureLine(line))
                {
                    string resolved = ObjPathResolver.Resolve(
                        mtlDir, objDirectory, ExtractTextureReference(line));
                    // A reference that cannot be resolved keeps any path found earlier for this
                    // material.
                    if (!string.IsNullOrEmpty(resolved)) current.diffuseTexturePath = resolved;
                }
            }
        }
    }

    // PBR exporters write the color texture as map_BaseColor; Wavefront tools write map_Kd.
    // Ambient (map_Ka) and specular (map_Ks) maps are not diffuse and are not matched.
    public static bool IsDiffuseTextureLine(string line) =>
        line.StartsWith("map_Kd ", System.StringComparison.Ordinal)
     || line.StartsWith("map_BaseColor ", System.StringComparison.Ordinal)
     || line.StartsWith("map_diffuse ", System.StringComparison.Ordinal)
     || line.StartsWith("map_albedo ", System.StringComparison.Ordinal);

    // Last token of the line. Options (-s 1 1 1, -o, -mm, -bm, -clamp) come before the file
    // name, so the texture is the last token.
    public static string ExtractTextureReference(string line)
    {
        string[] tokens = line.Split(new[] { ' ', '\t' }, System.StringSplitOptions.RemoveEmptyEntries);
        // A keyword with no file name gives null.
        if (tokens.Length < 2) return null;
        // Paths that contain spaces are cut at the last space, and quotes only at the ends are
        // removed.
        return tokens[tokens.Length - 1].Trim().Trim('"');
    }

    public static bool TryParseColor(string text, out Color color)
    {
        // On failure the color is white, the same as the default in ObjMtlMaterial.
        color = Color.white;
        string[] parts = text.Split(new[] { ' ', '\t' }, System.StringSplitOptions.RemoveEmptyEntries);
        // Only the first three components are read; extra values are ignored.
        if (parts.Length < 3) return false;

        // The invariant culture keeps "0.8" from failing under locales that use a decimal comma.
        if (!float.TryParse(parts[0], System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out var r)) return false;
        if (!float.TryParse(parts[1], System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out var g)) return false;
        if (!float.TryParse(parts[2], System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out var b)) return false;

        color = new Color(r, g, b, 1f);
        return true;
    }
}

public class ObjMtlMaterial
{
    public string name;
    public string diffuseTexturePath;          // absolute path to the image
    public bool hasDiffuseColor;
    public Color diffuseColor = Color.white;   // Kd, kept when a model carries no texture
}
public static class ObjMaterialBuilder
{
    const string LogPrefix = "[ObjMaterialBuilder]";

    static readonly List<string> unreadableTextures = new List<string>();

    // One Material per GROUP, in group order, so submesh i of the combined mesh is drawn with
    // materials[i]. Untextured groups still get a material of their own (white, or Kd when the
    // .mtl names a color).
    public static Material[] Build(List<string> groupNames,
        Dictionary<string, ObjMtlMaterial> library, bool importTextures)
    {
        // Sized by group, so materials[i] lines up with submesh i even when a group is skipped.
        var materials = new Material[groupNames.Count];
        // Groups that share an image share one Texture2D, and a failed load is cached as null so
        // it is not retried.
        var cache = new Dictionary<string, Texture2D>();

        // This list is static and shared, so it is cleared before each build and again after the
        // summary.
        unreadableTextures.Clear();

        for (int i = 0; i < groupNames.Count; i++)
        {
            string group = groupNames[i];
            Material material = ImportedMaterialFactory.CreateWhite(
                string.IsNullOrEmpty(group) ? "FastOBJ_Default" : "FastOBJ_" + group);
            materials[i] = material;

            if (!importTextures) continue;

            ObjMtlMaterial mtl = ObjMtlLibrary.Find(library, group);
            if (mtl == null)
            {
                if (!string.IsNullOrEmpty(group))
                    Debug.LogWarning($"{LogPrefix} OBJ uses material '{group}' which no .mtl defines - imported white.");
                continue;
            }

            if (string.IsNullOrEmpty(mtl.diffuseTexturePath))
            {
                // Kd color with no texture at all: recolor this group's material.
                if (mtl.hasDiffuseColor)
                {
                    material.color = mtl.diffuseColor;
                    // Pipelines that read _BaseColor instead of the main color need this as well.
                    if (material.HasProperty("_BaseColor"))
                        material.SetColor("_BaseColor", mtl.diffuseColor);
                }
                continue;
            }

            if (!cache.TryGetValue(mtl.diffuseTexturePath, out Texture2D texture))
            {
                texture = LoadTexture(mtl.diffuseTexturePath);
                cache[mtl.diffuseTexturePath] = texture;
            }

            // A missing image still leaves a real material on its own group.
            ImportedMaterialFactory.ApplyColorTexture(material, texture);
        }

        ImageLoadAlert.Summary("Some textures in this model could not be read", unreadableTextures);
        unreadableTextures.Clear();
        return materials;
    }

    // Loads through ImageFileLoader; images it cannot decode are collected for the summary alert.
    static Texture2D LoadTexture(string texturePath)
    {
        try
        {
            var texture = ImageFileLoader.Load(texturePath, false, true);
            if (texture == null)
            {
                Debug.LogWarning($"{LogPrefix} Could not decode texture: {texturePath} - {ImageFileLoader.LastError}");
                unreadableTextures.Add(System.IO.Path.GetFileName(texturePath) + " - " + ImageFileLoader.LastError);
                return null;
            }
            // Repeat keeps UVs outside 0..1 tiling instead of smearing the edge pixels.
            texture.wrapMode = TextureWrapMode.Repeat;
            texture.filterMode = FilterMode.Bilinear;
            return texture;
        }
        catch (System.Exception e)
        {
            Debug.LogWarning($"{LogPrefix} Could not read texture {texturePath}: {e.Message}");
            // Exceptions are logged but left out of the summary alert; only decode failures are
            // listed.
            return null;
        }
    }
}

// One read of an .obj that collects the .mtl files it references, the usemtl names in file
// order and the vertex count of every face line.
public class ObjMtlReferences
{
    const string LogPrefix = "[ObjMtlReferences]";

    public List<string> mtlPaths = new List<string>();
    public List<string> usemtlNames = new List<string>();
    // Vertices-per-face for every face line with at least three vertices.
    public List<int> faceSizes = new List<int>();
    // Faces with more than three vertices.
    public int polygonFaceCount;

    // One usemtl = one part; more than one makes the model multi-material.
    public bool IsMultiMaterial => usemtlNames.Count > 1;

    /// <summary>
    /// Never throws: on an error it returns whatever was collected before the error, and logs it.
    /// </summary>
    public static ObjMtlReferences Scan(string objPath, bool resolveMtlFiles)
    {
        var result = new ObjMtlReferences();
        try
        {
            string directory = System.IO.Path.GetDirectoryName(objPath);

            using (StreamReader reader = new StreamReader(objPath))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    line = line.Trim();
                    if (line.Length == 0 || line[0] == '#') continue;

                    // Only "f" followed by whitespace is a face line.
                    if (line[0] == 'f' && line.Length > 1 && (line[1] == ' ' || line[1] == '\t'))
                    {
                        int corners = CountTokens(line, 1);
                        // Lines with fewer than three corners are not recorded, so faceSizes holds
                        // real faces only.
                        if (corners < 3) continue;
                        result.faceSizes.Add(corners);
                        if (corners > 3) result.polygonFaceCount++;
                        continue;
                    }

                    if (resolveMtlFiles && line.StartsWith("mtllib ", System.StringComparison.Ordinal))
                    {
                        // MTLLIB may name several files on one line
                        string[] names = line.Substring(7).Trim().Split(new[] { ' ' }, System.StringSplitOptions.RemoveEmptyEntries);
                        for (int i = 0; i < names.Length; i++)
                        {
                            // Both directory arguments are the .obj's folder, because mtllib is
                            // relative to the .obj itself.
                            string resolved = ObjPathResolver.Resolve(directory, directory, names[i]);
                            // A library named twice is read only once.
                            if (!string.IsNullOrEmpty(resolved) && !result.mtlPaths.Contains(resolved))
                                result.mtlPaths.Add(resolved);
                        }
                    }
                    else if (line.StartsWith("usemtl ", System.StringComparison.Ordinal))
                    {
                        string name = line.Substring(7).Trim();
                        // Names are kept unique in first-use order, so a usemtl that comes back
                        // later adds no new part.
                        if (!string.IsNullOrEmpty(name) && !result.usemtlNames.Contains(name))
                            result.usemtlNames.Add(name);
                    }
                }
            }

            // No usable mtllib but .mtl files beside the .obj: use those.
            if (resolveMtlFiles && result.mtlPaths.Count == 0 && !string.IsNullOrEmpty(directory)
                && System.IO.Directory.Exists(directory))
            {
                foreach (string sibling in System.IO.Directory.GetFiles(directory, "*.mtl"))
                    result.mtlPaths.Add(sibling);
            }
        }
        catch (System.Exception e)
        {
            Debug.LogWarning($"{LogPrefix} Could not scan {objPath}: {e.Message}");
        }
        return result;
    }

    // Whitespace-separated tokens from start index, for "f 1 2 3 4" style lines. Runs of spaces
    // and tabs count as one separator.
    static int CountTokens(string line, int start)
    {
        int tokens = 0;
        bool inToken = false;
        for (int i = start; i < line.Length; i++)
        {
            char ch = line[i];
            bool separator = ch == ' ' || ch == '\t';
            // "f  1\t2 3" counts 3: only a start of a token adds to the count.
            if (!separator && !inToken) tokens++;
            inToken = !separator;
        }
        return tokens;
    }
}
