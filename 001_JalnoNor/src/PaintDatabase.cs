/*
 * Reads the paint CSV from Resources with PaintCsv.Parse, turns each usable row into a PaintEntry,
 * and builds a case-insensitively sorted brand list plus per-brand line lists. Entries, Brands,
 * LinesFor and Nearest call Load first if entries is still null, and a direct call to Load
 * rebuilds everything from scratch. Nearest converts the target colour to Lab with
 * PaintColorMatch.RgbToLab and ranks the filtered entries by MatchScore.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

// Indexed, immutable view over Resources/PaintDatabase/paints.csv.
// Parsing is done once, on first access.

public class PaintDatabase : MonoBehaviour
{
    public const string ResourcePath = "PaintDatabase/paints";

    // Set once Load() has run and produced at least one entry.
    public bool loaded;

    private List<PaintEntry> entries;                 // parsed rows, read-only after Load()
    private List<string> brands;                      // sorted, unique
    private readonly Dictionary<string, List<string>> linesByBrand = new Dictionary<string, List<string>>();

    /// <summary>
    /// After a failed load, entries is an empty list rather than null, so these getters do not
    /// retry the load on every access.
    /// </summary>
    public List<PaintEntry> Entries { get { if (entries == null) Load(); return entries; } }
    public List<string> Brands { get { if (entries == null) Load(); return brands; } }

    // Populated only on a failed load, so a caller can show WHY rather than
    // just an empty grid.
    public string loadError = "";

    public List<string> LinesFor(string brand)
    {
        if (entries == null) Load();
        List<string> lines;
        // A null or unknown brand gets a new empty list. A known brand gets the stored list
        // itself. Brand keys match case-sensitively.
        return brand != null && linesByBrand.TryGetValue(brand, out lines) ? lines : new List<string>();
    }

    public void Load()
    {
        // Everything is reset first, so a second call to Load replaces the old data instead of
        // appending to it.
        entries = new List<PaintEntry>();
        brands = new List<string>();
        linesByBrand.Clear();
        loaded = false;
        loadError = "";

        TextAsset csv = Resources.Load<TextAsset>(ResourcePath);
        if (csv == null)
        {
            loadError = "Resources/" + ResourcePath + ".csv is missing";
            Debug.LogError("[PaintDatabase] " + loadError);
            return;
        }

        List<List<string>> rows = PaintCsv.Parse(csv.text);
        // The parse above is finished, so release the text asset.
        Resources.UnloadAsset(csv);
        // Header is: id,brand,line,code,pigment_name,hex,r,g,b,lab_l,lab_a,lab_b,finish
        if (rows.Count < 2 || rows[0].Count < 12)
        {
            loadError = "paints.csv header not recognized";
            Debug.LogError("[PaintDatabase] " + loadError);
            return;
        }

        HashSet<string> brandSet = new HashSet<string>();
        Dictionary<string, HashSet<string>> linesByBrandSet = new Dictionary<string, HashSet<string>>();

        for (int i = 1; i < rows.Count; i++)
        {
            List<string> f = rows[i];
            // Short rows are skipped silently. Only the first twelve columns are read, so the
            // finish column is ignored.
            if (f.Count < 12) continue;

            PaintEntry e = new PaintEntry();
            e.id = f[0];
            e.brand = f[1];
            e.line = f[2];
            e.code = f[3];
            e.name = f[4];
            e.hex = f[5];

            // g, b, L, A and B need initial values because the && chain may skip their TryParse
            // calls, and C# requires definite assignment. The first TryParse always runs, so r is
            // always assigned.
            int r, g = 0, b = 0;
            float L = 0f, A = 0f, B = 0f;
            bool ok =
                int.TryParse(f[6], out r) &&
                int.TryParse(f[7], out g) &&
                int.TryParse(f[8], out b) &&
                float.TryParse(f[9], NumberStyles.Float, CultureInfo.InvariantCulture, out L) &&
                float.TryParse(f[10], NumberStyles.Float, CultureInfo.InvariantCulture, out A) &&
                float.TryParse(f[11], NumberStyles.Float, CultureInfo.InvariantCulture, out B);
            // A row with any unparsable number is dropped entirely, not partly filled.
            if (!ok) continue;

            e.rgb = new Color32((byte)r, (byte)g, (byte)b, 255);
            e.labL = L;
            e.labA = A;
            e.labB = B;
            entries.Add(e);

            // HashSet.Add returns true only the first time a brand appears, which is when that
            // brand's line set gets created.
            if (brandSet.Add(e.brand))
            {
                linesByBrandSet[e.brand] = new HashSet<string>();
            }
            linesByBrandSet[e.brand].Add(e.line);
        }

        brands.AddRange(brandSet);
        brands.Sort(StringComparer.OrdinalIgnoreCase);
        foreach (KeyValuePair<string, HashSet<string>> kv in linesByBrandSet)
        {
            List<string> lines = new List<string>(kv.Value);
            lines.Sort(StringComparer.OrdinalIgnoreCase);
            linesByBrand[kv.Key] = lines;
        }

        // A CSV whose header is valid but whose data rows are all rejected still counts as a
        // failed load.
        loaded = entries.Count > 0;
        if (!loaded)
        {
            loadError = "paints.csv parsed to zero rows";
            Debug.LogError("[PaintDatabase] " + loadError);
        }
    }

    // Returns the N nearest entries to an RGB target using PaintColorMatch.MatchScore against
    // each entry's stored Lab.
    //
    // Entries outside the brand/line filters are skipped before any distance math.
    public List<KeyValuePair<PaintEntry, float>> Nearest(Color target, int count, string brandFilter, string lineFilter)
    {
        List<KeyValuePair<PaintEntry, float>> result = new List<KeyValuePair<PaintEntry, float>>();
        List<PaintEntry> pool = Entries;
        // The Entries getter triggers Load if nothing has loaded yet.
        if (pool.Count == 0 || count <= 0) return result;

        float L1, A1, B1;
        PaintColorMatch.RgbToLab(target, out L1, out A1, out B1);

        for (int i = 0; i < pool.Count; i++)
        {
            PaintEntry e = pool[i];
            // Filters compare brand and line by exact, case-sensitive equality. A null or empty
            // filter means no restriction.
            if (!string.IsNullOrEmpty(brandFilter) && e.brand != brandFilter) continue;
            if (!string.IsNullOrEmpty(lineFilter) && e.line != lineFilter) continue;

            float de = PaintColorMatch.MatchScore(L1, A1, B1, e.labL, e.labA, e.labB);

            // Insertion sort into the small result list: count is typically single-digit.
            int insertAt = result.Count;
            while (insertAt > 0 && result[insertAt - 1].Value > de) insertAt--;
            // The scan stops at the first smaller-or-equal score, so ties keep the earlier entry
            // first. For example, with count=3 and scores [1,2,4], a new score of 3 gives
            // insertAt=2, producing [1,2,3,4], which is then trimmed to [1,2,3]. A new score of 5
            // gives insertAt=3, so it is skipped.
            if (insertAt >= count) continue;
            result.Insert(insertAt, new KeyValuePair<PaintEntry, float>(e, de));
            if (result.Count > count) result.RemoveAt(result.Count - 1);
        }

        return result;
    }
}

// One paint row.
public class PaintEntry
{
    public string id;
    public string brand;
    public string line;
    public string code;
    public string name;
    public string hex;
    public Color32 rgb;
    public float labL;
    public float labA;
    public float labB;

    public string DisplayName()
    {
        // The code segment is left out when it is empty, which avoids a double space in the name.
        return string.IsNullOrEmpty(code) ? (brand + " " + line + " " + name) : (brand + " " + line + " " + code + " " + name);
    }
}
