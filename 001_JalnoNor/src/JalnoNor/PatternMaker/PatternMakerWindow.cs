/*
 * Builds and runs a floating UI Toolkit panel that edits the settings of a PatternMakerManager and
 * shows its generated tile as a tiling preview. Setup creates the element tree, fills the image
 * stack and method-specific controls, and subscribes to the manager's OnPatternGenerated event.
 * Every control writes straight into manager fields and then only marks the preview dirty. Update
 * later runs at most one throttled Generate call, and the resulting tile comes back through
 * OnGenerated to redraw the grid. Changing the method, removing or moving a layer, or starting
 * over tears down and rebuilds the affected sections, because their closures hold layer indices
 * and maker references. Header and corner-grip pointer handlers move and resize the panel inside
 * its host.
 */
using UnityEngine;
using UnityEngine.UIElements;

namespace JalnoNor.PatternMaker
{
    // Floating, draggable, resizable Pattern Factory panel. A single method selector drives the
    // controls below it.
    public class PatternMakerWindow : MonoBehaviour
    {
        /// <summary>
        /// Owner that receives button actions (close, add image, outputs, reference list). Every
        /// use is null-checked, so the panel still edits and previews without it.
        /// </summary>
        public PatternMakerController controller;
        /// <summary>
        /// Model every control reads and writes. Unlike controller, it is dereferenced without null
        /// checks in most builders and in Update, so Setup must be given a non-null manager before
        /// anything else runs.
        /// </summary>
        public PatternMakerManager manager;
        /// <summary>
        /// Container the panel is added to. Its resolved size bounds the initial placement,
        /// dragging and resizing.
        /// </summary>
        public VisualElement host;
        /// <summary>
        /// Optional theme source. When it is null, toggles, thumbnails and the resize grip fall
        /// back to fixed green tones and output buttons keep their stylesheet look.
        /// </summary>
        public UIThemeController theme;

        /// <summary>
        /// Requested panel size in pixels. Setup shrinks it to fit the host, and the resize grip
        /// changes it afterwards, never below minWidth and minHeight.
        /// </summary>
        public float width = 822f;
        public float height = 560f;
        public float minWidth = 582f;
        public float minHeight = 380f;
        /// <summary>
        /// Panel's top-left offset inside the host, applied by ApplyLayout and kept in range by
        /// ClampToHost while dragging.
        /// </summary>
        public float posX;
        public float posY;

        /// <summary>
        /// Fixed width of the left settings column. It is set as both width and minWidth with no
        /// shrink, so resizing only changes the preview column.
        /// </summary>
        public float leftPaneWidth = 382f;

        /// <summary>
        /// Pixel size passed to manager.Generate for each preview tile, and the number of tiles per
        /// side in the preview grid (3 gives 9 cells).
        /// </summary>
        public int previewSize = 256;
        public int previewTiles = 3;
        public float regenThrottle = 0.05f; // min seconds between full regenerations (throttles slider drags)

        /// <summary>
        /// Fixed palette for backgrounds, borders and text. These colors are applied whether or not
        /// a theme is present.
        /// </summary>
        private static readonly Color PANEL = new Color(0.059f, 0.071f, 0.090f);
        private static readonly Color PANEL2 = new Color(0.086f, 0.102f, 0.129f);
        private static readonly Color RAISED = new Color(0.082f, 0.094f, 0.118f);
        private static readonly Color LINE = new Color(0.110f, 0.125f, 0.153f);
        private static readonly Color LINE_STRONG = new Color(0.149f, 0.169f, 0.204f);
        private static readonly Color TEXT = new Color(0.902f, 0.914f, 0.937f);
        private static readonly Color TEXT_MID = new Color(0.761f, 0.780f, 0.816f);
        private static readonly Color TEXT_DIM = new Color(0.541f, 0.569f, 0.627f);
        private static readonly Color DANGER = new Color(1f, 0.420f, 0.471f);

        /// <summary>
        /// Mirrors visibility as set by Show and HideVisual. The panel keeps its element tree while
        /// hidden.
        /// </summary>
        public bool hidden;

        /// <summary>
        /// Dirty flag and timestamp used by Update to merge many control changes into at most one
        /// regeneration per regenThrottle seconds.
        /// </summary>
        private bool previewDirty;
        private float lastRegenTime;
        /// <summary>
        /// When on, the preview shows a half-rolled copy of the tile so that its edge seams land
        /// mid-cell.
        /// </summary>
        public bool seamCheck;
        /// <summary>
        /// Most recent tile from OnGenerated, kept so toggling the seam check can redraw without
        /// regenerating. The panel does not destroy it.
        /// </summary>
        public Texture2D lastTile;
        /// <summary>
        /// Half-rolled copy owned by this panel. It is destroyed before every redraw and in
        /// OnDestroy, so at most one exists at a time.
        /// </summary>
        private Texture2D seamRollTex;
        public Button seamCheckButton;
        public Label previewTitleLabel;

        // synth seed variations: a small strip of thumbnails based on the values around the
        // current Origin seed; click one to switch to it, Reroll slides the range, the highlight follows
        public int synthVarCount = 8;
        /// <summary>
        /// Thumbnail pixel size asked of GeneratePreviewTexture. The displayed thumbnails are
        /// scaled to fit 46 by 46 elements.
        /// </summary>
        public int synthVarSize = 72;
        /// <summary>
        /// First seed of the variation strip. It is captured from the maker's seed only once per
        /// panel lifetime (guarded by synthVarInit), so it survives method switches and control
        /// rebuilds.
        /// </summary>
        private int synthVarOrigin;
        private bool synthVarInit;
        /// <summary>
        /// Strip element and seed slider of the current Synth controls. Both are nulled in
        /// RebuildControls so that later refreshes and highlight checks do nothing for other
        /// methods.
        /// </summary>
        private VisualElement synthVarStrip;
        private SliderInt synthSeedSlider;
        /// <summary>
        /// Parallel lists: synthVarThumbs[i] shows seed synthVarSeeds[i]. The textures are created
        /// by the manager for this panel and destroyed in ClearSynthVarThumbs.
        /// </summary>
        private readonly System.Collections.Generic.List<Texture2D> synthVarTextures = new System.Collections.Generic.List<Texture2D>();
        private readonly System.Collections.Generic.List<VisualElement> synthVarThumbs = new System.Collections.Generic.List<VisualElement>();
        private readonly System.Collections.Generic.List<int> synthVarSeeds = new System.Collections.Generic.List<int>();

        public VisualElement root;
        public VisualElement header;
        public Label titleLabel;
        public Button closeButton;
        public VisualElement leftScroll;
        public VisualElement methodBar;
        public VisualElement stackBox;
        public VisualElement insetBox;
        public VisualElement controlsBox;
        public VisualElement colorBlendBox;
        public VisualElement colorSwatch;
        public VisualElement previewGrid;
        public VisualElement resizeGrip;
        public Label statusLabel;
        public VisualElement refPopup;
        /// <summary>
        /// Target container for AddSlider, AddIntSliderRef, AddCycleRow, AddEnumRow and
        /// BuildSynthVariations. Callers must point it at the intended box before adding rows.
        /// </summary>
        private SegmentedControl methodSeg;
        private VisualElement controlTarget;

        /// <summary>
        /// Drag state. grabStartPanel is the pointer position at press, and the grabStart values
        /// hold position or size at press, so each move applies the total delta from the press
        /// instead of adding up per-event steps.
        /// </summary>
        private bool moving;
        private bool resizing;
        private Vector2 grabStartPanel;
        private float grabStartX, grabStartY, grabStartW, grabStartH;

        /// <summary>
        /// Initial placement uses the host's resolved size, which can be NaN or zero before layout.
        /// Fallbacks of 1000 by 700 apply then. Example with a 1000 by 700 host: width stays
        /// min(822, 980) = 822, height min(560, 680) = 560, posX = max(10, 178 * 0.5) = 89, posY =
        /// max(10, 140 * 0.35) = 49.
        /// </summary>
        public void Setup(PatternMakerController owner, PatternMakerManager mgr, VisualElement hostElement)
        {
            controller = owner;
            manager = mgr;
            host = hostElement;
            if (theme == null) theme = Object.FindObjectOfType<UIThemeController>(true);

            float hostW = host.resolvedStyle.width; if (float.IsNaN(hostW) || hostW < 1f) hostW = 1000f;
            float hostH = host.resolvedStyle.height; if (float.IsNaN(hostH) || hostH < 1f) hostH = 700f;
            width = Mathf.Min(width, hostW - 20f);
            height = Mathf.Min(height, hostH - 20f);
            posX = Mathf.Max(10f, (hostW - width) * 0.5f);
            posY = Mathf.Max(10f, (hostH - height) * 0.35f);

            // BuildVisuals must come first because it creates stackBox and controlsBox, which
            // RebuildStack and RebuildControls fill. It also leaves controlTarget on
            // colorBlendBox, and RebuildControls resets it.
            BuildVisuals();
            RebuildStack();
            RebuildControls();
            ApplyLayout();

            host.Add(root);
            root.BringToFront();
            // The preview is only ever redrawn from this event. RequestPreview then marks the
            // first tile as pending, so the next Update generates it.
            manager.OnPatternGenerated += OnGenerated;
            RequestPreview();
        }

        /// <summary>
        /// Releases what the panel owns: the event subscription, the seam-roll texture and the
        /// variation thumbnails. lastTile belongs to the event source and is left alone.
        /// </summary>
        private void OnDestroy()
        {
            if (manager != null) manager.OnPatternGenerated -= OnGenerated;
            if (seamRollTex != null) { Destroy(seamRollTex); seamRollTex = null; }
            ClearSynthVarThumbs();
        }

        /// <summary>
        /// Builds the whole element tree once: header, a fixed-width scrolling settings column, a
        /// flexible preview column, and a resize grip pinned to the root's bottom-right corner.
        /// Overflow Hidden on the root clips children to the rounded border.
        /// </summary>
        private void BuildVisuals()
        {
            root = new VisualElement();
            root.name = "patternmaker-window";
            root.AddToClassList("pm-window");
            root.style.position = Position.Absolute;
            root.style.backgroundColor = PANEL;
            Round(root, 10f);
            SetBorder(root, 1f, LINE_STRONG);
            root.style.overflow = Overflow.Hidden;

            header = new VisualElement();
            WindowTitleBar.StyleHeader(header);
            // The header owns the drag. Its handlers capture the pointer so moves keep arriving
            // after the cursor leaves the header.
            header.RegisterCallback<PointerDownEvent>(OnHeaderPointerDown);
            header.RegisterCallback<PointerMoveEvent>(OnHeaderPointerMove);
            header.RegisterCallback<PointerUpEvent>(OnHeaderPointerUp);
            root.Add(header);

            closeButton = WindowTitleBar.CreateCloseButton(() => { if (controller != null) controller.HideWindow(this); }, "Close");
            header.Add(closeButton);
            titleLabel = WindowTitleBar.CreateTitle("Pattern Factory");
            header.Add(titleLabel);

            VisualElement body = new VisualElement();
            body.style.flexDirection = FlexDirection.Row;
            body.style.flexGrow = 1f;
            root.Add(body);

            ScrollView left = new ScrollView(ScrollViewMode.Vertical);
            left.style.width = leftPaneWidth;
            left.style.minWidth = leftPaneWidth;
            left.style.flexShrink = 0f;
            left.style.paddingLeft = 8f;
            left.style.paddingRight = 8f;
            left.style.paddingTop = 6f;
            left.style.paddingBottom = 8f;
            left.style.backgroundColor = PANEL2;
            left.horizontalScrollerVisibility = ScrollerVisibility.Hidden;
            left.verticalScrollerVisibility = ScrollerVisibility.Auto;
            leftScroll = left.contentContainer;
            body.Add(left);

            // shared method selector at the very top, above the image stack
            methodBar = new VisualElement();
            methodBar.style.flexDirection = FlexDirection.Row;
            methodBar.style.marginBottom = 8f;
            leftScroll.Add(methodBar);
            BuildMethodBar();

            SectionLabel("Images (stacked, bottom = base)");
            VisualElement addRow = new VisualElement();
            addRow.style.flexDirection = FlexDirection.Row;
            addRow.style.marginBottom = 3f;
            Button addImage = MakeButton("Add Image...", 24f, () => { if (controller != null) controller.AddLayerFromDialog(this); });
            addImage.style.flexGrow = 1f;
            addImage.style.marginRight = 3f;
            addRow.Add(addImage);
            // Built with no label so that a Label and a drawn caret can be placed inside as a
            // centered row. Both ignore picking, so clicks reach the button.
            Button addRef = MakeButton("", 24f, null);
            addRef.style.flexGrow = 1f;
            addRef.style.flexDirection = FlexDirection.Row;
            addRef.style.alignItems = Align.Center;
            addRef.style.justifyContent = Justify.Center;
            addRef.clicked += () => ToggleReferencePopup(addRef);
            Label refText = new Label("Add Ref");
            refText.pickingMode = PickingMode.Ignore;
            refText.style.color = TEXT_MID;
            refText.style.fontSize = 12f;
            addRef.Add(refText);
            VisualElement refCaret = new VisualElement();
            refCaret.style.width = 9f;
            refCaret.style.height = 6f;
            refCaret.style.marginLeft = 6f;
            refCaret.pickingMode = PickingMode.Ignore;
            refCaret.generateVisualContent += DrawDownTriangle;
            addRef.Add(refCaret);
            addRow.Add(addRef);
            leftScroll.Add(addRow);

            Button startOver = MakeButton("Start Over", 22f, StartOver);
            startOver.style.marginBottom = 4f;
            leftScroll.Add(startOver);
            stackBox = new VisualElement();
            stackBox.style.marginBottom = 8f;
            leftScroll.Add(stackBox);

            // Inset sliders live in their own box so RebuildStack can hide them with the stack
            // when the method needs no source, and StartOver can rebuild just them.
            insetBox = new VisualElement();
            insetBox.style.marginBottom = 8f;
            leftScroll.Add(insetBox);
            controlTarget = insetBox;
            // Each slider is created with the manager's current value, so reopening or rebuilding
            // shows the stored state.
            AddSlider("Inset H", 0f, 0.4f, manager.sourceInsetH, v => manager.sourceInsetH = v);
            AddSlider("Inset V", 0f, 0.4f, manager.sourceInsetV, v => manager.sourceInsetV = v);

            SectionLabel("Settings");
            controlsBox = new VisualElement();
            controlsBox.style.marginBottom = 8f;
            leftScroll.Add(controlsBox);

            SectionLabel("Blend with current color");
            colorBlendBox = new VisualElement();
            colorBlendBox.style.marginBottom = 8f;
            leftScroll.Add(colorBlendBox);
            BuildColorBlend();

            SectionLabel("Output");
            VisualElement outRow = new VisualElement();
            outRow.style.flexDirection = FlexDirection.Row;
            outRow.style.flexWrap = Wrap.Wrap;
            leftScroll.Add(outRow);
            outRow.Add(OutButton("Save PNG", () => { if (controller != null) controller.OutputToPng(); }));
            outRow.Add(OutButton("To Texture", () => { if (controller != null) controller.OutputToTexture(); }));
            outRow.Add(OutButton("To Reference", () => { if (controller != null) controller.OutputToReference(); }));
            outRow.Add(OutButton("To Layer", () => { if (controller != null) controller.OutputToLayer(); }));

            VisualElement right = new VisualElement();
            right.style.flexGrow = 1f;
            right.style.paddingLeft = 8f;
            right.style.paddingRight = 8f;
            right.style.paddingTop = 6f;
            right.style.paddingBottom = 8f;
            body.Add(right);

            // header row: title on the left, Seam check toggle on the right
            VisualElement previewHeader = new VisualElement();
            previewHeader.style.flexDirection = FlexDirection.Row;
            previewHeader.style.alignItems = Align.Center;
            previewHeader.style.marginBottom = 4f;
            right.Add(previewHeader);
            previewTitleLabel = new Label("Tiling preview (3x3)");
            previewTitleLabel.style.color = TEXT_DIM;
            previewTitleLabel.style.fontSize = 11f;
            previewTitleLabel.style.flexGrow = 1f;
            previewHeader.Add(previewTitleLabel);
            seamCheckButton = MakeButton("Seam check", 20f, null);
            seamCheckButton.style.fontSize = 10f;
            seamCheckButton.style.paddingLeft = 6f;
            seamCheckButton.style.paddingRight = 6f;
            seamCheckButton.clicked += ToggleSeamCheck;
            previewHeader.Add(seamCheckButton);
            UpdateSeamCheckButton();

            previewGrid = new VisualElement();
            previewGrid.style.flexGrow = 1f;
            previewGrid.style.flexDirection = FlexDirection.Column;
            SetBorder(previewGrid, 1f, LINE_STRONG);
            Round(previewGrid, 6f);
            previewGrid.style.overflow = Overflow.Hidden;
            right.Add(previewGrid);

            statusLabel = new Label("");
            statusLabel.style.color = TEXT_DIM;
            statusLabel.style.fontSize = 11f;
            statusLabel.style.marginTop = 4f;
            right.Add(statusLabel);

            resizeGrip = new VisualElement();
            resizeGrip.style.position = Position.Absolute;
            resizeGrip.style.width = 16f;
            resizeGrip.style.height = 16f;
            resizeGrip.style.right = 0f;
            resizeGrip.style.bottom = 0f;
            // Takes the theme accent at half alpha when a theme exists, otherwise a fixed green.
            // It is read once here and not updated when the theme changes later.
            resizeGrip.style.backgroundColor = theme != null ? new Color(theme.GetAccent().r, theme.GetAccent().g, theme.GetAccent().b, 0.5f) : new Color(0.4f, 0.7f, 0.5f, 0.5f);
            resizeGrip.RegisterCallback<PointerDownEvent>(OnResizePointerDown);
            resizeGrip.RegisterCallback<PointerMoveEvent>(OnResizePointerMove);
            resizeGrip.RegisterCallback<PointerUpEvent>(OnResizePointerUp);
            root.Add(resizeGrip);
        }

        /// <summary>
        /// The index of each name becomes the option value, and onChange casts it straight to
        /// PatternMethod. The order of names must therefore follow the enum's numbering; for
        /// example "2" becomes (PatternMethod)2, labeled Synth.
        /// </summary>
        private void BuildMethodBar()
        {
            string[] names = new string[] { "Offset", "Mirror", "Synth", "Pattern" };
            System.Collections.Generic.List<SegmentedControl.Option> options = new System.Collections.Generic.List<SegmentedControl.Option>();
            for (int i = 0; i < names.Length; i++)
            {
                options.Add(new SegmentedControl.Option { value = i.ToString(), label = names[i] });
            }
            methodSeg = new SegmentedControl(theme);
            methodSeg.onChange = v => SetMethod((PatternMethod)int.Parse(v));
            VisualElement seg = methodSeg.Build(options, ((int)manager.method).ToString());
            seg.style.flexGrow = 1f;
            methodBar.Add(seg);
        }

        /// <summary>
        /// Besides storing the method, keeps the selector in sync when the change comes from code,
        /// and rebuilds both sections because source visibility and the control set depend on the
        /// method.
        /// </summary>
        private void SetMethod(PatternMethod m)
        {
            manager.method = m;
            if (methodSeg != null) methodSeg.SetValue(((int)m).ToString());
            RebuildStack();
            RebuildControls();
            RequestPreview();
        }

        /// <summary>
        /// Clears all layers and zeroes both insets, then rebuilds the inset sliders so they show 0
        /// instead of stale positions. controlTarget is left on insetBox afterwards.
        /// </summary>
        private void StartOver()
        {
            if (manager == null) return;
            manager.ClearLayers();
            manager.sourceInsetH = 0f;
            manager.sourceInsetV = 0f;
            if (insetBox != null)
            {
                insetBox.Clear();
                controlTarget = insetBox;
                AddSlider("Inset H", 0f, 0.4f, manager.sourceInsetH, v => manager.sourceInsetH = v);
                AddSlider("Inset V", 0f, 0.4f, manager.sourceInsetV, v => manager.sourceInsetV = v);
            }
            RebuildStack();
            RequestPreview();
        }

        /// <summary>
        /// Lists layers top-first: with 3 layers, v = 0, 1, 2 maps to i = 2, 1, 0, and only i = 0
        /// is tagged as base. For methods that need no source, both the stack and the inset box are
        /// hidden and no rows are built.
        /// </summary>
        public void RebuildStack()
        {
            if (stackBox == null) return;
            stackBox.Clear();

            bool usesSource = manager.MethodNeedsSource(manager.method);
            stackBox.style.display = usesSource ? DisplayStyle.Flex : DisplayStyle.None;
            if (insetBox != null) insetBox.style.display = usesSource ? DisplayStyle.Flex : DisplayStyle.None;
            if (!usesSource) return;

            int n = manager.LayerCount;
            if (n == 0)
            {
                Label empty = new Label("No images. Add one below.");
                empty.style.color = TEXT_DIM;
                empty.style.fontSize = 11f;
                empty.style.marginBottom = 2f;
                stackBox.Add(empty);
                return;
            }
            for (int v = 0; v < n; v++)
            {
                int i = n - 1 - v; // top of stack first
                stackBox.Add(BuildStackRow(i, i == 0));
            }
        }

        /// <summary>
        /// Builds one row whose buttons and sliders capture the layer index i. Actions that shift
        /// indices (remove, move) therefore rebuild the whole stack. Toggles and sliders only
        /// change values in place, so they just request a preview.
        /// </summary>
        private VisualElement BuildStackRow(int i, bool isBase)
        {
            VisualElement row = new VisualElement();
            row.style.flexDirection = FlexDirection.Row;
            row.style.marginBottom = 4f;
            row.style.marginRight = 10f;
            row.style.backgroundColor = RAISED;
            SetBorder(row, 1f, LINE);
            Round(row, 6f);
            row.style.paddingLeft = 4f;
            row.style.paddingRight = 4f;
            row.style.paddingTop = 4f;
            row.style.paddingBottom = 4f;

            VisualElement thumb = new VisualElement();
            thumb.style.width = 52f;
            thumb.style.height = 52f;
            thumb.style.flexShrink = 0f;
            thumb.style.marginRight = 6f;
            thumb.style.backgroundColor = PANEL;
            SetBorder(thumb, 1f, LINE_STRONG);
            Round(thumb, 4f);
            // Missing layer textures leave the thumbnail as a plain panel square instead of
            // failing.
            if (manager.layerTextures[i] != null)
            {
                thumb.style.backgroundImage = new StyleBackground(manager.layerTextures[i]);
                thumb.style.unityBackgroundScaleMode = ScaleMode.ScaleToFit;
            }
            row.Add(thumb);

            VisualElement controls = new VisualElement();
            controls.style.flexGrow = 1f;
            row.Add(controls);

            VisualElement top = new VisualElement();
            top.style.flexDirection = FlexDirection.Row;
            top.style.alignItems = Align.Center;
            top.style.marginBottom = 2f;
            controls.Add(top);

            // Visibility shows "*" when enabled and "-" when disabled. The click flips the manager
            // flag, then updates text and fill from the new value.
            Button visible = MakeButton(manager.layerEnabled[i] ? "*" : "-", 18f, null);
            visible.style.width = 20f;
            SetToggleActive(visible, manager.layerEnabled[i]);
            visible.clicked += () =>
            {
                manager.layerEnabled[i] = !manager.layerEnabled[i];
                visible.text = manager.layerEnabled[i] ? "*" : "-";
                SetToggleActive(visible, manager.layerEnabled[i]);
                RequestPreview();
            };
            top.Add(visible);

            Label name = new Label(manager.layerNames[i]);
            name.style.flexGrow = 1f;
            name.style.fontSize = 11f;
            name.style.marginLeft = 4f;
            name.style.marginRight = 4f;
            name.style.overflow = Overflow.Hidden;
            name.style.color = TEXT;
            top.Add(name);

            if (isBase)
            {
                Label baseTag = new Label("base");
                baseTag.style.fontSize = 10f;
                baseTag.style.width = 32f;
                baseTag.style.color = TEXT_DIM;
                top.Add(baseTag);
            }
            else
            {
                // The blend mode cycles by index: next = (current + 1) % ModeNames.Length, so with
                // 4 names the mode at index 3 wraps to 0. The base layer gets no mode button and
                // no opacity slider.
                Button mode = MakeButton(PatternBlend.ModeNames[(int)manager.layerModes[i]], 18f, null);
                mode.style.width = 70f;
                mode.style.fontSize = 10f;
                mode.clicked += () =>
                {
                    int next = ((int)manager.layerModes[i] + 1) % PatternBlend.ModeNames.Length;
                    manager.layerModes[i] = (PatternBlendMode)next;
                    mode.text = PatternBlend.ModeNames[next];
                    RequestPreview();
                };
                top.Add(mode);
            }

            Button remove = MakeButton("X", 18f, null);
            remove.style.width = 20f;
            remove.style.marginLeft = 3f;
            // Runs RebuildStack right after removal because every other row's captured index above
            // i is now off by one.
            remove.clicked += () => { manager.RemoveLayer(i); RebuildStack(); RequestPreview(); };
            top.Add(remove);

            // per-image adjustment sliders (everything except the base image's opacity)
            if (!isBase) LayerSlider(controls, "Opacity", 0f, 1f, manager.layerOpacities[i], v => manager.layerOpacities[i] = v);
            // Every slider writes one per-layer manager array at index i and requests a preview.
            // Offsets and moves range over -0.5..0.5, while most amounts use 0..1.
            LayerSlider(controls, "Rotate", 0f, 360f, manager.layerRotation[i], v => manager.layerRotation[i] = v);
            LayerSlider(controls, "Offset X", -0.5f, 0.5f, manager.layerOffsetX[i], v => manager.layerOffsetX[i] = v);
            LayerSlider(controls, "Offset Y", -0.5f, 0.5f, manager.layerOffsetY[i], v => manager.layerOffsetY[i] = v);
            LayerSlider(controls, "Blur", 0f, 1f, manager.layerBlur[i], v => manager.layerBlur[i] = v);
            LayerSlider(controls, "Edge Fade", 0f, 1f, manager.layerEdgeFade[i], v => manager.layerEdgeFade[i] = v);
            LayerSlider(controls, "Fade Detail", 0f, 1f, manager.layerFadeDetail[i], v => manager.layerFadeDetail[i] = v);
            LayerSlider(controls, "Pattern Mask", 0f, 1f, manager.layerMaskAmount[i], v => manager.layerMaskAmount[i] = v);
            LayerSlider(controls, "Move X", -0.5f, 0.5f, manager.layerPostOffsetX[i], v => manager.layerPostOffsetX[i] = v);
            LayerSlider(controls, "Move Y", -0.5f, 0.5f, manager.layerPostOffsetY[i], v => manager.layerPostOffsetY[i] = v);
            // Only the Inset slider also calls manager.InvalidateLayer(i) after storing the value.
            LayerSlider(controls, "Inset", 0f, 0.4f, manager.layerInset[i], v => { manager.layerInset[i] = v; manager.InvalidateLayer(i); });

            VisualElement flip = new VisualElement();
            flip.style.flexDirection = FlexDirection.Row;
            flip.style.alignItems = Align.Center;
            flip.style.marginTop = 2f;
            controls.Add(flip);
            flip.Add(FlipButton(i, true));
            flip.Add(FlipButton(i, false));
            flip.Add(MaskInvertButton(i));
            VisualElement flipSpacer = new VisualElement();
            flipSpacer.style.flexGrow = 1f;
            flip.Add(flipSpacer);
            Button up = MakeButton("^", 18f, null);
            up.style.width = 22f;
            // Up means toward the top of the stack (higher index), so it is disabled for the top
            // layer. Down is disabled for the base at index 0. Both rebuild so the rows reorder
            // and reindex.
            up.SetEnabled(i < manager.LayerCount - 1);
            up.clicked += () => { manager.MoveLayer(i, i + 1); RebuildStack(); RequestPreview(); };
            flip.Add(up);
            Button down = MakeButton("v", 18f, null);
            down.style.width = 22f;
            down.style.marginLeft = 3f;
            down.SetEnabled(i > 0);
            down.clicked += () => { manager.MoveLayer(i, i - 1); RebuildStack(); RequestPreview(); };
            flip.Add(down);

            return row;
        }

        // one compact labeled slider for a single layer
        private void LayerSlider(VisualElement parent, string label, float min, float max, float value, System.Action<float> set)
        {
            // Same row as AddSlider but smaller, with an explicit parent instead of controlTarget.
            // Each change writes through set, updates the two-decimal readout and marks the
            // preview dirty.
            VisualElement row = new VisualElement();
            row.style.flexDirection = FlexDirection.Row;
            row.style.alignItems = Align.Center;
            row.style.marginBottom = 1f;
            Label l = new Label(label);
            l.style.width = 72f;
            l.style.fontSize = 10f;
            l.style.color = TEXT_DIM;
            row.Add(l);
            Slider s = new Slider(min, max, SliderDirection.Horizontal, 0f);
            s.value = value;
            s.style.flexGrow = 1f;
            Label val = new Label(value.ToString("0.00"));
            val.style.width = 32f;
            val.style.fontSize = 10f;
            val.style.color = TEXT_DIM;
            s.RegisterValueChangedCallback(e =>
            {
                set(e.newValue);
                val.text = e.newValue.ToString("0.00");
                RequestPreview();
            });
            row.Add(s);
            row.Add(val);
            parent.Add(row);
        }

        /// <summary>
        /// Toggle for the layer's mask inversion flag. The fill color shows the current state via
        /// SetToggleActive.
        /// </summary>
        private Button MaskInvertButton(int i)
        {
            Button b = MakeButton("Mask Inv", 18f, null);
            b.style.width = 58f;
            b.style.marginRight = 3f;
            b.style.fontSize = 10f;
            SetToggleActive(b, manager.layerMaskInvert[i]);
            b.clicked += () =>
            {
                manager.layerMaskInvert[i] = !manager.layerMaskInvert[i];
                SetToggleActive(b, manager.layerMaskInvert[i]);
                RequestPreview();
            };
            return b;
        }

        /// <summary>
        /// One builder serves both axes. The horizontal flag picks which per-layer array is read at
        /// build time and flipped on click.
        /// </summary>
        private Button FlipButton(int i, bool horizontal)
        {
            Button b = MakeButton(horizontal ? "Flip H" : "Flip V", 18f, null);
            b.style.width = 48f;
            b.style.marginRight = 3f;
            b.style.fontSize = 10f;
            bool state = horizontal ? manager.layerFlipH[i] : manager.layerFlipV[i];
            SetToggleActive(b, state);
            b.clicked += () =>
            {
                if (horizontal) manager.layerFlipH[i] = !manager.layerFlipH[i];
                else manager.layerFlipV[i] = !manager.layerFlipV[i];
                bool next = horizontal ? manager.layerFlipH[i] : manager.layerFlipV[i];
                SetToggleActive(b, next);
                RequestPreview();
            };
            return b;
        }

        /// <summary>
        /// Drops the old variation thumbnails and references before clearing, so a later refresh or
        /// highlight cannot touch elements from another method. Then it builds the controls for the
        /// active method into controlsBox. Methods without a case leave the box empty.
        /// </summary>
        private void RebuildControls()
        {
            ClearSynthVarThumbs();
            synthVarStrip = null;
            synthSeedSlider = null;
            controlsBox.Clear();
            controlTarget = controlsBox;
            switch (manager.method)
            {
                case PatternMethod.OffsetHeal: BuildOffsetControls(); break;
                case PatternMethod.MirrorTile: BuildMirrorControls(); break;
                case PatternMethod.PatchSynth: BuildSynthControls(); break;
                case PatternMethod.Procedural: BuildProceduralControls(); break;
            }
        }

        /// <summary>
        /// Each builder captures the current maker object, so sliders write into that instance
        /// until the next rebuild.
        /// </summary>
        private void BuildOffsetControls()
        {
            OffsetHealSeamMaker m = manager.offsetHeal;
            AddSlider("Heal width", 0f, 0.5f, m.healWidth, v => m.healWidth = v);
            // Segment indices are cast straight to the enums, so the label order must match each
            // enum's numbering.
            AddEnumRow("Heal mode", new string[] { "Blend", "Mirror" }, (int)m.mode, x => m.mode = (SeamHealMode)x);
            AddEnumRow("Heal axis", new string[] { "Both", "X", "Y" }, (int)m.axis, x => m.axis = (SeamAxis)x);
        }

        private void BuildMirrorControls()
        {
            MirrorTileMaker m = manager.mirrorTile;
            AddEnumRow("Mirror axes", new string[] { "Both", "X", "Y" }, (int)m.axes, x => m.axes = (MirrorAxes)x);
            AddIntSlider("Repeats", 1, 8, m.repeats, v => m.repeats = v);
        }

        private void BuildSynthControls()
        {
            PatchSynthSeamMaker m = manager.patchSynth;
            // Keeps a reference to the seed slider so clicking a variation thumbnail can move it
            // without firing its change callback, and its own changes can re-highlight the strip.
            synthSeedSlider = AddIntSliderRef("Seed", -50, 50, m.seed, v => m.seed = v);
            AddSlider("Patch scale", 0.12f, 0.5f, m.patchScale, v => m.patchScale = v);
            AddSlider("Overlap", 0f, 1f, m.overlap, v => m.overlap = v);
            AddSlider("Shuffle", 0f, 1f, m.shuffle, v => m.shuffle = v);
            AddSlider("Warp", 0f, 1f, m.warp, v => m.warp = v);
            AddSlider("Rotate", 0f, 45f, m.rotate, v => m.rotate = v);
            BuildSynthVariations(m);
        }

        // horizontal strip of small previews for the seeds around the current Origin seed (range
        // -50..50, wraps); clicking one locks onto it, Reroll moves the range.
        private void BuildSynthVariations(PatchSynthSeamMaker m)
        {
            // Builds a Reroll row and an empty wrapping strip in controlTarget, then fills the
            // strip. Reroll moves the origin forward by synthVarCount with wrapping; with count 8,
            // origin 45 becomes -48, since 53 wraps into -50..50.
            if (!synthVarInit)
            {
                synthVarOrigin = m.seed;
                synthVarInit = true;
            }
            VisualElement r = NewRow();
            r.Add(RowLabel("Seed variations"));
            Button reroll = MakeButton("Reroll", 20f, null);
            reroll.style.flexGrow = 1f;
            reroll.clicked += () => { synthVarOrigin = WrapSeed(synthVarOrigin + synthVarCount); RefreshSynthVariations(m); };
            r.Add(reroll);
            controlTarget.Add(r);
            synthVarStrip = new VisualElement();
            synthVarStrip.style.flexDirection = FlexDirection.Row;
            synthVarStrip.style.flexWrap = Wrap.Wrap;
            synthVarStrip.style.marginBottom = 4f;
            controlTarget.Add(synthVarStrip);
            RefreshSynthVariations(m);
        }

        /// <summary>
        /// Renders one thumbnail per seed by setting the maker's seed, generating a small preview,
        /// and then restoring the committed seed. With origin 45 and count 8 the seeds are 45..50,
        /// -50, -49. A null texture stops the loop early, leaving a shorter strip.
        /// </summary>
        private void RefreshSynthVariations(PatchSynthSeamMaker m)
        {
            if (synthVarStrip == null) return;
            ClearSynthVarThumbs();
            synthVarStrip.Clear();
            if (!manager.CanGenerate())
            {
                Label hint = new Label("Add an image to preview seeds.");
                hint.style.fontSize = 10f;
                hint.style.color = TEXT_DIM;
                synthVarStrip.Add(hint);
                return;
            }
            // Syncs the blend color first, as Update does before a full preview, so thumbnails use
            // the same paint color.
            if (controller != null) controller.SyncBlendColor();
            int prev = m.seed;
            for (int i = 0; i < synthVarCount; i++)
            {
                int s = WrapSeed(synthVarOrigin + i);
                m.seed = s;
                Texture2D tex = manager.GeneratePreviewTexture(synthVarSize);
                if (tex == null) break;
                synthVarTextures.Add(tex);
                synthVarStrip.Add(MakeVarThumb(m, s, tex));
            }
            m.seed = prev; // restore the committed seed
            HighlightSynthVariations();
        }

        /// <summary>
        /// Left-click commits this seed to the maker, moves the slider silently to avoid a second
        /// preview request from its callback, and re-highlights. StopPropagation keeps the press
        /// from reaching the panel underneath.
        /// </summary>
        private VisualElement MakeVarThumb(PatchSynthSeamMaker m, int seed, Texture2D tex)
        {
            VisualElement e = new VisualElement();
            e.style.width = 46f;
            e.style.height = 46f;
            e.style.marginRight = 3f;
            e.style.marginBottom = 3f;
            e.style.backgroundImage = new StyleBackground(tex);
            e.style.unityBackgroundScaleMode = ScaleMode.ScaleToFit;
            e.tooltip = "Seed " + seed;
            SetBorder(e, 1f, new Color(1f, 1f, 1f, 0.15f));
            e.RegisterCallback<PointerDownEvent>(evt =>
            {
                if (evt.button != 0) return;
                m.seed = seed;
                if (synthSeedSlider != null) synthSeedSlider.SetValueWithoutNotify(seed);
                HighlightSynthVariations();
                RequestPreview();
                evt.StopPropagation();
            });
            synthVarThumbs.Add(e);
            synthVarSeeds.Add(seed);
            return e;
        }

        /// <summary>
        /// Marks the thumbnail whose seed equals the maker's current seed with a 2px border. All
        /// others get 1px and a faint white border. A theme supplies the accent, otherwise a fixed
        /// green is used.
        /// </summary>
        private void HighlightSynthVariations()
        {
            int cur = manager.patchSynth != null ? manager.patchSynth.seed : 0;
            for (int i = 0; i < synthVarThumbs.Count; i++)
            {
                bool active = synthVarSeeds[i] == cur;
                VisualElement e = synthVarThumbs[i];
                float bw = active ? 2f : 1f;
                e.style.borderTopWidth = bw;
                e.style.borderBottomWidth = bw;
                e.style.borderLeftWidth = bw;
                e.style.borderRightWidth = bw;
                if (theme != null) theme.SetAccentBorder(e, active);
                if (active && theme == null) SetBorderColorAll(e, new Color(0.32f, 0.70f, 0.40f));
                if (!active) SetBorderColorAll(e, new Color(1f, 1f, 1f, 0.12f));
            }
        }

        /// <summary>
        /// Destroys the owned textures and empties all three parallel lists together so their
        /// indices stay aligned. The thumbnail elements themselves are removed by whoever clears
        /// the strip.
        /// </summary>
        private void ClearSynthVarThumbs()
        {
            for (int i = 0; i < synthVarTextures.Count; i++) { if (synthVarTextures[i] != null) Destroy(synthVarTextures[i]); }
            synthVarTextures.Clear();
            synthVarThumbs.Clear();
            synthVarSeeds.Clear();
        }

        /// <summary>
        /// Maps any int into -50..50 by adding 50, taking a non-negative modulo 101, and
        /// subtracting 50. The double modulo handles negatives: 55 gives (105 % 101) - 50 = -46,
        /// and -60 gives ((-10 % 101 + 101) % 101) - 50 = 41.
        /// </summary>
        private int WrapSeed(int s)
        {
            const int range = 101; // -50..50
            return ((s + 50) % range + range) % range - 50;
        }

        /// <summary>
        /// Procedural controls write into the procedural maker. Its seed slider is a plain int
        /// slider, not tied to the variation strip.
        /// </summary>
        private void BuildProceduralControls()
        {
            ProceduralPatternMaker m = manager.procedural;
            AddEnumRow("Pattern", new string[] { "Noise", "Cells", "Stripes", "Dots", "Checker" }, (int)m.type, x => m.type = (ProceduralType)x);
            AddIntSlider("Seed", -50, 50, m.seed, v => m.seed = v);
            AddIntSlider("Periods", 1, 32, m.periods, v => m.periods = v);
            AddIntSlider("Octaves", 1, 8, m.octaves, v => m.octaves = v);
            AddSlider("Jitter", 0f, 1f, m.jitter, v => m.jitter = v);
            AddSlider("Thickness", 0f, 1f, m.thickness, v => m.thickness = v);
            AddSlider("Contrast", 0.25f, 4f, m.contrast, v => m.contrast = v);
        }

        // color-blend controls; the source color is the controller's current paint color, sampled at
        // each preview via SyncBlendColor
        private void BuildColorBlend()
        {
            // Redirects controlTarget so AddSlider and AddCycleRow land in the color-blend box.
            // RebuildControls later points it back at controlsBox.
            controlTarget = colorBlendBox;
            VisualElement r = new VisualElement();
            r.style.flexDirection = FlexDirection.Row;
            r.style.alignItems = Align.Center;
            r.style.marginBottom = 3f;
            colorSwatch = new VisualElement();
            colorSwatch.style.width = 22f;
            colorSwatch.style.height = 22f;
            colorSwatch.style.marginRight = 6f;
            SetBorder(colorSwatch, 1f, new Color(1f, 1f, 1f, 0.2f));
            r.Add(colorSwatch);
            Label hint = new Label("uses the current paint color");
            hint.style.fontSize = 10f;
            hint.style.color = TEXT_DIM;
            r.Add(hint);
            colorBlendBox.Add(r);
            AddSlider("Amount", 0f, 1f, manager.colorBlendAmount, v => manager.colorBlendAmount = v);
            // The blend mode here is a cycling button over the same mode names as the layer rows.
            AddCycleRow("Mode", PatternBlend.ModeNames, (int)manager.colorBlendMode, v => manager.colorBlendMode = (PatternBlendMode)v);
        }

        /// <summary>
        /// Runs every frame from Update and copies the controller's paint color with alpha forced
        /// to 1, so the swatch is always opaque.
        /// </summary>
        private void UpdateColorSwatch()
        {
            if (colorSwatch == null || controller == null) return;
            Color c = controller.CurrentPaintColor();
            colorSwatch.style.backgroundColor = new Color(c.r, c.g, c.b, 1f);
        }

        // popup listing the reference images that are currently open
        private void ToggleReferencePopup(Button anchor)
        {
            // A second click on Add Ref closes an open popup instead of stacking another one.
            if (refPopup != null) { CloseReferencePopup(); return; }
            if (controller == null) return;
            System.Collections.Generic.List<PatternMakerController.RefChoice> choices = controller.GetReferenceChoices();
            refPopup = new VisualElement();
            refPopup.style.position = Position.Absolute;
            refPopup.style.minWidth = 160f;
            refPopup.style.maxHeight = 240f;
            refPopup.style.backgroundColor = new Color(PANEL2.r, PANEL2.g, PANEL2.b, 0.99f);
            SetBorder(refPopup, 1f, LINE_STRONG);
            Round(refPopup, 6f);
            refPopup.style.paddingTop = 3f;
            refPopup.style.paddingBottom = 3f;
            refPopup.style.paddingLeft = 3f;
            refPopup.style.paddingRight = 3f;
            if (choices.Count == 0)
            {
                Label none = new Label("No references open");
                none.style.color = TEXT_DIM;
                none.style.fontSize = 11f;
                none.style.paddingTop = 4f; none.style.paddingBottom = 4f; none.style.paddingLeft = 6f; none.style.paddingRight = 6f;
                refPopup.Add(none);
            }
            else
            {
                ScrollView sv = new ScrollView(ScrollViewMode.Vertical);
                sv.style.flexGrow = 1f;
                for (int i = 0; i < choices.Count; i++)
                {
                    PatternMakerController.RefChoice c = choices[i];
                    Button b = MakeButton(c.name, 24f, null);
                    b.style.marginBottom = 2f;
                    b.style.unityTextAlign = TextAnchor.MiddleLeft;
                    // Each button captures its own loop-local choice. Picking one adds that
                    // texture as a layer and closes the popup. The panel does not rebuild the
                    // stack here.
                    b.clicked += () => { controller.AddLayerFromTexture(c.texture, c.name, this); CloseReferencePopup(); };
                    sv.Add(b);
                }
                refPopup.Add(sv);
            }
            // Places the popup just under the anchor by converting the anchor's bottom-left from
            // world space into root-local coordinates, plus a 2px gap. It is added to root, so
            // root's Overflow Hidden clips it.
            Vector2 local = root.WorldToLocal(new Vector2(anchor.worldBound.x, anchor.worldBound.yMax));
            refPopup.style.left = local.x;
            refPopup.style.top = local.y + 2f;
            root.Add(refPopup);
            refPopup.BringToFront();
        }

        /// <summary>
        /// Safe to call when nothing is open. It also resets refPopup so the next toggle opens a
        /// new popup.
        /// </summary>
        private void CloseReferencePopup()
        {
            if (refPopup != null && refPopup.parent != null) refPopup.parent.Remove(refPopup);
            refPopup = null;
        }

        // ---------- preview ----------

        public void RequestPreview()
        {
            // Only marks the preview as pending. Update does the work, so many rapid changes merge
            // into one regeneration.
            previewDirty = true;
        }

        /// <summary>
        /// Refreshes the swatch every frame, then regenerates if dirty and at least regenThrottle
        /// seconds (0.05 by default, so at most about 20 per second) have passed. While throttled
        /// the flag stays set, so a later frame picks up the change. Without a generatable source,
        /// the preview is cleared and a hint is shown.
        /// </summary>
        private void Update()
        {
            UpdateColorSwatch();
            if (!previewDirty) return;
            // throttle the full regeneration so slider drags stay responsive; the pending change
            // still shows within one throttle window
            if (Time.unscaledTime - lastRegenTime < regenThrottle) return;
            previewDirty = false;
            lastRegenTime = Time.unscaledTime;
            if (!manager.CanGenerate())
            {
                if (statusLabel != null) statusLabel.text = "Add an image (or pick Pattern) to generate.";
                previewGrid.Clear();
                return;
            }
            if (controller != null) controller.SyncBlendColor();
            // Any return value is ignored. The preview appears only when the manager raises
            // OnPatternGenerated.
            manager.Generate(previewSize);
        }

        /// <summary>
        /// Stores the tile for later redraws and reports its size together with the manager's
        /// output size, so the status shows preview and export sizes side by side.
        /// </summary>
        private void OnGenerated(Texture2D tex)
        {
            lastTile = tex;
            FillPreview(tex);
            if (statusLabel != null) statusLabel.text = "Tile " + tex.width + "x" + tex.height + "  (output " + manager.outputSize + ")";
        }

        // redraw the preview from the stored tile, e.g. after toggling the seam check
        private void RefreshPreviewDisplay()
        {
            // Does nothing until a first tile has arrived.
            if (lastTile != null) FillPreview(lastTile);
        }

        /// <summary>
        /// Rebuilds a previewTiles by previewTiles grid of cells that all share one background.
        /// flexGrow 1 with flexBasis 0 gives every row and cell the same size, and the tile is
        /// stretched into each. Cells ignore picking so they take no pointer events.
        /// </summary>
        private void FillPreview(Texture2D tex)
        {
            previewGrid.Clear();
            if (seamRollTex != null) { Destroy(seamRollTex); seamRollTex = null; }
            Texture2D showTex = tex;
            if (seamCheck && tex != null)
            {
                // roll the tile by half so each edge's seam lands in the middle - seamless patterns
                // look flat, while any seam shows up here (tiling just wraps, so it still repeats)
                seamRollTex = MakeHalfRoll(tex);
                // The previous roll texture was destroyed above, so replacing it here never leaves
                // an older copy behind.
                showTex = seamRollTex;
            }
            StyleBackground bg = new StyleBackground(showTex);
            for (int y = 0; y < previewTiles; y++)
            {
                VisualElement rowEl = new VisualElement();
                rowEl.style.flexDirection = FlexDirection.Row;
                rowEl.style.flexGrow = 1f;
                previewGrid.Add(rowEl);
                for (int x = 0; x < previewTiles; x++)
                {
                    VisualElement cell = new VisualElement();
                    cell.style.flexGrow = 1f;
                    cell.style.flexBasis = 0f;
                    cell.style.backgroundImage = bg;
                    cell.style.unityBackgroundScaleMode = ScaleMode.StretchToFill;
                    cell.pickingMode = PickingMode.Ignore;
                    rowEl.Add(cell);
                }
            }
        }

        /// <summary>
        /// Redraws from the stored tile without calling Generate, since only the display changes.
        /// </summary>
        private void ToggleSeamCheck()
        {
            seamCheck = !seamCheck;
            UpdateSeamCheckButton();
            RefreshPreviewDisplay();
        }

        /// <summary>
        /// Updates the toggle fill and switches the preview title between its plain and
        /// seams-centered text.
        /// </summary>
        private void UpdateSeamCheckButton()
        {
            SetToggleActive(seamCheckButton, seamCheck);
            if (previewTitleLabel != null) previewTitleLabel.text = seamCheck ? "Tiling preview (3x3) - seams centered" : "Tiling preview (3x3)";
        }

        /// <summary>
        /// Shifts the tile by half its size with wraparound. Pixel (x, y) takes the source pixel
        /// ((x + w/2) % w, (y + h/2) % h). For w = 256, output column 0 reads source column 128 and
        /// output column 128 reads source column 0, so the wrap seam between source columns 255 and
        /// 0 sits at the center.
        /// </summary>
        private Texture2D MakeHalfRoll(Texture2D src)
        {
            int w = src.width;
            int h = src.height;
            Color32[] px = src.GetPixels32();
            Color32[] rolled = new Color32[px.Length];
            int ox = w / 2;
            int oy = h / 2;
            for (int y = 0; y < h; y++)
            {
                int sy = (y + oy) % h;
                for (int x = 0; x < w; x++)
                {
                    int sx = (x + ox) % w;
                    rolled[y * w + x] = px[sy * w + sx];
                }
            }
            return PatternPixels.ToTexture(rolled, w, h, "PatternMaker_SeamCheck");
        }

        // ---------- layout / visibility ----------

        public void ApplyLayout()
        {
            // Writes the stored position and size into the root's inline style. Drag and resize
            // change the fields first and then call this.
            root.style.left = posX;
            root.style.top = posY;
            root.style.width = width;
            root.style.height = height;
        }

        /// <summary>
        /// Restores display and raises the panel above sibling windows. Before Setup has built
        /// root, only the flag changes.
        /// </summary>
        public void Show()
        {
            hidden = false;
            if (root != null)
            {
                root.style.display = DisplayStyle.Flex;
                root.BringToFront();
            }
        }

        /// <summary>
        /// Hides the panel while keeping its elements, state and subscriptions, so Show brings it
        /// back unchanged.
        /// </summary>
        public void HideVisual()
        {
            hidden = true;
            if (root != null) root.style.display = DisplayStyle.None;
        }

        // ---------- dragging & resizing (pointer capture so pointerup always releases) ----------

        private void OnHeaderPointerDown(PointerDownEvent evt)
        {
            // Only the left button drags. Presses on the close button or its children are ignored
            // so its click still works. Capturing the pointer makes the move and up events arrive
            // at the header even outside its bounds.
            if (evt.button != 0) return;
            VisualElement target = evt.target as VisualElement;
            if (target != null && closeButton != null && (target == closeButton || closeButton.Contains(target))) return;
            root.BringToFront();
            moving = true;
            grabStartPanel = evt.position;
            grabStartX = posX;
            grabStartY = posY;
            header.CapturePointer(evt.pointerId);
            evt.StopPropagation();
        }

        /// <summary>
        /// Moves by the total delta from the press position and then clamps, so the panel follows
        /// the cursor without drifting even when clamping holds it at an edge.
        /// </summary>
        private void OnHeaderPointerMove(PointerMoveEvent evt)
        {
            if (!moving || !header.HasPointerCapture(evt.pointerId)) return;
            Vector2 delta = (Vector2)evt.position - grabStartPanel;
            posX = grabStartX + delta.x;
            posY = grabStartY + delta.y;
            ClampToHost();
            ApplyLayout();
            evt.StopPropagation();
        }

        /// <summary>
        /// Releases the capture only if the header still holds it, so a lost capture does not cause
        /// an error.
        /// </summary>
        private void OnHeaderPointerUp(PointerUpEvent evt)
        {
            if (!moving) return;
            moving = false;
            if (header.HasPointerCapture(evt.pointerId)) header.ReleasePointer(evt.pointerId);
            evt.StopPropagation();
        }

        /// <summary>
        /// Records the size at press. Moves add the pointer delta to it, as dragging does for
        /// position.
        /// </summary>
        private void OnResizePointerDown(PointerDownEvent evt)
        {
            if (evt.button != 0) return;
            root.BringToFront();
            resizing = true;
            grabStartPanel = evt.position;
            grabStartW = width;
            grabStartH = height;
            resizeGrip.CapturePointer(evt.pointerId);
            evt.StopPropagation();
        }

        /// <summary>
        /// The upper bound hostW - posX keeps the right and bottom edges inside the host. For
        /// example, with a 1000-wide host and posX 89, width is capped at 911 and never goes below
        /// minWidth 582.
        /// </summary>
        private void OnResizePointerMove(PointerMoveEvent evt)
        {
            if (!resizing || !resizeGrip.HasPointerCapture(evt.pointerId)) return;
            Vector2 delta = (Vector2)evt.position - grabStartPanel;
            float hostW = Mathf.Max(1f, host.resolvedStyle.width);
            float hostH = Mathf.Max(1f, host.resolvedStyle.height);
            width = Mathf.Clamp(grabStartW + delta.x, minWidth, hostW - posX);
            height = Mathf.Clamp(grabStartH + delta.y, minHeight, hostH - posY);
            ApplyLayout();
            evt.StopPropagation();
        }

        /// <summary>
        /// Ends the resize and releases the grip's capture, mirroring OnHeaderPointerUp.
        /// </summary>
        private void OnResizePointerUp(PointerUpEvent evt)
        {
            if (!resizing) return;
            resizing = false;
            if (resizeGrip.HasPointerCapture(evt.pointerId)) resizeGrip.ReleasePointer(evt.pointerId);
            evt.StopPropagation();
        }

        /// <summary>
        /// Keeps the whole panel inside the host. When the panel is larger than the host, the upper
        /// bound becomes 0, which pins it to the left or top edge.
        /// </summary>
        private void ClampToHost()
        {
            float hostW = Mathf.Max(1f, host.resolvedStyle.width);
            float hostH = Mathf.Max(1f, host.resolvedStyle.height);
            posX = Mathf.Clamp(posX, 0f, Mathf.Max(0f, hostW - width));
            posY = Mathf.Clamp(posY, 0f, Mathf.Max(0f, hostH - height));
        }

        // ---------- small builders ----------

        private void SectionLabel(string text)
        {
            // Section headers always go into the left column, whatever controlTarget points at.
            Label label = new Label(text);
            label.AddToClassList("mesh-section-label");
            label.style.marginTop = 4f;
            leftScroll.Add(label);
        }

        /// <summary>
        /// Fixed-width label so the sliders and buttons in every settings row line up.
        /// </summary>
        private Label RowLabel(string text)
        {
            return new Label(text) { style = { width = 84f, fontSize = 11f, color = TEXT_MID } };
        }

        private VisualElement NewRow()
        {
            return new VisualElement() { style = { flexDirection = FlexDirection.Row, alignItems = Align.Center, marginBottom = 3f } };
        }

        /// <summary>
        /// Adds a labeled float slider with a two-decimal readout to controlTarget. Each change
        /// writes through set, refreshes the readout and requests a preview.
        /// </summary>
        private void AddSlider(string label, float min, float max, float value, System.Action<float> set)
        {
            VisualElement row = NewRow();
            row.Add(RowLabel(label));
            Slider s = new Slider(min, max, SliderDirection.Horizontal, 0f);
            s.value = value;
            s.style.flexGrow = 1f;
            Label val = new Label(value.ToString("0.00"));
            val.style.width = 36f;
            val.style.fontSize = 11f;
            val.style.color = TEXT_DIM;
            s.RegisterValueChangedCallback(e => { set(e.newValue); val.text = e.newValue.ToString("0.00"); RequestPreview(); });
            row.Add(s);
            row.Add(val);
            controlTarget.Add(row);
        }

        /// <summary>
        /// Variant for callers that do not need the slider reference.
        /// </summary>
        private void AddIntSlider(string label, int min, int max, int value, System.Action<int> set)
        {
            AddIntSliderRef(label, min, max, value, set);
        }

        /// <summary>
        /// Integer version of AddSlider that returns the slider. When the slider is the current
        /// synth seed slider, changes also re-highlight the variation strip. The comparison happens
        /// at callback time, after synthSeedSlider has been assigned.
        /// </summary>
        private SliderInt AddIntSliderRef(string label, int min, int max, int value, System.Action<int> set)
        {
            VisualElement row = NewRow();
            row.Add(RowLabel(label));
            SliderInt s = new SliderInt(min, max, SliderDirection.Horizontal, 0f);
            s.value = value;
            s.style.flexGrow = 1f;
            Label val = new Label(value.ToString());
            val.style.width = 36f;
            val.style.fontSize = 11f;
            val.style.color = TEXT_DIM;
            s.RegisterValueChangedCallback(e => { set(e.newValue); val.text = e.newValue.ToString(); if (s == synthSeedSlider) HighlightSynthVariations(); RequestPreview(); });
            row.Add(s);
            row.Add(val);
            controlTarget.Add(row);
            return s;
        }

        /// <summary>
        /// Button that steps through the options on each click. The captured state starts clamped
        /// into range (5 with three options becomes 2) and wraps after the last option (2 goes to
        /// 0).
        /// </summary>
        private void AddCycleRow(string label, string[] options, int selected, System.Action<int> set)
        {
            VisualElement row = NewRow();
            row.Add(RowLabel(label));
            int state = Mathf.Clamp(selected, 0, options.Length - 1);
            Button b = MakeButton(options[state], 22f, null);
            b.style.flexGrow = 1f;
            b.clicked += () => { state = (state + 1) % options.Length; b.text = options[state]; set(state); RequestPreview(); };
            row.Add(b);
            controlTarget.Add(row);
        }

        /// <summary>
        /// Segment values are index strings that onChange parses back to ints. The initial
        /// selection is clamped like AddCycleRow's.
        /// </summary>
        private void AddEnumRow(string label, string[] options, int selected, System.Action<int> set)
        {
            VisualElement row = NewRow();
            row.Add(RowLabel(label));
            System.Collections.Generic.List<SegmentedControl.Option> opts = new System.Collections.Generic.List<SegmentedControl.Option>();
            for (int i = 0; i < options.Length; i++) opts.Add(new SegmentedControl.Option { value = i.ToString(), label = options[i] });
            SegmentedControl sc = new SegmentedControl(theme);
            sc.onChange = v => { set(int.Parse(v)); RequestPreview(); };
            VisualElement seg = sc.Build(opts, Mathf.Clamp(selected, 0, options.Length - 1).ToString());
            seg.style.flexGrow = 1f;
            row.Add(seg);
            controlTarget.Add(row);
        }

        /// <summary>
        /// Sets one width and one color on all four border sides.
        /// </summary>
        private void SetBorder(VisualElement e, float w, Color c)
        {
            e.style.borderTopWidth = w;
            e.style.borderBottomWidth = w;
            e.style.borderLeftWidth = w;
            e.style.borderRightWidth = w;
            e.style.borderTopColor = c;
            e.style.borderBottomColor = c;
            e.style.borderLeftColor = c;
            e.style.borderRightColor = c;
        }

        /// <summary>
        /// Gives all four corners the same radius.
        /// </summary>
        private void Round(VisualElement e, float r)
        {
            e.style.borderTopLeftRadius = r;
            e.style.borderTopRightRadius = r;
            e.style.borderBottomLeftRadius = r;
            e.style.borderBottomRightRadius = r;
        }

        /// <summary>
        /// Common button base. Margins are zeroed so callers set exactly the spacing they need, and
        /// the click handler is attached only when one is given.
        /// </summary>
        private Button MakeButton(string text, float h, System.Action onClick)
        {
            Button b = new Button();
            b.text = text;
            b.AddToClassList("mesh-btn-row");
            b.style.height = h;
            b.style.marginLeft = 0f;
            b.style.marginRight = 0f;
            b.style.marginTop = 0f;
            b.style.marginBottom = 0f;
            b.style.paddingLeft = 6f;
            b.style.paddingRight = 6f;
            b.style.fontSize = 11f;
            if (onClick != null) b.clicked += onClick;
            return b;
        }

        // toggle look: accent fill when on, default control color when off
        private void SetToggleActive(Button b, bool active)
        {
            // A null button is ignored. With a theme, the accent fill decides the look. Without
            // one, "off" clears the inline color with StyleKeyword.Null so the stylesheet color
            // shows again.
            if (b == null) return;
            if (theme != null) { theme.SetAccentFill(b, active); return; }
            if (active) b.style.backgroundColor = new Color(0.32f, 0.70f, 0.40f);
            else b.style.backgroundColor = StyleKeyword.Null;
        }

        /// <summary>
        /// Changes only border colors, leaving widths as set by HighlightSynthVariations.
        /// </summary>
        private void SetBorderColorAll(VisualElement e, Color c)
        {
            e.style.borderTopColor = c;
            e.style.borderBottomColor = c;
            e.style.borderLeftColor = c;
            e.style.borderRightColor = c;
        }

        // near-white downward triangle marker for the reference button, drawn as visual content
        private void DrawDownTriangle(MeshGenerationContext ctx)
        {
            // Fills a triangle from the top-left and top-right corners of the content rect down to
            // the bottom center. Elements smaller than one pixel in either direction draw nothing.
            Rect r = ctx.visualElement.contentRect;
            if (r.width < 1f || r.height < 1f) return;
            Painter2D p = ctx.painter2D;
            p.fillColor = TEXT_MID;
            p.BeginPath();
            p.MoveTo(new Vector2(r.x, r.y));
            p.LineTo(new Vector2(r.x + r.width, r.y));
            p.LineTo(new Vector2(r.x + r.width * 0.5f, r.y + r.height));
            p.ClosePath();
            p.Fill();
        }

        // output button: soft theme-accent fill with a contrasting text and border color
        private Button OutButton(string text, System.Action onClick)
        {
            // A 45% flex basis with wrapping in the output row lets two buttons fit per line. With
            // a theme, the fill is the accent at 0.16 alpha, and text and border use the theme's
            // contrast color for that accent.
            Button b = MakeButton(text, 28f, onClick);
            b.style.flexGrow = 1f;
            b.style.flexBasis = new Length(45f, LengthUnit.Percent);
            b.style.marginTop = 3f;
            b.style.marginRight = 3f;
            b.AddToClassList("accent-soft-bg");
            b.AddToClassList("action-fg");
            b.AddToClassList("action-border");
            if (theme != null)
            {
                Color acc = theme.GetAccent();
                b.style.backgroundColor = new Color(acc.r, acc.g, acc.b, 0.16f);
                Color fg = theme.ActionContrast(acc);
                b.style.color = fg;
                theme.SetBorderColor(b, fg);
            }
            return b;
        }
    }
}
