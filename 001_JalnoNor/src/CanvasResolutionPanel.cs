/*
 * Shows the current canvas size and a refusal or result message, and turns the four preset buttons
 * into resize requests. Each button passes a long edge (512, 1024, 2048 or 4096) to Request.
 * Request checks RefusalReason first and then hands off to the confirm dialog, so it never resizes
 * directly. Refresh rewrites both labels on paint and resize events. Update polls every half
 * second and calls Refresh only when the combined size-and-refusal string changes.
 */
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Settings-window UI for resizing every texture canvas in the loaded model.
///
/// A row of preset longest-edge buttons (512, 1K, 2K, 4K), a line describing the
/// current canvas size, and a status line for refusals and resize results.
/// </summary>
public class CanvasResolutionPanel : MonoBehaviour
{
    public CanvasResizer resizer;
    public CanvasResizeConfirmDialog confirmDialog;
    public PaintEngine paintEngine;

    Label currentLabel;
    Label statusLabel;

    Button btn512;
    Button btn1k;
    Button btn2k;
    Button btn4k;

    // Polled as a fallback so the labels follow canvas changes that raise no event.
    float pollTimer;
    /// <summary>
    /// Holds DescribeCurrent, then "|", then the refusal text (empty when there is none). Refresh
    /// and Update both write it, so an unchanged state triggers no extra Refresh.
    /// </summary>
    string lastState = "";
    const float PollInterval = 0.5f;

    public void Initialize(UIDocument doc)
    {
        if (doc == null || doc.rootVisualElement == null) return;
        VisualElement root = doc.rootVisualElement;

        currentLabel = root.Q<Label>("canvas-res-current");
        statusLabel = root.Q<Label>("canvas-res-status");

        btn512 = root.Q<Button>("canvas-res-512");
        btn1k = root.Q<Button>("canvas-res-1k");
        btn2k = root.Q<Button>("canvas-res-2k");
        btn4k = root.Q<Button>("canvas-res-4k");

        if (btn512 != null) btn512.clicked += () => Request(512);
        if (btn1k != null) btn1k.clicked += () => Request(1024);
        if (btn2k != null) btn2k.clicked += () => Request(2048);
        if (btn4k != null) btn4k.clicked += () => Request(4096);

        if (paintEngine != null)
        {
            paintEngine.OnPaintReady += Refresh;
            paintEngine.OnPaintCleared += Refresh;
        }

        if (resizer != null)
            resizer.OnResizeFinished += HandleResizeFinished;

        Refresh();
    }

    void Update()
    {
        // Polling stays off until Initialize has found the current-size label.
        if (currentLabel == null) return;

        // Unscaled time keeps polling running while timeScale is 0.
        pollTimer += Time.unscaledDeltaTime;
        if (pollTimer < PollInterval) return;
        pollTimer = 0f;

        // A missing resizer counts as a permanent refusal, so the status line shows this fixed
        // text.
        string refusal = resizer != null ? resizer.RefusalReason() : "Canvas resizing is not wired up.";
        string state = DescribeCurrent() + "|" + (refusal ?? "");
        if (state == lastState) return;
        lastState = state;
        Refresh();
    }

    void OnDestroy()
    {
        if (paintEngine != null)
        {
            paintEngine.OnPaintReady -= Refresh;
            paintEngine.OnPaintCleared -= Refresh;
        }

        if (resizer != null)
            resizer.OnResizeFinished -= HandleResizeFinished;
    }

    public void Refresh()
    {
        // Buttons are re-enabled unconditionally. Refusals appear in the status line and are
        // enforced in Request, not by disabling buttons.
        if (btn512 != null) btn512.SetEnabled(true);
        if (btn1k != null) btn1k.SetEnabled(true);
        if (btn2k != null) btn2k.SetEnabled(true);
        if (btn4k != null) btn4k.SetEnabled(true);

        if (currentLabel != null) currentLabel.text = DescribeCurrent();
        if (statusLabel != null)
        {
            string refusal = resizer != null ? resizer.RefusalReason() : "Canvas resizing is not wired up.";
            statusLabel.text = refusal ?? "";
            statusLabel.style.display = refusal == null ? DisplayStyle.None : DisplayStyle.Flex;

            // lastState is updated here only when the status label exists.
            lastState = DescribeCurrent() + "|" + (refusal ?? "");
        }
    }

    void Request(int targetLongEdge)
    {
        // Checked again at click time, because the poll can lag the real state by up to
        // PollInterval.
        string refusal = resizer != null ? resizer.RefusalReason() : "Canvas resizing is not wired up.";
        if (refusal != null)
        {
            if (statusLabel != null)
            {
                statusLabel.text = refusal;
                statusLabel.style.display = DisplayStyle.Flex;
            }
            Debug.LogWarning("[CanvasResolutionPanel] " + targetLongEdge + " refused: " + refusal);
            Refresh();
            return;
        }

        if (confirmDialog != null) confirmDialog.AskThenResize(targetLongEdge);
        else Debug.LogWarning("[CanvasResolutionPanel] No confirm dialog wired - refusing to resize without asking the user first.");
    }

    void HandleResizeFinished(bool succeeded, string message)
    {
        // Refresh runs first because it hides the status line when nothing is refused. Setting the
        // message afterwards keeps it visible; the reverse order would wipe it.
        Refresh();
        if (statusLabel != null)
        {
            statusLabel.text = message;
            statusLabel.style.display = DisplayStyle.Flex;
        }
    }

    string DescribeCurrent()
    {
        if (resizer == null) return "Canvas: unknown";
        var sizes = resizer.GetCurrentSizes();
        if (sizes.Count == 0) return "Canvas: nothing loaded";

        string parts = sizes.Count == 1 ? "1 part" : sizes.Count + " parts";
        // Example: two parts at 2048x2048 give "Canvas: 2048 x 2048 on 2 parts".
        if (resizer.IsUniform())
            return "Canvas: " + sizes[0].x + " x " + sizes[0].y + " on " + parts;

        // Mixed canvas sizes have no single width x height to print, so report the longest edge.
        int longest = 0;
        // Example: parts at 1024x512 and 2048x1024 give longest 2048, so the text is "mixed sizes
        // up to 2048px across 2 parts".
        for (int i = 0; i < sizes.Count; i++)
        {
            if (sizes[i].x > longest) longest = sizes[i].x;
            if (sizes[i].y > longest) longest = sizes[i].y;
        }
        return "Canvas: mixed sizes up to " + longest + "px across " + parts;
    }
}
