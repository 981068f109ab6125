using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Wires the hover readout's launch button and the model audit button.
/// </summary>
public class HoverInfoSettingsPanel : MonoBehaviour
{
    public UIThemeController theme;

    public HoverInfoOverlay overlay;
    public HoverInfoProbe probe;
    public StatusBarController statusBar;
    public ModelPaintAudit audit;
    public ToolsPanel toolsPanel;

    /// <summary>The tool itself. The button does not hold its own copy of the
    /// state - it follows the tool's OnActiveChanged.</summary>
    public DiagnosticToolController diagnosticTool;

    const string LaunchLabel = "Info Tool";
    const string CloseLabel = "Close Info Tool";
    const string ActiveClass = "tbtn-accent";

    Button launchBtn;

    public void Initialize(UIDocument doc, HoverInfoOverlay hoverOverlay, HoverInfoProbe hoverProbe)
    {
        overlay = hoverOverlay;
        probe = hoverProbe;

        // overlay and probe are stored even when there is no UI to wire.
        if (doc == null || doc.rootVisualElement == null) return;
        VisualElement root = doc.rootVisualElement;

        if (theme == null) theme = Object.FindObjectOfType<UIThemeController>(true);

        // The launcher goes through the Tools panel's own toggle, so both
        // entries stay in agreement.
        launchBtn = root.Q<Button>("hover-info-launch-btn");
        if (launchBtn != null)
            launchBtn.clicked += () => { if (toolsPanel != null) toolsPanel.ToggleDiagnostic(); };

        if (diagnosticTool != null)
        {
            diagnosticTool.OnActiveChanged += Reflect;
            // Reflect is called once right away, so the label matches a tool that was already open
            // before wiring.
            Reflect(diagnosticTool.IsActive);
        }

        Button auditBtn = root.Q<Button>("hover-info-audit-btn");
        if (auditBtn != null) auditBtn.clicked += () => { if (audit != null) audit.DumpToConsole(); };
    }

    void OnDestroy()
    {
        // Unsubscribing keeps the tool from calling Reflect on a destroyed panel.
        if (diagnosticTool != null) diagnosticTool.OnActiveChanged -= Reflect;
    }

    void Reflect(bool on)
    {
        if (launchBtn == null) return;
        launchBtn.text = on ? CloseLabel : LaunchLabel;

        // Tint the button while the tool is open.
        bool was = launchBtn.ClassListContains(ActiveClass);
        if (on && !was) launchBtn.AddToClassList(ActiveClass);
        else if (!on && was) launchBtn.RemoveFromClassList(ActiveClass);
    }
}
