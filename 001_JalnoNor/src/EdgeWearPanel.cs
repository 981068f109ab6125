/*
 * Connects four UI Toolkit sliders and two buttons to an edge-wear baker. Initialize looks up the
 * controls by name, seeds each slider from a saved preference, and pushes that value through the
 * matching Apply method. Every Apply method updates the baker field, the value label and the saved
 * preference. BakeNow bakes into the active layer in one of two ways. When a progress dialog is
 * assigned, it starts an asynchronous bake with progress and cancellation. Otherwise it runs a
 * coroutine that waits two frames and then bakes synchronously. The baking flag blocks re-entry on
 * both paths and is cleared only when the bake finishes.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Runtime panel for EdgeWearBaker.
///
/// Binds the angle/strength/width/weld sliders to the baker's fields (saved in UserPreferences), runs the bake on the
/// active layer from the Bake button, and toggles the bake-region window from the Region button.
/// </summary>
public class EdgeWearPanel : MonoBehaviour
{
    public EdgeWearBaker edgeWearBaker;
    public LayerManager layerManager;
    public StatusBarController statusBar;
    public BakeProgressDialogController bakeProgress;
    public BakeEdgeWearRegionWindow bakeRegionWindow;

    // UI scales weld as a "per mil" style slider where the baker's known working value is 0.0001 (1/10000 of mesh
    // diagonal), so the readout/pref uses thousands-scale (0.1 = 0.0001 baker value) for a friendlier slider step.
    public const float WeldPerMil = 1000f;

    private Slider angleSlider;
    private Label angleValue;

    private Slider strengthSlider;
    private Label strengthValue;

    private Slider widthSlider;
    private Label widthValue;

    private Slider weldSlider;
    private Label weldValue;

    private Button bakeButton;
    private Button regionButton;

    /// <summary>
    /// Set before a bake starts and cleared in the completion callback or at the end of the
    /// coroutine, so repeated clicks do nothing while a bake runs.
    /// </summary>
    private bool baking = false;

    public void Initialize(UIDocument doc, EdgeWearBaker baker, LayerManager layers)
    {
        edgeWearBaker = baker;
        layerManager = layers;

        // The baker and layer references are stored even without a document. In that case no
        // controls are bound, so no button can start a bake.
        if (doc == null || doc.rootVisualElement == null)
        {
            return;
        }

        VisualElement root = doc.rootVisualElement;

        angleSlider = root.Q<Slider>("edgewear-angle-slider");
        angleValue = root.Q<Label>("edgewear-angle-value");

        strengthSlider = root.Q<Slider>("edgewear-strength-slider");
        strengthValue = root.Q<Label>("edgewear-strength-value");

        widthSlider = root.Q<Slider>("edgewear-width-slider");
        widthValue = root.Q<Label>("edgewear-width-value");

        weldSlider = root.Q<Slider>("edgewear-weld-slider");
        weldValue = root.Q<Label>("edgewear-weld-value");

        bakeButton = root.Q<Button>("edgewear-bake-btn");
        regionButton = root.Q<Button>("edgewear-region-btn");

        if (angleSlider != null)
        {
            // The fallback for the preference is the baker's current value, or 25 when there is no
            // baker.
            float savedAngle = UserPreferences.GetEdgeWearAngle(edgeWearBaker != null ? edgeWearBaker.minAngleDegrees : 25f);
            // Setting the value without notifying avoids firing the callback during setup. The
            // explicit ApplyAngle call then updates the baker and the label, and saves the value
            // again.
            angleSlider.SetValueWithoutNotify(savedAngle);
            angleSlider.RegisterValueChangedCallback(e => ApplyAngle(e.newValue));
            ApplyAngle(savedAngle);
        }

        if (strengthSlider != null)
        {
            float savedStrength = UserPreferences.GetEdgeWearStrength(edgeWearBaker != null ? edgeWearBaker.strength : 1f);
            strengthSlider.SetValueWithoutNotify(savedStrength);
            strengthSlider.RegisterValueChangedCallback(e => ApplyStrength(e.newValue));
            ApplyStrength(savedStrength);
        }

        if (widthSlider != null)
        {
            float savedWidth = UserPreferences.GetEdgeWearWidth(edgeWearBaker != null ? edgeWearBaker.widthScale : 1f);
            widthSlider.SetValueWithoutNotify(savedWidth);
            widthSlider.RegisterValueChangedCallback(e => ApplyWidth(e.newValue));
            ApplyWidth(savedWidth);
        }

        if (weldSlider != null)
        {
            // The pref is stored in slider units: the baker's default of 0.0001 times 1000 gives
            // 0.1 on the slider, and ApplyWeld divides by 1000 again.
            float savedWeld = UserPreferences.GetEdgeWearWeld((edgeWearBaker != null ? edgeWearBaker.weldFraction : 0.0001f) * WeldPerMil);
            weldSlider.SetValueWithoutNotify(savedWeld);
            weldSlider.RegisterValueChangedCallback(e => ApplyWeld(e.newValue));
            ApplyWeld(savedWeld);
        }

        if (bakeButton != null)
        {
            bakeButton.clicked += BakeNow;
        }

        if (regionButton != null)
        {
            // bakeRegionWindow is not passed to Initialize, so it must come from the public field.
            // A click does nothing while the field is null.
            regionButton.clicked += () =>
            {
                if (bakeRegionWindow != null)
                {
                    bakeRegionWindow.Toggle();
                }
            };
        }
    }

    private void ApplyAngle(float v)
    {
        if (edgeWearBaker != null)
        {
            edgeWearBaker.minAngleDegrees = v;
        }

        if (angleValue != null)
        {
            // The label shows whole degrees, so 24.6 reads "25 deg" while the baker receives the
            // exact 24.6.
            angleValue.text = Mathf.RoundToInt(v) + " deg";
        }

        UserPreferences.SaveEdgeWearAngle(v);
    }

    private void ApplyStrength(float v)
    {
        if (edgeWearBaker != null)
        {
            edgeWearBaker.strength = v;
        }

        if (strengthValue != null)
        {
            // Strength is a fraction shown as a percentage, so 0.85 reads "85%".
            strengthValue.text = Mathf.RoundToInt(v * 100f) + "%";
        }

        UserPreferences.SaveEdgeWearStrength(v);
    }

    private void ApplyWidth(float v)
    {
        if (edgeWearBaker != null)
        {
            edgeWearBaker.widthScale = v;
        }

        if (widthValue != null)
        {
            // The label shows one decimal place, so 1.23 reads "1.2"; the baker receives the
            // unrounded value.
            widthValue.text = v.ToString("0.0");
        }

        UserPreferences.SaveEdgeWearWidth(v);
    }

    private void ApplyWeld(float v)
    {
        if (edgeWearBaker != null)
        {
            // Converts slider units back to a baker value: 0.25 on the slider becomes 0.00025.
            edgeWearBaker.weldFraction = v / WeldPerMil;
        }

        if (weldValue != null)
        {
            weldValue.text = v.ToString("0.00");
        }

        // The preference holds the slider value, not the divided baker value, which is the unit
        // Initialize reads back.
        UserPreferences.SaveEdgeWearWeld(v);
    }

    private void BakeNow()
    {
        // Bakes into the active layer: through the progress dialog (cancellable) when one is wired,
        // otherwise through a coroutine that disables the button while the bake runs.
        if (baking || edgeWearBaker == null || layerManager == null)
        {
            return;
        }

        // Also refuses when the baker reports a bake in progress that this panel's flag did not
        // start.
        if (edgeWearBaker.isBaking)
        {
            return;
        }

        int active = layerManager.GetActiveLayerIndex();
        // A negative index means there is no active layer to bake into.
        if (active < 0)
        {
            if (statusBar != null)
            {
                statusBar.SetStatus("Load a model before baking edge wear.");
            }
            return;
        }

        if (bakeProgress == null)
        {
            // Without a progress dialog the bake cannot be cancelled; it runs through the
            // coroutine instead.
            StartCoroutine(BakeRoutine(active));
            return;
        }

        baking = true;
        // The current caption is captured so that completion can restore it after showing
        // "Baking...".
        string original = bakeButton != null ? bakeButton.text : "Bake Edge Wear";

        if (bakeButton != null)
        {
            bakeButton.text = "Baking...";
            bakeButton.SetEnabled(false);
        }

        if (statusBar != null)
        {
            statusBar.SetStatus("Baking edge wear...");
        }

        bakeProgress.Show("Baking Edge Wear", "Finding the model's convex hard edges and drawing wear along them. You can cancel any time.", () =>
        {
            // Cancel only asks the baker to stop. The outcome is reported later through the
            // completion callback.
            edgeWearBaker.RequestCancel();
        });

        // Progress updates go to the dialog. The completion callback picks its message: success,
        // then cancelled when lastBakeCancelled is set, and otherwise failed.
        edgeWearBaker.StartBakeEdgeWearIntoLayer(active, (float p, string detail) =>
        {
            bakeProgress.SetProgress(p, detail);
        }, (bool ok) =>
        {
            if (bakeButton != null)
            {
                bakeButton.text = original;
                bakeButton.SetEnabled(true);
            }

            string msg = ok
                ? "Edge wear baked into the active layer."
                : (edgeWearBaker.lastBakeCancelled ? "Edge wear bake cancelled." : "Edge wear bake failed (no hard edges, or no paintable model?).");
            bakeProgress.Finish(ok, msg);
            if (statusBar != null)
            {
                statusBar.SetStatus(msg);
            }
            // Cleared last, after the button and dialog are restored, so a new bake cannot start
            // mid-cleanup.
            baking = false;
        });
    }

    private IEnumerator BakeRoutine(int index)
    {
        baking = true;
        string original = bakeButton != null ? bakeButton.text : "Bake Edge Wear";

        if (bakeButton != null)
        {
            bakeButton.text = "Baking...";
            bakeButton.SetEnabled(false);
        }

        if (statusBar != null)
        {
            statusBar.SetStatus("Baking edge wear...");
        }

        // Give the UI a couple of frames to show the "Baking..." state before the synchronous bake work runs.
        yield return null;
        yield return null;

        // This call does all the bake work within one frame, so the UI stays frozen until it
        // returns.
        bool ok = edgeWearBaker.BakeEdgeWearIntoLayer(index);

        if (bakeButton != null)
        {
            bakeButton.text = original;
            bakeButton.SetEnabled(true);
        }

        if (statusBar != null)
        {
            statusBar.SetStatus(ok ? "Edge wear baked into the active layer." : "Edge wear bake failed (no hard edges, or no paintable model?).");
        }

        baking = false;
    }
}
