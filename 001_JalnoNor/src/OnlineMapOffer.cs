using System.Collections.Generic;
using JalnoNor.PBR;

/// <summary>
/// One size an online material is offered at: either a single archive holding every map, or one
/// URL per map.
/// </summary>
[System.Serializable]
public class OnlineMapOffer
{
    /// <summary>The size label the provider uses, e.g. "1K", "2K".</summary>
    public string resolution = "";

    /// <summary>True when the whole material comes as one zip at archiveUrl.</summary>
    public bool isArchive;

    public string archiveUrl = "";

    /// <summary>One URL per map for a per-map offer.</summary>
    public Dictionary<PaintChannel, string> mapUrls = new Dictionary<PaintChannel, string>();

    /// <summary>The whole download in bytes; 0 when the provider did not say.</summary>
    public long totalBytes;

    /// <summary>True when there is something to download: an archive URL, or one map URL or more.</summary>
    public bool IsUsable()
    {
        if (isArchive) return !string.IsNullOrEmpty(archiveUrl);
        if (mapUrls == null) return false;
        foreach (KeyValuePair<PaintChannel, string> kv in mapUrls)
        {
            if (!string.IsNullOrEmpty(kv.Value)) return true;
        }
        return false;
    }

    /// <summary>The download size in words, e.g. "12.4 MB"; "size unknown" when not given.</summary>
    public string SizeText()
    {
        if (totalBytes <= 0) return "size unknown";
        if (totalBytes < 1024L * 1024L) return (totalBytes / 1024.0).ToString("0") + " KB";
        if (totalBytes < 1024L * 1024L * 1024L) return (totalBytes / (1024.0 * 1024.0)).ToString("0.0") + " MB";
        return (totalBytes / (1024.0 * 1024.0 * 1024.0)).ToString("0.00") + " GB";
    }
}
