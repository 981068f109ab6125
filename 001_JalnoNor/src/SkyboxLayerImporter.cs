using System.Collections.Generic;
using UnityEngine;
using JalnoNor.Skybox;

/// <summary>
/// Imports an existing skybox image set - six faces, a 4:3 cross, or a 2:1
/// panorama - as six face textures and wraps them onto the active layer,
/// one per face of the loaded skybox.
///
/// The import is not undoable.
/// </summary>
public class SkyboxLayerImporter : MonoBehaviour
{
    public LayerManager layerManager;
    public SkyboxController skybox;
    public StatusBarController statusBar;

    [HideInInspector] public int lastLayerIndex = -1;

    /// <summary>The last load error, empty when there was none.</summary>
    [HideInInspector] public string lastError = "";

    public void ApplyToActiveLayer()
    {
        if (layerManager == null || skybox == null)
        {
            Report("Layer From Skybox: not wired up.", isError: true);
            return;
        }
        if (!skybox.IsSkyboxLoaded() || !layerManager.HasLayers())
        {
            Report("Load a skybox first (Starters > Skybox).", isError: true);
            return;
        }

        Texture2D[] faces = SkyboxImageSet.LoadInteractive(
            "Choose a Skybox (six faces, one 4x3 cross, or one panorama)",
            out string error);
        // An empty error with null faces means the user cancelled, which is not reported.
        lastError = error ?? "";
        if (faces == null)
        {
            if (!string.IsNullOrEmpty(error)) Report(error, isError: true);
            return;
        }

        int index = layerManager.GetActiveLayerIndex();
        lastLayerIndex = index;

        List<Texture> perSubmesh = new List<Texture>(6);
        // Face i goes to submesh i, so the loaded set must be in the same face order as the
        // skybox.
        for (int i = 0; i < 6; i++) perSubmesh.Add(faces[i]);

        layerManager.SetLayerTexturePerSubmesh(index, perSubmesh);
        // The faces are destroyed right after being handed over, which relies on the layer keeping
        // its own copy.
        SkyboxImageSet.DestroyAll(faces);

        string layerName = layerManager.GetLayerName(index);
        Report($"Skybox wrapped onto layer '{layerName}' across all six faces. " +
               "(Not undoable - repaint or re-import to change.)", isError: false);
    }

    private void Report(string message, bool isError)
    {
        if (isError) Debug.LogWarning($"[SkyboxLayerImporter] {message}");
        else Debug.Log($"[SkyboxLayerImporter] {message}");

        if (statusBar != null) statusBar.SetStatus(message);
    }
}
