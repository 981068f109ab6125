/*
 * Copies PBR maps captured from an imported model into paint channels for the paint engine's
 * active paint managers. Initialize hooks the engine's events: a ready event schedules one seeding
 * pass for the next frame, and a cleared event forgets every manager handled so far. SeedNow finds
 * the captured map set for each manager's renderer and submesh, builds metallic, roughness,
 * occlusion and normal textures at that manager's canvas size, and hands each to the engine unless
 * a restore claim already owns that channel. A bit mask per manager records which channels were
 * seeded, and OnSeeded fires only when at least one channel was seeded.
 */
using System.Collections.Generic;
using JalnoNor.PBR;
using UnityEngine;
using XDPaint;
using XDPaint.Core;
public class ImportedPbrChannelSeeder : MonoBehaviour
{
    public PaintEngine paintEngine;
    public ImportedPbrMapCapture capture;
    public ChannelRestoreClaims restoreClaims;
    public bool seedEnabled = true;
    public bool logSeeding;
    public int lastSeededChannels;
    public int lastSeededSubmeshes;

    public void Initialize(PaintEngine engine, ImportedPbrMapCapture mapCapture)
    {
        paintEngine = engine;
        capture = mapCapture;
        // The saved preference replaces the inspector value, with the current field value passed
        // to the lookup.
        seedEnabled = UserPreferences.GetImportPbrMaps(seedEnabled);
        if (paintEngine != null)
        {
            paintEngine.OnPaintReady += HandlePaintReady;
            paintEngine.OnPaintCleared += HandlePaintCleared;
        }
    }

    /// <summary>
    /// Unsubscribing here stops the engine from calling handlers on a destroyed component.
    /// </summary>
    void OnDestroy()
    {
        if (paintEngine != null)
        {
            paintEngine.OnPaintReady -= HandlePaintReady;
            paintEngine.OnPaintCleared -= HandlePaintCleared;
        }
    }

    public void SetEnabled(bool on)
    {
        seedEnabled = on;
        UserPreferences.SaveImportPbrMaps(on);
    }

    /// <summary>
    /// Emptying both collections lets the next pass seed the same managers again.
    /// </summary>
    void HandlePaintCleared()
    {
        seeded.Clear();
        seededMask.Clear();
        passPending = false;
        lastSeededChannels = 0;
        lastSeededSubmeshes = 0;
    }

    /// <summary>
    /// Set while a next-frame pass is queued, so several ready events in one frame start only one
    /// coroutine.
    /// </summary>
    bool passPending;
    /// <summary>
    /// Holds managers already handled, including those with no captured maps, so later passes skip
    /// them.
    /// </summary>
    readonly HashSet<PaintManager> seeded = new HashSet<PaintManager>();
    /// <summary>
    /// Per manager, bit (1 &lt;&lt; (int)channel) is set for each channel that was seeded; an entry
    /// exists only when at least one bit is set.
    /// </summary>
    readonly Dictionary<PaintManager, int> seededMask = new Dictionary<PaintManager, int>();

    void HandlePaintReady()
    {
        if (passPending) return;
        passPending = true;
        StartCoroutine(SeedNextFrame());
    }

    System.Collections.IEnumerator SeedNextFrame()
    {
        // The flag is cleared before SeedNow runs, so a ready event raised during seeding can
        // queue another pass.
        yield return null;
        passPending = false;
        SeedNow();
    }

    public void SeedNow()
    {
        // Counters are reset before the early returns, so a skipped pass reports zero.
        lastSeededChannels = 0;
        lastSeededSubmeshes = 0;
        if (!seedEnabled || paintEngine == null || capture == null) return;
        if (capture.captured.Count == 0) return;
        if (!PbrMapRepacker.IsAvailable()) return;

        List<PaintManager> pms = paintEngine.activePaintManagers;
        for (int i = 0; i < pms.Count; i++)
        {
            PaintManager pm = pms[i];
            if (pm == null || !pm.Initialized || seeded.Contains(pm)) continue;
            Renderer rend = pm.ObjectForPainting != null ? pm.ObjectForPainting.GetComponent<Renderer>() : null;
            if (rend == null) continue;
            ImportedPbrMapSet maps = capture.Lookup(rend, pm.SubMesh);
            if (maps == null)
            {
                // Marked as handled even with nothing to seed, so the lookup is not repeated on
                // later passes.
                seeded.Add(pm);
                continue;
            }
            Vector2Int canvas = paintEngine.GetChannelCanvasSize(pm);
            // Not marked as handled, so this manager is tried again on a later pass.
            if (canvas.x <= 0 || canvas.y <= 0) continue;
            int channelsThisSubmesh = 0;
            int maskThisSubmesh = 0;
            // Any builder may return null; SeedOne then adds 0 and leaves the mask alone.
            channelsThisSubmesh += SeedOne(pm, PaintChannel.Metallic, PbrMapRepacker.BuildMetallic(maps, canvas.x, canvas.y), ref maskThisSubmesh);
            channelsThisSubmesh += SeedOne(pm, PaintChannel.Rough, PbrMapRepacker.BuildRoughness(maps, canvas.x, canvas.y), ref maskThisSubmesh);
            channelsThisSubmesh += SeedOne(pm, PaintChannel.AO, PbrMapRepacker.BuildOcclusion(maps, canvas.x, canvas.y), ref maskThisSubmesh);
            channelsThisSubmesh += SeedOne(pm, PaintChannel.Normal, PbrMapRepacker.BuildNormal(maps, canvas.x, canvas.y), ref maskThisSubmesh);
            if (maskThisSubmesh != 0) seededMask[pm] = maskThisSubmesh;
            seeded.Add(pm);
            if (channelsThisSubmesh > 0)
            {
                lastSeededChannels += channelsThisSubmesh;
                lastSeededSubmeshes++;
                if (logSeeding)
                    Debug.Log("[ImportedPbrChannelSeeder] submesh " + pm.SubMesh + " on " + rend.gameObject.name + ": seeded " + channelsThisSubmesh + " channel(s) at " + canvas.x + "x" + canvas.y + " from " + maps.layout + " layout.");
            }
        }

        if (logSeeding && lastSeededSubmeshes > 0)
            Debug.Log("[ImportedPbrChannelSeeder] seeded " + lastSeededChannels + " channel(s) across " + lastSeededSubmeshes + " submesh(es).");

        if (lastSeededChannels > 0 && OnSeeded != null) OnSeeded();
    }

    /// <summary>
    /// Returns 1 when the engine accepted the seed texture for this channel, otherwise 0. Claims
    /// are keyed by the manager's index in activePaintManagers, so an index of -1 bypasses the
    /// claim check.
    /// </summary>
    int SeedOne(PaintManager albedoPm, PaintChannel ch, Texture2D seed, ref int mask)
    {
        if (seed == null) return 0;
        if (restoreClaims != null && restoreClaims.HasAny && albedoPm != null && paintEngine != null)
        {
            int engineIndex = paintEngine.activePaintManagers.IndexOf(albedoPm);
            if (engineIndex >= 0 && restoreClaims.IsClaimed(engineIndex, ch))
            {
                // A claimed channel never uses this texture, so it is destroyed here.
                Object.Destroy(seed);
                return 0;
            }
        }
        PaintManager bpm = paintEngine.EnsureChannelManager(albedoPm, ch, seed);
        if (bpm == null) return 0;
        mask |= 1 << (int)ch;
        return 1;
    }

    public int SeededMaskFor(PaintManager albedoPm)
    {
        if (albedoPm == null) return 0;
        int mask;
        return seededMask.TryGetValue(albedoPm, out mask) ? mask : 0;
    }

    public bool ScalarBaseIsCovered(PaintManager albedoPm)
    {
        if (albedoPm == null) return false;
        int mask;
        if (!seededMask.TryGetValue(albedoPm, out mask)) return false;
        // 12 is binary 1100, so this is true when the channel with enum value 2 or 3 was seeded.
        return (mask & 12) != 0;
    }

    /// <summary>
    /// Raised at the end of SeedNow, and only when lastSeededChannels is above 0.
    /// </summary>
    public event System.Action OnSeeded;
}
