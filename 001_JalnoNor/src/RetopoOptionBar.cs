using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// The slim option bar that floats over the viewport while the Retopology
/// Tool is shown. It carries the face mode, the normal offset, Undo Face /
/// Clear, a "More Settings..." button that opens the tool's section of the
/// right panel, and a one-line readout.
///
/// Built at runtime, every style set here. Every control calls
/// RetopoToolController's public API.
/// </summary>
public class RetopoOptionBar : MonoBehaviour
{
    public UIDocument uiDocument;
    public UIThemeController theme;

    public RetopoToolController retopoTool;
    public ModeController modeController;

    VisualElement barRoot, panel;

    SegmentedControl modeSeg;
    PopupChipBar chipBar;
    VisualElement offsetChip;
    Button moreBtn;
    bool lastOptionsOpen;
    Label readout;

    const string ModeTri = "tri", ModeQuad = "quad";

    static readonly Color BarText = new Color(0.86f, 0.90f, 0.93f, 1f);

    /// <summary>
    /// Shows the bar (building it on first use) or hides it and closes any
    /// open popup.
    /// </summary>
    public void SetVisible(bool on)
    {
        // The bar is built only when it is first shown. If the document or its root is not ready
        // yet, barRoot stays null and the later steps still run against whichever controls exist.
        if (on) EnsureBar();
        if (barRoot != null) barRoot.style.display = on ? DisplayStyle.Flex : DisplayStyle.None;
        if (!on)
        {
            // Any open chip popup is closed so that it does not float on screen after the bar is
            // hidden.
            if (chipBar != null) chipBar.ClosePopup();
            return;
        }

        // Showing the bar re-reads the tool's state, because the mode may have changed while the
        // bar was hidden.
        if (modeSeg != null && retopoTool != null)
            modeSeg.SetValue(retopoTool.quadMode ? ModeQuad : ModeTri);
        if (chipBar != null) { chipBar.RefreshTheme(); chipBar.RefreshValues(); }
        lastOptionsOpen = OptionsPanelOpen();
        SetOptionsLook(lastOptionsOpen);
        SetReadout("Click to drop a corner. Click a point or edge to grab it, drag a point to move it, click off the model or press Escape to drop the face.");
    }

    /// <summary>Sets the readout line on the bar; does nothing when the text
    /// is unchanged.</summary>
    public void SetReadout(string text)
    {
        // Skipping unchanged text avoids relayout when the same readout is set every frame. Before
        // the bar is built, calls do nothing.
        if (readout == null || readout.text == text) return;
        readout.text = text;
    }

    /// <summary>
    /// Repaints the chips in the current theme and refreshes their values.
    /// </summary>
    public void RefreshTheme()
    {
        if (chipBar != null) { chipBar.RefreshTheme(); chipBar.RefreshValues(); }
    }

    /// <summary>Pulls the tool's current values back into the chips and the
    /// face-mode selector, because the readouts are painted, not live
    /// bindings.</summary>
    public void SyncFromTool()
    {
        if (chipBar != null) chipBar.RefreshValues();
        if (modeSeg != null && retopoTool != null)
            modeSeg.SetValue(retopoTool.quadMode ? ModeQuad : ModeTri);
    }

    /// <summary>Whether the right panel is currently showing the Retopo
    /// options.</summary>
    public bool OptionsPanelOpen()
    {
        // The options count as open only when the sidebar is visible, the photo parameters panel
        // is not covering it, and the current mode is RetopoOptions.
        return modeController != null &&
               modeController.sidebarVisible &&
               !modeController.photoParamsOpen &&
               modeController.currentMode == ModeController.UIMode.RetopoOptions;
    }

    public void ToggleOptionsPanel()
    {
        if (modeController == null) return;
        modeController.OnTabClicked(ModeController.UIMode.RetopoOptions);
        // The state is read back after the tab click rather than assumed to have flipped, because
        // OnTabClicked may switch to a different mode instead of closing.
        lastOptionsOpen = OptionsPanelOpen();
        SetOptionsLook(lastOptionsOpen);
    }

    void Update()
    {
        // Chips are ticked only while the bar is shown, so a hidden bar does no per-frame work.
        if (barRoot == null || barRoot.style.display != DisplayStyle.Flex) return;
        if (chipBar != null) chipBar.Tick(barRoot);

        // Highlight the settings button while the panel it opens is the one
        // showing.
        bool on = OptionsPanelOpen();
        // The look is restyled only when the open state flips, not on every frame.
        if (on == lastOptionsOpen) return;
        lastOptionsOpen = on;
        SetOptionsLook(on);
    }

    void SetOptionsLook(bool on)
    {
        if (moreBtn == null) return;
        // The theme is looked up lazily, including inactive objects, because the inspector field
        // may be unset. When no theme exists, the class names are still toggled but no inline
        // colours are set.
        if (theme == null) theme = FindObjectOfType<UIThemeController>(true);
        if (on)
        {
            moreBtn.AddToClassList("accent-fill");
            moreBtn.AddToClassList("accent-fg");
            if (theme != null)
            {
                moreBtn.style.backgroundColor = theme.GetAccentFill();
                moreBtn.style.color = theme.GetAccentVivid();
            }
        }
        else
        {
            moreBtn.RemoveFromClassList("accent-fill");
            moreBtn.RemoveFromClassList("accent-fg");
            // StyleKeyword.Null clears the inline colours so that the stylesheet values apply
            // again. Leaving them in place would keep the accent look after the panel closes.
            moreBtn.style.backgroundColor = StyleKeyword.Null;
            moreBtn.style.color = StyleKeyword.Null;
        }
    }

    void EnsureBar()
    {
        // This runs once only. Every later call keeps the existing elements and handlers, so
        // nothing is duplicated.
        if (barRoot != null) return;
        if (uiDocument == null || uiDocument.rootVisualElement == null) return;
        if (theme == null) theme = FindObjectOfType<UIThemeController>(true);

        var root = uiDocument.rootVisualElement;
        // The central tool-settings slot first, then the viewport overlay,
        // then the app root, then the document root itself.
        var parent = root.Q("central-tool-settings") ?? root.Q("viewport-overlay") ?? root.Q("app") ?? root;

        // The full-width row ignores picking so that clicks beside the centred panel reach the
        // viewport. The panel itself still takes clicks.
        barRoot = new VisualElement { name = "retopo-options", pickingMode = PickingMode.Ignore };
        barRoot.style.flexDirection = FlexDirection.Row;
        barRoot.style.justifyContent = Justify.Center;
        barRoot.style.alignItems = Align.Center;

        panel = new VisualElement();
        panel.style.flexDirection = FlexDirection.Row;
        panel.style.alignItems = Align.Center;
        panel.style.paddingLeft = 8; panel.style.paddingRight = 8;
        panel.style.paddingTop = 5; panel.style.paddingBottom = 5;
        panel.style.height = 48;
        panel.style.backgroundColor = new Color(0.05f, 0.07f, 0.09f, 0.92f);
        panel.style.borderTopLeftRadius = 10; panel.style.borderTopRightRadius = 10;
        panel.style.borderBottomLeftRadius = 10; panel.style.borderBottomRightRadius = 10;
        var edge = new Color(1f, 1f, 1f, 0.14f);
        panel.style.borderTopWidth = 1; panel.style.borderBottomWidth = 1;
        panel.style.borderLeftWidth = 1; panel.style.borderRightWidth = 1;
        panel.style.borderTopColor = edge; panel.style.borderBottomColor = edge;
        panel.style.borderLeftColor = edge; panel.style.borderRightColor = edge;

        // --- face mode: triangles or quads for the next face. ---
        panel.Add(MakeLabel("Face"));
        modeSeg = new SegmentedControl(theme) { autoWidth = true, onChange = OnModeChanged };
        var sw = modeSeg.Build(new List<SegmentedControl.Option>
        {
            new SegmentedControl.Option { value = ModeTri, label = "Tri", tooltip =
                "Triangles. Two clicks lay the base, the third closes the face - then the next triangle grows " +
                "straight out of the open edge nearest your cursor." },
            new SegmentedControl.Option { value = ModeQuad, label = "Quad", tooltip =
                "Quads. Three clicks place corners, the fourth closes the face. The corners are re-ordered as you " +
                "move so the quad can never fold into an hourglass. LESS FINISHED THAN TRI - the snapping and the " +
                "auto-close were built and tested against triangles." }
        }, retopoTool != null && retopoTool.quadMode ? ModeQuad : ModeTri);
        sw.style.marginLeft = 6; sw.style.marginRight = 8;
        panel.Add(sw);

        panel.Add(MakeDivider());

        // --- normal offset: how far off the surface the new faces float,
        //     as a popup chip with its own value bar. ---
        chipBar = new PopupChipBar(uiDocument, theme);
        chipBar.chipWidth = 150f;
        chipBar.useValueBar = true;
        chipBar.compactChip = true;
        // The value range is 0 to 0.25. The getter falls back to 0 when no tool is assigned, and
        // each change is saved straight away.
        offsetChip = chipBar.BuildChip("Lift", 0f, 0.25f,
            () => retopoTool != null ? retopoTool.normalOffset : 0f,
            v => { if (retopoTool != null) { retopoTool.SetNormalOffset(v); retopoTool.SaveOptions(); } },
            v => v.ToString("0.000") + " u",
            "How far the new mesh floats off the surface, along the normal of the polygon you clicked. Raise it " +
            "until the cage reads clearly over the model; it moves everything already built, so you can keep tuning it.");
        // The lift snaps in steps of 0.001.
        chipBar.SetChipSnapStep(offsetChip, 0.001f);
        offsetChip.style.marginLeft = 6; offsetChip.style.marginRight = 8;
        panel.Add(offsetChip);
        // The popup is created right away so that it exists before the first Tick.
        chipBar.EnsurePopup();

        panel.Add(MakeDivider());

        // --- Undo Face, Clear ---
        var undo = MakeButton("Undo Face", "Remove the last face that was committed to the retopo mesh.");
        undo.clicked += () => { if (retopoTool != null) retopoTool.UndoLastFace(); };
        undo.style.marginLeft = 8;
        panel.Add(undo);

        var clear = MakeButton("Clear", "Throw away the whole retopo mesh and start over.");
        clear.clicked += () => { if (retopoTool != null) retopoTool.ClearAll(); };
        panel.Add(clear);

        panel.Add(MakeDivider());

        // "More Settings..." - toggles the Retopo options in the right panel.
        moreBtn = MakeButton("More Settings...",
            "Every setting this tool has, plus Export Retopo as OBJ, in the right panel. Click again to close it.");
        moreBtn.style.marginLeft = 8;
        moreBtn.style.unityFontStyleAndWeight = FontStyle.Normal;
        moreBtn.clicked += ToggleOptionsPanel;
        panel.Add(moreBtn);

        // --- readout: what the last click did, and what the next one will. ---
        readout = MakeLabel("");
        readout.style.marginLeft = 4;
        readout.style.opacity = 0.75f;
        readout.style.maxWidth = 420;
        readout.style.whiteSpace = WhiteSpace.NoWrap;
        readout.style.overflow = Overflow.Hidden;
        panel.Add(readout);

        barRoot.Add(panel);
        parent.Add(barRoot);
        // The bar starts hidden. SetVisible runs right after EnsureBar and sets the real display
        // state.
        barRoot.style.display = DisplayStyle.None;
    }

    void OnModeChanged(string value)
    {
        if (retopoTool == null) return;
        retopoTool.SetQuadMode(value == ModeQuad);
    }

    Label MakeLabel(string text)
    {
        return new Label(text)
        {
            style =
            {
                color = BarText,
                unityTextAlign = TextAnchor.MiddleLeft
            },
            pickingMode = PickingMode.Ignore
        };
    }

    VisualElement MakeDivider()
    {
        return new VisualElement
        {
            style =
            {
                width = 1,
                height = 22,
                backgroundColor = new Color(1f, 1f, 1f, 0.16f),
                marginLeft = 2, marginRight = 2
            },
            pickingMode = PickingMode.Ignore
        };
    }

    Button MakeButton(string text, string tooltip)
    {
        var b = new Button();
        b.text = text;
        b.tooltip = tooltip;
        b.AddToClassList("tbtn");
        b.AddToClassList("tbtn-edged");
        b.style.height = 28;
        b.style.marginLeft = 0; b.style.marginRight = 6;
        b.style.marginTop = 0; b.style.marginBottom = 0;
        b.style.unityFontStyleAndWeight = FontStyle.Bold;
        return b;
    }

    void OnDestroy()
    {
        if (chipBar != null) chipBar.ClosePopup();
        // Removing the bar from its parent keeps a destroyed component from leaving a dead bar in
        // the shared document.
        if (barRoot != null && barRoot.parent != null) barRoot.parent.Remove(barRoot);
    }

    // ---------------------------------------------------------------- icon --

    static UnityEngine.Texture2D retopoIconFallback;

    /// <summary>Resources Icons/retopo.png when the art exists, otherwise a
    /// drawn fallback: a quad split into two triangles by a diagonal, with a
    /// vertex dot at each corner.
    /// </summary>
    public static UnityEngine.Texture2D RetopoIcon()
    {
        var loaded = UnityEngine.Resources.Load<UnityEngine.Texture2D>("Icons/retopo");
        if (loaded != null) return loaded;
        // The drawn fallback is built only once and cached in a static field. The Resources lookup
        // still runs on every call, so art added later is picked up first.
        if (retopoIconFallback != null) return retopoIconFallback;

        retopoIconFallback = new UnityEngine.Texture2D(64, 64, UnityEngine.TextureFormat.RGBA32, false);
        // Color32 defaults to all zero, so every pixel the lines and joints never touch stays
        // fully transparent.
        var px = new UnityEngine.Color32[64 * 64];
        var lineCol = new Color32(255, 255, 255, 255);

        System.Action<int, int> dot = (x, y) =>
        {
            // The brush and the joints reach up to three pixels past a point, so anything that
            // falls off the 64x64 grid is dropped here instead of indexing outside the buffer.
            if (x < 0 || x >= 64 || y < 0 || y >= 64) return;
            // Rows are flipped so that the icon-space y, which points up, maps onto a buffer whose
            // first row is drawn at the top. For example, y=63 lands in row 0 and y=0 in row 63.
            px[(63 - y) * 64 + x] = lineCol;
        };
        // Bresenham with a 2px-wide brush.
        System.Action<int, int, int, int> line = (x0, y0, x1, y1) =>
        {
            int dx = Mathf.Abs(x1 - x0), sx = x0 < x1 ? 1 : -1;
            int dy = -Mathf.Abs(y1 - y0), sy = y0 < y1 ? 1 : -1;
            // The error term mixes both axes, with dy kept negative. For the A-B edge, dx=38 and
            // dy=-8, so err starts at 30 and y steps about once every five x steps.
            int err = dx + dy;
            while (true)
            {
                dot(x0, y0);
                // Each step also paints the pixel to the right and the one above, which gives the
                // line its 2px width.
                dot(x0 + 1, y0);
                dot(x0, y0 + 1);
                // The exit test comes after painting, so both endpoints are always drawn. If the
                // two endpoints are equal, the loop paints a single brush dab.
                if (x0 == x1 && y0 == y1) break;
                int e2 = err * 2;
                if (e2 >= dy) { err += dy; x0 += sx; }
                if (e2 <= dx) { err += dx; y0 += sy; }
            }
        };
        // Round vertex markers of radius 3.
        System.Action<int, int> joint = (cx, cy) =>
        {
            for (int jy = -3; jy <= 3; jy++)
                for (int jx = -3; jx <= 3; jx++)
                    if (jx * jx + jy * jy <= 9) dot(cx + jx, cy + jy);
        };

        // Quad A(12,20) B(50,12) C(52,48) D(14,52) in icon space (y up):
        // the outline, the diagonal A-C, the joints.
        const int Ax = 12, Ay = 20, Bx = 50, By = 12;
        const int Cx = 52, Cy = 48, Dx = 14, Dy = 52;
        line(Ax, Ay, Bx, By);
        line(Bx, By, Cx, Cy);
        line(Cx, Cy, Dx, Dy);
        line(Dx, Dy, Ax, Ay);
        line(Ax, Ay, Cx, Cy);
        joint(Ax, Ay);
        joint(Bx, By);
        joint(Cx, Cy);
        joint(Dx, Dy);

        retopoIconFallback.SetPixels32(px);
        // Apply uploads the pixel buffer to the GPU. Without it the texture would not show the
        // drawing.
        retopoIconFallback.Apply();
        return retopoIconFallback;
    }
}
