using System.Collections.Generic;
using JalnoNor.PBR;

/// <summary>
/// One material in an online catalogue (or one imported from a folder): who made it, under which
/// licence, where it lives, and the sizes it can be downloaded at.
/// </summary>
[System.Serializable]
public class OnlineAsset
{
    /// <summary>The provider's Name, e.g. "Poly Haven".</summary>
    public string provider = "";
    public string id = "";
    public string title = "";
    public string sourceUrl = "";
    public string thumbnailUrl = "";
    public string licence = "";
    public List<string> authors = new List<string>();
    public List<string> tags = new List<string>();

    /// <summary>The maps the material carries, in OnlineMapNames' order.</summary>
    public List<PaintChannel> availableMaps = new List<PaintChannel>();

    /// <summary>The sizes on offer, smallest first; empty until the provider's file list is read.</summary>
    public List<OnlineMapOffer> offers = new List<OnlineMapOffer>();

    /// <summary>The authors joined for one line, e.g. "Rob Tuytel, Greg Zaal"; the provider when none is known.</summary>
    public string AuthorLine()
    {
        List<string> names = new List<string>();
        if (authors != null)
        {
            for (int i = 0; i < authors.Count; i++) if (!string.IsNullOrEmpty(authors[i])) names.Add(authors[i]);
        }
        return names.Count > 0 ? string.Join(", ", names.ToArray()) : provider;
    }

    /// <summary>The maps the material carries in words, e.g. "Base colour, Normal, Roughness".</summary>
    public string MapListText()
    {
        List<PaintChannel> maps = availableMaps;
        if ((maps == null || maps.Count == 0) && offers != null)
        {
            maps = new List<PaintChannel>();
            for (int i = 0; i < offers.Count; i++)
            {
                if (offers[i] == null || offers[i].mapUrls == null) continue;
                foreach (PaintChannel ch in offers[i].mapUrls.Keys) if (!maps.Contains(ch)) maps.Add(ch);
            }
            maps = OnlineMapNames.InCanonicalOrder(maps);
        }
        if (maps == null || maps.Count == 0)
        {
            bool archive = offers != null && offers.Exists(o => o != null && o.isArchive);
            return archive ? "Every map the material has, in one archive" : "Listed when the material is selected";
        }
        List<string> names = new List<string>();
        for (int i = 0; i < maps.Count; i++) names.Add(OnlineMapNames.Display(maps[i]));
        return string.Join(", ", names.ToArray());
    }

    /// <summary>The offer at this size label (case ignored), or null.</summary>
    public OnlineMapOffer OfferFor(string resolution)
    {
        if (offers == null || string.IsNullOrEmpty(resolution)) return null;
        for (int i = 0; i < offers.Count; i++)
        {
            if (offers[i] != null && string.Equals(offers[i].resolution, resolution, System.StringComparison.OrdinalIgnoreCase)) return offers[i];
        }
        return null;
    }

    /// <summary>
    /// True when every word of the query is found (case ignored) in the title, id, tags, authors or
    /// provider. An empty query matches everything.
    /// </summary>
    public bool MatchesQuery(string query)
    {
        if (string.IsNullOrEmpty(query) || query.Trim().Length == 0) return true;
        System.Text.StringBuilder hay = new System.Text.StringBuilder();
        hay.Append(title).Append(' ').Append(id).Append(' ').Append(provider);
        if (tags != null) for (int i = 0; i < tags.Count; i++) hay.Append(' ').Append(tags[i]);
        if (authors != null) for (int i = 0; i < authors.Count; i++) hay.Append(' ').Append(authors[i]);
        string text = hay.ToString().ToLowerInvariant();
        string[] words = query.ToLowerInvariant().Split(new[] { ' ', '\t', ',' }, System.StringSplitOptions.RemoveEmptyEntries);
        for (int i = 0; i < words.Length; i++) if (!text.Contains(words[i])) return false;
        return true;
    }
}
