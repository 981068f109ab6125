/*
 * Lets the user paint a straight line on the model by pressing, dragging and releasing the
 * pointer, with a thin UI Toolkit bar as a preview. Update runs a per-frame state machine. A press
 * counts only if it began this frame off the UI and outside the orbit camera's magic area.
 * Dragging tracks the end point, snapped to 45 degrees while Shift is held, and release stamps the
 * line. Stamping goes to the decal brush when one is found; otherwise dabs are raycast along the
 * segment, each drawn on the paint manager for the hit submesh, and each touched manager is
 * finished and rendered once. Initialize must run first for the preview bar to exist.
 */
using UnityEngine;
using UnityEngine.UIElements;
using XDPaint;
using XDPaint.Core;
using XDPaint.Tools.Raycast.Data;
using XDPaint.Controllers.InputData;
using System.Collections.Generic;

public class LineToolController : MonoBehaviour
{
    [Tooltip("Screen-space distance in pixels between successive dabs along the line. Smaller = smoother, more dabs (more procedural work).")]
    public float dabSpacingPixels = 8f;

    /// <summary>
    /// Read only when a decal brush does the stamping, where it is passed to
    /// StampScreenLineByDensity; the fallback dab loop uses dabSpacingPixels instead.
    /// </summary>
    [Tooltip("1 = continuous paint on every dab. Higher values step dabs apart along the line and scale the brush to match the spacing (like other tools' dot density).")]
    public float dotDensity = 1f;

    /// <summary>
    /// Caps stampSteps, and the loop is inclusive of both ends, so the fallback path places at most
    /// maxDabs + 1 dabs.
    /// </summary>
    [Tooltip("Hard cap on dabs per stroke so a long drawn line cannot stall the frame.")]
    public int maxDabs = 2048;

    public PaintEngine paintEngine;
    public AppManager appManager;
    public PaintInputBlocker paintInputBlocker;
    public UIThemeController theme;
    public DecalBrushController decalBrush;
    public OrbitCamera orbitCamera;
    public BrushRotationSolver brushRotationSolver;

    private UIDocument uiDocument;
    private VisualElement preview;
    private Camera mainCam;

    private bool active;
    private bool dragging;
    /// <summary>
    /// pressSeen is set only on the frame a press begins, so a press already held when the tool
    /// turns on, or held through CancelDrag, never starts a line. pressOwned records whether that
    /// press began off the UI and outside the magic area. Both reset on release.
    /// </summary>
    private bool pressSeen;
    private bool pressOwned;
    /// <summary>
    /// Unity screen pixels with origin at bottom-left; they are exposed read-only through the
    /// properties below.
    /// </summary>
    private Vector2 startScreen;
    private Vector2 endScreen;

    public bool IsActive => active;
    public bool LineDragging => dragging;
    public Vector2 LineStartScreen => startScreen;
    public Vector2 LineEndScreen => endScreen;


    /// <summary>
    /// The preview bar is built only if doc has a root element here, so UpdatePreview and
    /// HidePreview do nothing when Initialize got no usable document.
    /// </summary>
    public void Initialize(UIDocument doc, PaintEngine engine, AppManager app, PaintInputBlocker blocker)
    {
        uiDocument = doc;
        paintEngine = engine;
        appManager = app;
        paintInputBlocker = blocker;
        if (theme == null) theme = FindObjectOfType<UIThemeController>(true);
        CreatePreview();
    }

    /// <summary>
    /// Turning on tells the input blocker and decal brush that this tool owns the hover preview and
    /// switches the engine to the Brush tool. Turning off drops any drag without stamping and
    /// removes the ghost.
    /// </summary>
    public void SetActive(bool on)
    {
        active = on;
        if (paintInputBlocker != null) paintInputBlocker.lineToolActive = on;
        EnsureDecalBrush();
        if (decalBrush != null)
            decalBrush.externalPreviewOwner = on;
        if (on)
        {
            if (paintEngine != null) paintEngine.SetTool(PaintTool.Brush);
        }
        else
        {
            CancelDrag();
            ClearHoverGhost();
        }
    }

    private void EnsureDecalBrush()
    {
        if (decalBrush == null)
            decalBrush = FindObjectOfType<DecalBrushController>(true);
    }

    private void ShowHoverGhost(Vector2 screenPos)
    {
        EnsureDecalBrush();
        if (decalBrush != null)
            decalBrush.ShowExternalHoverPreview(screenPos);
    }

    private void ClearHoverGhost()
    {
        if (decalBrush != null)
            decalBrush.ClearExternalPreview();
    }

    /// <summary>
    /// Each guard below aborts an in-progress drag without stamping, so a line is stamped only when
    /// the pointer is released while every condition still holds.
    /// </summary>
    private void Update()
    {
        if (!active) return;

        if (paintInputBlocker != null && paintInputBlocker.ToolsDormant)
        {
            CancelDrag();
            ClearHoverGhost();
            return;
        }
        if (appManager == null || appManager.currentState != AppManager.AppState.Painting || paintEngine == null || !paintEngine.isPainting)
        {
            CancelDrag();
            ClearHoverGhost();
            return;
        }
        if (orbitCamera != null)
        {
            if (orbitCamera.isRotating || orbitCamera.isRecentering || orbitCamera.paintSuppressedByNav)
            {
                CancelDrag();
                ClearHoverGhost();
                return;
            }
        }

        // With no pointer device the method returns without cancelling, so drag state survives
        // until a device reports again.
        if (!PointerInput.HasDevice()) return;
        Vector2 pos = PointerInput.Position();
        bool pressed = PointerInput.IsPressed();
        bool shift = IsShiftHeld();

        // Ownership is decided once, on the press frame; moving onto the UI later in the same
        // press does not revoke it.
        if (!pressed)
        {
            pressSeen = false;
            pressOwned = false;
        }
        else if (PointerInput.WasPressedThisFrame())
        {
            pressSeen = true;
            pressOwned = !IsPointerOverUI(pos)
                         && !(orbitCamera != null && orbitCamera.IsInMagicArea(pos));
        }

        // Four cases: start on an owned press, extend while held, stamp on release, and otherwise
        // show the brush hover ghost.
        if (pressed && !dragging)
        {
            if (!pressSeen || !pressOwned) return;
            ClearHoverGhost();
            dragging = true;
            startScreen = pos;
            endScreen = pos;
            UpdatePreview(startScreen, startScreen);
        }
        else if (pressed && dragging)
        {
            Vector2 snappedEnd = SnapEnd(startScreen, pos, shift);
            endScreen = snappedEnd;
            UpdatePreview(startScreen, snappedEnd);
        }
        else if (!pressed && dragging)
        {
            // The release uses the pointer position of this frame, which can differ from the last
            // previewed end.
            Vector2 snappedEnd = SnapEnd(startScreen, pos, shift);
            endScreen = snappedEnd;
            dragging = false;
            HidePreview();
            StampLine(startScreen, snappedEnd);
        }
        else
        {
            ShowHoverGhost(pos);
        }
    }

    private void CancelDrag()
    {
        dragging = false;
        HidePreview();
        pressSeen = false;
        pressOwned = false;
    }

    /// <summary>
    /// At least one initialized paint manager is required even when the decal brush does the
    /// stamping.
    /// </summary>
    private void StampLine(Vector2 start, Vector2 end)
    {
        if (paintEngine == null) return;
        PaintManager first = FirstInitializedPM();
        if (first == null) return;

        if (decalBrush == null)
            decalBrush = FindObjectOfType<DecalBrushController>(true);
        if (decalBrush != null)
        {
            decalBrush.StampScreenLineByDensity(start, end, dotDensity);
            return;
        }

        // Example for the fallback path: dist 100 px and spacing 8 gives ceil(12.5) = 13 steps, so
        // 14 dabs at t = 0, 1/13, …, 1. Spacing is clamped to 0.5 px to keep the division finite,
        // and a line under 1 px gets a single dab.
        float dist = Vector2.Distance(start, end);
        HashSet<PaintManager> touched = new HashSet<PaintManager>();

        if (dist < 1f)
        {
            DabAt(start, touched);
        }
        else
        {
            int stampSteps = Mathf.Min(maxDabs,
                Mathf.Max(1, Mathf.CeilToInt(dist / Mathf.Max(0.5f, dabSpacingPixels))));
            for (int i = 0; i <= stampSteps; i++)
            {
                float t = (float)i / stampSteps;
                Vector2 point = Vector2.Lerp(start, end, t);
                DabAt(point, touched);
            }
        }

        // The set holds each manager once, so FinishPainting and Render run once per manager after
        // all dabs rather than once per dab.
        foreach (PaintManager pm in touched)
        {
            if (pm == null || !pm.Initialized || pm.PaintObject == null) continue;
            pm.PaintObject.FinishPainting();
            pm.Render();
        }
    }

    /// <summary>
    /// The hit comes from the main camera's cursor ray against the paint raycast mask. The first
    /// manager's GetRay supplies the ray recorded in InputData, and the hit's UV picks the texel.
    /// Returns false when nothing paintable is under the point.
    /// </summary>
    private bool DabAt(Vector2 screenPoint, HashSet<PaintManager> touched)
    {
        PaintManager first = FirstInitializedPM();
        if (first == null) return false;
        if (mainCam == null) mainCam = Camera.main;
        if (mainCam == null) return false;

        Vector3 sp = new Vector3(screenPoint.x, screenPoint.y, 0f);
        Ray paintRay = first.GetRay(sp);
        Ray cursorRay = mainCam.ScreenPointToRay(sp);

        RaycastHit hit;
        bool hitSomething = paintEngine != null
            ? paintEngine.PaintRaycast(cursorRay, float.PositiveInfinity, OrientationGizmo.PaintRaycastMask(), out hit)
            : Physics.Raycast(cursorRay, out hit, float.PositiveInfinity, OrientationGizmo.PaintRaycastMask());
        if (!hitSomething) return false;
        // Unity reports -1 here for colliders that are not mesh colliders, so there is no triangle
        // to map to a submesh.
        if (hit.triangleIndex < 0) return false;

        PaintManager target = ResolvePaintManager(hit);
        if (target == null || !target.Initialized || target.PaintObject == null) return false;

        if (brushRotationSolver == null)
            brushRotationSolver = FindObjectOfType<BrushRotationSolver>(true);
        // The brush orientation is solved again for each dab, so it can follow the surface along
        // the line.
        if (brushRotationSolver != null)
            brushRotationSolver.SolveAndApplyForScreenPoint(screenPoint);

        RaycastData data = new RaycastData(null) { UVHit = hit.textureCoord };
        InputData input = new InputData(paintRay, sp, 1f, InputSource.Mouse, 0);
        target.PaintObject.DrawPoint(input, data);
        touched.Add(target);
        return true;
    }

    /// <summary>
    /// Prefers the manager on the hit object whose SubMesh matches the hit triangle, and otherwise
    /// takes the first initialized manager on that object. For example, with managers on submeshes
    /// 0 and 1 and a hit in submesh 1, the second is chosen. Returns null when the engine reports
    /// that manager as blocked.
    /// </summary>
    private PaintManager ResolvePaintManager(RaycastHit hit)
    {
        if (paintEngine == null) return null;
        GameObject hitObject = hit.collider != null ? hit.collider.gameObject : null;
        if (hitObject == null) return null;

        Mesh mesh = GetHitMesh(hit);
        int submesh = mesh != null ? SubMeshFromTriangle(mesh, hit.triangleIndex) : 0;

        PaintManager fallback = null;
        PaintManager best = null;
        foreach (PaintManager m in paintEngine.activePaintManagers)
        {
            if (m == null || !m.Initialized || m.gameObject != hitObject) continue;
            if (m.SubMesh == submesh) { best = m; break; }
            if (fallback == null) fallback = m;
        }
        if (best == null) best = fallback;
        if (paintEngine.IsPaintBlocked(best)) return null;
        return best;
    }

    /// <summary>
    /// The mesh is looked up on the mesh collider first, then on a MeshFilter, then on a
    /// SkinnedMeshRenderer on the collider's object.
    /// </summary>
    private static Mesh GetHitMesh(RaycastHit hit)
    {
        if (hit.collider == null) return null;
        MeshCollider mc = hit.collider as MeshCollider;
        if (mc != null && mc.sharedMesh != null) return mc.sharedMesh;
        MeshFilter mf = hit.collider.GetComponent<MeshFilter>();
        if (mf != null && mf.sharedMesh != null) return mf.sharedMesh;
        SkinnedMeshRenderer skin = hit.collider.GetComponent<SkinnedMeshRenderer>();
        if (skin != null && skin.sharedMesh != null) return skin.sharedMesh;
        return null;
    }

    /// <summary>
    /// triangleIndex * 3 is the index-buffer position of the triangle's first index. Triangle 10
    /// gives 30, which falls in a submesh with indexStart 24 and indexCount 12 (24..35).
    /// Single-submesh meshes, and indices that match no range, give 0.
    /// </summary>
    private static int SubMeshFromTriangle(Mesh mesh, int triangleIndex)
    {
        if (mesh == null || mesh.subMeshCount <= 1) return 0;
        int firstIndex = triangleIndex * 3;
        for (int sm = 0; sm < mesh.subMeshCount; sm++)
        {
            var desc = mesh.GetSubMesh(sm);
            if (firstIndex >= desc.indexStart && firstIndex < desc.indexStart + desc.indexCount) return sm;
        }
        return 0;
    }

    private PaintManager FirstInitializedPM()
    {
        if (paintEngine == null) return null;
        foreach (PaintManager m in paintEngine.activePaintManagers)
            if (m != null && m.Initialized) return m;
        return null;
    }

    /// <summary>
    /// Rounds the drag direction to the nearest multiple of 45 degrees and keeps its length.
    /// Example: delta (10, 3) is about 16.7°, which rounds to 0°, so the end becomes start +
    /// (10.44, 0). Drags shorter than 0.001 px are returned unchanged.
    /// </summary>
    private static Vector2 SnapEnd(Vector2 start, Vector2 rawEnd, bool shift)
    {
        if (!shift) return rawEnd;
        Vector2 delta = rawEnd - start;
        float len = delta.magnitude;
        if (len < 0.001f) return rawEnd;
        float angle = Mathf.Atan2(delta.y, delta.x);
        float step = Mathf.PI / 4f;
        float snapped = Mathf.Round(angle / step) * step;
        return start + new Vector2(Mathf.Cos(snapped), Mathf.Sin(snapped)) * len;
    }

    /// <summary>
    /// Uses the Input System keyboard; with no keyboard, Shift is treated as released.
    /// </summary>
    private static bool IsShiftHeld()
    {
        var kb = UnityEngine.InputSystem.Keyboard.current;
        if (kb == null) return false;
        return kb.leftShiftKey.isPressed || kb.rightShiftKey.isPressed;
    }

    /// <summary>
    /// Screen y is flipped because panel space has its origin at the top-left. Any element the
    /// panel picks counts as UI, but the preview bar uses PickingMode.Ignore, so it never blocks a
    /// press.
    /// </summary>
    private bool IsPointerOverUI(Vector2 screenPos)
    {
        if (uiDocument == null || uiDocument.rootVisualElement == null) return false;
        IPanel panel = uiDocument.rootVisualElement.panel;
        if (panel == null) return false;
        Vector2 panelPos = RuntimePanelUtils.ScreenToPanel(panel, new Vector2(screenPos.x, Screen.height - screenPos.y));
        return panel.Pick(panelPos) != null;
    }

    /// <summary>
    /// A 2 px tall absolutely positioned bar with rounded corners, hidden until a drag starts.
    /// </summary>
    private void CreatePreview()
    {
        if (uiDocument == null || uiDocument.rootVisualElement == null) return;
        preview = new VisualElement();
        preview.name = "line-preview";
        preview.pickingMode = PickingMode.Ignore;
        preview.style.position = Position.Absolute;
        preview.style.height = 2f;
        preview.style.borderTopLeftRadius = 1f;
        preview.style.borderTopRightRadius = 1f;
        preview.style.borderBottomLeftRadius = 1f;
        preview.style.borderBottomRightRadius = 1f;
        preview.style.display = DisplayStyle.None;
        uiDocument.rootVisualElement.Add(preview);
    }

    /// <summary>
    /// The bar's width is set to the segment length and it is centred on the midpoint, then rotated
    /// by the segment angle. The angle is computed in y-down panel space, the same space the
    /// rotation uses. top is offset by half the 2 px height, and the width floor of 1 keeps a
    /// zero-length drag visible. A non-null preview means uiDocument was valid when it was built.
    /// </summary>
    private void UpdatePreview(Vector2 startScreenPos, Vector2 endScreenPos)
    {
        if (preview == null) return;
        IPanel panel = uiDocument.rootVisualElement.panel;
        if (panel == null) return;
        Vector2 startPanel = RuntimePanelUtils.ScreenToPanel(panel, new Vector2(startScreenPos.x, Screen.height - startScreenPos.y));
        Vector2 endPanel = RuntimePanelUtils.ScreenToPanel(panel, new Vector2(endScreenPos.x, Screen.height - endScreenPos.y));
        float width = Vector2.Distance(startPanel, endPanel);
        Vector2 center = (startPanel + endPanel) * 0.5f;
        float angle = Mathf.Atan2(endPanel.y - startPanel.y, endPanel.x - startPanel.x) * Mathf.Rad2Deg;
        if (theme == null) theme = FindObjectOfType<UIThemeController>(true);
        // The accent colour is read on every update, so theme changes apply during a drag.
        if (theme != null) preview.style.backgroundColor = theme.GetAccent();
        preview.style.width = Mathf.Max(1f, width);
        preview.style.left = center.x - width * 0.5f;
        preview.style.top = center.y - 1f;
        preview.style.rotate = new Rotate(new Angle(angle, AngleUnit.Degree));
        preview.style.display = DisplayStyle.Flex;
    }

    private void HidePreview()
    {
        if (preview != null)
            preview.style.display = DisplayStyle.None;
    }
}
