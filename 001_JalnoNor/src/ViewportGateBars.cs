/*
 * Builds a hidden UI Toolkit readout of the gate states held by a ViewportGateProbe. Pressing
 * Escape several times in quick succession shows it for a fixed time, and then it hides itself
 * again. Initialize picks a host element, and Build creates one bar per gate in the probe's list.
 * Build only succeeds once the probe has gates. While the panel is open, each Update calls
 * Refresh, which has the probe re-evaluate and then recolours each bar from its gate's state. The
 * bar arrays are indexed in step with probe.gates, so that list must keep its size after Build.
 */
using UnityEngine;
using UnityEngine.UIElements;
using UnityEngine.InputSystem;

public class ViewportGateBars : MonoBehaviour
{
    public UIDocument     uiDocument;
    public ViewportGateProbe probe;

    /// <summary>
    /// tapWindowSeconds is the largest allowed gap between one Escape press and the next, not the
    /// total time for all taps.
    /// </summary>
    public int   tapsToOpen     = 3;
    public float tapWindowSeconds = 1.0f;
    public float visibleSeconds   = 5f;
    public bool  logOnOpen        = true;

    /// <summary>
    /// These are runtime state fields rather than settings. openedAt and lastTapTime use -1 to mean
    /// "not yet set".
    /// </summary>
    public bool isOpen;
    public int  tapCount;
    public float lastTapTime = -1f;
    public float openedAt    = -1f;

    public VisualElement root;
    private VisualElement columnA;
    private VisualElement columnB;
    private Label         headerLabel;
    /// <summary>
    /// barElements[i] and barLabels[i] belong to probe.gates[i]. Refresh relies on this index
    /// match.
    /// </summary>
    private VisualElement[] barElements;
    private Label[]        barLabels;
    private bool built;

    public float barWidth    = 34f;
    public float barHeight   = 11f;
    public float barGap      = 3f;
    public float columnGap   = 6f;
    public float topOffset   = 16f;
    public int   fontSize    = 8;

    public void Initialize(UIDocument doc)
    {
        if (doc != null) uiDocument = doc;
        // If there is no document or root yet, nothing is built, and Update keeps calling back in
        // here each frame.
        if (uiDocument == null || uiDocument.rootVisualElement == null) return;

        // An existing probe anywhere in the scene is preferred, including an inactive one.
        // Otherwise a probe is added here, so Build always has a gate list.
        if (probe == null) probe = FindObjectOfType<ViewportGateProbe>(true);
        if (probe == null) probe = gameObject.AddComponent<ViewportGateProbe>();

        VisualElement r = uiDocument.rootVisualElement;
        // The bars are placed in "viewport-overlay" if it exists. Otherwise they go in "app", and
        // failing that in the document root.
        VisualElement host = r.Q("app");
        if (host == null) host = r;

        VisualElement overlay = r.Q("viewport-overlay");
        if (overlay == null) overlay = host;

        Build(overlay);
        // Starts hidden. If Build failed, root is still null and only isOpen is reset.
        SetOpen(false);
    }

    public void Update()
    {
        // Keeps retrying until Build has attached the bars. This covers a UIDocument assigned
        // after Awake.
        if (!built) Initialize(uiDocument);

        PollEscape();

        if (!isOpen) return;

        // Uses unscaled time, so the auto-hide still works when Time.timeScale is 0.
        if (Time.unscaledTime - openedAt >= visibleSeconds) { SetOpen(false); return; }

        Refresh();
    }

    public void PollEscape()
    {
        Keyboard kb = Keyboard.current;
        if (kb == null) return;
        if (!kb.escapeKey.wasPressedThisFrame) return;

        float now = Time.unscaledTime;
        // Example with a window of 1 s: taps at 0.0, 0.6 and 1.1 s have gaps of 0.6 and 0.5, so
        // the count reaches 3 and the panel opens. Taps at 0.0 and 1.5 s reset the count, so it
        // restarts at 1.
        if (lastTapTime < 0f || now - lastTapTime > tapWindowSeconds) tapCount = 0;
        lastTapTime = now;
        tapCount++;

        if (tapCount >= tapsToOpen)
        {
            // Resets after opening. Another quick series while the panel is open calls
            // SetOpen(true) again, which restarts the timer and logs again.
            tapCount = 0;
            lastTapTime = -1f;
            SetOpen(true);
        }
    }

    public void SetOpen(bool open)
    {
        isOpen = open;
        // The display style hides the whole panel rather than each bar.
        if (root != null) root.style.display = open ? DisplayStyle.Flex : DisplayStyle.None;
        if (!open) return;

        // The timer starts at the moment of opening. The first Refresh happens at once, so the
        // bars are never shown in their default style.
        openedAt = Time.unscaledTime;
        Refresh();

        if (logOnOpen && probe != null) probe.LogReport();
    }

    public void Refresh()
    {
        // Before Build succeeds the arrays are null, so this returns early.
        if (!built || probe == null) return;

        // Evaluate runs once per frame while the panel is open, so every gate, including the paint
        // raycast, is recomputed each frame.
        probe.Evaluate();

        int count = probe.gates.Count;
        // If the gate count no longer matches the bars built, the refresh is skipped entirely, not
        // done in part.
        if (barElements == null || barElements.Length != count) return;

        for (int i = 0; i < count; i++)
        {
            ViewportGate g = probe.gates[i];
            VisualElement bar = barElements[i];
            Label label = barLabels[i];
            if (bar == null || label == null) continue;

            // Unknown is checked first. The Set methods keep unknown and blocking from both being
            // true, so there are three states: amber for unknown, red for blocking, dim for clear.
            if (g.unknown)
            {
                bar.style.backgroundColor = new StyleColor(new Color(0f, 0f, 0f, 0.35f));
                bar.style.borderTopColor = AmberBorder();
                bar.style.borderRightColor = AmberBorder();
                bar.style.borderBottomColor = AmberBorder();
                bar.style.borderLeftColor = AmberBorder();
                label.style.color = new StyleColor(new Color(0.72f, 0.58f, 0.26f));
            }
            else if (g.blocking)
            {
                bar.style.backgroundColor = new StyleColor(new Color(0.78f, 0.20f, 0.16f, 0.95f));
                bar.style.borderTopColor = LitBorder();
                bar.style.borderRightColor = LitBorder();
                bar.style.borderBottomColor = LitBorder();
                bar.style.borderLeftColor = LitBorder();
                label.style.color = new StyleColor(new Color(1f, 0.93f, 0.90f));
            }
            else
            {
                bar.style.backgroundColor = new StyleColor(new Color(0.086f, 0.102f, 0.129f, 0.82f));
                bar.style.borderTopColor = DimBorder();
                bar.style.borderRightColor = DimBorder();
                bar.style.borderBottomColor = DimBorder();
                bar.style.borderLeftColor = DimBorder();
                label.style.color = new StyleColor(new Color(0.36f, 0.40f, 0.46f));
            }

            // The hover text is the code and title, plus the detail on a second line when there is
            // one.
            bar.tooltip = g.code + " - " + g.title + (string.IsNullOrEmpty(g.detail) ? "" : "\n" + g.detail);
        }

        if (headerLabel != null)
            headerLabel.text = probe.blockingCount == 0 ? "GATES CLEAR" : probe.blockingCount + " BLOCKING";
    }

    private void Build(VisualElement host)
    {
        // BuildGates makes sure the list exists. If it is still empty, built stays false and
        // Update retries.
        if (built) return;
        if (probe != null) probe.BuildGates();
        if (probe == null || probe.gates.Count == 0) return;

        // Picking is ignored on this element and on every element below it, so the panel never
        // takes pointer hits meant for the viewport underneath.
        root = new VisualElement { name = "viewport-gate-bars", pickingMode = PickingMode.Ignore };
        root.style.position = Position.Absolute;
        root.style.left = 0;
        root.style.right = 0;
        root.style.top = topOffset;
        root.style.flexDirection = FlexDirection.Column;
        root.style.alignItems = Align.Center;

        headerLabel = new Label("GATES");
        headerLabel.pickingMode = PickingMode.Ignore;
        headerLabel.style.fontSize = fontSize + 1;
        headerLabel.style.color = new StyleColor(new Color(0.55f, 0.60f, 0.68f));
        headerLabel.style.marginBottom = 4f;
        headerLabel.style.unityTextAlign = TextAnchor.MiddleCenter;
        root.Add(headerLabel);

        VisualElement columns = new VisualElement { pickingMode = PickingMode.Ignore };
        columns.style.flexDirection = FlexDirection.Row;
        root.Add(columns);

        // Paint-scoped gates go in the right column. Camera and Both gates go in the left one.
        columnA = MakeColumn("VIEW");
        columnB = MakeColumn("PAINT");
        columnB.style.marginLeft = columnGap;
        columns.Add(columnA);
        columns.Add(columnB);

        int n = probe.gates.Count;
        // The arrays are sized before the loop because MakeBar writes barLabels[index] itself.
        barElements = new VisualElement[n];
        barLabels = new Label[n];

        for (int i = 0; i < n; i++)
        {
            ViewportGate g = probe.gates[i];
            VisualElement bar = MakeBar(g.code, i);
            barElements[i] = bar;
            if (g.scope == ViewportGateScope.Paint) columnB.Add(bar);
            else columnA.Add(bar);
        }

        // The panel is attached and marked built only after every bar exists.
        host.Add(root);
        built = true;
    }

    private VisualElement MakeColumn(string caption)
    {
        VisualElement col = new VisualElement { pickingMode = PickingMode.Ignore };
        col.style.flexDirection = FlexDirection.Column;
        col.style.alignItems = Align.Center;

        Label label = new Label(caption);
        label.pickingMode = PickingMode.Ignore;
        label.style.fontSize = fontSize;
        label.style.color = new StyleColor(new Color(0.42f, 0.47f, 0.54f));
        label.style.marginBottom = 2f;
        label.style.unityTextAlign = TextAnchor.MiddleCenter;
        col.Add(label);

        return col;
    }

    private VisualElement MakeBar(string code, int index)
    {
        // The element name carries the gate code, which lets each bar be found by query.
        VisualElement bar = new VisualElement { name = "gate-bar-" + code, pickingMode = PickingMode.Ignore };
        bar.style.width = barWidth;
        bar.style.height = barHeight;
        bar.style.marginBottom = barGap;
        bar.style.borderTopWidth = 1;
        bar.style.borderRightWidth = 1;
        bar.style.borderBottomWidth = 1;
        bar.style.borderLeftWidth = 1;
        bar.style.borderTopLeftRadius = 3;
        bar.style.borderTopRightRadius = 3;
        bar.style.borderBottomLeftRadius = 3;
        bar.style.borderBottomRightRadius = 3;
        bar.style.alignItems = Align.Center;
        bar.style.justifyContent = Justify.Center;

        Label label = new Label(code);
        label.pickingMode = PickingMode.Ignore;
        label.style.fontSize = fontSize;
        label.style.unityTextAlign = TextAnchor.MiddleCenter;
        bar.Add(label);
        // The caller owns barElements, but the label slot is filled here under the same index.
        barLabels[index] = label;

        return bar;
    }

    /// <summary>
    /// Each call returns a new StyleColor for a fixed border colour. There is one helper for each
    /// of the three gate states.
    /// </summary>
    private StyleColor DimBorder()   { return new StyleColor(new Color(0.22f, 0.25f, 0.30f)); }
    private StyleColor LitBorder()   { return new StyleColor(new Color(0.96f, 0.45f, 0.38f)); }
    private StyleColor AmberBorder() { return new StyleColor(new Color(0.55f, 0.44f, 0.20f)); }
}
