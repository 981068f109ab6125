using System;
using System.Collections.Generic;
using UnityEngine;
using XDPaint;

/// <summary>
/// App-wide undo history spanning every texture an action touched: each recorded entry stores which
/// PaintManagers one action touched and how many StateGroups it added on each, and undoing/redoing that
/// entry rewinds/re-applies exactly those, across all those managers. Hooked in by subscribing each
/// PaintManager's StatesController.OnStateGroupAdded.
/// </summary>
public class UndoJournal : MonoBehaviour {
    public event Action<PaintManager> OnManagerTouched;
    /// <summary>
    /// The managers that the most recent UndoStep/RedoStep actually stepped. Reset at the start of
    /// every Undo/Redo.
    /// </summary>
    public List<PaintManager> lastStepManagers = new List<PaintManager>();

    /// <summary>
    /// Entries are pushed and popped at the end, so the last element is always the next one
    /// UndoStep takes.
    /// </summary>
    public List<UndoJournalEntry> undoEntries = new List<UndoJournalEntry>();      // oldest first / top last
    /// <summary>
    /// Filled only by UndoStep and emptied by every FlushPending that records a new action, so redo
    /// never survives a fresh edit.
    /// </summary>
    public List<UndoJournalEntry> redoEntries = new List<UndoJournalEntry>();
    /// <summary>
    /// Collects StateGroup counts since the last flush; replaced with a new instance rather than
    /// cleared because the old object now lives in undoEntries.
    /// </summary>
    UndoJournalEntry pendingEntry = new UndoJournalEntry();
    /// <summary>
    /// Keeps the exact delegate instance per manager, since unsubscribing needs that same reference
    /// and a fresh lambda would not match.
    /// </summary>
    Dictionary<PaintManager, Action> subscriptions = new Dictionary<PaintManager, Action>();
    /// <summary>
    /// While true, LateUpdate stops flushing, so several frames of StateGroups land in one entry.
    /// </summary>
    bool coalescing;

    /// <summary>
    /// True if the manager was stepped by the most recent UndoStep/RedoStep.
    /// </summary>
    public bool LastStepTouched(PaintManager pm) {
        if (pm == null) return false;
        for (int i = 0; i < lastStepManagers.Count; i++) {
            if (lastStepManagers[i] == pm) return true;
        }
        return false;
    }

    /// <summary>
    /// Subscribes to a PaintManager's StatesController.OnStateGroupAdded - no-op if already
    /// subscribed, or if the PaintManager has no StatesController.
    /// </summary>
    public void Register(PaintManager pm) {
        if (pm == null || subscriptions.ContainsKey(pm)) return;
        var sc = pm.StatesController as XDPaint.States.StatesController;
        if (sc == null) return;
        // Captures pm so one shared handler signature can still tell which manager fired.
        Action handler = () => HandleStateGroupAdded(pm);
        sc.OnStateGroupAdded += handler;
        subscriptions[pm] = handler;
    }
    /// <summary>
    /// Drops the subscription and any journal entries referencing this PaintManager (e.g. when its
    /// scene is closed) - a stale reference left in an entry would break a later undo/redo on it.
    /// </summary>
    public void Unregister(PaintManager pm) {
        if (pm == null) return;
        Action handler;
        if (subscriptions.TryGetValue(pm, out handler)) {
            var sc = pm.StatesController as XDPaint.States.StatesController;
            if (sc != null) sc.OnStateGroupAdded -= handler;
            subscriptions.Remove(pm);
        }
        RemoveManagerFromEntries(undoEntries, pm);
        RemoveManagerFromEntries(redoEntries, pm);
        // the pending entry must drop it too, or a later FlushPending() would keep a stale
        // reference to a PaintManager that's just been closed.
        int pidx = pendingEntry.managers.IndexOf(pm);
        // managers and counts are parallel lists, so both must drop the same index to stay
        // aligned.
        if (pidx >= 0) { pendingEntry.managers.RemoveAt(pidx); pendingEntry.counts.RemoveAt(pidx); }
    }
    /// <summary>
    /// Drops all recorded history and any in-flight pending entry.
    /// </summary>
    public void Clear() {
        undoEntries.Clear();
        redoEntries.Clear();
        // A new instance also drops any actionTag set by BeginCoalesce(string).
        pendingEntry = new UndoJournalEntry();
        lastStepManagers.Clear();
    }

    void LateUpdate() {
        // Anything still pending at the end of a frame is a complete action - flush it, unless a
        // coalescing window (BeginCoalesce/EndCoalesce) keeps accumulating across frames.
        if (!coalescing) FlushPending();
    }

    /// <summary>
    /// Starts an untagged coalescing window (see LateUpdate's comment) - pair with EndCoalesce.
    /// </summary>
    public void BeginCoalesce() { coalescing = true; }

    /// <summary>
    /// Starts a coalescing window grouped under one action tag (e.g. "greyscale"): first flushes
    /// anything already pending outside the window, then tags the resulting entry. Pair with
    /// EndCoalesce().
    /// </summary>
    public void BeginCoalesce(string actionTag) {
        // Flushes first so earlier unrelated edits don't get the tag or merge into this window.
        FlushPending();
        coalescing = true;
        // Set after the flush, because FlushPending replaces pendingEntry with an untagged one.
        pendingEntry.actionTag = actionTag;
    }

    /// <summary>
    /// Ends a coalescing window and flushes whatever accumulated as one entry immediately (without
    /// waiting for the next LateUpdate).
    /// </summary>
    public void EndCoalesce() {
        coalescing = false;
        FlushPending();
    }

    /// <summary>
    /// True if the most recently recorded action in the log has the given tag - flushing whatever's
    /// still pending first, so a just-finished coalescing window's entry gets included.
    /// </summary>
    public bool IsTopAction(string actionTag) {
        FlushPending();
        return undoEntries.Count > 0 && undoEntries[undoEntries.Count - 1].actionTag == actionTag;
    }

    void HandleStateGroupAdded(PaintManager pm) {
        pendingEntry.AddOrIncrement(pm);
        if (OnManagerTouched != null) OnManagerTouched(pm);
    }

    void RemoveManagerFromEntries(List<UndoJournalEntry> entries, PaintManager pm) {
        // Walks backwards so RemoveAt(i) doesn't shift entries still to be visited.
        for (int i = entries.Count - 1; i >= 0; i--) {
            var entry = entries[i];
            int idx = entry.managers.IndexOf(pm);
            if (idx >= 0) { entry.managers.RemoveAt(idx); entry.counts.RemoveAt(idx); }
            // An entry left with no managers would undo nothing, so it is dropped rather than kept
            // as an empty step.
            if (entry.IsEmpty) entries.RemoveAt(i);
        }
    }

    /// <summary>
    /// Records whatever's accumulated since the last flush as one completed action. Called once per
    /// frame automatically (LateUpdate) and also explicitly right before an undo step.
    /// </summary>
    public void FlushPending() {
        // Nothing recorded means no entry, so frames without edits neither add history nor clear
        // redo.
        if (pendingEntry.IsEmpty) return;
        undoEntries.Add(pendingEntry);
        redoEntries.Clear();   // a brand-new action invalidates whatever was undone-but-not-redone - the user's new edit forks the timeline
        pendingEntry = new UndoJournalEntry();
    }

    /// <summary>
    /// True if there's any real history either already-flushed (undoEntries.Count > 0) or still
    /// in-flight (pendingEntry) - i.e. calling UndoStep() would actually do something.
    /// </summary>
    public bool CanUndo() {
        return undoEntries.Count > 0 || !pendingEntry.IsEmpty;
    }

    /// <summary>
    /// True if there's anything actually undone waiting to be redone.
    /// </summary>
    public bool CanRedo() {
        return redoEntries.Count > 0;
    }

    /// <summary>
    /// Pops and undoes the most recent completed action - possibly spanning several PaintManagers at once.
    /// Skips entries whose textures are all gone rather than reporting a no-op, so one call always does
    /// something if there's anything left to undo at all. Returns false only if there's no history left.
    /// </summary>
    public bool UndoStep() {
        // Flushes first so an action still pending this frame is undone as its own entry instead
        // of being skipped.
        FlushPending();
        lastStepManagers.Clear();
        while (undoEntries.Count > 0) {
            var entry = undoEntries[undoEntries.Count - 1];
            undoEntries.RemoveAt(undoEntries.Count - 1);
            bool any = false;
            for (int i = 0; i < entry.managers.Count; i++) {
                var pm = entry.managers[i];
                // Skips managers whose texture is gone or not ready; the entry still counts if
                // another manager steps.
                if (pm == null || !pm.Initialized || pm.StatesController == null) continue;
                bool stepped = false;
                for (int j = 0; j < entry.counts[i]; j++) {
                    // Stops early if the manager's own history is shorter than the count, e.g.
                    // after its local states were trimmed.
                    if (!pm.StatesController.CanUndo()) break;
                    pm.StatesController.Undo();
                    any = true; stepped = true;
                }
                if (stepped) lastStepManagers.Add(pm);
                // Fired even when nothing stepped on this manager, so listeners refresh every
                // manager the entry names.
                if (OnManagerTouched != null) OnManagerTouched(pm);
            }
            // An entry that stepped nothing is discarded and the loop tries the next older one.
            if (any) { redoEntries.Add(entry); return true; }
        }
        return false;
    }

    /// <summary>
    /// Pops and redoes the most recently undone action - symmetric with UndoStep().
    /// </summary>
    public bool RedoStep() {
        // No flush here: a pending new action would clear redoEntries and make redo impossible.
        lastStepManagers.Clear();
        while (redoEntries.Count > 0) {
            var entry = redoEntries[redoEntries.Count - 1];
            redoEntries.RemoveAt(redoEntries.Count - 1);
            bool any = false;
            for (int i = 0; i < entry.managers.Count; i++) {
                var pm = entry.managers[i];
                if (pm == null || !pm.Initialized || pm.StatesController == null) continue;
                bool stepped = false;
                for (int j = 0; j < entry.counts[i]; j++) {
                    if (!pm.StatesController.CanRedo()) break;
                    pm.StatesController.Redo();
                    any = true; stepped = true;
                }
                if (stepped) lastStepManagers.Add(pm);
                if (OnManagerTouched != null) OnManagerTouched(pm);
            }
            // Moves the entry back onto the undo stack, keeping the pair symmetric.
            if (any) { undoEntries.Add(entry); return true; }
        }
        return false;
    }
}
