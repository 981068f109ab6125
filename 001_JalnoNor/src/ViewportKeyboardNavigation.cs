using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

/// <summary>
/// Keyboard navigation for the 3D viewport: WASD and arrow-free camera-relative movement
/// (W = toward where the camera looks, S = away, A/D = strafe left/right), and
/// Q/E move up and down along the world vertical axis.
/// Move speed scales with the current camera distance so it feels consistent whether the
/// user is zoomed in close or framing the whole model.
///
/// Drives the <see cref="OrbitCamera"/> view move (<see cref="OrbitCamera.MoveView"/>).
/// Skipped while a UI text field has keyboard focus or a mouse button is held,
/// so this never fights orbit/pan dragging or keyboard entry into a text box.
/// </summary>
public class ViewportKeyboardNavigation : MonoBehaviour
{
    [Tooltip("Camera used to derive move directions from. Required.")]
    public OrbitCamera orbitCamera;

    [Tooltip("UI document, used to detect when a text field has keyboard focus.")]
    public UIDocument uiDocument;

    [Tooltip("Keyboard navigation can be switched off to free up the keys for other uses.")]
    public bool navigationEnabled = true;

    [Tooltip("Camera-move speed as a fraction of the current camera distance per second.")]
    public float moveSpeed = 0.9f;

    [Tooltip("Minimum move speed in world units per second, so the camera still " +
             "moves at a visible rate when zoomed in very close.")]
    public float minWorldSpeed = 0.05f;

    [Tooltip("Shift multiplier for a faster move speed, as a multiple of moveSpeed.")]
    public float fastMultiplier = 3f;

    [Tooltip("Ctrl multiplier for a slower move speed, as a multiple of moveSpeed.")]
    public float slowMultiplier = 0.25f;

    [Tooltip("On: takes W/S from the camera's true facing direction (including its pitch), " +
             "so looking up or down moves the view in that direction. Off: projects the forward " +
             "onto the horizontal plane, so W/S always travels horizontally however the camera is tilted.")]
    public bool forwardFollowsPitch = true;

    /// <summary>
    /// Reads this frame's keyboard state and applies one camera move if any relevant
    /// key is held. The move speed scales with the current distance, floored at
    /// <see cref="minWorldSpeed"/>; Shift speeds it up and Ctrl slows it down.
    /// </summary>
    private void Update()
    {
        if (!navigationEnabled)
        {
            return;
        }
        if (orbitCamera == null)
        {
            return;
        }
        Keyboard kb = Keyboard.current;
        if (kb == null)
        {
            return;
        }

        // Either lock flag turns off keyboard movement as well as mouse input.
        if (orbitCamera.rotationLocked || orbitCamera.blockInput)
        {
            return;
        }

        // never fight orbit/pan dragging
        if (PointerInput.HasDevice() && (PointerInput.IsPressed() || PointerInput.IsRightPressed() || PointerInput.IsMiddlePressed()))
        {
            return;
        }

        // never fight typing in a transform field / rename box
        if (IsTextInputFocused())
        {
            return;
        }

        bool shift = kb.leftShiftKey.isPressed || kb.rightShiftKey.isPressed;
        bool ctrl = kb.leftCtrlKey.isPressed || kb.rightCtrlKey.isPressed;
        bool cmd = kb.leftCommandKey.isPressed || kb.rightCommandKey.isPressed;
        bool alt = kb.leftAltKey.isPressed || kb.rightAltKey.isPressed;

        // leave alt/cmd combos alone
        if (cmd || alt)
        {
            return;
        }

        // leave ctrl+shift combos alone
        if (ctrl && shift)
        {
            return;
        }

        // leave ctrl+S / ctrl+E to other shortcuts
        if (ctrl && (kb.sKey.isPressed || kb.eKey.isPressed))
        {
            return;
        }

        Vector3 dir = ReadDirection(kb);
        // Keys that cancel out, such as W with S or Q with E, give zero here and produce no move.
        if (dir.sqrMagnitude < 0.00000001f)
        {
            return;
        }

        // Worked example: distance 10 × 0.9 = 9 units/s, 27 with Shift. At distance 0.02 the 0.018
        // result is raised to the 0.05 floor.
        float step = Mathf.Max(orbitCamera.GetDistance() * moveSpeed, minWorldSpeed);
        // Shift wins over Ctrl, but both together never reach this point because of the check
        // above.
        if (shift)
        {
            step *= fastMultiplier;
        }
        else if (ctrl)
        {
            step *= slowMultiplier;
        }

        // Unscaled delta time keeps navigation working at the same speed when Time.timeScale is 0
        // or slowed.
        orbitCamera.MoveView(dir.normalized * step * Time.unscaledDeltaTime);
    }

    /// <summary>
    /// Camera-basis direction for WASD/QE input, built from the held keys.
    /// </summary>
    public Vector3 ReadDirection(Keyboard kb)
    {
        if (kb == null || orbitCamera == null)
        {
            return Vector3.zero;
        }
        Transform t = orbitCamera.transform;
        Vector3 forward = t.forward;
        if (!forwardFollowsPitch)
        {
            // With y cleared the vector gets shorter as pitch rises; the caller normalizes the
            // summed direction afterwards.
            forward.y = 0f;
            if (forward.sqrMagnitude < 0.000001f)
            {
                forward = t.up; // looking straight up/down: towards the screen top stays "forward"
                forward.y = 0f;
            }
        }
        Vector3 right = t.right;
        // Without pitch following, strafing also stays on the horizontal plane.
        right.y = forwardFollowsPitch ? right.y : 0f;

        Vector3 dir = Vector3.zero;
        if (kb.wKey.isPressed)
        {
            dir += forward;
        }
        if (kb.sKey.isPressed)
        {
            dir -= forward;
        }
        if (kb.dKey.isPressed)
        {
            dir += right;
        }
        if (kb.aKey.isPressed)
        {
            dir -= right;
        }
        // Q and E use the world axis, not the camera's up vector, so vertical moves ignore the
        // camera tilt.
        if (kb.qKey.isPressed)
        {
            dir += Vector3.up;
        }
        if (kb.eKey.isPressed)
        {
            dir -= Vector3.up;
        }
        return dir;
    }

    /// <summary>
    /// True while a TextField (or any element inside one) has keyboard focus in this document.
    /// </summary>
    public bool IsTextInputFocused()
    {
        if (uiDocument == null || uiDocument.rootVisualElement == null)
        {
            return false;
        }
        FocusController focusController = uiDocument.rootVisualElement.focusController;
        if (focusController == null)
        {
            return false;
        }
        // Walks up the parent chain because focus usually lands on the inner text element of a
        // TextField, not on the TextField itself.
        for (VisualElement element = focusController.focusedElement as VisualElement; element != null; element = element.parent)
        {
            if (element is TextField)
            {
                return true;
            }
        }
        return false;
    }
}
