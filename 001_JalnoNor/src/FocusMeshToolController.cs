/*
 * Runs a one-shot pick tool. Once armed, the next fresh pointer press over the 3D view raycasts
 * against visible geometry, provided it is not camera navigation or a press on UI. If the hit
 * resolves to a submesh, the tool asks the visibility controller to show only that submesh. Arm
 * and Disarm keep three things in step: focusToolActive, the blocker's focusMeshToolActive flag,
 * and the button's active class together with the cursor built at Initialize. A hit and a miss
 * both disarm the tool. After a hit, Update holds the blocker flag on until the pointer is
 * released, so the picking press cannot paint.
 */
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Focus tool: first click on a visible submesh isolates it on the 3D canvas.
/// </summary>
public class FocusMeshToolController : MonoBehaviour
{
    public AppManager appManager;
    public PaintEngine paintEngine;
    public OrbitCamera orbitCamera;
    public Camera viewCamera;
    public UIDocument uiDocument;
    public PaintInputBlocker paintInputBlocker;
    public SubmeshVisibilityController submeshVisibility;
    /// <summary>
    /// Read by the toolbar to choose toggle behaviour and to highlight its layers button.
    /// </summary>
    public bool focusToolActive;

    /// <summary>
    /// Set only after a hit; Update clears it once the pointer is up or no pointer device exists.
    /// </summary>
    private bool suppressPaintUntilRelease;
    private Button focusBtn;
    private Texture2D cursorTex;
    private Vector2 cursorHotspot;
    /// <summary>
    /// Edge length of the cursor texture; read only when Initialize builds the cursor, and raised
    /// to 16 if smaller.
    /// </summary>
    public int cursorPixels = 48;
    private const string ActiveClass = "mesh-focus-active";

    /// <summary>
    /// Camera fallback order is the assigned viewCamera, then the orbit camera's own Camera, then
    /// Camera.main. The cursor is built before the document check, so Arm still has a cursor when
    /// no document is given.
    /// </summary>
    public void Initialize(UIDocument doc, OrbitCamera cam)
    {
        uiDocument = doc;
        orbitCamera = cam;

        if (viewCamera == null && orbitCamera != null)
            viewCamera = orbitCamera.GetComponent<Camera>();
        if (viewCamera == null) viewCamera = Camera.main;

        BuildCursorTexture();

        if (doc == null || doc.rootVisualElement == null) return;
        focusBtn = doc.rootVisualElement.Q<Button>("mesh-focus-btn");
        if (focusBtn != null) focusBtn.clicked += ToggleArmed;
    }

    public void ToggleArmed()
    {
        if (focusToolActive) Disarm(); else Arm();
    }

    public void Arm()
    {
        focusToolActive = true;
        if (paintInputBlocker != null) paintInputBlocker.focusMeshToolActive = true;
        if (focusBtn != null) focusBtn.AddToClassList(ActiveClass);
        ApplyCursor(true);
    }

    public void Disarm()
    {
        focusToolActive = false;
        if (paintInputBlocker != null) paintInputBlocker.focusMeshToolActive = false;
        if (focusBtn != null) focusBtn.RemoveFromClassList(ActiveClass);
        ApplyCursor(false);
    }

    private void Update()
    {
        // After a pick, keep painting blocked until the pointer button is released.
        if (suppressPaintUntilRelease)
        {
            // While the button is still held, the flag is reasserted every frame because Disarm
            // clears it, including the Disarm inside this pick and any the toolbar triggers.
            if (!PointerInput.HasDevice() || !PointerInput.IsPressed())
            {
                suppressPaintUntilRelease = false;
                if (paintInputBlocker != null) paintInputBlocker.focusMeshToolActive = false;
            }
            else if (paintInputBlocker != null)
            {
                paintInputBlocker.focusMeshToolActive = true;
            }
        }

        // A pick needs the tool armed, the app in Painting, and a press that starts this frame, so
        // a press held from before arming never counts.
        if (!focusToolActive) return;
        if (appManager == null || appManager.currentState != AppManager.AppState.Painting) return;
        if (orbitCamera == null) return;
        if (viewCamera == null) viewCamera = orbitCamera.GetComponent<Camera>();
        if (viewCamera == null) viewCamera = Camera.main;
        if (viewCamera == null) return;
        if (!PointerInput.HasDevice()) return;
        if (!PointerInput.WasPressedThisFrame()) return;

        Vector2 screenPos = PointerInput.Position();
        // Navigation presses, presses in the orbit camera's magic area and presses over UI return
        // without disarming, so the tool stays armed for the next click.
        if (orbitCamera.isRotating || orbitCamera.isRecentering || orbitCamera.paintSuppressedByNav)
            return;
        if (orbitCamera.IsInMagicArea(screenPos) || IsPointerOverUI(screenPos))
            return;

        Ray ray = viewCamera.ScreenPointToRay(screenPos);
        int mask = OrientationGizmo.PaintRaycastMask();
        RaycastHit hit;
        // With a visibility controller only visible geometry can be hit; without one, a plain
        // physics raycast on the same mask is used.
        bool hitSomething = submeshVisibility != null
            ? submeshVisibility.RaycastVisible(ray, Mathf.Infinity, mask, out hit)
            : Physics.Raycast(ray, out hit, Mathf.Infinity, mask);

        // A click on empty space cancels the tool instead of waiting for another click.
        if (!hitSomething)
        {
            Disarm();
            return;
        }

        // A value of -1 means no submesh was resolved, and visibility is then left as it was. The
        // click is still consumed below.
        int idx = submeshVisibility != null ? submeshVisibility.ResolveSubmeshIndex(hit) : -1;
        if (idx >= 0 && submeshVisibility != null)
            submeshVisibility.ShowOnly(idx);

        // A hit always spends the click: show what was picked and disarm.
        Disarm();
        // Without this, the press that picked would start painting on later frames once Disarm has
        // lowered the blocker flag.
        suppressPaintUntilRelease = true;
        if (paintInputBlocker != null) paintInputBlocker.focusMeshToolActive = true;
    }

    /// <summary>
    /// Turning the cursor off passes null, which restores the system cursor.
    /// </summary>
    private void ApplyCursor(bool on)
    {
        if (on && cursorTex != null)
            UnityEngine.Cursor.SetCursor(cursorTex, cursorHotspot, CursorMode.ForceSoftware);
        else
            UnityEngine.Cursor.SetCursor(null, Vector2.zero, CursorMode.Auto);
    }

    /// <summary>
    /// Ring with a centre dot and four outer ticks, drawn in white ink over a dark outline so the
    /// cursor stays legible over both bright and near-black surfaces.
    /// </summary>
    private void BuildCursorTexture()
    {
        // Worked example for size 48: the centre c is 23.5, and the ring is radius 14.4 with a
        // half-width of 1.344. The centre dot has a radius of 2.88. The axis ticks run from
        // distance 16.8 to 22.08 within 1.344 of the centre lines.
        int size = Mathf.Max(16, cursorPixels);
        cursorTex = new Texture2D(size, size, TextureFormat.RGBA32, false);
        cursorTex.filterMode = FilterMode.Bilinear;
        cursorHotspot = new Vector2(size * 0.5f, size * 0.5f);

        // Using (size-1)/2 puts the centre between the two middle pixels, so the figure is
        // symmetric in both axes.
        float c = (size - 1) * 0.5f;
        float r = size * 0.30f;
        float thick = Mathf.Max(1f, size * 0.028f);
        float innerEmpty = size * 0.06f;
        float handleInner = r + size * 0.05f;
        float handleOuter = size * 0.46f;
        float handleThick = Mathf.Max(1f, size * 0.028f);

        // Ink is marked in a first pass so the outline pass can test neighbours before any colour
        // is written.
        bool[] white = new bool[size * size];
        Color32[] px = new Color32[size * size];
        Color32 clear = new Color32(0, 0, 0, 0);
        for (int y = 0; y < size; y++)
        {
            for (int x = 0; x < size; x++)
            {
                float dx = x - c;
                float dy = y - c;
                float dist = Mathf.Sqrt(dx * dx + dy * dy);
                bool ink = false;
                if (Mathf.Abs(dist - r) <= thick) ink = true;
                else if (dist <= innerEmpty) ink = true;
                else if (Mathf.Abs(dx) <= handleThick && dist >= handleInner && dist <= handleOuter) ink = true;
                else if (Mathf.Abs(dy) <= handleThick && dist >= handleInner && dist <= handleOuter) ink = true;

                white[y * size + x] = ink;
                px[y * size + x] = clear;
            }
        }

        Color32 darkRing = new Color32(0, 0, 0, 170);
        Color32 inkWhite = new Color32(255, 255, 255, 255);
        for (int y = 0; y < size; y++)
        {
            for (int x = 0; x < size; x++)
            {
                // Any non-ink pixel that touches ink in its 3x3 block becomes translucent black,
                // which gives a one-pixel dark rim around every stroke.
                if (!white[y * size + x] && NearWhite(white, size, x, y))
                    px[y * size + x] = darkRing;
            }
        }
        for (int i = 0; i < px.Length; i++)
        {
            if (white[i]) px[i] = inkWhite;
        }

        cursorTex.SetPixels32(px);
        // Uploads without rebuilding mipmaps and keeps the texture readable.
        cursorTex.Apply(false, false);
    }

    /// <summary>
    /// Checks the 3x3 block around (x, y), including the pixel itself, and skips cells outside the
    /// texture so that edge pixels are handled.
    /// </summary>
    private static bool NearWhite(bool[] white, int size, int x, int y)
    {
        for (int oy = -1; oy <= 1; oy++)
        {
            int yy = y + oy;
            if (yy < 0 || yy >= size) continue;
            for (int ox = -1; ox <= 1; ox++)
            {
                int xx = x + ox;
                if (xx < 0 || xx >= size) continue;
                if (white[yy * size + xx]) return true;
            }
        }
        return false;
    }

    private bool IsPointerOverUI(Vector2 screenPos)
    {
        if (uiDocument == null || uiDocument.rootVisualElement == null) return false;

        IPanel panel = uiDocument.rootVisualElement.panel;
        if (panel == null) return false;

        // Pointer positions count y up from the bottom, and the value passed to ScreenToPanel has
        // y flipped to count from the top. For example, y=100 on a 1080-pixel-high screen becomes
        // 980.
        Vector2 uiPos = new Vector2(screenPos.x, Screen.height - screenPos.y);
        Vector2 panelPos = RuntimePanelUtils.ScreenToPanel(panel, uiPos);
        // Any element picked at that point counts as UI, so clicks on the interface never pick
        // geometry.
        return panel.Pick(panelPos) != null;
    }
}
