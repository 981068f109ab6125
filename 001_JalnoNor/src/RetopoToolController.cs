using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;

/// <summary>
/// Retopology tool: each click on the model places a corner (snapping to an existing vertex
/// within snapPixels); three corners make a triangle, or four a quad in quad mode. Faces go into
/// the RetopoMeshBuilder in the model root's local space (the overlay's space), shown lifted by normalOffset along the normal.
/// </summary>
public class RetopoToolController : MonoBehaviour
{
    private const string PrefQuadMode = "Retopo.QuadMode";
    private const string PrefNormalOffset = "Retopo.NormalOffset";

    [Tooltip("Holds the retopology vertices and faces.")]
    public RetopoMeshBuilder builder;

    [Tooltip("Draws the faces, the pending corners and the snap highlight.")]
    public RetopoOverlay overlay;

    [Tooltip("Camera the clicks are cast from; falls back to Camera.main.")]
    public Camera viewCamera;

    [Tooltip("Whether clicks place corners.")]
    public bool toolActive;

    [Tooltip("Screen distance within which a click reuses an existing vertex.")]
    public float snapPixels = 12f;

    /// <summary>True builds quads (four clicks), false triangles (three).</summary>
    public bool quadMode { get; private set; }

    /// <summary>How far the faces float off the surface along the vertex normals.</summary>
    public float normalOffset { get; private set; } = 0.005f;

    private readonly List<int> pending = new List<int>();

    private void Awake()
    {
        quadMode = PlayerPrefs.GetInt(PrefQuadMode, 0) == 1;
        normalOffset = PlayerPrefs.GetFloat(PrefNormalOffset, normalOffset);
        if (builder == null) builder = FindObjectOfType<RetopoMeshBuilder>();
    }

    public void SetQuadMode(bool quads)
    {
        quadMode = quads;
        pending.Clear();
        UpdatePreview();
    }

    public void SetNormalOffset(float offset)
    {
        normalOffset = Mathf.Max(0f, offset);
        if (overlay != null) overlay.Invalidate();
    }

    /// <summary>Keeps quad mode and lift for the next session.</summary>
    public void SaveOptions()
    {
        PlayerPrefs.SetInt(PrefQuadMode, quadMode ? 1 : 0);
        PlayerPrefs.SetFloat(PrefNormalOffset, normalOffset);
        PlayerPrefs.Save();
    }

    /// <summary>Drops the pending corners, or else the last face built.</summary>
    public void UndoLastFace()
    {
        if (pending.Count > 0) pending.Clear();
        else if (builder != null) builder.RemoveLastFace();
        UpdatePreview();
    }

    public void ClearAll()
    {
        pending.Clear();
        if (builder != null) builder.Clear();
        UpdatePreview();
    }

    private void Update()
    {
        if (overlay != null) overlay.Draw(builder, normalOffset);
        Mouse mouse = Mouse.current;
        if (!toolActive || builder == null || mouse == null || !mouse.leftButton.wasPressedThisFrame) return;
        Camera cam = viewCamera != null ? viewCamera : Camera.main;
        if (cam != null) Click(cam, mouse.position.ReadValue());
    }

    /// <summary>Places (or snaps) one corner at the screen point and commits a face once enough are in.</summary>
    private void Click(Camera cam, Vector2 screen)
    {
        Transform space = overlay != null && overlay.modelRoot != null ? overlay.modelRoot : transform;
        int index = RetopoPick.NearestVertex(cam, space, builder, normalOffset, screen, snapPixels, pending);
        if (index < 0)
        {
            if (!Physics.Raycast(cam.ScreenPointToRay(screen), out RaycastHit hit, float.PositiveInfinity, OrientationGizmo.PaintRaycastMask())) return;
            index = builder.AddVertex(space.InverseTransformPoint(hit.point), space.InverseTransformDirection(hit.normal));
        }
        if (pending.Contains(index)) return;
        pending.Add(index);
        if (pending.Count >= (quadMode ? 4 : 3)) Commit();
        UpdatePreview();
    }

    private void Commit()
    {
        int[] face = pending.ToArray();
        if (face.Length == 4)
        {
            Vector3[] p = new Vector3[4];
            for (int i = 0; i < 4; i++) p[i] = builder.vertices[face[i]].basePosition;
            Vector3 n = builder.vertices[face[0]].normal;
            int[] order = RetopoQuadOrder.Best(p[0], p[1], p[2], p[3], n, false);
            face = new[] { face[order[0]], face[order[1]], face[order[2]], face[order[3]] };
        }
        pending.Clear();
        if (builder.AddFace(face)) RetopoFanCloser.CloseAround(builder, face);
        else builder.PruneOrphanVertices();
    }

    private void UpdatePreview()
    {
        if (overlay == null || builder == null) return;
        var loop = new List<Vector3>(pending.Count);
        foreach (int i in pending) loop.Add(builder.Displayed(i, normalOffset));
        overlay.SetPreview(loop.Count > 0 ? loop : null, loop.Count >= 3);
        overlay.Invalidate();
    }
}
