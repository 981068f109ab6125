using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

/// <summary>
/// Shows a single shared tooltip label for any UI Toolkit element with a non-empty tooltip, after
/// the mouse rests on it for hoverDelaySeconds.
/// </summary>
public class RuntimeTooltipManager : MonoBehaviour
{
    public bool enableTooltips = true;
    public float hoverDelaySeconds = 0.5f;
    public float moveResetPixels = 6f;
    public Vector2 cursorOffset = new Vector2(16f, 20f);
    public float maxWidthPixels = 320f;
    public UIDocument uiDocument;
    // Caller-supplied top-left position for the tooltip, in panel pixels.
    // While live it replaces the cursor position plus cursorOffset.
    private Vector2 anchorOverride;
    // Frame in which SetAnchorOverride was last called. The override
    // expires one frame later unless it is refreshed.
    private int anchorOverrideFrame = -10;

    // Callers refresh this every frame while the override should stay in effect.
    public void SetAnchorOverride(Vector2 topLeftPanel)
    {
        anchorOverride = topLeftPanel;
        anchorOverrideFrame = Time.frameCount;
    }

    /// <summary>
    /// With SetAnchorOverride called at frame 100, the override is live in frames 100 and 101 and
    /// lapses at 102 unless refreshed.
    /// </summary>
    public bool AnchorOverrideLive => Time.frameCount - anchorOverrideFrame <= 1;

    VisualElement host;
    Label tip;
    bool built;
    VisualElement currentTarget;
    Vector2 dwellAnchorPanel;
    float dwellStartTime;
    bool showing;
    Vector2 showAnchorPanel;

    // Entry point for RuntimeTooltipBootstrap. Safe to call more than once.
    public void Initialize(UIDocument doc)
    {
        uiDocument = doc;
        Build();
    }

    void Build()
    {
        if (built || uiDocument == null || uiDocument.rootVisualElement == null)
        {
            return;
        }

        var root = uiDocument.rootVisualElement;
        // Falls back to the document root when no element named "app" exists; the tooltip is
        // positioned relative to this host.
        host = root.Q<VisualElement>("app") ?? root;

        tip = new Label();
        // Ignoring picks keeps the tooltip from being returned by panel.Pick, which would
        // otherwise make the hovered target vanish under it.
        tip.pickingMode = PickingMode.Ignore;
        tip.style.position = Position.Absolute;
        tip.style.display = DisplayStyle.None;
        tip.style.maxWidth = maxWidthPixels;
        tip.style.whiteSpace = WhiteSpace.Normal;
        tip.style.paddingLeft = 8f;
        tip.style.paddingRight = 8f;
        tip.style.paddingTop = 4f;
        tip.style.paddingBottom = 4f;
        tip.style.backgroundColor = new Color(0.10f, 0.11f, 0.13f, 0.96f);
        tip.style.color = new Color(0.93f, 0.94f, 0.96f, 1f);
        tip.style.borderTopColor = tip.style.borderLeftColor = tip.style.borderRightColor = tip.style.borderBottomColor =
            new Color(0.32f, 0.35f, 0.41f, 1f);
        tip.style.borderTopWidth = tip.style.borderLeftWidth = tip.style.borderRightWidth = tip.style.borderBottomWidth = 1f;
        tip.style.borderTopLeftRadius = tip.style.borderTopRightRadius = tip.style.borderBottomLeftRadius = tip.style.borderBottomRightRadius = 4f;
        tip.style.fontSize = 12f;
        host.Add(tip);

        built = true;
    }

    void Update()
    {
        if (!built)
        {
            // Auto-build if the bootstrap missed a document or the document was not ready at init time.
            Build();
            // Returns every frame until a document with a root element is available.
            if (!built)
            {
                return;
            }
        }

        if (!enableTooltips)
        {
            Hide();
            currentTarget = null;
            return;
        }

        if (uiDocument == null || uiDocument.rootVisualElement == null)
        {
            return;
        }

        IPanel panel = uiDocument.rootVisualElement.panel;
        if (panel == null)
        {
            Hide();
            currentTarget = null;
            return;
        }

        // Tooltips follow the mouse only.
        Mouse mouse = Mouse.current;
        if (mouse == null)
        {
            Hide();
            currentTarget = null;
            return;
        }

        // A press dismisses the tooltip outright and is meant to land on the hovered control, so
        // bail before the picking/dwell work below.
        if (mouse.leftButton.wasPressedThisFrame || mouse.rightButton.wasPressedThisFrame || mouse.middleButton.wasPressedThisFrame)
        {
            Hide();
            currentTarget = null;
            return;
        }

        Vector2 screen = mouse.position.ReadValue();
        // Input System screen coordinates have their origin at the bottom-left, while panel space
        // is top-down, so y is flipped before converting.
        Vector2 anchorPanel = RuntimePanelUtils.ScreenToPanel(panel, new Vector2(screen.x, Screen.height - screen.y));

        VisualElement hit = panel.Pick(anchorPanel);
        VisualElement newTarget = TooltipTarget(hit, out string tooltipText);

        if (newTarget == null)
        {
            Hide();
            currentTarget = null;
            return;
        }

        // A new target restarts the dwell timer from the current cursor position; the tooltip for
        // the previous target is hidden at once.
        if (newTarget != currentTarget)
        {
            currentTarget = newTarget;
            dwellAnchorPanel = anchorPanel;
            dwellStartTime = Time.unscaledTime;
            Hide();
            return;
        }

        if (showing)
        {
            // While the tooltip is visible, keep it steady even if the cursor drifts a little.
            PositionTip(showAnchorPanel);
            return;
        }

        // Cursor movement beyond moveResetPixels restarts the dwell; with 6 pixels, a 5-pixel
        // drift keeps the timer running and a 7-pixel one resets it.
        if ((anchorPanel - dwellAnchorPanel).sqrMagnitude > moveResetPixels * moveResetPixels)
        {
            dwellAnchorPanel = anchorPanel;
            dwellStartTime = Time.unscaledTime;
            return;
        }

        // Unscaled time keeps the delay working while Time.timeScale is zero or altered.
        if (Time.unscaledTime - dwellStartTime >= hoverDelaySeconds)
        {
            Show(tooltipText, anchorPanel);
        }
    }

    void OnDisable()
    {
        Hide();
        currentTarget = null;
    }

    // Walks from the picked element up through its ancestors and returns the first
    // one carrying a non empty tooltip, along with that tooltip text. Null if none.
    VisualElement TooltipTarget(VisualElement ve, out string text)
    {
        while (ve != null)
        {
            if (!string.IsNullOrEmpty(ve.tooltip))
            {
                text = ve.tooltip;
                return ve;
            }
            // A child without a tooltip inherits its nearest ancestor's tooltip, and that ancestor
            // becomes the target.
            ve = ve.parent;
        }
        text = null;
        return null;
    }

    void Show(string text, Vector2 panelPos)
    {
        if (tip == null)
        {
            return;
        }
        tip.text = text;
        tip.style.display = DisplayStyle.Flex;
        // Brings the label above siblings added to the host after Build.
        tip.BringToFront();
        showAnchorPanel = panelPos;
        showing = true;
        PositionTip(panelPos);
    }

    void PositionTip(Vector2 anchorPanel)
    {
        if (tip == null || host == null)
        {
            return;
        }

        // When an override is live it becomes the tooltip's top-left corner;
        // otherwise the tooltip sits at the cursor plus cursorOffset.
        bool hasOverride = AnchorOverrideLive;

        // Resolved sizes are zero before the first layout pass, so the edge clamps below are
        // skipped until layout has run.
        float hostW = host.resolvedStyle.width;
        float hostH = host.resolvedStyle.height;
        float tipW = tip.resolvedStyle.width;
        float tipH = tip.resolvedStyle.height;
        float left = hasOverride ? anchorOverride.x : anchorPanel.x + cursorOffset.x;
        float top = hasOverride ? anchorOverride.y : anchorPanel.y + cursorOffset.y;

        // Keep the tooltip inside the host when there is not room on the cursor side.
        if (hostW > 0f && tipW > 0f && left + tipW > hostW)
        {
            // With a 1000-pixel host and a 200-pixel tooltip, left becomes 798, keeping a 2-pixel
            // margin.
            left = hostW - tipW - 2f;
        }
        if (hostH > 0f && tipH > 0f && top + tipH > hostH)
        {
            // Override anchors are pushed up against the bottom edge; cursor
            // anchors flip above the cursor.
            top = hasOverride ? (hostH - tipH - 2f) : anchorPanel.y - tipH - 4f;
        }
        // The 2-pixel floor wins over the right and bottom clamps when the tooltip is larger than
        // the host.
        if (left < 2f)
        {
            left = 2f;
        }
        if (top < 2f)
        {
            top = 2f;
        }

        tip.style.left = left;
        tip.style.top = top;
    }

    void Hide()
    {
        // The showing check avoids rewriting the style every frame while already hidden.
        if (tip != null && showing)
        {
            tip.style.display = DisplayStyle.None;
        }
        showing = false;
    }
}
