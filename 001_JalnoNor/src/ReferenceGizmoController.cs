/*
 * Moves, turns and scales the loaded reference model with on-screen handles. Each frame while
 * armed, Update re-projects the handles through Refresh and hit-tests the pointer in panel
 * coordinates. A left press on a handle grabs it, holding the button drags it, and letting go
 * releases it. Drag works from the pose saved at the grab plus the pointer's total travel since
 * then, not from frame-to-frame steps, and writes the result into ReferenceFit before applying it.
 * While a handle is held, the orbit camera's input is blocked, and on release it goes back to its
 * earlier state.
 */
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

/// <summary>
/// Positions the reference model directly in the viewport. While armed, the gizmo sits at the
/// reference's centre: dragging an arrow moves it along that world axis, a ring turns it
/// (pitch, yaw, roll), and the box scales it. Shift snaps. Every change goes through
/// <see cref="ReferenceFit"/>, so the panel's fields and Reset keep working.
/// </summary>
public class ReferenceGizmoController : MonoBehaviour
{
    /// <summary>
    /// Arm does nothing without an active fit, and every drag writes into this object's user
    /// fields.
    /// </summary>
    public ReferenceFit fit;
    public ReferenceMeshLoader loader;
    public ReferenceGizmoOverlay overlay;
    public ReferenceGizmoOptionBar optionBar;
    public OrbitCamera orbitCamera;
    public UIDocument uiDocument;
    public Camera viewCamera;

    [Tooltip("Length of the arrows and radius of the rings, in screen pixels.")]
    public float handlePixels = 90f;
    [Tooltip("How close (panel pixels) the pointer must be to a handle to grab it.")]
    public float grabTolerance = 8f;
    /// <summary>
    /// With 0.5, a 60-pixel drag to the right turns the reference by 30 degrees.
    /// </summary>
    [Tooltip("Degrees per panel pixel of drag on a ring.")]
    public float degreesPerPixel = 0.5f;

    public bool armed { get; private set; }
    public ReferenceGizmoGeometry.Mode mode { get; private set; }
    public ReferenceGizmoGeometry.Frame frame { get; private set; }
    /// <summary>
    /// Only updated while nothing is grabbed, so the hovered handle stays fixed during a drag.
    /// </summary>
    public ReferenceGizmoGeometry.HandleId hovered { get; private set; } = ReferenceGizmoGeometry.HandleId.None;
    public ReferenceGizmoGeometry.HandleId grabbed { get; private set; } = ReferenceGizmoGeometry.HandleId.None;

    /// <summary>
    /// The pointer position and the fit's values at the moment of the grab; Drag adds the total
    /// pointer travel to these.
    /// </summary>
    Vector2 grabPointer;
    Vector3 grabOffset;
    float grabAngle;
    float grabScale;
    /// <summary>
    /// The camera's own block state before the grab, so that Release restores it instead of always
    /// unblocking.
    /// </summary>
    bool orbitWasBlocked;

    public void Toggle()
    {
        if (armed) Disarm();
        else Arm();
    }

    /// <summary>Shows the gizmo on the loaded reference (and the reference itself, if it was hidden).</summary>
    public void Arm()
    {
        if (fit == null || !fit.IsActive) return;
        bool ghostTurnedOn = false;
        if (loader != null && loader.ghost != null && !loader.ghost.IsVisible())
        {
            loader.ghost.SetVisible(true);
            ghostTurnedOn = true;
        }
        armed = true;
        Refresh();
        if (optionBar != null) optionBar.SetOpen(true, ghostTurnedOn);
    }

    public void Disarm()
    {
        if (!armed) return;
        // Releases before clearing armed, so a drag in progress gives the camera its input back.
        Release();
        armed = false;
        hovered = ReferenceGizmoGeometry.HandleId.None;
        if (overlay != null) overlay.Repaint();
        if (optionBar != null) optionBar.SetOpen(false, false);
    }

    public void SetMode(ReferenceGizmoGeometry.Mode m)
    {
        // A grabbed handle belongs to the mode it was grabbed in, so the grab ends before the mode
        // changes.
        Release();
        mode = m;
        Refresh();
    }

    /// <summary>The pose the current mode edits, for the option bar.</summary>
    public string Readout()
    {
        if (fit == null || !fit.IsActive) return "";
        if (mode == ReferenceGizmoGeometry.Mode.Move) return "Offset " + fit.userOffset.ToString("0.###");
        if (mode == ReferenceGizmoGeometry.Mode.Turn)
            return "Pitch " + fit.userPitch.ToString("0.#") + "  Yaw " + fit.userYaw.ToString("0.#") + "  Roll " + fit.userRoll.ToString("0.#");
        return "Scale x" + fit.userScale.ToString("0.###");
    }

    void Update()
    {
        if (!armed) return;
        // The reference was cleared while armed, so the gizmo puts itself away.
        if (fit == null || !fit.IsActive)
        {
            Disarm();
            return;
        }
        // Runs every frame so the handles follow both the camera and the reference.
        Refresh();
        Mouse mouse = Mouse.current;
        // A null or invalid frame, such as when the reference's centre is behind the camera,
        // leaves input alone.
        if (mouse == null || frame == null || !frame.valid || uiDocument == null || uiDocument.rootVisualElement == null) return;
        Vector2 p = NotesProjection.ScreenToPanel(uiDocument.rootVisualElement.panel, mouse.position.ReadValue());
        if (grabbed == ReferenceGizmoGeometry.HandleId.None)
        {
            var h = ReferenceGizmoGeometry.HitTest(frame, mode, p, grabTolerance);
            if (h != hovered)
            {
                hovered = h;
                if (overlay != null) overlay.Repaint();
            }
            // A grab only starts on the frame the button goes down while a handle is hovered.
            if (h != ReferenceGizmoGeometry.HandleId.None && mouse.leftButton.wasPressedThisFrame) Grab(h, p);
            return;
        }
        // The drag ends on the first frame the button is up, wherever the pointer is.
        if (!mouse.leftButton.isPressed)
        {
            Release();
            return;
        }
        // Passes the total travel since the grab. Either shift key turns snapping on.
        Drag(p - grabPointer, Keyboard.current != null && (Keyboard.current.leftShiftKey.isPressed || Keyboard.current.rightShiftKey.isPressed));
    }

    void Grab(ReferenceGizmoGeometry.HandleId h, Vector2 p)
    {
        grabbed = h;
        grabPointer = p;
        grabOffset = fit.userOffset;
        grabScale = fit.userScale;
        // In Size mode the handle is Uniform, so this takes roll, which a size drag never reads.
        grabAngle = h == ReferenceGizmoGeometry.HandleId.X ? fit.userPitch : h == ReferenceGizmoGeometry.HandleId.Y ? fit.userYaw : fit.userRoll;
        if (orbitCamera != null)
        {
            orbitWasBlocked = orbitCamera.blockInput;
            orbitCamera.blockInput = true;
        }
    }

    void Release()
    {
        if (grabbed == ReferenceGizmoGeometry.HandleId.None) return;
        grabbed = ReferenceGizmoGeometry.HandleId.None;
        if (orbitCamera != null) orbitCamera.blockInput = orbitWasBlocked;
        if (overlay != null) overlay.Repaint();
    }

    void Drag(Vector2 d, bool snap)
    {
        if (mode == ReferenceGizmoGeometry.Mode.Move)
        {
            int a = (int)grabbed;
            Vector2 along = frame.arrowTip[a] - frame.originPanel;
            float len = along.magnitude;
            // An arrow that points almost straight at the camera projects to under a pixel, and
            // dragging along it is ignored.
            if (len < 1f) return;
            // Projects the travel onto the arrow's on-panel direction and scales it by the arrow's
            // world length. For example, with a 90-pixel arrow and a world length of 0.5, a
            // 45-pixel drag along it gives 45 / 90 × 0.5 = 0.25.
            float amount = Vector2.Dot(d, along / len) / len * frame.worldLength;
            // Snaps to tenths of the handle's world length: with a world length of 0.5, the steps
            // are 0.05.
            if (snap) amount = Mathf.Round(amount / (frame.worldLength * 0.1f)) * frame.worldLength * 0.1f;
            fit.userOffset = grabOffset + ReferenceGizmoGeometry.Axis(grabbed) * amount;
        }
        else if (mode == ReferenceGizmoGeometry.Mode.Turn)
        {
            // Panel y grows downward, so dragging right or up increases the angle. A travel of
            // (40, -20) gives 60 × 0.5 = 30 degrees added to the grabbed angle.
            float angle = grabAngle + (d.x - d.y) * degreesPerPixel;
            if (snap) angle = Mathf.Round(angle / 15f) * 15f;
            // Wraps the angle into -180 to 180, so 190 becomes -170.
            angle = Mathf.Repeat(angle + 180f, 360f) - 180f;
            if (grabbed == ReferenceGizmoGeometry.HandleId.X) fit.userPitch = angle;
            else if (grabbed == ReferenceGizmoGeometry.HandleId.Y) fit.userYaw = angle;
            else fit.userRoll = angle;
        }
        else
        {
            // Exponential, so equal drags scale by equal factors and the scale never reaches zero.
            // A 140-pixel drag right gives exp(0.7), about ×2.01.
            float s = grabScale * Mathf.Exp((d.x - d.y) * 0.005f);
            // Snaps to steps of 0.05 and never below 0.05.
            if (snap) s = Mathf.Max(0.05f, Mathf.Round(s / 0.05f) * 0.05f);
            fit.userScale = s;
        }
        fit.ApplyAndNotify();
        // Re-projects after the fit moved the reference, so the handles sit at its new centre.
        Refresh();
        if (optionBar != null) optionBar.RefreshReadout();
    }

    /// <summary>Re-projects the handles at the reference's centre and repaints the overlay.</summary>
    void Refresh()
    {
        Camera cam = viewCamera != null ? viewCamera : Camera.main;
        Bounds b;
        IPanel panel = uiDocument != null && uiDocument.rootVisualElement != null ? uiDocument.rootVisualElement.panel : null;
        // The handles sit at the centre of the renderer bounds, not at the transform's position.
        // Without bounds the frame is null and Update stops handling input.
        if (fit != null && fit.IsActive && ModelPlacement.TryRendererBounds(fit.target.gameObject, out b))
            frame = ReferenceGizmoGeometry.Build(cam, panel, b.center, handlePixels);
        else
            frame = null;
        if (overlay != null) overlay.Repaint();
    }
}
