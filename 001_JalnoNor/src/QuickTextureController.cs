using UnityEngine;
using UnityEngine.UIElements;

// Quick texture from real 3D: the artist POINTS, and the texture IS what the
// camera saw at that spot - a dead-on square crop of the rendered frame, at the
// viewport's own pixel scale. The clicked ground is just a point so the brush
// knows where to land.
//
// After capture the new texture is selected, the brush tool is selected and
// the brush is set up (tiling, tile size) through the app's own switches.
//
// The painted frame = whatever is on screen, so what gets stamped depends on
// what is displayed. Overlays get hidden for the exposure - clean layers only.
public class QuickTextureController : MonoBehaviour
{
    public AppManager appManager;
    public Camera viewCamera;
    public OrbitCamera orbitCamera;
    public UnityEngine.UIElements.UIDocument uiDocument;
    public PaintEngine paintEngine;
    public PaintInputBlocker paintInputBlocker;
    public ScreenshotCapture screenshotCapture;
    public TextureLibraryManager textureLibrary;
    public TexturesPanel texturesPanel;
    public ToolsPanel toolsPanel;
    public DecalSettings brushSettings;
    public BrushSettingsPanel brushSettingsPanel;
    public StatusBarController statusBar;
    public QuickTextureBrushHandoff brushHandoff;
    public QuickTextureMatchPhase matchPhase;

    public bool autoTile = true;
    public bool detailOnly;
    public bool matchScale = true; // captured tile's Tile Size = the world size the square covered

    // true = the capture is rendered as albedo, so no scene light is painted
    // into the tile; false = the lit frame, what a plain snapshot of the
    // scene gives.
    public bool captureAlbedo = true;
    public string lastRenderMode = "never run";
    public int minCaptureSide = 64;
    public string lastRefusal = "";
    public float lastAppliedTileSize;

    public bool quickTextureActive;
    public int capturesTaken;
    public bool capturing;

    // Raised on commit and held until the pointer button is RELEASED. Without it
    // the very next held frame would start a second capture, or paint, off the
    // same press.
    private bool suppressPaintUntilRelease;

    public void Initialize(UnityEngine.UIElements.UIDocument doc, OrbitCamera cam)
    {
        uiDocument = doc;
        orbitCamera = cam;
        if (viewCamera == null && orbitCamera != null)
            viewCamera = orbitCamera.GetComponent<Camera>();
        if (viewCamera == null) viewCamera = Camera.main;
        autoTile = UserPreferences.GetQuickTextureTile(defaultValue: true);
        detailOnly = UserPreferences.GetQuickTextureDetail(defaultValue: false);
        matchScale = UserPreferences.GetQuickTextureMatchScale(defaultValue: true);
    }

    public void Arm()
    {
        quickTextureActive = true;
        lastRefusal = "";
        SyncBlocker();
    }

    public void Disarm()
    {
        quickTextureActive = false;
        SyncBlocker();
    }

    public void SetActive(bool on) { if (on) Arm(); else Disarm(); }

    private void SyncBlocker()
    {
        if (paintInputBlocker == null) return;
        // The blocker stays up while armed, while a capture is in flight, and until the capturing
        // press is released, so the paint engine never sees that press.
        paintInputBlocker.quickTextureActive = quickTextureActive || capturing || suppressPaintUntilRelease;
    }

    public void SetAutoTile(bool on) { autoTile = on; UserPreferences.SaveQuickTextureTile(on); }
    public void SetDetailOnly(bool on) { detailOnly = on; UserPreferences.SaveQuickTextureDetail(on); }
    public void SetMatchScale(bool on) { matchScale = on; UserPreferences.SaveQuickTextureMatchScale(on); }

    // ---- ONE shared square for EVERY caller -------------------

    public bool TryCaptureSquare(Vector2 screenPos, out Rect region, out string refusal)
    {
        // For callers that need only the square and the refusal.
        float unused;
        return TryCaptureSquare(screenPos, out region, out refusal, out unused);
    }

    // The click is only a POINT; CaptureSquareMath works out the screen square
    // around it from the camera and the brush radius.
    //
    // Returns false with a specific refusal saying why - no fallback box.
    // worldSize says what the square covers in metres, which is what Match
    // Scale needs.
    public bool TryCaptureSquare(Vector2 screenPos, out Rect region, out string refusal, out float worldSize)
    {
        return TryCaptureSquare(screenPos, out region, out refusal, out worldSize, out _);
    }

    // Also reports the clicked spot's world position, which the phase match
    // runs on.
    public bool TryCaptureSquare(Vector2 screenPos, out Rect region, out string refusal,
        out float worldSize, out Vector3 centerWorld)
    {
        if (viewCamera == null && orbitCamera != null)
            viewCamera = orbitCamera.GetComponent<Camera>();
        if (viewCamera == null) viewCamera = Camera.main;
        float radius = brushSettings != null ? brushSettings.radius : 0.25f;
        return CaptureSquareMath.TrySquare(viewCamera, orbitCamera, paintEngine, screenshotCapture,
            radius, screenPos, out region, out refusal, out worldSize, out centerWorld);
    }

    private void Update()
    {
        // The one finger that captured must lift before we act again, whether it
        // capturing or painting.
        if (suppressPaintUntilRelease)
        {
            // The latch clears only once no capture is running and the pointer is up; with no
            // pointer device at all it clears as soon as the capture ends.
            if (!capturing && !(PointerInput.HasDevice() && PointerInput.IsPressed()))
            {
                suppressPaintUntilRelease = false;
            }
            // Synced every latched frame so the blocker drops on the same frame the latch clears.
            SyncBlocker();
        }

        if (!quickTextureActive) return;
        // A second click while the coroutine runs is ignored, not queued.
        if (capturing) return;  // ONE capture at a time
        if (appManager == null || appManager.currentState != AppManager.AppState.Painting) return;
        if (orbitCamera == null) return;
        if (viewCamera == null) viewCamera = orbitCamera.GetComponent<Camera>();
        if (viewCamera == null) viewCamera = Camera.main;
        if (viewCamera == null) return;
        if (!PointerInput.HasDevice()) return;
        if (!PointerInput.WasPressedThisFrame()) return;
        Vector2 screenPos = PointerInput.Position();

        // Clicks during orbit, recentre or navigation belong to the camera, not to a capture.
        if (orbitCamera.isRotating || orbitCamera.isRecentering || orbitCamera.paintSuppressedByNav) return;
        if (orbitCamera.IsInMagicArea(screenPos)) return;
        if (IsPointerOverUI(screenPos)) return;

        Rect region;
        string refusal;
        float worldSquare;
        Vector3 centerWorld;
        if (!TryCaptureSquare(screenPos, out region, out refusal,
                out worldSquare, out centerWorld))
        {
            lastRefusal = refusal;
            return;
        }
        lastRefusal = "";
        // Latch, flag and blocker are all raised before the coroutine starts, so the press that
        // started it can neither paint nor start another capture while it waits for frames.
        suppressPaintUntilRelease = true;
        capturing = true;
        SyncBlocker();
        StartCoroutine(CaptureRoutine(region, worldSquare, centerWorld));
    }

    private System.Collections.IEnumerator CaptureRoutine(Rect region, float worldSize, Vector3 centerWorld)
    {
        // Clean layers: the overlays go away for the exposure, because it is
        // the rendered frame that gets cropped.
        if (screenshotCapture != null) screenshotCapture.SetOverlaysHidden(true);
        // Hiding the overlays takes effect only on a later frame, so one frame passes before
        // waiting for end of frame and reading the render.
        yield return null;                 // an exposure must land before it is read
        yield return new WaitForEndOfFrame();

        Texture2D capture = null;
        try
        {
            // The output side comes from the shorter side of the region, rounded to whole pixels;
            // a 301.6 x 300.2 region gives 300.
            int outputSide = QuickTextureMaker.OutputSide(Mathf.RoundToInt(Mathf.Min(region.width, region.height)));
            if (screenshotCapture != null)
            {
                capture = captureAlbedo
                    ? screenshotCapture.RenderRegionAlbedo(region, outputSide)
                    : screenshotCapture.RenderRegion(region, outputSide);
                lastRenderMode = captureAlbedo
                    ? "albedo (" + (screenshotCapture.albedoRig != null ? screenshotCapture.albedoRig.lastResult : "RIG NOT WIRED") + ")"
                    : "lit";
            }
        }
        finally
        {
            // In finally so the overlays come back even when a render call throws.
            if (screenshotCapture != null) screenshotCapture.SetOverlaysHidden(false);
        }
        if (capture == null)
        {
            lastRefusal = "The capture did not render - nothing was photographed.";
            FinishCapture();
            yield break;
        }

        capturesTaken++;
        string name = "CameraBrush " + capturesTaken;
        // The raw capture is destroyed right after the tile is made; only the tile goes on to the
        // library.
        Texture2D tile = QuickTextureMaker.Make(capture, autoTile, detailOnly, name);
        Destroy(capture);
        if (tile == null)
        {
            // The counter is rolled back so the next good capture reuses this number; a failed
            // attempt leaves no gap in "CameraBrush N".
            capturesTaken--;   // nothing usable: never consume a name slot for it
            lastRefusal = "The capture could not be turned into a texture.";
            FinishCapture();
            yield break;
        }

        int added = textureLibrary != null ? textureLibrary.AddTextureFromTexture(tile, name, false) : -1;
        // The library gets the tile's contents by this point, so the local tile is destroyed
        // whether or not it was added.
        Destroy(tile);
        if (added < 0)
        {
            // Same rollback as above: a refused texture does not use up a name.
            capturesTaken--;
            lastRefusal = "The texture library refused the capture.";
            FinishCapture();
            yield break;
        }

        // Selected in the Textures panel: that is the texture the brush stamps.
        if (texturesPanel != null) texturesPanel.RefreshAndSelect(added);
        else if (textureLibrary != null) textureLibrary.SelectTexture(added);

        // Brush selected.
        if (toolsPanel != null) toolsPanel.SelectBrush();
        else Disarm();

        // Tile size = the world size the square covered, so the photographed
        // scale paints back out unchanged.
        lastAppliedTileSize = ApplyMatchedScale(worldSize);

        if (brushHandoff != null)
        {
            brushHandoff.Apply(autoTile);   // Auto Tile drives TILING too
        }

        // Phase matching only runs with Auto Tile on; with it off the image stamps once, centred
        // on the click.
        if (matchPhase != null && autoTile)
        {
            matchPhase.Apply(centerWorld, worldSize, autoTile, viewCamera);
        }

        // Reads as what actually stamps: Auto Tile off is tiling off too, so
        // the square is ONE image centred where you clicked.
        string auto = "";
        if (!autoTile)
        {
            auto = " Auto Tile is off - tiling is off too, so it stamps as one image centred where you click.";
        }
        else if (matchPhase != null && matchPhase.matchPhase)
        {
            if (matchPhase.MatchedExactly())
            {
                auto = " Aligned to the patch it came from.";
            }
            else if (matchPhase.lastAutoTileRolled)
            {
                auto = " Aligned to the patch - Auto Tile blends the border, turn it off for an exact fit.";
            }
            else
            {
                auto = " Aligned to the patch - Rotation Jitter / Follow Stroke re-roll the angle, so it is approximate.";
            }
        }
        Report("\"" + name + "\" captured and selected - paint it anywhere." +
               (lastAppliedTileSize > 0f ? " Tile Size set to " + lastAppliedTileSize.ToString("0.###") + " to match." : "") +
               auto);
        FinishCapture();
    }

    private void FinishCapture()
    {
        // The latch is left alone here; Update clears it once the press is released.
        capturing = false;
        SyncBlocker();
    }

    // Tile Size = the captured square's world size. Goes through
    // brushSettingsPanel when it is wired, otherwise the brush model is set
    // straight and saved. Returns the value applied (0 when not applied).
    public float ApplyMatchedScale(float worldSize)
    {
        // Any guard returning 0 leaves Tile Size as it was; the caller reads 0 as "not applied".
        if (!matchScale) return 0f;
        if (worldSize <= 0f) return 0f;
        if (brushSettings == null) return 0f;
        if (brushSettingsPanel != null)
            return brushSettingsPanel.SetTileSizeWorld(worldSize);
        // Clamped so a very small square never sets a zero tile size; 0.00002 becomes 0.0001.
        brushSettings.tileSize = Mathf.Max(0.0001f, worldSize);
        UserPreferences.SaveBrushTileSize(brushSettings.tileSize);
        return brushSettings.tileSize;
    }

    // A click that lands on the tool menu or a panel must reach the UI, not
    // the viewport.
    private bool IsPointerOverUI(Vector2 screenPos)
    {
        if (uiDocument == null || uiDocument.rootVisualElement == null) return false;
        UnityEngine.UIElements.IPanel panel = uiDocument.rootVisualElement.panel;
        if (panel == null) return false;
        Vector2 panelPos = RuntimePanelUtils.ScreenToPanel(panel,
            new Vector2(screenPos.x, Screen.height - screenPos.y));
        // Any element under the point counts, including plain containers, not just controls.
        return panel.Pick(panelPos) != null;
    }

    private void Report(string message)
    {
        if (statusBar != null) statusBar.SetStatus(message);
    }

    // One-line readback of the tool's state.
    public string DebugState()
    {
        return "armed=" + quickTextureActive
             + " capturing=" + capturing
             + " latch=" + suppressPaintUntilRelease
             + " taken=" + capturesTaken
             + " tile=" + autoTile
             + " detail=" + detailOnly
             + " matchScale=" + matchScale
             + " albedo=" + captureAlbedo
             + " render=" + lastRenderMode
             + " lastTileSize=" + lastAppliedTileSize.ToString("0.####")
             + " lastRefusal=\"" + lastRefusal + "\""
             + " handoff=" + (brushHandoff != null ? brushHandoff.lastResult : "NOT WIRED")
             + " phase=" + (matchPhase != null ? matchPhase.lastResult : "NOT WIRED");
    }
}
