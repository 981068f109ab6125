using System.Collections.Generic;
using UnityEngine;

// Built-in reference-object presets for the Alsavan measuring mode. They are
// kept as one shared static list, so every reader uses the same source.
//
// Real-world reference lengths are in millimetres.
public static class AlsavanKnownObjects {
    public class Entry {
        public string label;
        public float lengthMm;

        public Entry(string label, float lengthMm) {
            this.label = label;
            this.lengthMm = lengthMm;
        }
    }

    /// <summary>
    /// List order defines the indices stored in AlsavanMeasurement.knownObjectIndex. Reordering or
    /// inserting entries changes what saved indices mean.
    /// </summary>
    public static readonly List<Entry> All = new List<Entry>() {
        new Entry("US Dime (17.91 mm)", 17.91f),
        new Entry("US Nickel (21.21 mm)", 21.21f),
        new Entry("US Quarter (24.26 mm)", 24.26f),
        new Entry("Credit card, long edge (85.60 mm)", 85.60f),
        new Entry("AA battery, length (50.5 mm)", 50.5f),
        new Entry("US Letter paper, long edge (279.4 mm)", 279.4f),
    };

    /// <summary>
    /// The labels are returned in the same order as All, so a dropdown index maps straight to
    /// LengthMm.
    /// </summary>
    public static List<string> Labels() {
        var labels = new List<string>();
        for (int i = 0; i < All.Count; i++) labels.Add(All[i].label);
        return labels;
    }

    // 0 if the index is out of range. AlsavanMeasurement.SetKnownObject treats
    // <= 0 as "don't overwrite knownLengthMm".
    public static float LengthMm(int index) {
        return (index >= 0 && index < All.Count) ? All[index].lengthMm : 0f;
    }
}
