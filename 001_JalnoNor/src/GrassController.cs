using System.Collections;
using UnityEngine;

/// <summary>
/// Opens the procedural grass card as the paint model: builds it with <see cref="GrassCardBuilder"/>,
/// hands it to the loader (asking for a paint resolution on a fresh canvas), and once painting is
/// ready adds the grass guide layer and an empty paint layer. IsGrassCardLoaded is the flag the
/// grass panel and exporters check.
/// </summary>
public class GrassController : MonoBehaviour
{
    public AppManager appManager;
    public PaintEngine paintEngine;
    public LayerManager layerManager;
    public StatusBarController statusBar;
    public GrassCardBuilder builder;
    public GrassCardGuide guide;
    public ResolutionChoiceDialogController resolutionDialog;

    [Tooltip("Name of the sketch-guide layer; the exporters hide it by this name.")]
    public string guideLayerName = "Grass Guide";
    [Tooltip("Name of the empty layer added for painting.")]
    public string paintLayerName = "Paint";
    [Tooltip("Paint resolution preselected when the canvas is fresh.")]
    public int defaultResolution = 1024;
    [Tooltip("Add the guide layer when the card opens.")]
    public bool addGuideLayer = true;

    /// <summary>The root of the card that is loaded, while it is the model being painted.</summary>
    public GameObject cardRoot;

    private bool grassLoaded;
    private bool pendingSetup;

    private void Start()
    {
        if (paintEngine != null)
        {
            paintEngine.OnPaintReady += HandlePaintReady;
            paintEngine.OnPaintCleared += HandlePaintCleared;
        }
    }

    private void OnDestroy()
    {
        if (paintEngine != null)
        {
            paintEngine.OnPaintReady -= HandlePaintReady;
            paintEngine.OnPaintCleared -= HandlePaintCleared;
        }
    }

    public bool IsGrassCardLoaded()
    {
        return grassLoaded && cardRoot != null;
    }

    /// <summary>Starter entry point: asks for a resolution on a fresh canvas, then builds and loads the card.</summary>
    public void OpenGrass()
    {
        if (appManager == null || paintEngine == null || builder == null)
        {
            Report("Grass: not wired up (needs AppManager, PaintEngine and GrassCardBuilder).", true);
            return;
        }
        if (resolutionDialog != null && paintEngine.paintResolutionOverride == 0)
        {
            resolutionDialog.ShowForFreshCanvas(defaultResolution, px =>
            {
                paintEngine.paintResolutionOverride = px;
                LoadCard();
            });
            return;
        }
        LoadCard();
    }

    private void LoadCard()
    {
        GameObject root = builder.BuildCard();
        if (root == null)
        {
            Report("Grass: the card builder returned nothing.", true);
            return;
        }
        pendingSetup = true;
        grassLoaded = false;
        appManager.LoadRebuiltModel(root, "");
        cardRoot = root;
    }

    private void HandlePaintReady()
    {
        if (!pendingSetup)
        {
            grassLoaded = false;
            return;
        }
        pendingSetup = false;
        StartCoroutine(RunSetupNextFrame());
    }

    private IEnumerator RunSetupNextFrame()
    {
        yield return null;
        grassLoaded = true;
        if (addGuideLayer && layerManager != null)
        {
            paintEngine.SetUndoRecordingEnabled(false);
            if (guide != null)
            {
                int size = paintEngine.paintResolutionOverride > 0 ? paintEngine.paintResolutionOverride : defaultResolution;
                Texture2D g = guide.BuildGuideTexture(size);
                if (layerManager.AddLayerWithTexture(guideLayerName, g, false) < 0)
                    Report("The grass guide could not be added as a layer; painting without it.", true);
                Destroy(g);
            }
            Texture2D blank = new Texture2D(4, 4, TextureFormat.RGBA32, false);
            blank.SetPixels32(new Color32[16]);
            blank.Apply();
            layerManager.AddLayerWithTexture(paintLayerName, blank, false);
            Destroy(blank);
            paintEngine.SetUndoRecordingEnabled(true);
            paintEngine.ClearUndoHistory();
        }
        Report("Grass card ready - paint the blades on the card; export from Export > Grass Card Set.", false);
    }

    private void HandlePaintCleared()
    {
        grassLoaded = false;
        cardRoot = null;
    }

    private void Report(string message, bool isError)
    {
        if (isError) Debug.LogWarning("[Grass] " + message);
        else Debug.Log("[Grass] " + message);
        if (statusBar != null) statusBar.SetStatus(message);
    }
}
