/*
 * Arms a face-the-camera tool from a UI button. While the tool is armed in the Painting state,
 * each new pointer press on a surface moves the camera toward that hit point and normal. Before
 * each move the orbit camera's view and projection are saved. The reset button, shown after a
 * move, restores that view once and then hides again. Arming swaps in a software cursor drawn
 * during Initialize and sets the paint input blocker's flag; the tool stays armed after a face
 * action until ToggleArmed or Disarm is called.
 */
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Face-the-camera tool: a button arms it, then any surface hit while in Paint
/// eases the camera to look at it straight-on (no model transform change).
/// While armed the "+" cursor is shown and the paint input blocker is told the
/// tool is active. The reset button (hidden until first use) restores the
/// camera view saved before facing.
/// </summary>
public class FaceToolController : MonoBehaviour
{
    public AppManager appManager;
    public PaintEngine paintEngine;
    public OrbitCamera orbitCamera;
    public Camera viewCamera;
    public UIDocument uiDocument;
    public PaintInputBlocker paintInputBlocker;
    public SubmeshVisibilityController submeshVisibility;
    /// <summary>
    /// Duration handed to FaceSurface for the eased camera move.
    /// </summary>
    public float faceAnimSeconds = 0.35f;
    /// <summary>
    /// Requested cursor edge length in pixels; read once when Initialize builds the texture, and
    /// raised to 16 if smaller.
    /// </summary>
    public int cursorPixels = 48;

    public bool faceToolActive;
    /// <summary>
    /// True only between a successful capture and the next ResetCamera or HideReset; ResetCamera
    /// does nothing while it is false.
    /// </summary>
    public bool hasSnapshot;
    bool suppressPaintUntilRelease;

    UnityEngine.UIElements.Button faceBtn;
    UnityEngine.UIElements.Button resetBtn;
    Texture2D cursorTex;
    Vector2 cursorHotspot;

    // Camera view captured right before each face action; the reset button returns to it.
    Vector3 snapOffset;
    float snapDistance;
    float snapYaw, snapPitch;
    bool snapOrtho;
    float snapOrthoSize;

    const string ActiveClass = "face-active";
    const string HiddenClass = "reset-camera-hidden";

    public void Initialize(UnityEngine.UIElements.UIDocument doc, OrbitCamera cam)
    {
        uiDocument = doc;
        orbitCamera = cam;

        // Prefers the camera on the orbit rig, then the main camera; Update repeats this lookup if
        // no camera was found.
        if (viewCamera == null && orbitCamera != null) viewCamera = orbitCamera.GetComponent<Camera>();
        if (viewCamera == null) viewCamera = Camera.main;

        // Built before the document check so the armed cursor still works when no UI is available.
        BuildCursorTexture();

        if (doc == null || doc.rootVisualElement == null) return;
        var root = doc.rootVisualElement;
        faceBtn = root.Q<UnityEngine.UIElements.Button>("face-btn");
        resetBtn = root.Q<UnityEngine.UIElements.Button>("reset-camera-btn");

        if (faceBtn != null) faceBtn.clicked += ToggleArmed;
        if (resetBtn != null)
        {
            resetBtn.clicked += ResetCamera;
            // The reset button starts hidden because no view has been saved yet.
            ShowReset(false);
        }
    }

    public void ToggleArmed()
    {
        if (faceToolActive) Disarm(); else Arm();
    }

    public void Arm()
    {
        faceToolActive = true;
        if (paintInputBlocker != null) paintInputBlocker.faceToolActive = true;
        if (faceBtn != null) faceBtn.AddToClassList(ActiveClass);
        ApplyCursor(true);
    }

    public void Disarm()
    {
        faceToolActive = false;
        if (paintInputBlocker != null) paintInputBlocker.faceToolActive = false;
        if (faceBtn != null) faceBtn.RemoveFromClassList(ActiveClass);
        ApplyCursor(false);
    }

    void Update()
    {
        // End the suppression once the pointer is released, so the next press
        // behaves normally.
        if (suppressPaintUntilRelease)
        {
            if (!PointerInput.HasDevice() || !PointerInput.IsPressed())
            {
                suppressPaintUntilRelease = false;
                if (paintInputBlocker != null) paintInputBlocker.faceToolActive = false;
            }
            else
            {
                if (paintInputBlocker != null) paintInputBlocker.faceToolActive = true;
            }
        }

        if (!faceToolActive) return;
        // Only presses in the Painting state count, and the WasPressedThisFrame check below
        // ignores a held pointer, so one click gives one face action.
        if (appManager == null || appManager.currentState != AppManager.AppState.Painting) return;
        if (orbitCamera == null) return;

        if (viewCamera == null) viewCamera = orbitCamera.GetComponent<Camera>();
        if (viewCamera == null) viewCamera = Camera.main;
        if (viewCamera == null) return;

        if (!PointerInput.HasDevice()) return;
        if (!PointerInput.WasPressedThisFrame()) return;

        Vector2 screenPos = PointerInput.Position();
        // Don't trigger during camera navigation, from a magic-area hotspot, or over UI.
        if (orbitCamera.isRotating || orbitCamera.isRecentering || orbitCamera.paintSuppressedByNav
            || orbitCamera.IsInMagicArea(screenPos) || IsPointerOverUI(screenPos))
            return;

        Ray ray = viewCamera.ScreenPointToRay(screenPos);
        int mask = OrientationGizmo.PaintRaycastMask();
        RaycastHit hit;
        // Uses the visibility controller's raycast when one is assigned; otherwise falls back to a
        // plain Physics.Raycast with the same mask and unlimited range.
        bool didHit = submeshVisibility != null
            ? submeshVisibility.RaycastVisible(ray, Mathf.Infinity, mask, out hit)
            : Physics.Raycast(ray, out hit, Mathf.Infinity, mask);
        if (!didHit) return;

        // Remember the current camera view so "reset" can return to it.
        CaptureSnapshot();
        // The snapshot is taken first so it holds the view from before the move. A second face
        // action overwrites it, so reset returns to the view just before the latest move, not the
        // first one.
        orbitCamera.FaceSurface(hit.point, hit.normal, faceAnimSeconds);
        ShowReset(true);
    }

    void CaptureSnapshot()
    {
        if (orbitCamera == null) return;
        // If GetViewState fails, nothing is overwritten and hasSnapshot keeps its earlier value,
        // so an older snapshot can still be restored.
        if (orbitCamera.GetViewState(out snapOffset, out snapDistance, out snapYaw, out snapPitch))
        {
            snapOrtho = orbitCamera.orthographic;
            snapOrthoSize = orbitCamera.GetOrthoSize();
            hasSnapshot = true;
        }
    }

    public void ResetCamera()
    {
        if (!hasSnapshot || orbitCamera == null) return;
        // Restore the camera view captured before the last face action.
        orbitCamera.SetProjection(snapOrtho);
        orbitCamera.SetViewState(snapOffset, snapDistance, snapYaw, snapPitch);
        // Ortho size is restored only for an orthographic snapshot; a perspective snapshot leaves
        // the current size alone.
        if (snapOrtho) orbitCamera.SetOrthoSize(snapOrthoSize);
        ShowReset(false);
        // Cleared so the saved view is used once; a second reset click does nothing.
        hasSnapshot = false;
    }

    /// <summary>Hides the Reset Camera button and drops the saved view.</summary>
    public void HideReset()
    {
        ShowReset(false);
        hasSnapshot = false;
    }

    void ShowReset(bool show)
    {
        if (resetBtn == null) return;
        // Visibility is a class toggle, so the stylesheet decides what hidden looks like.
        if (show) resetBtn.RemoveFromClassList(HiddenClass);
        else resetBtn.AddToClassList(HiddenClass);
    }

    void ApplyCursor(bool on)
    {
        // Software mode draws the custom texture; passing null restores the system default cursor.
        if (on && cursorTex != null)
            UnityEngine.Cursor.SetCursor(cursorTex, cursorHotspot, CursorMode.ForceSoftware);
        else
            UnityEngine.Cursor.SetCursor(null, Vector2.zero, CursorMode.Auto);
    }

    void BuildCursorTexture()
    {
        // With cursorPixels 48: size 48, ring radius 14.4 with half-width 1.344, centre dot radius
        // 2.88, and plus arms running from 16.8 to 22.08 out from the centre. The arms therefore
        // start just outside the ring and stop short of the 23.5 edge.
        int size = Mathf.Max(16, cursorPixels);
        cursorTex = new Texture2D(size, size, TextureFormat.RGBA32, false);
        cursorTex.filterMode = FilterMode.Bilinear;
        // Hotspot in the middle, so the click lands at the centre of the crosshair.
        cursorHotspot = new Vector2(size * 0.5f, size * 0.5f);

        // (size-1)/2 measures from pixel centres: for 48 this is 23.5, between the two middle
        // pixels, so the shape is symmetric.
        float cx = (size - 1) * 0.5f;
        float cy = (size - 1) * 0.5f;
        float r = size * 0.30f;
        float ringHalf = Mathf.Max(1f, size * 0.028f);
        float center = size * 0.06f;
        float plusInner = r + size * 0.05f;
        float plusOuter = size * 0.46f;
        float plusHalf = Mathf.Max(1f, size * 0.028f);

        bool[] white = new bool[size * size];
        Color32[] pixels = new Color32[size * size];
        Color32 w = new Color32(255, 255, 255, 255);
        Color32 o = new Color32(0, 0, 0, 0);

        for (int y = 0; y < size; y++)
        {
            for (int x = 0; x < size; x++)
            {
                float dx = x - cx;
                float dy = y - cy;
                float d = Mathf.Sqrt(dx * dx + dy * dy);

                bool isWhite = false;
                // A pixel is white if it lies on the ring, inside the centre dot, or near the
                // horizontal or vertical axis between the arms' inner and outer radius; every
                // pixel starts transparent.
                if (Mathf.Abs(d - r) <= ringHalf) isWhite = true;
                else if (d <= center) isWhite = true;
                else if (Mathf.Abs(dx) <= plusHalf && d >= plusInner && d <= plusOuter) isWhite = true;
                else if (Mathf.Abs(dy) <= plusHalf && d >= plusInner && d <= plusOuter) isWhite = true;

                white[y * size + x] = isWhite;
                pixels[y * size + x] = o;
            }
        }

        // Every non-white pixel that touches a white one in its 3x3 block becomes translucent
        // black, giving the white shape a dark one-pixel outline.
        Color32 halo = new Color32(0, 0, 0, 170);
        for (int y = 0; y < size; y++)
        {
            for (int x = 0; x < size; x++)
            {
                if (white[y * size + x]) continue;
                if (NearWhite(white, size, x, y)) pixels[y * size + x] = halo;
            }
        }
        // White is written last; the outline pass reads only the white mask, so pass order does
        // not change which pixels get outlined.
        for (int i = 0; i < pixels.Length; i++)
        {
            if (white[i]) pixels[i] = w;
        }

        cursorTex.SetPixels32(pixels);
        // Uploads without rebuilding mipmaps and keeps the texture readable.
        cursorTex.Apply(false, false);
    }

    /// <summary>
    /// Checks the 3x3 block around (x, y) and skips rows and columns outside the texture at the
    /// edges; the block includes the pixel itself, but the caller only asks about non-white pixels.
    /// </summary>
    static bool NearWhite(bool[] white, int size, int x, int y)
    {
        for (int oy = -1; oy <= 1; oy++)
        {
            int sy = y + oy;
            if (sy < 0 || sy >= size) continue;
            for (int ox = -1; ox <= 1; ox++)
            {
                int sx = x + ox;
                if (sx < 0 || sx >= size) continue;
                if (white[sy * size + sx]) return true;
            }
        }
        return false;
    }

    bool IsPointerOverUI(Vector2 screenPos)
    {
        if (uiDocument == null || uiDocument.rootVisualElement == null) return false;
        var panel = uiDocument.rootVisualElement.panel;
        if (panel == null) return false;
        // Pointer positions start at the bottom-left while panels start at the top-left, so y is
        // flipped before converting. Any pickable element under the point counts as UI, including
        // this tool's own buttons.
        var panelPos = RuntimePanelUtils.ScreenToPanel(panel, new Vector2(screenPos.x, Screen.height - screenPos.y));
        return panel.Pick(panelPos) != null;
    }
}
