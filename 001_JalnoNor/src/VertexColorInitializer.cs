using UnityEngine;

/// <summary>
/// Sets every imported mesh's vertex colors to a single solid color as soon as the model loads.
///
/// Wire it to a ModelImporter with <see cref="Initialize"/>. The color is read every time a model
/// loads, so changing it in the Inspector takes effect on the next import without restarting play mode.
/// </summary>
[DisallowMultipleComponent]
public class VertexColorInitializer : MonoBehaviour
{
    [Tooltip("Solid color every imported vertex is set to on load. Defaults to white. The next import uses the current value.")]
    public Color vertexColor = Color.white;

    [Tooltip("Optional: log each mesh that gets its vertex colors initialized.")]
    public bool debugLogging;

    private ModelImporter modelImporter;

    /// <summary>Wire to a <see cref="ModelImporter"/> in the same scene. Safe to call again to re-point.</summary>
    public void Initialize(ModelImporter importer)
    {
        // Unsubscribing from the previous importer first keeps a repeated call from leaving two
        // importers both painting this model, or one importer calling the handler twice.
        if (modelImporter != null)
        {
            modelImporter.OnModelLoaded -= HandleModelLoaded;
        }
        modelImporter = importer;
        if (modelImporter != null)
        {
            modelImporter.OnModelLoaded += HandleModelLoaded;
        }
    }

    /// <summary>
    /// Without this unsubscribe the importer would keep a reference to a destroyed component and
    /// still invoke its handler on later loads.
    /// </summary>
    private void OnDestroy()
    {
        if (modelImporter != null)
        {
            modelImporter.OnModelLoaded -= HandleModelLoaded;
        }
    }

    private void HandleModelLoaded(GameObject model)
    {
        // The field is read here on each load instead of being cached, which is why an Inspector
        // change applies to the next import.
        WriteVertexColors(model, vertexColor);
    }

    /// <summary>
    /// Fills <c>mesh.colors</c> on every MeshFilter and SkinnedMeshRenderer under <paramref name="model"/>,
    /// giving every vertex the same color.
    /// </summary>
    public void WriteVertexColors(GameObject model, Color color)
    {
        if (model == null)
        {
            return;
        }
        int meshCount = 0;
        // Passing true includes inactive children, so meshes under disabled objects are coloured
        // too.
        foreach (MeshFilter meshFilter in model.GetComponentsInChildren<MeshFilter>(true))
        {
            if (meshFilter == null || meshFilter.sharedMesh == null)
            {
                continue;
            }
            // The shared mesh is written, so every other renderer using the same mesh asset shows
            // the new colours as well.
            if (FillMeshColors(meshFilter.sharedMesh, color))
            {
                meshCount++;
            }
        }
        // Skinned meshes are searched separately because they carry no MeshFilter.
        foreach (SkinnedMeshRenderer skinned in model.GetComponentsInChildren<SkinnedMeshRenderer>(true))
        {
            if (skinned == null || skinned.sharedMesh == null)
            {
                continue;
            }
            if (FillMeshColors(skinned.sharedMesh, color))
            {
                meshCount++;
            }
        }
        if (debugLogging)
        {
            Debug.Log("[VertexColorInitializer] Set vertex colors to #" + ColorUtility.ToHtmlStringRGB(color) + " on " + meshCount + " mesh(es) of '" + model.name + "'.");
        }
    }

    // returns true if the mesh's colors were set; false (with a warning) if the mesh isn't readable
    private bool FillMeshColors(Mesh mesh, Color color)
    {
        if (!mesh.isReadable)
        {
            // mesh.colors writes from CPU memory - a non-readable mesh can't receive them
            Debug.LogWarning("[VertexColorInitializer] Mesh '" + mesh.name + "' is not readable; cannot write vertex colors. Enable Read/Write on the imported mesh.");
            return false;
        }
        // A zero-vertex mesh gets an empty array and still counts as coloured.
        int vertexCount = mesh.vertexCount;
        Color[] colors = new Color[vertexCount];
        for (int i = 0; i < vertexCount; i++)
        {
            colors[i] = color;
        }
        mesh.colors = colors;
        return true;
    }
}
