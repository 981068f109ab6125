using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Arms a one-click "sit this polygon on its bottom" tool on the 3D view.
///
/// While armed, the next click on the model casts a ray into the scene; the
/// normal of the face it hits is handed to AppManager.SnapPolygonToGround as the
/// direction that should face down. A click on nothing simply disarms the tool.
/// Clicks over the UI or during camera navigation are ignored.
///
/// The reticle cursor is built once in Initialize and shown while armed.
/// </summary>
public class PickBottomToolController : MonoBehaviour
{
    public AppManager appManager;
    public PaintEngine paintEngine;
    public OrbitCamera orbitCamera;
    public UnityEngine.Camera viewCamera;
    public UIDocument uiDocument;

    /// <summary>
    /// When set, the click is tested only against the submeshes the viewer can
    /// see, so hidden pieces cannot be picked. Without it a plain physics raycast
    /// is used.
    /// </summary>
    public SubmeshVisibilityController submeshVisibility;

    /// <summary>Bottom-left status readout for the armed hint.</summary>
    public StatusBarController statusBar;

    public bool pickBottomActive;

    /// <summary>Pixels on a side for the reticle cursor (at least 16).</summary>
    public int cursorPixels = 48;

    private Texture2D cursorTex;
    private Vector2 cursorHotspot;

    public void Initialize(UIDocument doc, OrbitCamera cam)
    {
        uiDocument = doc;
        orbitCamera = cam;
        if (viewCamera == null && orbitCamera != null)
            viewCamera = orbitCamera.GetComponent<Camera>();
        if (viewCamera == null)
            viewCamera = Camera.main;
        BuildCursorTexture();
    }

    public void ToggleArmed()
    {
        if (pickBottomActive) Disarm();
        else Arm();
    }

    public void Arm()
    {
        pickBottomActive = true;
        ApplyCursor(true);
        if (statusBar != null)
            statusBar.SetStatus("Pick Bottom: click the polygon that should rest on the ground.");
    }

    public void Disarm()
    {
        pickBottomActive = false;
        ApplyCursor(false);
    }

    private void Update()
    {
        if (!pickBottomActive)
            return;
        // Picking is ignored outside the Painting state, but the tool stays armed and fires on the
        // first click once painting resumes.
        if (appManager == null || appManager.currentState != AppManager.AppState.Painting)
            return;
        if (orbitCamera == null)
            return;
        // The camera is looked up again each frame because the one found in Initialize may since
        // have been destroyed or replaced.
        if (viewCamera == null) viewCamera = orbitCamera.GetComponent<Camera>();
        if (viewCamera == null) viewCamera = Camera.main;
        if (viewCamera == null)
            return;

        // No pointer device: nothing to click with.
        if (!PointerInput.HasDevice())
            return;
        if (!PointerInput.WasPressedThisFrame())
            return;

        Vector2 mousePos = PointerInput.Position();

        // Clicks that belong to camera navigation or the UI are ignored without disarming, so the
        // tool waits for a real pick.
        if (orbitCamera.isRotating || orbitCamera.isRecentering || orbitCamera.paintSuppressedByNav
            || orbitCamera.IsInMagicArea(mousePos) || IsPointerOverUI(mousePos))
        {
            return;
        }

        Ray ray = viewCamera.ScreenPointToRay(mousePos);
        // The same mask as painting, so a face is pickable here exactly when it could be painted.
        int mask = OrientationGizmo.PaintRaycastMask();

        RaycastHit hit;
        bool didHit = submeshVisibility != null
            ? submeshVisibility.RaycastVisible(ray, float.PositiveInfinity, mask, out hit)
            : Physics.Raycast(ray, out hit, float.PositiveInfinity, mask);
        if (!didHit)
        {
            // Nothing under the cursor is a dismissal, not a stranded armed state.
            Disarm();
            return;
        }

        // The hit normal is the world-space normal of the struck face, which becomes the direction
        // turned to face the ground.
        appManager.SnapPolygonToGround(hit.normal);
        // Disarmed after one snap, so each pick needs the tool armed again.
        Disarm();
    }

    // ── cursor ───────────────────────────────────────────────────────────────────

    private void ApplyCursor(bool on)
    {
        // With no texture built, for example before Initialize, arming falls back to the system
        // cursor.
        if (on && cursorTex != null)
        {
            // Centred hotspot: the click is at the reticle's middle, which is what
            // the gap and the ring are drawn around.
            UnityEngine.Cursor.SetCursor(cursorTex, cursorHotspot, CursorMode.ForceSoftware);
            return;
        }
        UnityEngine.Cursor.SetCursor(null, Vector2.zero, CursorMode.Auto);
    }

    private void BuildCursorTexture()
    {
        // Clamped to 16 so the proportional sizes below stay at least a pixel wide; at 48, ring
        // radius is 14.4 and line thickness 1.344.
        int n = Mathf.Max(16, cursorPixels);
        cursorTex = new Texture2D(n, n, TextureFormat.RGBA32, false);
        cursorTex.filterMode = FilterMode.Bilinear;
        cursorHotspot = new Vector2(n * 0.50f, n * 0.50f);

        // A ring around a centre gap with short crosshair arms. Drawn twice - a dark
        // halo under a light stroke - so it stays readable on both dark and light
        // surfaces.
        float c = (n - 1) * 0.5f;
        float ring  = n * 0.30f;
        float thick = Mathf.Max(1f, n * 0.028f);
        float gap   = n * 0.06f;
        // Arms start just outside the ring, so at 48 they run from radius 16.8 to 22.08 and never
        // cross it.
        float innerArm = ring + n * 0.05f;
        float outerArm = n * 0.46f;
        float axis = Mathf.Max(1f, n * 0.028f);

        bool[] white = new bool[n * n];
        Color32[] px = new Color32[n * n];
        Color32 clear = new Color32(0, 0, 0, 0);
        for (int py = 0; py < n; py++)
        {
            for (int x = 0; x < n; x++)
            {
                float dx = x - c;
                float dy = py - c;
                float r = Mathf.Sqrt(dx * dx + dy * dy);
                bool on = false;

                if (Mathf.Abs(r - ring) <= thick) on = true;
                else if (r <= gap) on = true;
                else if (Mathf.Abs(dx) <= axis && r >= innerArm && r <= outerArm) on = true;
                else if (Mathf.Abs(dy) <= axis && r >= innerArm && r <= outerArm) on = true;

                white[py * n + x] = on;
                px[py * n + x] = clear;
            }
        }

        // Halo pass: any clear pixel a white one touches becomes dark, one pixel
        // out on every axis, so the white is bracketed rather than just smudged.
        Color32 halo = new Color32(0, 0, 0, 170);
        Color32 fill = new Color32(255, 255, 255, 255);
        for (int py = 0; py < n; py++)
        {
            for (int x = 0; x < n; x++)
            {
                if (white[py * n + x])
                    continue;
                if (NearWhite(white, n, x, py))
                    px[py * n + x] = halo;
            }
        }
        // White is painted last so no halo pass can overwrite a stroke pixel.
        for (int i = 0; i < px.Length; i++)
        {
            if (white[i])
                px[i] = fill;
        }

        cursorTex.SetPixels32(px);
        // No mipmaps are built, and the texture stays readable since a software cursor reads its
        // pixels.
        cursorTex.Apply(false, false);
    }

    private static bool NearWhite(bool[] white, int n, int x, int py)
    {
        for (int oy = -1; oy <= 1; oy++)
        {
            int yy = py + oy;
            if (yy < 0 || yy >= n)
                continue;
            for (int ox = -1; ox <= 1; ox++)
            {
                int xx = x + ox;
                if (xx < 0 || xx >= n)
                    continue;
                if (white[yy * n + xx])
                    return true;
            }
        }
        return false;
    }

    private bool IsPointerOverUI(Vector2 screenPos)
    {
        if (uiDocument == null || uiDocument.rootVisualElement == null)
            return false;
        IPanel panel = uiDocument.rootVisualElement.panel;
        if (panel == null)
            return false;
        // Input System positions start at the bottom-left, panel space at the top-left, so y is
        // flipped before converting.
        Vector2 panelPos = RuntimePanelUtils.ScreenToPanel(panel, new Vector2(screenPos.x, Screen.height - screenPos.y));
        // Any element hit counts as UI, including containers, so a full-screen root that can be
        // picked would block every click.
        return panel.Pick(panelPos) != null;
    }
}
