/*
 * Builds a brush tip or height texture by drawing on a UI pad. Pointer events on the bound pad
 * element stamp dabs of a tip texture into the canvas, and at the end of each stroke the canvas is
 * encoded and handed to the stamp manager as the live brush tip, or to the texture library as the
 * live height texture, depending on the canvas height mode. Size, strength and height mode persist
 * through PlayerPrefs. The tip in sourceTip, its ownership flag, and the seed flags are shared
 * across opening, drawing and source-switching calls. BindPad reads canvas.Pad for its background,
 * so canvas should already be set, as Initialize does.
 */
using UnityEngine;
using UnityEngine.UIElements;

public class BrushBuilderPanel : MonoBehaviour
{
    public BrushBuilderCanvas canvas;
    public StampManager stampManager;
    public TextureLibraryManager textureLibrary;
    public StampsPanel stampsPanel;
    public TexturesPanel texturesPanel;
    public DecalSettings decalSettings;
    public StatusBarController statusBar;
    public UIThemeController theme;

    /// <summary>
    /// Local pointer coordinates are divided by this to get UV, and the cursor ring scales with it,
    /// so both rely on the pad content being this many pixels square.
    /// </summary>
    public const float PadPixels = 260f;

    /// <summary>
    /// PlayerPrefs keys: Initialize reads them, and SetSize, SetStrength and SetHeightMode write
    /// them.
    /// </summary>
    public const string KeySize = "smp.brushbuilder.size";
    public const string KeyStrength = "smp.brushbuilder.strength";
    public const string KeyHeight = "smp.brushbuilder.heightmode";
    /// <summary>
    /// Tip radius as a fraction of the pad width, clamped to 0.01..0.5 wherever it is set, so 0.5
    /// gives a dab as wide as the pad. It is multiplied by canvas.resolution for the stamp radius
    /// and by 2*PadPixels for the cursor, e.g. 0.1 gives a 52 px ring.
    /// </summary>
    private float dabRadiusFrac = 0.1f;
    private float strength = 1f;

    private VisualElement padElement;
    private VisualElement root;
    private Label hintLabel;
    private VisualElement padCursor;
    /// <summary>
    /// Last pointer position in pad-local pixels, starting at the pad centre; SetSize redraws the
    /// ring here while the pointer is over the pad.
    /// </summary>
    private float lastCursorX = PadPixels * 0.5f;
    private float lastCursorY = PadPixels * 0.5f;
    /// <summary>
    /// Unscaled time at which a flashed cursor hides; 0 means no flash is pending.
    /// </summary>
    private float cursorHideAt = 0f;
    public float cursorLinger = 1.1f;
    private bool pointerOverPad = false;
    private bool squareSource = false;
    public System.Action<float> onSizeChangedExternally;
    private bool erasing = false;
    private bool drawing = false;
    /// <summary>
    /// lastPadUv is the previous stamp position within a stroke. When lastPadUvValid is false, the
    /// next StampAt places a single dab instead of interpolating. drawPointerId is -1 when no
    /// stroke is active.
    /// </summary>
    private Vector2 lastPadUv;
    private bool lastPadUvValid = false;
    private int drawPointerId = -1;
    /// <summary>
    /// Only a tip built by UseResultAsSource sets ownsSourceTip, so ReleaseOwnedSource destroys
    /// only that texture, never the selected brush texture or the shared static tips.
    /// </summary>
    private Texture2D sourceTip;
    private bool sourceFromLuma = false;
    private bool ownsSourceTip = false;
    /// <summary>
    /// Reused across rebuilds by passing each back into BuildEncoded; destroyed in OnDestroy.
    /// </summary>
    private Texture2D liveShapeTex;
    private Texture2D liveHeightTex;
    /// <summary>
    /// True while the pad holds only the copy of seededFrom and has had no edit since;
    /// MarkPadEdited clears both.
    /// </summary>
    private bool padIsUntouchedSeed = false;
    private Texture seededFrom;
    public System.Action onSourceTakenOver;

    // One shared round tip. No Source picked means round, not an empty tip.
    private static Texture2D roundTip;
    private static Texture2D squareTip;

    public bool IsOpen { get; private set; }

    public void Initialize(UIDocument doc, BrushBuilderCanvas padCanvas)
    {
        canvas = padCanvas;
        if (theme == null)
        {
            theme = FindObjectOfType<UIThemeController>(true);
        }

        // A stored value outside the range is clamped, e.g. 0.8 loads as 0.5 and 0.001 as 0.01.
        dabRadiusFrac = Mathf.Clamp(PlayerPrefs.GetFloat(KeySize, 0.1f), 0.01f, 0.5f);
        strength = Mathf.Clamp01(PlayerPrefs.GetFloat(KeyStrength, 1f));

        if (canvas != null)
        {
            // Stored as an int: any nonzero value turns height mode on.
            canvas.heightMode = PlayerPrefs.GetInt(KeyHeight, 0) != 0;
            canvas.EnsurePad();
        }

        if (doc != null && doc.rootVisualElement != null)
        {
            root = doc.rootVisualElement;
        }
    }

    // Open standing on the current brush. A drawing already on the pad is left alone.
    public void OnWindowOpened()
    {
        IsOpen = true;
        if (canvas != null)
        {
            canvas.EnsurePad();
        }
        // The tip is captured before seeding, so the pad and the stamp tip both start from the
        // same selected brush.
        CaptureSourceTip();
        SeedPadFromLiveBrush();
        RefreshHint();
    }

    // Stands the pad on what is currently selected, same path as "Use as Source". Only an
    // untouched pad is seeded, so reopening on the same tip is a no-op and never fights an
    // unfinished drawing.
    public void SeedPadFromLiveBrush()
    {
        // Only shape mode is ever seeded; height mode always keeps whatever is on the pad.
        if (canvas == null || canvas.heightMode || decalSettings == null)
        {
            return;
        }
        // A pad with content that is not an untouched seed is a user drawing and is left alone.
        if (canvas.HasContent && !padIsUntouchedSeed)
        {
            return;
        }
        Texture current = decalSettings.texture;
        if (current == null)
        {
            return;
        }
        // The same texture is already seeded, so this skips it. A different texture replaces an
        // untouched seed.
        if (padIsUntouchedSeed && current == seededFrom)
        {
            return;
        }
        // preserveTextureColor is passed through; if the load fails, the seed flags are left as
        // they were.
        if (!canvas.LoadFromTexture(current, decalSettings.preserveTextureColor))
        {
            return;
        }
        seededFrom = current;
        padIsUntouchedSeed = true;
        canvas.ClearUndo();
        if (statusBar != null)
        {
            statusBar.SetStatus("Brush Builder: opened on the current brush. Clear wipes the pad and starts empty.");
        }
    }

    private void MarkPadEdited()
    {
        // Called by every edit path (pointer down, clear, invert, undo, mode switch), so a later
        // open never reseeds over the edit.
        padIsUntouchedSeed = false;
        seededFrom = null;
    }

    public void OnWindowClosed()
    {
        IsOpen = false;
        // Ends any stroke still in progress, so closing mid-drag does not leave the panel in the
        // drawing state.
        EndStroke();
    }

    // The tip stamps use: the currently selected brush if there is one, else a round fade.
    public void CaptureSourceTip()
    {
        // The owned tip is released before the reference is replaced, and squareSource is reset so
        // the cursor goes back to a ring.
        ReleaseOwnedSource();
        sourceTip = null;
        sourceFromLuma = false;
        squareSource = false;
        // Only a Texture2D brush is taken; any other Texture leaves sourceTip null, and StampAt
        // then falls back to the round tip.
        if (decalSettings != null && decalSettings.texture is Texture2D brushTex)
        {
            sourceTip = brushTex;
            sourceFromLuma = decalSettings.preserveTextureColor;
        }
    }

    // Feed the pad's own current Output back in as the tip, so shape work stacks.
    public void UseResultAsSource()
    {
        if (canvas == null)
        {
            return;
        }
        ReleaseOwnedSource();
        // Passing null asks for a fresh texture, which this panel then owns and destroys on the
        // next release or in OnDestroy.
        sourceTip = canvas.BuildEncoded(null);
        ownsSourceTip = sourceTip != null;
        // In height mode the result is sampled by luminance rather than as a plain shape.
        sourceFromLuma = canvas.heightMode;

        if (onSourceTakenOver != null)
        {
            onSourceTakenOver();
        }

        if (statusBar != null)
        {
            statusBar.SetStatus("Brush Builder: drawing with the current result. Pick a Source to go back to a plain tip.");
        }
    }

    private void ReleaseOwnedSource()
    {
        if (ownsSourceTip && sourceTip != null)
        {
            Destroy(sourceTip);
        }
        ownsSourceTip = false;
        sourceTip = null;
    }

    public void SetSourceShape(string kind)
    {
        // "brush" returns to the selected decal texture, "square" picks the square tip, and any
        // other string, null included, picks the round tip.
        if (kind == "brush")
        {
            CaptureSourceTip();
            return;
        }
        ReleaseOwnedSource();
        squareSource = kind == "square";
        sourceTip = squareSource ? SquareTip() : RoundTip();
        sourceFromLuma = false;
        FlashCentredCursor();
    }

    /// <summary>
    /// Created lazily and shared by all panels through a static field; HideAndDontSave keeps it out
    /// of scene saves and unloads.
    /// </summary>
    public static Texture2D RoundTip()
    {
        if (roundTip == null)
        {
            roundTip = MakeTip(false);
        }
        return roundTip;
    }

    public static Texture2D SquareTip()
    {
        if (squareTip == null)
        {
            squareTip = MakeTip(true);
        }
        return squareTip;
    }

    /// <summary>
    /// d is the normalised distance from the centre, 0 at the centre and 1 at the edge: the largest
    /// axis offset for the square, Euclidean distance for the round. Alpha stays 255 up to the
    /// inner band start and eases to 0 at d = 1. For the round tip (c = 63.5), d = 0.775 gives band
    /// 0.5, SmoothStep 0.5 and alpha 128. Corners beyond d = 1 clamp to alpha 0.
    /// </summary>
    private static Texture2D MakeTip(bool square)
    {
        // Logic size, not the encode resolution: this is only the falloff, the encode scales it.
        const int n = 128;
        // RGBA32 with no mipmaps; the final true creates the texture in linear colour space.
        Texture2D tex = new Texture2D(n, n, TextureFormat.RGBA32, false, true);
        tex.hideFlags = HideFlags.HideAndDontSave;
        tex.wrapMode = TextureWrapMode.Clamp;
        tex.name = square ? "BuilderSquareTip" : "BuilderRoundTip";

        Color32[] px = new Color32[n * n];
        float c = (n - 1) * 0.5f;
        for (int y = 0; y < n; y++)
        {
            for (int x = 0; x < n; x++)
            {
                float d = square
                    ? Mathf.Max(Mathf.Abs(x - c), Mathf.Abs(y - c)) / c
                    : Mathf.Sqrt((x - c) * (x - c) + (y - c) * (y - c)) / c;
                // Faster fade per brush so the dab reads as a dab and the strength slider has range.
                float band = Mathf.InverseLerp(square ? 0.94f : 0.55f, 1f, d);
                byte a = (byte)Mathf.Clamp(Mathf.RoundToInt(Mathf.SmoothStep(1f, 0f, band) * 255f), 0, 255);
                // RGB is always white, so the shape lives only in alpha.
                px[y * n + x] = new Color32(255, 255, 255, a);
            }
        }
        tex.SetPixels32(px);
        tex.Apply(false);
        return tex;
    }

    public void BindPad(VisualElement pad)
    {
        padElement = pad;
        if (padElement == null)
        {
            return;
        }

        padElement.pickingMode = PickingMode.Position;
        // All handlers use bubbling (NoTrickleDown), and each pointer handler stops propagation
        // once it has used an event.
        padElement.RegisterCallback<PointerDownEvent>(OnPadDown, TrickleDown.NoTrickleDown);
        padElement.RegisterCallback<PointerMoveEvent>(OnPadMove, TrickleDown.NoTrickleDown);
        padElement.RegisterCallback<PointerUpEvent>(OnPadUp, TrickleDown.NoTrickleDown);
        // If pointer capture is lost, such as when another element takes it, the stroke ends
        // without the live brush being rebuilt.
        padElement.RegisterCallback<PointerCaptureOutEvent>(evt => { EndStroke(); }, TrickleDown.NoTrickleDown);

        // Wheel resizes the tip.
        padElement.RegisterCallback<WheelEvent>(evt =>
        {
            // 1.1111112 is 1/0.9, so one notch down then one up returns to the same size while
            // clamping is not hit, e.g. 0.1 to 0.09 and back to 0.1.
            float factor = evt.delta.y > 0f ? 0.9f : 1.1111112f;
            SetSize(dabRadiusFrac * factor);
            if (onSizeChangedExternally != null)
            {
                onSizeChangedExternally(dabRadiusFrac);
            }
            evt.StopPropagation();
        }, TrickleDown.NoTrickleDown);

        // Hover handled in Update (captured pointers make the element's own enter/leave lie mid-drag).
        padElement.RegisterCallback<PointerEnterEvent>(evt => { pointerOverPad = true; }, TrickleDown.NoTrickleDown);
        padElement.RegisterCallback<PointerLeaveEvent>(evt =>
        {
            pointerOverPad = false;
            // On leave the ring recentres, and it hides unless a flash is still pending.
            LayoutCursorCentred();
            if (padCursor != null && cursorHideAt <= 0f)
            {
                padCursor.style.display = DisplayStyle.None;
            }
        }, TrickleDown.NoTrickleDown);

        if (canvas != null && canvas.Pad != null)
        {
            // The pad shows the canvas render texture directly, so stamps appear without any copy
            // step.
            padElement.style.backgroundImage = new StyleBackground(
                UnityEngine.UIElements.Background.FromRenderTexture(canvas.Pad));
        }

        BuildPadCursor();
    }

    private void BuildPadCursor()
    {
        if (padElement == null || padCursor != null)
        {
            return;
        }
        padCursor = new VisualElement();
        padCursor.name = "brush-builder-cursor";
        // Ignore picking so a capture swap can never make it eat the pad's events.
        padCursor.pickingMode = PickingMode.Ignore;
        IStyle s = padCursor.style;
        s.position = Position.Absolute;
        s.borderTopWidth = 1f;
        s.borderBottomWidth = 1f;
        s.borderLeftWidth = 1f;
        s.borderRightWidth = 1f;
        Color ring = new Color(1f, 1f, 1f, 0.85f);
        s.borderTopColor = ring;
        s.borderBottomColor = ring;
        s.borderLeftColor = ring;
        s.borderRightColor = ring;
        s.display = DisplayStyle.None;
        padElement.Add(padCursor);
        LayoutCursorCentred();
    }

    // Pad content is PadPixels square and the frac radius is in content pixels, so the ring is 2*frac*PadPixels.
    private float CursorDiameterPx => dabRadiusFrac * 2f * PadPixels;

    private void ApplyCursorGeometry(float centreX, float centreY)
    {
        if (padCursor == null)
        {
            return;
        }
        // Floored at 4 px so the ring stays visible.
        float d = Mathf.Max(CursorDiameterPx, 4f);
        IStyle s = padCursor.style;
        s.width = d;
        s.height = d;
        s.left = centreX - d * 0.5f;
        s.top = centreY - d * 0.5f;
        // Round tip reads as a ring, square tip as a square outline.
        float r = squareSource ? 0f : d * 0.5f;
        s.borderTopLeftRadius = r;
        s.borderTopRightRadius = r;
        s.borderBottomLeftRadius = r;
        s.borderBottomRightRadius = r;
    }

    private void LayoutCursorCentred()
    {
        ApplyCursorGeometry(PadPixels * 0.5f, PadPixels * 0.5f);
    }

    private void FlashCentredCursor()
    {
        if (padCursor == null)
        {
            return;
        }
        LayoutCursorCentred();
        padCursor.style.display = DisplayStyle.Flex;
        // Unscaled time keeps the flash length independent of Time.timeScale.
        cursorHideAt = Time.unscaledTime + cursorLinger;
    }

    /// <summary>
    /// While the pointer is over the pad the cursor is forced visible; otherwise an expired flash
    /// hides it and resets cursorHideAt to 0.
    /// </summary>
    private void Update()
    {
        if (padCursor == null)
        {
            return;
        }
        if (pointerOverPad)
        {
            padCursor.style.display = DisplayStyle.Flex;
            return;
        }
        if (cursorHideAt > 0f && Time.unscaledTime > cursorHideAt)
        {
            padCursor.style.display = DisplayStyle.None;
            cursorHideAt = 0f;
        }
    }

    private void OnPadDown(PointerDownEvent evt)
    {
        if (canvas == null)
        {
            return;
        }
        // Undo is pushed before the stroke begins, so the pre-stroke pad is what Undo restores.
        // Capturing the pointer keeps moves and the release outside the pad flowing here, and the
        // invalid last UV makes the first stamp a single dab rather than a line from the previous
        // stroke.
        canvas.PushUndo();
        canvas.BeginStroke();
        MarkPadEdited();
        drawing = true;
        drawPointerId = evt.pointerId;
        PointerCaptureHelper.CapturePointer(padElement, evt.pointerId);
        lastPadUvValid = false;
        StampAt(evt.localPosition);
        evt.StopPropagation();
    }

    private void OnPadMove(PointerMoveEvent evt)
    {
        Vector2 local = evt.localPosition;
        // The cursor follows every move over the pad, drawing or not.
        lastCursorX = local.x;
        lastCursorY = local.y;
        ApplyCursorGeometry(lastCursorX, lastCursorY);

        // Moves from other pointers, or after capture was lost, are ignored for stamping.
        if (!drawing || evt.pointerId != drawPointerId)
        {
            return;
        }
        if (!PointerCaptureHelper.HasPointerCapture(padElement, evt.pointerId))
        {
            return;
        }
        StampAt(local);
        evt.StopPropagation();
    }

    private void OnPadUp(PointerUpEvent evt)
    {
        if (!drawing || evt.pointerId != drawPointerId)
        {
            return;
        }
        if (PointerCaptureHelper.HasPointerCapture(padElement, evt.pointerId))
        {
            PointerCaptureHelper.ReleasePointer(padElement, evt.pointerId);
        }
        EndStroke();
        // The live brush is rebuilt once per stroke, at release, not on every move.
        RebuildLiveBrush();
        evt.StopPropagation();
    }

    private void EndStroke()
    {
        drawing = false;
        drawPointerId = -1;
        lastPadUvValid = false;
        if (canvas != null)
        {
            canvas.EndStroke();
        }
    }

    private Vector2 LocalToUv(Vector2 local)
    {
        // UI y grows downward while UV v grows upward, so v is flipped; e.g. local (65, 195) maps
        // to (0.25, 0.25). Clamping keeps a captured pointer outside the pad stamping at the edge.
        float u = Mathf.Clamp01(local.x / PadPixels);
        float v = Mathf.Clamp01(1f - local.y / PadPixels);
        return new Vector2(u, v);
    }

    private void StampAt(Vector2 local)
    {
        if (canvas == null)
        {
            return;
        }

        Vector2 uv = LocalToUv(local);
        Texture2D tip = sourceTip != null ? sourceTip : RoundTip();
        // Luminance sampling applies only to a real source tip, never to the fallback round tip.
        bool fromLuma = sourceTip != null && sourceFromLuma;
        // The stamp radius is in canvas pixels, independent of the pad's UI size.
        float radiusPx = dabRadiusFrac * canvas.resolution;

        if (!lastPadUvValid)
        {
            canvas.StampDab(tip, uv, radiusPx, strength, fromLuma);
            // Compositing runs once per event after all of that event's dabs, using the current
            // erase flag.
            canvas.CompositeStroke(erasing, 0.5f);
            lastPadUv = uv;
            lastPadUvValid = true;
            return;
        }

        // Dabs are spaced a quarter radius apart, at least 1 canvas pixel. For resolution 512 and
        // size 0.1, radius 51.2 px gives spacing 12.8 px (0.025 UV), so a move of 0.1 UV gives 4
        // dabs at 0.025, 0.05, 0.075 and 0.1 along the path. i starts at 1 so the previous point
        // is not stamped again. There is always at least one dab, even for zero distance, and at
        // most 256, so a longer jump spaces dabs further apart.
        float spacingPx = Mathf.Max(radiusPx * 0.25f, 1f);
        float spacing = spacingPx / canvas.resolution;
        float dist = Vector2.Distance(lastPadUv, uv);
        int steps = Mathf.Clamp(Mathf.CeilToInt(dist / Mathf.Max(spacing, 1e-5f)), 1, 256);
        for (int i = 1; i <= steps; i++)
        {
            Vector2 p = Vector2.Lerp(lastPadUv, uv, (float)i / steps);
            canvas.StampDab(tip, p, radiusPx, strength, fromLuma);
        }
        canvas.CompositeStroke(erasing, 0.5f);
        lastPadUv = uv;
    }

    /// <summary>
    /// An empty pad sends null to the slot of the current mode; otherwise the canvas is encoded
    /// into the reused texture and handed to that slot. Only the slot matching heightMode is
    /// touched.
    /// </summary>
    public void RebuildLiveBrush()
    {
        if (canvas == null)
        {
            return;
        }
        if (!canvas.HasContent)
        {
            if (canvas.heightMode)
            {
                if (textureLibrary != null)
                {
                    textureLibrary.ApplyLiveTexture(null);
                }
            }
            else
            {
                if (stampManager != null)
                {
                    stampManager.ApplyLiveBrushTip(null);
                }
            }
            RefreshHint();
            return;
        }
        if (canvas.heightMode)
        {
            liveHeightTex = canvas.BuildEncoded(liveHeightTex);
            if (liveHeightTex != null && textureLibrary != null)
            {
                textureLibrary.ApplyLiveTexture(liveHeightTex);
            }
        }
        else
        {
            liveShapeTex = canvas.BuildEncoded(liveShapeTex);
            if (liveShapeTex != null && stampManager != null)
            {
                stampManager.ApplyLiveBrushTip(liveShapeTex);
            }
        }
        RefreshHint();
    }

    public void SaveToLibrary()
    {
        if (canvas == null || !canvas.HasContent)
        {
            if (statusBar != null)
            {
                statusBar.SetStatus("Brush Builder: nothing to save - the pad is empty.");
            }
            return;
        }
        // A fresh texture is encoded here, separate from the live textures, for the library add.
        Texture2D encoded = canvas.BuildEncoded(null);
        if (encoded == null)
        {
            return;
        }
        if (canvas.heightMode)
        {
            if (textureLibrary == null)
            {
                return;
            }
            int idx = textureLibrary.AddTextureFromTexture(encoded, "Built Height", true);
            if (texturesPanel != null)
            {
                // When the panel is bound it refreshes and selects the new entry; otherwise the
                // library selects it directly.
                texturesPanel.RefreshAndSelect(idx);
            }
            else
            {
                textureLibrary.SelectTexture(idx);
            }
            if (statusBar != null)
            {
                statusBar.SetStatus("Saved to Textures.");
            }
        }
        else
        {
            if (stampManager == null)
            {
                return;
            }
            int idx = stampManager.AddImageStampFromTexture(encoded, "Built Brush", false, true);
            if (stampsPanel != null)
            {
                stampsPanel.RefreshAndSelect(idx);
            }
            else
            {
                stampManager.SelectStamp(idx);
            }
            if (statusBar != null)
            {
                statusBar.SetStatus("Saved to Brushes.");
            }
        }
        // Destroyed once the add call has returned, so the panel keeps no reference to it.
        Destroy(encoded);
    }

    public void SetErasing(bool on)
    {
        erasing = on;
    }

    public void SetHeightMode(bool on)
    {
        if (canvas == null)
        {
            return;
        }
        // Setting the current mode again is a no-op, which also skips the persist and the rebuild.
        if (canvas.heightMode == on)
        {
            return;
        }
        // Clear the OTHER slot now, as a mode follower. Shape output and height output are two
        // faces of ONE live brush, so the toggle has to flip and clear together; leaving the other
        // slot standing is a half-switch that reads as the switch not working.
        if (canvas.heightMode)
        {
            // Leaving height mode: clear the live height brush so the shape tip takes over.
            if (textureLibrary != null)
            {
                textureLibrary.ApplyLiveTexture(null);
            }
        }
        else
        {
            // Leaving shape mode: clear the live shape tip so the height brush takes over.
            if (stampManager != null)
            {
                stampManager.ApplyLiveBrushTip(null);
            }
        }
        // After the old slot is cleared, the mode is switched and marked as an edit so no reseed
        // happens, then persisted, and RebuildLiveBrush fills the slot for the new mode.
        canvas.SetHeightMode(on);
        MarkPadEdited();
        PlayerPrefs.SetInt(KeyHeight, on ? 1 : 0);
        RebuildLiveBrush();
        RefreshHint();
    }

    public void SetSize(float frac)
    {
        // The size is clamped and persisted. With the pointer over the pad the ring resizes in
        // place; otherwise it flashes at the centre for cursorLinger seconds.
        dabRadiusFrac = Mathf.Clamp(frac, 0.01f, 0.5f);
        PlayerPrefs.SetFloat(KeySize, dabRadiusFrac);
        if (pointerOverPad)
        {
            ApplyCursorGeometry(lastCursorX, lastCursorY);
            return;
        }
        FlashCentredCursor();
    }

    public float Size { get { return dabRadiusFrac; } }

    public void SetStrength(float v)
    {
        // Clamped to 0..1 and persisted; it is passed to every StampDab as the dab strength.
        strength = Mathf.Clamp01(v);
        PlayerPrefs.SetFloat(KeyStrength, strength);
    }

    public float Strength { get { return strength; } }

    public void BindHint(Label label)
    {
        hintLabel = label;
    }

    private void RefreshHint()
    {
        if (hintLabel == null)
        {
            return;
        }
        if (canvas == null)
        {
            hintLabel.text = "";
            return;
        }
        // The text depends only on the mode, not on pad content.
        hintLabel.text = canvas.heightMode
            ? "Height: mid-grey is flat. Draw raises, Erase carves. Goes to the TEXTURE slot."
            : "Shape: black is empty, white is solid. Goes to the brush tip.";
    }

    private void OnDestroy()
    {
        // The live textures and any owned source tip are destroyed; the shared static tips are
        // left alone.
        if (liveShapeTex != null)
        {
            Destroy(liveShapeTex);
        }
        if (liveHeightTex != null)
        {
            Destroy(liveHeightTex);
        }
        ReleaseOwnedSource();
    }

    public const float HeightDepth = 0.5f;

    public void ClearPad()
    {
        if (canvas == null)
        {
            return;
        }
        // The replaced pad is a real edit to get back, so the displaced bitmap banks.
        canvas.PushUndo();
        canvas.Clear();
        MarkPadEdited();
        // If the canvas then reports no content, RebuildLiveBrush sends null to the live slot of
        // the current mode.
        RebuildLiveBrush();
        RefreshHint();
    }

    public void InvertPad()
    {
        if (canvas == null)
        {
            return;
        }
        // The pre-invert pad is banked so Undo can restore it.
        canvas.PushUndo();
        canvas.Invert();
        MarkPadEdited();
        RebuildLiveBrush();
    }

    public void UndoPad()
    {
        if (canvas == null)
        {
            return;
        }
        // When Undo returns false, only the status message is shown; the seed flags and the live
        // brush stay as they were.
        if (!canvas.Undo())
        {
            if (statusBar != null)
            {
                statusBar.SetStatus("Brush Builder: nothing to undo.");
            }
            return;
        }
        MarkPadEdited();
        RebuildLiveBrush();
        RefreshHint();
    }
}
