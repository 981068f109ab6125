using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// The vertical model-height stick, drawn beside the model.
///
/// It draws in the perspective the camera already has. Its geometry is the model's bounds
/// projected straight through the Unity camera. There is no world drawing, no depth test,
/// no shader - just black and yellow lines overlaid on the screen, which is exactly what a
/// ruler reads as.
///
/// Geometry comes from IdealTexelRulerOverlay.ModelBounds().
/// </summary>
public class IdealTexelHeightRulerOverlay : MonoBehaviour
{
    public UIDocument uiDocument;
    public Camera targetCamera;

    /// <summary>
    /// Supplies the model's bounds and, when no camera is assigned here, the camera.
    /// </summary>
    public IdealTexelRulerOverlay ruler;

    public float heightMetres = 1f;
    public float stickWidth = 18f;
    public float lineWidth = 2f;
    public Color stickColor = new Color(0.98f, 0.86f, 0.25f, 1f);
    public Color stickShadow = new Color(0f, 0f, 0f, 0.85f);
    public float shadowOffset = 2f;

    /// <summary>
    /// Pixels between the stick and the leftmost projected model edge.
    ///
    /// Deliberately NOT centred on the model: the model is the thing being measured and a
    /// stick over its chest would fight it.
    /// </summary>
    public float leftGap = 26f;

    /// <summary>
    /// Margin kept between the stick and the overlay's left and right edges.
    /// </summary>
    public float edgeMargin = 20f;

    /// <summary>Below this on-screen height the stick is not drawn - it would just be noise.</summary>
    public float minStickPixels = 24f;

    public bool Visible { get; private set; }

    public void Initialize(UIDocument doc)
    {
        uiDocument = doc;
        if (ruler == null) ruler = FindObjectOfType<IdealTexelRulerOverlay>(true);
        Build();
        SetVisible(false);
    }

    public void SetVisible(bool on)
    {
        Visible = on;
        if (!built) Build();

        if (overlay != null) overlay.style.display = on ? DisplayStyle.Flex : DisplayStyle.None;
        // Deferred with schedule so the first repaint runs after the overlay is displayed and has
        // a resolved layout.
        if (on && overlay != null) overlay.schedule.Execute(Repaint);
    }

    /// <summary>The model's world height, or 0 when there is no model to measure.</summary>
    public float ModelHeightWorldUnits()
    {
        if (ruler == null) ruler = FindObjectOfType<IdealTexelRulerOverlay>(true);
        if (ruler == null) return 0f;

        Bounds bounds;
        if (!ruler.ModelBounds(out bounds)) return 0f;
        return bounds.size.y;
    }

    // ------------------------------------------------------------------ lifecycle

    private void LateUpdate()
    {
        // The ruler redoes its projection every frame, so a ruler someone leaves ON while
        // flying around stays against the model. Gated on Visible so it costs nothing at all
        // while the tool is off.
        if (!Visible || !built) return;
        Repaint();
    }

    // ------------------------------------------------------------------ overlay construction

    private void Build()
    {
        if (built) return;
        if (uiDocument == null) uiDocument = FindObjectOfType<UIDocument>(true);
        // If the document is not ready, the build is left undone; SetVisible retries it while
        // built is still false.
        if (uiDocument == null || uiDocument.rootVisualElement == null) return;

        VisualElement root = uiDocument.rootVisualElement;
        // The overlay falls back from "viewport-overlay" to "app" to the root, so it always has a
        // parent once the document exists.
        VisualElement viewport = root.Q<VisualElement>("viewport-overlay") ?? root.Q<VisualElement>("app") ?? root;

        overlay = new VisualElement();
        overlay.name = "ideal-texel-height-ruler-draw";
        // Ignoring picking lets clicks pass through the full-size overlay to the UI and viewport
        // beneath it.
        overlay.pickingMode = PickingMode.Ignore;
        overlay.style.position = Position.Absolute;
        overlay.style.left = 0;
        overlay.style.top = 0;
        overlay.style.right = 0;
        overlay.style.bottom = 0;
        overlay.generateVisualContent += OnGenerateVisualContent;
        viewport.Add(overlay);

        // The caption is a LABEL rather than more vector strokes, with a shadow label under it.
        capShadow = MakeCaption(stickShadow);
        overlay.Add(capShadow);
        capLabel = MakeCaption(stickColor);
        overlay.Add(capLabel);

        built = true;
    }

    private Label MakeCaption(Color color)
    {
        return new Label("")
        {
            pickingMode = PickingMode.Ignore,
            style =
            {
                position = Position.Absolute,
                unityFontStyleAndWeight = FontStyle.Bold,
                fontSize = 13,
                color = color,
                width = 72,
                height = 18,
                unityTextAlign = TextAnchor.MiddleRight
            }
        };
    }

    private bool built;
    private VisualElement overlay;
    private Label capLabel;
    private Label capShadow;

    // ------------------------------------------------------------------ repaint + layout

    private void Repaint()
    {
        if (!built) return;

        // Geometry is computed first because PlaceCaption and the draw callback both read
        // geometryValid and the stored positions.
        geometryValid = ComputeGeometry();
        PlaceCaption();
        if (overlay != null) overlay.MarkDirtyRepaint();
    }

    /// <summary>
    /// Projects the model's bounds and derives the stick's overlay-local position.
    ///
    /// Vertical placement comes from the model's TRUE top and bottom, which is the whole
    /// point of this tool. Horizontal placement is the screen-space x of the model's own
    /// LEFT edge - not its centre - so the stick is free-standing beside the model rather
    /// than running through it.
    /// </summary>
    private bool ComputeGeometry()
    {
        Camera cam = ResolveCamera();
        if (cam == null) return false;

        if (ruler == null) ruler = FindObjectOfType<IdealTexelRulerOverlay>(true);
        if (ruler == null) return false;

        Bounds bounds;
        if (!ruler.ModelBounds(out bounds)) return false;

        var panel = uiDocument != null ? uiDocument.rootVisualElement : null;
        if (panel == null || overlay == null) return false;
        if (Screen.height <= 0) return false;

        float panelHeight = panel.resolvedStyle.height;
        if (!(panelHeight > 0f)) return false;
        // Panel units per screen pixel. On a 1080-pixel screen with a 540-unit-tall root, this is
        // 0.5, so a projected point at screen y 400 lands 340 units down the panel before the
        // overlay's own offset is taken off.
        float overlayScale = panelHeight / Screen.height;
        Rect overlayRect = overlay.worldBound;

        Vector3 topW = new Vector3(bounds.center.x, bounds.max.y, bounds.center.z);
        Vector3 bottomW = new Vector3(bounds.center.x, bounds.min.y, bounds.center.z);

        Vector3 topS = cam.WorldToScreenPoint(topW);
        Vector3 bottomS = cam.WorldToScreenPoint(bottomW);

        // A point behind the camera projects to a mirrored position. The stick needs both ends in
        // front of the camera, or it is not drawn.
        if (topS.z <= 0f || bottomS.z <= 0f) return false;

        // Screen space counts y up from the bottom and the panel counts it down from the top, so y
        // is flipped before scaling. overlayRect.y is then taken off so the result is local to the
        // overlay.
        float topOverlay = (Screen.height - topS.y) * overlayScale - overlayRect.y;
        float bottomOverlay = (Screen.height - bottomS.y) * overlayScale - overlayRect.y;
        // The projected top can land below the projected bottom, for example with the camera under
        // the model, so the pair is swapped to keep topOverlay as the smaller value.
        if (topOverlay > bottomOverlay) (topOverlay, bottomOverlay) = (bottomOverlay, topOverlay);

        if (bottomOverlay - topOverlay < minStickPixels) return false;

        // Corners behind the camera (negative z) project BACKWARDS and must not contribute.
        float leftScreenX = float.MaxValue;
        bool anyVisible = false;
        // Bit 0, 1 and 2 of corner choose min or max on x, y and z, so the loop covers all eight
        // corners of the box exactly once.
        for (int corner = 0; corner < 8; corner++)
        {
            Vector3 worldCorner = new Vector3(
                (corner & 1) == 0 ? bounds.min.x : bounds.max.x,
                (corner & 2) == 0 ? bounds.min.y : bounds.max.y,
                (corner & 4) == 0 ? bounds.min.z : bounds.max.z);

            Vector3 projected = cam.WorldToScreenPoint(worldCorner);
            if (projected.z <= 0f) continue;

            anyVisible = true;
            if (projected.x < leftScreenX) leftScreenX = projected.x;
        }
        // When every corner is behind the camera, leftScreenX is still float.MaxValue and there is
        // no edge to stand the stick against.
        if (!anyVisible) return false;

        // The stick sits leftGap panel units to the left of the model's leftmost projected corner,
        // in overlay-local coordinates.
        float stickX = leftScreenX * overlayScale - overlayRect.x - leftGap;

        // Clamped in x too: zoomed far in, the model's projected left edge can land arbitrarily
        // far off screen and a stick stranded out there would just be a confusing line in the
        // middle of nowhere rather than a ruler.
        float panelWidth = overlay.resolvedStyle.width;
        if (panelWidth > 0f)
        {
            // The Max keeps the upper bound at least edgeMargin, so Clamp still gets min <= max on
            // an overlay narrower than two margins.
            stickX = Mathf.Clamp(stickX, edgeMargin, Mathf.Max(edgeMargin, panelWidth - edgeMargin));
        }
        else
        {
            // Before layout has resolved a width, only the left margin can be enforced.
            stickX = Mathf.Max(edgeMargin, stickX);
        }

        geometryStickX = stickX;
        geometryTopY = topOverlay;
        geometryBottomY = bottomOverlay;
        return true;
    }

    private bool geometryValid;
    private float geometryStickX, geometryTopY, geometryBottomY;

    private void PlaceCaption()
    {
        if (capLabel == null || capShadow == null) return;

        if (!geometryValid)
        {
            capLabel.style.display = DisplayStyle.None;
            capShadow.style.display = DisplayStyle.None;
            return;
        }

        capLabel.style.display = DisplayStyle.Flex;
        capShadow.style.display = DisplayStyle.Flex;

        // The caption shows heightMetres, not the measured bounds height; 1 formats as "1.0m".
        string text = FormatHeight(heightMetres);
        capLabel.text = text;
        capShadow.text = text;

        float w = capLabel.resolvedStyle.width > 0f ? capLabel.resolvedStyle.width : 72f;
        // The caption goes to the left of the stick: half the stick's width, an 8-unit gap, then
        // the label's width. 72 matches the width set in MakeCaption and is used until layout
        // resolves one.
        float captionLeft = geometryStickX - stickWidth * 0.5f - 8f - w;
        // 9 is half the caption's 18-unit height, so the text is centred on the stick's midpoint.
        float captionTop = (geometryTopY + geometryBottomY) * 0.5f - 9f;
        TextAnchor anchor = TextAnchor.MiddleRight;

        // If there is no room on the left, the caption moves to the stick's right side and aligns
        // left so it reads outward from the stick.
        if (captionLeft < 0f)
        {
            captionLeft = geometryStickX + stickWidth * 0.5f + 8f;
            anchor = TextAnchor.MiddleLeft;
        }

        capLabel.style.left = captionLeft;
        capLabel.style.top = captionTop;
        capLabel.style.unityTextAlign = anchor;

        capShadow.style.left = captionLeft + shadowOffset;
        capShadow.style.top = captionTop + shadowOffset;
        capShadow.style.unityTextAlign = anchor;
    }

    public static string FormatHeight(float metres)
    {
        return metres.ToString("0.0") + "m";
    }

    private Camera ResolveCamera()
    {
        if (targetCamera != null) return targetCamera;

        // The resolved camera is cached in targetCamera, so once one is found, later ruler or
        // Camera.main changes are not picked up.
        if (ruler != null && ruler.targetCamera != null) targetCamera = ruler.targetCamera;
        if (targetCamera == null) targetCamera = Camera.main;
        return targetCamera;
    }

    // ------------------------------------------------------------------ drawing

    private void OnGenerateVisualContent(MeshGenerationContext ctx)
    {
        // This is checked again here because MarkDirtyRepaint can fire after the stick is hidden
        // or the geometry has failed.
        if (!Visible || !geometryValid) return;

        Painter2D p = ctx.painter2D;
        p.lineCap = LineCap.Butt;
        p.lineJoin = LineJoin.Miter;

        // The shadow is drawn first so the coloured stick paints over it.
        DrawStick(p, geometryStickX + shadowOffset, geometryTopY + shadowOffset,
            geometryBottomY + shadowOffset, stickShadow);
        DrawStick(p, geometryStickX, geometryTopY, geometryBottomY, stickColor);
    }

    private void DrawStick(Painter2D p, float x, float top, float bottom, Color color)
    {
        p.strokeColor = color;
        p.lineWidth = lineWidth;

        // The shaft.
        p.BeginPath();
        p.MoveTo(new Vector2(x, top));
        p.LineTo(new Vector2(x, bottom));
        p.Stroke();

        // The end caps, slightly wider than the shaft so the height reads at a glance.
        float cap = stickWidth * 0.5f;
        p.lineWidth = lineWidth + 1f;
        p.BeginPath();
        p.MoveTo(new Vector2(x - cap, top));
        p.LineTo(new Vector2(x + cap, top));
        p.MoveTo(new Vector2(x - cap, bottom));
        p.LineTo(new Vector2(x + cap, bottom));
        p.Stroke();
    }
}
