using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Undo and redo for the loaded model's orientation (pick-bottom snaps, screen spins): each change
/// records the model's pose (position, rotation, scale) first, so Ctrl+Z steps back through them
/// before the paint history. A new model starts an empty history.
/// </summary>
public class MeshOrientationController : MonoBehaviour
{
    [Tooltip("How many orientation steps are kept.")]
    public int maxSteps = 50;

    struct Pose
    {
        public Vector3 position;
        public Quaternion rotation;
        public Vector3 scale;
    }

    GameObject model;
    readonly List<Pose> undo = new List<Pose>();
    readonly List<Pose> redo = new List<Pose>();

    /// <summary>Starts tracking a newly loaded model with an empty history.</summary>
    public void CaptureBaseline(GameObject target)
    {
        model = target;
        undo.Clear();
        redo.Clear();
    }

    /// <summary>Records the pose before an orientation change; a new change drops the redo steps.</summary>
    public void RecordBeforeChange()
    {
        if (model == null) return;
        undo.Add(Take());
        if (undo.Count > Mathf.Max(1, maxSteps)) undo.RemoveAt(0);
        redo.Clear();
    }

    public bool TryUndo()
    {
        return Step(undo, redo);
    }

    public bool TryRedo()
    {
        return Step(redo, undo);
    }

    bool Step(List<Pose> from, List<Pose> to)
    {
        if (model == null || from.Count == 0) return false;
        to.Add(Take());
        Pose p = from[from.Count - 1];
        from.RemoveAt(from.Count - 1);
        model.transform.position = p.position;
        model.transform.rotation = p.rotation;
        model.transform.localScale = p.scale;
        Debug.Log("[MeshOrientation] Orientation restored (" + undo.Count + " undo, " + redo.Count + " redo left).");
        return true;
    }

    Pose Take()
    {
        Transform t = model.transform;
        return new Pose { position = t.position, rotation = t.rotation, scale = t.localScale };
    }
}
