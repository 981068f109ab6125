/*
 * Adapts the Poly Haven web API to IOnlineProvider in two rounds. BuildCatalogRequest fetches the
 * whole texture list, and ParseCatalog turns it into OnlineAsset entries through ParseOne. For one
 * chosen asset, BuildFilesRequest fetches its file listing, and ParseFiles fills in availableMaps
 * and one OnlineMapOffer per resolution. ParseFiles drops channels that FindMapNode and
 * LooksLikeSceneFile treat as scene references, and it takes one image format per resolution
 * through PickFormat. Failures come back as user-facing text in the out parameter, with null or
 * false as the result.
 */
using System;
using System.Collections.Generic;
using JalnoNor.PBR;
using UnityEngine.Networking;

/// <summary>
/// Reads Poly Haven, the CC0 texture library.
///
/// A map that Poly Haven hands over as a scene file rather than a picture is
/// not offered; the rest of the material is.
/// </summary>
public class PolyHavenProvider : IOnlineProvider
{
    public const string ProviderName = "Poly Haven";

    // Smallest first.
    private static readonly string[] Resolutions = { "1K", "2K", "4K" };

    public string Name { get { return ProviderName; } }
    public string SiteUrl { get { return "https://polyhaven.com"; } }
    /// <summary>
    /// Catalog entries carry no map URLs, so each asset needs a second request; only ParseFiles
    /// fills in its offers.
    /// </summary>
    public bool NeedsFileLookup { get { return true; } }

    public UnityEngine.Networking.UnityWebRequest BuildCatalogRequest()
    {
        // The whole texture library in one file, with the tags and the thumbnail
        // of each asset already attached.
        return OnlineHttp.Get("https://api.polyhaven.com/assets?t=textures");
    }

    public UnityEngine.Networking.UnityWebRequest BuildFilesRequest(OnlineAsset asset)
    {
        // With no id there is no path to ask for, so the caller gets null instead of a request.
        if (asset == null || string.IsNullOrEmpty(asset.id)) return null;
        return OnlineHttp.Get("https://api.polyhaven.com/files/" + asset.id);
    }

    public List<OnlineAsset> ParseCatalog(string json, out string error)
    {
        error = "";
        JsonValue root = JsonValue.Parse(json);
        // JsonValue.LastError carries the parser's own reason, which is appended for the user.
        if (root == null) { error = "JalnoNor could not read the list Poly Haven sent back.\n\nDetails: " + JsonValue.LastError; return null; }
        if (!root.IsObject) { error = "Poly Haven answered, but not with a texture list."; return null; }

        // The assets endpoint returns a map from id to asset.
        List<OnlineAsset> list = new List<OnlineAsset>();
        // Each top-level key is an asset id, and assets come out in the order Keys() gives.
        // Entries that ParseOne rejects are skipped, so one malformed asset does not stop the
        // others from loading.
        List<string> ids = root.Keys();
        for (int i = 0; i < ids.Count; i++)
        {
            OnlineAsset a = ParseOne(ids[i], root.Member(ids[i]));
            if (a != null) list.Add(a);
        }
        return list;
    }

    private OnlineAsset ParseOne(string id, JsonValue node)
    {
        if (string.IsNullOrEmpty(id) || node == null || !node.IsObject) return null;

        OnlineAsset a = new OnlineAsset();
        a.provider = ProviderName;
        a.id = id;
        // The title falls back to the id when the asset has no name.
        a.title = node.Str("name", id);
        a.sourceUrl = "https://polyhaven.com/a/" + id;
        a.thumbnailUrl = node.Str("thumbnail_url", "");
        a.licence = "CC0 1.0";            // every Poly Haven asset, stated once

        JsonValue authors = node.Member("authors");
        if (authors != null && authors.IsObject)
        {
            List<string> names = authors.Keys();
            // Only the keys of the authors object are read as names, and their values are ignored.
            for (int i = 0; i < names.Count; i++) if (!string.IsNullOrEmpty(names[i])) a.authors.Add(names[i]);
        }
        // Keeps the credit list from ever being empty.
        if (a.authors.Count == 0) a.authors.Add(ProviderName);

        a.tags = node.StringArray("tags");

        // Categories are worth having in the same search box as the tags.
        List<string> cats = node.StringArray("categories");
        // The match is case-sensitive, so a category "Wood" is still added beside a tag "wood".
        for (int i = 0; i < cats.Count; i++) if (!a.tags.Contains(cats[i])) a.tags.Add(cats[i]);

        return a;
    }

    public bool ParseFiles(OnlineAsset asset, string json, out string error)
    {
        error = "";
        if (asset == null) { error = "No material was selected."; return false; }

        JsonValue root = JsonValue.Parse(json);
        if (root == null || !root.IsObject) { error = "JalnoNor could not read the file list for " + asset.title + ".\n\nDetails: " + JsonValue.LastError; return false; }

        // maps[resolution][channel] = url, and the size of the lot per resolution.
        Dictionary<string, Dictionary<PaintChannel, string>> maps = new Dictionary<string, Dictionary<PaintChannel, string>>();
        Dictionary<string, long> sizes = new Dictionary<string, long>();
        List<PaintChannel> present = new List<PaintChannel>();

        // A channel counts as present when at least one resolution gives it a usable URL, even if
        // the other resolutions lack it.
        for (int ci = 0; ci < OnlineMapNames.All.Length; ci++)
        {
            PaintChannel ch = OnlineMapNames.All[ci];
            JsonValue channelNode = FindMapNode(root, ch);
            if (channelNode == null) continue;

            bool inAny = false;

            for (int ri = 0; ri < Resolutions.Length; ri++)
            {
                string res = Resolutions[ri];
                JsonValue resNode = channelNode.MemberIgnoreCase(res);
                if (resNode == null || !resNode.IsObject) continue;

                long bytes;
                string url = PickFormat(resNode, out bytes);
                if (string.IsNullOrEmpty(url)) continue;

                // Each resolution's map and running size are created on first use, so resolutions
                // with no usable map never appear.
                if (!maps.ContainsKey(res))
                {
                    maps[res] = new Dictionary<PaintChannel, string>();
                    sizes[res] = 0;
                }
                maps[res][ch] = url;
                // For example, a 3 MB albedo and a 4 MB normal at 2K make the 2K offer 7 MB. A
                // missing size adds 0.
                sizes[res] += bytes;          // the lot, not each map

                inAny = true;
            }

            if (inAny && !present.Contains(ch)) present.Add(ch);
        }

        if (present.Count == 0) { error = asset.title + " has no maps JalnoNor can use."; return false; }

        // Offers follow Resolutions, smallest first. An offer can hold fewer channels than
        // availableMaps, for example when a channel exists only at 4K.
        asset.availableMaps = OnlineMapNames.InCanonicalOrder(present);
        asset.offers = new List<OnlineMapOffer>();
        for (int i = 0; i < Resolutions.Length; i++)
        {
            string res = Resolutions[i];
            if (!maps.ContainsKey(res)) continue;
            OnlineMapOffer o = new OnlineMapOffer();
            o.resolution = res;
            o.isArchive = false;
            o.mapUrls = maps[res];
            o.totalBytes = sizes[res];
            asset.offers.Add(o);
        }

        if (asset.offers.Count == 0) { error = asset.title + " is not offered at a size JalnoNor downloads."; return false; }
        return true;
    }

    private JsonValue FindMapNode(JsonValue root, PaintChannel ch)
    {
        // Aliases are tried in order, and the first object that is not a scene file wins, so a
        // later alias is used when an earlier one is a scene reference.
        string[] keys = OnlineMapNames.PolyHavenKeys(ch);
        for (int k = 0; k < keys.Length; k++)
        {
            JsonValue v = root.MemberIgnoreCase(keys[k]);
            if (v != null && v.IsObject && !LooksLikeSceneFile(v)) return v;
        }
        return null;
    }

    private bool LooksLikeSceneFile(JsonValue node)
    {
        // Under a channel node, the first level is keyed by resolution and the second by format,
        // as ParseFiles reads it. An 'include' at either level, in any resolution, rejects the
        // whole channel.
        List<string> paths = node.Keys();
        for (int i = 0; i < paths.Count; i++)
        {
            JsonValue entry = node.Member(paths[i]);
            if (entry == null || !entry.IsObject) continue;
            if (entry.HasIgnoreCase("include")) return true;
            // One level further in - an 'include' on a child node rather than
            // on the entry itself.
            List<string> children = entry.Keys();
            for (int j = 0; j < children.Count; j++)
            {
                JsonValue child = entry.Member(children[j]);
                if (child != null && child.IsObject && child.HasIgnoreCase("include")) return true;
            }
        }
        return false;
    }

    private string PickFormat(JsonValue resNode, out long size)
    {
        size = 0;
        string[] prefs = OnlineMapNames.FormatPreference;
        // The first preferred format with a non-empty url wins, and its size defaults to 0. An
        // empty return tells ParseFiles to skip that resolution.
        for (int i = 0; i < prefs.Length; i++)
        {
            // A scene reference is not a picture and is never a download.
            JsonValue f = resNode.MemberIgnoreCase(prefs[i]);
            if (f == null || !f.IsObject || f.HasIgnoreCase("include")) continue;
            string u = f.Str("url", "");
            if (!string.IsNullOrEmpty(u)) { size = f.Long("size", 0); return u; }
        }
        return "";
    }
}
