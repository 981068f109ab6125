using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;
using XDPaint;
using JalnoNor.PBR;
using XDPaint.Controllers;

/// <summary>
/// The main decal brush. A press on the model starts a stroke (elsewhere the press is the camera's,
/// as OrbitCamera expects); every dab is placed along the pointer path with DecalSettings (radius,
/// angle, jitter, orientation, tip texture), rendered through DecalBridge in the engine's brush colour
/// into the manager's stroke scratch and composited over the stroke-start snapshot of each layer it
/// writes: the albedo's active layer when the channel write mask lets colour through, and the PBR
/// channels PlainStrokeChannels fans the stroke out to, in their values (an erasing stroke flattens
/// those through BumpEraseFlatten); with the Opacity chip on, the albedo's alpha and the part's
/// TransparencyMask go towards the goal opacity. While the Bump tool is active the dabs go in its grey
/// into its Height or Normal channel instead; while the Wear tool is active, its preset's values into
/// the channels it writes; with a material armed, each channel's stencil. With symmetry on, each dab
/// is repeated at the hit of the view ray mirrored across the symmetry plane. Release commits each
/// touched layer once (one undo step, the mask's with it).
/// </summary>
public class DecalBrushController : MonoBehaviour
{
    [Header("References")]
    public PaintEngine paintEngine;
    public LayerManager layerManager;
    [Tooltip("Renders each dab through PaintIn3D.")]
    public DecalBridge decalBridge;
    [Tooltip("Brush settings every dab reads.")]
    public DecalSettings settings;
    [Tooltip("View camera; null uses Camera.main.")]
    public Camera viewCamera;
    public SymmetrySettings symmetry;
    public PaintInputBlocker paintInputBlocker;
    public OrbitCamera orbitCamera;
    public UIDocument uiDocument;
    public StrokeDepthLock depthLock;
    [Tooltip("Lazy-mouse rope; when active the stroke follows its brush point.")]
    public SmoothFollowBrush followBrush;
    [Tooltip("Facing-angle cutoff that writes the settings' normal front/fade.")]
    public BrushAngleCutoff brushAngle;
    [Tooltip("Island mask that keeps dabs on the connected surface under the hit.")]
    public SurfaceIslandMask surfaceIsland;
    [Tooltip("While its tool is active the brush paints its grey into its channel, its step as the opacity.")]
    public BumpToolController bumpTool;
    [Tooltip("While its tool is active the brush paints its preset's values into the channels it writes.")]
    public WearToolController wearTool;
    [Tooltip("With a material armed the brush stamps its stencils instead of the brush colour.")]
    public MaterialBrushController materialBrush;
    [Tooltip("The channel write mask and the PBR channel values a plain stroke writes.")]
    public PlainStrokeChannels plainStroke;
    [Tooltip("Whether erasing a PBR channel flattens it to its neutral value.")]
    public BumpEraseFlatten eraseFlatten;
    [Tooltip("Per-part see-through mask a stroke under the goal opacity moves.")]
    public TransparencyMask transparencyMask;
    public TransparencyMaskHistory transparencyHistory;
    [Tooltip("Selects the channel layer linked to the active albedo layer before a channel is written.")]
    public ChannelGroupTargeting channelTargeting;

    [Header("State")]
    public bool brushActive;
    [Tooltip("Dabs erase the active layer instead of painting.")]
    public bool eraseMode;
    [Tooltip("Run the seam fix (dilate) when a stroke is committed.")]
    public bool autoSeamFix = true;
    [Tooltip("Dabs wrap the surface under the hit instead of projecting through the model.")]
    public bool stickToSurface = true;
    [Tooltip("Mirrored dabs also land on ghosted (hidden) faces.")]
    public bool mirrorPaintsHidden;
    [Tooltip("Strokes are buffered per manager and composited, so overlapping dabs do not build up.")]
    public bool useStrokeBuffer = true;
    [Tooltip("Another tool draws the hover preview through ShowExternalHoverPreview.")]
    public bool externalPreviewOwner;

    [Header("Stroke")]
    [Tooltip("Pen pressure below which no dab is made (0..0.3).")]
    public float pressureThreshold = 0.04f;
    [Tooltip("Exponential smoothing of the pointer path (0 = none, 0.9 = heavy).")]
    public float strokeSmoothing = 0.3f;
    [Tooltip("Dab spacing as a fraction of the dab diameter.")]
    public float dabSpacingFraction = 0.25f;

    private class StrokeTarget
    {
        public RenderTexture snapshot;
    }

    private readonly Dictionary<PaintManager, StrokeTarget> stroke = new Dictionary<PaintManager, StrokeTarget>();
    /// <summary>Managers whose stroke scratch this stroke has cleared and drawn into.</summary>
    private readonly HashSet<PaintManager> scratchStarted = new HashSet<PaintManager>();
    /// <summary>Each touched part's transparency mask as the stroke found it.</summary>
    private readonly Dictionary<int, Texture2D> maskBefore = new Dictionary<int, Texture2D>();
    private readonly List<PaintChannel> fanOut = new List<PaintChannel>();
    private bool strokePainting;
    private bool externalStroke;
    private Vector2 lastScreen;
    private Vector2 smoothed;
    private Vector2 lastDirection = Vector2.up;
    private float leftover;
    private bool previewing;

    private Camera Cam() { return viewCamera != null ? viewCamera : Camera.main; }

    /// <summary>True when dabs face the camera; false when they follow the surface normal.</summary>
    public bool ScreenOriented()
    {
        return settings == null || settings.orientation == OrientationMode.Screen;
    }

    /// <summary>True when the decal box is projected along the surface normal (normal orientation).</summary>
    public bool DabProjectsAlongNormal()
    {
        return !ScreenOriented();
    }

    private bool BumpActive => bumpTool != null && bumpTool.IsActive;
    private bool WearActive => wearTool != null && wearTool.IsActive;

    /// <summary>True when the channel write mask lets the stroke write the channel (no mask: every channel).</summary>
    private bool Writes(PaintChannel ch)
    {
        return plainStroke == null || plainStroke.writeMask == null || plainStroke.writeMask.IsWriting(ch);
    }

    /// <summary>
    /// True while another part (a projecting reference, the lighting gizmo) has taken XDPaint's InputController
    /// from the blocker and switched painting off through it.
    /// </summary>
    private bool InputHeldOff => paintInputBlocker != null && paintInputBlocker.blockingSuppressed
        && InputController.Instance != null && !InputController.Instance.enabled;

    private void Update()
    {
        bool dormant = paintInputBlocker != null && (paintInputBlocker.ToolsDormant || InputHeldOff);
        if (!(brushActive || BumpActive || WearActive) || dormant || settings == null || Cam() == null || !PointerInput.HasDevice())
        {
            if (strokePainting && !externalStroke) EndStroke();
            return;
        }
        Vector2 raw = followBrush != null && followBrush.IsActive() ? followBrush.brushScreen : PointerInput.Position();
        bool nav = orbitCamera != null && (orbitCamera.isRotating || orbitCamera.isRecentering || orbitCamera.paintSuppressedByNav);
        if (PointerInput.WasPressedThisFrame() && !nav && !OverUI(raw) && Raycast(Cam().ScreenPointToRay(raw), out RaycastHit _))
        {
            RevertHoverPreview();
            BeginStroke(raw);
            DabAt(raw);
        }
        else if (strokePainting && PointerInput.IsPressed())
        {
            if (nav) { EndStroke(); return; }
            smoothed = Vector2.Lerp(smoothed, raw, 1f - Mathf.Clamp(strokeSmoothing, 0f, 0.9f));
            DabSegment(lastScreen, smoothed);
        }
        else if (strokePainting && PointerInput.WasReleasedThisFrame())
        {
            DabSegment(lastScreen, raw);
            EndStroke();
        }
    }

    private void BeginStroke(Vector2 start)
    {
        strokePainting = true;
        lastScreen = smoothed = start;
        leftover = 0f;
        if (settings != null) settings.RollTileOffset();
        if (orbitCamera != null) orbitCamera.blockInput = true;
    }

    private void EndStroke()
    {
        foreach (KeyValuePair<PaintManager, StrokeTarget> kv in stroke)
        {
            if (kv.Key != null && layerManager != null)
            {
                if (layerManager.paintMask != null) layerManager.paintMask.RestoreMasked(kv.Key, kv.Value.snapshot, layerManager.GetActiveLayerRenderTexture(kv.Key));
                layerManager.CommitActiveLayer(kv.Key, autoSeamFix);
            }
            if (kv.Value.snapshot != null) RenderTexture.ReleaseTemporary(kv.Value.snapshot);
        }
        stroke.Clear();
        scratchStarted.Clear();
        if (maskBefore.Count > 0 && transparencyHistory != null) transparencyHistory.PushState();
        foreach (Texture2D before in maskBefore.Values) Destroy(before);
        maskBefore.Clear();
        strokePainting = false;
        externalStroke = false;
        if (orbitCamera != null) orbitCamera.blockInput = false;
    }

    /// <summary>
    /// Starts a stroke that another tool (the airbrush) feeds dab by dab through DabExternal; false, and no
    /// stroke, when the point is off the model (the press is the camera's).
    /// </summary>
    public bool BeginExternalStroke(Vector2 screen)
    {
        if (settings == null || Cam() == null || !Raycast(Cam().ScreenPointToRay(screen), out RaycastHit _)) return false;
        RevertHoverPreview();
        if (strokePainting) EndStroke();
        BeginStroke(screen);
        externalStroke = true;
        return true;
    }

    /// <summary>One dab of the external stroke at a screen point.</summary>
    public void DabExternal(Vector2 screen)
    {
        if (externalStroke) DabAt(screen);
    }

    /// <summary>Commits the external stroke (one undo step).</summary>
    public void EndExternalStroke()
    {
        if (externalStroke) EndStroke();
    }

    /// <summary>Stamps dabs along a screen segment as one committed stroke.</summary>
    public void StampScreenLine(Vector2 from, Vector2 to)
    {
        StampScreenLineByDensity(from, to, 1f);
    }

    /// <summary>Stamps a segment as one stroke; density multiplies the dab count (2 = twice as close).</summary>
    public void StampScreenLineByDensity(Vector2 from, Vector2 to, float density)
    {
        StampScreenPolyline(new[] { from, to }, density, false);
    }

    /// <summary>Stamps a screen path as one committed stroke; closed adds the closing segment.</summary>
    public void StampScreenPolyline(IList<Vector2> path, float density, bool closed)
    {
        if (path == null || path.Count == 0 || settings == null || Cam() == null) return;
        if (strokePainting) EndStroke();
        float saved = dabSpacingFraction;
        dabSpacingFraction = saved / Mathf.Max(0.05f, density);
        BeginStroke(path[0]);
        DabAt(path[0]);
        for (int i = 1; i < path.Count; i++) DabSegment(path[i - 1], path[i]);
        if (closed && path.Count > 2) DabSegment(path[path.Count - 1], path[0]);
        EndStroke();
        dabSpacingFraction = saved;
    }

    /// <summary>Shows a single dab at screenPos on the layer until the next revert (owned by another tool).</summary>
    public void ShowExternalHoverPreview(Vector2 screenPos)
    {
        if (strokePainting || settings == null || Cam() == null) return;
        RevertHoverPreview();
        previewing = true;
        DabAt(screenPos);
    }

    public void ClearExternalPreview()
    {
        RevertHoverPreview();
    }

    /// <summary>Puts back the layer pixels a hover preview dab covered.</summary>
    public void RevertHoverPreview()
    {
        if (!previewing) return;
        previewing = false;
        foreach (KeyValuePair<PaintManager, StrokeTarget> kv in stroke)
        {
            RenderTexture layer = layerManager != null ? layerManager.GetActiveLayerRenderTexture(kv.Key) : null;
            if (layer != null && kv.Value.snapshot != null) Graphics.Blit(kv.Value.snapshot, layer);
            if (kv.Value.snapshot != null) RenderTexture.ReleaseTemporary(kv.Value.snapshot);
            if (kv.Key != null && kv.Key.Initialized) kv.Key.Render();
        }
        stroke.Clear();
        scratchStarted.Clear();
    }

    private void DabSegment(Vector2 from, Vector2 to)
    {
        Vector2 d = to - from;
        float dist = d.magnitude;
        if (dist < 0.001f) return;
        lastDirection = d / dist;
        float step = Mathf.Max(1f, 2f * ScreenRadiusAt(to) * Mathf.Max(0.01f, dabSpacingFraction));
        float t = step - leftover;
        int guard = 0;
        while (t <= dist && guard++ < 2048)
        {
            DabAt(from + lastDirection * t);
            t += step;
        }
        leftover = dist - (t - step);
        lastScreen = to;
    }

    private void DabAt(Vector2 screen)
    {
        lastScreen = screen;
        if (PointerInput.StylusMode() && PointerInput.Pressure() < pressureThreshold) return;
        Ray ray = Cam().ScreenPointToRay(screen);
        RaycastHit hit;
        if (!Raycast(ray, out hit)) return;
        if (!StrokeDepthLock.Gate(depthLock, hit.point, settings.radius)) return;
        float jitter = settings.rotationJitter > 0f ? Random.Range(-settings.rotationJitter, settings.rotationJitter) : 0f;
        float follow = settings.followStroke ? Mathf.Atan2(lastDirection.x, lastDirection.y) * Mathf.Rad2Deg : 0f;
        Quaternion rot = DabRotation(hit.normal, Cam().transform.forward, Cam().transform.up, follow + jitter);
        PaintDab(hit, rot);
        Ray mirrored;
        if (symmetry != null && symmetry.CanMirror() && symmetry.TryMirrorRay(ray, out mirrored) && Raycast(mirrored, out RaycastHit mhit))
        {
            Vector3 mup = symmetry.MirrorDirection(Cam().transform.up);
            PaintDab(mhit, DabRotation(mhit.normal, symmetry.MirrorDirection(Cam().transform.forward), mup, -(follow + jitter)));
        }
    }

    private static Quaternion DabRotation(Vector3 normal, Vector3 viewForward, Vector3 viewUp, float extraDeg)
    {
        Vector3 forward = viewForward;
        if (normal.sqrMagnitude > 1e-8f && Vector3.Dot(normal, viewForward) < 0f) forward = -normal;
        return Quaternion.LookRotation(forward, viewUp) * Quaternion.AngleAxis(extraDeg, Vector3.forward);
    }

    private bool Raycast(Ray ray, out RaycastHit hit)
    {
        bool ok = paintEngine != null
            ? paintEngine.PaintRaycast(ray, float.PositiveInfinity, OrientationGizmo.PaintRaycastMask(), out hit)
            : Physics.Raycast(ray, out hit, float.PositiveInfinity, OrientationGizmo.PaintRaycastMask());
        return ok && hit.collider != null && hit.triangleIndex >= 0;
    }

    /// <summary>Renders one dab into the hit manager's stroke scratch and composites the stroke onto each layer the dab writes.</summary>
    private void PaintDab(RaycastHit hit, Quaternion rotation)
    {
        PaintManager pm = ResolvePaintManager(hit);
        if (pm == null || layerManager == null || decalBridge == null) return;
        RenderTexture albedo = layerManager.GetActiveLayerRenderTexture(pm);
        if (albedo == null) return;
        bool bump = BumpActive;
        decalBridge.useDabColorOverride = true;
        decalBridge.dabColorOverride = bump ? bumpTool.GreyColor : paintEngine.brushColor;
        RenderTexture scratch = decalBridge.RenderDecal(pm, hit.point, rotation, settings, albedo, scratchStarted.Add(pm));
        if (scratch == null) return;
        float opacity = Mathf.Clamp01(settings.opacity);
        float goal = Writes(PaintChannel.Opacity) ? Mathf.Clamp01(settings.targetAlpha) : 1f;
        if (bump)
        {
            WriteDab(pm, bumpTool.Channel, scratch, Mathf.Clamp01(bumpTool.step), Mathf.Clamp01(settings.targetAlpha), false, null, null);
            return;
        }
        if (WearActive)
        {
            WearToolPreset preset = wearTool.preset;
            if (preset.Writes(PaintChannel.Albedo))
                WriteDab(pm, PaintChannel.Albedo, scratch, opacity, 1f, false, preset.ColorFor(PaintChannel.Albedo, wearTool.compensateColorSpace), null);
            foreach (PaintChannel ch in preset.FanOutChannels(fanOut))
                WriteDab(pm, ch, scratch, opacity, 1f, false, preset.ColorFor(ch, wearTool.compensateColorSpace), null);
            return;
        }
        if (!eraseMode && materialBrush != null && materialBrush.IsActive)
        {
            Texture2D albedoStencil = materialBrush.StencilFor(pm, PaintChannel.Albedo);
            if (albedoStencil != null)
            {
                materialBrush.NoteStrokeCredit();
                WriteDab(pm, PaintChannel.Albedo, scratch, opacity, goal, false, null, albedoStencil);
            }
            foreach (PaintChannel ch in materialBrush.StrokeChannels())
            {
                Texture2D stencil = materialBrush.StencilFor(pm, ch);
                if (stencil != null) WriteDab(pm, ch, scratch, opacity, 1f, false, null, stencil);
            }
        }
        else
        {
            if (Writes(PaintChannel.Albedo)) WriteDab(pm, PaintChannel.Albedo, scratch, opacity, goal, eraseMode, null, null);
            bool flatten = eraseMode && eraseFlatten != null && eraseFlatten.ShouldFlatten();
            if (plainStroke != null && plainStroke.WillFanOut())
                foreach (PaintChannel ch in plainStroke.FanOutChannels(pm, fanOut))
                    WriteDab(pm, ch, scratch, opacity, 1f, eraseMode && !flatten, flatten ? eraseFlatten.FlatColorFor(ch) : plainStroke.ColorFor(ch), null);
        }
        if (!eraseMode) StrokeTransparency(pm, scratch, opacity, goal);
    }

    /// <summary>
    /// Composites the stroke onto the active layer of the part's channel (made on first need), from the
    /// layer as the stroke found it; the colour brought in is <paramref name="fill"/>, else the stencil's
    /// texel, else the stroke's own.
    /// </summary>
    private void WriteDab(PaintManager pm, PaintChannel ch, RenderTexture scratch, float opacity, float targetAlpha, bool erase, Color? fill, Texture2D stencil)
    {
        PaintManager target = paintEngine.EnsureChannelManager(pm, ch);
        if (target == null) return;
        StrokeTarget st;
        if (!stroke.TryGetValue(target, out st))
        {
            if (channelTargeting != null) channelTargeting.TargetChannel(pm, ch);
            RenderTexture start = layerManager.GetActiveLayerRenderTexture(target);
            if (start == null) return;
            st = new StrokeTarget { snapshot = RenderTexture.GetTemporary(start.descriptor) };
            Graphics.Blit(start, st.snapshot);
            stroke[target] = st;
        }
        RenderTexture layer = layerManager.GetActiveLayerRenderTexture(target);
        if (fill.HasValue) fill = paintEngine.PaintColorFor(target, fill.Value);
        CompositeStroke(st.snapshot, scratch, layer, opacity, targetAlpha, erase, fill, stencil);
        if (target.Initialized) target.Render();
    }

    /// <summary>
    /// With the goal opacity below 1 (or the part already see-through), moves the part's transparency mask
    /// under the stroke from where the stroke found it towards the goal; the mask history gets its
    /// baseline before the first change.
    /// </summary>
    private void StrokeTransparency(PaintManager pm, RenderTexture scratch, float opacity, float goal)
    {
        if (transparencyMask == null || previewing || !Writes(PaintChannel.Opacity)) return;
        int index = transparencyMask.IndexOfManager(pm);
        if (index < 0 || (goal >= 1f && !transparencyMask.ShouldApply(index))) return;
        Texture2D before;
        if (!maskBefore.TryGetValue(index, out before))
        {
            if (transparencyHistory != null) transparencyHistory.CaptureBaselineIfEmpty();
            before = transparencyMask.ReadLiveMask(index);
            maskBefore[index] = before;
        }
        Texture2D over = PaintEngine.ReadBack(scratch);
        Color[] m = before.GetPixels(), s = over.GetPixels();
        for (int i = 0; i < m.Length; i++) m[i].a = Mathf.Lerp(m[i].a, goal, Mathf.Clamp01(s[i].a * opacity));
        over.SetPixels(m);
        over.Apply();
        transparencyMask.SetLiveMask(index, over);
        DestroyImmediate(over);
    }

    /// <summary>
    /// The layer becomes the snapshot with the stroke over it: the stroke's alpha times the opacity drives
    /// the texel's alpha towards targetAlpha (towards 0 when erasing) and, painting, brings in the stroke colour
    /// (or <paramref name="fill"/>, or the stencil's texel).
    /// </summary>
    private static void CompositeStroke(RenderTexture snapshot, RenderTexture strokeTex, RenderTexture layer, float opacity, float targetAlpha, bool erase,
        Color? fill, Texture2D stencil)
    {
        Texture2D below = PaintEngine.ReadBack(snapshot), over = PaintEngine.ReadBack(strokeTex);
        Color[] px = below.GetPixels(), s = over.GetPixels();
        for (int i = 0; i < px.Length; i++)
        {
            float k = Mathf.Clamp01(s[i].a * opacity);
            if (k <= 0f) continue;
            Color d = px[i];
            float a = Mathf.Lerp(d.a, erase ? 0f : targetAlpha, k);
            if (!erase)
            {
                Color c = fill ?? (stencil != null ? stencil.GetPixel(i % below.width, i / below.width) : s[i]);
                float wd = d.a * (1f - k);
                d = (c * k + d * wd) / (k + wd);
            }
            d.a = a;
            px[i] = d;
        }
        below.SetPixels(px);
        below.Apply();
        Graphics.Blit(below, layer);
        DestroyImmediate(below);
        DestroyImmediate(over);
    }

    private PaintManager ResolvePaintManager(RaycastHit hit)
    {
        if (paintEngine == null) return null;
        GameObject go = hit.collider.gameObject;
        Mesh mesh = hit.collider is MeshCollider mc ? mc.sharedMesh : null;
        int submesh = 0;
        if (mesh != null && mesh.subMeshCount > 1)
        {
            int idx = hit.triangleIndex * 3;
            for (int s = 0; s < mesh.subMeshCount; s++)
            {
                UnityEngine.Rendering.SubMeshDescriptor d = mesh.GetSubMesh(s);
                if (idx >= d.indexStart && idx < d.indexStart + d.indexCount) { submesh = s; break; }
            }
        }
        PaintManager any = null;
        foreach (PaintManager pm in paintEngine.activePaintManagers)
        {
            if (pm == null || !pm.Initialized || pm.gameObject != go) continue;
            if (pm.SubMesh == submesh) { any = pm; break; }
            if (any == null) any = pm;
        }
        return any != null && !paintEngine.IsPaintBlocked(any) ? any : null;
    }

    private float ScreenRadiusAt(Vector2 screen)
    {
        Camera cam = Cam();
        RaycastHit hit;
        if (settings == null || !Raycast(cam.ScreenPointToRay(screen), out hit)) return 8f;
        Vector3 c = cam.WorldToScreenPoint(hit.point);
        Vector3 e = cam.WorldToScreenPoint(hit.point + cam.transform.right * settings.radius);
        return Mathf.Max(1f, Vector2.Distance(c, e));
    }

    private bool OverUI(Vector2 screen)
    {
        if (uiDocument == null || uiDocument.rootVisualElement == null || uiDocument.rootVisualElement.panel == null) return false;
        IPanel panel = uiDocument.rootVisualElement.panel;
        return panel.Pick(RuntimePanelUtils.ScreenToPanel(panel, new Vector2(screen.x, Screen.height - screen.y))) != null;
    }

    private void OnDisable()
    {
        RevertHoverPreview();
        if (strokePainting) EndStroke();
    }
}
