using System.Collections.Generic;
using UnityEngine;
using XDPaint;

/// <summary>
/// Global undo/redo for transparency-mask editing only.
///
/// Each snapshot records the collective undo count of the paint managers' StatesControllers,
/// so a mask step is only taken when paint history is at the same point as when it was captured.
///
/// Node count = 1 baseline + one snapshot per user mask edit.
/// </summary>
public class TransparencyMaskHistory : MonoBehaviour
{
    /// <summary>
    /// PushState treats values below 2 as 2, so at least a baseline and one edit survive trimming.
    /// </summary>
    public int maxStates = 24;

    public TransparencyMask transparencyMask;
    public PaintEngine paintEngine;

    // Snapshots of the masks: states[k][i] is the mask texture of submesh i in snapshot k.
    public List<Texture2D[]> states = new List<Texture2D[]>();
    // paintMarks[i] = collective paint StatesController.GetUndoActionsCount() at snapshot time.
    public List<int> paintMarks = new List<int>();
    /// <summary>
    /// Position of the live snapshot in states; -1 only while there is no baseline.
    /// </summary>
    public int index = -1;

    /// <summary>
    /// Index 0 is the baseline, so undo stops there rather than at an empty list.
    /// </summary>
    public bool CanUndo { get { return index > 0; } }
    public bool CanRedo { get { return index >= 0 && index < states.Count - 1; } }

    public void Reset()
    {
        for (int i = 0; i < states.Count; i++) DestroyState(states[i]);
        states.Clear();
        paintMarks.Clear();
        index = -1;
    }

    /// <summary>
    /// A model's mask history ends with its paint (the masks are dropped with it).
    /// </summary>
    private void Start()
    {
        if (paintEngine != null) paintEngine.OnPaintCleared += Reset;
    }

    private void OnDestroy()
    {
        if (paintEngine != null) paintEngine.OnPaintCleared -= Reset;
    }

    public void CaptureBaselineIfEmpty()
    {
        if (states.Count > 0) return;
        // A null snapshot leaves history empty and index at -1.
        Texture2D[] snap = Snapshot();
        if (snap == null) return;
        states.Add(snap);
        paintMarks.Add(PaintMark());
        index = 0;
    }

    public void PushState()
    {
        if (transparencyMask == null) return;
        // Ensures the state before the first edit exists so it can be undone back to.
        CaptureBaselineIfEmpty();

        // Discard forward history when a new edit happens after undo.
        for (int i = states.Count - 1; i > index; i--)
        {
            DestroyState(states[i]);
            states.RemoveAt(i);
            // The bounds check keeps this safe if paintMarks is ever shorter than states.
            if (i < paintMarks.Count) paintMarks.RemoveAt(i);
        }

        Texture2D[] snap = Snapshot();
        if (snap == null) return;

        states.Add(snap);
        paintMarks.Add(PaintMark());
        index = states.Count - 1;

        // Dropping the oldest entries shifts everything down one, so index is decremented to keep
        // pointing at the same snapshot.
        while (states.Count > Mathf.Max(2, maxStates))
        {
            DestroyState(states[0]);
            states.RemoveAt(0);
            if (paintMarks.Count > 0) paintMarks.RemoveAt(0);
            index--;
        }
    }

    public bool Undo()
    {
        if (!CanUndo) return false;

        index--;
        Apply(states[index]);
        return true;
    }

    public bool Redo()
    {
        if (!CanRedo) return false;

        index++;
        Apply(states[index]);
        return true;
    }

    // Steps the mask history only when the paint undo count matches the one recorded for the snapshot.
    public bool StepUndoWithPaint()
    {
        if (!CanUndo) return false;
        if (index >= paintMarks.Count) return false;
        // Example: captured with 5 paint undo steps, but paint is now at 4, so the mask stays put
        // and only paint steps.
        if (paintMarks[index] != PaintMark()) return false;
        return Undo();
    }

    public bool StepRedoWithPaint()
    {
        if (!CanRedo) return false;
        int nextIdx = index + 1;
        // Redo compares against the next snapshot's mark, since that is the state being stepped
        // into.
        if (nextIdx >= paintMarks.Count) return false;
        if (paintMarks[nextIdx] != PaintMark()) return false;
        return Redo();
    }

    /// <summary>
    /// A sum across managers, so two histories that differ per manager but share a total compare
    /// equal.
    /// </summary>
    public int PaintMark()
    {
        if (paintEngine == null) return 0;
        List<PaintManager> list = paintEngine.activePaintManagers;
        if (list == null) return 0;
        int sum = 0;
        for (int i = 0; i < list.Count; i++)
        {
            PaintManager pm = list[i];
            if (pm == null || !pm.Initialized || pm.StatesController == null) continue;
            sum += pm.StatesController.GetUndoActionsCount();
        }
        return sum;
    }

    private Texture2D[] Snapshot()
    {
        if (transparencyMask == null) return null;
        int n = transparencyMask.SubmeshCount;
        Texture2D[] snap = new Texture2D[n];
        for (int i = 0; i < n; i++)
        {
            snap[i] = transparencyMask.ReadLiveMask(i);
        }
        return snap;
    }

    private void Apply(Texture2D[] snap)
    {
        if (transparencyMask == null || snap == null) return;
        // Only submeshes present both in the snapshot and the current mask are written, so a
        // changed submesh count cannot overrun either array.
        int limit = Mathf.Min(snap.Length, transparencyMask.SubmeshCount);
        for (int i = 0; i < limit; i++)
        {
            if (snap[i] == null) continue;
            transparencyMask.SetLiveMask(i, snap[i]);
        }
    }

    private static void DestroyState(Texture2D[] snap)
    {
        if (snap == null) return;
        for (int i = 0; i < snap.Length; i++)
        {
            if (snap[i] != null) Destroy(snap[i]);
        }
    }

    /// <summary>
    /// Snapshot textures are destroyed here; a disabled component keeps no history.
    /// </summary>
    private void OnDisable()
    {
        Reset();
    }
}
