using System.Collections.Generic;
using XDPaint;

/// <summary>
/// One completed user action's restore records, one per PaintManager the action touched: how many
/// StateGroups it added there. Undoing this entry undoes exactly `counts[i]` StateGroups on
/// `managers[i]` for every `i`.
/// </summary>
public class UndoJournalEntry
{
    /// <summary>
    /// Parallel to counts: managers[i] pairs with counts[i], each manager at most once.
    /// </summary>
    public List<PaintManager> managers = new List<PaintManager>();
    public List<int> counts = new List<int>();

    /// <summary>
    /// Optional identity for a coalesced history entry (e.g. "greyscale"): lets callers tell
    /// what action the top of the log currently represents (see UndoJournal.IsTopAction).
    /// Null for the common single-StateGroup-per-action case.
    /// </summary>
    public string actionTag;

    /// <summary>
    /// Records one more StateGroup against `pm` - appends a fresh entry for it, or bumps the count
    /// if `pm` already has one in this same entry.
    /// </summary>
    public void AddOrIncrement(PaintManager pm)
    {
        // Linear search is fine since one action touches few managers; it also guarantees no
        // duplicate manager.
        int idx = managers.IndexOf(pm);
        if (idx >= 0) counts[idx]++;
        else { managers.Add(pm); counts.Add(1); }
    }

    public bool IsEmpty => managers.Count == 0;
}
