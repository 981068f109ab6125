using System;
using System.Collections;
using System.IO;
using System.IO.Compression;
using UnityEngine;
using UnityEngine.Networking;

/// <summary>
/// The downloader that fetches a material from any online provider.
///
/// An offer is either one archive that holds every map, or one URL per map. This class reports
/// progress, cancels, caches what it downloads, unpacks a downloaded archive and decodes image
/// data into Texture2D objects.
///
/// <para>
/// Everything it writes lands under Application.persistentDataPath/OnlineMaterials, in the
/// folder OnlineMaterialPaths.AssetDirectory gives for the asset and resolution.
/// </para>
/// </summary>
public class OnlineMaterialDownloader : MonoBehaviour
{
    /// <summary>
    /// Set by Fetch and cleared only by Finish, Abandon or OnDisable; every exit path of a
    /// coroutine must reach one of them.
    /// </summary>
    public bool busy;

    /// <summary>Overall progress, 0..1.</summary>
    public float progress;

    /// <summary>What the panel shows next to the bar. Empty when nothing is running.</summary>
    public string status = "";

    /// <summary>Seconds before a single HTTP request gives up. Per request, not per download.</summary>
    public int timeoutSeconds = 30;

    private bool cancelRequested;
    /// <summary>
    /// Holds the set being filled so OnDisable can free its textures; cleared before the set is
    /// handed on or destroyed.
    /// </summary>
    private OnlineMaterialSet inProgress;

    public event Action OnProgressChanged;

    private void OnDisable()
    {
        // Never destroy a finished set here - it may already be in use. Only a download
        // abandoned part way through owns textures that nothing else will free.
        if (inProgress != null)
        {
            // Disabling stops coroutines without running their cleanup, so textures built so far
            // are freed here.
            inProgress.DestroyAll();
            inProgress = null;
        }

        // Resets state so the next Fetch is not refused as busy.
        busy = false;
        cancelRequested = false;
        progress = 0f;
        status = "";
    }

    /// <summary>Starts a download. One at a time - a second call while busy is refused, not queued.</summary>
    public void Fetch(OnlineAsset asset, string resolution, Action<OnlineMaterialSet> onDone, Action<string> onFail)
    {
        // Refusals go through Fail, which leaves busy, progress and status untouched for the
        // running download.
        if (busy)
        {
            Fail(onFail, "A download is already running. Wait for it, or press Cancel.");
            return;
        }
        if (asset == null)
        {
            Fail(onFail, "No material was selected.");
            return;
        }

        OnlineMapOffer offer = asset.OfferFor(resolution);
        // An offer missing or unusable at this resolution is refused before any state changes.
        if (offer == null || !offer.IsUsable())
        {
            Fail(onFail, asset.title + " is not offered at " + resolution + ".");
            return;
        }

        // Cleared here so a Cancel pressed while idle cannot stop the next download.
        cancelRequested = false;
        busy = true;
        progress = 0f;
        SetStatus("Starting " + asset.title + " at " + resolution + "...");

        // One coroutine per download; the flags set above are what keep a second one from
        // starting.
        StartCoroutine(offer.isArchive ? FetchArchive(asset, offer, onDone, onFail) : FetchSeparate(asset, offer, onDone, onFail));
    }

    /// <summary>True when this asset at this resolution already has its files on disk.</summary>
    /// <remarks>
    /// An archive offer is cached as one material.zip; a per-map offer needs every one of its maps.
    /// </remarks>
    public bool IsCached(OnlineAsset asset, string resolution)
    {
        if (asset == null || string.IsNullOrEmpty(resolution)) return false;

        OnlineMapOffer offer = asset.OfferFor(resolution);
        if (offer == null || !offer.IsUsable()) return false;

        string dir = OnlineMaterialPaths.AssetDirectory(asset.provider, asset.id, offer.resolution);
        // Only the archive's presence is checked, not whether it unpacks; a bad archive is deleted
        // when unpacking fails.
        if (offer.isArchive) return File.Exists(Path.Combine(dir, "material.zip"));

        // An offer with no map URLs never counts as cached.
        if (offer.mapUrls == null || offer.mapUrls.Count == 0) return false;

        foreach (System.Collections.Generic.KeyValuePair<JalnoNor.PBR.PaintChannel, string> kv in offer.mapUrls)
        {
            // The file name must be built exactly as FetchSeparate builds it, tag plus URL
            // extension, or cached maps are never found.
            if (!File.Exists(Path.Combine(dir, OnlineMapNames.FileTag(kv.Key) + ExtensionOf(kv.Value)))) return false;
        }
        return true;
    }

    /// <summary>True when any offered resolution of this asset is cached.</summary>
    public bool IsCachedAny(OnlineAsset asset)
    {
        if (asset == null || asset.offers == null) return false;

        for (int i = 0; i < asset.offers.Count; i++)
        {
            OnlineMapOffer offer = asset.offers[i];
            if (offer != null && IsCached(asset, offer.resolution)) return true;
        }
        return false;
    }

    /// <summary>Stops at the next request or frame boundary, whichever comes first.</summary>
    public void Cancel()
    {
        if (!busy) return;
        cancelRequested = true;
        SetStatus("Cancelling...");
    }

    /// <summary>Downloads (or reads from the cache) one archive that holds every map, then unpacks it.</summary>
    /// <remarks>
    /// Only the raw archive lands in the cache, not each decoded texture. Caching the archive
    /// is enough to skip the download on the next run.
    /// </remarks>
    private IEnumerator FetchArchive(OnlineAsset asset, OnlineMapOffer offer, Action<OnlineMaterialSet> onDone, Action<string> onFail)
    {
        string dir = OnlineMaterialPaths.AssetDirectory(asset.provider, asset.id, offer.resolution);
        string cachedZip = Path.Combine(dir, "material.zip");

        // Null means not cached or unreadable; either way the archive is downloaded again.
        byte[] zipBytes = OnlineMaterialPaths.ReadBytes(cachedZip);
        if (zipBytes == null)
        {
            SetStatus("Downloading " + asset.title + " (" + offer.SizeText() + ")...");

            using (UnityWebRequest req = OnlineHttp.Get(offer.archiveUrl, timeoutSeconds))
            {
                UnityWebRequestAsyncOperation op = req.SendWebRequest();
                while (!op.isDone)
                {
                    if (cancelRequested)
                    {
                        // Abort before Abandon so the request stops before its handle is disposed
                        // by the using block.
                        req.Abort();
                        // Passes a null set: no textures exist yet at this point.
                        Abandon(null, onFail, "Download cancelled. Nothing was changed.");
                        yield break;
                    }
                    // The download takes 0 to 0.7 of the bar; unpacking owns the rest.
                    SetProgress(req.downloadProgress * 0.7f);
                    yield return null;
                }

                if (OnlineHttp.Failed(req))
                {
                    Abandon(null, onFail, OnlineHttp.Describe(req, asset.provider));
                    yield break;
                }

                // The bytes are taken before the request is disposed at the end of the using
                // block.
                zipBytes = req.downloadHandler != null ? req.downloadHandler.data : null;
            }

            if (zipBytes == null || zipBytes.Length == 0)
            {
                Abandon(null, onFail, asset.provider + " sent back an empty file.");
                yield break;
            }

            // A download that cannot be cached still gives the user their material.
            if (OnlineMaterialPaths.EnsureDirectory(dir)) OnlineMaterialPaths.WriteBytes(cachedZip, zipBytes);
        }
        else
        {
            SetStatus("Reading " + asset.title + " from the cache...");
            // A cache hit jumps straight to where the download would have ended.
            SetProgress(0.7f);
        }

        // Checked again because a cancel may arrive between the download ending and unpacking.
        if (cancelRequested)
        {
            Abandon(null, onFail, "Download cancelled. Nothing was changed.");
            yield break;
        }

        SetStatus("Unpacking " + asset.title + "...");
        // Yields one frame so the Unpacking status is drawn before the blocking unpack.
        yield return null;

        OnlineMaterialSet set = new OnlineMaterialSet();
        set.asset = asset;
        set.resolution = offer.resolution;
        // Registered before unpacking, so disabling mid-unpack frees what was decoded.
        inProgress = set;

        string error = "";
        if (!UnpackArchive(zipBytes, set, ref error))
        {
            // A cached archive can be the thing that broke. Remove it so the next attempt
            // downloads it again instead of reading the same bad bytes forever.
            TryDelete(cachedZip);
            Abandon(set, onFail, error);
            yield break;
        }

        Finish(set, onDone, onFail);
    }

    /// <summary>Reads an archive into the set, decoding each entry that names a known map.</summary>
    private bool UnpackArchive(byte[] zipBytes, OnlineMaterialSet set, ref string error)
    {
        try
        {
            // Read-only stream over the bytes; nothing is written back to the cache.
            using (MemoryStream stream = new MemoryStream(zipBytes, writable: false))
            using (ZipArchive archive = new ZipArchive(stream, ZipArchiveMode.Read))
            {
                for (int i = 0; i < archive.Entries.Count; i++)
                {
                    ZipArchiveEntry entry = archive.Entries[i];
                    // Folder entries and empty files have zero length and are skipped.
                    if (entry == null || entry.Length <= 0) continue;

                    JalnoNor.PBR.PaintChannel channel;
                    // Entries whose names map to no known channel are ignored, so extra files in
                    // the archive are harmless.
                    if (!OnlineMapNames.AmbientCgChannelFor(entry.FullName, out channel)) continue;

                    byte[] raw = ReadEntry(entry);
                    if (raw == null)
                    {
                        error = OnlineHttp.DecodeFailure(OnlineMapNames.Display(channel), "The archive entry could not be read.");
                        return false;
                    }

                    bool linear = OnlineMapNames.DecodesLinear(channel);
                    // Passes the entry name rather than a path, so the loader can see the file's
                    // extension.
                    Texture2D tex = ImageFileLoader.LoadFromBytes(raw, entry.Name, linear, false);
                    if (tex == null)
                    {
                        error = OnlineHttp.DecodeFailure(OnlineMapNames.Display(channel), ImageFileLoader.LastError);
                        return false;
                    }

                    tex.name = set.asset.id + "_" + OnlineMapNames.FileTag(channel);
                    tex.wrapMode = TextureWrapMode.Repeat;
                    // Two entries for one channel leave the later one; Add destroys the replaced
                    // texture.
                    set.Add(channel, tex);
                }
            }
        }
        catch (Exception ex)
        {
            // Any exception while opening or iterating, such as a truncated zip, lands here.
            error = "JalnoNor downloaded the material but could not open the archive. It may have been cut short. Try again.\n\nDetails: " + ex.Message;
            return false;
        }

        // An archive with only unrecognised entries fails, and its cached copy is then deleted.
        if (set.Count == 0)
        {
            error = "That archive had no maps in it that JalnoNor could use.";
            return false;
        }

        return true;
    }

    /// <summary>Reads one stored entry into memory. Null on any read failure.</summary>
    private byte[] ReadEntry(ZipArchiveEntry entry)
    {
        try
        {
            using (Stream stream = entry.Open())
            using (MemoryStream ms = new MemoryStream((int)entry.Length))
            {
                byte[] buffer = new byte[64 * 1024];
                int read;
                while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
                    ms.Write(buffer, 0, read);
                return ms.ToArray();
            }
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Downloads (or reads from the cache) one file per map, decoding each into the set, then
    /// hands the finished set to <paramref name="onDone"/>.
    /// </summary>
    private IEnumerator FetchSeparate(OnlineAsset asset, OnlineMapOffer offer, Action<OnlineMaterialSet> onDone, Action<string> onFail)
    {
        OnlineMaterialSet set = new OnlineMaterialSet();
        set.asset = asset;
        set.resolution = offer.resolution;
        inProgress = set;

        string dir = OnlineMaterialPaths.AssetDirectory(asset.provider, asset.id, offer.resolution);
        // Result ignored: a folder that cannot be made only means nothing is cached.
        OnlineMaterialPaths.EnsureDirectory(dir);

        System.Collections.Generic.List<JalnoNor.PBR.PaintChannel> order = new System.Collections.Generic.List<JalnoNor.PBR.PaintChannel>();
        // Walks the fixed channel order, not the dictionary, so maps arrive in the same order
        // every time and unknown keys are skipped.
        for (int i = 0; i < OnlineMapNames.All.Length; i++)
        {
            JalnoNor.PBR.PaintChannel ch = OnlineMapNames.All[i];
            if (offer.mapUrls != null && offer.mapUrls.ContainsKey(ch)) order.Add(ch);
        }

        for (int i = 0; i < order.Count; i++)
        {
            JalnoNor.PBR.PaintChannel ch = order[i];
            string url = offer.mapUrls[ch];
            string ext = ExtensionOf(url);
            string fullPath = Path.Combine(dir, OnlineMapNames.FileTag(ch) + ext);

            // Each map gets an equal slice of the bar; with 4 maps the third runs from 0.5 to
            // 0.75.
            float slotStart = (float)i / order.Count;
            float slotSpan = 1f / order.Count;

            byte[] bytes = OnlineMaterialPaths.ReadBytes(fullPath);
            if (bytes == null)
            {
                SetStatus("Downloading " + OnlineMapNames.Display(ch) + " (" + (i + 1) + " of " + order.Count + ")...");

                using (UnityWebRequest req = OnlineHttp.Get(url, timeoutSeconds))
                {
                    UnityWebRequestAsyncOperation op = req.SendWebRequest();
                    while (!op.isDone)
                    {
                        if (cancelRequested)
                        {
                            req.Abort();
                            Abandon(set, onFail, "Download cancelled. Nothing was changed.");
                            yield break;
                        }
                        // The download fills 80% of its slice; the jump to the slice's end marks
                        // the decode.
                        SetProgress(slotStart + req.downloadProgress * slotSpan * 0.8f);
                        yield return null;
                    }

                    if (OnlineHttp.Failed(req))
                    {
                        Abandon(set, onFail, OnlineHttp.Describe(req, asset.provider));
                        yield break;
                    }

                    bytes = req.downloadHandler != null ? req.downloadHandler.data : null;
                }

                if (bytes == null || bytes.Length == 0)
                {
                    Abandon(set, onFail, asset.provider + " sent back an empty " + OnlineMapNames.Display(ch) + " map.");
                    yield break;
                }

                // A failed write is logged by WriteBytes and otherwise ignored: a download that
                // cannot be cached still gives the user their material, it just downloads again next time.
                OnlineMaterialPaths.WriteBytes(fullPath, bytes);
            }
            else
            {
                SetStatus("Reading " + OnlineMapNames.Display(ch) + " from the cache...");
            }

            // A cancel between maps stops here with the textures so far destroyed.
            if (cancelRequested)
            {
                Abandon(set, onFail, "Download cancelled. Nothing was changed.");
                yield break;
            }

            // Colour maps decode as sRGB; the data maps stay linear.
            bool linear = OnlineMapNames.DecodesLinear(ch);
            // The full path goes to the loader so it can tell the format by extension.
            Texture2D tex = ImageFileLoader.LoadFromBytes(bytes, fullPath, linear, false);
            if (tex == null)
            {
                // A cached file can be the thing that broke, not the download. Remove it so the
                // next attempt fetches it again instead of reading the same bad bytes forever.
                TryDelete(fullPath);
                Abandon(set, onFail, OnlineHttp.DecodeFailure(OnlineMapNames.Display(ch), ImageFileLoader.LastError));
                yield break;
            }

            tex.name = asset.id + "_" + OnlineMapNames.FileTag(ch);
            tex.wrapMode = TextureWrapMode.Repeat;
            set.Add(ch, tex);

            // Yields a frame per map so the panel can redraw between decodes.
            SetProgress(slotStart + slotSpan);
            yield return null;
        }

        // Only reached when the offer listed no known channels, since any decode failure has
        // already abandoned.
        if (set.Count == 0)
        {
            Abandon(set, onFail, asset.title + " had no maps JalnoNor could use.");
            yield break;
        }

        Finish(set, onDone, onFail);
    }

    // ---- Plumbing ----

    private void Finish(OnlineMaterialSet set, Action<OnlineMaterialSet> onDone, Action<string> onFail)
    {
        // A guard for callers that reach here with nothing decoded; the set is destroyed, not
        // handed over.
        if (set == null || set.Count == 0)
        {
            Abandon(set, onFail, "That material had nothing JalnoNor could use in it.");
            return;
        }

        // Cleared before onDone so the set passes to its new owner and OnDisable will not destroy
        // it.
        inProgress = null;
        busy = false;
        cancelRequested = false;
        SetProgress(1f);
        SetStatus("Downloaded " + set.asset.title + " at " + set.resolution + ".");

        // Called last, so a callback may start another Fetch.
        if (onDone != null) onDone(set);
    }

    private void Abandon(OnlineMaterialSet set, Action<string> onFail, string message)
    {
        // The set's textures are destroyed here, so a failure callback must not use them.
        if (set != null) set.DestroyAll();
        inProgress = null;

        busy = false;
        cancelRequested = false;
        SetProgress(0f);
        SetStatus("");

        if (onFail != null) onFail(message);
    }

    /// <summary>
    /// Leaves busy and progress untouched; only for refusals before a download starts.
    /// </summary>
    private void Fail(Action<string> onFail, string message)
    {
        if (onFail != null) onFail(message);
    }

    private void SetProgress(float value)
    {
        // Clamped so callers never need to bound the 0..1 value themselves.
        progress = Mathf.Clamp01(value);
        if (OnProgressChanged != null) OnProgressChanged();
    }

    private void SetStatus(string text)
    {
        status = text;
        if (OnProgressChanged != null) OnProgressChanged();
    }

    private string ExtensionOf(string url)
    {
        if (string.IsNullOrEmpty(url)) return ".png";
        int q = url.IndexOf('?');
        // The query string is dropped first, so "a.png?v=2" gives ".png".
        if (q >= 0) url = url.Substring(0, q);
        int dot = url.LastIndexOf('.');
        // Anything after the last dot longer than six characters, counting the dot, is treated as
        // no extension; ".png" is the fallback.
        if (dot < 0 || dot < url.Length - 6) return ".png";
        return url.Substring(dot);
    }

    private void TryDelete(string path)
    {
        try
        {
            if (!string.IsNullOrEmpty(path) && File.Exists(path)) File.Delete(path);
        }
        catch
        {
            // Corrupt-cache cleanup only; if it cannot be removed the next download retries it.
        }
    }
}
