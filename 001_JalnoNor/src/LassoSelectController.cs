using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

// Freeform lasso selection: click and drag to draw a closed path; on release the enclosed region is
// handed to the ghoster (or to a third-party completion hook).
//
//   - The lasso draws on a transparent full-panel overlay, in UI Toolkit panel space.
//   - While the lasso is active it flags the paint input blocker and the orbit camera so that
//     other pointer consumers stand down.
//   - With Alt/Cmd held the lasso yields.
//   - A double-click (while the lasso is active) restores the ghosted part.
//
// UI is built from code so there is no scene/prefab wiring beyond dropping this on a GameObject with
// a UIDocument (or leaving uiDocument to be found automatically).
public class LassoSelectController : MonoBehaviour
{
    public UIDocument uiDocument;
    public PaintInputBlocker paintInputBlocker;
    public MeshGhoster ghoster;
    public OrbitCamera orbitCamera;

    // Off by default - third-party tools call SetActive/onLassoComplete and supply their own button.
    public bool buildOwnButton = false;
    // Third-party completion hook: fires with the closed lasso points (screen space)
    // when the user releases a stroke with at least 3 points. When it is set, the lasso hands the
    // points off INSTEAD of driving the internal MeshGhoster.
    public System.Action<System.Collections.Generic.List<UnityEngine.Vector2>> onLassoComplete;

    // --- exposed tweakables ---
    public Color lassoColor = new Color(0f, 1f, 1f, 1f); // opaque cyan while drawing
    public Color flashColor = Color.white;               // bright flash on release
    public float lassoWidth = 2f;                        // panel pixels
    public float minPointSpacing = 4f;                   // ignore mouse movement smaller than this
    public float flashSeconds = 0.5f;
    public float fadeSeconds = 0.2f;
    public float doubleClickSeconds = 0.3f;              // two clicks within this restore the part
    public bool restoreOnDoubleClick = true;

    public bool IsActive => active;

    private VisualElement overlay;
    private Button toggleButton;
    private readonly List<Vector2> panelPoints = new List<Vector2>();
    private readonly List<Vector2> screenPoints = new List<Vector2>(); // same strokes, screen coords
    private bool active;
    private bool dragging;
    private bool builtUI;

    // Release-flash animation
    private bool animating;
    private float animTime;

    // Double-click detection across press gestures.
    private float lastPressTime = -10f;
    private Vector2 lastPressScreen;

    void Update()
    {
        if (!builtUI)
        {
            TryBuildUI();
            // The panel may not exist on the first frames, so the build is retried every frame
            // until it succeeds.
            if (!builtUI) return;
        }

        // The flash steps before the active and dormant checks, so it keeps fading while pointer
        // handling is paused.
        if (animating) StepAnimation();

        if (!active) return;
        // While the tools are dormant, presses are ignored entirely, including double-click
        // timing.
        if (paintInputBlocker != null && paintInputBlocker.ToolsDormant) return;
        if (!PointerInput.HasDevice()) return;
        Vector2 screen = PointerInput.Position();

        // Order matters. On the release frame IsPressed is false, so control reaches the release
        // branch; a press on the same frame takes priority.
        if (PointerInput.WasPressedThisFrame())
        {
            HandlePress(screen);
        }
        else if (dragging && PointerInput.IsPressed())
        {
            ExtendStroke(screen);
        }
        else if (dragging && PointerInput.WasReleasedThisFrame())
        {
            EndStroke();
        }
    }

    public void SetActive(bool on)
    {
        active = on;

        // While the lasso tool is active, suppress the other pointer consumers.
        if (paintInputBlocker != null) paintInputBlocker.lassoToolActive = on;
        if (orbitCamera != null) orbitCamera.suppressPlainLeftRotate = on;

        if (!on)
        {
            // Turning the tool off drops any stroke in progress or flashing, so no stale path
            // stays on screen.
            dragging = false;
            animating = false;
            ClearPath();
        }
        UpdateButtonLook();
    }

    private void HandlePress(Vector2 screenPos)
    {
        // A double-click restores the ghosted part.
        if (restoreOnDoubleClick && active
            && Time.unscaledTime - lastPressTime <= doubleClickSeconds
            && Vector2.Distance(screenPos, lastPressScreen) < 12f)
        {
            if (ghoster != null) ghoster.Restore();

            dragging = false;
            animating = false;
            ClearPath();
            lastPressTime = -10f; // consume, so a triple click doesn't re-fire
            return;
        }
        // The press is recorded before the UI, modifier and magic-area checks. A click that does
        // not start a stroke still counts as the first half of a double-click.
        lastPressTime = Time.unscaledTime;
        lastPressScreen = screenPos;

        if (IsPointerOverUI(ScreenToPanel(screenPos))) return;
        if (NavModifierHeld()) return;
        if (orbitCamera != null && orbitCamera.IsInMagicArea(screenPos)) return;

        BeginStroke(screenPos);
    }

    private void BeginStroke(Vector2 screenPos)
    {
        // A new stroke cancels a previous flash still fading out.
        animating = false;
        ClearPath();
        AddPoint(screenPos);
        dragging = true;
        RequestRepaint();
    }

    private void ExtendStroke(Vector2 screenPos)
    {
        // The empty check keeps the index valid if points were cleared mid-drag.
        if (screenPoints.Count == 0 ||
            Vector2.Distance(screenPoints[screenPoints.Count - 1], screenPos) >= minPointSpacing)
        {
            AddPoint(screenPos);
            RequestRepaint();
        }
    }

    private void EndStroke()
    {
        dragging = false;
        if (screenPoints.Count >= 3)
        {
            // Hand the closing stroke to ONE consumer only - the internal ghoster, or
            // a third-party handler that drives its own ghosting (never both).
            if (onLassoComplete != null) onLassoComplete(new List<Vector2>(screenPoints));
            else if (ghoster != null) ghoster.Ghost(screenPoints);
        }
        // The flash needs at least two panel points to draw a line. A bare click leaves one point
        // and is cleared at once.
        if (panelPoints.Count >= 2)
        {
            animating = true;
            animTime = 0f;
        }
        else
        {
            ClearPath();
        }
        RequestRepaint();
    }

    private void AddPoint(Vector2 screenPos)
    {
        screenPoints.Add(screenPos);
        panelPoints.Add(ScreenToPanel(screenPos));
    }

    private void ClearPath()
    {
        panelPoints.Clear();
        screenPoints.Clear();
        RequestRepaint();
    }

    private void StepAnimation()
    {
        animTime += Time.unscaledDeltaTime;
        RequestRepaint();
        // With the defaults, the path lives for 0.5 + 0.2 = 0.7 s of unscaled time after release,
        // then clears.
        if (animTime >= flashSeconds + fadeSeconds)
        {
            animating = false;
            ClearPath();
        }
    }

    private Color CurrentDrawColor()
    {
        if (!animating) return lassoColor;

        if (animTime <= flashSeconds)
        {
            // A zero duration skips straight to the end colour, avoiding a division by zero.
            float t = flashSeconds > 0f ? animTime / flashSeconds : 1f;
            return Color.Lerp(lassoColor, flashColor, t);
        }

        // With the defaults at animTime 0.6, u = (0.6 - 0.5) / 0.2 = 0.5, so alpha is half of
        // flashColor's. Past the end, Lerp clamps u to 1.
        float u = fadeSeconds > 0f ? (animTime - flashSeconds) / fadeSeconds : 1f;
        Color c = flashColor;
        c.a = Mathf.Lerp(flashColor.a, 0f, u);
        return c;
    }

    // Alt/Cmd held - the navigation modifiers.
    private static bool NavModifierHeld()
    {
        Keyboard kb = Keyboard.current;
        if (kb == null) return false;
        bool alt = kb.leftAltKey.isPressed || kb.rightAltKey.isPressed;
        bool cmd = kb.leftCommandKey.isPressed || kb.rightCommandKey.isPressed;
        return alt || cmd;
    }

    // --- UI construction ---

    private void TryBuildUI()
    {
        // The true argument also finds inactive objects.
        if (uiDocument == null) uiDocument = FindObjectOfType<UIDocument>(true);
        if (uiDocument == null) return;

        VisualElement root = uiDocument.rootVisualElement;
        if (root == null || root.panel == null) return;

        if (paintInputBlocker == null) paintInputBlocker = FindObjectOfType<PaintInputBlocker>(true);
        if (ghoster == null) ghoster = FindObjectOfType<MeshGhoster>(true);
        if (orbitCamera == null) orbitCamera = FindObjectOfType<OrbitCamera>(true);

        BuildOverlay(root);
        if (buildOwnButton) BuildButton(root);
        builtUI = true;
        UpdateButtonLook();
    }

    private void BuildOverlay(VisualElement root)
    {
        overlay = new VisualElement();
        overlay.name = "lasso-overlay";
        // The overlay covers the whole panel. If it were pickable, Pick in IsPointerOverUI would
        // always find it and no stroke could ever start.
        overlay.pickingMode = PickingMode.Ignore; // never steal the shared panel's input
        overlay.style.position = Position.Absolute;
        overlay.style.left = 0;
        overlay.style.top = 0;
        overlay.style.right = 0;
        overlay.style.bottom = 0;
        overlay.generateVisualContent += OnGenerateVisualContent;

        // Added last, so it draws above the root's existing children.
        root.Add(overlay);
    }

    private void BuildButton(VisualElement root)
    {
        VisualElement lift = root.Q<VisualElement>("viewport-overlay");
        // Falls back to the root when no "viewport-overlay" element exists.
        if (lift == null) lift = root;

        toggleButton = new Button();
        toggleButton.name = "lasso-toggle-btn";
        toggleButton.text = "Ghost";
        toggleButton.style.position = Position.Absolute;
        toggleButton.style.left = 12;
        toggleButton.style.top = 12;
        toggleButton.clicked += () => { SetActive(!active); };
        lift.Add(toggleButton);
    }

    private void UpdateButtonLook()
    {
        if (toggleButton == null) return;
        if (active)
        {
            toggleButton.style.backgroundColor = lassoColor;
            toggleButton.style.color = Color.black;
        }
        else
        {
            // StyleKeyword.Null removes the inline value, so the stylesheet look returns.
            toggleButton.style.backgroundColor = StyleKeyword.Null;
            toggleButton.style.color = StyleKeyword.Null;
        }
    }

    private void OnGenerateVisualContent(MeshGenerationContext ctx)
    {
        if (panelPoints.Count < 2) return;

        Painter2D p = ctx.painter2D;
        p.strokeColor = CurrentDrawColor();
        p.lineWidth = lassoWidth;
        p.lineJoin = LineJoin.Round;
        p.lineCap = LineCap.Round;

        p.BeginPath();
        p.MoveTo(panelPoints[0]);
        for (int i = 1; i < panelPoints.Count; i++) p.LineTo(panelPoints[i]);
        // With exactly two points, closing would redraw the same segment, so closing needs at
        // least three.
        if (!dragging && panelPoints.Count > 2) p.ClosePath(); // show the closing line after release
        p.Stroke();
    }

    private void RequestRepaint()
    {
        if (overlay != null) overlay.MarkDirtyRepaint();
    }

    // --- coordinate conversion ---

    // Screen pixels (bottom-left origin) -> panel space.
    private Vector2 ScreenToPanel(Vector2 screenPos)
    {
        // UI Toolkit panels put the origin at the top-left, while the pointer reports it at the
        // bottom-left, so y is flipped before conversion. Without the flip, strokes would draw
        // mirrored vertically.
        return RuntimePanelUtils.ScreenToPanel(uiDocument.rootVisualElement.panel,
            new Vector2(screenPos.x, Screen.height - screenPos.y));
    }

    private bool IsPointerOverUI(Vector2 panelPos)
    {
        var panel = uiDocument.rootVisualElement.panel;
        if (panel == null) return false;
        return panel.Pick(panelPos) != null;
    }
}
