using UnityEngine;

/// <summary>
/// Does the opening behind the Import window's cards: each card id goes to the component that
/// already owns that kind of import. A card whose component is not wired has no target.
/// </summary>
public class ImportRouter : MonoBehaviour
{
    public const string Model = "model";
    public const string ReferenceMesh = "reference-mesh";
    public const string Animation = "animation";
    public const string LayerImage = "layer-image";
    public const string ReferenceImage = "reference-image";
    public const string Skybox = "skybox";
    public const string Brushes = "brushes";
    public const string Project = "project";

    [Tooltip("Imports models and holds the current one.")]
    public AppManager appManager;
    [Tooltip("Loads the reference mesh.")]
    public ReferenceMeshLoader referenceMeshLoader;
    [Tooltip("Loads animation clips onto the current model.")]
    public AnimationFileLoader animationLoader;
    [Tooltip("Imports an image into the active layer.")]
    public LayersPanel layersPanel;
    [Tooltip("Opens reference image windows.")]
    public ReferenceImageController referenceImages;
    [Tooltip("Loads environment images.")]
    public SkyboxBackgroundController skybox;
    [Tooltip("Imports Photoshop brush sets.")]
    public AbrImporter abrImporter;
    [Tooltip("Opens saved projects.")]
    public ProjectsPanelController projects;

    /// <summary>True when a model is on screen.</summary>
    public bool HasModel()
    {
        return appManager != null && appManager.modelImporter != null && appManager.modelImporter.currentModel != null;
    }

    /// <summary>True when the component behind the card id is wired.</summary>
    public bool HasTarget(string id)
    {
        switch (id)
        {
            case Model: return appManager != null;
            case ReferenceMesh: return referenceMeshLoader != null;
            case Animation: return animationLoader != null;
            case LayerImage: return layersPanel != null;
            case ReferenceImage: return referenceImages != null;
            case Skybox: return skybox != null;
            case Brushes: return abrImporter != null;
            case Project: return projects != null;
            default: return false;
        }
    }

    /// <summary>Runs the import behind a card id; an unwired one does nothing.</summary>
    public void Open(string id)
    {
        if (!HasTarget(id)) return;
        switch (id)
        {
            case Model: appManager.ImportModel(); break;
            case ReferenceMesh: referenceMeshLoader.OpenFileDialog(); break;
            case Animation: animationLoader.OpenFileDialog(); break;
            case LayerImage: layersPanel.ImportImageIntoActiveLayer(); break;
            case ReferenceImage: referenceImages.AddReferenceImage(); break;
            case Skybox: skybox.ChooseSkybox(); break;
            case Brushes: abrImporter.ImportFromDialog(); break;
            case Project: projects.OpenFromDialog(); break;
        }
    }
}
