/*
 * Draws a brush reticle with UI Toolkit over the pointer while the streak brush is active: a ring
 * sized to the brush's on-screen radius, four crosshair arms, and a row of fading dots along the
 * stroke's flow direction. Initialize supplies the document; Build then makes the elements once
 * and is retried from Update until the document's root exists. Each frame, Update runs a chain of
 * checks and hides the reticle if any fails. Otherwise it turns the pointer into panel
 * coordinates, raycasts the paint surface for the radius and flow, and hands the result to Place.
 * When a raycast misses, lastRadiusPanel keeps the ring at its last size.
 */
using UnityEngine;
using UnityEngine.UIElements;

public class StreakCursorOverlay : MonoBehaviour {

	public StreakBrushController streakBrush;
	public Camera viewCamera;
	public DecalSettings brushSettings;
	public PaintInputBlocker paintInputBlocker;
	public UIThemeController theme;

	[Header("Reticle")]
	public float armLength = 8f;
	public float thickness = 1.5f;
	public float gap = 3f;
	public float minCircleRadius = 5f;
	public float maxCircleRadius = 600f;

	[Header("Flow dimension")]
	[Tooltip("Fraction of the base radius at which the direction tick sits. The tick is always " +
	         "the FLOW axis, so visibly swinging to the perpendicular end of the ring is the " +
	         "$delta_dim$ readout — dimension that chaining installed, with no redraw.")]
	public float flowTickFraction = 0.55f;
	public float minFlowTick = 8f;
	public float maxFlowTick = 90f;
	public int flowTickSegments = 7;
	public bool showReticle = true;

	UIDocument uiDocument;
	VisualElement root;
	VisualElement ring;
	VisualElement left;
	VisualElement right;
	VisualElement up;
	VisualElement down;
	VisualElement[] flowDots;
	bool built;
	bool pressStartedOverUI;
	/// <summary>
	/// Returned by TryScreenRadius when the ray misses or there is no camera, so the ring does not
	/// jump in size.
	/// </summary>
	float lastRadiusPanel = 40f;

	public void Initialize(UIDocument doc) {
		uiDocument = doc;
		showReticle = UserPreferences.GetBrushReticle(true);
		Build();
	}

	public void SetReticleEnabled(bool on) {
		showReticle = on;
		if (!on) {
			Hide();
		}
	}

	void Build() {
		if (built || uiDocument == null || uiDocument.rootVisualElement == null) {
			return;
		}
		VisualElement r = uiDocument.rootVisualElement;

		root = new VisualElement();
		root.pickingMode = PickingMode.Ignore;
		root.style.position = Position.Absolute;
		// The zero-size root is only an anchor at the pointer. Every child is placed by offsets
		// from it, and visible overflow lets them draw outside it.
		root.style.width = 0f;
		root.style.height = 0f;
		root.style.overflow = Overflow.Visible;
		root.style.display = DisplayStyle.None;
		r.Add(root);

		ring = new VisualElement();
		ring.pickingMode = PickingMode.Ignore;
		ring.style.position = Position.Absolute;
		root.Add(ring);

		left = MakeBar();
		right = MakeBar();
		up = MakeBar();
		down = MakeBar();

		// At least two dots are made, even if flowTickSegments is smaller.
		flowDots = new VisualElement[Mathf.Max(2, flowTickSegments)];
		for (int i = 0; i < flowDots.Length; i++) {
			flowDots[i] = MakeBar();
		}

		built = true;
		Hide();
	}

	VisualElement MakeBar() {
		VisualElement e = new VisualElement();
		e.pickingMode = PickingMode.Ignore;
		e.style.position = Position.Absolute;
		root.Add(e);
		return e;
	}

	void Update() {
		if (!built) {
			Build();
			if (!built) {
				return;
			}
		}

		if (!showReticle) {
			Hide();
			return;
		}

		if (streakBrush == null || !streakBrush.streakActive) {
			Hide();
			return;
		}
		if (paintInputBlocker != null && paintInputBlocker.ToolsDormant) {
			Hide();
			return;
		}
		if (!PointerInput.HasDevice()) {
			Hide();
			return;
		}

		if (uiDocument == null || uiDocument.rootVisualElement == null) {
			Hide();
			return;
		}
		IPanel panel = uiDocument.rootVisualElement.panel;
		if (panel == null) {
			Hide();
			return;
		}

		Vector2 screen = PointerInput.Position();
		Vector2 panelPos = ToPanel(screen);

		// The reticle's own elements ignore picking, so only real UI under the pointer counts
		// here.
		bool overUI = panel.Pick(panelPos) != null;
		bool pressed = PointerInput.IsPressed();
		// A press that starts over UI keeps the reticle hidden until release, even if the drag
		// moves onto the scene.
		if (PointerInput.WasPressedThisFrame()) {
			pressStartedOverUI = overUI;
		}
		if (!pressed) {
			pressStartedOverUI = false;
		}
		if (pressStartedOverUI) {
			Hide();
			return;
		}
		// Hovering UI without pressing also hides the reticle, but a press that started on the
		// scene keeps it shown over UI.
		if (!pressed && overUI) {
			Hide();
			return;
		}

		if (theme == null) {
			theme = FindObjectOfType<UIThemeController>(true);
		}
		Color c = theme != null ? theme.GetAccent() : new Color(0.10f, 0.90f, 1.0f, 1f);

		float radius;
		Vector3 hitPoint;
		// On a miss, radius is the last value and flow is never asked for, so the flow dots stay
		// hidden.
		bool hit = TryScreenRadius(screen, out radius, out hitPoint);

		Vector2 flowPanel = Vector2.zero;
		Vector2 flowScreen;
		if (hit && streakBrush.FlowScreenDir(hitPoint, out flowScreen)) {
			// Screen y is inverted relative to the panel's, so flip it.
			flowPanel = new Vector2(flowScreen.x, -flowScreen.y);
		}

		Place(panelPos, radius, flowPanel, c);
	}

	void Place(Vector2 centerPanel, float radius, Vector2 flowPanel, Color c) {
		if (root == null) {
			return;
		}
		root.style.left = centerPanel.x;
		root.style.top = centerPanel.y;

		float rad = Mathf.Clamp(radius, minCircleRadius, maxCircleRadius);
		float visualSize = rad * 2f;

		IStyle r = ring.style;
		// Shifting by -rad centres the box on the root. Corner radii equal to rad turn the
		// bordered box into a circle.
		r.left = -rad;
		r.top = -rad;
		r.width = visualSize;
		r.height = visualSize;
		r.borderTopLeftRadius = rad;
		r.borderTopRightRadius = rad;
		r.borderBottomLeftRadius = rad;
		r.borderBottomRightRadius = rad;
		r.borderTopWidth = thickness;
		r.borderBottomWidth = thickness;
		r.borderLeftWidth = thickness;
		r.borderRightWidth = thickness;
		r.borderTopColor = c;
		r.borderBottomColor = c;
		r.borderLeftColor = c;
		r.borderRightColor = c;

		// With gap 3 and armLength 8, the left arm spans -11 to -3, leaving a 3-unit hole at the
		// centre.
		PlaceBar(left, -gap - armLength, -thickness * 0.5f, armLength, thickness, c);
		PlaceBar(right, gap, -thickness * 0.5f, armLength, thickness, c);
		PlaceBar(up, -thickness * 0.5f, -gap - armLength, thickness, armLength, c);
		PlaceBar(down, -thickness * 0.5f, gap, thickness, armLength, c);

		PlaceFlowTick(rad, flowPanel, c);

		root.style.display = DisplayStyle.Flex;
	}

	// A short tick running *along* the flow direction. Segmented and fading so it reads as a
	// direction indicator rather than a second cursor. When the stroke has no flow there is
	// nothing honest to draw, so the ticks stay hidden instead of spinning arbitrarily.
	void PlaceFlowTick(float rad, Vector2 flowPanel, Color c) {
		if (flowDots == null) {
			return;
		}
		bool visible = flowPanel.sqrMagnitude > 0.0001f;
		// With rad 40 and fraction 0.55, reach is 22, which falls inside the 8..90 limits.
		float reach = Mathf.Clamp(rad * flowTickFraction, minFlowTick, maxFlowTick);
		float dotSize = Mathf.Max(2f, thickness * 1.6f);

		for (int i = 0; i < flowDots.Length; i++) {
			VisualElement d = flowDots[i];
			if (d == null) {
				continue;
			}
			if (!visible) {
				// Hidden dots are shrunk to zero size rather than removed, so they can reappear on
				// the next frame.
				d.style.width = 0f;
				d.style.height = 0f;
				continue;
			}

			// With 7 dots, the first sits at t=1/7 just outside the ring with almost full alpha.
			// The last sits at rad+reach with a quarter of the alpha.
			float t = (float)(i + 1) / flowDots.Length;
			Vector2 off = flowPanel * (rad + reach * t);
			Color dc = new Color(c.r, c.g, c.b, c.a * (1f - t * 0.75f));
			PlaceBar(d, off.x - dotSize * 0.5f, off.y - dotSize * 0.5f, dotSize, dotSize, dc);
		}
	}

	static void PlaceBar(VisualElement e, float x, float y, float w, float h, Color c) {
		if (e == null) {
			return;
		}
		e.style.left = x;
		e.style.top = y;
		e.style.width = w;
		e.style.height = h;
		e.style.backgroundColor = c;
	}

	Vector2 ToPanel(Vector2 screen) {
		// Pointer y counts from the bottom of the screen, so it is flipped against Screen.height
		// before the panel conversion.
		return RuntimePanelUtils.ScreenToPanel(uiDocument.rootVisualElement.panel,
		                                       new Vector2(screen.x, Screen.height - screen.y));
	}

	bool TryScreenRadius(Vector2 screenPos, out float panelRadius, out Vector3 hitPoint) {
		panelRadius = lastRadiusPanel;
		hitPoint = Vector3.zero;

		if (viewCamera == null) {
			viewCamera = Camera.main;
		}
		if (viewCamera == null) {
			return false;
		}

		RaycastHit hit;
		Ray ray = viewCamera.ScreenPointToRay(new Vector3(screenPos.x, screenPos.y, 0f));
		// The hit test only uses layers in the paint raycast mask.
		if (!Physics.Raycast(ray, out hit, float.PositiveInfinity, OrientationGizmo.PaintRaycastMask())) {
			return false;
		}

		hitPoint = hit.point;
		float worldRadius = brushSettings != null ? brushSettings.radius : 0.25f;
		Vector3 center = viewCamera.WorldToScreenPoint(hit.point);
		// The world-space brush radius is offset along the camera's right axis and both points are
		// projected. Their panel distance is the ring radius, so the ring shrinks as the surface
		// moves away.
		Vector3 edge = viewCamera.WorldToScreenPoint(hit.point + viewCamera.transform.right * worldRadius);
		Vector2 centerPanel = ToPanel(new Vector2(center.x, center.y));
		Vector2 edgePanel = ToPanel(new Vector2(edge.x, edge.y));
		// The minCircleRadius floor also applies to the value stored for later misses.
		panelRadius = Mathf.Max(minCircleRadius, Vector2.Distance(centerPanel, edgePanel));
		lastRadiusPanel = panelRadius;
		return true;
	}

	void Hide() {
		if (root != null) {
			root.style.display = DisplayStyle.None;
		}
	}
}
