/*
 * Reacts to the seeder's OnSeeded event by running the PBR view cascade, telling the base material
 * controller about the change and posting a status message. Initialize must be called to
 * subscribe, and OnDestroy unsubscribes.
 */
using JalnoNor.PBR;
using UnityEngine;
public class ImportedPbrViewActivator : MonoBehaviour
{
    public ImportedPbrChannelSeeder seeder;
    public PbrViewCascade cascade;
    public StatusBarController statusBar;
    public SubmeshBaseMaterialController baseMaterial;

    public bool activateOnImport = true;

    public string lastNote = "";

    public void Initialize(ImportedPbrChannelSeeder channelSeeder, PbrViewCascade viewCascade)
    {
        seeder = channelSeeder;
        cascade = viewCascade;
        if (seeder != null) seeder.OnSeeded += HandleSeeded;
    }

    void OnDestroy()
    {
        if (seeder != null) seeder.OnSeeded -= HandleSeeded;
    }

    void HandleSeeded()
    {
        // Cleared first, so it stays empty when activation is off or no cascade is set.
        lastNote = "";
        if (!activateOnImport || cascade == null) return;
        lastNote = cascade.Run();
        if (baseMaterial != null) baseMaterial.RaiseChanged();
        if (statusBar == null) return;
        // One channel reads "(1 channel)", three read "(3 channels)"; the cascade note is appended
        // after a space only when non-empty.
        string lead = seeder != null && seeder.lastSeededChannels > 0
            ? "This model brought its own PBR maps (" + seeder.lastSeededChannels + " channel" + (seeder.lastSeededChannels == 1 ? "" : "s") + ")."
            : "This model brought its own PBR maps.";
        statusBar.SetStatus(string.IsNullOrEmpty(lastNote) ? lead : lead + " " + lastNote);
    }
}
