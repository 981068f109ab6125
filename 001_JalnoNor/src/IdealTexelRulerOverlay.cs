using System;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using UnityEngine.UIElements;
using TriLibCore;
using TriLibCore.SFB;

/// <summary>
/// A draggable one-metre ruler drawn in panel space over the viewport. It stays on while the user
/// navigates: drag either end until it equals a metre on the model and the scale (unitsPerMetre)
/// follows as you drag; drag the middle to move the ruler.
///
/// The drawing layer uses PickingMode.Ignore; only the grip layer takes pointer events, and it stops
/// their propagation so a ruler drag does not reach the model underneath.
///
/// The pixels-per-unit scale is derived from the camera and the drawn model's depth on every
/// (re)measure, not assumed.
/// </summary>
public class IdealTexelRulerOverlay : MonoBehaviour
{
    /// The shared document UIDocument. Resolved in Initialize/Build.
    public UIDocument uiDocument;

    /// The view being measured. Null = Camera.main.
    public Camera targetCamera;

    /// The paint subject. Null = first PaintEngine found in the scene.
    public PaintEngine paintEngine;

    /// The model importer / live model. Null = first ModelImporter in the scene.
    public ModelImporter modelImporter;

    /// World units represented by this one-metre ruler. Values are clamped to 0.0001..1,000,000.
    public float unitsPerMetre = 1f;

    /// Width of the end caps in panel pixels.
    public float stickWidth = 18f;

    /// Line thickness.
    public float lineWidth = 2f;

    /// Hit-test band at each end (grabHeight each side of the end).
    public float grabHeight = 16f;

    public float minStickPixels = 24f;

    public Color stickColor = new Color(0.98f, 0.86f, 0.25f, 1f);
    public Color stickShadow = new Color(0f, 0f, 0f, 0.85f);
    public float shadowOffset = 2f;

    /// Panel X of the line. Negative = not yet placed (resolved at the first placement).
    public float stickX = -1f;

    /// Panel Y of the line's BOTTOM end. Negative = not yet placed.
    public float stickBottomY = -1f;

    const float min = 0.0001f;
    const float max = 1000000f;

    float stickPixels = 200f;
    float pixelsPerUnit = 200f;

    VisualElement overlay;
    VisualElement hitLayer;
    Label capLabel;
    Label capShadow;

    enum Grab { None, Top, Bottom, Body }

    Grab grabbed = Grab.None;
    Vector2 grabStart;
    float grabStartBottomY;
    float grabStartPixels;
    float grabStartX;

    bool built = false;

    public bool Visible { get; private set; }

    /// Fired with the new unitsPerMetre whenever it changes.
    public event Action<float> OnScaleChanged;

    public void Initialize(UIDocument doc)
    {
        uiDocument = doc;
        if (paintEngine == null) paintEngine = FindObjectOfType<PaintEngine>(true);
        if (modelImporter == null) modelImporter = FindObjectOfType<ModelImporter>(true);
        Build();
        SetVisible(false);
    }

    public void SetVisible(bool on)
    {
        Visible = on;
        // Building here lets SetVisible work even when Initialize ran before the UIDocument had a
        // root element.
        if (!built) Build();
        if (overlay != null) overlay.style.display = on ? DisplayStyle.Flex : DisplayStyle.None;
        if (hitLayer != null) hitLayer.style.display = on ? DisplayStyle.Flex : DisplayStyle.None;
        if (on) { SyncLength(); Repaint(); }
    }

    public void SetUnitsPerMetre(float value)
    {
        float clamped = Mathf.Clamp(value, min, max);
        // Returning early on no change keeps OnScaleChanged from firing on every pointer move that
        // does not change the value.
        if (Mathf.Approximately(clamped, unitsPerMetre)) return;
        unitsPerMetre = clamped;
        if (OnScaleChanged != null) OnScaleChanged(unitsPerMetre);
        Repaint();
    }

    /// Back to 1 model unit = 1 metre.
    public void ResetScale()
    {
        SetUnitsPerMetre(1f);
    }

    void LateUpdate()
    {
        if (!Visible || !built) return;
        // Camera/viewport/model may move between frames, so track the derived scale (cheap).
        if (SyncLength()) Repaint();
    }

    /// Recompute pixelsPerUnit / stickPixels; returns true when they changed.
    bool SyncLength()
    {
        float ppu = ComputePixelsPerUnit();
        // The negated test also rejects NaN, so a scale that cannot be measured leaves the last
        // length as it was.
        if (!(ppu > 0f)) return false;
        // Like the drag clamp, this floor keeps a tiny scale visible; then the drawn length is
        // longer than unitsPerMetre really implies.
        float sp = Mathf.Max(minStickPixels, unitsPerMetre * ppu);
        // Only reports a change when either value moved, so LateUpdate does not repaint every
        // frame while nothing moves.
        if (Mathf.Approximately(ppu, pixelsPerUnit) && Mathf.Approximately(sp, stickPixels)) return false;
        pixelsPerUnit = ppu;
        stickPixels = sp;
        return true;
    }

    /// <summary>
    /// Panel pixels per world unit at the model's depth: the screen measure scaled by the panel's
    /// height relative to the screen height.
    /// </summary>
    public float ComputePixelsPerUnit()
    {
        float screenPpu = ComputeScreenPixelsPerUnit();
        if (!(screenPpu > 0f)) return 0f;
        VisualElement root = uiDocument != null ? uiDocument.rootVisualElement : null;
        if (root == null || root.panel == null) return 0f;
        float panelH = root.resolvedStyle.height;
        if (!(panelH > 0f)) return 0f;
        if (Screen.height <= 0) return 0f;
        // Converts screen pixels to panel pixels, e.g. a 1080 px screen with a 540 px panel halves
        // the measure.
        float ySF = panelH / Screen.height;
        return screenPpu * ySF;
    }

    /// <summary>
    /// Screen pixels per world unit: from the orthographic size, or for a perspective camera from the
    /// field of view at the model's depth.
    /// </summary>
    public float ComputeScreenPixelsPerUnit()
    {
        Camera cam = ResolveCamera();
        if (cam == null) return 0f;
        if (Screen.height <= 0) return 0f;

        if (cam.orthographic)
        {
            if (!(cam.orthographicSize > 0f)) return 0f;
            // An orthographic camera shows 2 * orthographicSize units over the screen height, e.g.
            // size 5 on 1000 px gives 100 px per unit.
            return Screen.height / (2f * cam.orthographicSize);
        }
        float depth = ModelDepth(cam);
        // A model behind the camera or at its position gives a depth of zero or less, and no scale
        // is derived.
        if (!(depth > 0f)) return 0f;
        // Half the visible height at that depth, e.g. depth 10 and a 60 degree field of view gives
        // about 5.77 units.
        float halfH = depth * Mathf.Tan(cam.fieldOfView * 0.5f * Mathf.Deg2Rad);
        if (!(halfH > 0f)) return 0f;
        return Screen.height / (2f * halfH);
    }

    /// <summary>Depth of the drawn model's centre along the camera's forward axis (0 if nothing is drawn).</summary>
    float ModelDepth(Camera cam)
    {
        Bounds b;
        if (!ModelBounds(out b)) return 0f;
        return Vector3.Dot(b.center - cam.transform.position, cam.transform.forward);
    }

    /// <summary>Union bounds of every renderer among the collected paint targets. False if nothing is drawn.</summary>
    public bool ModelBounds(out Bounds bounds)
    {
        bounds = default(Bounds);
        var targets = PaintDiagnosisTargets.Collect(paintEngine, modelImporter);
        if (targets == null || targets.Count == 0) return false;
        // Becomes true once the first valid renderer seeds the bounds; a default Bounds would
        // wrongly encapsulate the origin.
        bool first = false;
        for (int i = 0; i < targets.Count; i++)
        {
            var tt = targets[i];
            if (tt == null || tt.renderer == null) continue;
            if (!first) { bounds = tt.renderer.bounds; first = true; }
            else bounds.Encapsulate(tt.renderer.bounds);
        }
        return first;
    }

    Camera ResolveCamera()
    {
        if (targetCamera != null) return targetCamera;
        // The result is cached, so a later change of main camera is not picked up once this field
        // is set.
        targetCamera = Camera.main;
        return targetCamera;
    }

    // ---------------- build / layout ----------------

    void Build()
    {
        if (built) return;
        if (uiDocument == null) uiDocument = FindObjectOfType<UIDocument>(true);
        if (uiDocument == null || uiDocument.rootVisualElement == null) return;

        VisualElement root = uiDocument.rootVisualElement;
        // Draw inside the viewport overlay / app content box when present.
        VisualElement parent = root.Q("viewport-overlay") ?? root.Q("app") ?? root;

        overlay = new VisualElement();
        overlay.name = "ideal-texel-ruler-draw";
        overlay.pickingMode = PickingMode.Ignore;
        overlay.style.position = Position.Absolute;
        overlay.style.left = 0f;
        overlay.style.top = 0f;
        overlay.style.right = 0f;
        overlay.style.bottom = 0f;
        overlay.generateVisualContent += OnGenerateVisualContent;
        parent.Add(overlay);

        hitLayer = new VisualElement();
        hitLayer.name = "ideal-texel-ruler-grip";
        hitLayer.style.position = Position.Absolute;
        hitLayer.style.width = stickWidth + 40f;
        hitLayer.style.height = 200f;
        hitLayer.RegisterCallback<PointerDownEvent>(OnPointerDown, TrickleDown.NoTrickleDown);
        hitLayer.RegisterCallback<PointerMoveEvent>(OnPointerMove, TrickleDown.NoTrickleDown);
        hitLayer.RegisterCallback<PointerUpEvent>(OnPointerUp, TrickleDown.NoTrickleDown);
        hitLayer.tooltip = "Ruler: this is ONE METRE. Drag either end until it matches a meter on the model; drag the middle to move it. The model scale updates as you drag.";
        parent.Add(hitLayer);

        capShadow = new Label("1m");
        capShadow.pickingMode = PickingMode.Ignore;
        capShadow.style.position = Position.Absolute;
        capShadow.style.unityFontStyleAndWeight = FontStyle.Bold;
        capShadow.style.fontSize = 13f;
        capShadow.style.color = stickShadow;
        capShadow.style.width = 48f;
        capShadow.style.height = 18f;
        overlay.Add(capShadow);

        capLabel = new Label("1m");
        capLabel.pickingMode = PickingMode.Ignore;
        capLabel.style.position = Position.Absolute;
        capLabel.style.unityTextAlign = TextAnchor.MiddleLeft;
        capLabel.style.unityFontStyleAndWeight = FontStyle.Bold;
        capLabel.style.fontSize = 13f;
        capLabel.style.color = stickColor;
        capLabel.style.width = 48f;
        capLabel.style.height = 18f;
        overlay.Add(capLabel);

        built = true;
    }

    void Repaint()
    {
        if (!built) return;
        PlaceStick();
        if (overlay != null) overlay.MarkDirtyRepaint();
    }

    void PlaceStick()
    {
        VisualElement parent = overlay != null ? overlay.parent : null;
        if (parent == null) return;
        float pw = parent.resolvedStyle.width;
        float ph = parent.resolvedStyle.height;
        if (!(pw > 0f) || !(ph > 0f)) return;
        float len = stickPixels;
        if (!(len > 0f)) return;

        // The first placement, put 30% across and 80% down the parent; after that the user's
        // position is kept.
        if (stickX < 0f) stickX = pw * 0.3f;
        if (stickBottomY < 0f) stickBottomY = ph * 0.8f;

        // Keeps the line at least 24 px from each side; on a parent narrower than 48 px it sits at
        // 24.
        stickX = Mathf.Clamp(stickX, 24f, Mathf.Max(24f, pw - 24f));
        float bottomMax = ph - 12f;
        float topMin = len + 30f;
        // If the parent is too short to fit the whole ruler plus its top margin, only the bottom
        // limit is applied, so the top end may go above the panel instead of the range clamp
        // inverting.
        stickBottomY = topMin <= bottomMax ? Mathf.Clamp(stickBottomY, topMin, bottomMax) : Mathf.Min(stickBottomY, bottomMax);

        float grabWidth = stickWidth + 40f;
        hitLayer.style.left = stickX - grabWidth * 0.5f;
        // The grip starts half a grab band above the top end and spans the length plus one band,
        // so each end sits grabHeight/2 inside it; OnPointerDown relies on this layout.
        hitLayer.style.top = stickBottomY - len - grabHeight * 0.5f;
        hitLayer.style.width = grabWidth;
        hitLayer.style.height = len + grabHeight;

        // "1m" caption beside the line, on the outer side.
        bool stickOnLeftHalf = stickX <= pw * 0.5f;
        float capW = capLabel.resolvedStyle.width > 0f ? capLabel.resolvedStyle.width : 48f;
        // The caption goes on the side of the line nearer the panel edge, 8 px beyond the end cap.
        float capX = stickOnLeftHalf ? stickX - stickWidth * 0.5f - 8f - capW : stickX + stickWidth * 0.5f + 8f;
        float capY = stickBottomY - len - 4f;
        TextAnchor anchor = stickOnLeftHalf ? TextAnchor.MiddleRight : TextAnchor.MiddleLeft;
        capLabel.style.left = capX;
        capLabel.style.top = capY;
        capLabel.style.unityTextAlign = anchor;
        capShadow.style.left = capX + shadowOffset;
        capShadow.style.top = capY + shadowOffset;
        capShadow.style.unityTextAlign = anchor;
    }

    // ---------------- drawing ----------------

    void OnGenerateVisualContent(MeshGenerationContext ctx)
    {
        // Visibility is also checked at draw time, because the overlay can repaint while hidden.
        if (!Visible) return;
        float len = stickPixels;
        float x = stickX;
        float bottom = stickBottomY;
        float top = bottom - len;
        if (!(len > 0f)) return;

        Painter2D p = ctx.painter2D;
        p.lineCap = LineCap.Butt;
        p.lineJoin = LineJoin.Miter;

        // The shadow is drawn first so the coloured ruler is painted over it.
        DrawStick(p, x + shadowOffset, top + shadowOffset, bottom + shadowOffset, len, stickShadow);
        DrawStick(p, x, top, bottom, len, stickColor);
    }

    void DrawStick(Painter2D p, float x, float top, float bottom, float len, Color color)
    {
        p.strokeColor = color;
        p.lineWidth = lineWidth;

        // Spine.
        p.BeginPath();
        p.MoveTo(new Vector2(x, top));
        p.LineTo(new Vector2(x, bottom));
        p.Stroke();

        // Wide end caps - the grabbable handles.
        float hw = stickWidth * 0.5f;
        p.lineWidth = lineWidth + 1f;
        p.BeginPath();
        p.MoveTo(new Vector2(x - hw, top));
        p.LineTo(new Vector2(x + hw, top));
        p.MoveTo(new Vector2(x - hw, bottom));
        p.LineTo(new Vector2(x + hw, bottom));
        p.Stroke();

        // Mid rung and quarter rungs.
        p.lineWidth = lineWidth;
        float mid = bottom - len * 0.5f;
        float rung = hw * 0.75f;
        p.BeginPath();
        p.MoveTo(new Vector2(x - rung, mid));
        p.LineTo(new Vector2(x + rung, mid));
        p.Stroke();

        float smallRung = hw * 0.55f;
        p.lineWidth = Mathf.Max(1f, lineWidth - 0.5f);
        p.BeginPath();
        // Draws k = 1 and 3 only: the quarter and three-quarter rungs. The half is drawn above
        // with a longer rung.
        for (int k = 1; k <= 3; k += 2)
        {
            float ry = bottom - len * (k * 0.25f);
            p.MoveTo(new Vector2(x - smallRung, ry));
            p.LineTo(new Vector2(x + smallRung, ry));
        }
        p.Stroke();
    }

    // ---------------- input ----------------

    void OnPointerDown(PointerDownEvent e)
    {
        if (!Visible) return;
        float len = stickPixels;
        Vector2 p = e.localPosition;
        float topY = grabHeight * 0.5f;                 // top end in the grip's local space
        float bottomY = grabHeight * 0.5f + len;        // bottom end in the grip's local space
        // Top is tested first, so on a very short ruler where both bands overlap, a press near the
        // middle grabs the top end rather than the bottom.
        if (Mathf.Abs(p.y - topY) <= grabHeight) grabbed = Grab.Top;
        else if (Mathf.Abs(p.y - bottomY) <= grabHeight) grabbed = Grab.Bottom;
        else grabbed = Grab.Body;

        grabStart = e.position;
        grabStartBottomY = stickBottomY;
        grabStartPixels = len;
        grabStartX = stickX;
        // Capture keeps move and up events coming to the grip when the pointer leaves its narrow
        // box mid-drag.
        PointerCaptureHelper.CapturePointer(hitLayer, e.pointerId);
        // Stops the press reaching the viewport, so grabbing the ruler does not also paint or
        // orbit the model.
        e.StopPropagation();
    }

    void OnPointerMove(PointerMoveEvent e)
    {
        if (grabbed == Grab.None) return;
        Vector2 delta = (Vector2)e.position - grabStart;
        if (grabbed == Grab.Body)
        {
            stickX = grabStartX + delta.x;
            stickBottomY = grabStartBottomY + delta.y;
            Repaint();
            e.StopPropagation();
            return;
        }

        float newPixels;
        if (grabbed == Grab.Bottom)
        {
            // Top end fixed -> dragging the bottom DOWN lengthens.
            newPixels = grabStartPixels + delta.y;
            // The bottom end moves with the pointer while the top stays put: the new top is
            // (bottom + dy) - (len + dy), the same as before.
            stickBottomY = grabStartBottomY + delta.y;
        }
        else
        {
            // Bottom end fixed -> dragging the top UP lengthens.
            newPixels = grabStartPixels - delta.y;
        }
        // This clamp keeps the drawn length at or above minStickPixels, so dragging past the other
        // end stops shrinking instead of flipping the ruler.
        newPixels = Mathf.Max(minStickPixels, newPixels);
        stickPixels = newPixels;
        // The scale follows the dragged length.
        if (pixelsPerUnit > 0f) SetUnitsPerMetre(newPixels / pixelsPerUnit);
        Repaint();
        e.StopPropagation();
    }

    void OnPointerUp(PointerUpEvent e)
    {
        // Ignores ups that were not preceded by a press on the grip.
        if (grabbed == Grab.None) return;
        grabbed = Grab.None;
        if (PointerCaptureHelper.HasPointerCapture(hitLayer, e.pointerId))
            PointerCaptureHelper.ReleasePointer(hitLayer, e.pointerId);
        e.StopPropagation();
    }
}
