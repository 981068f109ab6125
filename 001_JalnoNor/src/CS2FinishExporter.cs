using System;
using System.IO;
using System.Text;
using UnityEngine;

/// <summary>
/// Writes a finish: the Valve KeyValues .txt naming the style, colours, pattern scale, shine and
/// wear range, and beside it the pattern PNG under the same stem (styles without a texture write
/// only the .txt).
/// </summary>
public static class CS2FinishExporter
{
    /// <summary>Outcome of a write, with the message to show.</summary>
    public class Result
    {
        public bool ok;
        public string message;
        public string textPath;
        public string imagePath;
    }

    /// <summary>The default file stem: "&lt;weapon stem&gt;_finish" for a recognised weapon, "cs2_finish" otherwise.</summary>
    public static string SuggestedStem(ModelImporter importer, CS2WeaponCatalog catalog)
    {
        CS2Weapon weapon = CS2WeaponIdentity.Current(importer, catalog);
        return weapon != null ? weapon.objStem + "_finish" : "cs2_finish";
    }

    /// <summary>The pattern as PNG bytes, marked like every other exported image while the copy is unregistered.</summary>
    static byte[] EncodeMarked(Texture2D pattern)
    {
        Texture2D image = TrialWatermark.MarkedCopyIfTrial(pattern);
        byte[] png = image.EncodeToPNG();
        if (image != pattern) UnityEngine.Object.Destroy(image);
        return png;
    }

    public static Result Write(CS2FinishDefinition definition, Texture2D pattern, string dir, string stem)
    {
        Result result = new Result();
        if (definition == null || string.IsNullOrEmpty(dir) || string.IsNullOrEmpty(stem))
        {
            result.message = "Nothing to write: no finish or no file name.";
            return result;
        }
        CS2FinishStyle.Descriptor style = CS2FinishStyle.ByNumber(definition.styleNumber);
        bool withImage = style != null && style.NeedsTexture() && pattern != null;
        result.textPath = Path.Combine(dir, stem + ".txt");
        result.imagePath = withImage ? Path.Combine(dir, stem + ".png") : null;
        try
        {
            Directory.CreateDirectory(dir);
            if (withImage)
            {
                byte[] png = EncodeMarked(pattern);
                if (png == null || png.Length == 0)
                {
                    result.message = "The pattern image could not be encoded. Nothing was written.";
                    return result;
                }
                File.WriteAllBytes(result.imagePath, png);
            }
            File.WriteAllText(result.textPath, Text(definition, withImage ? stem + ".png" : null, stem));
        }
        catch (Exception ex)
        {
            result.message = "Could not write the finish to " + dir + ".\n\nDetails: " + ex.Message;
            return result;
        }
        result.ok = true;
        result.message = withImage
            ? "Finish written: " + stem + ".txt and " + stem + ".png in " + dir + "."
            : "Finish written: " + stem + ".txt in " + dir + " (this style uses no texture).";
        return result;
    }

    /// <summary>The KeyValues text of a finish.</summary>
    public static string Text(CS2FinishDefinition d, string patternFile, string name)
    {
        StringBuilder sb = new StringBuilder();
        sb.Append('"').Append(name).Append("\"\n{\n");
        Pair(sb, "style", d.styleNumber.ToString());
        if (patternFile != null) Pair(sb, "pattern", patternFile);
        for (int i = 0; i < d.colors.Length; i++)
        {
            Color32 c = d.colors[i];
            Pair(sb, "color" + i, c.r + " " + c.g + " " + c.b);
        }
        Pair(sb, "pattern_scale", KeyValuesWriter.Num(d.patternScale));
        Pair(sb, "phongexponent", d.phongExponent.ToString());
        Pair(sb, "wear_remap_min", KeyValuesWriter.Num(Mathf.Min(d.wearMin, d.wearMax)));
        Pair(sb, "wear_remap_max", KeyValuesWriter.Num(Mathf.Max(d.wearMin, d.wearMax)));
        sb.Append("}\n");
        return sb.ToString();
    }

    private static void Pair(StringBuilder sb, string key, string value)
    {
        sb.Append("\t\"").Append(key).Append("\"\t\t\"").Append(value).Append("\"\n");
    }
}
