using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

/// <summary>
/// The owner of the online material library: holds each provider's catalogue, answers search
/// queries, and owns the on/off switch for the whole feature.
///
/// Everything that touches the network flows through here, so nothing else in the scene has to
/// know there are catalogues at all - callers ask this for results and for files, and both work
/// unchanged if a third source is added.
/// </summary>
public class OnlineMaterialCatalog : MonoBehaviour
{
    /// <summary>
    /// Filled with the two default sources by Initialize only when this list is empty.
    /// </summary>
    public List<IOnlineProvider> providers = new List<IOnlineProvider>();

    // How long a fetched catalogue is trusted before the tool quietly rechecks the source. A day
    // keeps the lists current without the tool touching either site every time it opens.
    public double cacheHours = 24.0;

    // Whether the online libraries are switched on at all. Off, nothing is requested and the
    // library shows only what is installed.
    public bool enabledByUser = true;

    public bool loaded;
    public bool loading;
    public event Action OnCatalogChanged;

    /// <summary>
    /// Each provider's latest good parse, keyed by Name; assets is rebuilt from it in provider
    /// order.
    /// </summary>
    private readonly Dictionary<string, List<OnlineAsset>> buckets = new Dictionary<string, List<OnlineAsset>>();
    public List<OnlineAsset> assets = new List<OnlineAsset>();
    public Dictionary<string, string> errors = new Dictionary<string, string>();
    private int inFlight;
    private bool everLoaded;

    public void Initialize()
    {
        enabledByUser = UserPreferences.GetOnlineMaterialsEnabled(true);
        if (providers.Count == 0)
        {
            providers.Add(new AmbientCgProvider());
            providers.Add(new PolyHavenProvider());
        }
    }

    public void SetEnabled(bool on)
    {
        enabledByUser = on;
        UserPreferences.SaveOnlineMaterialsEnabled(on);
        Notify();
    }

    // Load the catalogues when asked, until a load has actually brought back materials.
    public void EnsureLoaded()
    {
        // everLoaded becomes true only when a load brought back at least one asset, so an empty or
        // failed load is retried on the next call.
        if (everLoaded || loading) return;
        Refresh();
    }

    public void Refresh()
    {
        if (loading) return;
        if (!enabledByUser)
        {
            loaded = true;
            // Turned off, the cached results are cleared and marked loaded, so turning it back on
            // fetches again.
            everLoaded = false;
            buckets.Clear();
            RebuildAssets();
            Notify();
            return;
        }

        loading = true;
        loaded = false;
        errors.Clear();

        // A snapshot fixes inFlight to the providers actually started, so each coroutine's
        // FinishProvider balances it exactly.
        List<IOnlineProvider> snapshot = new List<IOnlineProvider>();
        for (int i = 0; i < providers.Count; i++)
        {
            if (providers[i] != null) snapshot.Add(providers[i]);
        }
        inFlight = snapshot.Count;
        // With no providers, nothing would call FinishProvider to end loading, so it ends here.
        if (inFlight == 0)
        {
            loading = false;
            loaded = true;
            Notify();
            return;
        }

        for (int i = 0; i < snapshot.Count; i++) StartCoroutine(LoadProvider(snapshot[i]));
    }

    // Make sure a selected asset knows which downloads it has, then call back.
    public void EnsureFiles(OnlineAsset asset, Action<bool, string> onDone)
    {
        if (asset == null)
        {
            if (onDone != null) onDone(false, "No material was selected.");
            return;
        }
        // Offers already listed mean no request is needed, even while the feature is turned off.
        if (asset.offers != null && asset.offers.Count > 0)
        {
            if (onDone != null) onDone(true, "");
            return;
        }

        IOnlineProvider p = ProviderFor(asset.provider);
        if (p == null || p.NeedsFileLookup == false)
        {
            if (onDone != null) onDone(false, asset.title + " does not list any files JalnoNor can download.");
            return;
        }
        if (!enabledByUser)
        {
            if (onDone != null) onDone(false, "PBR Materials is turned off in Settings, so nothing was requested.");
            return;
        }

        StartCoroutine(LoadFiles(p, asset, onDone));
    }

    public IOnlineProvider ProviderFor(string name)
    {
        for (int i = 0; i < providers.Count; i++)
        {
            IOnlineProvider p = providers[i];
            if (p != null && p.Name == name) return p;
        }
        return null;
    }

    // The dialog's one question to this object: which assets match the search box and the filter.
    // An empty provider filter is "all of them"; otherwise only the named source is considered.
    public List<OnlineAsset> Search(string query, string providerFilter)
    {
        List<OnlineAsset> result = new List<OnlineAsset>();
        for (int i = 0; i < assets.Count; i++)
        {
            OnlineAsset a = assets[i];
            if (a == null) continue;
            // Matching is exact and case-sensitive against the provider's Name.
            if (!string.IsNullOrEmpty(providerFilter) && a.provider != providerFilter) continue;
            if (!a.MatchesQuery(query)) continue;
            result.Add(a);
        }
        return result;
    }

    public int CountFor(string providerName)
    {
        List<OnlineAsset> has;
        if (!buckets.TryGetValue(providerName, out has)) return 0;
        return has.Count;
    }

    public string ErrorFor(string providerName)
    {
        string has;
        if (!errors.TryGetValue(providerName, out has)) return "";
        return has;
    }

    // One line of plain words saying what is actually there.
    public string StatusLine()
    {
        if (!enabledByUser) return "PBR Materials is turned off (Settings > PBR MATERIALS). Nothing has been requested.";
        if (loading) return "Looking up materials...";
        if (!loaded) return "Not loaded yet.";

        List<string> have = new List<string>();
        List<string> broke = new List<string>();
        for (int i = 0; i < providers.Count; i++)
        {
            IOnlineProvider p = providers[i];
            if (p == null) continue;
            if (string.IsNullOrEmpty(ErrorFor(p.Name))) have.Add(p.Name + " " + CountFor(p.Name));
            else broke.Add(p.Name);
        }
        string line = have.Count > 0 ? string.Join(", ", have.ToArray()) : "";
        if (broke.Count > 0)
        {
            string which = string.Join(" and ", broke.ToArray());
            line += (string.IsNullOrEmpty(line) ? "" : ".  ") + which + " could not be reached, so those materials are missing.";
        }
        if (string.IsNullOrEmpty(line)) line = "No materials found.";
        return line;
    }

    private IEnumerator LoadProvider(IOnlineProvider p)
    {
        // A recent copy of the catalogue is used as-is - the lists change daily, not by the second.
        // The request only goes out when the copy has gone stale.
        string cachePath = OnlineMaterialPaths.CatalogCachePath(p.Name);
        // Cached copies at most cacheHours old are used; a cached copy that fails to parse falls
        // through to the network instead of failing.
        if (OnlineMaterialPaths.AgeHours(cachePath) <= cacheHours)
        {
            string cached = OnlineMaterialPaths.ReadText(cachePath);
            if (!string.IsNullOrEmpty(cached) && AcceptResponse(p, cached, false))
            {
                FinishProvider();
                yield break;
            }
        }

        string body = "";
        string transportError = null;
        using (UnityWebRequest req = p.BuildCatalogRequest())
        {
            if (req == null)
            {
                FailProvider(p, "JalnoNor could not build a request for " + p.Name + ".");
                FinishProvider();
                yield break;
            }
            yield return req.SendWebRequest();
            // The body is read inside the using block, before the request is disposed.
            if (OnlineHttp.Failed(req)) transportError = OnlineHttp.Describe(req, p.Name);
            else body = req.downloadHandler != null ? req.downloadHandler.text : "";
        }

        if (transportError != null)
        {
            // The site is down but an older copy is here - the library still has the materials,
            // and the error is still reported.
            string fallback = OnlineMaterialPaths.ReadText(cachePath);
            if (!string.IsNullOrEmpty(fallback))
            {
                // A stale copy is used on failure and the error is still recorded, so StatusLine
                // reports the source as unreachable even with materials shown.
                AcceptResponse(p, fallback, false);
                FailProvider(p, transportError);
                FinishProvider();
                yield break;
            }
            FailProvider(p, transportError);
            FinishProvider();
            yield break;
        }

        AcceptResponse(p, body, true);
        FinishProvider();
    }

    // Returns false when the body could not be read as a catalogue, leaving the provider as it was.
    private bool AcceptResponse(IOnlineProvider p, string body, bool fromNetwork)
    {
        string error;
        // Parse errors from a cached body are not recorded, only from the network.
        List<OnlineAsset> found = p.ParseCatalog(body, out error);
        if (found == null)
        {
            if (fromNetwork) FailProvider(p, error);
            return false;
        }

        buckets[p.Name] = found;
        RebuildAssets();
        // An empty catalogue from the network is accepted but not cached, so it cannot replace a
        // good cached copy.
        if (fromNetwork && found.Count > 0)
        {
            OnlineMaterialPaths.EnsureDirectory(OnlineMaterialPaths.RootDirectory());
            OnlineMaterialPaths.WriteText(OnlineMaterialPaths.CatalogCachePath(p.Name), body);
        }
        Notify();
        return true;
    }

    private void FailProvider(IOnlineProvider p, string message)
    {
        errors[p.Name] = string.IsNullOrEmpty(message) ? "JalnoNor could not reach " + p.Name + "." : message;
        Notify();
    }

    private void FinishProvider()
    {
        // Each provider coroutine calls this exactly once on every exit path; the last one ends
        // loading.
        inFlight--;
        if (inFlight > 0) return;
        loading = false;
        loaded = true;
        if (assets.Count > 0) everLoaded = true;
        Notify();
    }

    private void RebuildAssets()
    {
        assets.Clear();
        for (int i = 0; i < providers.Count; i++)
        {
            IOnlineProvider p = providers[i];
            if (p == null) continue;
            List<OnlineAsset> has;
            if (buckets.TryGetValue(p.Name, out has) && has != null) assets.AddRange(has);
        }
    }

    private IEnumerator LoadFiles(IOnlineProvider p, OnlineAsset asset, Action<bool, string> onDone)
    {
        string body = "";
        string transportError = null;
        using (UnityWebRequest req = p.BuildFilesRequest(asset))
        {
            if (req == null)
            {
                if (onDone != null) onDone(false, "JalnoNor could not build a request for " + asset.title + ".");
                yield break;
            }
            yield return req.SendWebRequest();
            if (OnlineHttp.Failed(req)) transportError = OnlineHttp.Describe(req, p.Name);
            else body = req.downloadHandler != null ? req.downloadHandler.text : "";
        }

        if (transportError != null)
        {
            if (onDone != null) onDone(false, transportError);
            yield break;
        }
        string error;
        // The parsed file list is stored on the asset by ParseFiles, so a later EnsureFiles
        // returns at once.
        bool ok = p.ParseFiles(asset, body, out error);
        if (onDone != null) onDone(ok, error);
    }

    private void Notify()
    {
        if (OnCatalogChanged != null) OnCatalogChanged();
    }
}
