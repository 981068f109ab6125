/*
 * Each late update, mirrors the tool's in-progress stroke triangles into an always-on-top overlay
 * parented to the high-poly model, and hides it whenever no stroke is being painted. The overlay
 * object is rebuilt if the model changes; its mesh is refilled only when the triangle count
 * changes.
 */
using UnityEngine;

/// <summary>Draws the triangles of the low-poly stroke in progress over the model while painting.</summary>
public class LowPolyStrokeHighlight : MonoBehaviour
{
    public LowPolyBrushTool tool;

    public Color strokeColor = new Color(1f, 0.85f, 0.2f, 0.45f);

    [Tooltip("How far (mesh units) the highlight floats off the model.")]
    public float lift = 0.002f;

    private GameObject highlightObject;
    /// <summary>
    /// -1 marks the mesh as stale, so the next shown frame always refills it.
    /// </summary>
    private int shownCount = -1;

    private void LateUpdate()
    {
        bool show = tool != null && tool.highPoly != null && tool.IsPainting() && tool.Topology() != null && tool.strokeTriangles.Count > 0;
        if (!show)
        {
            if (highlightObject != null) highlightObject.SetActive(false);
            shownCount = -1;
            return;
        }
        // A different parent means another model is loaded, so the old overlay is destroyed and a
        // fresh one is made under the new model.
        if (highlightObject == null || highlightObject.transform.parent != tool.highPoly.transform)
        {
            if (highlightObject != null) Destroy(highlightObject);
            highlightObject = LowPolyTriangleMesh.Create("LowPolyStroke", tool.highPoly.transform, strokeColor, true);
            shownCount = -1;
        }
        highlightObject.SetActive(true);
        // Only the count is compared, so a stroke change that keeps the same number of triangles
        // is not redrawn.
        if (shownCount == tool.strokeTriangles.Count) return;
        shownCount = tool.strokeTriangles.Count;
        LowPolyTriangleMesh.Fill(highlightObject.GetComponent<MeshFilter>().sharedMesh, tool.Topology(), tool.strokeTriangles, lift);
    }
}
