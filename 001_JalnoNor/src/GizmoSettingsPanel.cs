/*
 * Keeps the orientation gizmo's click-versus-drag pixel threshold in step with a UI slider and
 * saved preferences: Initialize seeds the slider from the saved value, and every change then goes
 * through Apply, which updates the gizmo, the label and the store.
 */
using UnityEngine;
using UnityEngine.UIElements;

public class GizmoSettingsPanel : MonoBehaviour
{
    public OrientationGizmoPanel gizmoPanel;

    Slider thresholdSlider;
    Label thresholdValue;

    public void Initialize(UIDocument doc, OrientationGizmoPanel panel)
    {
        gizmoPanel = panel;
        var root = doc.rootVisualElement;

        thresholdSlider = root.Q<Slider>("gizmo-threshold-slider");
        thresholdValue = root.Q<Label>("gizmo-threshold-value");

        // The slider's own value is the default; a saved value wins over it.
        if (thresholdSlider != null)
        {
            thresholdSlider.RegisterValueChangedCallback(evt => Apply(evt.newValue));
            float initial = UserPreferences.GetClickDragThreshold(thresholdSlider.value);
            // Setting the value without notify avoids a callback round; the explicit Apply below
            // pushes the starting value once.
            thresholdSlider.SetValueWithoutNotify(initial);
            Apply(initial);
        }
    }

    void Apply(float px)
    {
        if (px < 0f) px = 0f;
        if (gizmoPanel != null) gizmoPanel.clickThresholdPixels = px;
        if (thresholdValue != null) thresholdValue.text = Mathf.RoundToInt(px) + " px";
        UserPreferences.SaveClickDragThreshold(px);
    }
}
