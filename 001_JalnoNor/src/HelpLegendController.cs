/*
 * Builds and toggles a help popover that lists mouse and keyboard controls, attached to the
 * elements named "help-button" and "help-popover". Initialize fills the popover and wires the
 * button to Toggle. It also closes the popover on Escape while the button has focus, and on any
 * pointer press outside the button and popover. It ends with Close, so the popover starts hidden.
 * Visibility is carried by the "help-popover-hidden" class, with isOpen mirroring it. If tutorial
 * is set when BuildPopover runs, a button that closes the popover and starts the tour is added.
 */
using UnityEngine;
using UnityEngine.UIElements;

public class HelpLegendController : MonoBehaviour
{
    public Button button;
    public VisualElement popover;
    public VisualElement root;
    public bool isOpen = false;
    public TutorialController tutorial;

    /// <summary>
    /// Pairs an action name with the input gesture shown beside it in one row.
    /// </summary>
    public class ControlRow { public string action; public string key; public ControlRow(string action, string key) { this.action=action; this.key=key; } }

    public void Initialize(UIDocument uiDoc)
    {
        if (uiDoc == null) { Debug.LogWarning("[HelpLegendController] uiDoc is null."); return; }
        root = uiDoc.rootVisualElement;
        button  = root.Q<Button>("help-button");
        popover = root.Q<VisualElement>("help-popover");
        if (button == null || popover == null)
        {
            Debug.LogWarning("[HelpLegendController] 'help-button' or 'help-popover' not found in UXML.");
            return;
        }

        BuildPopover();

        button.clicked += Toggle;

        button.RegisterCallback<KeyDownEvent>(evt =>
        {
            if (isOpen && evt.keyCode == KeyCode.Escape) { Close(); evt.StopPropagation(); }
        }, TrickleDown.NoTrickleDown);

        // Registered in the trickle-down phase so the root sees every press before child elements
        // handle it.
        root.RegisterCallback<PointerDownEvent>(OnRootPointerDown, TrickleDown.TrickleDown);

        Close();
    }

    public void BuildPopover()
    {
        // Clearing first lets BuildPopover run again, for example after tutorial is assigned,
        // without duplicating rows.
        popover.Clear();
        // Position picking makes the popover itself a press target, so clicks on its empty space
        // count as inside in OnRootPointerDown.
        popover.pickingMode = PickingMode.Position;

        // Header
        var title = new Label("CONTROLS");
        title.AddToClassList("help-title");
        popover.Add(title);

        // Rows
        var rows = new[]
        {
            new ControlRow("Rotate",         "L-drag"),
            new ControlRow("Paint",          "L-press"),
            new ControlRow("Pan",            "R-drag"),
            new ControlRow("Zoom / Brush",   "Scroll"),
            new ControlRow("Eyedropper",     "R-tap / Alt+L-tap"),
            new ControlRow("Frame",          "F"),
        };

        foreach (var row in rows)
        {
            var container = new VisualElement();
            container.AddToClassList("help-row");
            var actionLabel = new Label(row.action);
            actionLabel.AddToClassList("help-row-action");
            container.Add(actionLabel);
            var keyLabel = new Label(row.key);
            keyLabel.AddToClassList("help-row-key");
            container.Add(keyLabel);
            popover.Add(container);
        }

        if (tutorial != null)
        {
            var sep = new VisualElement();
            sep.AddToClassList("help-rule");
            sep.pickingMode = PickingMode.Ignore;
            popover.Add(sep);

            // Close runs before StartTour so the popover is not left open over the tour.
            var tutBtn = new Button(() => { Close(); tutorial.StartTour(); });
            tutBtn.name = "help-tutorial-btn";
            tutBtn.text = "Tutorial";
            tutBtn.tooltip = "Take the one-minute guided tour of the interface";
            tutBtn.AddToClassList("help-tutorial-btn");
            popover.Add(tutBtn);
        }
    }

    public void Toggle()
    {
        if (isOpen) Close();
        else        Open();
    }

    public void Open()
    {
        if (popover == null) return;
        popover.RemoveFromClassList("help-popover-hidden");
        isOpen = true;
        // Focusing the button lets its KeyDown handler catch Escape while the popover is open.
        if (button != null) button.Focus();
    }

    public void Close()
    {
        if (popover == null) return;
        popover.AddToClassList("help-popover-hidden");
        isOpen = false;
    }

    void OnRootPointerDown(PointerDownEvent evt)
    {
        if (!isOpen) return;
        var target = evt.target as VisualElement;
        if (target == null) return;

        // Presses on the button are left to its clicked handler. Closing here as well would let
        // Toggle reopen the popover on the same click.
        if (target == button || IsDescendantOf(target, button)) return;
        if (target == popover || IsDescendantOf(target, popover)) return;

        Close();
    }

    /// <summary>
    /// The walk starts at node's parent, so node itself never counts; callers test equality
    /// separately.
    /// </summary>
    static bool IsDescendantOf(VisualElement node, VisualElement ancestor)
    {
        var parent = node.parent;
        while (parent != null)
        {
            if (parent == ancestor) return true;
            parent = parent.parent;
        }
        return false;
    }
}
