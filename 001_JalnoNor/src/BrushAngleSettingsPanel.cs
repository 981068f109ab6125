/*
 * Ties a UI Toolkit slider and label to a BrushAngleCutoff, keeping the slider, the saved
 * preference and the cutoff's angle in step. Initialize must run first to load the stored angle,
 * push it to the cutoff and wire the slider. Slider edits flow through SetAngle, and Update pulls
 * back angles the cutoff changes on its own.
 */
using UnityEngine;
using UnityEngine.UIElements;

public class BrushAngleSettingsPanel : MonoBehaviour
{
    public BrushAngleCutoff cutoff;
    public UIThemeController theme;

    [Tooltip("The little increment nudge snaps the slider value to the nearest multiple of this.")]
    public float angleSnapDegrees = 15f;

    private float angleDeg = 30f;
    private Slider angleSlider;
    private Label angleValue;

    public void Initialize(UIDocument doc, BrushAngleCutoff backend)
    {
        cutoff = backend;
        var root = doc.rootVisualElement;

        if (theme == null)
        {
            theme = FindObjectOfType<UIThemeController>(true);
        }

        angleDeg = UserPreferences.GetBrushAngleDegrees(cutoff != null ? cutoff.maxAngleDegrees : 30f);
        if (cutoff != null)
        {
            cutoff.SetAngle(angleDeg);
        }

        angleSlider = root.Q<Slider>("brush-angle-slider");
        angleValue = root.Q<Label>("brush-angle-value");

        if (angleSlider != null)
        {
            angleSlider.RegisterValueChangedCallback(evt => SetAngle(evt.newValue));
            // Setting without notify keeps the initial sync from firing the callback and re-saving
            // the preference.
            angleSlider.SetValueWithoutNotify(Snap(angleDeg));
        }

        RefreshAngleLabel();
    }

    private float Snap(float degrees)
    {
        // The step never drops below 1, so a zero or negative setting cannot divide by zero; with
        // step 15, 37 gives round(2.47)=2, so 30.
        float step = Mathf.Max(1f, angleSnapDegrees);
        return Mathf.Round(degrees / step) * step;
    }

    private void Update()
    {
        if (cutoff == null || angleSlider == null)
        {
            return;
        }

        if (!Mathf.Approximately(cutoff.maxAngleDegrees, angleDeg))
        {
            angleDeg = cutoff.maxAngleDegrees;
            angleSlider.SetValueWithoutNotify(Snap(angleDeg));
            RefreshAngleLabel();
        }
    }

    private void SetAngle(float degrees)
    {
        float snapped = Snap(degrees);
        // Writes the snapped value back without notify, so the callback does not run SetAngle
        // again.
        if (angleSlider != null && !Mathf.Approximately(angleSlider.value, snapped))
        {
            angleSlider.SetValueWithoutNotify(snapped);
        }

        angleDeg = snapped;
        UserPreferences.SaveBrushAngleDegrees(snapped);

        if (cutoff != null)
        {
            cutoff.SetAngle(snapped);
        }

        RefreshAngleLabel();
    }

    private void RefreshAngleLabel()
    {
        if (angleValue != null)
        {
            angleValue.text = Mathf.RoundToInt(angleDeg) + " deg";
        }
    }
}
