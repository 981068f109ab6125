using UnityEngine;
using UnityEngine.UIElements;

/// <summary>The active layer's opacity slider: follows the layer and sets it while dragged.</summary>
public class PaintOpacityController : MonoBehaviour
{
    public LayerManager layerManager;

    [Tooltip("The main UI holding the slider.")]
    public UIDocument uiDocument;

    [Tooltip("Name of the opacity slider.")]
    public string sliderName = "paint-opacity-slider";

    private Slider slider;

    /// <summary>Shows the active layer's opacity on the slider without raising its change event.</summary>
    public void Refresh()
    {
        if (slider == null && uiDocument != null && uiDocument.rootVisualElement != null)
        {
            slider = uiDocument.rootVisualElement.Q<Slider>(sliderName);
            if (slider != null) slider.RegisterValueChangedCallback(OnSlider);
        }
        if (slider == null || layerManager == null || !layerManager.HasLayers()) return;
        slider.SetValueWithoutNotify(layerManager.GetLayerOpacity(layerManager.GetActiveLayerIndex()));
    }

    private void OnSlider(ChangeEvent<float> evt)
    {
        if (layerManager != null && layerManager.HasLayers())
            layerManager.SetLayerOpacity(layerManager.GetActiveLayerIndex(), evt.newValue);
    }
}
