using System;
using System.Collections.Generic;
using System.IO;
using TriLibCore.SFB;

/// <summary>
/// Every image format JalnoNor can open as a layer, with helpers for matching file
/// names against that list, building file-dialog filters and listing a folder's images.
/// </summary>
public static class ImageFileExtensions
{
    /// <summary>Every format JalnoNor opens in a Reference Image layer, lowercase and without a dot.</summary>
    public static readonly string[] All = new string[]
    {
        "png", "jpg", "jpeg", "webp", "tga", "tif", "tiff", "psd", "exr", "hdr", "bmp"
    };

    /// <summary>
    /// The high-dynamic-range formats: pictures whose pixels record light levels that
    /// can go far brighter than plain white.
    /// </summary>
    public static readonly string[] HighDynamicRange = new string[] { "exr", "hdr" };

    /// <summary>
    /// This has to appear in the file before AllDotted. Static field initialisers run in text
    /// order, and All must be set before this reads it.
    /// </summary>
    private static string[] BuildDotted()
    {
        string[] result = new string[All.Length];
        for (int i = 0; i < All.Length; i++) result[i] = "." + All[i];
        return result;
    }

    /// <summary>The same list with dots, built once.</summary>
    public static readonly string[] AllDotted = BuildDotted();

    /// <summary>True when the name or extension (with a dot, without, any case) is an image format JalnoNor opens.</summary>
    public static bool Matches(string pathOrExtension)
    {
        if (string.IsNullOrEmpty(pathOrExtension)) return false;
        string ext = Normalize(pathOrExtension);
        for (int i = 0; i < All.Length; i++)
        {
            if (All[i] == ext) return true;
        }
        return false;
    }

    /// <summary>True when this is an HDR format (OpenEXR or Radiance .hdr).</summary>
    public static bool IsHighDynamicRange(string pathOrExtension)
    {
        if (string.IsNullOrEmpty(pathOrExtension)) return false;
        string ext = Normalize(pathOrExtension);
        for (int i = 0; i < HighDynamicRange.Length; i++)
        {
            if (HighDynamicRange[i] == ext) return true;
        }
        return false;
    }

    /// <summary>Lower-cased extension without its dot, taken from a full path, a file name, or an extension that may or may not have kept its dot.</summary>
    public static string Normalize(string pathOrExtension)
    {
        string text = pathOrExtension.Trim();
        string ext;
        try
        {
            // The try guards the GetExtension call against invalid path characters. Any exception
            // falls back to treating the whole text as the extension.
            ext = Path.GetExtension(text);
        }
        catch (Exception)
        {
            ext = "";
        }
        // No dot in it at all (an extension given on its own): nothing was stripped.
        if (string.IsNullOrEmpty(ext)) ext = text;
        // A lone ".png" gives "png" either way. A name with several dots keeps only its last part,
        // for example "a.tar.gz" gives "gz".
        if (ext.Length > 0 && ext[0] == '.') ext = ext.Substring(1);
        return ext.ToLowerInvariant();
    }

    /// <summary>Filter list for image file dialogs: all supported images first, then everything.</summary>
    public static ExtensionFilter[] Filters()
    {
        return new ExtensionFilter[]
        {
            new ExtensionFilter("Image Files", All),
            new ExtensionFilter("All Files", new[] { "*" }),
        };
    }

    /// <summary>Same shape with a label of its own for the image entry.</summary>
    public static ExtensionFilter[] Filters(string label)
    {
        return new ExtensionFilter[]
        {
            new ExtensionFilter(label, All),
            new ExtensionFilter("All Files", new[] { "*" }),
        };
    }

    /// <summary>
    /// Every image file directly inside a folder, sorted by path ignoring case, without
    /// touching subfolders.
    /// </summary>
    public static List<string> FilesIn(string folder)
    {
        List<string> found = new List<string>();
        // A missing folder, an unreadable folder and an empty folder all give an empty list, never
        // null.
        if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder)) return found;

        string[] entries;
        try
        {
            entries = Directory.GetFiles(folder);
        }
        catch (Exception)
        {
            return found;
        }
        for (int i = 0; i < entries.Length; i++)
        {
            if (Matches(entries[i])) found.Add(entries[i]);
        }

        // The list is sorted with OrdinalIgnoreCase, so the order doesn't change with the platform
        // or the current culture.
        found.Sort(StringComparer.OrdinalIgnoreCase);
        return found;
    }
}
