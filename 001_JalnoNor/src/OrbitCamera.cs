/*
 * Drives an orbit-style camera around a pivot: the pivot is a target transform plus an offset, and
 * the camera state is a distance and yaw and pitch angles, or a free trackball quaternion.
 * UpdateCameraPosition rebuilds the transform from that state after every change. Each LateUpdate
 * reads pointer and keyboard state and picks one drag action when a press begins, keeping it until
 * every button is released. It then applies wheel zoom and that action's per-frame delta. An
 * interior mode instead stands the camera at a fixed point and turns it in place, with optional
 * field-of-view zoom. Public setters and coroutine animations edit the same fields, and a rotate
 * drag ends any running animation.
 */
using UnityEngine;

public class OrbitCamera : MonoBehaviour
{
    /// <summary>
    /// True only while keyboardNav exists and reports a focused text field; with no keyboardNav
    /// assigned it returns false, so this check never blocks the F framing shortcut.
    /// </summary>
    private bool TextInputHasFocus()
    {
        return keyboardNav != null && keyboardNav.IsTextInputFocused();
    }
    public Transform target;

    /// <summary>
    /// Creates a pivot object at the world origin on first need and reuses it afterwards, then
    /// reruns Initialize with it, so the camera keeps working when no target is assigned or the
    /// target has been destroyed.
    /// </summary>
    void EnsureFallbackPivot()
    {
        if (fallbackPivot == null)
        {
            GameObject pivotObject = new GameObject("OrbitCamera Empty Pivot");
            pivotObject.transform.position = Vector3.zero;
            fallbackPivot = pivotObject.transform;
        }
        Initialize(fallbackPivot);
    }

    /// <summary>
    /// Rotation, pan and zoom rates; rotateSpeed is scaled by 0.1 into degrees per pixel, so the
    /// default 2.5 turns the view 0.25 degrees per pixel of drag.
    /// </summary>
    public float rotateSpeed = 2.5f;
    public float panSpeed = 1f;
    public float zoomSpeed = 5f;
    /// <summary>
    /// Extra factor on wheel zoom only: one scroll unit changes distance by zoomSpeed × 0.01 ×
    /// this, which is 5 × 0.01 × 3 = 0.15 with the defaults.
    /// </summary>
    public float wheelSpeedMultiplier = 3f;
    /// <summary>
    /// Final fallback of the scroll gating in LateUpdate, used when no modifier, right button, edge
    /// strip, lighting mode or model hit has already decided the case.
    /// </summary>
    public bool plainScrollZooms = true;
    /// <summary>
    /// Limits for the orbit distance; Initialize only guards the lower bound, replacing a too-short
    /// distance with startDistance rather than clamping it up.
    /// </summary>
    public float minDistance = 0.05f;
    public float maxDistance = 100f;
    public float startDistance = 5f;
    /// <summary>
    /// Multiplier from a bounds' half-diagonal to framing distance: extents (1,1,1) give a radius
    /// of about 1.73, so about 4.33 units at the default 2.5.
    /// </summary>
    public float frameDistanceFactor = 2.5f;

    public PaintEngine paintEngine;
    public SubmeshVisibilityController submeshVisibility;
    public ViewportKeyboardNavigation keyboardNav;

    /// <summary>
    /// Used by SetFrontView, which pairs it with yaw 180 and clamps it to ±89.
    /// </summary>
    public float frontViewPitch = 0f;

    /// <summary>
    /// SetProjection keeps this in step with the Camera's own flag while it converts size, near
    /// plane and distance.
    /// </summary>
    public bool orthographic = false;
    public float minOrthoSize = 0.02f;
    public float maxOrthoSize = 100f;
    public float orthoZoomSpeed = 5f;

    public float middleDragZoomSpeed = 0.005f;
    /// <summary>
    /// Filters the middle-button delta in the MiddleZoom action before it reaches the spin handler
    /// and the zoom.
    /// </summary>
    public DragAxisLock middleAxisLock = new DragAxisLock();

    /// <summary>
    /// Diagnostic mirrors, written at the start of each LateUpdate and, for lock, action and scroll
    /// decision, later in it; this class never reads them back for control.
    /// </summary>
    public int diagFrame = -1;
    public bool diagInitialized = false;
    public bool diagHasDevice = false;
    public Camera diagCamera;
    public bool diagOverUI = false;
    public bool diagInViewport = true;
    public Vector2 diagPointerPos = Vector2.zero;
    public bool diagInputLocked = false;
    public string diagOwnedAction = "None";
    public bool diagScrollZooms = false;

    /// <summary>
    /// When set, DecideAction returns no drag action, wheel zoom is refused, and MoveView and
    /// RotateByPixels return early; the setters and animations still move the camera.
    /// </summary>
    public bool rotationLocked = false;
    /// <summary>
    /// Trackball mode rotates a free quaternion about the camera's own axes instead of clamped yaw
    /// and pitch, so it can roll and pass over the poles. The quaternion is rebuilt from yaw and
    /// pitch by the setters and animations and on entering the mode.
    /// </summary>
    public bool trackballMode = false;
    public Quaternion trackballRotation = Quaternion.identity;

    /// <summary>
    /// Blocks only the plain left-button rotate in DecideAction; left presses inside an edge strip
    /// still rotate.
    /// </summary>
    public bool suppressPlainLeftRotate = false;
    public QuickTextureController quickTexture;

    /// <summary>
    /// Receives the raw pointer delta each frame of a BrushAdjust drag; DecideAction offers
    /// BrushAdjust only while this is set.
    /// </summary>
    public System.Action<Vector2> middleBrushDragHandler;
    /// <summary>
    /// Receives the axis-locked horizontal middle-drag delta each frame of MiddleZoom, while the
    /// vertical part drives the zoom.
    /// </summary>
    public System.Action<float> middleSpinHandler;

    /// <summary>
    /// Stops wheel zoom only; the Zoom and MiddleZoom drag actions are not affected.
    /// </summary>
    public bool blockZoom = false;

    /// <summary>
    /// Makes LateUpdate return before reading any input, clearing isRotating and isRecentering; the
    /// transform is not rebuilt on those frames.
    /// </summary>
    public bool blockInput = false;

    /// <summary>
    /// Published each frame from the owned action and recenter state; the animation coroutines poll
    /// isRotating and stop as soon as it turns true.
    /// </summary>
    public bool isRotating = false;
    public bool isRecentering = false;

    /// <summary>
    /// Reset at the start of each LateUpdate and set later in the frame when navigation holds the
    /// pointer: right or middle button, the orbit modifier, or a press that began in an edge strip.
    /// </summary>
    public bool paintSuppressedByNav = false;

    /// <summary>
    /// In interior mode the camera stands at interiorCenter and turns in place; interiorInvertLook
    /// flips the look direction of drags.
    /// </summary>
    public bool interiorMode = false;
    public Vector3 interiorCenter = Vector3.zero;
    public bool interiorInvertLook = true;

    public float interiorFovMin = 10f;
    public float interiorFovMax = 120f;
    /// <summary>
    /// Scroll is divided by interiorScrollUnitsPerNotch to count notches, and each notch changes
    /// the field of view by this many degrees. A scroll of 120 is one notch and asks for −150
    /// degrees, so 60 clamps to interiorFovMin 10 with the defaults.
    /// </summary>
    public float interiorFovDegreesPerNotch = 150f;
    public float interiorScrollUnitsPerNotch = 120f;
    public bool interiorZoomEnabled = false;
    public bool logInteriorZoom = false;
    /// <summary>
    /// Field of view saved on the first interior zoom change and put back by RestoreInteriorFov;
    /// interiorFovChanged marks that a saved value is pending.
    /// </summary>
    float interiorFovBefore = 60f;
    bool interiorFovChanged = false;

    /// <summary>
    /// With this on, interior rotate drags use InteriorDegreesPerPixel, a rate derived from field
    /// of view and viewport height, instead of the fixed 0.1 × rotateSpeed.
    /// </summary>
    public bool interiorGrabDrag = false;

    /// <summary>
    /// Stops the right button from starting an interior look drag, with or without the orbit
    /// modifier.
    /// </summary>
    public bool suppressRightLook = false;
    /// <summary>
    /// While set, a plain scroll does not zoom anywhere, because the gating chain refuses it before
    /// the model and plainScrollZooms checks; modifiers, right button and edge strips still allow
    /// zoom.
    /// </summary>
    public bool lightingScrollMode = false;

    /// <summary>
    /// Screen-pixel edge strips from SetRotateStrips. A press whose x lies between pitchStripMinX
    /// and stripRightX is vertical-only; otherwise a press with y at or below yawStripMaxY and x at
    /// most stripRightX is horizontal-only. Until the strips are set, every press is Free.
    /// </summary>
    public bool rotateStripsValid = false;
    public float pitchStripMinX;
    public float stripRightX;
    public float yawStripMaxY;

    /// <summary>
    /// Step in degrees for the detents applied while dragging out of an edge strip; 0.01 or less
    /// turns detents off.
    /// </summary>
    public float stripSnapDegrees = 15f;

    /// <summary>
    /// Which axis a rotate or pan drag may move: VerticalOnly drops horizontal movement,
    /// HorizontalOnly drops vertical movement.
    /// </summary>
    enum AxisConstraint { Free, VerticalOnly, HorizontalOnly }
    /// <summary>
    /// The single action a press owns from its first frame until every button is released.
    /// </summary>
    enum DragAction { None, Rotate, Pan, Zoom, MiddleZoom, BrushAdjust }

    /// <summary>
    /// The camera sits distance units from target.position + targetOffset, in the direction given
    /// by yaw and pitch in degrees; most writers clamp pitch to ±89.
    /// </summary>
    private float distance = 5f;
    private float yaw = 0f;
    private float pitch = 0f;
    private Vector3 targetOffset = Vector3.zero;

    private bool initialized = false;
    private Vector2 lastMousePosition;
    /// <summary>
    /// Last bounds stored by FocusOn or a successful FrameModel; FrameAxisView sizes its distance
    /// from them once hasBounds is set.
    /// </summary>
    private Bounds modelBounds;
    private bool hasBounds = false;

    /// <summary>
    /// Point hit by the last recenter click; ResetView, the focus methods and FrameAxisView clear
    /// hasLastClick.
    /// </summary>
    private Vector3 lastClickPoint;
    private bool hasLastClick = false;

    /// <summary>
    /// inputLocked is set on the first frame any button is down and cleared only when none are.
    /// ownedAction, recenterDrag, pressBeganInMagicArea and axisConstraint are therefore decided
    /// once per press and hold while buttons are added or the pointer leaves the viewport.
    /// </summary>
    private DragAction ownedAction = DragAction.None;
    private bool inputLocked = false;
    private bool recenterDrag = false;
    private bool pressBeganInMagicArea = false;
    private AxisConstraint axisConstraint = AxisConstraint.Free;

    /// <summary>
    /// Detent state for edge-strip drags: the raw fields accumulate the unsnapped yaw and pitch,
    /// and the applied fields hold the last snapped values already passed on.
    /// </summary>
    private bool stripSnapping = false;
    private float stripSnapRawYaw;
    private float stripSnapRawPitch;
    private float stripSnapAppliedYaw;
    private float stripSnapAppliedPitch;

    private Transform fallbackPivot;

    /// <summary>
    /// Shared by FaceSurface, AnimateToYawPitch and AnimateToView, so starting any of them stops
    /// whichever animation is running.
    /// </summary>
    private Coroutine snapRoutine = null;

    /// <summary>
    /// Adopts a new pivot while leaving the camera where it stands: distance comes from the current
    /// position, yaw and pitch from the current rotation, and the offset is reset to zero. It also
    /// widens the clip planes so near geometry and objects up to 4 × maxDistance (400 with
    /// defaults) are drawn.
    /// </summary>
    public void Initialize(Transform newTarget)
    {
        target = newTarget;
        targetOffset = Vector3.zero;
        distance = startDistance;

        Vector3 direction = transform.position - target.position;
        // A camera closer than minDistance falls back to startDistance instead of being clamped up
        // to the minimum.
        distance = direction.magnitude;
        if (distance < minDistance)
        {
            distance = startDistance;
        }

        yaw = transform.eulerAngles.y;
        // eulerAngles.x runs from 0 to 360; DeltaAngle maps it to −180..180, so a camera tilted to
        // 350 gets pitch −10.
        pitch = Mathf.DeltaAngle(0f, transform.eulerAngles.x);

        initialized = true;
        // Keeps the trackball quaternion consistent with the adopted yaw and pitch.
        SyncTrackballFromYawPitch();

        Camera cam = GetComponent<Camera>();
        if (cam != null && cam.nearClipPlane > 0.01f)
        {
            cam.nearClipPlane = 0.01f;
        }
        if (cam != null && cam.farClipPlane < maxDistance * 4f)
        {
            cam.farClipPlane = maxDistance * 4f;
        }

        UpdateCameraPosition();
    }

    /// <summary>
    /// Returns to a fixed pose around the unshifted pivot: startDistance, yaw 0 and pitch 20, with
    /// the orthographic size rederived from that distance. It does nothing in interior mode;
    /// ExitInterior clears the flag before calling it.
    /// </summary>
    public void ResetView()
    {
        if (interiorMode) return;
        if (target == null) return;

        targetOffset = Vector3.zero;
        distance = startDistance;
        yaw = 0f;
        pitch = 20f;
        SyncTrackballFromYawPitch();
        hasLastClick = false;

        Camera cam = GetComponent<Camera>();
        if (orthographic && cam != null)
        {
            // Orthographic size matching the perspective frustum half-height at the orbit
            // distance: distance 5 with a 60-degree field of view gives 5 × tan 30° ≈ 2.89.
            cam.orthographicSize = Mathf.Clamp(distance * FovTan(cam), minOrthoSize, maxOrthoSize);
        }

        UpdateCameraPosition();
    }

    /// <summary>
    /// Centres the orbit on the bounds and backs off to their half-diagonal times
    /// frameDistanceFactor, keeping the current angles. It also stores the bounds for later
    /// FrameAxisView calls, which FocusOnRegion does not.
    /// </summary>
    public void FocusOn(Bounds bounds)
    {
        if (target == null) return;

        modelBounds = bounds;
        hasBounds = true;
        hasLastClick = false;

        // Stored relative to target.position, so moving the target later moves the orbit centre
        // with it.
        targetOffset = bounds.center - target.position;

        float radius = bounds.extents.magnitude;
        distance = radius * frameDistanceFactor;
        distance = Mathf.Clamp(distance, minDistance, maxDistance);

        Camera cam = GetComponent<Camera>();
        if (orthographic && cam != null)
        {
            cam.orthographicSize = Mathf.Clamp(distance * FovTan(cam), minOrthoSize, maxOrthoSize);
        }

        UpdateCameraPosition();
    }

    public void FocusOnRegion(Bounds bounds)
    {
        if (target == null) return;

        hasLastClick = false;
        targetOffset = bounds.center - target.position;

        float radius = bounds.extents.magnitude;
        distance = Mathf.Clamp(radius * frameDistanceFactor, minDistance, maxDistance);

        Camera cam = GetComponent<Camera>();
        if (orthographic && cam != null)
        {
            cam.orthographicSize = Mathf.Clamp(distance * FovTan(cam), minOrthoSize, maxOrthoSize);
        }

        UpdateCameraPosition();
    }

    /// <summary>
    /// Switches projection while keeping the apparent scale. Entering orthographic sets size =
    /// distance × tan(fov/2); leaving it sets distance = size / tan(fov/2). Distance 5 at 60
    /// degrees becomes size ≈ 2.89 and converts back to 5. Without a Camera only the flag changes.
    /// </summary>
    public void SetProjection(bool ortho)
    {
        if (ortho == orthographic) return;

        Camera cam = GetComponent<Camera>();
        if (cam == null)
        {
            orthographic = ortho;
            return;
        }

        float tanHalfFov = FovTan(cam);

        if (ortho)
        {
            cam.orthographicSize = Mathf.Clamp(distance * tanHalfFov, minOrthoSize, maxOrthoSize);
            cam.orthographic = true;
            // A negative near plane lets the orthographic view draw geometry that lies behind the
            // camera's position, up to 4 × maxDistance.
            cam.nearClipPlane = -maxDistance * 4f;
        }
        else
        {
            // The conversion is skipped for a near-zero field of view, where the division would
            // blow up; distance then keeps its old value.
            if (tanHalfFov > 0.0001f)
            {
                distance = Mathf.Clamp(cam.orthographicSize / tanHalfFov, minDistance, maxDistance);
            }
            cam.orthographic = false;
            cam.nearClipPlane = 0.01f;
        }

        orthographic = ortho;
        UpdateCameraPosition();
    }

    public void ToggleProjection()
    {
        SetProjection(!orthographic);
    }

    /// <summary>
    /// Tangent of half the vertical field of view, which is the ratio of frustum half-height to
    /// distance used by the orthographic size conversions.
    /// </summary>
    float FovTan(Camera cam)
    {
        return Mathf.Tan(cam.fieldOfView * 0.5f * Mathf.Deg2Rad);
    }

    /// <summary>
    /// Turning the mode on seeds the quaternion from the current yaw and pitch. Turning it off
    /// projects the quaternion's forward back onto yaw and pitch, which drops any roll. Calling
    /// with the mode already on only reseeds the quaternion and does not move the camera.
    /// </summary>
    public void SetTrackballMode(bool on)
    {
        if (on == trackballMode)
        {
            if (on) trackballRotation = Quaternion.Euler(pitch, yaw, 0f);
            return;
        }

        if (on)
        {
            trackballRotation = Quaternion.Euler(pitch, yaw, 0f);
            trackballMode = true;
        }
        else
        {
            trackballMode = false;
            SyncYawPitchFromTrackball();
        }

        UpdateCameraPosition();
    }

    public void ToggleTrackballMode()
    {
        SetTrackballMode(!trackballMode);
    }

    void SyncTrackballFromYawPitch()
    {
        trackballRotation = Quaternion.Euler(pitch, yaw, 0f);
    }

    /// <summary>
    /// Recovers angles from the forward vector: a forward of (0, −0.5, 0.866) gives pitch 30,
    /// looking down, and yaw 0. Pitch is clamped to ±89 to match the Euler orbit's limits.
    /// </summary>
    void SyncYawPitchFromTrackball()
    {
        Vector3 forward = trackballRotation * Vector3.forward;
        pitch = -Mathf.Asin(Mathf.Clamp(forward.y, -1f, 1f)) * Mathf.Rad2Deg;
        pitch = Mathf.Clamp(pitch, -89f, 89f);
        yaw = Mathf.Atan2(forward.x, forward.z) * Mathf.Rad2Deg;
    }

    /// <summary>
    /// Turns the quaternion about the camera's current up axis for horizontal drag and its current
    /// right axis for vertical drag, at the same 0.1 × rotateSpeed degrees per pixel as the Euler
    /// path. The delta is applied on the left, so successive drags compose without any pole limit.
    /// </summary>
    void ApplyTrackballDrag(float dxRight, float dyUp, AxisConstraint constraint)
    {
        float yawAmount = dxRight * rotateSpeed * 0.1f;
        float pitchAmount = dyUp * rotateSpeed * 0.1f;
        if (constraint == AxisConstraint.VerticalOnly) yawAmount = 0f;
        else if (constraint == AxisConstraint.HorizontalOnly) pitchAmount = 0f;

        Vector3 eyeRight = trackballRotation * Vector3.right;
        Vector3 eyeUp = trackballRotation * Vector3.up;
        Quaternion delta = Quaternion.AngleAxis(yawAmount, eyeUp) * Quaternion.AngleAxis(-pitchAmount, eyeRight);
        trackballRotation = delta * trackballRotation;
    }

    /// <summary>
    /// Forces perspective first, because interior zoom changes the field of view, which has no
    /// effect under orthographic projection. It then faces yaw 180 and pitch 0 from the given
    /// centre; the orbit pose is not saved, and ExitInterior resets the view.
    /// </summary>
    public void EnterInterior(Vector3 center)
    {
        if (orthographic) SetProjection(false);
        interiorMode = true;
        interiorCenter = center;
        yaw = 180f;
        pitch = 0f;
        SyncTrackballFromYawPitch();
        UpdateCameraPosition();
    }

    /// <summary>
    /// Restores the field of view before ResetView so the reset uses the original lens;
    /// interiorMode must already be false, or ResetView would return at once.
    /// </summary>
    public void ExitInterior()
    {
        if (!interiorMode) return;
        interiorMode = false;
        RestoreInteriorFov();
        ResetView();
    }

    public void AdjustInteriorFov(float deltaDegrees)
    {
        if (!interiorMode || !interiorZoomEnabled) return;
        SetInteriorFov(GetInteriorFov() + deltaDegrees);
    }

    /// <summary>
    /// The first change in an interior session remembers the current field of view for
    /// RestoreInteriorFov, and later changes keep that first value. The result is clamped to
    /// interiorFovMin..interiorFovMax.
    /// </summary>
    public void SetInteriorFov(float degrees)
    {
        if (!interiorMode || !interiorZoomEnabled) return;
        Camera cam = GetComponent<Camera>();
        if (cam == null) return;
        if (!interiorFovChanged)
        {
            interiorFovBefore = cam.fieldOfView;
            interiorFovChanged = true;
        }
        cam.fieldOfView = Mathf.Clamp(degrees, interiorFovMin, interiorFovMax);
    }

    public float GetInteriorFov()
    {
        Camera cam = GetComponent<Camera>();
        return cam != null ? cam.fieldOfView : 60f;
    }

    public void RestoreInteriorFov()
    {
        if (!interiorFovChanged) return;
        Camera cam = GetComponent<Camera>();
        if (cam != null) cam.fieldOfView = interiorFovBefore;
        interiorFovChanged = false;
    }

        /// <summary>
        /// Order each frame: publish diagnostics, make sure a pivot exists, bail out on blocked
        /// input or no device, latch an action when a press starts, handle F framing and wheel
        /// zoom, apply the owned action's delta, then rebuild the transform.
        /// </summary>
        void LateUpdate()
    {
        // Cleared before the early returns, so paint suppression never carries over from an
        // earlier frame while input is blocked or no pointer device exists.
        paintSuppressedByNav = false;
        diagFrame = Time.frameCount;
        diagInitialized = initialized && target != null;
        diagHasDevice = PointerInput.HasDevice();
        diagCamera = GetComponent<Camera>();
        diagPointerPos = PointerInput.Position();
        diagInViewport = true;
        if (diagCamera != null)
        {
            Vector3 vp = diagCamera.ScreenToViewportPoint(diagPointerPos);
            diagInViewport = (vp.x >= 0f && vp.x <= 1f && vp.y >= 0f && vp.y <= 1f);
        }
        diagOverUI = UnityEngine.EventSystems.EventSystem.current != null && UnityEngine.EventSystems.EventSystem.current.IsPointerOverGameObject();
        if (!initialized || target == null)
        {
            EnsureFallbackPivot();
        }
        if (!initialized || target == null)
        {
            isRotating = false;
            return;
        }

        if (blockInput)
        {
            isRotating = false;
            isRecentering = false;
            return;
        }

        if (!PointerInput.HasDevice())
        {
            isRotating = false;
            return;
        }

        var keyboard = UnityEngine.InputSystem.Keyboard.current;
        bool pressLeft = PointerInput.IsPressed();
        bool pressRight = PointerInput.IsRightPressed();
        bool pressMiddle = PointerInput.IsMiddlePressed();
        bool anyPress = pressLeft || pressRight || pressMiddle;
        bool overUI = UnityEngine.EventSystems.EventSystem.current != null
                      && UnityEngine.EventSystems.EventSystem.current.IsPointerOverGameObject();

        Vector2 screenPos = PointerInput.Position();

        Camera cam = GetComponent<Camera>();
        if (cam != null)
        {
            Vector3 vp = cam.ScreenToViewportPoint(screenPos);
            bool outsideViewport = vp.x < 0f || vp.x > 1f || vp.y < 0f || vp.y > 1f;
            // A pointer outside the camera's viewport rect is treated like a pointer over UI, so
            // presses and scrolls there start no camera action.
            if (outsideViewport) overUI = true;
        }

        // Alt or Command is the orbit modifier; Shift and Ctrl count only toward hasAnyModKey,
        // which keeps a modified middle press from becoming BrushAdjust.
        bool kbAltHeld = keyboard != null && (keyboard.leftAltKey.isPressed || keyboard.rightAltKey.isPressed);
        bool kbCmdHeld = keyboard != null && (keyboard.leftCommandKey.isPressed || keyboard.rightCommandKey.isPressed);
        bool kbOrbitMod = kbAltHeld || kbCmdHeld;

        bool mirrorShiftHeld = keyboard != null && (keyboard.leftShiftKey.isPressed || keyboard.rightShiftKey.isPressed);
        bool mirrorCtrlHeld = keyboard != null && (keyboard.leftCtrlKey.isPressed || keyboard.rightCtrlKey.isPressed);
        bool hasAnyModKey = kbOrbitMod || mirrorShiftHeld || mirrorCtrlHeld;

        // Runs only on the first frame of a press; later frames keep the latched action even if
        // buttons change or the pointer moves over UI.
        if (anyPress && !inputLocked)
        {
            inputLocked = true;
            pressBeganInMagicArea = IsInMagicArea(screenPos);

            // Alt/Cmd plus middle press recentres the orbit on the model point under the cursor;
            // on a miss the pivot stays put and the press owns no action.
            bool shouldRecenter = !overUI && cam != null && kbOrbitMod && pressMiddle
                                  && !interiorMode;

            if (shouldRecenter)
            {
                ownedAction = DragAction.None;
                recenterDrag = true;
                Vector3 hitPoint;
                if (TryRaycastModel(cam, screenPos, out hitPoint))
                {
                    lastClickPoint = hitPoint;
                    hasLastClick = true;
                    RebasePivot(hitPoint);
                }
            }
            else
            {
                recenterDrag = false;
                ownedAction = DecideAction(pressLeft, pressRight, pressMiddle,
                                           overUI, cam, screenPos,
                                           kbOrbitMod, hasAnyModKey);
                
                // Only rotate and pan drags can be axis-locked by an edge strip.
                axisConstraint = (ownedAction == DragAction.Rotate || ownedAction == DragAction.Pan)
                                 ? ClassifyEdgeStrip(screenPos) : AxisConstraint.Free;
            }
        }
        else if (!anyPress)
        {
            // Releasing every button ends the press and clears all latched state, including any
            // detent run.
            inputLocked = false;
            ownedAction = DragAction.None;
            recenterDrag = false;
            axisConstraint = AxisConstraint.Free;
            pressBeganInMagicArea = false;
            stripSnapping = false;
        }

        isRotating = (ownedAction == DragAction.Rotate);
        isRecentering = recenterDrag;
        diagInputLocked = inputLocked;
        diagOwnedAction = ownedAction.ToString();

        // Paint stays suppressed while right or middle is held, the orbit modifier is down, or the
        // press began in an edge strip, even when no camera action was taken.
        paintSuppressedByNav = (pressRight || pressMiddle || kbOrbitMod
                                || (anyPress && pressBeganInMagicArea));



        // F frames the visible model unless the pointer is over UI or outside the viewport,
        // interior mode is on, or a text field has focus.
        if (keyboard != null && keyboard.fKey.wasPressedThisFrame && !overUI && !interiorMode && !TextInputHasFocus())
        {
            FrameModel();
        }



        // Checks run in order, so earlier ones win. Rotation lock and the spin or brush-rotate
        // modifiers refuse zoom; the orbit modifier, a held right button or an edge-strip position
        // allow it. Then lighting mode or a pointer over the model refuse it, and otherwise
        // plainScrollZooms decides.
        bool allowScrollZoom;
        if (rotationLocked)
            allowScrollZoom = false;
        else if (ScreenSpinController.SpinModifierHeld())
            allowScrollZoom = false;
        else if (BrushRotateScroll.RotateModifierHeld())
            allowScrollZoom = false;
        else if (kbOrbitMod)
            allowScrollZoom = true;
        else if (pressRight)
            allowScrollZoom = true;
        else if (IsInMagicArea(screenPos))
            allowScrollZoom = true;
        else if (lightingScrollMode)
            allowScrollZoom = false;
        else if (IsOverModel(screenPos))
            allowScrollZoom = false;
        else
            allowScrollZoom = plainScrollZooms;
        diagScrollZooms = allowScrollZoom;

                float scroll = PointerInput.ScrollY();

                // Interior wheel zoom changes the field of view instead of distance. A
                // units-per-notch of 0.001 or less treats the raw scroll as a notch count.
                if (Mathf.Abs(scroll) > 0.001f && !overUI && !blockZoom && allowScrollZoom && interiorMode && interiorZoomEnabled)
        {
            float notches = interiorScrollUnitsPerNotch > 0.001f
                            ? scroll / interiorScrollUnitsPerNotch
                            : scroll;
            AdjustInteriorFov(-notches * interiorFovDegreesPerNotch);
            if (logInteriorZoom)
            {
                Debug.Log("[OrbitCamera] interior zoom: raw scroll " + scroll
                          + " = " + notches.ToString("0.###") + " notches x " + interiorFovDegreesPerNotch
                          + " deg -> FOV " + GetInteriorFov().ToString("0.#"));
            }
        }
        else if (Mathf.Abs(scroll) > 0.001f && !overUI && !blockZoom && allowScrollZoom && !interiorMode)
        {
            // Orthographic wheel zoom changes the size linearly at the same rate as the
            // perspective distance; positive scroll shrinks it, which zooms in.
            if (orthographic && cam != null)
            {
                cam.orthographicSize -= scroll * orthoZoomSpeed * 0.01f * wheelSpeedMultiplier;
                cam.orthographicSize = Mathf.Clamp(cam.orthographicSize, minOrthoSize, maxOrthoSize);
            }
            else
            {
                // Positive scroll moves closer: a scroll of 1 takes 0.15 units off the distance
                // with the defaults.
                distance -= scroll * zoomSpeed * 0.01f * wheelSpeedMultiplier;
                distance = Mathf.Clamp(distance, minDistance, maxDistance);
            }
        }



        if (ownedAction == DragAction.Rotate)
        {
            // The delta is in pixels for this frame; the rate is the field-of-view-based interior
            // rate with grab-drag, otherwise 0.1 × rotateSpeed.
            Vector2 delta = PointerInput.Delta();
            float degPerPixel = interiorMode && interiorGrabDrag
                                ? InteriorDegreesPerPixel(cam)
                                : (rotateSpeed * 0.1f);
            // Edge-strip detents replace the raw delta with one that lands yaw and pitch on
            // multiples of stripSnapDegrees before the rotation below sees it.
            delta = ApplyStripDetents(delta, degPerPixel, screenPos);
            if (trackballMode && !interiorMode)
            {
                ApplyTrackballDrag(delta.x, delta.y, axisConstraint);
            }
            else
            {
                // yawAmt holds the degrees-per-pixel rate, pitchAmt the yaw change and
                // pitchPitchAmt the pitch change. Upward drag lowers pitch, and interior inverted
                // look flips both signs.
                float yawAmt = degPerPixel;
                float pitchAmt = delta.x * yawAmt;
                float pitchPitchAmt = -delta.y * yawAmt;
                if (interiorMode && interiorInvertLook)
                {
                    pitchAmt = -pitchAmt;
                    pitchPitchAmt = -pitchPitchAmt;
                }
                if (axisConstraint == AxisConstraint.VerticalOnly) pitchAmt = 0f;
                else if (axisConstraint == AxisConstraint.HorizontalOnly) pitchPitchAmt = 0f;

                yaw += pitchAmt;
                pitch += pitchPitchAmt;
                pitch = Mathf.Clamp(pitch, -89f, 89f);
            }
        }
        else if (ownedAction == DragAction.Pan)
        {
            Vector2 delta = PointerInput.Delta();
            // Pan speed is the world size of one pixel at the pivot distance. The signs move the
            // pivot against the drag: with 0.00577 units per pixel, 100 px to the right shifts the
            // pivot 0.577 units left.
            float worldPerPixel = WorldUnitsPerPixel(cam) * panSpeed;
            float panRight = -delta.x * worldPerPixel;
            float panUp = -delta.y * worldPerPixel;
            if (axisConstraint == AxisConstraint.VerticalOnly) panRight = 0f;
            else if (axisConstraint == AxisConstraint.HorizontalOnly) panUp = 0f;

            // Uses the camera's current right and up axes, so panning stays in the screen plane.
            targetOffset += transform.right * panRight
                          + transform.up * panUp;
        }
        else if (ownedAction == DragAction.Zoom)
        {
            // Right-drag zoom is multiplicative: 20 px up multiplies the distance (or orthographic
            // size) by 0.9, and 20 px down by 1.1.
            Vector2 delta = PointerInput.Delta();
            if (orthographic && cam != null)
            {
                cam.orthographicSize *= (1f - delta.y * 0.005f);
                cam.orthographicSize = Mathf.Clamp(cam.orthographicSize, minOrthoSize, maxOrthoSize);
            }
            else
            {
                distance *= (1f - delta.y * 0.005f);
                distance = Mathf.Clamp(distance, minDistance, maxDistance);
            }
        }
        else if (ownedAction == DragAction.MiddleZoom)
        {
            // The horizontal part goes to the spin handler, and the vertical part zooms opposite
            // to the right-drag Zoom. With the default rate, 100 px up multiplies the distance by
            // 1.5.
            Vector2 delta = middleAxisLock.Feed(PointerInput.Delta());
            if (middleSpinHandler != null) middleSpinHandler(delta.x);
            if (orthographic && cam != null)
            {
                cam.orthographicSize *= (1f + delta.y * middleDragZoomSpeed);
                cam.orthographicSize = Mathf.Clamp(cam.orthographicSize, minOrthoSize, maxOrthoSize);
            }
            else
            {
                distance *= (1f + delta.y * middleDragZoomSpeed);
                distance = Mathf.Clamp(distance, minDistance, maxDistance);
            }
        }
        else if (ownedAction == DragAction.BrushAdjust)
        {
            if (middleBrushDragHandler != null)
            {
                middleBrushDragHandler(PointerInput.Delta());
            }
        }

        // Reached every frame that gets this far, even with no input, so movement of the target is
        // followed.
        UpdateCameraPosition();
    }

    /// <summary>
    /// Priority order: UI or outside the viewport, or rotationLocked, give no action. With the
    /// orbit modifier, left rotates and right zooms (right looks in interior mode). Otherwise right
    /// pans (looks in interior), and middle adjusts the brush over the model or zooms (nothing in
    /// interior). Left rotates from an edge strip first; elsewhere it rotates unless suppressed,
    /// quick texture is active, or a paint stroke would start.
    /// </summary>
    DragAction DecideAction(bool leftDown, bool rightDown, bool middleDown,
                           bool overUI, Camera cam, Vector2 screenPos,
                           bool modHeld, bool anyModHeld)
    {


        if (overUI) return DragAction.None;

        if (rotationLocked) return DragAction.None;

        if (interiorMode)
        {
            if (modHeld)
            {
                if (leftDown) return DragAction.Rotate;
                if (rightDown && !suppressRightLook) return DragAction.Rotate;
                return DragAction.None;
            }
            
            if (middleDown)
            {
                if (!anyModHeld && middleBrushDragHandler != null && IsOverModel(screenPos))
                    return DragAction.BrushAdjust;
                return DragAction.None;
            }
            if (rightDown)
            {
                if (!suppressRightLook) return DragAction.Rotate;
                return DragAction.None;
            }
            if (leftDown)
            {
                if (IsInMagicArea(screenPos)) return DragAction.Rotate;
                if (suppressPlainLeftRotate) return DragAction.None;
                if (quickTexture != null && quickTexture.quickTextureActive)
                    return DragAction.None;
                if (WouldStartPaintStroke(cam, screenPos))
                    return DragAction.None;
                return DragAction.Rotate;
            }
            return DragAction.None;
        }
        
        if (modHeld)
        {
            if (leftDown) return DragAction.Rotate;
            if (rightDown) return DragAction.Zoom;
            return DragAction.None;
        }
        if (rightDown) return DragAction.Pan;
        if (middleDown)
        {
            if (!anyModHeld && middleBrushDragHandler != null && IsOverModel(screenPos))
                return DragAction.BrushAdjust;
            return DragAction.MiddleZoom;
        }
        if (leftDown)
        {
            if (IsInMagicArea(screenPos))
                return DragAction.Rotate;
            if (suppressPlainLeftRotate)
                return DragAction.None;
            if (quickTexture != null && quickTexture.quickTextureActive)
                return DragAction.None;
            if (WouldStartPaintStroke(cam, screenPos))
                return DragAction.None;
            return DragAction.Rotate;
        }
        return DragAction.None;
    }

    /// <summary>
    /// The vertical strip is tested first, so a point in both strips is VerticalOnly. With
    /// pitchStripMinX 900, stripRightX 1000 and yawStripMaxY 80, the point (950, 50) is
    /// VerticalOnly and (500, 50) is HorizontalOnly; neither strip extends right of stripRightX.
    /// </summary>
    AxisConstraint ClassifyEdgeStrip(Vector2 p)
    {
        if (!rotateStripsValid) return AxisConstraint.Free;
        bool inX = p.x >= pitchStripMinX && p.x <= stripRightX;
        bool inY = p.y <= yawStripMaxY && p.x <= stripRightX;
        if (inX) return AxisConstraint.VerticalOnly;
        if (inY) return AxisConstraint.HorizontalOnly;
        return AxisConstraint.Free;
    }

    /// <summary>
    /// Quantises rotation once a drag that began in an edge strip has left the strips. Raw angles
    /// accumulate the true drag and are rounded to the step, and only the change in the rounded
    /// value is returned as pixels. With a 15-degree step and 0.25 deg/px, 40 px from yaw 0 gives
    /// raw 10, rounded 15, returned 60 px. Another 4 px gives raw 11, still 15, returned 0.
    /// </summary>
    Vector2 ApplyStripDetents(Vector2 delta, float degPerPixel, Vector2 cursor)
    {
        if (!pressBeganInMagicArea || axisConstraint == AxisConstraint.Free
            || !rotateStripsValid || stripSnapDegrees <= 0.01f
            || degPerPixel <= 0.00001f
            || IsInMagicArea(cursor))
        {
            stripSnapping = false;
            return delta;
        }
        // Each run starts from the current angles, so an angle that is not on a multiple of the
        // step can jump to the nearest one on the first frame.
        if (!stripSnapping)
        {
            stripSnapping = true;
            stripSnapRawYaw = yaw;
            stripSnapRawPitch = pitch;
            stripSnapAppliedYaw = yaw;
            stripSnapAppliedPitch = pitch;
        }
        stripSnapRawYaw += delta.x * degPerPixel;
        stripSnapRawPitch += -delta.y * degPerPixel;
        float d = stripSnapDegrees;
        float rY = Mathf.Round(stripSnapRawYaw / d) * d;
        float rP = Mathf.Round(stripSnapRawPitch / d) * d;
        float newDx = (rY - stripSnapAppliedYaw) / degPerPixel;
        float newDy = -(rP - stripSnapAppliedPitch) / degPerPixel;
        stripSnapAppliedYaw = rY;
        stripSnapAppliedPitch = rP;
        return new Vector2(newDx, newDy);
    }

    /// <summary>
    /// Coordinates are in the same screen-pixel space as PointerInput.Position, which
    /// ClassifyEdgeStrip compares them against.
    /// </summary>
    public void SetRotateStrips(float pitchMinX, float rightLimitX, float yawMaxY)
    {
        pitchStripMinX = pitchMinX;
        stripRightX = rightLimitX;
        yawStripMaxY = yawMaxY;
        rotateStripsValid = true;
    }

    /// <summary>
    /// True inside either edge strip, and false whenever the strips have not been set.
    /// </summary>
    public bool IsInMagicArea(Vector2 screenPos)
    {
        return ClassifyEdgeStrip(screenPos) != AxisConstraint.Free;
    }

    public bool IsOverModel(Vector2 screenPos)
    {
        Camera cam = GetComponent<Camera>();
        if (cam == null) return false;
        Vector3 hit;
        return TryRaycastModel(cam, screenPos, out hit);
    }

    /// <summary>
    /// A left press goes to painting instead of rotating only while the paint engine is painting
    /// and the ray hits a visible model part; the hit itself is discarded.
    /// </summary>
    bool WouldStartPaintStroke(Camera cam, Vector2 screenPos)
    {
        if (paintEngine == null) return false;
        if (!paintEngine.isPainting) return false;
        if (cam == null) return false;

        Ray probeRay = cam.ScreenPointToRay(screenPos);
        RaycastHit dummyHit;
        return RaycastModelVisible(probeRay, out dummyHit);
    }

    bool TryRaycastModel(Camera cam, Vector2 screenPos, out Vector3 hitPoint)
    {
        hitPoint = Vector3.zero;
        Ray ray = cam.ScreenPointToRay(screenPos);
        RaycastHit hit;
        if (RaycastModelVisible(ray, out hit))
        {
            hitPoint = hit.point;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Uses the paint raycast mask, delegating to the visibility controller's RaycastVisible when
    /// one is set, and otherwise to a plain physics raycast with the same mask.
    /// </summary>
    bool RaycastModelVisible(Ray ray, out RaycastHit hit)
    {
        int mask = OrientationGizmo.PaintRaycastMask();
        if (submeshVisibility != null)
        {
            return submeshVisibility.RaycastVisible(
                ray, Mathf.Infinity, mask, out hit);
        }
        return Physics.Raycast(ray, out hit, Mathf.Infinity, mask);
    }

    /// <summary>
    /// Moves the orbit centre to a point without moving the camera. Distance, pitch and yaw are
    /// recomputed from the camera-to-point vector, so UpdateCameraPosition puts the camera back
    /// where it was unless clamping the distance shifts it along the view line. A camera on the
    /// point keeps its angles, with a near-zero distance.
    /// </summary>
    void RebasePivot(Vector3 point)
    {
        targetOffset = point - target.position;

        Vector3 offset = transform.position - (target.position + targetOffset);
        distance = offset.magnitude;
        if (distance < 0.0001f)
        {
            UpdateCameraPosition();
            return;
        }
        distance = Mathf.Clamp(distance, minDistance, maxDistance);

        Vector3 viewDir = -offset.normalized;
        pitch = -Mathf.Asin(Mathf.Clamp(viewDir.y, -1f, 1f)) * Mathf.Rad2Deg;
        pitch = Mathf.Clamp(pitch, -89f, 89f);
        yaw = Mathf.Atan2(viewDir.x, viewDir.z) * Mathf.Rad2Deg;

        SyncTrackballFromYawPitch();
        UpdateCameraPosition();
    }

    /// <summary>
    /// Frames the bounds from VisibleModelBounds, and falls back to ResetView when none can be
    /// computed. The angles are kept; only the centre, the distance and the orthographic size
    /// change.
    /// </summary>
    void FrameModel()
    {
        if (target == null) return;

        Bounds visibleBounds;
        if (VisibleModelBounds.TryCompute(target, submeshVisibility, out visibleBounds))
        {
            modelBounds = visibleBounds;
            hasBounds = true;
        }
        else
        {

            ResetView();
            return;
        }

        Vector3 center = hasBounds ? modelBounds.center : (target.position + targetOffset);
        targetOffset = center - target.position;

        if (hasBounds)
        {
            float radius = modelBounds.extents.magnitude;
            distance = Mathf.Clamp(radius * frameDistanceFactor, minDistance, maxDistance);
            
            Camera cam = GetComponent<Camera>();
            if (orthographic && cam != null)
            {
                cam.orthographicSize = Mathf.Clamp(distance * FovTan(cam), minOrthoSize, maxOrthoSize);
            }
        }

        UpdateCameraPosition();
    }

    /// <summary>
    /// Unions the world bounds of the target's child renderers whose mesh has triangles, and
    /// returns false for a null target or when no renderer qualifies.
    /// </summary>
    bool TryComputeModelBounds(out Bounds bounds)
    {
        bounds = default(Bounds);
        if (target == null) return false;

        Renderer[] renderers = target.GetComponentsInChildren<Renderer>();
        bool found = false;
        foreach (Renderer r in renderers)
        {
            if (!MeshBakeRasterizer.MeshHasTriangles(RendererMesh(r))) continue;
            if (!found)
            {
                bounds = r.bounds;
                found = true;
            }
            else
            {
                bounds.Encapsulate(r.bounds);
            }
        }
        return found;
    }

    /// <summary>
    /// Prefers a MeshFilter's shared mesh, then a skinned renderer's; it returns null for other
    /// renderer types or missing meshes.
    /// </summary>
    static Mesh RendererMesh(Renderer r)
    {
        if (r == null) return null;
        MeshFilter mf = r.GetComponent<MeshFilter>();
        if (mf != null && mf.sharedMesh != null) return mf.sharedMesh;
        SkinnedMeshRenderer smr = r as SkinnedMeshRenderer;
        if (smr != null && smr.sharedMesh != null) return smr.sharedMesh;
        return null;
    }

    /// <summary>
    /// Angle covered by one pixel of viewport height: 2·tan(fov/2)/height in radians, converted to
    /// degrees. At 60 degrees and 1080 px that is about 0.061 degrees per pixel. It uses
    /// Screen.height when the camera reports no height, and the fixed rotate rate when neither is
    /// usable.
    /// </summary>
    public float InteriorDegreesPerPixel(Camera cam)
    {
        if (cam == null) return rotateSpeed * 0.1f;
        float pixelHeight = cam.pixelHeight;
        if (pixelHeight < 1f) pixelHeight = Screen.height;
        if (pixelHeight < 1f) return rotateSpeed * 0.1f;

        float halfFovRad = cam.fieldOfView * 0.5f * Mathf.Deg2Rad;
        return (2f * Mathf.Tan(halfFovRad) / pixelHeight) * Mathf.Rad2Deg;
    }

    /// <summary>
    /// World size of one pixel at the pivot: 2·size/height when orthographic, and
    /// 2·distance·tan(fov/2)/height in perspective. For example, distance 5, 60 degrees and 1000 px
    /// give 0.00577.
    /// </summary>
    float WorldUnitsPerPixel(Camera cam)
    {
        if (cam == null) return distance * 0.01f;

        float pixelHeight = cam.pixelHeight;
        if (pixelHeight < 1f) pixelHeight = Screen.height;

        if (cam.orthographic)
        {
            return (2f * cam.orthographicSize) / pixelHeight;
        }

        float halfFovRad = cam.fieldOfView * 0.5f * Mathf.Deg2Rad;
        return (2f * distance * Mathf.Tan(halfFovRad)) / pixelHeight;
    }

    public bool TryGetPivotWorldPosition(out Vector3 pivot)
    {
        if (target == null)
        {
            pivot = Vector3.zero;
            return false;
        }
        pivot = target.position + targetOffset;
        return true;
    }

    public void SetYawPitch(float newYaw, float newPitch)
    {
        yaw = newYaw;
        pitch = Mathf.Clamp(newPitch, -89f, 89f);
        SyncTrackballFromYawPitch();
        UpdateCameraPosition();
    }

    public void SetFrontView()
    {
        yaw = 180f;
        pitch = Mathf.Clamp(frontViewPitch, -89f, 89f);
        SyncTrackballFromYawPitch();
        UpdateCameraPosition();
    }

    /// <summary>
    /// Sets offset, distance and angles directly with the usual clamps; unlike AnimateToView, it
    /// leaves the orthographic size as it is.
    /// </summary>
    public void SetViewState(Vector3 offset, float newDistance, float newYaw, float newPitch)
    {
        targetOffset = offset;
        distance = Mathf.Clamp(newDistance, minDistance, maxDistance);
        yaw = newYaw;
        pitch = Mathf.Clamp(newPitch, -89f, 89f);
        SyncTrackballFromYawPitch();
        UpdateCameraPosition();
    }

    /// <summary>
    /// Looks along the reversed normal, so the surface faces the camera head-on, centres on the hit
    /// point and keeps the current distance. An upward normal gives pitch 90, clamped to 89. A zero
    /// normal is ignored, and a positive duration animates, replacing any running animation.
    /// </summary>
    public void FaceSurface(Vector3 hitPoint, Vector3 worldNormal, float duration)
    {
        if (target == null) return;
        Vector3 n = worldNormal.normalized;
        if (n.sqrMagnitude < 1e-6f) return;
        Vector3 viewDir = -n;
        float newPitch = -Mathf.Asin(Mathf.Clamp(viewDir.y, -1f, 1f)) * Mathf.Rad2Deg;
        newPitch = Mathf.Clamp(newPitch, -89f, 89f);
        float newYaw = Mathf.Atan2(viewDir.x, viewDir.z) * Mathf.Rad2Deg;
        Vector3 newOffset = hitPoint - target.position;
        if (duration <= 0f)
        {
            SetViewState(newOffset, distance, newYaw, newPitch);
            return;
        }
        if (snapRoutine != null) StopCoroutine(snapRoutine);
        snapRoutine = StartCoroutine(FaceSurfaceRoutine(newOffset, newYaw, newPitch, duration));
    }

    /// <summary>
    /// Eases the offset and angles with SmoothStep over unscaled time, so it runs the same while
    /// game time is paused, and yaw takes the short way via DeltaAngle. A rotate drag ends it early
    /// and leaves the camera partway.
    /// </summary>
    System.Collections.IEnumerator FaceSurfaceRoutine(Vector3 newOffset, float targetYaw, float targetPitch, float duration)
    {
        Vector3 startOffset = targetOffset;
        float startYaw = yaw;
        float startPitch = pitch;
        float deltaYaw = Mathf.DeltaAngle(startYaw, targetYaw);
        float clampedPitch = Mathf.Clamp(targetPitch, -89f, 89f);
        float elapsed = 0f;
        while (elapsed < duration)
        {
            if (isRotating) yield break;
            elapsed += Time.unscaledDeltaTime;
            float t = Mathf.Clamp01(elapsed / duration);
            float s = Mathf.SmoothStep(0f, 1f, t);
            targetOffset = Vector3.Lerp(startOffset, newOffset, s);
            yaw = startYaw + deltaYaw * s;
            pitch = Mathf.Lerp(startPitch, clampedPitch, s);
            SyncTrackballFromYawPitch();
            UpdateCameraPosition();
            yield return null;
        }
        targetOffset = newOffset;
        yaw = startYaw + deltaYaw;
        pitch = clampedPitch;
        SyncTrackballFromYawPitch();
        UpdateCameraPosition();
    }

    public bool GetViewState(out Vector3 offset, out float distanceOut, out float yawOut, out float pitchOut)
    {
        offset = targetOffset;
        distanceOut = distance;
        yawOut = yaw;
        pitchOut = pitch;
        return initialized && target != null;
    }

    public float GetOrthoSize()
    {
        Camera cam = GetComponent<Camera>();
        return cam != null ? cam.orthographicSize : 0f;
    }

    /// <summary>
    /// Clamps to the orthographic limits but, unlike SetProjection, does not touch distance.
    /// </summary>
    public void SetOrthoSize(float size)
    {
        Camera cam = GetComponent<Camera>();
        if (cam != null)
        {
            cam.orthographicSize = Mathf.Clamp(size, minOrthoSize, maxOrthoSize);
        }
    }

    public float GetDistance()
    {
        return distance;
    }

    /// <summary>
    /// In interior mode this shifts the standing point; otherwise it shifts the orbit centre.
    /// Deltas shorter than 1e-6 are ignored.
    /// </summary>
    public void MoveView(Vector3 worldDelta)
    {
        if (rotationLocked) return;
        if (worldDelta.sqrMagnitude < 1e-12f) return;
        if (interiorMode)
        {
            interiorCenter += worldDelta;
            UpdateCameraPosition();
            return;
        }
        if (target == null) return;
        targetOffset += worldDelta;
        UpdateCameraPosition();
    }

    /// <summary>
    /// Same rates as a rotate drag but without edge-strip constraints or detents; in interior mode
    /// it ignores trackball mode and the grab-drag rate.
    /// </summary>
    public void RotateByPixels(float dxRight, float dyUp)
    {
        if (rotationLocked) return;
        if (interiorMode)
        {
            float sign = interiorInvertLook ? -1f : 1f;
            yaw += dxRight * rotateSpeed * 0.1f * sign;
            pitch -= dyUp * rotateSpeed * 0.1f * sign;
            pitch = Mathf.Clamp(pitch, -89f, 89f);
            UpdateCameraPosition();
            return;
        }
        if (trackballMode)
        {
            ApplyTrackballDrag(dxRight, dyUp, AxisConstraint.Free);
            UpdateCameraPosition();
            return;
        }
        yaw += dxRight * rotateSpeed * 0.1f;
        pitch -= dyUp * rotateSpeed * 0.1f;
        pitch = Mathf.Clamp(pitch, -89f, 89f);

        UpdateCameraPosition();
    }

    public void AnimateToYawPitch(float targetYaw, float targetPitch, float duration)
    {
        if (duration <= 0f)
        {
            SetYawPitch(targetYaw, targetPitch);
            return;
        }
        if (snapRoutine != null) StopCoroutine(snapRoutine);
        snapRoutine = StartCoroutine(AnimateYawPitch(targetYaw, targetPitch, duration));
    }

    /// <summary>
    /// Yaw takes the short way: from 350 to 10, DeltaAngle gives +20 and the final yaw is 370, the
    /// same orientation as 10. A duration of 0 or less never gets here, because AnimateToYawPitch
    /// calls SetYawPitch instead.
    /// </summary>
    System.Collections.IEnumerator AnimateYawPitch(float targetYaw, float targetPitch, float duration)
    {
        float startYaw = yaw;
        float startPitch = pitch;
        float deltaYaw = Mathf.DeltaAngle(startYaw, targetYaw);
        float clampedTargetPitch = Mathf.Clamp(targetPitch, -89f, 89f);
        float elapsed = 0f;
        while (elapsed < duration)
        {
            if (isRotating) yield break;
            elapsed += Time.unscaledDeltaTime;
            float t = Mathf.Clamp01(elapsed / duration);
            float s = Mathf.SmoothStep(0f, 1f, t);
            yaw = startYaw + deltaYaw * s;
            pitch = Mathf.Lerp(startPitch, clampedTargetPitch, s);
            SyncTrackballFromYawPitch();
            UpdateCameraPosition();
            yield return null;
        }
        yaw = startYaw + deltaYaw;
        pitch = clampedTargetPitch;
        SyncTrackballFromYawPitch();
        UpdateCameraPosition();
    }

    /// <summary>
    /// The offset −target.position puts the orbit centre at the world origin, not at the bounds
    /// centre. Distance comes from stored bounds when known, and otherwise stays as it is.
    /// </summary>
    public void FrameAxisView(float targetYaw, float targetPitch, float duration)
    {
        if (target == null) return;

        Vector3 pivotOffset = -target.position;
        float radius = distance;
        if (hasBounds)
            radius = Mathf.Clamp(modelBounds.extents.magnitude * frameDistanceFactor,
                                 minDistance, maxDistance);

        hasLastClick = false;
        AnimateToView(pivotOffset, radius, targetYaw, targetPitch, duration);
    }

    /// <summary>
    /// A duration of 0 or less applies the view at once with clamps and rederives the orthographic
    /// size from the distance; otherwise AnimateViewRoutine starts in the shared animation slot.
    /// </summary>
    public void AnimateToView(Vector3 newOffset, float newDistance,
                              float targetYaw, float targetPitch, float duration)
    {
        if (duration <= 0f)
        {
            targetOffset = newOffset;
            distance = Mathf.Clamp(newDistance, minDistance, maxDistance);
            yaw = targetYaw;
            pitch = Mathf.Clamp(targetPitch, -89f, 89f);
            SyncTrackballFromYawPitch();

            Camera cam = GetComponent<Camera>();
            if (orthographic && cam != null)
                cam.orthographicSize = Mathf.Clamp(distance * FovTan(cam),
                                                   minOrthoSize, maxOrthoSize);

            UpdateCameraPosition();
            return;
        }

        if (snapRoutine != null) StopCoroutine(snapRoutine);
        snapRoutine = StartCoroutine(AnimateViewRoutine(newOffset, newDistance,
                                                        targetYaw, targetPitch, duration));
    }

    /// <summary>
    /// Also interpolates the distance and keeps the orthographic size matched to it every frame, so
    /// orthographic views zoom in step with the move.
    /// </summary>
    System.Collections.IEnumerator AnimateViewRoutine(Vector3 newOffset, float newDistance,
                                                      float targetYaw, float targetPitch,
                                                      float duration)
    {
        Vector3 startOffset = targetOffset;
        float startDistance = distance;
        float startYaw = yaw;
        float startPitch = pitch;
        float deltaYaw = Mathf.DeltaAngle(startYaw, targetYaw);
        float clampedTargetPitch = Mathf.Clamp(targetPitch, -89f, 89f);
        float clampedDistance = Mathf.Clamp(newDistance, minDistance, maxDistance);
        Camera cam = GetComponent<Camera>();

        float elapsed = 0f;
        while (elapsed < duration)
        {
            if (isRotating) yield break;
            elapsed += Time.unscaledDeltaTime;
            float t = Mathf.Clamp01(elapsed / duration);
            float s = Mathf.SmoothStep(0f, 1f, t);

            targetOffset = Vector3.Lerp(startOffset, newOffset, s);
            distance = Mathf.Lerp(startDistance, clampedDistance, s);
            yaw = startYaw + deltaYaw * s;
            pitch = Mathf.Lerp(startPitch, clampedTargetPitch, s);
            SyncTrackballFromYawPitch();

            if (orthographic && cam != null)
                cam.orthographicSize = Mathf.Clamp(distance * FovTan(cam),
                                                   minOrthoSize, maxOrthoSize);

            UpdateCameraPosition();
            yield return null;
        }

        targetOffset = newOffset;
        distance = clampedDistance;
        yaw = startYaw + deltaYaw;
        pitch = clampedTargetPitch;
        SyncTrackballFromYawPitch();
        if (orthographic && cam != null)
            cam.orthographicSize = Mathf.Clamp(distance * FovTan(cam),
                                               minOrthoSize, maxOrthoSize);
        UpdateCameraPosition();
    }

    /// <summary>
    /// The only method here that writes the transform. Interior mode places the camera at
    /// interiorCenter with the Euler rotation. Trackball mode places it behind the pivot along the
    /// quaternion's forward and copies the quaternion, keeping roll. Otherwise it uses the
    /// yaw/pitch forward and LookAt, which keeps world up, so the ±89 pitch limit avoids looking
    /// straight along the up axis.
    /// </summary>
    void UpdateCameraPosition()
    {
        if (interiorMode)
        {
            transform.position = interiorCenter;
            transform.rotation = Quaternion.Euler(pitch, yaw, 0f);
            return;
        }
        if (target == null) return;
        Vector3 orbitCenter = target.position + targetOffset;
        if (trackballMode)
        {
            transform.position = orbitCenter - trackballRotation * Vector3.forward * distance;
            transform.rotation = trackballRotation;
            return;
        }
        Quaternion rotation = Quaternion.Euler(pitch, yaw, 0f);
        Vector3 direction = rotation * Vector3.forward;
        Vector3 position = orbitCenter - direction * distance;

        transform.position = position;
        transform.LookAt(orbitCenter);
    }
}
