using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Floating "Grass" panel on the right rail. Exposes the grass sliders:
///   - Density: how many clumps the field has, 60 -> 780.
///   - Height:  vertical scale, 0.35x at the low end, 1x in the middle, up to 2.5x at the high end.
///   - Width:   field radius (XZ), sharing the same scale curve as Height.
///   - Wind:    wind strength, 0% -> 100%.
/// </summary>
public class GrassSettingsPanel : MonoBehaviour
{
    public GrassController grass;
    public GrassCardBuilder builder;
    public GrassWind wind;
    public UIThemeController theme;

    // 0%..100% maps onto 60..780 clumps.
    private const int DensityMinCount = 60;
    private const int DensityMaxCount = 780;

    private Button openBtn;

    private VisualElement window;
    private VisualElement header;
    private Button closeBtn;
    private VisualElement texturesWindow;
    private Slider densitySlider;
    private Slider heightSlider;
    private Slider widthSlider;
    private Slider windSlider;
    private Label densityValue;
    private Label heightValue;
    private Label widthValue;
    private Label windValue;
    // Atlas cell grid: clumps sample a random cell. Dark custom popup, not the native UI Toolkit one.
    // Cell counts for each LayoutChoices row.
    public static readonly string[] LayoutChoices = {
        "1 x 1 (single card)", "2 x 1", "2 x 2", "4 x 2", "4 x 4"
    };
    /// <summary>
    /// These arrays run parallel to LayoutChoices and must keep the same length and order. For
    /// example, index 3 is 4 x 2, giving 8 cells.
    /// </summary>
    public static readonly int[] LayoutCellsX = {1, 2, 2, 4, 4};
    public static readonly int[] LayoutCellsY = {1, 1, 2, 2, 4};
    private DarkDropdown layoutDropdown;
    private int layoutIndex;

    private bool windowOpen = false;

    // Cached transform to scale the whole grass system. Both Height and Width write into the
    // same scale vector: Height drives Y, Width drives XZ.
    private Transform fieldXform;

    // Height/width are both one scale multiplier; remember them so applying one re-applies the other.
    private float heightScale01 = 0.5f;
    private float widthScale01 = 0.5f;

    // Draggable window.
    private bool userMoved = false;
    private bool wantCenter = false;
    private bool dragging = false;
    private int dragPointerId = -1;

    public void Initialize(UIDocument doc)
    {
        if (doc == null) return;

        var root = doc.rootVisualElement;
        // Carry the app theme onto this UIDocument's popups.
        if (theme == null) theme = Object.FindObjectOfType<UIThemeController>(true);

        openBtn = root.Q<Button>("grass-settings-btn");
        window = root.Q<VisualElement>("grass-window");
        header = root.Q<VisualElement>("grass-window-header");
        closeBtn = root.Q<Button>("grass-window-close-btn");
        texturesWindow = root.Q<VisualElement>("textures-window");

        densitySlider = root.Q<Slider>("grass-density-slider");
        heightSlider = root.Q<Slider>("grass-height-slider");
        widthSlider = root.Q<Slider>("grass-width-slider");
        windSlider = root.Q<Slider>("grass-wind-slider");
        densityValue = root.Q<Label>("grass-density-value");
        heightValue = root.Q<Label>("grass-height-value");
        widthValue = root.Q<Label>("grass-width-value");
        windValue = root.Q<Label>("grass-wind-value");

        if (openBtn != null) openBtn.clicked += ToggleWindow;
        if (closeBtn != null) closeBtn.clicked += CloseWindow;

        if (header != null)
        {
            header.RegisterCallback<PointerDownEvent>(OnHeaderDown);
            header.RegisterCallback<PointerMoveEvent>(OnHeaderMove);
            header.RegisterCallback<PointerUpEvent>(OnHeaderUp);
        }
        if (window != null)
        {
            window.RegisterCallback<GeometryChangedEvent>(OnWindowGeometry);
        }

        // Seed values from saved preferences, falling back to the sliders' own defaults.
        // Seeding the sliders won't fire their ValueChanged handlers, so apply once explicitly.
        float density01 = UserPreferences.GetGrassDensity(densitySlider != null ? densitySlider.value : 0.30f);
        heightScale01 = UserPreferences.GetGrassHeightVariation(heightSlider != null ? heightSlider.value : 0.5f);
        widthScale01 = UserPreferences.GetGrassWidthVariation(widthSlider != null ? widthSlider.value : 0.5f);
        float wind01 = UserPreferences.GetGrassWind(windSlider != null ? windSlider.value : 0.30f);
        SeedSlider(densitySlider, density01);
        SeedSlider(heightSlider, heightScale01);
        SeedSlider(widthSlider, widthScale01);
        SeedSlider(windSlider, wind01);
        // Height and width only update their labels here. Their scale is applied in Update once
        // the grass root exists, because fieldXform is still null at this point.
        ApplyDensity(density01);
        UpdateHeightLabel(heightScale01);
        UpdateWidthLabel(widthScale01);
        ApplyWind(wind01);

        if (densitySlider != null)
            densitySlider.RegisterValueChangedCallback(evt => { ApplyDensity(evt.newValue); UserPreferences.SaveGrassDensity(evt.newValue); });
        if (heightSlider != null)
            heightSlider.RegisterValueChangedCallback(evt => { heightScale01 = evt.newValue; ApplyFieldScale(); UpdateHeightLabel(evt.newValue); UserPreferences.SaveGrassHeightVariation(evt.newValue); });
        if (widthSlider != null)
            widthSlider.RegisterValueChangedCallback(evt => { widthScale01 = evt.newValue; ApplyFieldScale(); UpdateWidthLabel(evt.newValue); UserPreferences.SaveGrassWidthVariation(evt.newValue); });
        if (windSlider != null)
            windSlider.RegisterValueChangedCallback(evt => { ApplyWind(evt.newValue); UserPreferences.SaveGrassWind(evt.newValue); });

        BuildLayoutRow();

        // Closing through SetWindowOpen also clears the rail button highlight and dismisses any
        // popup.
        SetWindowOpen(false);
        // Hidden until Update sees grass cards loaded.
        if (openBtn != null) openBtn.style.display = DisplayStyle.None;
    }

    private void BuildLayoutRow()
    {
        if (window == null) return;
        var row = new VisualElement();
        row.AddToClassList("slider-row");
        var head = new VisualElement();
        head.AddToClassList("slider-head");
        var tip = new Label("Layout");
        tip.AddToClassList("slider-label");
        tip.tooltip = "Divide the canvas into a grid of card variants; each grass clump shows a random cell";
        head.Add(tip);
        row.Add(head);

        layoutDropdown = new DarkDropdown();
        if (theme != null) layoutDropdown.theme = theme;
        layoutDropdown.SetChoices(new System.Collections.Generic.List<string>(LayoutChoices));
        // The saved index may come from a list of a different length, so it is clamped into
        // LayoutChoices.
        layoutIndex = Mathf.Clamp(UserPreferences.GetGrassLayoutIndex(0), 0, LayoutChoices.Length - 1);
        layoutDropdown.SetIndex(layoutIndex);
        layoutDropdown.onIndexChanged += i =>
        {
            layoutIndex = i;
            ApplyLayout();
            UserPreferences.SaveGrassLayoutIndex(i);
        };
        row.Add(layoutDropdown);
        // Runs once at build so the builder gets the saved layout without the user touching the
        // dropdown.
        ApplyLayout();

        window.Add(row);
    }

    private void ApplyLayout()
    {
        if (builder == null) return;
        // The clamp guards against an index outside the cell arrays coming from the dropdown.
        int i = Mathf.Clamp(layoutIndex, 0, LayoutCellsX.Length - 1);
        builder.SetAtlasLayout(LayoutCellsX[i], LayoutCellsY[i]);
    }

    private void Update()
    {
        // Grass cards can be swapped at any time, so this panel shows/hides based on the CURRENT
        // state. Both the rail button AND the panel go away if cards are removed, so it doesn't
        // stick open when the grass is gone. Textures window blocks it too.
        bool grassReady = grass != null && grass.IsGrassCardLoaded();
        // resolvedStyle reflects the computed display, so the panel also reacts when the textures
        // window is hidden by a stylesheet class rather than an inline style.
        bool texturesOpen = texturesWindow != null && texturesWindow.resolvedStyle.display != DisplayStyle.None;
        bool addVisible = grassReady && !texturesOpen;

        if (openBtn != null) openBtn.style.display = addVisible ? DisplayStyle.Flex : DisplayStyle.None;
        if (!addVisible && windowOpen) SetWindowOpen(false);

        // Re-apply sliders when the grass root appears or gets replaced with a fresh one.
        // EnsureFieldXform finds it only after grass is loaded.
        if (grassReady)
        {
            bool hadXform = fieldXform != null;
            EnsureFieldXform();
            if (fieldXform != null)
            {
                // The density count is pushed again only when a root is first found, so a freshly
                // loaded grass system picks up the current clump count. Scale is re-applied every
                // frame the root exists.
                if (!hadXform && builder != null) builder.SetVisibleClumpCount(densityCount);
                ApplyFieldScale();
            }
        }
        else
        {
            // Dropping the cached root while grass is absent makes hadXform false on the next
            // load, which triggers the density re-push above.
            fieldXform = null;   // forget the old root so the next load re-locates it
        }
    }

    // Cached so a re-load can re-apply without reopening the panel.
    private int densityCount = 270;

    private void ApplyDensity(float t)
    {
        t = Mathf.Clamp01(t);
        // For example, t = 0.30 gives 60 + 0.3 * 720 = 276 clumps. The ends of the slider give
        // exactly 60 and 780.
        densityCount = Mathf.RoundToInt(Mathf.Lerp(DensityMinCount, DensityMaxCount, t));
        if (builder != null)
        {
            // Update both the profile min/max AND the currently-rendered count.
            builder.clumpCountMin = densityCount;
            builder.clumpCountMax = densityCount;
            builder.SetVisibleClumpCount(densityCount);
        }
        if (densityValue != null) densityValue.text = densityCount.ToString();
    }

    // Locate the scale root (the PaintSurfaceExclude object) once.
    private void EnsureFieldXform()
    {
        if (fieldXform != null) return;
        var excl = Object.FindObjectOfType<PaintSurfaceExclude>();
        if (excl != null) fieldXform = excl.transform;
    }

    // Slider moves grow and shrink the whole grass system. Height writes the Y
    // of the scale, Width writes X and Z.
    private void ApplyFieldScale()
    {
        if (fieldXform == null) return;
        float heightMul = ScaleFrom01(heightScale01);
        float widthMul = ScaleFrom01(widthScale01);
        Vector3 target = new Vector3(widthMul, heightMul, widthMul);
        // Assigns only on change, so this per-frame call does not write the transform every frame.
        if (fieldXform.localScale != target)
            fieldXform.localScale = target;
    }

    // 0 is 0.35x, 0.5 is exactly 1x, 1 is 2.5x.
    private static float ScaleFrom01(float t)
    {
        t = Mathf.Clamp01(t);
        // The lower half maps onto 0.35..1 and the upper half onto 1..2.5, so 0.5 is exactly 1x.
        // For example, 0.25 gives 0.675x and 0.75 gives 1.75x.
        if (t < 0.5f) return Mathf.Lerp(0.35f, 1.0f, t * 2f);
        return Mathf.Lerp(1.0f, 2.5f, (t - 0.5f) * 2f);
    }

    private void UpdateHeightLabel(float t)
    {
        if (heightValue != null)
            heightValue.text = ScaleFrom01(t).ToString("0.0") + "x";
    }

    // Width radius in world units: the builder's fieldRadius (9 units without a builder) times the
    // shared multiplier.
    private float WidthRadiusFrom01(float t)
    {
        float baseRadius = builder != null ? builder.fieldRadius : 9f;
        // For example, with fieldRadius 9 and t = 0.75 the label reads 9 * 1.75 = 15.75, shown as
        // "15.8".
        return baseRadius * ScaleFrom01(t);
    }

    private void UpdateWidthLabel(float t)
    {
        if (widthValue != null)
            widthValue.text = WidthRadiusFrom01(t).ToString("0.0");
    }

    // Strength 0..1 -> wind strength.
    private void ApplyWind(float t)
    {
        t = Mathf.Clamp01(t);
        if (wind != null) wind.SetStrength(t);
        // For example, 0.304 shows as 30%. The value passed to SetStrength stays unrounded.
        if (windValue != null) windValue.text = Mathf.RoundToInt(t * 100f) + "%";
    }

    // Open/close.
    private void ToggleWindow() { SetWindowOpen(!windowOpen); }
    private void CloseWindow() { SetWindowOpen(false); }

    private void SetWindowOpen(bool open)
    {
        windowOpen = open;
        // A popup anchored to the row would be stranded on whatever screen position it had when we close.
        // Dismiss on close / hide the whole panel.
        if (!open && layoutDropdown != null) layoutDropdown.ClosePopup();
        if (window != null)
        {
            window.style.display = open ? DisplayStyle.Flex : DisplayStyle.None;
            if (open)
            {
                ApplyWindowAccentBorder();
                // Once the user has dragged the panel, reopening keeps their position instead of
                // re-centering.
                if (!userMoved)
                {
                    wantCenter = true;
                    CenterWindow();
                }
            }
        }
        SetButtonActive(open);
    }

    private void CenterWindow()
    {
        // wantCenter stays true until centering actually succeeds, so OnWindowGeometry can retry
        // after layout resolves.
        if (window == null || userMoved || !wantCenter) return;
        var parent = window.parent;
        if (parent == null) return;

        // Only trust the numbers once BOTH this window's layout and its parent have real, non-NaN sizes;
        // UI Toolkit reports NaN until the first resolve.
        float panelW = window.layout.width;
        float panelH = window.layout.height;
        float contW = parent.contentRect.width;
        float contH = parent.contentRect.height;
        // Sizes of 1px or less are also treated as unresolved, because a first layout pass can
        // report zero instead of NaN.
        if (float.IsNaN(panelW) || float.IsNaN(panelH) || panelW <= 1f || panelH <= 1f ||
            contW <= 1f || contH <= 1f) return;

        // Max(0, ...) pins the panel to the top-left when it is larger than its container.
        float left = Mathf.Max(0, (contW - panelW) * 0.5f);
        float top = Mathf.Max(0, (contH - panelH) * 0.5f);
        window.style.left = left;
        window.style.top = top;
        wantCenter = false;
    }

    private void OnWindowGeometry(GeometryChangedEvent evt)
    {
        if (wantCenter) CenterWindow();
    }

    // Header drag.
    private void OnHeaderDown(PointerDownEvent evt)
    {
        // Presses on the close button or its children must not start a drag, or the capture would
        // swallow its click.
        if (IsWithin(evt.target as VisualElement, closeBtn)) return;
        dragging = true;
        dragPointerId = evt.pointerId;
        // Capturing the pointer keeps move and up events arriving while the cursor leaves the
        // header during a fast drag.
        header.CapturePointer(evt.pointerId);
        evt.StopPropagation();
    }

    private void OnHeaderMove(PointerMoveEvent evt)
    {
        // Only the pointer that started the drag moves the window, so a second touch is ignored.
        if (!dragging || evt.pointerId != dragPointerId) return;
        Vector2 d = evt.deltaPosition;
        MoveWindowBy(d.x, d.y);
        evt.StopPropagation();
    }

    private void OnHeaderUp(PointerUpEvent evt)
    {
        if (!dragging || evt.pointerId != dragPointerId) return;
        dragging = false;
        dragPointerId = -1;
        if (header.HasPointerCapture(evt.pointerId)) header.ReleasePointer(evt.pointerId);
        evt.StopPropagation();
    }

    private void MoveWindowBy(float dx, float dy)
    {
        if (window == null) return;
        // Setting userMoved stops any pending or future auto-centering from overriding the drag.
        userMoved = true;
        wantCenter = false;

        float left = window.resolvedStyle.left;
        float top = window.resolvedStyle.top;
        // resolvedStyle.left can be NaN before the first inline position is set, so the resolved
        // layout position is used as a fallback.
        if (float.IsNaN(left)) left = window.layout.x;
        if (float.IsNaN(top)) top = window.layout.y;

        left += dx;
        top += dy;

        var parent = window.parent;
        if (parent != null)
        {
            // maxLeft and maxTop never go below 0, so Clamp gets a valid range even when the panel
            // is wider or taller than its parent.
            float maxLeft = Mathf.Max(0, parent.contentRect.width - window.layout.width);
            float maxTop = Mathf.Max(0, parent.contentRect.height - window.layout.height);
            left = Mathf.Clamp(left, 0, maxLeft);
            top = Mathf.Clamp(top, 0, maxTop);
        }

        window.style.left = left;
        window.style.top = top;
    }

    private static bool IsWithin(VisualElement node, VisualElement ancestor)
    {
        if (ancestor == null) return false;
        // Walks up from the hit element, so a click on a child of the ancestor also counts. A null
        // ancestor never matches.
        while (node != null)
        {
            if (node == ancestor) return true;
            node = node.parent;
        }
        return false;
    }

    private void ApplyWindowAccentBorder()
    {
        if (window == null) return;
        if (theme == null) theme = Object.FindObjectOfType<UIThemeController>(true);
        // The fixed orange is used only when no UIThemeController exists in the scene.
        var c = theme != null ? theme.GetAccentVivid() : new Color(1f, 0.55f, 0.15f, 1f);
        if (theme != null) theme.SetBorderColor(window, c);
        else SetBorder(window, c);
    }

    // Highlight the rail button while its popup is open, so it's obvious which button owns the panel.
    private void SetButtonActive(bool on)
    {
        if (openBtn == null) return;
        if (theme == null) theme = Object.FindObjectOfType<UIThemeController>(true);
        var c = theme != null ? theme.GetAccentVivid() : new Color(1f, 0.55f, 0.15f, 1f);
        if (on)
        {
            openBtn.AddToClassList("accent-vivid-fg");
            openBtn.style.color = c;
            openBtn.style.borderTopWidth = 1f;
            openBtn.style.borderRightWidth = 1f;
            openBtn.style.borderBottomWidth = 1f;
            openBtn.style.borderLeftWidth = 1f;
            if (theme != null) theme.SetBorderColor(openBtn, c);
            else SetBorder(openBtn, c);
        }
        else
        {
            openBtn.RemoveFromClassList("accent-vivid-fg");
            // StyleKeyword.Null removes the inline overrides so the stylesheet values apply again,
            // instead of forcing fixed values.
            openBtn.style.color = StyleKeyword.Null;
            openBtn.style.borderTopWidth = StyleKeyword.Null;
            openBtn.style.borderRightWidth = StyleKeyword.Null;
            openBtn.style.borderBottomWidth = StyleKeyword.Null;
            openBtn.style.borderLeftWidth = StyleKeyword.Null;
            openBtn.style.borderTopColor = StyleKeyword.Null;
            openBtn.style.borderRightColor = StyleKeyword.Null;
            openBtn.style.borderBottomColor = StyleKeyword.Null;
            openBtn.style.borderLeftColor = StyleKeyword.Null;
        }
    }

    private static void SetBorder(VisualElement e, Color c)
    {
        e.style.borderTopColor = c;
        e.style.borderRightColor = c;
        e.style.borderBottomColor = c;
        e.style.borderLeftColor = c;
    }

    // SetValueWithoutNotify so seeding the display doesn't fire the change handlers; the caller
    // decides whether to actually apply the value.
    private static void SeedSlider(Slider s, float v)
    {
        if (s != null) s.SetValueWithoutNotify(v);
    }

    // Dismiss the dark popup if this panel is torn down while it's open.
    private void OnDestroy()
    {
        // The popup can live outside this panel's element tree, so it has to be closed explicitly
        // when this panel is torn down.
        if (layoutDropdown != null) layoutDropdown.ClosePopup();
    }
}
