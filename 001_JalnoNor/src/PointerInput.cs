using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;

public static class PointerInput
{
    public static bool usePen = true;
    public static bool stylusMode = false;
    public static float stylusDragDeadZonePx = 10f;

    // When false, the hover cursor is suppressed while in stylus mode.
    // Default true.
    public static bool showReticleInStylusMode = true;

    // True when the hover cursor should be hidden: stylus mode is active
    // and the reticle is not wanted in stylus mode.
    public static bool SuppressStylusHoverCursor()
    {
        return !showReticleInStylusMode && StylusMode();
    }
    static int stylusModeFrame = -1;


    static Vector2 lastPosition;

    // Frame cache for Delta() — one frame should yield one Delta sample.
    static int lastDeltaFrame = -1;



    // ---------- Pen barrel-button latch cleanup ----------
    // A barrel button (or right/middle mouse button) held while the tip
    // goes down is latched as suppressed, so it does not count as a
    // press. The latch clears on the next press or release of that
    // button.
    public static bool breakBarrelLatchOnTipPress = true;
    static bool rightSuppressed;
    static bool middleSuppressed;
    static int rightSuppressFrame = -1;
    static int middleSuppressFrame = -1;
    static int buttonGuardFrame = -1;

    // Last pen pressure read while the tip was down. Held across the
    // release frame so a dab stamped on the frame the pen lifts still
    // gets the pressure it had while down.
    static float lastPenPressure = 1.0f;

    // Pressure curve parameters used by ApplyPressureCurve:
    //   - Value at or above pressureFullAt → 1.0f.
    //   - Linear below: raw / pressureFullAt.
    //   - Optional gamma applied after the linear step.
    public static float pressureFullAt = 1.0f;
    public static float pressureGamma = 1.0f;

    static bool PenInRange()
    {
        if (!usePen) return false;
        var p = Pen.current;
        if (p == null) return false;
        // Counts as in range for the whole time stylus mode is on, even when the pen is outside
        // hover range.
        return p.inRange.isPressed || StylusMode();
    }

    // Stylus-mode detection. Flips on when the user uses the pen (tip,
    // either barrel button, or eraser) and stays on until a mouse click
    // flips it off, unless the pen is in range or pressed that frame.
    public static bool StylusMode()
    {
        int frame = Time.frameCount;
        // Computed once per frame. Later calls in the same frame return the cached value, so every
        // reader in a frame sees the same mode.
        if (frame == stylusModeFrame) return stylusMode;
        stylusModeFrame = frame;

        var pen = Pen.current;
        var mouse = Mouse.current;

        bool penClicked = usePen && pen != null && (
            pen.press.wasPressedThisFrame ||
            PenTapThisFrame() ||
            pen.firstBarrelButton.wasPressedThisFrame ||
            pen.secondBarrelButton.wasPressedThisFrame ||
            pen.eraser.wasPressedThisFrame
        );

        if (penClicked) { stylusMode = true; return stylusMode; }

        bool mouseClick =
            mouse != null && (
            mouse.leftButton.wasPressedThisFrame ||
            mouse.rightButton.wasPressedThisFrame ||
            mouse.middleButton.wasPressedThisFrame
        );
        if (mouseClick) {
            // A mouse click only leaves stylus mode if the pen is neither in range nor pressing.
            // Some tablets report pen contacts as mouse clicks as well.
            bool reliableFresh = usePen && pen != null &&
                (pen.inRange.isPressed || pen.press.wasPressedThisFrame);
            if (!reliableFresh) stylusMode = false;
        }

        return stylusMode;
    }

    public static bool IsPressed()
    {
        var pen   = Pen.current;
        var mouse = Mouse.current;
        // pen.press is read only after PenInRange(), which returns false when Pen.current is null.
        return (PenInRange() && pen.press.isPressed)
            || (mouse != null && mouse.leftButton.isPressed);
    }

    public static bool WasPressedThisFrame()
    {
        var pen   = Pen.current;
        var mouse = Mouse.current;
        return (PenInRange() && pen.press.wasPressedThisFrame)
            || PenTapThisFrame()
            || (mouse != null && mouse.leftButton.wasPressedThisFrame);
    }

    // Navigation modifier held: left or right alt, left or right
    // command/Windows key.
    public static bool NavModifierHeld()
    {
        var k = Keyboard.current;
        if (k == null) return false;
        return k.leftAltKey.isPressed
            || k.rightAltKey.isPressed
            || k.leftCommandKey.isPressed
            || k.rightCommandKey.isPressed;
    }

    // Shift held. Left and right shift both accepted.
    public static bool ShiftHeld()
    {
        var k = Keyboard.current;
        if (k == null) return false;
        return k.leftShiftKey.isPressed || k.rightShiftKey.isPressed;
    }

    public static bool WasReleasedThisFrame()
    {
        var pen   = Pen.current;
        var mouse = Mouse.current;
        // The pen release is checked without PenInRange(), so a release that lands outside range
        // still ends the stroke.
        return (pen != null && pen.press.wasReleasedThisFrame)
            || (mouse != null && mouse.leftButton.wasReleasedThisFrame);
    }

    public static Vector2 Position()
    {
        var pen   = Pen.current;
        var mouse = Mouse.current;
        // Prefer the tip-down position latched from the event stream this
        // frame (if any), so a tap lands on the exact contact point.
        if (PenTapThisFrame()) return penTapPos;
        if (PenInRange()) return pen.position.ReadValue();
        if (mouse != null) return mouse.position.ReadValue();
        if (pen != null) return pen.position.ReadValue();
        return Vector2.zero;
    }

    // Frame-to-frame cursor delta. Cached by frame so every reader in a
    // frame gets the same sample. Zero if the previous frame had no read.
    public static Vector2 Delta()
    {
        int frame = Time.frameCount;
        if (frame == lastDeltaFrame) return cachedDelta;

        Vector2 cur = Position();
        // Zero when the last read was not the previous frame. For example, reads on frames 10 and
        // 11 give the real movement, but a read on frame 14 after frame 11 gives zero, so a pause
        // never turns into one large jump.
        cachedDelta = (frame == lastDeltaFrame + 1) ? cur - lastPosition : Vector2.zero;
        lastPosition     = cur;
        lastDeltaFrame   = frame;
        return cachedDelta;
    }

    static Vector2 cachedDelta;

    static void RefreshButtonGuard()
    {
        int frame = Time.frameCount;
        if (frame == buttonGuardFrame) return;
        buttonGuardFrame = frame;

        var pen   = Pen.current;
        var mouse = Mouse.current;
        // With the guard off, no pen, or usePen false, both latches are dropped at once. This
        // keeps an old latch from hiding presses after a pen is unplugged.
        if (!breakBarrelLatchOnTipPress || !usePen || pen == null) {
            rightSuppressed = false;
            middleSuppressed = false;
            return;
        }

        // Any press or release edge of the button clears the latch first, so a later tip press in
        // the same frame can set it again.
        bool barrelTransition =
            pen.firstBarrelButton.wasPressedThisFrame
            || pen.firstBarrelButton.wasReleasedThisFrame
            || (mouse != null && mouse.rightButton.wasPressedThisFrame)
            || (mouse != null && mouse.rightButton.wasReleasedThisFrame);
        if (barrelTransition) rightSuppressed  = false;

        barrelTransition =
            pen.secondBarrelButton.wasPressedThisFrame
            || pen.secondBarrelButton.wasReleasedThisFrame
            || (mouse != null && mouse.middleButton.wasPressedThisFrame)
            || (mouse != null && mouse.middleButton.wasReleasedThisFrame);
        if (barrelTransition) middleSuppressed = false;

        // Only a tip-down edge can latch. Frames without one just keep the state left by the
        // transition checks above.
        if (!pen.press.wasPressedThisFrame) return;

        bool rightHeld  = pen.firstBarrelButton.isPressed  || (mouse != null && mouse.rightButton.isPressed);
        bool middleHeld = pen.secondBarrelButton.isPressed || (mouse != null && mouse.middleButton.isPressed);
        // A latch is set only on the frame the tip goes down while the button is held. Holding the
        // button afterwards never sets it again, and the check for !rightSuppressed keeps the
        // frame of the first latch.
        if (rightHeld  && !rightSuppressed)  { rightSuppressed  = true; rightSuppressFrame  = frame; }
        if (middleHeld && !middleSuppressed) { middleSuppressed = true; middleSuppressFrame = frame; }
    }

    public static bool RightLatchSuppressed()
    {
        RefreshButtonGuard();
        return rightSuppressed;
    }

    public static bool MiddleLatchSuppressed()
    {
        RefreshButtonGuard();
        return middleSuppressed;
    }

    public static bool IsRightPressed()
    {
        RefreshButtonGuard();
        if (rightSuppressed) return false;
        var pen   = Pen.current;
        var mouse = Mouse.current;
        return (mouse != null && mouse.rightButton.isPressed)
            || (PenInRange() && pen.firstBarrelButton.isPressed);
    }

    public static bool RightWasPressedThisFrame()
    {
        RefreshButtonGuard();
        if (rightSuppressed) return false;
        var pen   = Pen.current;
        var mouse = Mouse.current;
        return (mouse != null && mouse.rightButton.wasPressedThisFrame)
            || (PenInRange() && pen.firstBarrelButton.wasPressedThisFrame);
    }

    public static bool RightWasReleasedThisFrame()
    {
        RefreshButtonGuard();
        // On the frame a tip press latches this button, report a release even if it is still held.
        // A right-drag that was already running then ends instead of being left active under a
        // suppressed button.
        if (rightSuppressFrame == Time.frameCount) return true;
        var pen   = Pen.current;
        var mouse = Mouse.current;
        return (mouse != null && mouse.rightButton.wasReleasedThisFrame)
            || (pen != null && pen.firstBarrelButton.wasReleasedThisFrame);
    }

    // Middle-button helpers: mouse middle button or the pen's second
    // barrel button.
    public static bool IsMiddlePressed()
    {
        RefreshButtonGuard();
        if (middleSuppressed) return false;
        var pen   = Pen.current;
        var mouse = Mouse.current;
        return (mouse != null && mouse.middleButton.isPressed)
            || (PenInRange() && pen.secondBarrelButton.isPressed);
    }

    public static bool MiddleWasPressedThisFrame()
    {
        RefreshButtonGuard();
        if (middleSuppressed) return false;
        var pen   = Pen.current;
        var mouse = Mouse.current;
        return (mouse != null && mouse.middleButton.wasPressedThisFrame)
            || (PenInRange() && pen.secondBarrelButton.wasPressedThisFrame);
    }

    public static bool MiddleWasReleasedThisFrame()
    {
        RefreshButtonGuard();
        if (middleSuppressFrame == Time.frameCount) return true;
        var pen   = Pen.current;
        var mouse = Mouse.current;
        return (mouse != null && mouse.middleButton.wasReleasedThisFrame)
            || (pen != null && pen.secondBarrelButton.wasReleasedThisFrame);
    }

    // Raw mouse scroll Y as reported by the Input System; 0 without a mouse.
    public static float ScrollY()
    {
        var mouse = Mouse.current;
        if (mouse == null) return 0f;
        return mouse.scroll.ReadValue().y;
    }

    // Pressure read directly from Pen, clamped to 0..1. Returns 1 for mouse
    // or when no pen is in range so callers can blindly multiply. For dab
    // attachment use DabPressure() below which holds the value on release.
    public static float Pressure()
    {
        var pen = Pen.current;
        if (PenInRange()) {
            return Mathf.Clamp01(pen.pressure.ReadValue());
        }
        return 1f;
    }

    // Pressure sampled for dab attachment. Latch the pressure while the
    // tip is down and return that value on the release frame, where the
    // live pressure has already dropped.
    public static float DabPressure()
    {
        var pen = Pen.current;
        if (pen == null) return 1f;
        if (!PenInRange()) return 1f;
        if (pen.press.isPressed) {
            lastPenPressure = Mathf.Clamp01(pen.pressure.ReadValue());
            return lastPenPressure;
        }
        // This is the lift frame. press.isPressed is already false, so the pressure latched while
        // the tip was down is returned.
        if (pen.press.wasReleasedThisFrame) {
            return lastPenPressure;
        }
        return 1f;
    }

    // True if either the Pen or Mouse device is available.
    public static bool HasDevice()
    {
        return Pen.current != null || Mouse.current != null;
    }

    // Linear ramp from 0 to 1 over [0, pressureFullAt], clamped above.
    // When pressureGamma != 1, apply a power function after the linear
    // step. <1 lifts light strokes, >1 squeezes them.
    public static float ApplyPressureCurve(float raw)
    {
        // The floor of 0.05 keeps the division finite when pressureFullAt is zero or negative.
        // Example: pressureFullAt 0.5 and raw 0.25 give 0.5, and gamma 2 then gives 0.25.
        float lin = Mathf.Clamp01(raw / Mathf.Max(0.05f, pressureFullAt));
        // Gamma is clamped to 0.25..4, so extreme settings cannot flatten the curve into a step.
        float g   = Mathf.Clamp(pressureGamma, 0.25f, 4f);
        if (!Mathf.Approximately(g, 1f)) lin = Mathf.Pow(lin, g);
        return lin;
    }

    // ------------------------------------------------------------------
    //  Pen state-event capture
    //
    //  Each pen state event is inspected as it arrives. The first event
    //  with the tip down latches the tap frame and contact position.
    //  While the tip is down, every event carrying a position is queued
    //  with its pressure so callers can drain the samples in arrival
    //  order.
    // ------------------------------------------------------------------

    public struct PenSample
    {
        public Vector2 position;
        public float   pressure;
    }

    // Queue of captured samples, capped at MaxQueuedPenSamples so a
    // runaway event stream never balloons.
    static readonly List<PenSample> penSamples = new List<PenSample>(256);

    // Tip-down position latched from the pen-event stream.
    static Vector2 penTapPos;
    static bool    penTipDownInEvents;

    /// <summary>
    /// Last pressure read from a tip-down pen event. Used as the
    /// sample's pressure when an event carries no pressure value.
    /// </summary>
    static float lastEventPressure;

    /// <summary>
    /// Frame index at which the tip-down edge was latched by the
    /// event-stream callback.
    /// </summary>
    static int   penTapFrame = -1;
    /// <summary>
    /// Only true during the frame in which the event callback saw the tip go down.
    /// </summary>
    public static bool PenTapThisFrame() => usePen && penTapFrame == Time.frameCount;
    /// <summary>Latched tip-down position from the pen-event stream. Only meaningful when PenTapThisFrame() is true.</summary>
    public static Vector2 PenTapPosition() => penTapPos;

    /// <summary>
    /// Subscribe to the event stream before the first scene loads.
    /// </summary>
    [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.AfterSceneLoad)]
    static void AutoEnableCapture()
    {
        EnablePenSampleCapture();
    }

    static bool captureEnabled;

    // Public API, idempotent so multiple consumers can each install
    // without coordination.
    public static void EnablePenSampleCapture()
    {
        if (captureEnabled) return;
        captureEnabled = true;
        // The captureEnabled guard stops a second subscription. A second handler would queue every
        // sample twice.
        InputSystem.onEvent += OnInputEvent;
    }

    public static void DisablePenSampleCapture()
    {
        if (!captureEnabled) return;
        captureEnabled = false;
        InputSystem.onEvent -= OnInputEvent;
        // Disabling drops queued samples and tip state, so PenTapThisFrame() is false until
        // capture is enabled again.
        penSamples.Clear();
        penTipDownInEvents = false;
        penTapFrame        = -1;
    }

    static void OnInputEvent(InputEventPtr eventPtr, InputDevice device)
    {
        // The tip state is cleared so the first down event after the pen is re-enabled counts as a
        // new tap.
        if (!usePen)
        {
            penTipDownInEvents = false;
            return;
        }
        var pen = Pen.current;
        // Only events from the current pen are read. Events from other devices, including a second
        // pen, are ignored.
        if (pen == null || device != pen) return;
        // Only state and delta-state events carry control values that can be read from the event.
        if (eventPtr.type != StateEvent.Type
            && eventPtr.type != DeltaStateEvent.Type)
            return;

        // Read press for this event so a single callback can drive
        // both the sample queue and the pen-tip-edge tap latch.
        float eventPress;
        // A delta event may not contain the press control. The device's current press state is
        // used for it instead.
        if (!pen.press.ReadValueFromEvent(eventPtr, out eventPress))
            eventPress = pen.press.isPressed ? 1f : 0f;

        Vector2 eventPos;
        bool hasPos = pen.position.ReadValueFromEvent(eventPtr, out eventPos);
        if (!hasPos)
            eventPos = pen.position.ReadValue();

        // Press values at or above 0.5 count as tip down.
        bool sampleIsDown = eventPress >= 0.5f;
        // Only the up-to-down edge sets the tap frame and position. Later down events in the same
        // contact do not move the tap point.
        if (sampleIsDown && !penTipDownInEvents)
        {
            penTipDownInEvents = true;
            penTapFrame        = Time.frameCount;
            penTapPos          = eventPos;
        }
        else if (!sampleIsDown && penTipDownInEvents)
        {
            // Tip-up. penTapFrame is left as it is.
            penTipDownInEvents = false;
        }

        if (!sampleIsDown) return;
        // A down event without its own position is not queued, because its position would only
        // repeat the device's current value.
        if (!hasPos) return;

        float pressure;
        if (pen.pressure.ReadValueFromEvent(eventPtr, out pressure))
        {
            lastEventPressure = Mathf.Clamp01(pressure);
        }
        else
        {
            // Fall back to the last good reading when pressure isn't on
            // this event.
            pressure = lastEventPressure;
        }

        // When the queue is full, new samples are dropped and the samples already queued are kept
        // until they are drained.
        if (penSamples.Count >= MaxQueuedPenSamples) return;

        penSamples.Add(new PenSample {
            position = eventPos,
            pressure = Mathf.Clamp01(pressure),
        });
    }

    const int MaxQueuedPenSamples = 1024;

    /// <summary>
    /// Drain captured samples into the caller's list. Pass null when
    /// the caller doesn't need them; the queue is cleared either way.
    /// Returns the number of samples drained.
    /// </summary>
    public static int DrainPenSamples(List<PenSample> into)
    {
        // The count is returned even when into is null, so callers can still tell that samples
        // were discarded.
        int count = penSamples.Count;
        if (count > 0)
        {
            if (into != null) into.AddRange(penSamples);
            penSamples.Clear();
        }
        return count;
    }

    public static void ClearPenSamples()
    {
        penSamples.Clear();
    }
}
