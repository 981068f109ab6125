/*
 * Drives a viewport clone-stamp tool. It snapshots the rendered view into a render texture,
 * optionally unlit, mirrored through a locked axis camera, and with clone-source reference windows
 * composited on top. It then back-projects that snapshot onto the mesh under the cursor, drawing
 * into per-paint-manager scratch textures. Update sends right, middle and left pointer gestures
 * either to source capture or to stroke painting. During a stroke, RefreshStamp rebuilds each
 * touched layer from its pre-stroke copy plus its scratch, and CommitPaint dilates seams, restores
 * masked texels, commits and frees the temporaries. The snapshot, origin, pin and captured camera
 * pose are shared by SourceScreenForCursor, DrawStamp and CaptureStale, and nothing in Update runs
 * until SetActive(true).
 */
using UnityEngine;
using UnityEngine.UIElements;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using XDPaint;

/// <summary>
/// Viewport clone-stamp controls.
///   Right-click (or middle/left-click without a source) on the model -> captures the view as the clone source.
///   Left-click over a clone-source reference window                  -> uses that window as the source.
///   Right-drag with a source set                                     -> re-captures the source at release.
///   Left-click or left-drag on the model                             -> clones from the source.
///   Mirrored clone                                                   -> the paste anchor is auto-derived across the center axis.
/// </summary>
public class StampToolController : MonoBehaviour
{
    public AppManager appManager;
    public Camera viewCamera;
    public PaintEngine paintEngine;
    public LayerManager layerManager;
    public PaintMask paintMask;                 // Restores masked-out texels after each composite.
	public OrbitCamera orbitCamera;
	public PaintInputBlocker paintInputBlocker;
	public UIDocument uiDocument;               // Host of the hint and the source preview; null disables both.
	public DecalSettings brushSettings;         // Brush size / opacity - same settings the paintbrush uses.
	public BrushAngleCutoff brushAngle;
	public DecalBrushController seamFixBrush;   // Seam fix auto/manual mode switch.
	public StampAxisLock axisLock;
	public StampMirrorCamera mirrorCamera;
	public StampMirrorLockFallback mirrorLockFallback;
	public ShiftStrokeModifier shiftStroke;

	// Stroke-plane lock: restricts accepted surface points to a depth band around the first hit.
	public StrokeDepthLock depthLock;

	public SymmetrySettings symmetry;
	public SymmetryPlaneOverlay symmetryPlaneOverlay;
	public ReferenceImageController refController; // Clone-source reference windows composited over the viewport source.
	public StampReferenceMirror referenceMirror;   // Far-side hits while a reference-window clone is mirrored; null disables that pass.
	// Flip the captured source image vertically.
	public bool flipSourceY = false;
	// Flip the clone-source window composite vertically.
	public bool compositeFlipY = false;
	// Keep the clone vertically aligned with the cursor.
	public bool verticalAlign;
    /// <summary>
    /// When true, image mirroring reflects top/bottom across the viewport's horizontal center line
    /// instead of left/right across the vertical one; the value is also pushed to the plane overlay
    /// and used when locking the axis.
    /// </summary>
    public bool mirrorHorizontalAxis = false;
    /// <summary>
    /// Written only by SetActive; Update, OnSymmetryChanged and the refresh hooks all do nothing
    /// while it is false.
    /// </summary>
    public bool stampActive;
    public bool hasSource;                      // A source viewport capture exists.
    public bool sourceMirrored;                 // The source was captured while image mirroring was active.
    public bool placed;                          // A stamp pin (paste anchor) is set - strokes clone from anchor->cursor.
    public bool anchorAutoPlaced;                // The stamp pin was derived from the source origin by the mirror, not placed by the user.
    public bool sourceFromWindow;                // The current source was captured from a clone-source reference window.

	/// <summary>
	/// Picks sRGB or linear read/write for the snapshot and preview textures; Awake sets it to
	/// false, so captures start linear whatever the serialized value is.
	/// </summary>
	public bool sourceSrgb = true;
	/// <summary>
	/// Pointer travel in pixels beyond which a press counts as a drag rather than a click; with 6,
	/// a right press released 7 px from where it went down re-captures the source instead of
	/// setting a new one.
	/// </summary>
	public float clickMaxTravelPx = 6f;
	/// <summary>
	/// When false, SetActive asks the orbit camera to suppress right-drag look for as long as the
	/// tool is on.
	/// </summary>
	public bool rightDragLooksInPanorama = true;

	/// <summary>
	/// Found lazily by EnsureUnlitShader and kept for every later unlit capture.
	/// </summary>
	private Shader unlitShader;
	private Material projectMaterial;           // Hidden/SMP/StampProject: per-dab view-ray back-projection.
	private Material compositeMaterial;         // Hidden/SMP/StampSourceComposite: clone-source window composite.
	private Material composeMaterial;           // Hidden/SMP/DecalAlphaOver: scratch-over-layer composite.
	private RenderTexture stampSource;          // Snapshot of the rendered viewport - the clone source.
	private Rect srcRect;                       // That snapshot's screen rect.
	private Vector2 originScreen;               // Screen point where the source was set - the source image's center.
	private Vector2 pinScreen;                  // The stamp pin (paste anchor).
	/// <summary>
	/// Built once by EnsureHintSign and then only shown or hidden through its display style.
	/// </summary>
	private VisualElement hintSign;
	private Label hintLabel;

	/// <summary>
	/// Copy of the snapshot shown in the preview window; reallocated only when the capture size
	/// changes.
	/// </summary>
	private RenderTexture previewRT;
	private VisualElement previewWindow, previewImage, previewMarker;
	private Label previewLabel;
	/// <summary>
	/// Kept so RefreshPreviewMirror can rebuild the label text without being passed the size again.
	/// </summary>
	private int lastPreviewW, lastPreviewH;

    // Gesture tracking.
    bool  rightDown, rightDragged;
    /// <summary>
    /// Press positions per button; the matching dragged flag becomes true once the pointer leaves a
    /// clickMaxTravelPx radius of it, and is reset only on the next press of that button.
    /// </summary>
    Vector2 rightDownPos;
    bool  midDown, midDragged;
    Vector2 midDownPos;
    bool  leftDown, leftDragged;
    Vector2 leftDownPos;
    // Camera pose at capture time, used to detect a stale source.
	Vector3 srcCamPos;
	Quaternion srcCamRot;
	float srcCamFov;
	bool srcCamOrtho;
	float srcCamOrthoSize;

    /// <summary>
    /// True from the first stroke-starting press until CommitPaint; while it is set, source changes
    /// and re-captures are refused, so every dab of a stroke samples the same snapshot.
    /// </summary>
    bool strokePainting;
    /// <summary>
    /// Last value written to orbitCamera.blockInput, so LockCamera writes only when the state
    /// actually changes.
    /// </summary>
    bool cameraLocked;
    /// <summary>
    /// End point of the last painted segment; the next segment and the shift modifier's stroke end
    /// both start from here.
    /// </summary>
    Vector2 lastPaintScreen;

	// Source grading: unlit capture removes lighting from the source; otherwise the ambient light can be divided out.
	public bool unlitCapture = true;
	public bool compensateAmbient = true;
	/// <summary>
	/// Uniform multiplier applied in SourceColorGain; with ambient compensation it is divided by
	/// each ambient channel.
	/// </summary>
	public float extraSourceGain = 1f;

	// Clone-source reference windows are composited over the captured viewport source.
	public bool includeCloneSourceWindows = true;
	/// <summary>
	/// Reused list of visible clone-source windows, cleared at the start of each
	/// CompositeCloneSources call to avoid allocating per capture.
	/// </summary>
	private readonly System.Collections.Generic.List<ReferenceImageWindow> cloneSourceScratch = new System.Collections.Generic.List<ReferenceImageWindow>();

	// Depth band (in brush radii) around the hit that the projection accepts; 0 disables it.
	public float occlusionDepthBandRadii = 3f;

	/// <summary>
	/// When false, UpdatePreview returns at once and the preview window is never created.
	/// </summary>
	public bool showSourcePreview = true;
	/// <summary>
	/// Preview image width in UI units; the height follows the snapshot's aspect ratio.
	/// </summary>
	public float previewWidth = 220f;

	private float lastRadiusPx = 32f;           // Last screen radius; used to space dabs along a segment.
	// Per-paint-manager stroke records: layer target, pre-stroke copy and scratch.
	private readonly System.Collections.Generic.Dictionary<PaintManager, StampStroke> stampStrokes = new System.Collections.Generic.Dictionary<PaintManager, StampStroke>();

	// Seam fix: footprint samples around each dab also stamp neighbouring paint managers.
	public int seamSampleCount = 8;
	// Footprint sample radius relative to the dab radius.
	public float seamSampleRadiusFraction = 0.85f;
	/// <summary>
	/// Per-dab set used by StampNeighborsInFootprint so each paint manager, the primary one
	/// included, gets at most one stamp per dab.
	/// </summary>
	private readonly System.Collections.Generic.HashSet<PaintManager> stampedThisDab = new System.Collections.Generic.HashSet<PaintManager>();

	/// <summary>
	/// Property IDs cached once for the composite and compose materials; the projection material's
	/// properties are set by name on every dab.
	/// </summary>
	private static readonly int CompositeOverlayTexId = Shader.PropertyToID("_OverlayTex");
	private static readonly int CompositeViewportRectId = Shader.PropertyToID("_ViewportRect");
	private static readonly int CompositeImageCenterId = Shader.PropertyToID("_ImageCenter");
	private static readonly int CompositeImageSizeId = Shader.PropertyToID("_ImageSize");
	private static readonly int CompositeImageRotId = Shader.PropertyToID("_ImageRot");
	private static readonly int CompositeFlipYId = Shader.PropertyToID("_FlipY");
	private static readonly int CompositeTileId = Shader.PropertyToID("_Tile");
	private static readonly int ComposeOpacityId = Shader.PropertyToID("_Opacity");
	private static readonly int ComposeBaseTexId = Shader.PropertyToID("_BaseTex");
	private static readonly int ComposePremultId = Shader.PropertyToID("_PremultOverlay");

	/// <summary>
	/// Per-manager stroke buffers: layerRT is the active layer texture obtained from the layer
	/// manager and is never released here, while preStroke and scratch come from GetTemporary and
	/// are released by ReleaseStroke at commit.
	/// </summary>
	private class StampStroke
	{
		public RenderTexture layerRT;
		public RenderTexture preStroke;
		public RenderTexture scratch;
	}

    /// <summary>
    /// Runs before any capture, so the first snapshot and preview textures are already linear; see
    /// sourceSrgb.
    /// </summary>
    private void Awake()
    {
        sourceSrgb = false;
    }

    // Called on tool activate/deactivate.
    public void SetActive(bool on)
    {
        stampActive = on;
        if (paintInputBlocker != null) paintInputBlocker.stampToolActive = on;
        // Right-drag orbit is suppressed only while the tool is on and rightDragLooksInPanorama is
        // false; turning the tool off always clears the suppression.
        if (orbitCamera != null) orbitCamera.suppressRightLook = on && !rightDragLooksInPanorama;
        if (symmetryPlaneOverlay != null)
        {
            symmetryPlaneOverlay.stampMode = on;
            symmetryPlaneOverlay.stampHorizontalAxis = mirrorHorizontalAxis;
            if (!on) symmetryPlaneOverlay.SetCaptureHidden(false);
        }
        // On exit the axis lock is released and the overlay's lock display is switched off, using
        // the plane values left in axisLock.
        if (!on && axisLock != null)
        {
            axisLock.Unlock();
            if (symmetryPlaneOverlay != null)
                symmetryPlaneOverlay.SetStampLock(false, axisLock.planePoint, axisLock.planeNormal);
        }
        // SymmetrySettings.OnChanged is only listened to while this tool is active.
        if (symmetry != null)
        {
            // Removing before adding keeps exactly one handler subscribed even if SetActive(true)
            // is called repeatedly.
            symmetry.OnChanged -= OnSymmetryChanged;
            if (on) symmetry.OnChanged += OnSymmetryChanged;
        }

        // Turning on only shows the hint; no source is captured until a click sets one.
        if (on)
        {
            UpdateHint();
        }
        else
        {
            // Exit order matters here: an open stroke is committed while its scratch buffers still
            // exist, and only then is the snapshot freed and the gesture state reset.
            if (strokePainting) CommitPaint();
			LockCamera(false);
			DiscardSource();
			rightDown = midDown = leftDown = false;
			rightDragged = midDragged = leftDragged = false;
			HidePreview();
			HideHint();
        }
    }

    bool MirrorActive()
    {
        return symmetry != null && symmetry.CanMirror();
    }

    bool ImageMirrorActive()
    {
        // Image mirroring applies only to viewport captures; a source taken from a window mirrors
        // through referenceMirror instead (see ReferenceMirrorActive), so the two modes are never
        // on together.
        return MirrorActive() && !sourceFromWindow;
    }

    // Whether a reference-window source is mirrored onto the far side.
    public bool ReferenceMirrorActive()
    {
        return sourceFromWindow && MirrorActive()
            && referenceMirror != null && referenceMirror.CanMirror();
    }

    // Whether the source is rendered through the mirror camera at the locked axis.
    public bool MirrorLockActive()
    {
        // A recorded render failure overrides the lock, so callers see MirrorLockDegraded instead;
        // CreateAndRenderSnapshot clears the failure at the start of each capture and so retries
        // the lock.
        if (mirrorLockFallback != null && mirrorLockFallback.Failed()) return false;
        return ImageMirrorActive() && axisLock != null && axisLock.locked && mirrorCamera != null;
    }

    // The axis is locked but the mirror render failed, so mirroring falls back to the view.
    public bool MirrorLockDegraded()
    {
        return ImageMirrorActive() && axisLock != null && axisLock.locked
            && mirrorLockFallback != null && mirrorLockFallback.Failed();
    }

    public bool AxisLocked()
    {
        return axisLock != null && axisLock.locked;
    }

    /// <summary>
    /// Lock or unlock the stamp axis to the camera center.
    /// An existing source is re-captured so the next clone agrees with the plane overlay.
    /// </summary>
    public void SetAxisLocked(bool on)
    {
        if (axisLock == null) return;
        if (on)
        {
            // If locking to the screen center fails, the method returns before the overlay, the
            // source and the hint are touched.
            if (!axisLock.LockToScreenCenter(viewCamera, mirrorHorizontalAxis)) return;
        }
        else
        {
            axisLock.Unlock();
        }

        if (symmetryPlaneOverlay != null)
            symmetryPlaneOverlay.SetStampLock(axisLock.locked, axisLock.planePoint, axisLock.planeNormal);
        // Re-captures only between strokes; mid-stroke the old snapshot stays so the dabs already
        // drawn and the next ones match.
        if (stampActive && hasSource && !strokePainting)
        {
            RefreshSourceCapture();
            // After locking, the mirror anchor moves onto the origin; after unlocking, it is
            // reflected across the center line again (see AutoPlaceMirrorAnchor).
            if (ImageMirrorActive()) AutoPlaceMirrorAnchor();
        }
        UpdateHint();
        RefreshPreviewMirror();
    }

    /// <summary>
    /// Read-only accessors for overlays; right after a capture the anchor equals the origin and
    /// StampAnchorPlaced is false, unless mirroring auto-placed the anchor.
    /// </summary>
    public Vector2 StampOriginScreen() { return originScreen; }
    public Vector2 StampAnchorScreen() { return pinScreen; }
    public bool StampAnchorPlaced() { return placed; }
    public bool StampMirrorActive() { return ImageMirrorActive(); }

    /// <summary>
	/// Screen position the source is sampled at for a paint at cursorScreen.
    /// </summary>
    public Vector2 SourceScreenForCursor(Vector2 cursorScreen)
    {
		// Under the locked mirror render the snapshot already holds the mirrored view aligned to
		// the screen, so the sample point is simply the cursor.
		if (MirrorLockActive()) return cursorScreen;

		// Offsets are measured from the pin, or from the origin when no pin is placed, so a cursor
		// sitting on the pin always samples the origin.
		Vector2 pinBase = placed ? pinScreen : originScreen;
		bool mirrorActive = ImageMirrorActive();
		bool mirrorX = mirrorActive && !mirrorHorizontalAxis;
		bool mirrorVertical = mirrorActive && mirrorHorizontalAxis;

		// Example: origin (100,200), pin (400,200), cursor (410,210). Unmirrored this samples x =
		// 410+100-400 = 110. Mirrored across the vertical axis it samples 100+400-410 = 90, so the
		// sample point moves left as the cursor moves right.
		float sampleX = mirrorX ? originScreen.x + pinBase.x - cursorScreen.x : cursorScreen.x + originScreen.x - pinBase.x;

		// XOR: a horizontal-axis mirror and flipSourceY cancel each other out, so with both set
		// the sample y is not flipped.
		bool sampleYFlip = flipSourceY ^ mirrorVertical;

		float sampleY;
		// verticalAlign samples at the cursor's own row, so the clone keeps the source's screen
		// height. It applies only when there is no vertical mirror: if mirrorVertical and
		// flipSourceY cancel, the offset branch below is used instead.
		if (verticalAlign && !sampleYFlip && !mirrorVertical)
		{
			sampleY = cursorScreen.y;
		}
		else if (sampleYFlip)
		{
			sampleY = originScreen.y + pinBase.y - cursorScreen.y;
		}
		else
		{
			sampleY = cursorScreen.y + originScreen.y - pinBase.y;
		}
		return new Vector2(sampleX, sampleY);
    }

    // Places the paste anchor mirrored across the viewport center axis.
    void AutoPlaceMirrorAnchor()
    {
		if (viewCamera == null) return;
		if (MirrorLockActive())
		{
			// The locked mirror render already is the mirrored source: paste at the origin.
			pinScreen = originScreen;
			placed = true;
			anchorAutoPlaced = true;
			return;
		}
		// Reflects the origin across the viewport center line. Example: a pixelRect with x 0 and
		// width 1920 gives midX 960, so an origin at x 700 is pinned at x 1220 with the same y.
		Rect vp = viewCamera.pixelRect;
		if (mirrorHorizontalAxis)
		{
			float midY = vp.y + vp.height * 0.5f;
			pinScreen = new Vector2(originScreen.x, 2f * midY - originScreen.y);
		}
		else
		{
			float midX = vp.x + vp.width * 0.5f;
			pinScreen = new Vector2(2f * midX - originScreen.x, originScreen.y);
		}
		placed = true;
		anchorAutoPlaced = true;
    }

    void OnSymmetryChanged()
    {
        if (!stampActive) return;
        if (hasSource && !strokePainting)
        {
            if (ImageMirrorActive())
            {
                AutoPlaceMirrorAnchor();
            }
            else if (anchorAutoPlaced)
            {
                pinScreen = originScreen;
                placed = false;
                anchorAutoPlaced = false;
            }
        }
        UpdateHint();
        RefreshPreviewMirror();
    }

    public void SetMirrorHorizontalAxis(bool on)
    {
        mirrorHorizontalAxis = on;
        if (symmetryPlaneOverlay != null) symmetryPlaneOverlay.stampHorizontalAxis = on;
        // Only an active, idle tool with an image-mirrored source moves the pin now; otherwise the
        // new axis takes effect at the next capture or symmetry change.
        if (stampActive && hasSource && !strokePainting && ImageMirrorActive()) AutoPlaceMirrorAnchor();
        UpdateHint();
        RefreshPreviewMirror();
    }

    void Update()
    {
        if (!stampActive) return;
        // A dormant tool, or any state other than painting, closes an open stroke and releases the
        // orbit camera but keeps the source and pin.
        if (paintInputBlocker != null && paintInputBlocker.ToolsDormant)
        {
            if (strokePainting) CommitPaint();
            LockCamera(false);
            return;
        }
        if (appManager == null
            || appManager.currentState != AppManager.AppState.Painting
            || paintEngine == null
            || layerManager == null)
        {
            if (strokePainting) CommitPaint();
            LockCamera(false);
            return;
        }

        // Falls back to Camera.main on every frame while no camera is assigned; with none
        // available, the frame is skipped.
        if (viewCamera == null) viewCamera = Camera.main;
        if (viewCamera == null) return;
        if (!PointerInput.HasDevice()) return;

        Vector2 screenPos = PointerInput.Position();
        // cameraBusy stops new presses from starting strokes and ends a stroke already in progress
        // (see HandleLeft).
        bool cameraBusy = orbitCamera != null && (orbitCamera.isRotating
                                               || orbitCamera.isRecentering
                                               || orbitCamera.paintSuppressedByNav);

        // Each handler reads only its own button's state; strokePainting, which the left handler
        // sets, keeps the right and middle releases from replacing the source mid-stroke on later
        // frames.
        HandleRightSource(screenPos);
        HandleMiddleSource(screenPos);
        HandleLeft(screenPos, cameraBusy);
    }

    void OnDisable()
    {
        // Disabling the controller counts as exiting the tool.
        if (strokePainting) CommitPaint();
        LockCamera(false);
        DiscardSource();
        // Also clears right-look suppression, whatever rightDragLooksInPanorama is set to.
        if (orbitCamera != null) orbitCamera.suppressRightLook = false;
    }

    // === Gesture handling ===================================================

    private void HandleRightSource(Vector2 screenPos)
    {
        // A press is only recorded here; whether it was a click or a drag is decided on release.
        if (PointerInput.RightWasPressedThisFrame()) {
			rightDown = true;
			rightDragged = false;
			rightDownPos = screenPos;
			return;
		}

		if (PointerInput.IsRightPressed() && rightDown) {
			// Past clickMaxTravelPx the press counts as a drag for the rest of the gesture, even
			// if the pointer comes back.
			if (Vector2.Distance(screenPos, rightDownPos) > clickMaxTravelPx) {
				rightDragged = true;
				return;
			}
		} else if (PointerInput.RightWasReleasedThisFrame() && rightDown) {
			rightDown = false;
			// A right click sets a fresh source at the press position and replaces any existing
			// one, including its pin. It is refused mid-stroke, and over any UI other than a
			// clone-source window.
			if (!rightDragged && CanSetSourceAt(rightDownPos) && !strokePainting) {
				SetSource(rightDownPos);
				Debug.Log(anchorAutoPlaced
					? "[StampToolController] New stamp source set; mirrored anchor auto-placed across the center axis. Left-drag to clone."
					: "[StampToolController] New stamp source set; anchor cleared. Left-click to set a new anchor and paint.");
			} else if (rightDragged && hasSource && !strokePainting) {
				// A right-drag adjusts the view; the source is re-captured at release.
				RefreshSourceCapture();
				Debug.Log("[StampToolController] View adjusted with right-drag - stamp image re-captured at release (reticles kept).");
			}
		}
    }

    // Middle-click sets the source only while none is set.
    private void HandleMiddleSource(Vector2 screenPos)
    {
        // Middle-click follows the same click-versus-drag rule as right-click.
        if (PointerInput.MiddleWasPressedThisFrame()) {
			midDown = true;
			midDragged = false;
			midDownPos = screenPos;
			return;
		}

		if (PointerInput.IsMiddlePressed() && midDown) {
			if (Vector2.Distance(screenPos, midDownPos) > clickMaxTravelPx) {
				midDragged = true;
			}
		} else if (PointerInput.MiddleWasReleasedThisFrame() && midDown) {
			midDown = false;
			// Unlike right-click, a middle click never replaces an existing source.
			if (!hasSource && !midDragged && CanSetSourceAt(midDownPos) && !strokePainting) {
				SetSource(midDownPos);
				Debug.Log("[StampToolController] Stamp source set (middle-click). Left-drag to clone.");
			}
		}
    }

    private void HandleLeft(Vector2 rawPos, bool cameraBusy)
    {
		// The shift modifier may constrain the painting position; UI, window and magic-area tests
		// still use the raw pointer position.
		Vector2 screenPos = shiftStroke != null ? shiftStroke.Constrain(rawPos) : rawPos;
		bool overMagicArea = orbitCamera != null && orbitCamera.IsInMagicArea(rawPos);

		// A left-press over a clone-source reference window takes that window as the source and starts no stroke.
		if (PointerInput.WasPressedThisFrame() && !cameraBusy && !strokePainting)
		{
			// A window press returns before the paint branch, so it also never places a pin or
			// starts a stroke.
			var captureWin = CloneSourceWindowAt(rawPos);
			if (captureWin != null)
			{
				captureWin.BringToFront();
				SetSource(rawPos);
				Debug.Log("[StampToolController] Clone source set from a reference window; left-drag on the model to clone it (right-click resets the source).");
				leftDown = false;
				leftDragged = false;
				return;
			}
		}

		if (PointerInput.WasPressedThisFrame() && !cameraBusy && !overMagicArea && !IsPointerOverUI(rawPos))
		{
			if (!hasSource)
			{
				// Without a source a click (not a drag) sets it at release.
				leftDown = true;
				leftDragged = false;
				leftDownPos = rawPos;
				return;
			}

			// A moved camera would misalign the snapshot with the projection, so the image is
			// re-taken before the first dab; origin and pin keep their screen positions.
			if (CaptureStale()) { RefreshSourceCapture();
				Debug.Log("[StampToolController] View changed since capture - stamp image re-captured before the stroke."); }

			// The first press after a capture places the pin at the click. Later strokes reuse it,
			// so the pin-to-origin offset stays the same across strokes until a new source is set.
			if (!placed)
			{
				pinScreen = screenPos;
				placed = true;
				anchorAutoPlaced = false;
			}

			Vector2 connectFrom = Vector2.zero;
			// The connect branch always starts a stroke, even if its segment hits nothing. The
			// single-dab branch starts one only if that dab lands on a paintable surface, so a
			// press off the model paints nothing for the rest of that drag.
			if (stampSource != null && shiftStroke != null && shiftStroke.TakeConnectAnchor(out connectFrom))
			{
				PaintSegment(connectFrom, screenPos);
				strokePainting = true;
				lastPaintScreen = screenPos;
				LockCamera(true);
				RefreshStamp();
			}
			else if (stampSource != null && ProjectPaintAt(screenPos))
			{
				strokePainting = true;
				lastPaintScreen = screenPos;
				LockCamera(true);
				RefreshStamp();
			}
			// Called for every press that gets here, whether or not a stroke started.
			if (shiftStroke != null)
			{
				shiftStroke.BeginStroke(screenPos);
			}
		}
        else if (PointerInput.IsPressed() && strokePainting)
        {
            // Camera motion during a stroke commits it at once; later drag frames do nothing until
            // a new press.
            if (cameraBusy)
            {
                CommitPaint();
                LockCamera(false);
            }
            else
            {
                PaintSegment(lastPaintScreen, screenPos);
                lastPaintScreen = screenPos;
                RefreshStamp();
            }
        }
        else if (PointerInput.IsPressed() && leftDown && !hasSource)
        {
            // Tracks whether a no-source left press moved too far to count as a click; the source
            // is set only if it did not.
            if (Vector2.Distance(screenPos, leftDownPos) > clickMaxTravelPx)
            {
                leftDragged = true;
            }
        }
        else if (PointerInput.WasReleasedThisFrame())
        {
            if (strokePainting)
            {
                // On release the last segment is painted and refreshed before the commit, so the
                // final pointer movement is included.
                PaintSegment(lastPaintScreen, screenPos);
                RefreshStamp();
                CommitPaint();
                LockCamera(false);
            }
            else if (leftDown && !hasSource && !leftDragged && !IsPointerOverUI(leftDownPos) && !cameraBusy)
            {
                SetSource(leftDownPos);
                Debug.Log("[StampToolController] Stamp source set (left-click). Left-drag to clone.");
            }
            leftDown = false;
        }
    }

	// === Source capture =====================================================

	// Re-captures the source so changed clone-source windows show up in it.
	public void RefreshCloneSourceComposite()
	{
		// Hook for window edits; it is ignored when the tool is off, when there is no source, or
		// mid-stroke, so the stroke snapshot never changes under the brush.
		if (!stampActive || !hasSource || strokePainting) return;
		RefreshSourceCapture();
	}

	private void SetSource(Vector2 origin)
	{
		// The capture is marked as window-sourced only when the point is over a visible
		// clone-source window. That switches mirroring from image mode to reference mode.
		CaptureViewport(origin, CloneSourceWindowAt(origin) != null);
		UpdateHint();
	}

	private void CaptureViewport(Vector2 origin, bool fromWindow)
	{
		// Frees the previous snapshot and resets source flags before rendering, so a new source
		// always starts from a clean state.
		DiscardSource();
		sourceFromWindow = fromWindow;
		int w, h;
		CreateAndRenderSnapshot(out w, out h);
		originScreen = origin;
		pinScreen = origin;
		// The pin starts at the origin but unplaced, so the first left press places it, unless
		// mirroring auto-places it just below.
		placed = false;
		anchorAutoPlaced = false;
		hasSource = true;
		// Records whether image mirroring was on at capture; ProjectPaintAt keeps it in step if
		// mirroring changes later.
		sourceMirrored = ImageMirrorActive();
		if (sourceMirrored) AutoPlaceMirrorAnchor();
		UpdatePreview(w, h);
	}

	private void CreateAndRenderSnapshot(out int w, out int h)
	{
		// The pose is stored before rendering so CaptureStale compares the live camera against
		// exactly what was rendered.
		srcCamPos = viewCamera.transform.position;
		srcCamRot = viewCamera.transform.rotation;
		srcCamFov = viewCamera.fieldOfView;
		srcCamOrtho = viewCamera.orthographic;
		srcCamOrthoSize = viewCamera.orthographicSize;
		srcRect = viewCamera.pixelRect;
		// The snapshot matches the camera's pixel rect, at least 1x1, with a 24-bit depth buffer
		// for the render into it.
		w = Mathf.Max(1, Mathf.RoundToInt(srcRect.width));
		h = Mathf.Max(1, Mathf.RoundToInt(srcRect.height));
		RenderTextureReadWrite readWrite = sourceSrgb ? RenderTextureReadWrite.sRGB : RenderTextureReadWrite.Linear;
		stampSource = new RenderTexture(w, h, 24, RenderTextureFormat.ARGB32, readWrite);
		stampSource.name = "StampSnapshot";
		stampSource.Create();

		// The camera rect and target are saved so the capture can fill the whole snapshot and the
		// on-screen camera can be restored afterwards.
		Rect prevRect = viewCamera.rect;
		RenderTexture prevTarget = viewCamera.targetTexture;
		// The symmetry plane overlay is hidden for the duration of the render and shown again once
		// camera state is restored.
		if (symmetryPlaneOverlay != null) symmetryPlaneOverlay.SetCaptureHidden(true);
		if (mirrorLockFallback != null) mirrorLockFallback.Clear();
		// The locked path renders through mirrorCamera straight into stampSource, so the view
		// camera's target is left alone in that case.
		bool lockMirror = MirrorLockActive();
		viewCamera.rect = new Rect(0f, 0f, 1f, 1f);
		if (!lockMirror) viewCamera.targetTexture = stampSource;

		bool rendered = true;
		if (unlitCapture)
		{
			rendered = RenderUnlitSnapshot(lockMirror);
		}
		else if (lockMirror)
		{
			rendered = mirrorCamera.RenderMirror(stampSource, axisLock.planePoint, axisLock.planeNormal);
		}
		else
		{
			RenderViewNoPost();
		}

		// If the locked mirror render fails, the failure is recorded, which makes MirrorLockActive
		// false, and the plain view is rendered into the snapshot instead, so a source image still
		// exists.
		bool mirrorFailed = lockMirror && !rendered;
		if (mirrorFailed)
		{
			if (mirrorLockFallback != null)
				mirrorLockFallback.SetFailed("StampMirrorCamera.RenderMirror returned false");
			else
				Debug.LogWarning("Stamp locked mirror render failed and no StampMirrorLockFallback is wired - the clone will not mirror.");
			viewCamera.targetTexture = stampSource;
			if (unlitCapture) RenderUnlitSnapshot(false);
			else RenderViewNoPost();
		}

		viewCamera.targetTexture = prevTarget;
		viewCamera.rect = prevRect;
		if (symmetryPlaneOverlay != null) symmetryPlaneOverlay.SetCaptureHidden(false);
		// Windows are composited after the camera state is restored, on top of whichever render
		// filled the snapshot.
		CompositeCloneSources();
		// After a fallback the hint and preview flip state are refreshed, because MirrorLockActive
		// changed during this call.
		if (mirrorFailed)
		{
			UpdateHint();
			RefreshPreviewMirror();
		}
	}

	// Composites visible clone-source windows over the snapshot, back to front.
	private void CompositeCloneSources()
	{
		if (!includeCloneSourceWindows || refController == null || stampSource == null) return;
		if (refController.windows == null || refController.windows.Count == 0) return;
		if (!EnsureCompositeMaterial()) return;

		cloneSourceScratch.Clear();
		for (int i = 0; i < refController.windows.Count; i++)
		{
			ReferenceImageWindow win = refController.windows[i];
			if (win != null && win.isCloneSource && !win.hidden && !win.minimized)
				cloneSourceScratch.Add(win);
		}
		if (cloneSourceScratch.Count == 0) return;
		// Sorting by each window's index among its parent's children draws lower windows first, so
		// the topmost window ends up on top; windows without a parent get -1 and are drawn first.
		cloneSourceScratch.Sort((a, b) => WindowZIndex(a).CompareTo(WindowZIndex(b)));

		RenderTexture temp = null;
		for (int i = 0; i < cloneSourceScratch.Count; i++)
		{
			ReferenceImageWindow win = cloneSourceScratch[i];
			Texture2D tex = win.GetPaintTexture();
			Vector2 center, size;
			float rotationDeg;
			if (tex == null || !win.GetScreenRect(out center, out size, out rotationDeg)) continue;
			// One temporary with the snapshot's descriptor is created on first use, reused for
			// every window and released at the end.
			if (temp == null) temp = RenderTexture.GetTemporary(stampSource.descriptor);
			compositeMaterial.SetTexture(CompositeOverlayTexId, tex);
			// The shader gets the capture's screen rect plus the window's screen-space center,
			// size (each at least 1) and rotation, negated and converted to radians.
			compositeMaterial.SetVector(CompositeViewportRectId, new Vector4(srcRect.x, srcRect.y, srcRect.width, srcRect.height));
			compositeMaterial.SetVector(CompositeImageCenterId, new Vector4(center.x, center.y, 0f, 0f));
			compositeMaterial.SetVector(CompositeImageSizeId, new Vector4(Mathf.Max(1f, size.x), Mathf.Max(1f, size.y), 0f, 0f));
			compositeMaterial.SetFloat(CompositeImageRotId, -rotationDeg * Mathf.Deg2Rad);
			compositeMaterial.SetFloat(CompositeFlipYId, compositeFlipY ? 1f : 0f);
			compositeMaterial.SetFloat(CompositeTileId, win.tiled ? 1f : 0f);
			// Two blits per window: snapshot plus window into the temporary, then copied back, so
			// the next window layers over the result.
			Graphics.Blit(stampSource, temp, compositeMaterial);
			Graphics.Blit(temp, stampSource);
		}
		if (temp != null) RenderTexture.ReleaseTemporary(temp);
	}

	private static int WindowZIndex(ReferenceImageWindow win)
	{
		if (win == null || win.root == null || win.root.parent == null) return -1;
		return win.root.parent.IndexOf(win.root);
	}

	private bool EnsureCompositeMaterial()
	{
		// Created once and reused until OnDestroy; HideAndDontSave keeps it out of the scene and
		// out of saving. The other Ensure methods follow the same pattern.
		if (compositeMaterial != null) return true;
		Shader shader = Shader.Find("Hidden/SMP/StampSourceComposite");
		if (shader == null)
		{
			Debug.LogError("[StampToolController] Shader 'Hidden/SMP/StampSourceComposite' not found. Add Assets/Resources/Shaders/StampSourceComposite.shader to the build (Always Included Shaders).");
			return false;
		}
		compositeMaterial = new Material(shader);
		compositeMaterial.hideFlags = HideFlags.HideAndDontSave;
		return true;
	}

	// Whether the camera moved or the viewport changed since the source was captured.
	private bool CaptureStale()
	{
		// Stale when the position moves more than 1e-4 units (1e-8 squared), rotation turns more
		// than 0.01 degrees, the projection mode switches, the FOV or orthographic size changes,
		// or any pixel-rect edge shifts by more than half a pixel.
		if (!hasSource || viewCamera == null) return false;
		Transform t = viewCamera.transform;
		if ((t.position - srcCamPos).sqrMagnitude > 1e-08f) return true;
		if (Quaternion.Angle(t.rotation, srcCamRot) > 0.01f) return true;
		if (viewCamera.orthographic != srcCamOrtho) return true;
		if (srcCamOrtho)
		{
			if (Mathf.Abs(viewCamera.orthographicSize - srcCamOrthoSize) > 1e-05f) return true;
		}
		else if (Mathf.Abs(viewCamera.fieldOfView - srcCamFov) > 0.01f)
		{
			return true;
		}
		Rect r = viewCamera.pixelRect;
		if (Mathf.Abs(r.x - srcRect.x) > 0.5f || Mathf.Abs(r.y - srcRect.y) > 0.5f
			|| Mathf.Abs(r.width - srcRect.width) > 0.5f || Mathf.Abs(r.height - srcRect.height) > 0.5f)
			return true;
		return false;
	}

	private void RefreshSourceCapture()
	{
		// Unlike CaptureViewport, this keeps the origin, pin, placed and sourceFromWindow, so only
		// the image and the recorded pose change.
		if (!hasSource || viewCamera == null) return;
		if (stampSource != null)
		{
			stampSource.Release();
			Destroy(stampSource);
			stampSource = null;
		}
		int w, h;
		CreateAndRenderSnapshot(out w, out h);
		// Only a mirror-placed anchor is recomputed, because the lock state may have changed where
		// it belongs: the origin under the lock, a reflection otherwise.
		if (anchorAutoPlaced && ImageMirrorActive()) AutoPlaceMirrorAnchor();
		UpdatePreview(w, h);
	}

	// Renders with every painted renderer temporarily swapped to an unlit material showing its albedo.
	private bool RenderUnlitSnapshot(bool mirrored)
	{
		EnsureUnlitShader();
		// Renderers of every active paint manager's painted object, each listed once even when
		// several managers share one renderer.
		var renderers = new System.Collections.Generic.List<Renderer>();
		if (paintEngine != null)
		{
			foreach (PaintManager pm in paintEngine.activePaintManagers)
			{
				if (pm == null || pm.ObjectForPainting == null) continue;
				Renderer r = pm.ObjectForPainting.GetComponent<Renderer>();
				if (r != null && !renderers.Contains(r)) renderers.Add(r);
			}
		}

		var originals = new System.Collections.Generic.List<Material[]>();
		var temps = new System.Collections.Generic.List<Material>();
		for (int i = 0; i < renderers.Count; i++)
		{
			Renderer r = renderers[i];
			// The sharedMaterials array is swapped as a whole, and the originals are kept per
			// renderer index to be put back after the render.
			Material[] mats = r.sharedMaterials;
			originals.Add(mats);
			Material[] unlit = new Material[mats.Length];
			for (int m = 0; m < mats.Length; m++)
			{
				Material u = MakeUnlit(mats[m]);
				unlit[m] = u;
				temps.Add(u);
			}
			r.sharedMaterials = unlit;
		}

		bool rendered = true;
		// Under the lock, rendering goes through mirrorCamera, and its false result reaches the
		// caller to trigger the fallback.
		if (mirrored)
			rendered = mirrorCamera.RenderMirror(stampSource, axisLock.planePoint, axisLock.planeNormal);
		else
			RenderViewNoPost();

		// Originals are restored before the temporaries are destroyed, so no renderer is left
		// holding a destroyed material.
		for (int i = 0; i < renderers.Count; i++)
			renderers[i].sharedMaterials = originals[i];
		for (int i = 0; i < temps.Count; i++)
		{
			if (temps[i] != null) Destroy(temps[i]);
		}
		return rendered;
	}

	// Renders the view camera with post-processing and HDR off.
	private void RenderViewNoPost()
	{
		if (viewCamera == null) return;
		// Post-processing and HDR are switched off for this one Render call and then restored.
		// When the camera has no URP data, only HDR is toggled.
		UniversalAdditionalCameraData camData = viewCamera.GetUniversalAdditionalCameraData();
		bool prevPost = camData != null && camData.renderPostProcessing;
		bool prevHdr = viewCamera.allowHDR;
		if (camData != null) camData.renderPostProcessing = false;
		viewCamera.allowHDR = false;
		viewCamera.Render();
		if (camData != null) camData.renderPostProcessing = prevPost;
		viewCamera.allowHDR = prevHdr;
	}

	private Material MakeUnlit(Material src)
	{
		// Only the source's albedo texture is carried over, into mainTexture and _BaseMap when
		// present, with a white tint, so the source material's tint and lighting do not reach the
		// snapshot.
		Material mat = new Material(unlitShader);
		mat.hideFlags = HideFlags.HideAndDontSave;
		Texture albedo = GetAlbedoTexture(src);
		if (albedo != null)
		{
			mat.mainTexture = albedo;
			if (mat.HasProperty("_BaseMap")) mat.SetTexture("_BaseMap", albedo);
		}
		mat.color = Color.white;
		if (mat.HasProperty("_BaseColor")) mat.SetColor("_BaseColor", Color.white);
		return mat;
	}

	private static Texture GetAlbedoTexture(Material src)
	{
		if (src == null) return null;
		// Lookup order: _BaseMap, then _MainTex, then the first texture property the shader flags
		// as main texture; null when none of these holds a texture.
		if (src.HasProperty("_BaseMap"))
		{
			Texture t = src.GetTexture("_BaseMap");
			if (t != null) return t;
		}
		if (src.HasProperty("_MainTex"))
		{
			Texture t = src.GetTexture("_MainTex");
			if (t != null) return t;
		}
		Shader shader = src.shader;
		if (shader != null)
		{
			int count = shader.GetPropertyCount();
			for (int i = 0; i < count; i++)
			{
				if (shader.GetPropertyType(i) == ShaderPropertyType.Texture
					&& (shader.GetPropertyFlags(i) & ShaderPropertyFlags.MainTexture) != 0)
					return src.GetTexture(shader.GetPropertyNameId(i));
			}
		}
		return null;
	}

	private void EnsureUnlitShader()
	{
		if (unlitShader != null) return;
		// Tries the URP unlit shader first, then the built-in unlit texture shader, then the
		// default sprite shader.
		unlitShader = Shader.Find("Universal Render Pipeline/Unlit");
		if (unlitShader == null) unlitShader = Shader.Find("Unlit/Texture");
		if (unlitShader == null) unlitShader = Shader.Find("Sprites/Default");
	}

	private void DiscardSource()
	{
		// Only the snapshot is freed here; the preview texture and UI persist until OnDestroy.
		if (stampSource != null)
		{
			stampSource.Release();
			Destroy(stampSource);
			stampSource = null;
		}
		hasSource = false;
		sourceMirrored = false;
		sourceFromWindow = false;
		placed = false;
	}

	// === Hint sign ==========================================================

	private void UpdateHint()
	{
		if (!stampActive)
		{
			HideHint();
			return;
		}
		if (!EnsureHintSign()) return;

		string text;
		// Checks run from most specific to least: no source, locked mirror, degraded lock,
		// reference mirror, image mirror, plain clone.
		if (!hasSource)
			text = MirrorLockActive() ? "Axis locked - click to choose a source location" : "Click to choose a source location";
		else if (MirrorLockActive())
			text = "Axis locked - drag to clone symmetrically at any zoom";
		else if (MirrorLockDegraded())
			text = "Axis lock unavailable - mirroring from the view, keep both sides on screen";
		else if (ReferenceMirrorActive())
			text = "Click and drag to clone the reference onto both sides";
		else if (ImageMirrorActive())
			text = "Click and drag to clone symmetrically";
		else
			text = "Click and drag to clone";

		hintLabel.text = text;
		hintSign.style.display = DisplayStyle.Flex;
	}

	private void HideHint()
	{
		if (hintSign != null) hintSign.style.display = DisplayStyle.None;
	}

	private bool EnsureHintSign()
	{
		if (hintSign != null) return true;
		if (uiDocument == null || uiDocument.rootVisualElement == null) return false;

		VisualElement root = uiDocument.rootVisualElement;
		// Parented to the first of central-tool-settings, viewport-overlay or app that exists,
		// otherwise the root. Every element ignores picking, so the sign never blocks pointer
		// input or counts in IsPointerOverUI.
		VisualElement host = root.Q("central-tool-settings");
		if (host == null) host = root.Q("viewport-overlay") ?? root.Q("app") ?? root;

		hintSign = new VisualElement();
		hintSign.name = "stamp-hint-sign";
		hintSign.pickingMode = PickingMode.Ignore;
		IStyle signStyle = hintSign.style;
		signStyle.flexDirection = FlexDirection.Row;
		signStyle.justifyContent = Justify.Center;
		signStyle.alignItems = Align.Center;

		VisualElement pill = new VisualElement();
		pill.pickingMode = PickingMode.Ignore;
		IStyle pillStyle = pill.style;
		pillStyle.flexDirection = FlexDirection.Row;
		pillStyle.alignItems = Align.Center;
		pillStyle.paddingLeft = 12f;
		pillStyle.paddingRight = 12f;
		pillStyle.paddingTop = 5f;
		pillStyle.paddingBottom = 5f;
		pillStyle.height = 48f;
		pillStyle.backgroundColor = new Color(0.05f, 0.07f, 0.09f, 0.92f);
		pillStyle.borderTopLeftRadius = 10f;
		pillStyle.borderTopRightRadius = 10f;
		pillStyle.borderBottomLeftRadius = 10f;
		pillStyle.borderBottomRightRadius = 10f;
		Color border = new Color(1f, 1f, 1f, 0.14f);
		pillStyle.borderTopWidth = 1f;
		pillStyle.borderBottomWidth = 1f;
		pillStyle.borderLeftWidth = 1f;
		pillStyle.borderRightWidth = 1f;
		pillStyle.borderTopColor = border;
		pillStyle.borderBottomColor = border;
		pillStyle.borderLeftColor = border;
		pillStyle.borderRightColor = border;

		hintLabel = new Label("Click to choose a source location");
		hintLabel.pickingMode = PickingMode.Ignore;
		hintLabel.style.color = new Color(0.62f, 0.66f, 0.7f, 1f);
		hintLabel.style.fontSize = 13f;
		hintLabel.style.unityFontStyleAndWeight = FontStyle.Normal;
		pill.Add(hintLabel);
		hintSign.Add(pill);
		host.Add(hintSign);
		// Created hidden; UpdateHint is what shows it.
		hintSign.style.display = DisplayStyle.None;
		return true;
	}

	// === Source preview =====================================================

	private void UpdatePreview(int w, int h)
	{
		if (!showSourcePreview || stampSource == null) return;
		// Any visible tiled clone-source window hides the preview rather than updating it.
		if (AnyTiledCloneSource())
		{
			HidePreview();
			return;
		}
		if (!EnsurePreviewWindow()) return;

		// previewRT is reused while the capture size matches and reallocated, without a depth
		// buffer, when it changes.
		if (previewRT == null || previewRT.width != w || previewRT.height != h)
		{
			if (previewRT != null)
			{
				previewRT.Release();
				Destroy(previewRT);
			}
			RenderTextureReadWrite readWrite = sourceSrgb ? RenderTextureReadWrite.sRGB : RenderTextureReadWrite.Linear;
			previewRT = new RenderTexture(w, h, 0, RenderTextureFormat.ARGB32, readWrite);
			previewRT.name = "StampPreviewRT";
			previewRT.Create();
		}
		Graphics.Blit(stampSource, previewRT);

		// The image height follows the snapshot aspect: 1920x1080 with previewWidth 220 gives 220
		// x 1080/1920 = 123.75.
		float aspect = w > 0 ? (float)h / w : 0.5625f;
		previewImage.style.width = previewWidth;
		previewImage.style.height = previewWidth * aspect;
		previewImage.style.backgroundImage = new StyleBackground(Background.FromRenderTexture(previewRT));
		lastPreviewW = w;
		lastPreviewH = h;
		RefreshPreviewMirror();

		if (previewMarker != null)
		{
			// The marker is the origin normalized to the capture rect and clamped to 0..1. v is
			// inverted because screen y grows up while UI top grows down, and 4.5 centers the
			// 9-unit dot. An origin at the rect center puts it at left 105.5, top 57.375 in a
			// 220x123.75 image.
			float u = srcRect.width > 0f ? (originScreen.x - srcRect.x) / srcRect.width : 0.5f;
			float v = srcRect.height > 0f ? (originScreen.y - srcRect.y) / srcRect.height : 0.5f;
			u = Mathf.Clamp01(u);
			v = Mathf.Clamp01(v);
			previewMarker.style.left = u * previewWidth - 4.5f;
			previewMarker.style.top = (1f - v) * (previewWidth * aspect) - 4.5f;
		}
		previewWindow.style.display = DisplayStyle.Flex;
	}

	private void HidePreview()
	{
		if (previewWindow != null) previewWindow.style.display = DisplayStyle.None;
	}

	private bool AnyTiledCloneSource()
	{
		if (!includeCloneSourceWindows || refController == null || refController.windows == null) return false;
		for (int i = 0; i < refController.windows.Count; i++)
		{
			ReferenceImageWindow win = refController.windows[i];
			if (win != null && win.isCloneSource && win.tiled && !win.hidden && !win.minimized) return true;
		}
		return false;
	}

	private void RefreshPreviewMirror()
	{
		if (previewImage == null) return;
		bool locked = MirrorLockActive();
		bool mirrorActive = ImageMirrorActive();
		// A negative scale shows the snapshot as an image-mirrored clone will paste it. Under the
		// lock the snapshot is already mirrored, so it is not flipped.
		bool flipX = mirrorActive && !mirrorHorizontalAxis && !locked;
		bool flipY = mirrorActive && mirrorHorizontalAxis && !locked;
		previewImage.transform.scale = new Vector3(flipX ? -1f : 1f, flipY ? -1f : 1f, 1f);
		if (previewLabel != null)
		{
			// For example "clone source (1920x1080, mirror T/B)"; a locked mirror takes precedence
			// over the flip labels.
			previewLabel.text = "clone source (" + lastPreviewW.ToString() + "x" + lastPreviewH.ToString()
				+ (locked ? ", mirror locked" : flipY ? ", mirror T/B" : flipX ? ", mirror" : "") + ")";
		}
	}

	private bool EnsurePreviewWindow()
	{
		if (previewWindow != null) return true;
		if (uiDocument == null || uiDocument.rootVisualElement == null) return false;

		VisualElement root = uiDocument.rootVisualElement;
		VisualElement host = root.Q("viewport-overlay");
		// Absolutely positioned near the bottom-left of the host and created hidden, with a fixed
		// 0.5625 height ratio until UpdatePreview sets the real aspect.
		if (host == null) host = root.Q("app") ?? root;

		previewWindow = new VisualElement();
		previewWindow.name = "stamp-source-preview";
		previewWindow.pickingMode = PickingMode.Ignore;
		IStyle winStyle = previewWindow.style;
		winStyle.position = Position.Absolute;
		winStyle.left = 12f;
		winStyle.bottom = 104f;
		winStyle.paddingLeft = 4f;
		winStyle.paddingRight = 4f;
		winStyle.paddingTop = 4f;
		winStyle.paddingBottom = 4f;
		winStyle.backgroundColor = new Color(0.08f, 0.09f, 0.11f, 0.92f);
		winStyle.borderTopLeftRadius = 8f;
		winStyle.borderTopRightRadius = 8f;
		winStyle.borderBottomLeftRadius = 8f;
		winStyle.borderBottomRightRadius = 8f;
		winStyle.borderTopWidth = 1f;
		winStyle.borderBottomWidth = 1f;
		winStyle.borderLeftWidth = 1f;
		winStyle.borderRightWidth = 1f;
		Color winBorder = new Color(1f, 1f, 1f, 0.18f);
		winStyle.borderTopColor = winBorder;
		winStyle.borderBottomColor = winBorder;
		winStyle.borderLeftColor = winBorder;
		winStyle.borderRightColor = winBorder;

		previewLabel = new Label("clone source");
		previewLabel.pickingMode = PickingMode.Ignore;
		previewLabel.style.color = new Color(1f, 1f, 1f, 0.75f);
		previewLabel.style.fontSize = 10f;
		previewLabel.style.marginBottom = 4f;
		previewWindow.Add(previewLabel);

		previewImage = new VisualElement();
		previewImage.name = "stamp-source-image";
		previewImage.pickingMode = PickingMode.Ignore;
		previewImage.style.width = previewWidth;
		previewImage.style.height = previewWidth * 0.5625f;
		previewImage.style.backgroundColor = new Color(0f, 0f, 0f, 1f);
		previewWindow.Add(previewImage);

		// The marker is a child of the image, so its left/top offsets are in the image's own
		// coordinates.
		previewMarker = new VisualElement();
		previewMarker.name = "stamp-source-marker";
		previewMarker.pickingMode = PickingMode.Ignore;
		IStyle markerStyle = previewMarker.style;
		markerStyle.position = Position.Absolute;
		markerStyle.width = 9f;
		markerStyle.height = 9f;
		markerStyle.borderTopLeftRadius = 5f;
		markerStyle.borderTopRightRadius = 5f;
		markerStyle.borderBottomLeftRadius = 5f;
		markerStyle.borderBottomRightRadius = 5f;
		markerStyle.backgroundColor = new Color(1f, 0.25f, 0.2f, 1f);
		markerStyle.borderTopWidth = 1f;
		markerStyle.borderBottomWidth = 1f;
		markerStyle.borderLeftWidth = 1f;
		markerStyle.borderRightWidth = 1f;
		Color markerBorder = new Color(1f, 1f, 1f, 0.9f);
		markerStyle.borderTopColor = markerBorder;
		markerStyle.borderBottomColor = markerBorder;
		markerStyle.borderLeftColor = markerBorder;
		markerStyle.borderRightColor = markerBorder;
		previewImage.Add(previewMarker);

		host.Add(previewWindow);
		previewWindow.style.display = DisplayStyle.None;
		return true;
	}

	// === Painting ===========================================================

	// Dabs along from->to, spaced at half the last brush radius.
	private void PaintSegment(Vector2 from, Vector2 to)
	{
		// Example: lastRadiusPx 40 gives spacing 20, so a 50 px move gives ceil(2.5) = 3 dabs at t
		// = 1/3, 2/3 and 1. The start point is not dabbed again, a zero-length move still dabs
		// once at the end, and a segment has at most 1024 dabs.
		float spacing = Mathf.Max(6f, lastRadiusPx * 0.5f);
		int steps = Mathf.Clamp(Mathf.CeilToInt(Vector2.Distance(from, to) / Mathf.Max(0.5f, spacing)), 1, 1024);
		for (int i = 1; i <= steps; i++)
		{
			ProjectPaintAt(Vector2.Lerp(from, to, (float)i / steps));
		}
	}

	private bool ProjectPaintAt(Vector2 screenPos)
	{
		if (stampSource == null) return false;
		// The paint engine's raycast is used when present, otherwise a plain physics raycast, both
		// against the same layer mask.
		Ray ray = viewCamera.ScreenPointToRay(screenPos);
		RaycastHit hit;
		bool hitSomething = paintEngine != null
			? paintEngine.PaintRaycast(ray, float.PositiveInfinity, OrientationGizmo.PaintRaycastMask(), out hit)
			: Physics.Raycast(ray, out hit, float.PositiveInfinity, OrientationGizmo.PaintRaycastMask());
		if (!hitSomething) return false;
		// A negative triangle index means the collider supplied no triangle data, so the submesh
		// could not be found.
		if (hit.triangleIndex < 0) return false;
		// The primary dab is the only pass that calls Gate, with a 0.5 radius when no brush
		// settings exist; the mirror and seam passes only test InBand.
		if (!StrokeDepthLock.Gate(depthLock, hit.point, brushSettings != null ? brushSettings.radius : 0.5f)) return false;

		GameObject hitGo = (hit.collider != null) ? hit.collider.gameObject : null;
		Mesh mesh = GetHitMesh(hit);
		if (hitGo == null || mesh == null) return false;
		int submesh = SubMeshFromTriangle(mesh, hit.triangleIndex);
		PaintManager pm = ResolvePaintManager(hitGo, submesh);
		if (pm == null) return false;
		StampStroke stroke = GetOrCreateStroke(pm);
		if (stroke == null) return false;

		Matrix4x4 camVP = viewCamera.projectionMatrix * viewCamera.worldToCameraMatrix;
		Vector3 fwd = viewCamera.transform.forward;
		// The screen radius is re-measured at each hit, so dab spacing in PaintSegment follows the
		// brush's on-screen size at the current depth.
		float radiusPx = ScreenRadiusPx(hit.point);
		lastRadiusPx = radiusPx;
		bool mirror = ImageMirrorActive();
		// When mirroring has been switched on or off since the last dab, the hint and the preview
		// flip are brought up to date once, here.
		if (mirror != sourceMirrored)
		{
			sourceMirrored = mirror;
			UpdateHint();
			RefreshPreviewMirror();
		}
		Vector3 camPos = viewCamera.transform.position;
		// Primary dab, then seam neighbors around the same center, then the reference-mirror far
		// side. All draw into scratch textures, and nothing shows until RefreshStamp.
		DrawStamp(stroke.scratch, hit.collider.transform.localToWorldMatrix, mesh, submesh, radiusPx,
		          pinScreen, screenPos, camVP, fwd, camPos, mirror, hit.point);
		StampNeighborsInFootprint(pm, screenPos, radiusPx, camVP, fwd, camPos, mirror, false);
		MirrorPaintAt(screenPos, camVP, fwd, camPos);
		return true;
	}

	/// <summary>
	/// While a reference-window clone is mirrored, stamps the far-side hit through the mirrored camera
	/// into that hit manager's own scratch.
	/// </summary>
	private void MirrorPaintAt(Vector2 screenPos, Matrix4x4 camVP, Vector3 fwd, Vector3 camPos)
	{
		if (!ReferenceMirrorActive()) return;
		UnityEngine.RaycastHit hit;
		if (!referenceMirror.TryFarSideHit(screenPos, out hit)) return;
		if (hit.triangleIndex < 0) return;
		if (!StrokeDepthLock.InBand(depthLock, hit.point)) return;

		GameObject hitGo = (hit.collider != null) ? hit.collider.gameObject : null;
		Mesh mesh = GetHitMesh(hit);
		if (hitGo == null || mesh == null) return;
		int submesh = SubMeshFromTriangle(mesh, hit.triangleIndex);
		PaintManager pm = ResolvePaintManager(hitGo, submesh);
		if (pm == null) return;
		StampStroke stroke = GetOrCreateStroke(pm);
		if (stroke == null) return;

		// The far-side hit is drawn with the reflected camera's matrix, forward vector and
		// position, and the image flips are off, since the reflected camera supplies the
		// mirroring.
		Matrix4x4 mirVP = referenceMirror.MirroredVP(camVP);
		Vector3 mirFwd = referenceMirror.MirroredForward(fwd);
		Vector3 mirCamPos = referenceMirror.MirroredCamPos(camPos);
		// The radius is measured at the hit reflected back to the near side, where the view camera
		// can measure it, so both sides get the same brush size.
		float radiusPx = ScreenRadiusPx(referenceMirror.ReflectToNearSide(hit.point));
		DrawStamp(stroke.scratch, hitGo.transform.localToWorldMatrix, mesh, submesh, radiusPx,
		          pinScreen, screenPos, mirVP, mirFwd, mirCamPos, /*mirror*/false, hit.point);
		StampNeighborsInFootprint(pm, screenPos, radiusPx, mirVP, mirFwd, mirCamPos, false, /*viaMirror*/true);
	}

	// Samples a ring inside the dab's footprint and stamps every other paint manager hit there,
	// so a dab crossing a UV seam also lands in the neighbouring manager.
	private void StampNeighborsInFootprint(PaintManager primary, Vector2 dabCenter, float radiusPx, Matrix4x4 camVP, Vector3 fwd, Vector3 camPos, bool mirror, bool viaMirror)
	{
		// At most 32 samples; the pass is skipped for zero samples or for dabs under 2 px.
		int samples = Mathf.Clamp(seamSampleCount, 0, 32);
		if (samples == 0 || radiusPx < 2f) return;
		stampedThisDab.Clear();
		// The primary manager is added first, so the ring's hits on the primary's own surface are
		// skipped.
		stampedThisDab.Add(primary);
		// Example: radius 20, fraction 0.85 and 8 samples give a 17 px ring sampled every 45
		// degrees; the fraction is clamped to 0.1..1.
		float ringRadius = radiusPx * Mathf.Clamp(seamSampleRadiusFraction, 0.1f, 1f);
		for (int i = 0; i < samples; i++)
		{
			float angle = 6.2831855f / samples * i;
			Vector2 samplePos = dabCenter + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * ringRadius;
			RaycastHit hit;
			if (viaMirror)
			{
				if (!referenceMirror.TryFarSideHit(samplePos, out hit)) continue;
			}
			else
			{
				Ray ray = viewCamera.ScreenPointToRay(samplePos);
				bool hitSomething = paintEngine != null
					? paintEngine.PaintRaycast(ray, float.PositiveInfinity, OrientationGizmo.PaintRaycastMask(), out hit)
					: Physics.Raycast(ray, out hit, float.PositiveInfinity, OrientationGizmo.PaintRaycastMask());
				if (!hitSomething) continue;
			}
			if (hit.triangleIndex < 0 || !StrokeDepthLock.InBand(depthLock, hit.point)) continue;

			GameObject hitGo = (hit.collider != null) ? hit.collider.gameObject : null;
			Mesh mesh = GetHitMesh(hit);
			if (hitGo == null || mesh == null) continue;
			int submesh = SubMeshFromTriangle(mesh, hit.triangleIndex);
			PaintManager pm = ResolvePaintManager(hitGo, submesh);
			if (pm == null || stampedThisDab.Contains(pm)) continue;
			StampStroke stroke = GetOrCreateStroke(pm);
			if (stroke == null) continue;
			stampedThisDab.Add(pm);
			// Neighbors are stamped with the dab center as brush position, not the sample point,
			// so their footprint lines up with the primary dab.
			DrawStamp(stroke.scratch, hit.collider.transform.localToWorldMatrix, mesh, submesh, radiusPx,
			          pinScreen, dabCenter, camVP, fwd, camPos, mirror, hit.point);
		}
	}

	private void DrawStamp(RenderTexture rt, Matrix4x4 modelMatrix, Mesh mesh, int submesh, float radiusPx, Vector2 anchorScreen, Vector2 brushScreen, Matrix4x4 camVP, Vector3 camForward, Vector3 camPos, bool mirror, Vector3 hitWorld)
	{
		if (!EnsureProjectMaterial()) return;
		// The locked snapshot is already mirrored and aligned with the view, so no flips apply and
		// the image center stays at the snapshot center.
		bool locked = MirrorLockActive();
		bool flipX = mirror && !mirrorHorizontalAxis && !locked;
		bool mirrorVertical = mirror && mirrorHorizontalAxis && !locked;
		bool flipY = flipSourceY ^ mirrorVertical;

		// _ImageCenter is where the snapshot's center lands on screen; shifting by pin minus
		// origin carries the origin onto the pin. Example: srcCenter x 960, origin 700, pin 1000
		// gives 1260; with flipX it reflects to 1000+700-960 = 740.
		Vector2 srcCenter = new Vector2(srcRect.x + srcRect.width * 0.5f, srcRect.y + srcRect.height * 0.5f);
		float centerX = locked ? srcCenter.x
			: flipX ? anchorScreen.x + originScreen.x - srcCenter.x
			: anchorScreen.x - originScreen.x + srcCenter.x;
		float centerY;
		// The same verticalAlign and flip rules as SourceScreenForCursor, so the preview of where
		// the sample comes from and the drawn stamp agree.
		if (locked)
			centerY = srcCenter.y;
		else if (verticalAlign && !flipY && !mirrorVertical)
			centerY = srcCenter.y;
		else if (flipY)
			centerY = anchorScreen.y + originScreen.y - srcCenter.y;
		else
			centerY = anchorScreen.y - originScreen.y + srcCenter.y;

		Rect vp = viewCamera.pixelRect;
		projectMaterial.SetTexture("_MainTex", stampSource);
		projectMaterial.SetMatrix("_CamVP", camVP);
		projectMaterial.SetVector("_ViewportRect", new Vector4(vp.x, vp.y, vp.width, vp.height));
		projectMaterial.SetVector("_ImageCenter", new Vector4(centerX, centerY, 0f, 0f));
		projectMaterial.SetVector("_ImageSize", new Vector4(Mathf.Max(1f, srcRect.width), Mathf.Max(1f, srcRect.height), 0f, 0f));
		projectMaterial.SetVector("_BrushPos", new Vector4(brushScreen.x, brushScreen.y, 0f, 0f));
		projectMaterial.SetFloat("_BrushRadius", radiusPx);
		projectMaterial.SetFloat("_BrushHardness", 0.5f);
		projectMaterial.SetFloat("_Opacity", PaintOpacity());
		projectMaterial.SetFloat("_FlipX", flipX ? 1f : 0f);
		projectMaterial.SetFloat("_FlipY", flipY ? 1f : 0f);
		projectMaterial.SetVector("_CamForward", camForward);
		// Passes 0 when no angle cutoff component is assigned.
		projectMaterial.SetFloat("_MaxAngleCos", brushAngle != null ? brushAngle.MaxAngleCos() : 0f);

		// hitDepth is the hit's distance along the view forward. The band is brush radius times
		// occlusionDepthBandRadii, e.g. 0.25 x 3 = 0.75 world units, or 0 when the setting is 0 or
		// less.
		float hitDepth = Vector3.Dot(hitWorld - camPos, camForward);
		float brushRadius = brushSettings != null ? brushSettings.radius : 0.25f;
		float depthBand = occlusionDepthBandRadii > 0f ? brushRadius * occlusionDepthBandRadii : 0f;
		projectMaterial.SetVector("_CamPos", camPos);
		projectMaterial.SetFloat("_HitDepth", hitDepth);
		projectMaterial.SetFloat("_DepthBand", depthBand);
		projectMaterial.SetVector("_ColorGain", SourceColorGain());

		// The sRGB write flag is matched to the target texture, and both it and the active target
		// are restored after the immediate-mode draw.
		RenderTexture prevActive = RenderTexture.active;
		bool prevSrgbWrite = GL.sRGBWrite;
		GL.sRGBWrite = rt.sRGB;
		RenderTexture.active = rt;
		projectMaterial.SetPass(0);
		Graphics.DrawMeshNow(mesh, modelMatrix, submesh);
		RenderTexture.active = prevActive;
		GL.sRGBWrite = prevSrgbWrite;
		// Mipmaps are regenerated after every dab so sampled mips stay in step with the scratch.
		if (rt.useMipMap) rt.GenerateMips();
	}

	private float PaintOpacity()
	{
		if (brushSettings == null) return 1f;
		// Opacity is clamped to 0..1 and is 1 without brush settings.
		return Mathf.Clamp01(brushSettings.opacity);
	}

	private Vector4 SourceColorGain()
	{
		float gain = extraSourceGain;
		// Example: gain 1 with ambient (0.5, 0.5, 0.25) gives (2, 2, 4); a channel at or below
		// 0.001 keeps the plain gain, and unlit captures never divide.
		if (unlitCapture || !compensateAmbient) return new Vector4(gain, gain, gain, 1f);
		Color ambient = RenderSettings.ambientLight;
		float r = ambient.r > 0.001f ? gain / ambient.r : gain;
		float g = ambient.g > 0.001f ? gain / ambient.g : gain;
		float b = ambient.b > 0.001f ? gain / ambient.b : gain;
		return new Vector4(r, g, b, 1f);
	}

	// Screen radius of the brush at a world point.
	private float ScreenRadiusPx(Vector3 hitPoint)
	{
		float radius = brushSettings != null ? brushSettings.radius : 0.25f;
		// Projects the hit and a point one brush radius to the camera's right; their screen
		// distance, at least 4 px, is the radius, and screen depth is dropped by the Vector2
		// distance.
		Vector3 center = viewCamera.WorldToScreenPoint(hitPoint);
		Vector3 edge = viewCamera.WorldToScreenPoint(hitPoint + viewCamera.transform.right * radius);
		return Mathf.Max(4f, Vector2.Distance(center, edge));
	}

	private StampStroke GetOrCreateStroke(PaintManager pm)
	{
		StampStroke stroke;
		// One record per manager per stroke. The first touch copies the active layer into
		// preStroke and clears a same-format scratch. A manager without an active layer texture
		// yields null and is skipped by every pass.
		if (stampStrokes.TryGetValue(pm, out stroke)) return stroke;
		RenderTexture layerRT = layerManager != null ? layerManager.GetActiveLayerRenderTexture(pm) : null;
		if (layerRT == null) return null;
		stroke = new StampStroke();
		stroke.layerRT = layerRT;
		stroke.preStroke = RenderTexture.GetTemporary(layerRT.descriptor);
		Graphics.Blit(layerRT, stroke.preStroke);
		stroke.scratch = RenderTexture.GetTemporary(layerRT.descriptor);
		ClearToTransparent(stroke.scratch);
		stampStrokes[pm] = stroke;
		return stroke;
	}

	// Rebuilds each touched layer as pre-stroke + scratch and re-renders its paint manager.
	private void RefreshStamp()
	{
		// Each refresh rebuilds the layer from preStroke, so the scratch holds the whole stroke
		// and repeated refreshes never compound.
		if (!EnsureComposeMaterial()) return;
		foreach (var pair in stampStrokes)
		{
			StampStroke stroke = pair.Value;
			if (stroke.layerRT == null || stroke.scratch == null || stroke.preStroke == null) continue;
			Graphics.Blit(stroke.preStroke, stroke.layerRT);
			CompositeScratch(stroke.scratch, stroke.layerRT);
			// Masked texels are put back from preStroke after each composite, so the live preview
			// already respects the mask.
			if (paintMask != null) paintMask.RestoreMasked(pair.Key, stroke.preStroke, stroke.layerRT);
			if (pair.Key != null && pair.Key.Initialized) pair.Key.Render();
		}
	}

	private void CommitPaint()
	{
		// Seam dilation runs on the layer before the mask restore, so dilated texels are also
		// reverted where the mask forbids paint.
		bool seamFix = AutoSeamFixEnabled();
		bool painted = stampStrokes.Count > 0;
		foreach (var pair in stampStrokes)
		{
			PaintManager pm = pair.Key;
			StampStroke stroke = pair.Value;
			if (layerManager != null && pm != null)
			{
				if (seamFix && stroke.layerRT != null)
				{
					Mesh dilateMesh = PaintEngine.GetPaintManagerDilateMesh(pm);
					if (dilateMesh != null) PaintIn3D.CwDilate.Dilate(stroke.layerRT, dilateMesh, 0, UserPreferences.GetSeamFixSize());
				}
				if (paintMask != null && stroke.preStroke != null && stroke.layerRT != null)
					paintMask.RestoreMasked(pm, stroke.preStroke, stroke.layerRT);
				layerManager.CommitActiveLayer(pm);
			}
			ReleaseStroke(stroke);
		}
		// The shift modifier records a stroke end only if some manager was touched; otherwise its
		// stroke is cancelled.
		if (shiftStroke != null)
		{
			if (painted) shiftStroke.NoteStrokeEnd(lastPaintScreen);
			else shiftStroke.CancelStroke();
		}
		// Cleared after every stroke's temporaries are released, so the next stroke starts fresh
		// copies of each layer.
		stampStrokes.Clear();
		strokePainting = false;
	}

	private static void ReleaseStroke(StampStroke s)
	{
		if (s == null) return;
		// layerRT is not released here; only the two temporaries go back to the pool.
		if (s.preStroke != null) RenderTexture.ReleaseTemporary(s.preStroke);
		if (s.scratch != null) RenderTexture.ReleaseTemporary(s.scratch);
		s.preStroke = null;
		s.scratch = null;
	}

	private static void ClearToTransparent(RenderTexture rt)
	{
		RenderTexture prev = RenderTexture.active;
		RenderTexture.active = rt;
		GL.Clear(false, true, new Color(0f, 0f, 0f, 0f));
		RenderTexture.active = prev;
	}

	private void CompositeScratch(RenderTexture scratch, RenderTexture dst)
	{
		if (scratch == null || dst == null || composeMaterial == null) return;
		// The destination is copied to a temporary to serve as the base, since one blit cannot
		// read and write dst at once. The scratch goes over it premultiplied at full opacity, with
		// brush opacity already set per dab in DrawStamp.
		RenderTexture baseCopy = RenderTexture.GetTemporary(dst.descriptor);
		Graphics.Blit(dst, baseCopy);
		composeMaterial.SetFloat(ComposeOpacityId, 1f);
		composeMaterial.SetFloat(ComposePremultId, 1f);
		composeMaterial.SetTexture(ComposeBaseTexId, baseCopy);
		Graphics.Blit(scratch, dst, composeMaterial);
		RenderTexture.ReleaseTemporary(baseCopy);
		if (dst.useMipMap) dst.GenerateMips();
	}

	private bool EnsureComposeMaterial()
	{
		if (composeMaterial != null) return true;
		Shader shader = Shader.Find("Hidden/SMP/DecalAlphaOver");
		if (shader == null)
		{
			Debug.LogError("[StampToolController] Shader 'Hidden/SMP/DecalAlphaOver' not found. Add Assets/Shaders/DecalAlphaOver.shader to the build (Always Included Shaders).");
			return false;
		}
		composeMaterial = new Material(shader);
		composeMaterial.hideFlags = HideFlags.HideAndDontSave;
		return true;
	}

	private bool AutoSeamFixEnabled()
	{
		// The seam-fix brush's toggle wins when wired; otherwise the stored preference is used,
		// defaulting to on.
		if (seamFixBrush != null) return seamFixBrush.autoSeamFix;
		return UserPreferences.GetAutoSeamFix(true);
	}

	private void LockCamera(bool on)
	{
		if (on == cameraLocked) return;
		cameraLocked = on;
		if (orbitCamera != null) orbitCamera.blockInput = on;
	}

	private bool EnsureProjectMaterial()
	{
		if (projectMaterial != null) return true;
		Shader shader = Shader.Find("Hidden/SMP/StampProject");
		if (shader == null)
		{
			Debug.LogError("[StampToolController] Shader 'Hidden/SMP/StampProject' not found. Add Assets/Shaders/StampProject.shader to the build (Always Included Shaders).");
			return false;
		}
		projectMaterial = new Material(shader);
		projectMaterial.hideFlags = HideFlags.HideAndDontSave;
		return true;
	}

	// === Hit helpers ========================================================

	private bool IsPointerOverUI(Vector2 screenPos)
	{
		if (uiDocument == null || uiDocument.rootVisualElement == null) return false;
		IPanel panel = uiDocument.rootVisualElement.panel;
		if (panel == null) return false;
		// Screen y is flipped (Screen.height - y) before ScreenToPanel, and any pickable element
		// under the point counts as UI.
		Vector2 panelPos = RuntimePanelUtils.ScreenToPanel(panel, new Vector2(screenPos.x, Screen.height - screenPos.y));
		return panel.Pick(panelPos) != null;
	}

	private bool IsOverCloneSourceWindowImage(Vector2 screenPos)
	{
		return CloneSourceWindowAt(screenPos) != null;
	}

	private ReferenceImageWindow CloneSourceWindowAt(Vector2 screenPos)
	{
		if (refController == null || refController.windows == null) return null;
		if (uiDocument == null || uiDocument.rootVisualElement == null) return null;
		IPanel panel = uiDocument.rootVisualElement.panel;
		if (panel == null) return null;
		Vector2 panelPos = RuntimePanelUtils.ScreenToPanel(panel, new Vector2(screenPos.x, Screen.height - screenPos.y));
		VisualElement picked = panel.Pick(panelPos);
		if (picked == null) return null;
		for (int i = 0; i < refController.windows.Count; i++)
		{
			ReferenceImageWindow win = refController.windows[i];
			// Only a pick of the window's root element itself matches; a pick that lands on one of
			// its children returns null.
			if (win != null && win.isCloneSource && !win.hidden && !win.minimized && win.root != null && picked == win.root)
				return win;
		}
		return null;
	}

	private bool CanSetSourceAt(Vector2 screenPos)
	{
		// A clone-source window overrides the UI block, so a source can be set by clicking such a
		// window.
		return !IsPointerOverUI(screenPos) || IsOverCloneSourceWindowImage(screenPos);
	}

	// Prefers the paint manager on the hit object whose submesh matches; falls back to the first one there.
	private PaintManager ResolvePaintManager(GameObject hitGo, int submesh)
	{
		if (paintEngine == null || hitGo == null) return null;
		PaintManager fallback = null;
		PaintManager match = null;
		foreach (PaintManager pm in paintEngine.activePaintManagers)
		{
			// Example: an object with managers for submesh 0 and 2 hit in submesh 1 falls back to
			// whichever initialized one comes first in activePaintManagers.
			if (pm == null || !pm.Initialized || pm.gameObject != hitGo) continue;
			if (pm.SubMesh == submesh)
			{
				match = pm;
				break;
			}
			if (fallback == null) fallback = pm;
		}
		if (match == null) match = fallback;
		// A match the engine reports as paint-blocked yields null, so nothing is stamped for that
		// hit.
		if (paintEngine.IsPaintBlocked(match)) return null;
		return match;
	}

	private static Mesh GetHitMesh(RaycastHit hit)
	{
		if (hit.collider == null) return null;
		MeshCollider meshCollider = hit.collider as MeshCollider;
		// Mesh lookup order: the mesh collider's mesh, then the collider object's MeshFilter, then
		// its SkinnedMeshRenderer's shared mesh.
		if (meshCollider != null && meshCollider.sharedMesh != null) return meshCollider.sharedMesh;
		MeshFilter filter = hit.collider.GetComponent<MeshFilter>();
		if (filter != null && filter.sharedMesh != null) return filter.sharedMesh;
		SkinnedMeshRenderer skinned = hit.collider.GetComponent<SkinnedMeshRenderer>();
		if (skinned != null && skinned.sharedMesh != null) return skinned.sharedMesh;
		return null;
	}

	private static int SubMeshFromTriangle(Mesh mesh, int triangleIndex)
	{
		if (mesh == null || mesh.subMeshCount <= 1) return 0;
		// triangleIndex*3 is the triangle's first index. Example: triangle 50 gives index 150,
		// which falls in a submesh with indexStart 120 and indexCount 90; single-submesh meshes or
		// an unmatched index give 0.
		int index = triangleIndex * 3;
		for (int i = 0; i < mesh.subMeshCount; i++)
		{
			SubMeshDescriptor desc = mesh.GetSubMesh(i);
			if (index >= desc.indexStart && index < desc.indexStart + desc.indexCount) return i;
		}
		return 0;
	}

	private void OnDestroy()
	{
		// Tears down everything this component created: the snapshot, the preview texture, both UI
		// elements and all three lazily made materials.
		if (symmetry != null) symmetry.OnChanged -= OnSymmetryChanged;
		DiscardSource();
		if (previewRT != null)
		{
			previewRT.Release();
			Destroy(previewRT);
			previewRT = null;
		}
		if (previewWindow != null && previewWindow.parent != null) previewWindow.parent.Remove(previewWindow);
		if (hintSign != null && hintSign.parent != null) hintSign.parent.Remove(hintSign);
		if (projectMaterial != null) Destroy(projectMaterial);
		if (compositeMaterial != null) Destroy(compositeMaterial);
		if (composeMaterial != null) Destroy(composeMaterial);
	}
}
