/*
 * Wires a UI Toolkit button to an edge-angle bake that writes into the layer named "Edge Angle",
 * reusing it when FindLayerByName finds it and otherwise adding and renaming a new one. Start
 * looks the button up by name and subscribes Bake. Bake disables the button, opens the progress
 * dialog whose cancel forwards to the baker, and starts the bake with progress and completion
 * callbacks. The completion callback reports the outcome to the dialog and the status bar, then
 * re-enables the button.
 */
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// The Edge Angle bake button: bakes how sharp each edge is into a new layer ("Edge Angle"),
/// with the shared progress dialog and a cancel.
/// </summary>
public class EdgeAnglePanel : MonoBehaviour
{
    public EdgeAngleBaker edgeAngleBaker;
    public LayerManager layerManager;
    public StatusBarController statusBar;
    public BakeProgressDialogController bakeProgress;
    public UIDocument uiDocument;
    [Tooltip("Name of the bake button.")]
    public string buttonName = "edgeangle-bake-btn";
    public const string LayerName = "Edge Angle";

    private Button bakeButton;

    void Start()
    {
        if (uiDocument == null) uiDocument = FindObjectOfType<UIDocument>();
        // When there is no document or root, the button stays null and every button step in Bake
        // is skipped.
        bakeButton = uiDocument != null && uiDocument.rootVisualElement != null ? uiDocument.rootVisualElement.Q<Button>(buttonName) : null;
        if (bakeButton != null) bakeButton.clicked += Bake;
    }

    /// <summary>Bakes into the "Edge Angle" layer, adding it when missing.</summary>
    public void Bake()
    {
        // Returning while isBaking is set keeps a second click from starting an overlapping bake.
        if (edgeAngleBaker == null || layerManager == null || edgeAngleBaker.isBaking) return;
        if (!layerManager.HasLayers())
        {
            if (statusBar != null) statusBar.SetStatus("Load a model before baking edge angles.");
            return;
        }
        int index = layerManager.FindLayerByName(LayerName);
        if (index < 0)
        {
            index = layerManager.AddLayer();
            layerManager.RenameLayer(index, LayerName);
        }
        // The button is re-enabled only in the completion callback below.
        if (bakeButton != null) bakeButton.SetEnabled(false);
        if (statusBar != null) statusBar.SetStatus("Baking edge angles...");
        if (bakeProgress != null)
            bakeProgress.Show("Baking Edge Angle", "Measuring the angle of every edge of the model.", () => edgeAngleBaker.RequestCancel());
        edgeAngleBaker.StartBakeEdgeAngleIntoLayer(index,
            (p, detail) => { if (bakeProgress != null) bakeProgress.SetProgress(p, detail); },
            ok =>
            {
                // lastBakeCancelled is read only when ok is false, so a cancelled bake gets a
                // different message from a failed one.
                string msg = ok ? "Edge angles baked into the " + LayerName + " layer."
                    : edgeAngleBaker.lastBakeCancelled ? "Edge angle bake cancelled." : "Edge angle bake failed.";
                if (bakeProgress != null) bakeProgress.Finish(ok, msg);
                if (statusBar != null) statusBar.SetStatus(msg);
                if (bakeButton != null) bakeButton.SetEnabled(true);
            });
    }
}
