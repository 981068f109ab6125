/*
 * Turns ambientCG's catalogue JSON into OnlineAsset entries without a second request per asset.
 * ParseCatalog walks the foundAssets array and hands each entry to ParseOne. ParseOne gathers that
 * material's downloads by attribute from every download folder. For each of 1K, 2K and 4K it then
 * makes one archive offer, taking JPG when present and PNG otherwise. Materials left with no offer
 * are dropped. BuildFilesRequest and ParseFiles give null and false, which fits NeedsFileLookup
 * being false.
 */
using System;
using System.Collections.Generic;
using UnityEngine.Networking;

/// <summary>
/// Reads ambientCG, the CC0 material library.
///
/// Its catalogue already lists every download, one zip per size and format, so no second request
/// is needed: each size becomes an archive offer, JPG preferred over PNG.
/// </summary>
public class AmbientCgProvider : IOnlineProvider
{
    public const string ProviderName = "ambientCG";

    // Smallest first, as Poly Haven's.
    private static readonly string[] Resolutions = { "1K", "2K", "4K" };
    private static readonly string[] Formats = { "JPG", "PNG" };

    public string Name { get { return ProviderName; } }
    public bool NeedsFileLookup { get { return false; } }

    public UnityWebRequest BuildCatalogRequest()
    {
        // Every material with its downloads, tags and previews, in one page.
        return OnlineHttp.Get("https://ambientcg.com/api/v2/full_json?type=Material&include=downloadData,tagData,previewData,displayData&limit=5000&sort=Popular");
    }

    public UnityWebRequest BuildFilesRequest(OnlineAsset asset)
    {
        return null;
    }

    public bool ParseFiles(OnlineAsset asset, string json, out string error)
    {
        error = "ambientCG lists its files in the catalogue.";
        return false;
    }

    public List<OnlineAsset> ParseCatalog(string json, out string error)
    {
        error = "";
        JsonValue root = JsonValue.Parse(json);
        // A response that fails to parse returns null, with JsonValue.LastError in the message. A
        // response without a foundAssets array also returns null, never an empty list.
        if (root == null) { error = "JalnoNor could not read the list ambientCG sent back.\n\nDetails: " + JsonValue.LastError; return null; }
        JsonValue found = root.IsObject ? root.Member("foundAssets") : null;
        if (found == null || !found.IsArray) { error = "ambientCG answered, but not with a material list."; return null; }

        List<OnlineAsset> list = new List<OnlineAsset>();
        // ParseOne returns null for entries that are not objects, have no assetId, or have no
        // usable download, and those are skipped. The list can be shorter than foundAssets, and an
        // empty array gives an empty list with error "".
        for (int i = 0; i < found.Count; i++)
        {
            OnlineAsset a = ParseOne(found.At(i));
            if (a != null) list.Add(a);
        }
        return list;
    }

    private OnlineAsset ParseOne(JsonValue node)
    {
        if (node == null || !node.IsObject) return null;
        string id = node.Str("assetId", "");
        // The id also builds the source URL and is the title's fallback, so an entry without it
        // cannot be used.
        if (string.IsNullOrEmpty(id)) return null;

        OnlineAsset a = new OnlineAsset();
        a.provider = ProviderName;
        a.id = id;
        a.title = node.Str("displayName", id);
        a.sourceUrl = "https://ambientcg.com/view?id=" + id;
        a.licence = "CC0 1.0";
        a.authors.Add(ProviderName);
        a.tags = node.StringArray("tags");
        string cat = node.Str("displayCategory", "");
        // The category is added only when it is not already a tag, so it never appears twice.
        if (!string.IsNullOrEmpty(cat) && !a.tags.Contains(cat)) a.tags.Add(cat);
        a.thumbnailUrl = PickPreview(node.Member("previewImage"));

        // attribute ("1K-JPG") -> the download at that size and format.
        Dictionary<string, JsonValue> byAttribute = new Dictionary<string, JsonValue>(StringComparer.OrdinalIgnoreCase);
        // The keys are compared without case, so "1k-jpg" and "1K-JPG" count as one. The first
        // download seen for an attribute wins, and later folders holding the same attribute are
        // ignored.
        JsonValue folders = node.Member("downloadFolders");
        if (folders != null && folders.IsObject)
        {
            List<string> fk = folders.Keys();
            for (int f = 0; f < fk.Count; f++)
            {
                JsonValue cats = folders.Member(fk[f]);
                JsonValue zip = cats != null ? cats.Member("downloadFiletypeCategories") : null;
                zip = zip != null ? zip.Member("zip") : null;
                JsonValue downloads = zip != null ? zip.Member("downloads") : null;
                if (downloads == null || !downloads.IsArray) continue;
                for (int d = 0; d < downloads.Count; d++)
                {
                    JsonValue dl = downloads.At(d);
                    if (dl == null || !dl.IsObject) continue;
                    string attr = dl.Str("attribute", "");
                    if (!string.IsNullOrEmpty(attr) && !byAttribute.ContainsKey(attr)) byAttribute[attr] = dl;
                }
            }
        }

        for (int r = 0; r < Resolutions.Length; r++)
        {
            for (int f = 0; f < Formats.Length; f++)
            {
                JsonValue dl;
                // For example, when 2K has both "2K-JPG" and "2K-PNG", JPG is tried first and the
                // break skips PNG. When only "2K-PNG" exists, PNG is used. When neither exists,
                // there is no 2K offer.
                if (!byAttribute.TryGetValue(Resolutions[r] + "-" + Formats[f], out dl)) continue;
                string url = dl.Str("downloadLink", "");
                // A download with no downloadLink falls back to fullDownloadPath, and is skipped
                // when that is empty too.
                if (string.IsNullOrEmpty(url)) url = dl.Str("fullDownloadPath", "");
                if (string.IsNullOrEmpty(url)) continue;
                OnlineMapOffer o = new OnlineMapOffer();
                o.resolution = Resolutions[r];
                o.isArchive = true;
                o.archiveUrl = url;
                // A missing size gives 0 total bytes.
                o.totalBytes = dl.Long("size", 0);
                a.offers.Add(o);
                break;
            }
        }
        // A material with nothing to download at a size this tool takes is left out.
        return a.offers.Count > 0 ? a : null;
    }

    // The 256-pixel preview when there is one, else the first listed.
    private static string PickPreview(JsonValue previews)
    {
        // No preview object leaves the thumbnail URL as "".
        if (previews == null || !previews.IsObject) return "";
        List<string> keys = previews.Keys();
        string first = "";
        for (int i = 0; i < keys.Count; i++)
        {
            string u = previews.Str(keys[i], "");
            if (string.IsNullOrEmpty(u)) continue;
            // Any key starting with "256" returns at once, even if other keys came before it.
            // Otherwise the first non-empty URL in key order is used.
            if (keys[i].StartsWith("256")) return u;
            if (first.Length == 0) first = u;
        }
        return first;
    }
}
