/*
 * Holds one tour step's data and the fixed, ordered list of steps the tutorial walks through. Each
 * step names a UI element to point at and may give a fallback name. It also sets the side for the
 * window, whether to aim at the element's centre, and an optional action token that runs when Next
 * is pressed.
 */
using System.Collections.Generic;

public class TutorialStep
{
    public enum Side { Right, Left, Above, Below }

    public string title;
    public string body;
    public string targetName;
    public string fallbackTargetName;
    public bool centerOfTarget;
    /// <summary>
    /// Matched by TutorialController.RunAction. An unrecognised token does nothing except delay the
    /// advance.
    /// </summary>
    public string actionOnNext;
    public Side preferredSide;

    /// <summary>
    /// Leaves preferredSide at its default value, Right, the first enum member.
    /// </summary>
    public TutorialStep(string title, string body, string targetName)
    {
        this.title = title;
        this.body = body;
        this.targetName = targetName;
    }

    public TutorialStep(string title, string body, string targetName, Side side)
    {
        this.title = title;
        this.body = body;
        this.targetName = targetName;
        this.preferredSide = side;
    }
}

public static class TutorialSteps
{
    /// <summary>
    /// Returns a new list on each call. Target names are element names looked up at tour time.
    /// tb-new-btn and tb-export-btn are the buttons TopToolbarIcons creates, and a step whose names
    /// resolve to nothing is skipped.
    /// </summary>
    public static List<TutorialStep> Build()
    {
        var list = new List<TutorialStep>();
        TutorialStep newStep = new TutorialStep("Start here",
            "New is where every project begins - a blank one, a model file off your disk, or a starter object. Press Next and it will open.",
            "tb-new-btn", TutorialStep.Side.Below);
        // Pressing Next on this step opens the new-project window before the tour advances.
        newStep.actionOnNext = "new.project";
        list.Add(newStep);
        list.Add(new TutorialStep("Pick something to paint",
            "Choose anything in that window to begin - a sphere will do. It lands in the middle of the view, ready to paint.",
            "viewport-overlay", TutorialStep.Side.Right));
        // Sets the flag on the step just added, so the window points at the middle of the viewport
        // rather than beside its whole area.
        list[list.Count - 1].centerOfTarget = true;
        list.Add(new TutorialStep("Your tools",
            "Every tool lives in this strip - brush, eraser, bucket, stamps, wear and the rest. The paint brush is already picked for you.",
            "toolbar-center", TutorialStep.Side.Right));
        list.Add(new TutorialStep("Size and opacity",
            "These sliders set how big the brush is and how strongly it paints. Scrolling with the brush over the model resizes it too.",
            "viewport-brush-sliders", TutorialStep.Side.Right));
        list.Add(new TutorialStep("More tool settings",
            "Whatever tool you have picked puts the rest of its settings up here. The row changes as you change tools.",
            "central-tool-settings", TutorialStep.Side.Below));
        list.Add(new TutorialStep("Your color",
            "This swatch is the color you are painting with - click it for the full wheel, hex and RGB. Right-tap the model to pick a color straight off the surface.",
            "color-fab", TutorialStep.Side.Left));
        list.Add(new TutorialStep("Now draw on it",
            "Press the brush onto the object and drag - that is the whole gesture. Left-drag off the model rotates it, and Ctrl+Z undoes any stroke you did not mean.",
            "viewport-overlay", TutorialStep.Side.Right));
        list[list.Count - 1].centerOfTarget = true;
        TutorialStep saveStep = new TutorialStep("Keep the whole project",
            "When you want to stop, save the project here - model, paint, view and references together, so you can carry on later.",
            "project-save-btn", TutorialStep.Side.Below);
        // Used when project-save-btn cannot be resolved, so the step points at the open-project
        // button instead of being skipped.
        saveStep.fallbackTargetName = "projects-btn";
        list.Add(saveStep);
        list.Add(new TutorialStep("Or take the finished work",
            "Export writes out just the results - mesh, textures, naming and destination in one window, and it lists the files before it writes them.",
            "tb-export-btn", TutorialStep.Side.Below));
        return list;
    }
}
