using System.Collections.Generic;
using UnityEngine;
using XDPaint;

/// <summary>
/// Remembers what has changed since the last save, so a save can update the
/// project folder in place instead of rewriting everything.
///
/// Paint managers touched since the last save are tracked per submesh; the
/// paint mask and transparency mask are compared by their version numbers.
/// Anything that cannot be attributed to a specific submesh falls back to
/// "everything is dirty" rather than risking a save that quietly misses
/// something.
/// </summary>
public class SaveDirtySet : MonoBehaviour
{
    [Tooltip("Searched in Awake if left empty.")]
    public PaintEngine paintEngine;
    [Tooltip("Searched in Awake if left empty.")]
    public UndoJournal undoJournal;
    [Tooltip("Searched in Awake if left empty.")]
    public PaintMask paintMask;
    [Tooltip("The transparency buffer's version marker, same idea as paintMask. " +
             "Optional: if unset, the transmask always counts as dirty.")]
    public TransparencyMask transparencyMask;

    /// <summary>
    /// True until the first save. Also set again by <see cref="MarkAll"/>,
    /// which makes the next save write everything.
    /// </summary>
    public bool fullSaveNeeded = true;
    /// <summary>
    /// Why the last <see cref="MarkAll"/> happened.
    /// </summary>
    public string fullSaveReason = "nothing has been saved yet";
    /// <summary>
    /// Managers touched by paint operations since the last save, each listed
    /// once.
    /// </summary>
    public List<PaintManager> dirtyManagers = new List<PaintManager>();

    private bool subscribed;

    public void Initialize()
    {
        // The guard keeps a second call from subscribing the handlers twice.
        if (subscribed) return;
        if (undoJournal != null) undoJournal.OnManagerTouched += MarkManager;
        if (paintEngine != null)
        {
            paintEngine.OnPaintReady += HandlePaintReady;
            paintEngine.OnPaintCleared += HandlePaintCleared;
        }
        subscribed = true;
    }

    void OnDestroy()
    {
        // Unsubscribes only what Initialize subscribed.
        if (!subscribed) return;
        if (undoJournal != null) undoJournal.OnManagerTouched -= MarkManager;
        if (paintEngine != null)
        {
            paintEngine.OnPaintReady -= HandlePaintReady;
            paintEngine.OnPaintCleared -= HandlePaintCleared;
        }
        subscribed = false;
    }

    /// <summary>
    /// Starting or clearing paint can touch every submesh, so both force a full save.
    /// </summary>
    private void HandlePaintReady() { MarkAll("painting (re)started"); }
    private void HandlePaintCleared() { MarkAll("paint was cleared"); }

    /// <summary>
    /// Something changed that cannot be attributed to one submesh: the next
    /// save writes everything.
    /// </summary>
    public void MarkAll(string reason)
    {
        fullSaveNeeded = true;
        fullSaveReason = string.IsNullOrEmpty(reason) ? "unspecified" : reason;
        // The list is emptied because a full save writes every submesh anyway.
        dirtyManagers.Clear();
    }

    /// <summary>
    /// Marks the submesh <paramref name="pm"/> is the manager for. A channel
    /// manager marks the submesh at its index; any other manager leaves
    /// everything dirty instead.
    /// </summary>
    public void MarkManager(PaintManager pm)
    {
        // Once a full save is pending, per-submesh tracking is skipped; NoteSaved clears the flag.
        if (fullSaveNeeded) return; // already committed to a full save
        if (pm == null) return;
        int index = SubmeshIndexOf(pm);
        if (index >= 0)
        {
            // Contains keeps each manager listed once.
            if (!dirtyManagers.Contains(pm)) dirtyManagers.Add(pm);
            return;
        }

        // Not a submesh manager, but maybe a channel manager: mark the
        // submesh it belongs to.
        int channelFace = AlbedoSubmeshOfChannelManager(pm);
        if (channelFace >= 0)
        {
            MarkSubmesh(channelFace);
            return;
        }

        // Anything unattributed forces a full save rather than risk missing a change.
        MarkAll("a paint manager outside the submesh list was touched");
    }

    /// <summary>
    /// The submesh index a channel manager sits at in its channel's manager
    /// list, or -1 when it is in none of them.
    /// </summary>
    public int AlbedoSubmeshOfChannelManager(PaintManager pm)
    {
        if (paintEngine == null || pm == null) return -1;
        foreach (JalnoNor.PBR.PaintChannel ch in ChannelLayerManager.AllChannels)
        {
            List<PaintManager> all = paintEngine.ChannelManagers(ch);
            if (all == null) continue;
            int index = all.IndexOf(pm);
            // The position in a channel's manager list is taken to be the submesh index.
            if (index >= 0) return index;
        }
        return -1;
    }

    /// <summary>Same as <see cref="MarkManager"/> but by the engine's display index.</summary>
    public void MarkSubmesh(int index)
    {
        if (fullSaveNeeded) return;
        if (paintEngine == null)
        {
            MarkAll("no paint engine");
            return;
        }
        // A missing manager for the index forces a full save instead of being ignored.
        PaintManager pm = paintEngine.GetPaintManagerByIndex(index);
        if (pm == null)
        {
            MarkAll($"submesh {index} has no paint manager");
            return;
        }
        if (!dirtyManagers.Contains(pm)) dirtyManagers.Add(pm);
    }

    /// <summary>
    /// Whether submesh <paramref name="index"/>'s files need rewriting.
    /// Always true once a full save is needed.
    /// </summary>
    public bool IsSubmeshDirty(int index)
    {
        if (fullSaveNeeded) return true;
        // With no engine or no manager, the submesh counts as dirty so nothing is skipped.
        if (paintEngine == null) return true;
        PaintManager pm = paintEngine.GetPaintManagerByIndex(index);
        if (pm == null) return true;
        return dirtyManagers.Contains(pm);
    }

    /// <summary>True when the paint mask's version moved since the last save.</summary>
    public bool IsTapeDirty()
    {
        if (fullSaveNeeded) return true;
        // With no mask reference the mask is always rewritten.
        if (paintMask == null) return true;
        // Any change in version counts as dirty, whatever direction it moved.
        return paintMask.tapeVersion != lastSavedTapeVersion;
    }

    /// <summary>True when the transparency buffer's version moved since the last save.</summary>
    public bool IsTransMaskDirty()
    {
        if (fullSaveNeeded) return true;
        if (transparencyMask == null) return true;
        return transparencyMask.transVersion != lastSavedTransVersion;
    }

    /// <summary>
    /// False when the project folder cannot simply be updated in place:
    /// nothing was saved yet, the last save went to another location, or the
    /// submesh or layer count changed. A false here means a full save.
    /// </summary>
    public bool CanSaveIncrementally(string packagePath, int submeshCount, int layerCount)
    {
        // The path is compared case-insensitively; an empty path always forces a full save.
        if (string.IsNullOrEmpty(packagePath) ||
            !string.Equals(packagePath, lastSavedPath, System.StringComparison.OrdinalIgnoreCase))
            MarkAll("saving to a different location than last time");
        else if (submeshCount != lastSavedSubmeshCount)
            MarkAll($"the submesh count changed ({lastSavedSubmeshCount} -> " +
                    $"{submeshCount})");
        else if (layerCount != lastSavedLayerCount)
            MarkAll($"the layer count changed ({lastSavedLayerCount} -> " +
                    $"{layerCount})");
        // The result reads fullSaveNeeded, so an earlier MarkAll also makes it false even when all
        // three checks match.
        return !fullSaveNeeded;
    }

    /// <summary>
    /// Call only after a save completed fully. Resets every dirty flag and
    /// records what this save covered, so the next one can be incremental.
    /// </summary>
    public void NoteSaved(string packagePath, int submeshCount, int layerCount)
    {
        fullSaveNeeded = false;
        fullSaveReason = "";
        dirtyManagers.Clear();
        lastSavedPath = packagePath ?? "";
        lastSavedSubmeshCount = submeshCount;
        lastSavedLayerCount = layerCount;
        // -1 is stored when no mask is set; the Is*Dirty checks treat a missing mask as dirty
        // anyway.
        lastSavedTapeVersion = paintMask != null ? paintMask.tapeVersion : -1;
        lastSavedTransVersion = transparencyMask != null
            ? transparencyMask.transVersion : -1;
    }

    /// <summary>
    /// Display index of a submesh manager, or -1.
    /// </summary>
    private int SubmeshIndexOf(PaintManager pm)
    {
        if (paintEngine == null || pm == null) return -1;
        int count = paintEngine.GetSubmeshCount();
        for (int i = 0; i < count; i++)
            if (paintEngine.GetPaintManagerByIndex(i) == pm) return i;
        return -1;
    }

    // Path the last successful save wrote to.
    public string lastSavedPath = "";
    public int lastSavedSubmeshCount = -1;
    public int lastSavedLayerCount = -1;
    // Mask versions at the last successful save.
    public int lastSavedTapeVersion = -1;
    public int lastSavedTransVersion = -1;
}
