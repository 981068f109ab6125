using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;
using XDPaint;

// Color picker: samples the painted result on the model at the clicked pixel and assigns it to
// the brush. Right-click tap samples and assigns. Left-click with Alt/Command held samples and
// assigns. With the Tools panel's Eyedropper toggle ON, a left press samples live while held and
// picks again on release. Taps that move or last too long are treated as camera drags.
public class EyedropperController : MonoBehaviour
{
    public PaintEngine paintEngine;
    public OrbitCamera orbitCamera;
    public Camera viewCamera;
    public PaintInputBlocker paintInputBlocker; // never sample/pick past a blocked press
    public ToolsPanel toolsPanel; // knows whether the Eyedropper toggle is ON
    public bool averageMode; // toolbar toggle between exact pixel and an orbit-scaled average
    public DecalSettings brushSettings; // average radius — same world size as paint
    public DecalBrushController decalBrush; // for RevertHoverPreview before a sample

    public float tapMaxMovePixels = 5f;     // movement above this = orbit drag, not a tap
    public float tapMaxDurationSeconds = 1f;

    // Average mode sample footprint (pixels), clamped so it stays usable for huge and tiny brushes.
    public float averageRadiusMinPx = 3f;
    public float averageRadiusMaxPx = 16f;

    private UIDocument uiDocument;
    /// <summary>
    /// Modes 1 and 2 resolve on release within the move/time limits; mode 3 ignores those limits.
    /// </summary>
    private int tapButton;          // 0 = no active tap, 1 = right, 2 = left + Alt/Command, 3 = left + Eyedropper toggle
    private Vector2 tapDownPos;
    private float tapDownTime;
    private Texture2D previewSampleTex; // 1x1 ARGB32 scratch for reading one texel
    /// <summary>
    /// Fallback footprint used before the first successful measurement.
    /// </summary>
    private float lastAverageRadiusPx = 8f;

    public void Initialize(UIDocument doc, PaintEngine engine)
    {
        uiDocument = doc;
        paintEngine = engine;
        if (viewCamera == null) viewCamera = Camera.main;
        // The stored preference wins; the serialized value is only its default.
        averageMode = UserPreferences.GetEyedropperAverage(averageMode);
        if (brushSettings == null) brushSettings = FindObjectOfType<DecalSettings>(true);
    }

    // Persisted so a user who prefers averaging keeps it across launches.
    public void SetAverageMode(bool on)
    {
        averageMode = on;
        UserPreferences.SaveEyedropperAverage(on);
    }

    // On-screen length (px) of the brush radius — the average footprint. Measured by projecting a
    // world-space offset of `brushSettings.radius` from the point under the pointer, so it tracks
    // brush size and zoom. Falls back to the last value when the brush settings or camera are
    // unavailable.
    public float CurrentAverageRadiusPx()
    {
        if (brushSettings == null) brushSettings = FindObjectOfType<DecalSettings>(true);
        if (viewCamera == null) viewCamera = Camera.main;
        if (brushSettings == null || viewCamera == null)
            return Mathf.Clamp(lastAverageRadiusPx, averageRadiusMinPx, averageRadiusMaxPx);

        // Without a pointer the screen centre is measured instead.
        Vector2 focal = PointerInput.HasDevice() ? PointerInput.Position() : new Vector2(Screen.width * 0.5f, Screen.height * 0.5f);
        Vector3 worldCenter;
        Ray ray = viewCamera.ScreenPointToRay(focal);
        if (paintEngine != null
            ? paintEngine.PaintRaycast(ray, Mathf.Infinity, OrientationGizmo.PaintRaycastMask(), out RaycastHit gizmoStrokeHit)
            : Physics.Raycast(ray, out gizmoStrokeHit, Mathf.Infinity, OrientationGizmo.PaintRaycastMask()))
        {
            worldCenter = gizmoStrokeHit.point;
        }
        else if (orbitCamera != null && orbitCamera.TryGetPivotWorldPosition(out Vector3 pivotAnchor))
        {
            worldCenter = pivotAnchor;
        }
        else
        {
            // With no hit and no orbit pivot, a point 5 units ahead stands in so a footprint can
            // still be measured.
            worldCenter = viewCamera.transform.position + viewCamera.transform.forward * 5f;
        }

        Vector3 centerScr = viewCamera.WorldToScreenPoint(worldCenter);
        // Offset along the camera's right axis keeps the offset perpendicular to the view, so it
        // projects at full length.
        Vector3 edgeScr = viewCamera.WorldToScreenPoint(worldCenter + viewCamera.transform.right * brushSettings.radius);
        float r = Vector2.Distance(new Vector2(centerScr.x, centerScr.y), new Vector2(edgeScr.x, edgeScr.y));
        // E.g. a radius of 40 px clamps to 16 and 1 px clamps to 3 with the default limits.
        lastAverageRadiusPx = Mathf.Clamp(r, averageRadiusMinPx, averageRadiusMaxPx);
        return lastAverageRadiusPx;
    }

    // Average sampling is only active while the picker itself is on.
    public bool AverageActive()
    {
        return averageMode && toolsPanel != null && toolsPanel.EyedropperActive;
    }

    // For a short while after a pinch/zoom gesture, right taps are suppressed.
    public float rightTapSuppressSeconds = 0.35f;
    public float suppressRightTapUntil;

    public void SuppressRightTap()
    {
        // Unscaled time, so the window holds even when timeScale is 0.
        suppressRightTapUntil = Time.unscaledTime + rightTapSuppressSeconds;
    }

    void Update()
    {
        // Any blocked or idle state below drops an in-flight tap, so it cannot resolve after the
        // block lifts.
        if (paintEngine == null || !paintEngine.isPainting)
        {
            tapButton = 0;
            return;
        }

        if (!PointerInput.HasDevice())
        {
            tapButton = 0;
            return;
        }

        if (orbitCamera != null && orbitCamera.blockInput)
        {
            tapButton = 0;
            return;
        }
        if (paintInputBlocker != null && paintInputBlocker.ToolsDormant)
        {
            tapButton = 0;
            return;
        }

        // Classify a fresh press: right button → eyedropper tap. Left button with Alt/Command
        // held → assign to brush. Left button with the Eyedropper toggle ON (and no modifier) →
        // live sampling (button 3).
        bool modifierHeld = AltOrCmdHeld();
        // Checked before classifying so a right press inside the window never starts a tap.
        bool suppressRight = Time.unscaledTime < suppressRightTapUntil;
        // Suppression started while a right tap was in flight — abort it.
        if (suppressRight && tapButton == 1)
            tapButton = 0;

        if (tapButton == 0)
        {
            // Right with a modifier held starts nothing; a left press with a modifier takes
            // precedence over the toggle-driven mode 3.
            if (PointerInput.RightWasPressedThisFrame() && !modifierHeld && !suppressRight)
                BeginTap(1);
            else if (PointerInput.WasPressedThisFrame() && modifierHeld)
                BeginTap(2);
            else if (PointerInput.WasPressedThisFrame() && !modifierHeld && toolsPanel != null && toolsPanel.EyedropperActive)
                BeginTap(3);
            else
                return;

            // Press began over UI? Abort, so the HUD doesn't sample the 3D scene.
            if (IsPointerOverUI(tapDownPos))
            {
                tapButton = 0;
                return;
            }

            // Live mode: sample right away at the press position.
            if (tapButton == 3)
                LivePick(tapDownPos);
            return;
        }

        // Mode 3 samples continuously while the pointer is down and picks once more on release;
        // movement and hold-duration limits don't apply to it.
        if (tapButton == 3)
        {
            if (PointerInput.WasReleasedThisFrame())
            {
                Vector2 releasePos = PointerInput.Position();
                // Cleared before picking, so a release over UI still ends live mode.
                tapButton = 0;
                if (!IsPointerOverUI(releasePos))
                    Pick(releasePos);
            }
            else
            {
                Vector2 hoverPos = PointerInput.Position();
                // Samples every frame while held; hovering over UI skips that frame without ending
                // the press.
                if (!IsPointerOverUI(hoverPos))
                    LivePick(hoverPos);
            }
            return;
        }

        // Modes 1/2 resolve on release, or die when the pointer moves too far / holds too long.
        bool rightRelease = tapButton == 1 && PointerInput.RightWasReleasedThisFrame();
        bool leftRelease = tapButton == 2 && PointerInput.WasReleasedThisFrame();
        if (rightRelease || leftRelease)
        {
            Vector2 upPos = PointerInput.Position();
            float moved = (upPos - tapDownPos).magnitude;
            float held = Time.unscaledTime - tapDownTime;
            // Cleared before the limit checks, so a failed tap never lingers.
            tapButton = 0;
            if (moved > tapMaxMovePixels || held > tapMaxDurationSeconds)
                return;
            // Release over UI → swallow.
            if (IsPointerOverUI(upPos))
                return;
            Pick(upPos);
        }
        else if ((PointerInput.Position() - tapDownPos).magnitude > tapMaxMovePixels
                 || Time.unscaledTime - tapDownTime > tapMaxDurationSeconds)
        {
            tapButton = 0; // It was an orbit drag or long hold.
        }
    }

    private void BeginTap(int button)
    {
        tapButton = button;
        tapDownPos = PointerInput.Position();
        tapDownTime = Time.unscaledTime;
    }

    private static bool AltOrCmdHeld()
    {
        Keyboard kb = Keyboard.current;
        // Without a keyboard no modifier counts as held.
        return kb != null
            && (kb.leftAltKey.isPressed
                || kb.rightAltKey.isPressed
                || kb.leftCommandKey.isPressed
                || kb.rightCommandKey.isPressed);
    }

    // Samples the composite result texture at the clicked UV, then assigns the picked color to
    // the brush.
    private void Pick(Vector2 pos)
    {
        // Toolbar average mode: color averaged over the brush footprint.
        if (AverageActive())
        {
            PickAverage(pos);
            return;
        }

        if (viewCamera == null) viewCamera = Camera.main;
        if (viewCamera == null) return;

        Ray ray = viewCamera.ScreenPointToRay(pos);
        if (!(paintEngine != null
              ? paintEngine.PaintRaycast(ray, Mathf.Infinity, OrientationGizmo.PaintRaycastMask(), out RaycastHit hit)
              : Physics.Raycast(ray, out hit, Mathf.Infinity, OrientationGizmo.PaintRaycastMask())))
            return;
        // Without a triangle index there is no valid UV to read from.
        if (hit.triangleIndex < 0) return; // collider fallback gives no UV

        var paintManager = ResolvePaintManager(hit);
        if (paintManager == null || !paintManager.Initialized) return;

        // A hover preview on what we're about to read would sample our own paint.
        if (decalBrush == null) decalBrush = FindObjectOfType<DecalBrushController>(true);
        if (decalBrush != null) decalBrush.RevertHoverPreview();

        // Returns a new texture each call; it is destroyed below right after one read.
        Texture2D resultTexture = paintManager.GetResultTexture(true); // isComposite=true
        if (resultTexture == null) return;

        Vector2 uv = hit.textureCoord;
        // Bilinear read, so a click near a texel edge blends neighbours, unlike the nearest-texel
        // read in SampleColorAt.
        Color pickedColor = resultTexture.GetPixelBilinear(uv.x, uv.y);
        UnityEngine.Object.Destroy(resultTexture);

        // Alpha forced to 1 so a transparent area still gives an opaque brush color.
        paintEngine.SetBrushColorFromTool(new Color(pickedColor.r, pickedColor.g, pickedColor.b, 1f));
    }

    // Samples the color under the pointer while it is still down and assigns it to the brush
    // (or averages when average mode is active).
    private void LivePick(Vector2 pos)
    {
        if (paintEngine == null) return;
        if (AverageActive())
        {
            PickAverage(pos);
            return;
        }
        // A failed sample leaves the brush color unchanged.
        if (SampleColorAt(pos, out Color c))
            paintEngine.SetBrushColorFromTool(c);
    }

    // Eyedropper average mode: sample the color under the tap, six points on a ring at half the
    // footprint and ten points on a ring at the full footprint, then use the mean as the brush
    // color.
    private void PickAverage(Vector2 pos)
    {
        if (paintEngine == null) return;

        // Measures once per pick, so all 17 points share one footprint.
        float footprint = CurrentAverageRadiusPx();
        float rSum = 0f, gSum = 0f, bSum = 0f;
        int count = 0;

        // Center sample.
        if (SampleColorAt(pos, out Color c))
        {
            rSum += c.r; gSum += c.g; bSum += c.b; count++;
        }

        const int SurroundCount = 6;
        // E.g. a footprint of 12 px puts the inner ring at 6 px, spokes every 60 degrees.
        float surroundRadiusPx = footprint * 0.5f;
        for (int i = 0; i < SurroundCount; i++)
        {
            float angle = i * Mathf.PI * 2f / SurroundCount;
            Vector2 offset = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * surroundRadiusPx;
            if (!SampleColorAt(pos + offset, out Color sc)) continue;
            rSum += sc.r; gSum += sc.g; bSum += sc.b; count++;
        }

        // Outer ring at the full footprint, offset by half a step from the inner spokes.
        const int OuterRingCount = 10;
        for (int i = 0; i < OuterRingCount; i++)
        {
            // Outer points sit at 18, 54, 90 ... degrees, 36 degrees apart.
            float angle = (i + 0.5f) * Mathf.PI * 2f / OuterRingCount;
            Vector2 offset = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * footprint;
            // Points that miss the model are skipped rather than counted as white, so the mean
            // covers only surface hits.
            if (!SampleColorAt(pos + offset, out Color sc)) continue;
            rSum += sc.r; gSum += sc.g; bSum += sc.b; count++;
        }
        // No hit at all leaves the brush color unchanged.
        if (count == 0) return;

        paintEngine.SetBrushColorFromTool(new Color(rSum / count, gSum / count, bSum / count, 1f));
    }

    // Raycast + read the result render texture at one screen position. Alpha is forced to 1.
    public bool SampleColorAt(Vector2 screenPos, out Color color)
    {
        color = Color.white;
        if (viewCamera == null) viewCamera = Camera.main;
        if (viewCamera == null) return false;

        Ray ray = viewCamera.ScreenPointToRay(screenPos);
        if (!(paintEngine != null
              ? paintEngine.PaintRaycast(ray, Mathf.Infinity, OrientationGizmo.PaintRaycastMask(), out RaycastHit hit)
              : Physics.Raycast(ray, out hit, Mathf.Infinity, OrientationGizmo.PaintRaycastMask())))
            return false;
        if (hit.triangleIndex < 0) return false; // collider fallback gives no UV

        var paintManager = ResolvePaintManager(hit);
        if (paintManager == null || !paintManager.Initialized) return false;

        // GPU texel read: one pixel copied from the result render texture.
        RenderTexture resultRT = paintManager.GetResultRenderTexture();
        if (resultRT == null) return false;

        Vector2 uv = hit.textureCoord;
        // E.g. u = 1.0 on a 1024-wide texture floors to 1024, which clamps to 1023.
        int px = Mathf.Clamp(Mathf.FloorToInt(uv.x * resultRT.width), 0, resultRT.width - 1);
        int py = Mathf.Clamp(Mathf.FloorToInt(uv.y * resultRT.height), 0, resultRT.height - 1);

        if (previewSampleTex == null)
            previewSampleTex = new Texture2D(1, 1, TextureFormat.ARGB32, false);

        // The active render texture is restored afterwards so other rendering is undisturbed.
        RenderTexture previous = RenderTexture.active;
        RenderTexture.active = resultRT;
        // Reads from the active render texture, so it must be set just before.
        previewSampleTex.ReadPixels(new Rect(px, py, 1, 1), 0, 0, false);
        previewSampleTex.Apply(false);
        RenderTexture.active = previous;

        Color pixel = previewSampleTex.GetPixel(0, 0);
        color = new Color(pixel.r, pixel.g, pixel.b, 1f);
        return true;
    }

    private PaintManager ResolvePaintManager(RaycastHit hit)
    {
        if (paintEngine == null) return null;

        var hitObj = hit.collider != null ? hit.collider.gameObject : null;
        if (hitObj == null) return null;

        Mesh hitMesh = GetHitMesh(hit);
        // With no resolvable mesh, submesh 0 is assumed.
        int hitSubMesh = hitMesh != null ? SubMeshFromTriangle(hitMesh, hit.triangleIndex) : 0;
        PaintManager fallback = null;
        foreach (var runtimePm in paintEngine.activePaintManagers)
        {
            // Only initialized managers on the hit object itself qualify.
            if (runtimePm == null || !runtimePm.Initialized || runtimePm.gameObject != hitObj) continue;

            if (runtimePm.SubMesh == hitSubMesh)
                return runtimePm;

            // Several managers can share one object; prefer the one whose SubMesh owns this
            // triangle, otherwise the first match.
            if (fallback == null)
                fallback = runtimePm;
        }
        return fallback;
    }

    private static Mesh GetHitMesh(RaycastHit hit)
    {
        if (hit.collider == null) return null;
        var meshCol = hit.collider as MeshCollider;
        if (meshCol != null && meshCol.sharedMesh != null) return meshCol.sharedMesh;

        var mf = hit.collider.GetComponent<MeshFilter>();
        if (mf != null && mf.sharedMesh != null) return mf.sharedMesh;

        var smr = hit.collider.GetComponent<SkinnedMeshRenderer>();
        if (smr != null && smr.sharedMesh != null) return smr.sharedMesh;

        return null;
    }

    private static int SubMeshFromTriangle(Mesh mesh, int triangleIndex)
    {
        // Single-submesh meshes skip the index search.
        if (mesh == null || mesh.subMeshCount <= 1) return 0;

        // Each triangle uses three index entries, so triangle 10 starts at index 30.
        int indexStart = triangleIndex * 3;
        for (int submeshIndex = 0; submeshIndex < mesh.subMeshCount; submeshIndex++)
        {
            var sm = mesh.GetSubMesh(submeshIndex);
            if (indexStart >= sm.indexStart && indexStart < sm.indexStart + sm.indexCount)
                return submeshIndex;
        }

        // An index outside every submesh range falls back to 0.
        return 0;
    }

    private bool IsPointerOverUI(Vector2 screenPos)
    {
        if (uiDocument == null || uiDocument.rootVisualElement == null) return false;
        var panel = uiDocument.rootVisualElement.panel;
        if (panel == null) return false;
        Vector2 panelPos = RuntimePanelUtils.ScreenToPanel(panel,
            new Vector2(screenPos.x, Screen.height - screenPos.y));
        // Any element under the point counts as UI, including containers.
        return panel.Pick(panelPos) != null;
    }
}
