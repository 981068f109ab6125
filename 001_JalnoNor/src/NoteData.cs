using UnityEngine;

/// <summary>
/// One sticky note saved with the project: its text, its floating window's place and size, and an
/// optional pointer anchored to a point on the model (in the model's local space).
/// </summary>
public class NoteData
{
    public int id;
    public string title = "Note";
    public string body = "";
    public float windowX = 60f;
    public float windowY = 70f;
    public float windowW = 260f;
    public float windowH = 200f;
    public float fontSize = 12f;
    public bool collapsed;
    /// <summary>Shows the note's marker on the model while its window is minimized.</summary>
    public bool showMarker;
    /// <summary>The note has a pointer (placing one may still be in progress).</summary>
    public bool hasPointer;
    /// <summary>The pointer was aimed at the model, so anchorLocal is valid.</summary>
    public bool pointerAimed;
    public Vector3 anchorLocal;

    /// <summary>The title, or "Note N" when the title is blank.</summary>
    public string DisplayTitle()
    {
        if (title != null && title.Trim().Length > 0) return title.Trim();
        return "Note " + id;
    }

    /// <summary>True when the note points at the model, so minimizing can leave a marker there.</summary>
    public bool CanMinimizeToAnchor()
    {
        return hasPointer && pointerAimed;
    }
}
