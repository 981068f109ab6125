using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UIElements;
using MeasureMode = UnityEngine.UIElements.VisualElement.MeasureMode;

/// <summary>
/// Floating-labels mode: while the pointer is over the left dock, a chip
/// with the tool's name floats out to the right of every button.
/// </summary>
public class DockLabelOverlay : MonoBehaviour
{
    public UIDocument uiDocument;

    public bool enableDockLabels = true;
    public float openDelaySeconds = 0.5f;
    public float gapPixels;
    public float labelExtraHeight = 6f;
    public string dockName = "toolbar-center";
    public string buttonClass = "seg-btn";
    public string activeClass = "seg-btn-active";
    public string hoverClass = "seg-btn-hover";
    public Color restingText = new Color(0.76f, 0.78f, 0.82f, 1f);
    public Color hoveredText = new Color(1f, 1f, 1f, 1f);

    // The dock's own colour is often transparent by design (only its
    // children draw), and the chip floats over the viewport, so its
    // alpha is what decides whether the text is readable.
    public float labelLighten = 0.035f;
    public Color labelBaseFallback = new Color(0.1f, 0.11f, 0.13f, 0.96f);
    public float labelBandInset = 2f;

    public string infoIconResource = "Icons/teenyinfo";
    public float infoIconSize = 12f;
    public string docsBaseUrl = "https://www.paint-docs.example/docs/";

    public ToolbarDockScroller scroller;
    private readonly List<VisualElement> pool = new List<VisualElement>();
    private readonly List<VisualElement> bands = new List<VisualElement>();
    private readonly List<Label> texts = new List<Label>();
    private readonly List<VisualElement> infoIcons = new List<VisualElement>();
    private readonly List<Button> labelTargets = new List<Button>();
    private readonly List<Button> buttons = new List<Button>();
    public PaintInputBlocker paintInputBlocker;
    public OrbitCamera orbitCamera;
    public float clickDragThresholdFallback = 10f;
    public float tooltipGapPixels = 8f;
    public float wheelPixelsPerNotch = 48f;

    public RuntimeTooltipManager tooltipManager;

    public float closeGraceSeconds = 0.15f;

    public static float LastColumnWidth;
    public static Button LastActivatedButton;
    public string[] hideWhileOpen = new[]
    {
        "uvmap-btn", "anim-btn",
        "viewport-brush-sliders",
        "notes-badge",
        "help-button", "bug-report-button", "feature-search-button",
    };

    private VisualElement host;
    private VisualElement dock;
    private Button hoverClassButton;
    private readonly List<VisualElement> hidden = new List<VisualElement>();
    private Rect columnRect;
    private bool built;
    private bool showing;
    private bool chromeHidden;
    private bool loggedOnce;
    private bool gesturePressed;
    private Plan gesturePlan;
    private Vector2 gesturePressPos;
    private float gesturePressOffset;
    private Button gesturePressButton;
    private bool gestureCaptured;
    private bool gestureMoved;
    private bool heldLastFrame;
    private float outsideSince = -1f;
    private float dwellSince = -1f;
    private bool pointerOwned;
    private bool cameraWasBlocked;
    private const string ExtenderName = "dock-hit-extender";

    public void Initialize(UIDocument doc)
    {
        uiDocument = doc;
        Build();
    }

    private void Build()
    {
        if (built || uiDocument == null || uiDocument.rootVisualElement == null)
        {
            return;
        }

        var root = uiDocument.rootVisualElement;
        // Chips are parented to the "app" element when present, else the root; every chip position
        // is converted into this host's space.
        host = root.Q<VisualElement>("app") ?? root;
        dock = root.Q<VisualElement>(dockName);
        if (dock == null)
        {
            return;
        }

        if (scroller == null)
        {
            scroller = GetComponent<ToolbarDockScroller>();
        }
        if (scroller == null)
        {
            scroller = FindObjectOfType<ToolbarDockScroller>();
        }
        if (scroller == null)
        {
            Debug.LogWarning(
                "DockLabelOverlay: no ToolbarDockScroller in the scene - the left dock cannot be dragged.");
        }

        // The stored preference overrides the serialised value, which only serves as its default.
        enableDockLabels = UserPreferences.GetDockLabels(enableDockLabels);

        if (paintInputBlocker == null)
        {
            paintInputBlocker = FindObjectOfType<PaintInputBlocker>();
        }
        if (orbitCamera == null)
        {
            orbitCamera = FindObjectOfType<OrbitCamera>();
        }

        if (tooltipManager == null)
        {
            tooltipManager = GetComponent<RuntimeTooltipManager>();
        }
        if (tooltipManager == null)
        {
            tooltipManager = FindObjectOfType<RuntimeTooltipManager>();
        }

        built = true;
    }

    public void SetEnabled(bool on)
    {
        enableDockLabels = on;
        UserPreferences.SaveDockLabels(on);
        if (!on)
        {
            AbortGesture();
            showing = false;
            dwellSince = -1f;
            HideAll();
        }
    }

    public bool IsEnabled()
    {
        return enableDockLabels;
    }

    private void Update()
    {
        if (!built)
        {
            Build();
            if (!built)
            {
                return;
            }
        }

        if (scroller != null)
        {
            // The scroller's own left-button drag is switched off while the labels are enabled,
            // because RunGesture drives the drag instead; two drivers would fight over the offset.
            scroller.handleLeftDrag = !enableDockLabels;
        }

        if (!enableDockLabels)
        {
            AbortGesture();
            showing = false;
            dwellSince = -1f;
            HideAll();
            return;
        }

        var panel = uiDocument.rootVisualElement.panel;
        if (panel == null)
        {
            HideAll();
            return;
        }

        // Mouse, pen or a finger - PointerInput collapses whichever is in
        // use to one point, so the overlay works the same on all three.
        Vector2 screen = PointerInput.Position();
        bool held = PointerInput.IsPressed();

        // Screen space has its origin at the bottom, the panel at the top;
        // ScreenToPanel then applies the panel's scaling.
        Vector2 panelPos = RuntimePanelUtils.ScreenToPanel(
            panel,
            new Vector2(screen.x, Screen.height - screen.y));

        bool overDock = dock.worldBound.Contains(panelPos);
        if (overDock)
        {
            EnsureExtenders();
        }

        VisualElement pick = panel.Pick(panelPos);
        Button picked = DockButtonOf(pick);
        // Both tests are needed: the pick can land on a dock button's descendant while the point
        // lies outside the dock's bounds, for example under a chip.
        bool atButton = overDock && picked != null;
        bool overColumn = showing && columnRect.Contains(panelPos);

        // A press held anywhere keeps the column open, so a drag that wanders off the dock and
        // column doesn't close it mid-gesture.
        bool keepOpen = overDock || overColumn || held || gesturePressed;
        if (keepOpen)
        {
            outsideSince = -1f;
        }
        else if (outsideSince < 0)
        {
            // Stamped only on the first frame outside; the close grace is measured from then, not
            // from the latest frame.
            outsideSince = Time.unscaledTime;
        }

        // Opening is told apart from passing: you have to dwell on a
        // button, so a straight move along the dock - or a drag that
        // passes across it - never opens anything.
        if (showing || !atButton)
        {
            // Leaving the button, even for one frame, restarts the dwell, so the open delay needs
            // an unbroken rest on a button.
            dwellSince = -1f;
        }
        else if (dwellSince < 0)
        {
            dwellSince = Time.unscaledTime;
        }

        // With openDelaySeconds 0.5, a pointer landing on a button at t = 3.0 opens the column on
        // the first frame at or after t = 3.5.
        if (!showing && atButton && Time.unscaledTime - dwellSince >= openDelaySeconds)
        {
            showing = true;
            dwellSince = -1f;

            // Bring the chips above anything added to the host since they
            // were built.
            for (int i = 0; i < pool.Count; i++)
            {
                pool[i].BringToFront();
            }
        }
        else if (showing && !keepOpen && Time.unscaledTime - outsideSince >= closeGraceSeconds)
        {
            showing = false;
        }

        if (showing)
        {
            ShowAll(picked, panelPos);
        }
        else
        {
            HideAll();
        }

        // Scrolling the open column scrolls the dock itself - the
        // column covers most of it, so the wheel must reach it here.
        if (showing && overColumn && !overDock && scroller != null && scroller.CanDrag)
        {
            float wheel = PointerInput.ScrollY();
            if (Mathf.Abs(wheel) > 0.01f)
            {
                scroller.velocity = 0f;
                // Only the sign of the wheel is used: each frame with scroll input moves
                // wheelPixelsPerNotch, e.g. 48 px, whatever the wheel's magnitude. A positive
                // wheel lowers the offset.
                scroller.SetOffset(scroller.Offset - Mathf.Sign(wheel) * wheelPixelsPerNotch);
            }
        }

        RunGesture(held, panelPos, pick, picked);
    }

    private void RunGesture(bool held, Vector2 panelPos, VisualElement pick, Button picked)
    {
        bool pressedNow = held && !heldLastFrame;
        bool releasedNow = !held && heldLastFrame;
        // Must be updated before the early returns below, or a release outside a gesture would
        // register as a fresh press next frame.
        heldLastFrame = held;

        if (!gesturePressed)
        {
            if (!pressedNow)
            {
                return;
            }

            bool startedOnDock = dock.worldBound.Contains(panelPos);
            bool startedOnColumn = showing && columnRect.Contains(panelPos);
            if (!startedOnDock && !startedOnColumn)
            {
                return;
            }

            gesturePressed = true;
            gesturePlan = Plan.Undecided;
            gestureMoved = false;
            gesturePressPos = panelPos;
            if (scroller != null)
            {
                // Stopping the scroller's momentum first makes the offset recorded next the one
                // the drag is measured against.
                scroller.velocity = 0f;
            }
            gesturePressOffset = scroller != null ? scroller.Offset : 0f;
            gesturePressButton = picked;
            CaptureForGesture();
        }

        Vector2 travel = panelPos - gesturePressPos;

        // The plan is decided once, when travel first reaches the threshold, and holds until
        // release. Vertical or equal travel means Scroll, otherwise Pick; e.g. a 12 px move at (5,
        // 11) against a 10 px threshold is a scroll.
        if (!gestureMoved && travel.magnitude >= CurrentThreshold())
        {
            gestureMoved = true;
            // A gesture released before reaching the threshold stays Undecided and is treated as a
            // click below, the same as Pick.
            gesturePlan = Mathf.Abs(travel.y) >= Mathf.Abs(travel.x) ? Plan.Scroll : Plan.Pick;
            if (gesturePlan == Plan.Scroll && scroller != null)
            {
                scroller.BeginGesture();
            }
        }

        if (gesturePlan == Plan.Scroll && scroller != null && scroller.CanDrag)
        {
            // Fingers and the scroller's content move in opposite
            // directions - drag up to bring the lower buttons into
            // reach, as a page drags.
            scroller.DragTo(gesturePressOffset - travel.y);
        }

        if (!releasedNow)
        {
            return;
        }

        Plan plan = gesturePlan;
        // State is cleared and capture released before any click is sent, so a handler reacting to
        // the click sees no gesture in progress.
        gesturePressed = false;
        gestureMoved = false;
        gesturePressButton = null;
        gesturePlan = Plan.Undecided;
        ReleaseGestureCapture();

        if (plan == Plan.Scroll)
        {
            if (scroller != null)
            {
                scroller.EndGesture();
            }
            return;
        }

        // The release point decides the click: an info icon opens the
        // docs, a chip clicks the button it stands in for, and a dock
        // button clicks itself.
        int infoIndex = InfoIndexOf(pick);
        if (infoIndex >= 0)
        {
            OnInfoClicked(infoIndex);
            return;
        }

        int labelIndex = LabelIndexOf(pick);
        if (labelIndex >= 0)
        {
            // labelTargets is in step with pool, filled by ShowAll for the visible chips; an index
            // past the live count holds null, which ClickButton ignores.
            ClickButton(labelTargets[labelIndex]);
            return;
        }

        // picked is the button under the release point, not gesturePressButton, so a press on one
        // button released on another clicks the second.
        if (picked != null)
        {
            ClickButton(picked);
        }
    }

    private int LabelIndexOf(VisualElement ve)
    {
        // Walks up from the picked element to the chip it belongs to.
        for (; ve != null && ve != host; ve = ve.parent)
        {
            int i = pool.IndexOf(ve);
            if (i >= 0)
            {
                return i;
            }
        }

        return -1;
    }

    private int InfoIndexOf(VisualElement ve)
    {
        // Matches the icon element itself only; the icon has no picking children.
        return ve == null ? -1 : infoIcons.IndexOf(ve);
    }

    /// <summary>
    /// Settles any gesture in progress and hands the left drag back to the
    /// scroller when this object goes away.
    /// </summary>
    private void OnDisable()
    {
        // The scroller gets the left drag back because it no longer has the overlay driving it;
        // the camera's block state is restored by HideAll.
        AbortGesture();
        if (scroller != null)
        {
            scroller.handleLeftDrag = true;
        }
        showing = false;
        HideAll();
    }

    /// <summary>
    /// Ends a gesture in progress without a click, letting the scroller
    /// finish its drag as a release would.
    /// </summary>
    private void AbortGesture()
    {
        if (!gesturePressed)
        {
            return;
        }

        // Unlike a release, this sends no click, and EndGesture is called whatever the plan,
        // including Undecided and Pick.
        gesturePressed = false;
        gestureMoved = false;
        gesturePlan = Plan.Undecided;
        gesturePressButton = null;
        ReleaseGestureCapture();

        if (scroller != null)
        {
            scroller.EndGesture();
        }
    }

    private void CaptureForGesture()
    {
        // The root captures the pointer for the length of the gesture, so
        // elements passed over mid-drag don't receive its events.
        // Released at each gesture's own end.
        gestureCaptured = false;
        if (host == null || host.panel == null)
        {
            return;
        }

        // Both the mouse and the first pen pointer are captured, because PointerInput may be
        // reporting either.
        PointerCaptureHelper.CapturePointer(host, PointerId.mousePointerId);
        PointerCaptureHelper.CapturePointer(host, PointerId.penPointerIdBase);
        gestureCaptured = true;
    }

    private void ReleaseGestureCapture()
    {
        if (!gestureCaptured)
        {
            return;
        }

        // Cleared before the host check so a vanished host doesn't leave the flag set and retry
        // forever.
        gestureCaptured = false;
        if (host == null)
        {
            return;
        }

        if (PointerCaptureHelper.HasPointerCapture(
            host, PointerId.mousePointerId))
        {
            PointerCaptureHelper.ReleasePointer(
                host, PointerId.mousePointerId);
        }
        if (PointerCaptureHelper.HasPointerCapture(
            host, PointerId.penPointerIdBase))
        {
            PointerCaptureHelper.ReleasePointer(
                host, PointerId.penPointerIdBase);
        }
    }

    private Button DockButtonOf(VisualElement ve)
    {
        // Stops at the dock, so a button outside it, or the dock itself, is never returned.
        for (; ve != null && ve != dock; ve = ve.parent)
        {
            if (ve is Button button && ve.ClassListContains(buttonClass))
            {
                return button;
            }
        }

        return null;
    }

    /// <summary>
    /// A button that starts right of the dock's left edge leaves a strip
    /// that belongs to no button. An invisible child covering that strip
    /// keeps those pixels part of the button.
    /// </summary>
    private void EnsureExtenders()
    {
        buttons.Clear();
        // Re-queried each frame over the dock, so buttons added or moved later get extenders too.
        dock.Query<Button>(null, buttonClass).ToList(buttons);
        float dockLeft = dock.worldBound.xMin;

        for (int i = 0; i < buttons.Count; i++)
        {
            Button button = buttons[i];
            float overhang = button.worldBound.xMin - dockLeft;
            // Buttons flush with or past the dock's left edge need no extender; an existing one
            // from an earlier layout is left as it was.
            if (overhang <= 0f)
            {
                continue;
            }

            var extender = button.Q<VisualElement>(ExtenderName);
            if (extender == null)
            {
                extender = new VisualElement();
                extender.name = ExtenderName;
                extender.pickingMode = PickingMode.Position;
                extender.style.position = Position.Absolute;
                extender.style.top = 0;
                extender.style.bottom = 0;
                button.Add(extender);
            }

            // Placed to the left of the button by its overhang; e.g. a button starting 4 px right
            // of the dock edge gets an extender at left -4, width 4.
            extender.style.left = -overhang;
            extender.style.width = overhang;
        }
    }

    private void ShowAll(Button hoveredButton, Vector2 panelPos)
    {
        // The header strip and corner buttons draw over the top of the
        // column, so while it's open they hide rather than double up
        // underneath the chips.
        SetChromeHidden(true);
        SetPointerOwned(true);

        buttons.Clear();
        dock.Query<Button>(null, buttonClass).ToList(buttons);

        // Visible buttons only, and only those whose centre lies inside
        // the dock.
        Rect dockBounds = dock.worldBound;
        Button hoveredApplied = null;
        int count = 0;
        float width = 0f;
        for (int i = 0; i < buttons.Count; i++)
        {
            Button button = buttons[i];
            // Hidden buttons and those scrolled so their centre is outside the dock get no chip;
            // chips are packed in order, so chip indices don't match button indices.
            if (button.resolvedStyle.display == DisplayStyle.None)
            {
                continue;
            }

            Rect geom = button.worldBound;
            if (geom.height <= 0f || geom.center.y < dockBounds.yMin || geom.center.y > dockBounds.yMax)
            {
                continue;
            }

            // A button with no tooltip text gets no chip.
            string shortName = ShortName(button.tooltip);
            if (string.IsNullOrEmpty(shortName))
            {
                continue;
            }

            // GetChip grows pool, texts, bands, infoIcons and labelTargets together; they must
            // stay the same length.
            VisualElement chip = GetChip(count);
            Label label = texts[count];
            labelTargets[count] = button;
            count++;

            label.text = shortName;
            chip.tooltip = button.tooltip;
            chip.style.display = DisplayStyle.Flex;

            // Measured directly, because a chip's resolved width lags by a layout pass and the
            // column must fit the widest name this frame.
            float chipWidth = label.MeasureTextSize(shortName, 0f, MeasureMode.Undefined, 0f, MeasureMode.Undefined).x
                + label.resolvedStyle.paddingRight
                + infoIconSize
                + chip.resolvedStyle.paddingLeft
                + chip.resolvedStyle.paddingRight
                + chip.resolvedStyle.borderRightWidth;
            if (chipWidth > width)
            {
                width = chipWidth;
            }
        }

        // Measuring can return NaN before the text has a font or layout; the width falls back to
        // 0.
        if (float.IsNaN(width))
        {
            width = 0f;
        }

        LastColumnWidth = width;

        // These bounds are in panel space, like panelPos, while chip styles are in host space.
        float left = float.MaxValue;
        float right = float.MinValue;
        float top = float.MaxValue;
        float bottom = float.MinValue;
        for (int i = 0; i < count; i++)
        {
            Button button = labelTargets[i];
            Rect geom = button.worldBound;
            VisualElement chip = pool[i];
            Label text = texts[i];

            // Every chip gets the full column width, so the column reads
            // as one block.
            chip.style.width = width;

            // Each chip spans its button's height plus labelExtraHeight,
            // converted into the host's space.
            float extraHalf = labelExtraHeight * 0.5f;
            float chipTop = geom.yMin - extraHalf;
            float chipBottom = geom.yMax + extraHalf;
            Vector2 local = host.WorldToLocal(
                new Vector2(geom.xMax + gapPixels, chipTop));
            Vector2 localBot = host.WorldToLocal(
                new Vector2(geom.xMax + gapPixels, chipBottom));
            // Taken from two converted points, so any scale between panel and host applies to the
            // height as well.
            float chipHeight = localBot.y - local.y;

            chip.style.left = local.x;
            chip.style.top = local.y;
            chip.style.height = chipHeight;
            // Min and max are pinned too, so the label's content can't grow or shrink the chip
            // past its button.
            chip.style.minHeight = chipHeight;
            chip.style.maxHeight = chipHeight;

            // The column must cover every chip's rect, so the pointer
            // counts as over the column anywhere along it.
            float chipScreenLeft = geom.xMax + gapPixels;
            if (chipScreenLeft < left)
            {
                left = chipScreenLeft;
            }

            if (chipScreenLeft + width > right)
            {
                right = chipScreenLeft + width;
            }

            if (chipTop < top)
            {
                top = chipTop;
            }

            if (chipBottom > bottom)
            {
                bottom = chipBottom;
            }

            // A row is lit when its button is hovered or the pointer is on
            // its chip; only the chip itself moves the hover class.
            bool inChip = panelPos.x >= chipScreenLeft
                && panelPos.x <= chipScreenLeft + width
                && panelPos.y >= chipTop
                && panelPos.y <= chipBottom;
            bool hovered = button == hoveredButton || inChip;
            if (inChip)
            {
                hoveredApplied = button;
            }

            // Several rows can count as hovered, the hovered button's and the chip under the
            // pointer; the last one in order sets the tooltip anchor.
            if (hovered && tooltipManager != null)
            {
                tooltipManager.SetAnchorOverride(new Vector2(
                    chipScreenLeft + width + tooltipGapPixels,
                    chipTop));
            }

            if (button.ClassListContains(activeClass))
            {
                // An active button's chip takes the button's own text colour, ahead of hover.
                text.style.color = button.resolvedStyle.color;
            }
            else if (hovered)
            {
                text.style.color = hoveredText;
            }
            else
            {
                text.style.color = restingText;
            }

            // The band is inset from the chip's top and bottom and takes
            // the button's background.
            VisualElement band = bands[i];
            float inset = extraHalf + labelBandInset;
            band.style.top = inset;
            band.style.bottom = inset;
            band.style.backgroundColor = LabelBackgroundFor(button);

            if (!loggedOnce && chip.resolvedStyle.height > 0f)
            {
                loggedOnce = true;
                Debug.Log(
                    $"DockLabelOverlay: button {geom.height}px, "
                    + $"label set {chipHeight}px, "
                    + $"label resolved {chip.resolvedStyle.height}px");
            }
        }

        // Surplus chips from a longer earlier list are hidden and their targets cleared so a stale
        // index can't click a button.
        for (int i = count; i < pool.Count; i++)
        {
            pool[i].style.display = DisplayStyle.None;
            labelTargets[i] = null;
        }

        SetHoverClass(hoveredApplied);

        // An empty column has a zero rect, so overColumn is false and it can't keep itself open.
        columnRect = count > 0 ? Rect.MinMaxRect(left, top, right, bottom) : new Rect(0, 0, 0, 0);
    }

    /// <summary>
    /// The dock's fill where it is visible, the fallback colour where it
    /// isn't, blended toward the button's own fill by that fill's alpha and
    /// lightened a little. The alpha is always the fallback's.
    /// </summary>
    public Color LabelBackgroundFor(Button b)
    {
        Color baseColor = labelBaseFallback;
        // A dock nearly transparent, 0.05 alpha or less, counts as having no fill.
        if (dock != null && dock.resolvedStyle.backgroundColor.a > 0.05f)
        {
            baseColor = dock.resolvedStyle.backgroundColor;
        }

        Color lifted = baseColor;
        if (b != null)
        {
            Color fill = b.resolvedStyle.backgroundColor;
            if (fill.a > 0.001f)
            {
                // e.g. base (0.1, 0.11, 0.13) with a fill of (0.3, 0.3, 0.3, 0.5) gives (0.2,
                // 0.205, 0.215), then plus 0.035 gives (0.235, 0.24, 0.25).
                lifted = new Color(
                    Mathf.Lerp(baseColor.r, fill.r, fill.a),
                    Mathf.Lerp(baseColor.g, fill.g, fill.a),
                    Mathf.Lerp(baseColor.b, fill.b, fill.a),
                    baseColor.a);
            }
        }

        return new Color(
            Mathf.Clamp01(lifted.r + labelLighten),
            Mathf.Clamp01(lifted.g + labelLighten),
            Mathf.Clamp01(lifted.b + labelLighten),
            labelBaseFallback.a);
    }

    /// <summary>
    /// While the column is open, painting and camera input are blocked;
    /// the camera's previous block state is restored when it closes.
    /// </summary>
    private void SetPointerOwned(bool owned)
    {
        // Guards the save of the camera's state: called every frame, it must record blockInput
        // only on the change to owned, or it would save its own true.
        if (pointerOwned == owned)
        {
            return;
        }

        pointerOwned = owned;

        if (paintInputBlocker != null)
        {
            paintInputBlocker.dockLabelsOpen = owned;
        }

        if (orbitCamera == null)
        {
            return;
        }

        if (owned)
        {
            cameraWasBlocked = orbitCamera.blockInput;
            orbitCamera.blockInput = true;
        }
        else
        {
            orbitCamera.blockInput = cameraWasBlocked;
        }
    }

    private void HideAll()
    {
        SetPointerOwned(false);

        for (int i = 0; i < pool.Count; i++)
        {
            pool[i].style.display = DisplayStyle.None;
        }

        columnRect = new Rect(0, 0, 0, 0);
        SetHoverClass(null);
        SetChromeHidden(false);
    }

    /// <summary>
    /// Moves the hover class to the button whose chip is under the
    /// pointer, removing it from the previous one.
    /// </summary>
    private void SetHoverClass(Button b)
    {
        if (hoverClassButton == b)
        {
            return;
        }

        if (hoverClassButton != null)
        {
            hoverClassButton.RemoveFromClassList(hoverClass);
        }

        hoverClassButton = b;

        if (hoverClassButton != null)
        {
            hoverClassButton.AddToClassList(hoverClass);
        }
    }

    /// <summary>
    /// Hides the elements named in hideWhileOpen while the column is open
    /// and restores them afterwards. They stay in the tree, only their
    /// visibility changes.
    /// </summary>
    private void SetChromeHidden(bool hide)
    {
        // Runs only on a change, so hidden holds the elements this call hid and nothing else.
        if (chromeHidden == hide)
        {
            return;
        }

        chromeHidden = hide;
        if (hide)
        {
            hidden.Clear();
            var root = uiDocument.rootVisualElement;
            for (int i = 0; i < hideWhileOpen.Length; i++)
            {
                var ve = root.Q<VisualElement>(hideWhileOpen[i]);
                if (ve != null)
                {
                    ve.style.visibility = Visibility.Hidden;
                    hidden.Add(ve);
                }
            }
        }
        else
        {
            for (int i = 0; i < hidden.Count; i++)
            {
                // Clearing the inline value hands visibility back to the stylesheet rather than
                // forcing Visible.
                hidden[i].style.visibility = StyleKeyword.Null;
            }
            hidden.Clear();
        }
    }

    /// <summary>
    /// 'Paint (Q) - a brush that drags color...' down to 'Paint'.
    /// </summary>
    public static string ShortName(string tooltip)
    {
        if (string.IsNullOrEmpty(tooltip))
        {
            return null;
        }

        // The cut needs " (" after at least one character; a tooltip starting with it is kept
        // whole and only trimmed.
        int cut = tooltip.IndexOf(" (");
        return (cut > 0 ? tooltip.Substring(0, cut) : tooltip).Trim();
    }

    /// <summary>
    /// 'Bucket Fill' down to 'bucket-fill', the page name used for the
    /// tool's documentation.
    /// </summary>
    public static string DocsSlug(string shortName)
    {
        if (string.IsNullOrEmpty(shortName))
        {
            return "";
        }

        var sb = new StringBuilder(shortName.Length);
        bool separator = false;
        for (int i = 0; i < shortName.Length; i++)
        {
            char c = shortName[i];
            if (char.IsLetterOrDigit(c))
            {
                // Only between two letters/digits: a trailing "(F)" or
                // " / " in a name doesn't invent a hyphen at its tail.
                if (separator && sb.Length > 0)
                {
                    sb.Append('-');
                }

                separator = false;
                sb.Append(char.ToLowerInvariant(c));
            }
            else
            {
                separator = true;
            }
        }

        return sb.ToString();
    }

    /// <summary>
    /// Read each time, so a changed preference applies at once; the
    /// serialised value is the fallback.
    /// </summary>
    private float CurrentThreshold()
    {
        // Floored at 1 px so a zero or negative preference can't turn every press into a drag at
        // once.
        return Mathf.Max(1f, UserPreferences.GetClickDragThreshold(clickDragThresholdFallback));
    }

    /// <summary>
    /// The label is a stand-in for its button, so activating it sends that
    /// button a submit event rather than a pointer event at the chip's
    /// position.
    /// </summary>
    private void ClickButton(Button b)
    {
        if (b == null)
        {
            return;
        }

        LastActivatedButton = b;

        // The pooled event is disposed when the block ends, returning it to the pool.
        using (NavigationSubmitEvent evt = NavigationSubmitEvent.GetPooled())
        {
            evt.target = b;
            b.SendEvent(evt);
        }
    }

    /// <summary>
    /// Opens the documentation page of the tool whose info icon was clicked.
    /// </summary>
    private void OnInfoClicked(int index)
    {
        // Guards an index outside the pool as well as a chip that currently has no target.
        if (index < 0 || index >= labelTargets.Count)
        {
            return;
        }

        Button b = labelTargets[index];
        if (b == null)
        {
            return;
        }

        // A short name that gives an empty slug still opens a page, docsBaseUrl followed only by
        // ".html".
        Application.OpenURL(
            docsBaseUrl + DocsSlug(ShortName(b.tooltip)) + ".html");
    }

    private VisualElement GetChip(int index)
    {
        while (pool.Count <= index)
        {
            var chip = new VisualElement();
            chip.name = "dock-label-chip";
            chip.pickingMode = PickingMode.Position;
            chip.style.position = Position.Absolute;
            chip.style.display = DisplayStyle.None;
            chip.style.flexDirection = FlexDirection.Row;
            chip.style.alignItems = Align.Center;
            chip.style.paddingLeft = 6;
            chip.style.paddingRight = 6;
            chip.style.paddingTop = 0;
            chip.style.paddingBottom = 0;
            chip.style.backgroundColor = new Color(0.10f, 0.11f, 0.13f, 0.96f);
            chip.style.borderTopColor = chip.style.borderRightColor =
                chip.style.borderBottomColor = new Color(0.32f, 0.35f, 0.41f, 1f);
            chip.style.borderTopWidth = chip.style.borderRightWidth =
                chip.style.borderBottomWidth = 1f;
            chip.style.borderLeftWidth = 0f;
            chip.style.borderTopLeftRadius = chip.style.borderBottomLeftRadius = 0f;
            chip.style.borderTopRightRadius = chip.style.borderBottomRightRadius = 4f;

            // Background band behind the text, coloured per button in ShowAll.
            var band = new VisualElement();
            band.name = "dock-label-band";
            band.pickingMode = PickingMode.Ignore;
            band.style.position = Position.Absolute;
            band.style.left = 0;
            band.style.right = 0;
            band.style.borderTopRightRadius = band.style.borderBottomRightRadius = 4;
            chip.Add(band);

            var label = new Label();
            label.pickingMode = PickingMode.Ignore;
            label.style.whiteSpace = WhiteSpace.NoWrap;
            label.style.unityTextAlign = TextAnchor.MiddleLeft;
            label.style.flexGrow = 1f;
            label.style.marginLeft = label.style.marginRight = 0;
            label.style.marginTop = label.style.marginBottom = 0;
            label.style.paddingLeft = 0;
            label.style.paddingRight = 8;
            label.style.paddingTop = 0;
            label.style.paddingBottom = 0;
            label.style.color = restingText;
            label.style.fontSize = 13f;
            chip.Add(label);

            // Clicking the info icon opens the tool's documentation page.
            var icon = new VisualElement();
            icon.name = "dock-label-info";
            icon.pickingMode = PickingMode.Position;
            icon.style.flexShrink = 0f;
            icon.style.width = infoIconSize;
            icon.style.height = infoIconSize;

            // A missing icon is logged; the chip still works without it.
            var iconTexture = Resources.Load<Texture2D>(infoIconResource);
            if (iconTexture == null)
            {
                Debug.LogWarning(
                    "DockLabelOverlay: Resources/" + infoIconResource
                    + ".png not found");
            }

            // Runs even with a missing texture, leaving the icon blank but still clickable.
            icon.style.backgroundImage = new StyleBackground(iconTexture);

            // The icon brightens to full white while the pointer is on it.
            icon.style.unityBackgroundImageTintColor = new Color(0.62f, 0.66f, 0.72f, 1f);
            icon.RegisterCallback<PointerEnterEvent>(evt =>
                icon.style.unityBackgroundImageTintColor = Color.white);
            icon.RegisterCallback<PointerLeaveEvent>(evt =>
                icon.style.unityBackgroundImageTintColor = new Color(0.62f, 0.66f, 0.72f, 1f));
            chip.Add(icon);

            // Chips are added to the host only here and never removed; Update brings them to the
            // front each time the column opens.
            host.Add(chip);
            pool.Add(chip);
            texts.Add(label);
            bands.Add(band);
            infoIcons.Add(icon);

            // Keeps labelTargets the same length as pool, so ShowAll can assign by index.
            labelTargets.Add(null);
        }

        return pool[index];
    }

    private enum Plan
    {
        Undecided,
        Scroll,
        Pick,
    }
}
