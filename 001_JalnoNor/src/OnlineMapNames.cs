using System;
using System.Collections.Generic;
using JalnoNor.PBR;

/// <summary>
/// The names the maps of an online material go by: what the user reads, the file tag in the cache,
/// the keys Poly Haven and the file suffixes ambientCG use, and which maps hold data rather than colour.
/// </summary>
public static class OnlineMapNames
{
    /// <summary>Every channel an online material can carry, in the order they are listed and fetched.</summary>
    public static readonly PaintChannel[] All =
    {
        PaintChannel.Albedo, PaintChannel.Normal, PaintChannel.Metallic, PaintChannel.Rough,
        PaintChannel.AO, PaintChannel.Height, PaintChannel.Opacity
    };

    /// <summary>The channels the applier seeds as channel layers; the colour map is applied on its own.</summary>
    public static readonly PaintChannel[] Seeded =
    {
        PaintChannel.Normal, PaintChannel.Metallic, PaintChannel.Rough, PaintChannel.AO, PaintChannel.Height
    };

    /// <summary>Picture formats in the order a file list is searched; scene and EXR files are never taken.</summary>
    public static readonly string[] FormatPreference = { "png", "jpg" };

    public static string Display(PaintChannel ch)
    {
        switch (ch)
        {
            case PaintChannel.Albedo: return "Base colour";
            case PaintChannel.Normal: return "Normal";
            case PaintChannel.Metallic: return "Metallic";
            case PaintChannel.Rough: return "Roughness";
            case PaintChannel.AO: return "Ambient occlusion";
            case PaintChannel.Height: return "Height";
            case PaintChannel.Opacity: return "Opacity";
        }
        return ch.ToString();
    }

    /// <summary>The name a cached map file starts with, e.g. "roughness" for roughness.png.</summary>
    public static string FileTag(PaintChannel ch)
    {
        switch (ch)
        {
            case PaintChannel.Albedo: return "albedo";
            case PaintChannel.Normal: return "normal";
            case PaintChannel.Metallic: return "metallic";
            case PaintChannel.Rough: return "roughness";
            case PaintChannel.AO: return "ao";
            case PaintChannel.Height: return "height";
            case PaintChannel.Opacity: return "opacity";
        }
        return ch.ToString().ToLowerInvariant();
    }

    /// <summary>True for data maps, which decode linear; only the colour map is sRGB.</summary>
    public static bool DecodesLinear(PaintChannel ch)
    {
        return ch != PaintChannel.Albedo;
    }

    /// <summary>The channels given, each once, in the order of All.</summary>
    public static List<PaintChannel> InCanonicalOrder(List<PaintChannel> channels)
    {
        List<PaintChannel> ordered = new List<PaintChannel>();
        if (channels == null) return ordered;
        for (int i = 0; i < All.Length; i++) if (channels.Contains(All[i])) ordered.Add(All[i]);
        return ordered;
    }

    /// <summary>The keys a Poly Haven file list may file this map under, most likely first (OpenGL normals).</summary>
    public static string[] PolyHavenKeys(PaintChannel ch)
    {
        switch (ch)
        {
            case PaintChannel.Albedo: return new[] { "Diffuse", "diff", "col", "Color" };
            case PaintChannel.Normal: return new[] { "nor_gl", "Normal" };
            case PaintChannel.Metallic: return new[] { "Metal", "metallic", "Metalness" };
            case PaintChannel.Rough: return new[] { "Rough", "Roughness" };
            case PaintChannel.AO: return new[] { "AO", "ambient_occlusion" };
            case PaintChannel.Height: return new[] { "Displacement", "disp", "Height" };
            case PaintChannel.Opacity: return new[] { "Opacity", "alpha", "Mask" };
        }
        return new string[0];
    }

    // ambientCG names each map "<id>_<size>-<format>_<Suffix>.<ext>"; DirectX normals are left for the OpenGL ones.
    private static readonly string[] AmbientSuffixes = { "Color", "NormalGL", "Metalness", "Roughness", "AmbientOcclusion", "Displacement", "Opacity" };

    /// <summary>
    /// Which channel an ambientCG archive entry holds, from the suffix of its file name, e.g.
    /// "Rock030_2K-JPG_Roughness.jpg" gives Rough. False for previews, scene files and unknown maps.
    /// </summary>
    public static bool AmbientCgChannelFor(string entryName, out PaintChannel channel)
    {
        channel = PaintChannel.Albedo;
        if (string.IsNullOrEmpty(entryName)) return false;
        string name = entryName.Replace('\\', '/');
        name = name.Substring(name.LastIndexOf('/') + 1);
        int dot = name.LastIndexOf('.');
        if (dot <= 0) return false;
        string ext = name.Substring(dot + 1).ToLowerInvariant();
        if (ext != "jpg" && ext != "jpeg" && ext != "png") return false;
        string stem = name.Substring(0, dot);
        int us = stem.LastIndexOf('_');
        if (us < 0) return false;
        string suffix = stem.Substring(us + 1);
        for (int i = 0; i < AmbientSuffixes.Length; i++)
        {
            if (string.Equals(suffix, AmbientSuffixes[i], StringComparison.OrdinalIgnoreCase))
            {
                channel = All[i];
                return true;
            }
        }
        return false;
    }
}
