using UnityEngine;
using UnityEngine.UIElements;

/// Crosshair drawn in the UI panel over the scene while a fill tool is active. While polygon
/// fill is active it also shows a ring sized to the brush footprint on the surface under the pointer.
public class CrosshairOverlay : MonoBehaviour {
	public float armLength = 9f;
	public float thickness = 1f;
	public float gap = 3f;     /// breathing room between the crosshair center and each arm
	public PolygonFillController polygonFill;  /// supplies the fill radius the cursor circle tracks
	public PaintBucketController bucketTool;   /// the flood fill tool also shows the crosshair
	public SeedFillController seedFill;        /// the seed fill tool also shows the crosshair
	public RegionFillController regionFill;    /// the region fill tool also shows the crosshair
	public UIThemeController theme;
	public Camera viewCamera;        /// the paint camera, used to measure surface visible radius
	public DecalSettings brushSettings; /// the shared brush size, preferred over the fill tool's own radius
	private UIDocument uiDocument;
	private VisualElement left, right, up, down;
	private VisualElement ring;       /// circle preview while polygon fill is active
	private bool built;
	private float lastRadiusPanel = 40f;     /// remembered circle radius, which holds still when the ray misses the object
	public float minCircleRadius = 5f;     /// smallest ring radius in panel pixels
	public float maxCircleRadius = 600f;    /// largest ring radius in panel pixels

	/// Hands the overlay the UI document it lives in and the polygon fill controller whose active
	/// state drives the crosshair and the ring.
	public void Initialize(UIDocument doc, PolygonFillController fill) {
		uiDocument = doc;
		polygonFill = fill;
		Build();
	}

	/// Builds the ring and the four bars, but does nothing when the document or its root is missing,
	/// so Update can retry once the document is available.
	private void Build() {
		// Guarding on built keeps a second call from Initialize or Update adding another ring and
		// set of bars to the root.
		if (built || uiDocument == null || uiDocument.rootVisualElement == null) {
			return;
		}
		VisualElement root = uiDocument.rootVisualElement;
		ring = new VisualElement();
		// Ignoring picking matters beyond click-through: Update uses panel Pick to detect widgets,
		// and a pickable ring would be found under the pointer and hide the crosshair.
		ring.pickingMode = PickingMode.Ignore;
		ring.style.position = Position.Absolute;
		ring.style.display = DisplayStyle.None;
		root.Add(ring);
		left = MakeBar(); right = MakeBar(); up = MakeBar(); down = MakeBar();
		root.Add(left); root.Add(right); root.Add(up); root.Add(down);
		built = true;
		// Everything starts hidden so nothing flashes at the panel origin before the first Update
		// places it.
		SetVisible(false);
	}

	/// Creates one arm bar with picking disabled, so pointer events fall through to whatever lies
	/// underneath as if the crosshair were not there.
	private VisualElement MakeBar() {
		var e = new VisualElement(); e.pickingMode = PickingMode.Ignore;
		e.style.position = Position.Absolute;
		e.style.display = DisplayStyle.None;
		return e;
	}

	/// Keeps the "+" over the pointer while polygon fill, bucket fill, seed fill or region fill is
	/// active, with the size ring only for polygon fill. Stays hidden over any UI element the
	/// pointer is on, and whenever no fill tool is active.
	private void Update() {
		/// retries the build if the document was not ready when Initialize ran.
		if (!built) { Build(); if (!built) return; }
		bool showMarks = (polygonFill != null && polygonFill.fillActive)
			|| (bucketTool != null && bucketTool.bucketActive)
			|| (seedFill != null && seedFill.seedFillActive)
			|| (regionFill != null && regionFill.regionActive);
		// Without a pointer device there is no position to follow, so the marks hide rather than
		// stay frozen at the last spot.
		if (!showMarks || !PointerInput.HasDevice()) { SetVisible(false); return; }
		IPanel p = uiDocument.rootVisualElement.panel;
		if (p == null) { SetVisible(false); return; }
		Vector2 pos = PointerInput.Position();
		/// screen coordinates have their origin at the bottom, the panel at the top, so y is flipped.
		Vector2 pp = RuntimePanelUtils.ScreenToPanel(p, new Vector2(pos.x, Screen.height - pos.y));
		/// a picked element means the pointer is over a widget, so the crosshair gets out of the way.
		if (p.Pick(pp) != null) { SetVisible(false); return; }
		// The accent is read before the theme lookup, so the frame that finds the theme still
		// draws white and the accent appears from the next frame on.
		Color accent = theme != null ? theme.GetAccent() : Color.white;
		if (theme == null) theme = Object.FindObjectOfType<UIThemeController>(true);
		// Each arm starts gap pixels from the centre; with the defaults the left arm spans x-12 to
		// x-3, and subtracting half the thickness centres the 1 pixel bar on the pointer row.
		Place(left,  pp.x - gap - armLength, pp.y - thickness * 0.5f, armLength, thickness, accent);
		Place(right, pp.x + gap, pp.y - thickness * 0.5f, armLength, thickness, accent);
		Place(up, pp.x - thickness * 0.5f, pp.y - gap - armLength, thickness, armLength, accent);
		Place(down, pp.x - thickness * 0.5f, pp.y + gap, thickness, armLength, accent);
		if (polygonFill != null && polygonFill.fillActive) {
			PlaceRing(pp, pos, accent);
		}
		else if (ring != null) {
			ring.style.display = DisplayStyle.None;
		}
		SetVisible(true);
	}

	/// Draws the ring centred on the pointer at the on-screen radius of the brush footprint,
	/// clamped between the minimum and maximum circle radius.
	private void PlaceRing(Vector2 centerPanel, Vector2 screenPos, Color c) {
		if (ring == null) return;
		/// falls back to the last known radius when the cursor is not over anything paintable, so the circle never collapses to nothing.
		float radius;
		// The return value is ignored on purpose: on a miss the out value is already the
		// remembered radius, so the ring keeps its last size.
		TryScreenRadius(screenPos, out radius);
		radius = Mathf.Clamp(radius, minCircleRadius, maxCircleRadius);
		float diameter = radius * 2f;
		IStyle s = ring.style;
		s.left = centerPanel.x - radius;
		s.top = centerPanel.y - radius;
		s.width = diameter;
		s.height = diameter;
		// Corner radii equal to half the diameter turn the square box into a circle.
		s.borderTopLeftRadius = radius;
		s.borderTopRightRadius = radius;
		s.borderBottomLeftRadius = radius;
		s.borderBottomRightRadius = radius;
		s.borderTopWidth = thickness;
		s.borderBottomWidth = thickness;
		s.borderLeftWidth = thickness;
		s.borderRightWidth = thickness;
		s.borderTopColor = c;
		s.borderBottomColor = c;
		s.borderLeftColor = c;
		s.borderRightColor = c;
		// A transparent fill leaves only the border ring visible over the surface.
		s.backgroundColor = new Color(0, 0, 0, 0);
		s.display = DisplayStyle.Flex;
	}

	/// The current on screen radius of the brush footprint, possibly stale when the ray misses.
	private bool TryScreenRadius(Vector2 screenPos, out float panelRadius) {
		// Set before any early return so every failure path hands back the last good radius, 40
		// until the first hit.
		panelRadius = lastRadiusPanel;
		if (viewCamera == null) viewCamera = Camera.main;
		if (viewCamera == null) return false;
		RaycastHit hit;
		if (!Physics.Raycast(viewCamera.ScreenPointToRay(screenPos), out hit,
				Mathf.Infinity, OrientationGizmo.PaintRaycastMask())) return false;
		/// the shared brush size first, the polygon fill radius otherwise, or a small default
		/// when neither is available.
		float r = brushSettings != null ? brushSettings.radius
			: polygonFill != null ? polygonFill.fillRadius : 0.25f;
		/// projects the hit point and a point one radius along the camera's right axis to the
		/// screen and takes their distance in panel space as the ring radius.
		Vector3 c = viewCamera.WorldToScreenPoint(hit.point);
		// Using the camera's right axis keeps the offset parallel to the screen; at 0.25 world
		// units on a surface that appears 80 pixels per unit, the ring radius comes out near 20
		// panel pixels.
		Vector3 eow = viewCamera.WorldToScreenPoint(hit.point + viewCamera.transform.right * r);
		IPanel p = uiDocument.rootVisualElement.panel;
		Vector2 cpp = RuntimePanelUtils.ScreenToPanel(p, new Vector2(c.x, Screen.height - c.y));
		Vector2 epp = RuntimePanelUtils.ScreenToPanel(p, new Vector2(eow.x, Screen.height - eow.y));
		// The minimum is applied here too, so the remembered radius is never stored below the
		// smallest ring.
		panelRadius = Mathf.Max(minCircleRadius, Vector2.Distance(cpp, epp));
		lastRadiusPanel = panelRadius;
		return true;
	}

	/// Places and shows one crosshair bar at a panel space position and size in the accent colour.
	private static void Place(VisualElement e, float x, float y, float w, float h, Color c) {
		if (e == null) return;
		e.style.left = x; e.style.top = y; e.style.width = w; e.style.height = h;
		e.style.backgroundColor = c;
		e.style.display = DisplayStyle.Flex;
	}

	/// Shows or hides all four bars together, and hides the ring as well when hiding.
	private void SetVisible(bool visible) {
		DisplayStyle d = visible ? DisplayStyle.Flex : DisplayStyle.None;
		if (left != null) left.style.display = d;
		if (right != null) right.style.display = d;
		if (up != null) up.style.display = d;
		if (down != null) down.style.display = d;
		// Showing does not turn the ring on; only PlaceRing does, so non polygon tools never get a
		// ring.
		if (!visible && ring != null) ring.style.display = DisplayStyle.None;
	}
}
