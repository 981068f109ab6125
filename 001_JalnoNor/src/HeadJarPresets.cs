/*
 * Keeps a fixed table of named jar specs and only ever returns clones, so callers can edit what
 * they get without changing the table.
 */
using System.Collections.Generic;

/// <summary>Starting measurements for common jars; each call hands out fresh copies the caller may edit.</summary>
public static class HeadJarPresets
{
    private static readonly HeadJarSpec[] presets =
    {
        new HeadJarSpec("Quart Mason", 95f, 120f, 200f),
        new HeadJarSpec("Pint Mason", 76f, 90f, 200f),
        new HeadJarSpec("Half-Gallon Mason", 110f, 170f, 200f),
        new HeadJarSpec("Wide-Mouth Quart", 100f, 115f, 200f),
        new HeadJarSpec("Pickle Jar", 105f, 150f, 200f),
        new HeadJarSpec("Apothecary Jar", 130f, 160f, 180f),
        new HeadJarSpec("Custom", 95f, 120f, 200f),
    };

    public static List<HeadJarSpec> All()
    {
        List<HeadJarSpec> list = new List<HeadJarSpec>();
        // Cloning each entry keeps later edits by the caller out of the shared table.
        foreach (HeadJarSpec p in presets) list.Add(p.Clone());
        return list;
    }

    /// <summary>The preset with this name (case-insensitive), or null.</summary>
    public static HeadJarSpec ByName(string name)
    {
        if (string.IsNullOrEmpty(name)) return null;
        foreach (HeadJarSpec p in presets)
            if (string.Equals(p.name, name, System.StringComparison.OrdinalIgnoreCase)) return p.Clone();
        return null;
    }

    public static HeadJarSpec Default()
    {
        // The first entry in the table is the default.
        return presets[0].Clone();
    }
}
