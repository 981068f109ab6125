/*
 * Renames base layer 0 of each material channel stack from "Paint" to the imported name, so
 * ChannelLayerManager treats those layers as the protected imported base. Update runs Sweep at
 * most once per sweepInterval. Sweep visits every initialised Albedo manager and each of its
 * initialised channel managers, and returns how many layers it renamed.
 */
using JalnoNor.PBR;
using UnityEngine;
using XDPaint;

/// <summary>
/// Renames channel base layers still named "Paint" to "Imported".
///
/// Runs a periodic sweep so the rename happens automatically.
/// </summary>
public class ChannelLayerMigration : UnityEngine.MonoBehaviour
{
    public PaintEngine paintEngine;
    public ChannelLayerManager channelLayers;

    public float sweepInterval = 2f;   // <= 0 disables periodic sweeping
    public const string UnmigratedBaseName = "Paint";

    public int migratedCount;
    private float nextSweep;

    private void Update()
    {
        if (sweepInterval <= 0f) return;
        // Unscaled time keeps sweeps running while timeScale is 0.
        if (Time.unscaledTime < nextSweep) return;
        nextSweep = Time.unscaledTime + sweepInterval;
        Sweep();
    }

    public int Sweep()
    {
        if (paintEngine == null || paintEngine.activePaintManagers == null) return 0;

        int renamed = 0;
        for (int i = 0; i < paintEngine.activePaintManagers.Count; i++)
        {
            PaintManager pm = paintEngine.activePaintManagers[i];
            if (pm == null || !pm.Initialized) continue;

            foreach (PaintChannel ch in ChannelLayerManager.AllChannels)
            {
                PaintManager channelPm = paintEngine.ChannelManagerFor(pm, ch);
                if (channelPm == null || !channelPm.Initialized) continue;

                var ctrl = channelPm.LayersController;
                if (ctrl == null || ctrl.Layers == null || ctrl.Layers.Count == 0) continue;

                var base0 = ctrl.Layers[0];
                if (base0 == null) continue;
                // Only the exact name "Paint" is renamed, so layers already migrated or renamed by
                // the user are left alone and repeated sweeps change nothing.
                if (base0.Name != UnmigratedBaseName) continue;

                base0.Name = ChannelLayerManager.ImportedLayerName;
                renamed++;
            }
        }

        if (renamed > 0)
        {
            // Running total across all sweeps since this component was created.
            migratedCount += renamed;
            Debug.Log("[ChannelLayerMigration] named " + renamed + " channel base layer(s) 'Imported'.");
        }
        return renamed;
    }
}
