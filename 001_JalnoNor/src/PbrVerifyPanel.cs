/*
 * Wires two panel buttons to verification tools. One toggles the test chart and relabels its
 * button from the chart's returned visibility. The other runs the channel tracer and posts its
 * summary to the status bar. Button labels only update after Initialize has stored the buttons.
 */
using UnityEngine;
using UnityEngine.UIElements;
using JalnoNor.PBR;

/// <summary>
/// PBR verification tools:
///  - Test chart toggle.
///  - Trace Channels: runs the channel tracer on the loaded model and shows its summary.
/// </summary>
public class PbrVerifyPanel : MonoBehaviour
{
    public PbrVerifyChart chart;
    public PbrChannelTracer tracer;
    public PaintEngine paintEngine;
    public StatusBarController statusBar;

    private Button chartButton;
    private Button traceButton;

    public void Initialize(UIDocument doc)
    {
        // With no document or root, no handlers are hooked and both button fields stay null, so
        // clicks raised from code skip relabelling.
        if (doc == null || doc.rootVisualElement == null) return;
        var root = doc.rootVisualElement;

        chartButton = root.Q<Button>("pbrverify-chart-btn");
        traceButton = root.Q<Button>("pbrverify-trace-btn");

        if (chartButton != null) chartButton.clicked += OnChartClicked;
        if (traceButton != null) traceButton.clicked += OnTraceClicked;
    }

    public void OnChartClicked()
    {
        if (chart == null) return;
        // Toggle returns the new visibility, which picks both the button label and the status
        // message.
        bool shown = chart.Toggle();
        if (chartButton != null) chartButton.text = shown ? "Hide Chart" : "Test Chart";
        if (statusBar == null) return;
        statusBar.SetStatus(shown
            ? "Test chart up. Each trio of rows must match column by column: top row is the reference. The leftmost METAL spheres are mirrors - they should show bright softbox rectangles, not a plain dark lump. Console has the full guide."
            : "Test chart removed.");
    }

    public void OnTraceClicked()
    {
        if (tracer == null) return;
        // A missing engine or zero submeshes means no model is loaded, so the tracer is not run.
        if (paintEngine == null || paintEngine.GetSubmeshCount() <= 0)
        {
            if (statusBar != null) statusBar.SetStatus("Trace Channels needs a model - load one and try again.");
            return;
        }
        string summary = tracer.TraceAll();
        if (statusBar != null) statusBar.SetStatus(summary);
    }
}
