/*
 * After an import, draws a 3 px vertical bar and a label in the UI overlay beside the model's
 * renderer bounds. Both are placed each LateUpdate by projecting the top and bottom of the bounds'
 * right edge into the host's coordinates. Show starts them at full opacity. BeginCountdown stamps
 * unscaled time, and LateUpdate then holds the rule for holdSeconds, fades it linearly over
 * fadeSeconds, and calls Hide. Build creates the two elements on first use and reuses them after
 * that.
 */
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// After an import, a rule beside the model from its base to its top, captioned with the height the
/// model was authored at (before normalising), so its proportion can be eyeballed. It stays while
/// the model is inspected and fades out a few seconds after painting starts.
/// </summary>
public class ImportHeightRulerController : MonoBehaviour
{
    public UIDocument uiDocument;
    public Camera viewCamera;

    [Tooltip("Seconds the rule stays once painting starts, then fades for fadeSeconds.")]
    public float holdSeconds = 3f;
    public float fadeSeconds = 1f;
    [Tooltip("Gap between the model's side and the rule, in panel pixels.")]
    public float gapPixels = 16f;
    public Color color = new Color(0.98f, 0.86f, 0.25f, 1f);

    /// <summary>
    /// A non-null model means the rule is live; Hide clears it, and that stops LateUpdate.
    /// </summary>
    GameObject model;
    VisualElement rule;
    Label caption;
    /// <summary>
    /// -1 means no countdown has started; otherwise it holds the Time.unscaledTime at which the
    /// countdown started.
    /// </summary>
    float countdownStart = -1f;

    /// <summary>Shows the rule beside the model, captioned with its authored height (model units, read as metres).</summary>
    public void Show(GameObject target, float importedHeight)
    {
        model = target;
        // Resetting the countdown gives each new import a fresh hold. The !(x > 0) test also
        // rejects a NaN height.
        countdownStart = -1f;
        if (!Build() || model == null || !(importedHeight > 0f))
        {
            Hide();
            return;
        }
        // The height is taken as metres and passed in millimetres, so 1.8 becomes 1800.
        caption.text = MeasureState.FormatMm(importedHeight * 1000f);
        rule.style.opacity = 1f;
        caption.style.opacity = 1f;
        Place();
    }

    /// <summary>Starts the hold-then-fade once painting begins.</summary>
    public void BeginCountdown()
    {
        // Only the first call after Show starts the timer; later calls keep the first stamp.
        if (model != null && countdownStart < 0f) countdownStart = Time.unscaledTime;
    }

    void LateUpdate()
    {
        if (model == null || rule == null) return;
        if (countdownStart >= 0f)
        {
            // With hold 3 and fade 1, at 3.5 s t = 0.5 and alpha is 0.5; at 4 s alpha reaches 0
            // and the rule hides. The Max guards against a fade of 0.
            float t = Time.unscaledTime - countdownStart - holdSeconds;
            float a = t <= 0f ? 1f : 1f - t / Mathf.Max(0.01f, fadeSeconds);
            if (a <= 0f)
            {
                Hide();
                return;
            }
            rule.style.opacity = a;
            caption.style.opacity = a;
        }
        // The rule is placed every frame so it follows camera and model movement.
        Place();
    }

    void Place()
    {
        Bounds b;
        Camera cam = viewCamera != null ? viewCamera : Camera.main;
        VisualElement host = rule.parent;
        Vector2 top, bottom;
        // If any of these fail, the rule is hidden for this frame only; model is kept, so later
        // frames try again.
        if (cam == null || host == null || !ModelPlacement.TryRendererBounds(model, out b)
            || !NotesProjection.WorldToLayer(cam, host, new Vector3(b.max.x, b.max.y, b.center.z), out top)
            || !NotesProjection.WorldToLayer(cam, host, new Vector3(b.max.x, b.min.y, b.center.z), out bottom))
        {
            rule.style.display = DisplayStyle.None;
            caption.style.display = DisplayStyle.None;
            return;
        }
        // The rightmost projected point plus the gap gives x. Min and Abs keep top and height
        // right whichever way y runs.
        float x = Mathf.Max(top.x, bottom.x) + gapPixels;
        rule.style.display = DisplayStyle.Flex;
        caption.style.display = DisplayStyle.Flex;
        rule.style.left = x;
        rule.style.top = Mathf.Min(top.y, bottom.y);
        rule.style.height = Mathf.Abs(bottom.y - top.y);
        // The label starts 6 px right of the rule, with its top 8 px above the rule's midpoint.
        caption.style.left = x + 6f;
        caption.style.top = (top.y + bottom.y) * 0.5f - 8f;
    }

    void Hide()
    {
        model = null;
        countdownStart = -1f;
        if (rule != null) rule.style.display = DisplayStyle.None;
        if (caption != null) caption.style.display = DisplayStyle.None;
    }

    bool Build()
    {
        if (rule != null) return true;
        if (uiDocument == null || uiDocument.rootVisualElement == null) return false;
        VisualElement root = uiDocument.rootVisualElement;
        // The overlay is preferred, then "app", then the root.
        VisualElement host = root.Q("viewport-overlay") ?? root.Q("app") ?? root;
        rule = new VisualElement { name = "import-height-rule" };
        // Ignore lets clicks pass through the rule to the viewport below.
        rule.pickingMode = PickingMode.Ignore;
        rule.style.position = Position.Absolute;
        rule.style.width = 3f;
        rule.style.backgroundColor = color;
        caption = new Label { name = "import-height-caption" };
        caption.pickingMode = PickingMode.Ignore;
        caption.style.position = Position.Absolute;
        caption.style.color = color;
        host.Add(rule);
        host.Add(caption);
        return true;
    }
}
