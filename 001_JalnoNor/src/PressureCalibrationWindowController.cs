using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

// Floating "Calibrate Pressure" window, opened by Pen Settings' Calibrate button and
// centered in its parent until the user drags it by the header.
//
// Nothing here is saved while the window is merely open, dragged or closed. The one
// exception is explicit - the user clicking "Apply as Full Press" commits the recorded
// max through the settings panel (or straight to PointerInput and the user preferences
// when no panel is wired).
//
// What the pad shows: live raw pressure, the curved (effective) pressure colored by
// DecalBridge.PressureDebugColor, and the peak raw pressure seen this session.
public class PressureCalibrationWindowController : MonoBehaviour
{
    // Wired by PenInputSettingsPanel (same instance the Calibrate button belongs to), so
    // the Apply button commits through the settings panel's full-press writer.
    public PenInputSettingsPanel penInputPanel;

    // Peak raw pressure observed while the window is open (session only). Only pen-down
    // readings count: the current raw value, plus the queued samples while the pointer
    // is over the pad.
    public float sessionMaxRaw;

    private UIDocument uiDocument;
    private VisualElement appRoot;

    private Button openBtn;

    // Window chrome.
    private VisualElement window;
    private VisualElement header;
    private Button closeBtn;

    // Draw pad, readouts, bars.
    private VisualElement pad;
    private Label padHint;
    private VisualElement rawFill;
    private Label rawValue;
    private VisualElement effFill;
    private Label effValue;
    private VisualElement maxFill;
    private Label maxValue;
    private Label currentLabel;
    private Button applyBtn;
    private Button resetBtn;

    private bool open;
    private int dragPointerId = -1;
    private bool dragging;
    private bool userMoved;
    private bool wantCenter;

    // Reused across frames to drain pressure samples without allocating every frame.
    private readonly List<PointerInput.PenSample> sampleBuffer = new List<PointerInput.PenSample>(256);

    /// <summary>
    /// Looks up the window's elements by name and class; any missing element is tolerated, and its
    /// handlers or updates are skipped. Ends closed, so the window starts hidden whatever the
    /// layout's default is.
    /// </summary>
    public void Initialize(UIDocument doc)
    {
        uiDocument = doc;
        VisualElement root = doc.rootVisualElement;
        // Escape and drag clamping work against the element with class "app", falling back to the
        // document root when it is absent.
        appRoot = root.Q(null, "app") ?? root;

        openBtn = root.Q<Button>("pen-calibrate-btn");

        window = root.Q("pressure-calib-window");
        header = root.Q("pressure-calib-header");
        closeBtn = root.Q<Button>("pressure-calib-close-btn");

        pad = root.Q("calib-pad");
        padHint = root.Q<Label>("calib-pad-hint");

        rawFill = root.Q("calib-raw-fill");
        rawValue = root.Q<Label>("calib-raw-value");
        effFill = root.Q("calib-eff-fill");
        effValue = root.Q<Label>("calib-eff-value");
        maxFill = root.Q("calib-max-fill");
        maxValue = root.Q<Label>("calib-max-value");
        currentLabel = root.Q<Label>("calib-current");

        applyBtn = root.Q<Button>("calib-apply-btn");
        resetBtn = root.Q<Button>("calib-reset-btn");

        if (openBtn != null)
        {
            openBtn.clicked += Toggle;
        }
        if (closeBtn != null)
        {
            closeBtn.clicked += () => SetOpen(false);
        }
        if (applyBtn != null)
        {
            applyBtn.clicked += ApplyMaxAsFullPress;
        }
        if (resetBtn != null)
        {
            resetBtn.clicked += ResetMax;
        }
        if (header != null)
        {
            header.RegisterCallback<PointerDownEvent>(OnHeaderDown);
            header.RegisterCallback<PointerMoveEvent>(OnHeaderMove);
            header.RegisterCallback<PointerUpEvent>(OnHeaderUp);
        }
        if (window != null)
        {
            window.RegisterCallback<GeometryChangedEvent>(OnWindowGeometryChanged);
        }
        if (appRoot != null)
        {
            // Trickle-down sees Escape before focused children handle it, so it closes the window
            // even while a control has focus.
            appRoot.RegisterCallback<KeyDownEvent>(OnRootKeyDown, TrickleDown.TrickleDown);
        }

        SetOpen(false);
    }

    public void Toggle()
    {
        SetOpen(!open);
    }

    /// <summary>
    /// Opening always clears the session peak; closing only hides the window and never commits a
    /// value.
    /// </summary>
    public void SetOpen(bool value)
    {
        open = value;
        if (window != null)
        {
            window.style.display = open ? DisplayStyle.Flex : DisplayStyle.None;
        }

        if (open)
        {
            // Fresh reading every time the window is summoned; it is centered unless the
            // user has already moved it.
            ResetMax();
            RefreshCurrentLabel();
            ApplyDefaultPosition();
        }
    }

    private void Update()
    {
        if (!open)
        {
            return;
        }

        // Defaults to 0 while the pen is up or out of range, so the raw and effective bars drop to
        // zero between strokes instead of holding the last reading.
        float raw = 0f;
        Pen pen = Pen.current;
        // The pen is read only when PointerInput.usePen is on; otherwise the pad never reports
        // pen-down.
        bool inRange = PointerInput.usePen && pen != null && pen.inRange.isPressed;
        bool penDown = inRange && pen.press.isPressed;

        if (penDown)
        {
            // Clamped so a device reporting above 1 cannot push the peak past the full scale.
            raw = Mathf.Clamp01(pen.pressure.ReadValue());
            if (raw > sessionMaxRaw)
            {
                sessionMaxRaw = raw;
            }

            // Peak tracking over the pad itself: drain the queued samples so sub-frame
            // stylus spikes inside the stroke count too.
            if (IsPointerInPad(PointerInput.Position()))
            {
                // Cleared first because DrainPenSamples appends; stale samples would otherwise
                // count twice. Samples are drained only over the pad, so strokes elsewhere keep
                // their queue.
                sampleBuffer.Clear();
                if (PointerInput.DrainPenSamples(sampleBuffer) > 0)
                {
                    for (int i = 0; i < sampleBuffer.Count; i++)
                    {
                        // Queued samples are compared unclamped, unlike the live reading; SetBar
                        // still clamps what is displayed.
                        if (sampleBuffer[i].pressure > sessionMaxRaw)
                        {
                            sessionMaxRaw = sampleBuffer[i].pressure;
                        }
                    }
                }
            }
        }

        // The response-curve shaping applied to the raw pressure.
        float effective = PointerInput.ApplyPressureCurve(raw);

        SetBar(rawFill, rawValue, raw, new Color(0.75f, 0.78f, 0.84f, 1f));
        SetBar(effFill, effValue, effective, DecalBridge.PressureDebugColor(effective));
        SetBar(maxFill, maxValue, sessionMaxRaw, new Color(0.96f, 0.62f, 0.26f, 1f));

        if (padHint != null)
        {
            padHint.text = penDown
                ? string.Empty
                : (inRange ? "Draw here with the stylus" : "Bring the stylus to the screen");
        }
    }

    private void SetBar(VisualElement fill, Label label, float v, Color color)
    {
        // Clamped here as well, so a value above 1 shows as a full bar and as "1.000".
        v = Mathf.Clamp01(v);
        if (fill != null)
        {
            fill.style.width = Length.Percent(v * 100f);
            fill.style.backgroundColor = color;
        }
        if (label != null)
        {
            label.text = v.ToString("0.000");
        }
    }

    private bool IsPointerInPad(Vector2 screenPos)
    {
        if (pad == null || uiDocument == null || uiDocument.rootVisualElement == null)
        {
            return false;
        }
        IPanel panel = uiDocument.rootVisualElement.panel;
        if (panel == null)
        {
            return false;
        }
        // Input System screen positions have their origin at the bottom left, while panel space
        // starts at the top left, hence the flip. For example, y = 100 on a 1080-high screen
        // becomes 980 before the panel conversion.
        Vector2 p = RuntimePanelUtils.ScreenToPanel(panel, new Vector2(screenPos.x, Screen.height - screenPos.y));
        return pad.worldBound.Contains(p);
    }

    // Commit the recorded peak (clamped to 0.05-1) as the full-press level.
    public void ApplyMaxAsFullPress()
    {
        // A zero peak means no pen-down reading has arrived since the last reset; applying it
        // would set full press to the 0.05 floor, so it is ignored.
        if (sessionMaxRaw <= 0f)
        {
            return;
        }
        // The 0.05 floor keeps a very light test press from making every stroke count as full
        // pressure. For example, a peak of 0.02 is stored as 0.05.
        float full = Mathf.Clamp(sessionMaxRaw, 0.05f, 1f);
        if (penInputPanel != null)
        {
            penInputPanel.SetFullAt(full);
        }
        else
        {
            PointerInput.pressureFullAt = full;
            UserPreferences.SavePenFullAt(full);
        }
        RefreshCurrentLabel();
    }

    public void ResetMax()
    {
        sessionMaxRaw = 0f;
    }

    private void RefreshCurrentLabel()
    {
        if (currentLabel == null)
        {
            return;
        }
        // For example, pressureFullAt 0.873 and gamma 1.2 read "Full Press At: 87%   Curve: 1.20".
        currentLabel.text = $"Full Press At: {Mathf.RoundToInt(PointerInput.pressureFullAt * 100f)}%   Curve: {PointerInput.pressureGamma:0.00}";
    }

    // ---------- Placement ----------

    private void ApplyDefaultPosition()
    {
        // Once the user has dragged the window, it keeps that position across later opens.
        if (window == null || userMoved)
        {
            return;
        }
        // The flag keeps centering pending until layout yields a real size;
        // OnWindowGeometryChanged retries it.
        wantCenter = true;
        CenterWindow();
    }

    private void CenterWindow()
    {
        if (window == null || userMoved || !wantCenter)
        {
            return;
        }
        VisualElement panel = window.parent;
        if (panel == null)
        {
            return;
        }
        float w = window.layout.width;
        float h = window.layout.height;
        float pw = panel.contentRect.width;
        float ph = panel.contentRect.height;
        // Before the first layout pass, sizes are NaN or 0, and centering on them would pin the
        // window to the corner; wantCenter stays set so a later geometry change retries.
        if (float.IsNaN(w) || float.IsNaN(h) || w <= 1f || h <= 1f || pw <= 1f || ph <= 1f)
        {
            return;
        }
        // For example, a 400-wide window in a 1000-wide parent gets left = 300; a window wider
        // than its parent is clamped to 0 rather than going negative.
        window.style.left = Mathf.Max(0f, (pw - w) * 0.5f);
        window.style.top = Mathf.Max(0f, (ph - h) * 0.5f);
        wantCenter = false;
    }

    private void OnWindowGeometryChanged(GeometryChangedEvent evt)
    {
        if (wantCenter)
        {
            CenterWindow();
        }
    }

    private void OnHeaderDown(PointerDownEvent evt)
    {
        // Presses on the close button, or anything inside it, must reach the button instead of
        // starting a drag.
        if (IsWithin(evt.target as VisualElement, closeBtn))
        {
            return;
        }
        dragging = true;
        dragPointerId = evt.pointerId;
        // Capture keeps move and up events arriving at the header when the pointer leaves it
        // mid-drag.
        header.CapturePointer(evt.pointerId);
        evt.StopPropagation();
    }

    private void OnHeaderMove(PointerMoveEvent evt)
    {
        if (!dragging || evt.pointerId != dragPointerId)
        {
            return;
        }
        // deltaPosition is added to style left and top directly, with no scale conversion.
        Vector2 delta = evt.deltaPosition;
        MoveWindowBy(delta.x, delta.y);
        evt.StopPropagation();
    }

    private void OnHeaderUp(PointerUpEvent evt)
    {
        if (!dragging || evt.pointerId != dragPointerId)
        {
            return;
        }
        dragging = false;
        dragPointerId = -1;
        if (header.HasPointerCapture(evt.pointerId))
        {
            header.ReleasePointer(evt.pointerId);
        }
        evt.StopPropagation();
    }

    private void MoveWindowBy(float dx, float dy)
    {
        if (window == null)
        {
            return;
        }
        // Set before the position check, so even a clamped zero-distance drag stops automatic
        // centering.
        userMoved = true;
        float left = window.resolvedStyle.left;
        float top = window.resolvedStyle.top;
        // resolvedStyle can be NaN before left and top are ever set inline; layout x and y are the
        // fallback.
        if (float.IsNaN(left))
        {
            left = window.layout.x;
        }
        if (float.IsNaN(top))
        {
            top = window.layout.y;
        }

        left += dx;
        top += dy;

        VisualElement panel = window.parent;
        if (panel != null)
        {
            // Keeps the whole window inside the parent. If the window is larger than the parent,
            // the maximum is 0 and it pins to the top left.
            float maxLeft = Mathf.Max(0f, panel.contentRect.width - window.layout.width);
            float maxTop = Mathf.Max(0f, panel.contentRect.height - window.layout.height);
            left = Mathf.Clamp(left, 0f, maxLeft);
            top = Mathf.Clamp(top, 0f, maxTop);
        }

        window.style.left = left;
        window.style.top = top;
    }

    private void OnRootKeyDown(KeyDownEvent evt)
    {
        if (open && evt.keyCode == KeyCode.Escape)
        {
            SetOpen(false);
            evt.StopPropagation();
        }
    }

    private static bool IsWithin(VisualElement node, VisualElement ancestor)
    {
        while (node != null)
        {
            if (node == ancestor)
            {
                return true;
            }
            node = node.parent;
        }
        return false;
    }
}
