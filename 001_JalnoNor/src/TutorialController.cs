/*
 * Runs a step-by-step guided tour as a floating window with an arrow pointing at named elements of
 * the app UI. Initialize builds the window, loads the steps from TutorialSteps.Build and arms the
 * tour if it has not been seen; Update then starts it once the welcome window is closed. Next and
 * Back move index to the nearest step whose target is visible, and ShowStep fills the labels and
 * asks the revealer to navigate there. Place positions the window and arrow beside the target
 * whenever the step or a layout changes. Stop ends the tour and records it as seen.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

public class TutorialController : MonoBehaviour
{
    public FeatureRevealHighlighter revealer;
    public WelcomeWindowController welcomeWindow;
    public NewProjectWindowController newProjectWindow;
    public List<TutorialStep> steps;
    /// <summary>
    /// Position in steps of the step on screen. Next, Back and the deferred advance in Next all
    /// read or change it.
    /// </summary>
    public int index;
    public bool isOpen;

    public float windowWidth = 330f;
    public float gap = 16f;
    public float arrowSize = 14f;

    private VisualElement root;
    private VisualElement appRoot;
    private VisualElement window;
    private VisualElement arrow;
    private Label titleLabel;
    private Label countLabel;
    private Label bodyLabel;
    private Button backBtn;
    private Button nextBtn;
    private Button skipBtn;
    /// <summary>
    /// True while an automatic first-run start is pending. It is cleared as soon as the tour starts
    /// by any path.
    /// </summary>
    private bool armed;
    private bool placing;

    public void Initialize(UIDocument doc)
    {
        if (doc == null) { Debug.LogWarning("[TutorialController] doc is null."); return; }
        root = doc.rootVisualElement;
        appRoot = root.Q("app") ?? root;
        steps = TutorialSteps.Build();
        BuildWindow();
        appRoot.RegisterCallback<GeometryChangedEvent>(OnAppGeometryChanged);
        appRoot.RegisterCallback<KeyDownEvent>(OnRootKeyDown, TrickleDown.TrickleDown);
        // The tour auto-starts only when the saved preference says it has not been seen. Stop
        // writes that preference.
        armed = !UserPreferences.GetTutorialSeen(false);
    }

    private void Update()
    {
        if (!armed || isOpen || window == null) return;
        // Waiting while the welcome window is open keeps both from showing at once. The check
        // repeats every frame until it closes.
        if (welcomeWindow != null && welcomeWindow.IsOpen) return;
        armed = false;
        StartTour();
    }

    public void StartTour()
    {
        if (window == null) return;
        armed = false;
        index = 0;
        isOpen = true;
        window.style.display = DisplayStyle.Flex;
        ShowStep();
    }

    public void Stop()
    {
        isOpen = false;
        if (window != null) window.style.display = DisplayStyle.None;
        if (revealer != null) revealer.StopFlash();
        UserPreferences.SaveTutorialSeen(true);
    }

    public void Toggle()
    {
        if (isOpen) Stop();
        else StartTour();
    }

    public void Next()
    {
        // With null steps or an out-of-range index there is no current step, so Next simply
        // advances.
        TutorialStep cur = steps != null && index >= 0 && index < steps.Count ? steps[index] : null;
        if (cur != null && !string.IsNullOrEmpty(cur.actionOnNext))
        {
            RunAction(cur.actionOnNext);
            // Waits a frame so that style and layout of what the action opened are resolved first.
            int from = index;
            // The check drops the advance if Skip, Escape or Back happened during that frame.
            // Example: on step 0, Next opens the new-project window, and one frame later the
            // search for a showable step starts after 0.
            window.schedule.Execute(() => { if (isOpen && index == from) AdvanceFrom(from); });
            return;
        }
        AdvanceFrom(index);
    }

    private void AdvanceFrom(int from)
    {
        // Steps whose targets cannot be resolved are skipped. Running past the last one ends the
        // tour, which also marks it as seen.
        for (int i = from + 1; i < steps.Count; i++)
        {
            if (StepIsShowable(steps[i])) { index = i; ShowStep(); return; }
        }
        Stop();
    }

    public void Back()
    {
        // If no earlier step is showable, index and the window stay as they are.
        for (int i = index - 1; i >= 0; i--)
        {
            if (StepIsShowable(steps[i])) { index = i; ShowStep(); return; }
        }
    }

    public bool StepIsShowable(TutorialStep s)
    {
        if (s == null) return false;
        // A step with no target names is always shown, with the window centred in the app.
        if (string.IsNullOrEmpty(s.targetName) && string.IsNullOrEmpty(s.fallbackTargetName)) return true;
        return FindTarget(s) != null;
    }

    public void RunAction(string token)
    {
        // Only this one token is recognised. Any other non-empty token runs nothing but still
        // delays the advance by a frame.
        if (token == "new.project" && newProjectWindow != null) newProjectWindow.SetOpen(true);
    }

    public VisualElement FindTarget(TutorialStep s)
    {
        if (root == null || s == null) return null;
        // The fallback is tried only when the primary name cannot be resolved. The save step uses
        // this to point at projects-btn when project-save-btn is not usable.
        VisualElement primary = Resolve(s.targetName);
        if (primary != null) return primary;
        return Resolve(s.fallbackTargetName);
    }

    private VisualElement Resolve(string name)
    {
        if (string.IsNullOrEmpty(name)) return null;
        VisualElement hit = root.Q(name);
        if (hit == null) return null;
        // A target with display None, or 1 pixel or less wide or high, counts as absent, and this
        // makes its step unshowable.
        if (hit.resolvedStyle.display == DisplayStyle.None) return null;
        Rect wb = hit.worldBound;
        if (wb.width <= 1f || wb.height <= 1f) return null;
        return hit;
    }

    private void BuildWindow()
    {
        window = new VisualElement();
        window.name = "tutorial-window";
        window.AddToClassList("tut-window");
        window.style.width = windowWidth;
        window.style.display = DisplayStyle.None;

        arrow = new VisualElement();
        arrow.name = "tutorial-arrow";
        arrow.AddToClassList("tut-arrow");
        arrow.style.width = arrowSize;
        arrow.style.height = arrowSize;
        // A square rotated 45 degrees. PlaceArrow pushes half of it past the window edge, so one
        // corner points at the target.
        arrow.style.rotate = new Rotate(new Angle(45f));
        arrow.pickingMode = PickingMode.Ignore;
        window.Add(arrow);

        VisualElement header = new VisualElement();
        header.AddToClassList("tut-header");
        titleLabel = new Label("");
        titleLabel.AddToClassList("tut-title");
        titleLabel.pickingMode = PickingMode.Ignore;
        countLabel = new Label("");
        countLabel.AddToClassList("tut-count");
        countLabel.pickingMode = PickingMode.Ignore;
        header.Add(titleLabel);
        header.Add(countLabel);
        window.Add(header);

        bodyLabel = new Label("");
        bodyLabel.AddToClassList("tut-body");
        bodyLabel.pickingMode = PickingMode.Ignore;
        window.Add(bodyLabel);

        VisualElement row = new VisualElement();
        row.AddToClassList("tut-row");
        // Skip calls Stop, so it also marks the tour as seen.
        skipBtn = new Button(Stop);
        skipBtn.text = "Skip";
        skipBtn.AddToClassList("tut-btn");
        skipBtn.AddToClassList("tut-btn-quiet");
        row.Add(skipBtn);
        VisualElement spacer = new VisualElement();
        spacer.AddToClassList("tut-spacer");
        spacer.pickingMode = PickingMode.Ignore;
        row.Add(spacer);
        backBtn = new Button(Back);
        backBtn.text = "Back";
        backBtn.AddToClassList("tut-btn");
        row.Add(backBtn);
        nextBtn = new Button(Next);
        nextBtn.text = "Next";
        nextBtn.AddToClassList("tut-btn");
        nextBtn.AddToClassList("tut-btn-go");
        row.Add(nextBtn);
        window.Add(row);

        window.RegisterCallback<GeometryChangedEvent>(OnWindowGeometryChanged);
        appRoot.Add(window);
    }

    private void ShowStep()
    {
        if (steps == null || index < 0 || index >= steps.Count) { Stop(); return; }
        TutorialStep s = steps[index];
        titleLabel.text = s.title;
        bodyLabel.text = s.body;
        // Counts every step, including ones that will be skipped. For example, index 2 of 9 steps
        // shows "3 / 9".
        countLabel.text = (index + 1) + " / " + steps.Count;
        backBtn.SetEnabled(index > 0);
        // On the last step, Next finds no later step and stops the tour.
        nextBtn.text = index >= steps.Count - 1 ? "Done" : "Next";
        VisualElement target = FindTarget(s);
        if (target != null && revealer != null) revealer.NavigateTo(target);
        // Placement is deferred because the new texts are not laid out yet, and the window would
        // still have the previous step's size.
        window.schedule.Execute(() => Place());
    }

    private void OnWindowGeometryChanged(GeometryChangedEvent evt) { Place(); }
    private void OnAppGeometryChanged(GeometryChangedEvent evt) { if (isOpen) Place(); }

    public void Place()
    {
        if (!isOpen || window == null || appRoot == null) return;
        // Prevents a nested placement while one is running, since PlaceInner writes the window's
        // and arrow's positions.
        if (placing) return;
        placing = true;
        try { PlaceInner(); } finally { placing = false; }
    }

    private void PlaceInner()
    {
        float aw = appRoot.contentRect.width;
        float ah = appRoot.contentRect.height;
        float ww = window.layout.width;
        float wh = window.layout.height;
        // Sizes are NaN or near zero before the first layout pass, so placement waits for a later
        // geometry change.
        if (float.IsNaN(ww) || float.IsNaN(wh) || ww <= 1f || wh <= 1f) return;
        if (aw <= 1f || ah <= 1f) return;

        TutorialStep s = steps != null && index >= 0 && index < steps.Count ? steps[index] : null;
        VisualElement target = FindTarget(s);
        if (s == null || target == null)
        {
            arrow.style.display = DisplayStyle.None;
            // With no target, the window is centred in the app but kept at least gap from the left
            // and top edges.
            window.style.left = Mathf.Max(gap, (aw - ww) * 0.5f);
            window.style.top = Mathf.Max(gap, (ah - wh) * 0.5f);
            return;
        }

        Rect tb = target.worldBound;
        // worldBound is in panel coordinates, while the window's left and top are set in appRoot's
        // space, so the target's corners are converted first.
        Vector2 tlTopLevel = appRoot.WorldToLocal(new Vector2(tb.xMin, tb.yMin));
        Vector2 brTopLevel = appRoot.WorldToLocal(new Vector2(tb.xMax, tb.yMax));
        Rect t = new Rect(tlTopLevel.x, tlTopLevel.y, brTopLevel.x - tlTopLevel.x, brTopLevel.y - tlTopLevel.y);

        if (s.centerOfTarget)
        {
            float half = 12f;
            // Shrinks a large target to a 24-pixel square at its middle, so the window sits beside
            // the centre instead of outside the whole element. Example: an 800x600 overlay at
            // (100, 50) becomes (488, 338, 24, 24). With side Right and gap 16, the window's left
            // is 528 and it is centred on y 350.
            t = new Rect(t.center.x - half, t.center.y - half, half * 2f, half * 2f);
        }

        TutorialStep.Side side = ChooseSide(s.preferredSide, t, ww, wh, aw, ah);
        float left;
        float top;
        switch (side)
        {
            case TutorialStep.Side.Left:
                left = t.xMin - gap - ww;
                top = t.center.y - wh * 0.5f;
                break;
            case TutorialStep.Side.Above:
                left = t.center.x - ww * 0.5f;
                top = t.yMin - gap - wh;
                break;
            case TutorialStep.Side.Below:
                left = t.center.x - ww * 0.5f;
                top = t.yMax + gap;
                break;
            default:
                left = t.xMax + gap;
                top = t.center.y - wh * 0.5f;
                break;
        }

        // Keeps the window at least gap inside the app. The Max stops the upper bound from falling
        // below gap when the window is wider or taller than the app. Example: aw 1000, ww 330 and
        // gap 16 allow left from 16 to 654.
        left = Mathf.Clamp(left, gap, Mathf.Max(gap, aw - ww - gap));
        top = Mathf.Clamp(top, gap, Mathf.Max(gap, ah - wh - gap));
        window.style.left = left;
        window.style.top = top;
        PlaceArrow(side, t, left, top, ww, wh);
    }

    private TutorialStep.Side ChooseSide(TutorialStep.Side want, Rect t, float ww, float wh, float aw, float ah)
    {
        // Tries the opposite side next. If neither fits, it keeps the preferred side and the clamp
        // in PlaceInner pushes the window inward, possibly over the target.
        if (Fits(want, t, ww, wh, aw, ah)) return want;
        TutorialStep.Side opp = Opposite(want);
        if (Fits(opp, t, ww, wh, aw, ah)) return opp;
        return want;
    }

    private bool Fits(TutorialStep.Side side, Rect t, float ww, float wh, float aw, float ah)
    {
        switch (side)
        {
            case TutorialStep.Side.Left: return (t.xMin - gap - ww) >= gap;
            case TutorialStep.Side.Right: return (t.xMax + gap + ww) <= (aw - gap);
            case TutorialStep.Side.Above: return (t.yMin - gap - wh) >= gap;
            // The default branch handles Below.
            default: return (t.yMax + gap + wh) <= (ah - gap);
        }
    }

    private TutorialStep.Side Opposite(TutorialStep.Side side)
    {
        switch (side)
        {
            case TutorialStep.Side.Left: return TutorialStep.Side.Right;
            case TutorialStep.Side.Right: return TutorialStep.Side.Left;
            case TutorialStep.Side.Above: return TutorialStep.Side.Below;
            default: return TutorialStep.Side.Above;
        }
    }

    private void PlaceArrow(TutorialStep.Side side, Rect t, float left, float top, float ww, float wh)
    {
        arrow.style.display = DisplayStyle.Flex;
        // Arrow offsets are relative to the window. The arrow sits half outside the edge facing
        // the target and slides along that edge to the target's centre, staying at least 8 pixels
        // from the corners. Example: for Below, with target centre x 500, window left 335 and
        // width 330, ax is 500 - 335 - 7 = 158, inside 8 to 308.
        float half = arrowSize * 0.5f;
        float margin = 8f;
        float ax;
        float ay;
        switch (side)
        {
            case TutorialStep.Side.Left:
                ax = ww - half;
                ay = Mathf.Clamp((t.center.y - top) - half, margin, wh - arrowSize - margin);
                break;
            case TutorialStep.Side.Above:
                ax = Mathf.Clamp((t.center.x - left) - half, margin, ww - arrowSize - margin);
                ay = wh - half;
                break;
            case TutorialStep.Side.Below:
                ax = Mathf.Clamp((t.center.x - left) - half, margin, ww - arrowSize - margin);
                ay = -half;
                break;
            default:
                ax = -half;
                ay = Mathf.Clamp((t.center.y - top) - half, margin, wh - arrowSize - margin);
                break;
        }
        arrow.style.left = ax;
        arrow.style.top = ay;
    }

    private void OnRootKeyDown(KeyDownEvent evt)
    {
        // The handler is registered in the trickle-down phase on appRoot, so Escape closes the
        // tour before the focused element receives the key. Stopping propagation keeps the key
        // from reaching it.
        if (isOpen && evt.keyCode == KeyCode.Escape)
        {
            Stop();
            evt.StopPropagation();
        }
    }
}
