/*
 * Each frame while highlighting is on, this draws every grouped submesh again with a see-through
 * tint over the model; the hovered one is drawn too and more opaque. It reads the group colours
 * from the assignment and reads hoveredIndex, which the picker updates as the pointer moves.
 */
using UnityEngine;
using XDPaint;

/// <summary>
/// While the mesh-group window is open, tints every grouped submesh on the model with its
/// group's colour, and the hovered submesh brighter.
/// </summary>
public class MeshGroupViewportHighlight : MonoBehaviour
{
    public PaintEngine paintEngine;
    public MeshGroupAssignment assignment;
    [Tooltip("Draw the group tint on the model.")]
    public bool highlightActive;
    [Tooltip("Positional submesh index under the pointer or the hovered list row; -1 = none.")]
    public int hoveredIndex = -1;
    [Tooltip("Tint opacity of grouped meshes.")]
    public float groupAlpha = 0.28f;
    [Tooltip("Tint opacity of the hovered mesh.")]
    public float hoverAlpha = 0.55f;

    private Material tint;
    private MaterialPropertyBlock block;

    private void LateUpdate()
    {
        if (!highlightActive || paintEngine == null) return;
        // The material and property block are made on the first active frame; if the shader is not
        // found, nothing is drawn and the lookup is tried again next frame.
        if (tint == null)
        {
            Shader sh = Shader.Find("Hidden/SMP/MeshGroupTint");
            if (sh == null) return;
            tint = new Material(sh) { hideFlags = HideFlags.HideAndDontSave };
            block = new MaterialPropertyBlock();
        }
        for (int i = 0; i < paintEngine.GetSubmeshCount(); i++)
        {
            MeshGroupData g = assignment != null ? assignment.GroupOf(i) : null;
            // Ungrouped submeshes are skipped unless they are hovered, and a hovered ungrouped one
            // is tinted white.
            if (g == null && i != hoveredIndex) continue;
            PaintManager pm = paintEngine.GetPaintManagerByIndex(i);
            Mesh mesh = pm != null && pm.ObjectForPainting != null ? PaintEngine.GetPaintManagerMesh(pm) : null;
            if (mesh == null) continue;
            Color c = g != null ? g.color : Color.white;
            // For example, a grouped submesh is drawn at 0.28 opacity, and at 0.55 once it is
            // hovered.
            c.a = i == hoveredIndex ? hoverAlpha : groupAlpha;
            block.SetColor("_Color", c);
            // DrawMesh draws only for the current frame, so the tint is gone as soon as
            // highlighting stops. The submesh index is clamped to the mesh's range: SubMesh 3 on a
            // mesh with two submeshes draws submesh 1.
            Graphics.DrawMesh(mesh, pm.ObjectForPainting.transform.localToWorldMatrix, tint, 0, null,
                Mathf.Clamp(pm.SubMesh, 0, Mathf.Max(0, mesh.subMeshCount - 1)), block);
        }
    }

    private void OnDestroy()
    {
        // This component created the tint material, so it destroys it with itself.
        if (tint != null) Destroy(tint);
    }
}
