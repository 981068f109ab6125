using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Shows which high-poly triangles a low-poly commit worked from (the raw stroke, or the flooded
/// region when useFloodedRegion is set) as a tinted copy over the model.
/// </summary>
public class LowPolyDebugMeshMaker : MonoBehaviour
{
    [Tooltip("Show the flooded region instead of the raw stroke.")]
    public bool useFloodedRegion;

    [Tooltip("Whether the debug mesh is drawn at all.")]
    public bool showDebugMesh = true;

    public Color debugColor = new Color(1f, 0.2f, 0.6f, 0.35f);

    [Tooltip("How far (mesh units) the copy floats off the model.")]
    public float lift = 0.0015f;

    private GameObject debugObject;

    /// <summary>Replaces the debug mesh with the triangles of set, under model.</summary>
    public void BuildFor(MeshDissolveCore.Topology topology, HashSet<int> set, Transform model, Mesh source)
    {
        if (topology == null || set == null || model == null) return;
        if (debugObject == null || debugObject.transform.parent != model)
        {
            if (debugObject != null) Destroy(debugObject);
            debugObject = LowPolyTriangleMesh.Create("LowPolyDebug", model, debugColor, false);
        }
        Mesh mesh = debugObject.GetComponent<MeshFilter>().sharedMesh;
        LowPolyTriangleMesh.Fill(mesh, topology, set, lift);
        mesh.name = "LowPolyDebug" + (source != null ? " of " + source.name : "");
        debugObject.SetActive(showDebugMesh);
    }
}
