/*
 * Steps through a list of settings for the two static normal-map switches on PbrMapRepacker, one
 * step per SPACE press, re-importing a model after each so every combination can be inspected.
 * Update reads the key through the Input System and ignores it when probing is off, a UI Toolkit
 * TextField holds focus, or the cooldown from the previous step has not run out. NextStep advances
 * currentIndex with wrap-around. RunStep sets both switches before calling
 * AppManager.LoadModelFromPath, using the step's own model path or else the importer's current
 * file. The default list has four steps, or six when a cross-check model path is set.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

/// <summary>
/// Probes the two normal-map import switches one step at a time on a REAL model, without a rebuild.
///
/// <para>Each step sets <c>PbrMapRepacker.SwapNormalRedBlue</c> and
/// <c>PbrMapRepacker.DecodeNormalAsSrgb</c> and re-imports the model, so only one change is
/// looked at per re-import. SPACE runs the next step; <see cref="Restart"/> begins again at
/// step A.</para>
/// </summary>
public class NormalProbeRunner : MonoBehaviour
{
    /// <summary>
    /// RunStep refuses with a warning while this is null, since it is the only route to a
    /// re-import.
    /// </summary>
    public AppManager appManager;

    /// <summary>
    /// Supplies currentFilePath for steps with no modelPath of their own; while it is null, only
    /// steps that carry their own path can run.
    /// </summary>
    public ModelImporter modelImporter;

    /// <summary>
    /// Consulted so SPACE is ignored while a text field is being typed into. Falls back to a
    /// scene search in Awake.
    /// </summary>
    public UIDocument uiDocument;

    /// <summary>
    /// Gates only the SPACE handling in Update; NextStep and RunStep still work when called
    /// directly.
    /// </summary>
    public bool probeEnabled = true;

    /// <summary>
    /// Optional second model; when set, steps E and F re-import it with the swap off and on.
    /// </summary>
    public string crossCheckModelPath = "";

    /// <summary>
    /// Filled by BuildDefaultSteps in Awake only when empty, so a list authored in the Inspector is
    /// kept.
    /// </summary>
    public List<NormalProbeStep> steps = new List<NormalProbeStep>();

    /// <summary>
    /// -1 means nothing has run yet, so the next step is (-1 + 1) % count = 0, which is step A.
    /// </summary>
    public int currentIndex = -1;

    /// <summary>
    /// How long SPACE is ignored after a step is started, because the re-import runs
    /// asynchronously.
    /// </summary>
    public float stepCooldownSeconds = 1.0f;

    /// <summary>
    /// Compared against unscaled time, so a timeScale of 0 does not freeze the cooldown.
    /// </summary>
    private float nextAllowedTime;

    private void Awake()
    {
        // crossCheckModelPath is read only while the defaults are built, so setting it later needs
        // another call to BuildDefaultSteps.
        if(steps.Count == 0)
        {
            BuildDefaultSteps();
        }

        if(uiDocument == null)
        {
            uiDocument = FindFirstObjectByType<UIDocument>();
        }
    }

    public void BuildDefaultSteps()
    {
        // Clearing first means that calling this again replaces the whole list, including any
        // custom steps.
        steps.Clear();

        steps.Add(new NormalProbeStep(
            "A - shipping default",
            swap: true,
            srgb: true,
            expect: "THE BUG, if the diagnosis is right: normal channel reads flat PINK in the 2D map view, model has white specular sparkle all over at normal strength 1.",
            why: "Reproduces what you are seeing now. If A looks CLEAN, the fault is not in these two switches at all and the rest of the probe is moot."));

        steps.Add(new NormalProbeStep(
            "B - red/blue swap OFF",
            swap: false,
            srgb: true,
            expect: "THE CANDIDATE FIX: channel reads LAVENDER, sparkle gone, and Paint Normal Directions now shows RED on undersides (under the chin, under the belt, beneath the fin blades).",
            why: "Tests whether SwapNormalRedBlue is firing on a map that did not arrive transposed. This is the step expected to fix the FBX."));

        steps.Add(new NormalProbeStep(
            "C - swap OFF, sRGB undo OFF",
            swap: false,
            srgb: false,
            expect: "CRUNCHY AND SHINY, not pink: flat 0.5 reaches the shader as 0.216 and every texel tilts about 30 degrees. Looks 'almost right' if you drop strength to 0.2.",
            why: "Proves the two switches are SEPARATE AXES. C should look wrong in a visibly DIFFERENT way from A. If C and A look the same, the two faults are not independent and the diagnosis needs reopening."));

        steps.Add(new NormalProbeStep(
            "D - swap ON, sRGB undo OFF",
            swap: true,
            srgb: false,
            expect: "BOTH FAULTS AT ONCE - pink and crunchy. Expected to be the worst of the four.",
            why: "Closes the 2x2. Its only job is to show the two artifacts stacking rather than cancelling, which is what confirms they are independent."));

        // Steps E and F exist only when a cross-check path is set, taking the list from four steps
        // to six.
        if(!string.IsNullOrEmpty(crossCheckModelPath))
        {
            NormalProbeStep stepE = new NormalProbeStep(
                "E - cross-check GLB, swap OFF",
                swap: false,
                srgb: true,
                expect: "If the GLB is CLEAN here, both formats want the swap off and the constant is simply stale. If the GLB goes PINK here, the two paths disagree.",
                why: "The step that decides which repair is needed. See F.");
            stepE.modelPath = crossCheckModelPath;
            steps.Add(stepE);

            NormalProbeStep stepF = new NormalProbeStep(
                "F - cross-check GLB, swap ON",
                swap: true,
                srgb: true,
                expect: "The opposite of E on the same file. Exactly ONE of E and F should look correct.",
                why: "If the GLB needs ON while the FBX needs OFF, no global bool can serve both and the RenderTexture format repair in PbrMapRepacker.Extract is mandatory, not optional.");
            stepF.modelPath = crossCheckModelPath;
            steps.Add(stepF);
        }
    }

    private void Update()
    {
        if(!probeEnabled)
        {
            return;
        }

        if(steps.Count == 0)
        {
            return;
        }

        Keyboard keyboard = Keyboard.current;
        if(keyboard == null)
        {
            return;
        }

        if(!keyboard.spaceKey.wasPressedThisFrame)
        {
            return;
        }

        // Checked before the cooldown so that a space typed into a text field neither runs a step
        // nor writes the ignored message.
        if(IsTextInputFocused())
        {
            return;
        }

        if(Time.unscaledTime < nextAllowedTime)
        {
            Debug.Log("[NormalProbeRunner] ignored - the previous step's re-import is still settling. Try again in a moment.");
            return;
        }

        NextStep();
    }

    public void NextStep()
    {
        if(steps.Count == 0)
        {
            return;
        }

        // Wraps around: with six steps and currentIndex 5, (5 + 1) % 6 = 0, so the next step is A
        // again.
        RunStep((currentIndex + 1) % steps.Count);
    }

    public void Restart()
    {
        // Resets only the index; the switches keep the values from the last step until another
        // step runs.
        currentIndex = -1;
        Debug.Log("[NormalProbeRunner] restarted - next press runs step A.");
    }

    public void RunStep(int index)
    {
        if(index < 0 || index >= steps.Count)
        {
            return;
        }

        NormalProbeStep step = steps[index];
        if(step == null)
        {
            return;
        }

        // A step's own path takes priority, which is how E and F load the cross-check model while
        // A to D reuse the current file.
        string modelPath = !string.IsNullOrEmpty(step.modelPath) ? step.modelPath :
                           (modelImporter != null ? modelImporter.currentFilePath : null);

        if(string.IsNullOrEmpty(modelPath))
        {
            Debug.LogWarning("[NormalProbeRunner] step " + step.label + " has no model to load. Import a model from a FILE first - a procedural starter (Square, Box, an avatar) leaves currentFilePath empty and there is nothing to re-import.");
            return;
        }

        if(appManager == null)
        {
            Debug.LogWarning("[NormalProbeRunner] no AppManager wired - cannot re-import.");
            return;
        }

        // Set BEFORE the re-import, so the import reads the new values.
        PbrMapRepacker.SwapNormalRedBlue = step.swapNormalRedBlue;
        PbrMapRepacker.DecodeNormalAsSrgb = step.decodeNormalAsSrgb;

        // Updated only after every check passes, so a refused step leaves the index alone and the
        // next press retries the same step.
        currentIndex = index;
        // Mathf.Max stops a negative cooldown from setting the next allowed time in the past.
        nextAllowedTime = Time.unscaledTime + Mathf.Max(0.0f, stepCooldownSeconds);

        // The step is shown 1-based: index 0 prints as STEP 1.
        Debug.Log("[NormalProbeRunner] ==================== STEP " + (index + 1) + " of " + steps.Count + ": " + step.label + " ====================\n" +
                  "  SwapNormalRedBlue = " + step.swapNormalRedBlue + "\n" +
                  "  DecodeNormalAsSrgb = " + step.decodeNormalAsSrgb + "\n" +
                  "  model: " + modelPath + "\n" +
                  "  WHY: " + step.question + "\n" +
                  "  EXPECT: " + step.expectation + "\n" +
                  "  (watch for the [PbrMapRepacker] format line below - it reports what TriLib handed over for this file)");

        appManager.LoadModelFromPath(modelPath);
    }

    /// <summary>
    /// Walks up from the focused element, so focus held by an element nested inside a TextField
    /// still counts as typing.
    /// </summary>
    bool IsTextInputFocused()
    {
        if(uiDocument == null || uiDocument.rootVisualElement == null)
        {
            return false;
        }

        FocusController focusController = uiDocument.rootVisualElement.focusController;
        if(focusController == null)
        {
            return false;
        }

        // The cast yields null for a focused object that is not a VisualElement, which ends the
        // loop and returns false.
        VisualElement focused = focusController.focusedElement as VisualElement;
        while(focused != null)
        {
            if(focused is TextField)
            {
                return true;
            }

            focused = focused.parent;
        }

        return false;
    }
}
