/*
 * Edits the settings of a procedural texture generator held by a TextureFactoryManager and shows a
 * live preview of the result in a floating UI Toolkit window. Setup fits and centres the window
 * inside a host element, builds the visual tree, fills the sections that get rebuilt later
 * (generator options, image layer stack, palette swatches), attaches the root and subscribes to
 * the layer stack's change event. Controls write straight into the manager's active settings and
 * call RequestPreview, which only sets a dirty flag. Update then regenerates at most once per
 * regenThrottle seconds while the window is visible, and puts the new texture into the single view
 * and every grid cell in place of the previous one. Output buttons and the reference picker pass
 * their work to the controller, and each dropdown is tracked so its popup can be closed when its
 * section is rebuilt or the window is destroyed.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

namespace JalnoNor.TextureFactory
{
    public class TextureFactoryWindow : MonoBehaviour
    {
        /// <summary>
        /// Current window size in panel units. Setup shrinks it to fit the host, and the resize
        /// grip changes it afterwards.
        /// </summary>
        public float width = 860f, height = 580f;
        /// <summary>
        /// Applied only during resize drags; Setup's fit-to-host step can still leave the window
        /// below these on a small host.
        /// </summary>
        public float minWidth = 620f, minHeight = 400f;
        public float leftPaneWidth = 320f;
        /// <summary>
        /// Pixel size passed to manager.Generate for the preview only; the exported size is
        /// manager.outputSize.
        /// </summary>
        public int previewSize = 256;
        /// <summary>
        /// The grid is previewTiles by previewTiles cells all showing the same texture, so 3 gives
        /// 9 cells. It is read when the preview pane is built, so the grid is sized once.
        /// </summary>
        public int previewTiles = 3;
        
        /// <summary>
        /// Compared against Time.unscaledTime, so the throttle still works when the time scale is
        /// zero.
        /// </summary>
        public float regenThrottle = 0.05f; // ~20/sec, enough for fluid slider feel.

        public TextureFactoryController controller;
        public TextureFactoryManager manager;
        public UnityEngine.UIElements.VisualElement host;
        /// <summary>
        /// Top-left offset of root inside host, written to style.left and style.top by ApplyLayout.
        /// </summary>
        public float posX, posY;
        /// <summary>
        /// While true, Update skips regeneration even when previewDirty is set; Show clears it and
        /// requests a fresh preview.
        /// </summary>
        public bool hidden;

        /// <summary>
        /// Set by RequestPreview and cleared by Update just before Regenerate runs.
        /// </summary>
        private bool previewDirty;
        private float lastRegenTime;
        /// <summary>
        /// Texture shown by the single view and every grid cell. This window destroys it when a new
        /// one replaces it and in OnDestroy.
        /// </summary>
        public Texture2D lastTile;

        public UnityEngine.UIElements.VisualElement root;
        public UnityEngine.UIElements.VisualElement header;
        public UnityEngine.UIElements.Label titleLabel;
        public UnityEngine.UIElements.Button closeButton;
        public UnityEngine.UIElements.ScrollView leftScroll;
        public UnityEngine.UIElements.VisualElement optionsBox;
        public UnityEngine.UIElements.VisualElement stackBox;
        public UnityEngine.UIElements.VisualElement swatchStrip;
        public UnityEngine.UIElements.VisualElement singleTileView;   // 1x1 view, reads on a small preview
        public UnityEngine.UIElements.VisualElement gridView;         // tiled view, how it atlases
        public UnityEngine.UIElements.VisualElement resizeGrip;
        public UnityEngine.UIElements.Label statusLabel;
        public UnityEngine.UIElements.Button invertButton;
        public UnityEngine.UIElements.VisualElement refPopup;
        /// <summary>
        /// Filled by MakeDropdown, so popups can be closed on destroy or when the box holding a
        /// dropdown is rebuilt.
        /// </summary>
        private readonly List<DarkDropdown> allDrops = new List<DarkDropdown>();
        private readonly List<UnityEngine.UIElements.Image> gridCells = new List<UnityEngine.UIElements.Image>();
        /// <summary>
        /// sliders, sliderReads and sliderValueLabels are parallel lists indexed together by
        /// RefreshSliders. Only AddSlider appends to them, and it adds to all three, which keeps
        /// them aligned.
        /// </summary>
        private readonly List<UnityEngine.UIElements.Slider> sliders = new List<UnityEngine.UIElements.Slider>();
        private readonly List<Func<float>> sliderReads = new List<Func<float>>();
        private readonly List<UnityEngine.UIElements.Label> sliderValueLabels = new List<UnityEngine.UIElements.Label>();
        private DarkDropdown styleDrop, paletteDrop, sizeDrop;
        private UnityEngine.UIElements.TextField seedField;
        public UIThemeController theme;

        private UnityEngine.UIElements.Image singleImage;
        /// <summary>
        /// Set on pointer down over the header or grip. They gate the move handlers, so pointer
        /// moves without such a press are ignored.
        /// </summary>
        private bool moving, resizing;
        /// <summary>
        /// Pointer position and window position or size at press time. Drags are computed from
        /// these rather than by summing per-event deltas.
        /// </summary>
        private Vector2 grabStartPanel;
        private float grabStartX, grabStartY, grabStartW, grabStartH;

        /// <summary>
        /// Call once before use. manager must be non-null, because building the left pane reads its
        /// generators and seed.
        /// </summary>
        public void Setup(TextureFactoryController owner, TextureFactoryManager mgr, UnityEngine.UIElements.VisualElement hostElement)
        {
            controller = owner;
            manager = mgr;
            host = hostElement;

            // Before layout, resolvedStyle can report zero or NaN. Both the NaN and the zero case
            // fall back to the default.
            float hostW = host.resolvedStyle.width;
            // NaN or anything below one pixel counts as not laid out yet. For example, a width of
            // 0 becomes 1000.
            if (float.IsNaN(hostW) || hostW < 1f) hostW = 1000f;
            float hostH = host.resolvedStyle.height;
            if (float.IsNaN(hostH) || hostH < 1f) hostH = 700f;
            // Keeps a 10-unit margin. With a host 700 wide, width becomes min(860, 680) = 680 and
            // posX = max(10, (700 - 680) * 0.5) = 10.
            width = Mathf.Min(width, hostW - 20f);
            height = Mathf.Min(height, hostH - 20f);
            posX = Mathf.Max(10f, (hostW - width) * 0.5f);
            // The 0.35 factor puts the window above vertical centre. With a host 700 tall and
            // height 580, posY = max(10, 120 * 0.35) = 42.
            posY = Mathf.Max(10f, (hostH - height) * 0.35f);

            // Must come first: the Rebuild methods return early while their boxes are still null.
            BuildVisuals();

            RebuildOptions();
            RebuildStack();
            RebuildSwatches();
            // Writes the position and size computed above onto root before it is attached.
            ApplyLayout();
            // BringToFront keeps the window above elements already in host.
            host.Add(root);
            root.BringToFront();

            if (manager.layers != null)
            {
                // Removed again in OnDestroy, so a destroyed window no longer gets change
                // notifications.
                manager.layers.OnChanged += OnStackChanged;
            }

            // The first preview is not generated here; the next Update produces it.
            RequestPreview();
        }

        /// <summary>
        /// Unsubscribes, closes any open dropdown popups so none stays on the panel, and destroys
        /// the preview texture this window owns.
        /// </summary>
        void OnDestroy()
        {
            if (manager != null && manager.layers != null)
            {
                manager.layers.OnChanged -= OnStackChanged;
            }
            CloseAllPopups();
            if (lastTile != null)
            {
                Destroy(lastTile);
                lastTile = null;
            }
        }

        /// <summary>
        /// Clears hidden before RequestPreview so the next Update may regenerate.
        /// </summary>
        public void Show()
        {
            hidden = false;
            if (root != null)
            {
                root.style.display = DisplayStyle.Flex;
                root.BringToFront();
            }
            RequestPreview();
        }

        /// <summary>
        /// Only hides the root and stops regeneration. Settings, built controls and lastTile stay
        /// as they are.
        /// </summary>
        public void HideVisual()
        {
            hidden = true;
            if (root != null)
                root.style.display = DisplayStyle.None;
        }

        /// <summary>
        /// Builds the element tree: a header for dragging, a body with the scrolling setup pane on
        /// the left and the preview on the right, a status line, and a corner resize grip.
        /// </summary>
        void BuildVisuals()
        {
            root = new UnityEngine.UIElements.VisualElement { name = "texturefactory-window" };
            // Absolute positioning lets ApplyLayout place the window with left and top inside
            // host; overflow hidden clips children to the rounded corners.
            root.style.position = Position.Absolute;
            root.style.backgroundColor = PANEL;
            Round(root, 10f);
            SetBorder(root, 1f, LINE_STRONG);
            root.style.overflow = Overflow.Hidden;

            header = new UnityEngine.UIElements.VisualElement();
            header.style.height = 34f;
            header.style.flexDirection = FlexDirection.Row;
            header.style.alignItems = Align.Center;
            header.style.backgroundColor = new Color(0.047f, 0.047f, 0.059f, 0.72f);
            // Dragging the header moves the window; pointer capture in the down handler keeps the
            // move events coming when the pointer leaves the header.
            header.RegisterCallback<PointerDownEvent>(OnHeaderPointerDown);
            header.RegisterCallback<PointerMoveEvent>(OnHeaderPointerMove);
            header.RegisterCallback<PointerUpEvent>(OnHeaderPointerUp);
            root.Add(header);

            // Hiding goes through the controller rather than HideVisual directly; with no
            // controller the button does nothing.
            closeButton = WindowChromeButtons.CreateCloseButton(() => { if (controller != null) controller.HideWindow(this); }, "Close Texture Factory");
            header.Add(closeButton);
            titleLabel = new UnityEngine.UIElements.Label("Texture Factory");
            titleLabel.style.color = TEXT;
            titleLabel.style.marginLeft = 6f;
            titleLabel.style.unityFontStyleAndWeight = FontStyle.Bold;
            titleLabel.style.flexGrow = 1f;
            header.Add(titleLabel);

            var body = new UnityEngine.UIElements.VisualElement();
            body.style.flexDirection = FlexDirection.Row;
            body.style.flexGrow = 1f;
            root.Add(body);

            // Setup is a list you scroll through, so the controls scroll rather
            // than being clipped.
            leftScroll = new UnityEngine.UIElements.ScrollView(ScrollViewMode.Vertical);
            // ApplyLayout also writes this width to leftScroll.
            leftScroll.style.width = leftPaneWidth;
            leftScroll.style.flexShrink = 0f;
            leftScroll.style.backgroundColor = PANEL2;
            leftScroll.style.paddingLeft = 10f;
            leftScroll.style.paddingRight = 10f;
            leftScroll.style.paddingTop = 8f;
            leftScroll.style.paddingBottom = 8f;
            body.Add(leftScroll);
            BuildLeftPane(leftScroll);

            var rightPane = new UnityEngine.UIElements.VisualElement();
            rightPane.style.flexGrow = 1f;
            rightPane.style.paddingLeft = 10f;
            rightPane.style.paddingRight = 10f;
            rightPane.style.paddingTop = 8f;
            rightPane.style.paddingBottom = 8f;
            body.Add(rightPane);
            BuildPreviewPane(rightPane);

            statusLabel = new UnityEngine.UIElements.Label("");
            statusLabel.style.color = TEXT_DIM;
            statusLabel.style.fontSize = 11f;
            statusLabel.style.marginLeft = 10f;
            statusLabel.style.marginBottom = 4f;
            // The body has flexGrow, so the status line sits at the bottom of the root's column.
            root.Add(statusLabel);

            resizeGrip = new UnityEngine.UIElements.VisualElement();
            // Absolute in the bottom-right corner, so the grip lies over the content instead of
            // taking a place in the flex flow.
            resizeGrip.style.position = Position.Absolute;
            resizeGrip.style.width = 16f;
            resizeGrip.style.height = 16f;
            resizeGrip.style.right = 0f;
            resizeGrip.style.bottom = 0f;
            resizeGrip.style.backgroundColor = LINE_STRONG;
            resizeGrip.RegisterCallback<PointerDownEvent>(OnResizePointerDown);
            resizeGrip.RegisterCallback<PointerMoveEvent>(OnResizePointerMove);
            resizeGrip.RegisterCallback<PointerUpEvent>(OnResizePointerUp);
            root.Add(resizeGrip);
        }

        /// <summary>
        /// Lays out the setup controls top to bottom. Each control writes into the manager's
        /// settings at the moment it changes, then requests a preview.
        /// </summary>
        void BuildLeftPane(UnityEngine.UIElements.VisualElement parent)
        {
            parent.Add(SectionLabel("Style"));
            var names = new List<string>();
            // Generators are ensured before they are listed. A null entry is shown as "?" so
            // dropdown indices still match generator indices.
            manager.EnsureGenerators();
            for (int i = 0; i < manager.generators.Count; i++)
            {
                names.Add(manager.generators[i] != null ? manager.generators[i].label : "?");
            }
            // The starting index is clamped. activeIndex 5 with three generators selects 2; an
            // empty list gives max(0, -1) = 0.
            styleDrop = MakeDropdown(names, Mathf.Clamp(manager.activeIndex, 0, Mathf.Max(0, names.Count - 1)), delegate(int i)
            {
                if (i < 0) return;
                manager.activeIndex = i;
                // A new style has its own settings object, so sliders, palette and invert are
                // resynced and the options box rebuilt before the preview.
                SyncControlsFromSettings();
                RebuildOptions();
                RebuildSwatches();
                RequestPreview();
            });
            parent.Add(styleDrop);

            parent.Add(SectionLabel("Seed"));
            var seedRow = Row();
            seedField = TfWidgets.NumberField(manager.seed, delegate(int v)
            {
                manager.seed = v;
                RequestPreview();
            });
            seedRow.Add(seedField);
            var rollBtn = MakeButton("Generate", delegate
            {
                manager.RollSeed();
                // Without notify, so the field's own callback does not write the seed a second
                // time.
                seedField.SetValueWithoutNotify(manager.seed.ToString());
                RequestPreview();
            });
            rollBtn.tooltip = "Roll a new seed";
            seedRow.Add(rollBtn);
            parent.Add(seedRow);

            parent.Add(SectionLabel("Tone"));
            // Getter and setter both call ActiveSettings() when they run, so after a style switch
            // the same slider edits the new generator's values.
            AddSlider(parent, "Contrast", 0.1f, 2.5f,
                delegate { return (float)manager.ActiveSettings().contrast; },
                delegate(float v) { manager.ActiveSettings().contrast = v; });
            AddSlider(parent, "Midpoint", 0f, 1f,
                delegate { return (float)manager.ActiveSettings().midpoint; },
                delegate(float v) { manager.ActiveSettings().midpoint = v; });
            AddSlider(parent, "Grain", 0f, 0.5f,
                delegate { return (float)manager.ActiveSettings().grain; },
                delegate(float v) { manager.ActiveSettings().grain = v; });
            AddSlider(parent, "Brightness", -0.5f, 0.5f,
                delegate { return (float)manager.ActiveSettings().brightness; },
                delegate(float v) { manager.ActiveSettings().brightness = v; });

            invertButton = MakeButton("Invert", delegate
            {
                var ws = manager.ActiveSettings();
                // Flips the stored flag; SyncInvertButton then updates the label and accent class
                // to match.
                ws.invert = !ws.invert;
                SyncInvertButton();
                RequestPreview();
            });
            invertButton.tooltip = "Dark becomes light. Runs before Brightness.";
            parent.Add(invertButton);

            parent.Add(SectionLabel("Palette"));
            var palNames = new List<string>();
            for (int i = 0; i < TfPalettes.All.Count; i++) palNames.Add(TfPalettes.All[i].label);
            // Starts at 0; SyncControlsFromSettings at the end of this method selects the palette
            // actually stored.
            paletteDrop = MakeDropdown(palNames, 0, delegate(int i)
            {
                if (i < 0 || i >= TfPalettes.All.Count) return;
                manager.ActiveSettings().paletteId = TfPalettes.All[i].id;
                RebuildSwatches();
                RequestPreview();
            });
            parent.Add(paletteDrop);

            swatchStrip = new UnityEngine.UIElements.VisualElement();
            swatchStrip.style.flexDirection = FlexDirection.Row;
            swatchStrip.style.height = 14f;
            swatchStrip.style.marginTop = 4f;
            parent.Add(swatchStrip);

            // Left empty here; RebuildOptions fills or hides it for the active generator.
            optionsBox = new UnityEngine.UIElements.VisualElement();
            parent.Add(optionsBox);

            parent.Add(SectionLabel("Image layers"));
            var layerRow = Row();
            layerRow.Add(MakeButton("Add Image...", delegate { controller.AddLayerFromDialog(this); }));
            layerRow.Add(MakeButton("Add Ref", delegate { ShowRefPicker(); }));
            parent.Add(layerRow);

            stackBox = new UnityEngine.UIElements.VisualElement();
            parent.Add(stackBox);

            parent.Add(SectionLabel("Output"));
            var sizeRow = Row();
            var sizeLabel = new UnityEngine.UIElements.Label("Size");
            sizeLabel.style.color = TEXT_MID;
            sizeLabel.style.width = 70f;
            sizeRow.Add(sizeLabel);
            var sizes = new List<string> { "256", "512", "1024", "2048" };
            // The current size is matched by text. A value not in the list, such as 300, shows 512
            // (index 1) but leaves manager.outputSize unchanged until the user picks.
            int si = sizes.IndexOf(manager.outputSize.ToString());
            sizeDrop = MakeDropdown(sizes, si < 0 ? 1 : si, delegate(int i)
            {
                if (i < 0 || i >= sizes.Count) return;
                int v;
                // No preview is requested, since the preview is generated at previewSize whatever
                // the output size is.
                if (int.TryParse(sizes[i], out v)) manager.outputSize = v;
            });
            sizeDrop.style.flexGrow = 1f;
            sizeRow.Add(sizeDrop);
            parent.Add(sizeRow);

            var outRow1 = Row();
            outRow1.Add(MakeButton("To Texture", delegate { controller.OutputToTexture(); Status("Sent to the Textures library."); }));
            outRow1.Add(MakeButton("Save PNG", delegate { controller.OutputToPng(); }));
            parent.Add(outRow1);
            var outRow2 = Row();
            outRow2.Add(MakeButton("To Layer", delegate { controller.OutputToLayer(); Status("Filled a new paint layer."); }));
            outRow2.Add(MakeButton("To Reference", delegate { controller.OutputToReference(); }));
            parent.Add(outRow2);

            // Runs last because it needs paletteDrop, invertButton and the sliders to exist.
            SyncControlsFromSettings();
        }

        void BuildPreviewPane(UnityEngine.UIElements.VisualElement parent)
        {
            // The hint text uses previewTiles, for example "3x3".
            var hint = new UnityEngine.UIElements.Label("Preview - tile, and " + previewTiles + "x" + previewTiles + " to check the seams");
            hint.style.color = TEXT_MID;
            hint.style.marginBottom = 6f;
            parent.Add(hint);

            var viewRow = new UnityEngine.UIElements.VisualElement();
            viewRow.style.flexDirection = FlexDirection.Row;
            viewRow.style.flexGrow = 1f;
            parent.Add(viewRow);

            singleTileView = new UnityEngine.UIElements.VisualElement();
            singleTileView.style.width = 160f;
            singleTileView.style.height = 160f;
            singleTileView.style.flexShrink = 0f;
            singleTileView.style.marginRight = 10f;
            SetBorder(singleTileView, 1f, LINE);
            // The single view keeps the aspect ratio; grid cells stretch so neighbouring tiles
            // meet edge to edge and seams show.
            singleImage = new UnityEngine.UIElements.Image { scaleMode = ScaleMode.ScaleToFit };
            singleImage.style.flexGrow = 1f;
            singleTileView.Add(singleImage);
            viewRow.Add(singleTileView);

            gridView = new UnityEngine.UIElements.VisualElement();
            gridView.style.flexGrow = 1f;
            gridView.style.flexDirection = FlexDirection.Column;
            SetBorder(gridView, 1f, LINE);
            viewRow.Add(gridView);

            // Cleared first so a second build does not leave stale cells that Regenerate would
            // keep updating.
            gridCells.Clear();
            for (int row = 0; row < previewTiles; row++)
            {
                var rowEl = new UnityEngine.UIElements.VisualElement();
                rowEl.style.flexDirection = FlexDirection.Row;
                rowEl.style.flexGrow = 1f;
                for (int col = 0; col < previewTiles; col++)
                {
                    var img = new UnityEngine.UIElements.Image { scaleMode = ScaleMode.StretchToFill };
                    img.style.flexGrow = 1f;
                    rowEl.Add(img);
                    gridCells.Add(img);
                }
                gridView.Add(rowEl);
            }
        }

        /// <summary>
        /// Pushes the active settings into the palette dropdown, invert button and sliders without
        /// firing their change callbacks' writes.
        /// </summary>
        void SyncControlsFromSettings()
        {
            var style = manager.ActiveSettings();
            if (paletteDrop != null) paletteDrop.SetIndex(TfPalettes.IndexOf(style.paletteId));
            SyncInvertButton();
            RefreshSliders();
        }

        void SyncInvertButton()
        {
            // Returns early if called before the button has been created.
            if (invertButton == null) return;
            bool on = manager.ActiveSettings().invert;
            invertButton.text = on ? "Invert (on)" : "Invert";
            if (on) invertButton.AddToClassList("tbtn-accent");
            else invertButton.RemoveFromClassList("tbtn-accent");
        }

        /// <summary>
        /// Rebuilds one dropdown per option of the active generator. Old dropdowns are forgotten
        /// before Clear so their popups are closed, and the box is hidden when there is no
        /// generator or it has no options.
        /// </summary>
        public void RebuildOptions()
        {
            if (optionsBox == null) return;
            ForgetDropdownsUnder(optionsBox);
            optionsBox.Clear();
            var gen = manager.Active();
            if (gen == null || gen.options.Count == 0)
            {
                optionsBox.style.display = DisplayStyle.None;
                return;
            }
            optionsBox.style.display = DisplayStyle.Flex;
            optionsBox.Add(SectionLabel("Options"));

            var st = manager.ActiveSettings();
            for (int i = 0; i < gen.options.Count; i++)
            {
                var opt = gen.options[i];
                var choiceNames = new List<string>();
                var choiceValues = new List<string>();
                for (int c = 0; c < opt.choices.Count; c++)
                {
                    choiceNames.Add(opt.choices[c].label);
                    choiceValues.Add(opt.choices[c].value);
                }
                // Falls back in two steps. A stored value not among the choices uses the default's
                // index; if the default is missing too, IndexOf gives -1 and Max picks choice 0.
                string current = st.options.ContainsKey(opt.id) ? st.options[opt.id] : opt.defaultValue;
                int selected = choiceValues.IndexOf(current);
                if (selected < 0) selected = Mathf.Max(0, choiceValues.IndexOf(opt.defaultValue));

                // These locals are new each loop pass, so each dropdown's delegate writes its own
                // option id with its own value list.
                string optId = opt.id;
                var vals = choiceValues;
                optionsBox.Add(TfWidgets.SectionLabel(opt.label));
                var drop = MakeDropdown(choiceNames, selected, delegate(int idx)
                {
                    if (idx < 0 || idx >= vals.Count) return;
                    // Written through ActiveSettings() at pick time, into the same options
                    // dictionary read above.
                    manager.ActiveSettings().options[optId] = vals[idx];
                    RequestPreview();
                });
                optionsBox.Add(drop);
            }
        }

        /// <summary>
        /// One equal-width swatch per palette stop, ordered light to dark by TfColorMap.
        /// </summary>
        public void RebuildSwatches()
        {
            if (swatchStrip == null) return;
            swatchStrip.Clear();
            var stops = TfColorMap.StopsLightToDark(TfPalettes.Find(manager.ActiveSettings().paletteId));
            for (int i = 0; i < stops.Count; i++)
            {
                var sw = new UnityEngine.UIElements.VisualElement();
                sw.style.flexGrow = 1f;
                sw.style.height = 14f;
                sw.style.backgroundColor = (Color)stops[i];
                swatchStrip.Add(sw);
            }
        }

        /// <summary>
        /// Rebuilds the whole layer list. Visibility, reorder and remove clicks call it again,
        /// while blend and opacity changes only request a preview, so a slider being dragged is not
        /// replaced.
        /// </summary>
        public void RebuildStack()
        {
            if (stackBox == null) return;
            ForgetDropdownsUnder(stackBox);
            stackBox.Clear();
            var st = manager.layers;
            if (st == null || st.Count == 0)
            {
                // Shown instead of rows when the stack is missing or empty.
                var none = new UnityEngine.UIElements.Label("Drop an image on top of the generated base.");
                none.style.color = TEXT_DIM;
                none.style.fontSize = 11f;
                none.style.whiteSpace = WhiteSpace.Normal;
                stackBox.Add(none);
                return;
            }

            var blendNames = st.GetBlendModeNames();
            // Runs backwards, so the last entry of st.layers is listed first.
            for (int i = st.layers.Count - 1; i >= 0; i--)
            {
                var l = st.layers[i];
                // Delegates address the layer by id through st, not by its index.
                string lid = l.id;

                var box = new UnityEngine.UIElements.VisualElement();
                box.style.backgroundColor = RAISED;
                box.style.marginTop = 4f;
                box.style.paddingLeft = 4f;
                box.style.paddingRight = 4f;
                box.style.paddingTop = 4f;
                box.style.paddingBottom = 4f;
                Round(box, 4f);

                var head = Row();
                var thumb = new UnityEngine.UIElements.Image { image = l.source, scaleMode = ScaleMode.ScaleToFit };
                thumb.style.width = 28f;
                thumb.style.height = 28f;
                thumb.style.flexShrink = 0f;
                head.Add(thumb);
                var nameLabel = new UnityEngine.UIElements.Label(l.name);
                nameLabel.style.color = TEXT;
                nameLabel.style.flexGrow = 1f;
                nameLabel.style.overflow = Overflow.Hidden;
                head.Add(nameLabel);

                var vis = MakeButton(l.visible ? "On" : "Off", delegate {
                    // Reads the current visibility with Find at click time instead of the value
                    // captured when the row was built.
                    st.SetVisible(lid, !st.Find(lid).visible);
                    RebuildStack();
                    RequestPreview();
                });
                vis.style.width = 40f; vis.style.flexGrow = 0f;
                head.Add(vis);
                var upB = MakeButton("^", delegate { st.MoveLayer(lid, 1); RebuildStack(); RequestPreview(); });
                upB.style.width = 26f; upB.style.flexGrow = 0f;
                head.Add(upB);
                var dnB = MakeButton("v", delegate { st.MoveLayer(lid, -1); RebuildStack(); RequestPreview(); });
                dnB.style.width = 26f; dnB.style.flexGrow = 0f;
                head.Add(dnB);
                var rmB = MakeButton("x", delegate { st.RemoveLayer(lid); RebuildStack(); RequestPreview(); });
                rmB.style.width = 26f; rmB.style.flexGrow = 0f;
                head.Add(rmB);
                box.Add(head);

                var blendRow = Row();
                var modeList = new List<string>(blendNames);
                // The enum value is used directly as the dropdown index and back, so the order of
                // the blend names must match TfBlendMode's values.
                var modeDrop = MakeDropdown(modeList, (int)l.blend, delegate(int mi)
                {
                    if (mi < 0 || mi >= modeList.Count) return;
                    st.SetBlend(lid, (TfBlendMode)mi);
                    RequestPreview();
                });
                modeDrop.style.flexGrow = 1f;
                blendRow.Add(modeDrop);
                var op = new UnityEngine.UIElements.Slider(0f, 1f);
                op.value = l.opacity;
                op.style.flexGrow = 1f;
                op.RegisterValueChangedCallback(delegate(ChangeEvent<float> e)
                {
                    st.SetOpacity(lid, e.newValue);
                    RequestPreview();
                });
                blendRow.Add(op);
                box.Add(blendRow);

                stackBox.Add(box);
            }
        }

        /// <summary>
        /// Marks the preview dirty only; the list itself is refreshed by RebuildStack calls.
        /// </summary>
        void OnStackChanged()
        {
            RequestPreview();
        }

        /// <summary>
        /// Any open picker is removed first, so at most one exists. With no choices a status
        /// message is shown and no popup is created.
        /// </summary>
        void ShowRefPicker()
        {
            if (refPopup != null)
            {
                refPopup.RemoveFromHierarchy();
                refPopup = null;
            }

            var choices = controller.GetReferenceChoices();
            if (choices.Count == 0)
            {
                Status("No reference windows are open.");
                return;
            }

            refPopup = new UnityEngine.UIElements.VisualElement();
            refPopup.AddToClassList("dark-popup");
            refPopup.style.left = 12f;
            refPopup.style.top = 40f;
            for (int i = 0; i < choices.Count; i++)
            {
                var c = choices[i];
                // Each button captures its own choice c; clicking adds that texture as a layer and
                // then closes the popup.
                var item = new UnityEngine.UIElements.Button(() =>
                {
                    controller.AddLayerFromTexture(c.texture, c.name, this);
                    if (refPopup != null)
                    {
                        refPopup.RemoveFromHierarchy();
                        refPopup = null;
                    }
                });
                item.text = c.name;
                item.AddToClassList("dark-popup-item");
                item.tooltip = c.name;
                refPopup.Add(item);
            }
            // Added to root rather than the scroll view, so it is not clipped by the left pane;
            // BringToFront puts it above the window's content.
            root.Add(refPopup);
            refPopup.BringToFront();
        }

        // Coalesces: many param changes in one frame become one generation.
        public void RequestPreview() { previewDirty = true; }

        void Update()
        {
            if (!previewDirty || hidden) return;
            if (Time.unscaledTime - lastRegenTime < regenThrottle) return;
            // Cleared before Regenerate, so a RequestPreview made during generation schedules one
            // more run.
            previewDirty = false;
            lastRegenTime = Time.unscaledTime;
            Regenerate();
        }

        void Regenerate()
        {
            // When generation is not possible the request is dropped; the flag is already clear,
            // so nothing retries until the next request.
            if (manager == null || !manager.CanGenerate()) return;
            var result = manager.Generate(previewSize);
            if (result == null) return;

            // The old texture is destroyed only once a new one exists, so a failed generation
            // leaves the last preview on screen.
            if (lastTile != null) Destroy(lastTile);
            lastTile = result;
            if (singleImage != null) singleImage.image = lastTile;
            for (int c = 0; c < gridCells.Count; c++) gridCells[c].image = lastTile;

            var gen = manager.Active();
            Status((gen != null ? gen.label : "?") + " - seed " + manager.seed + " - output " + manager.outputSize + "px");
            // Settings are saved after each successful preview, not on each edit.
            manager.SaveActiveSettings();
        }

        void Status(string msg)
        {
            if (statusLabel != null) statusLabel.text = msg;
        }

        /// <summary>
        /// Writes position and size without clamping to host, so the window can be dragged partly
        /// outside it.
        /// </summary>
        public void ApplyLayout()
        {
            if (root == null) return;
            root.style.left = posX;
            root.style.top = posY;
            root.style.width = width;
            root.style.height = height;
            if (leftScroll != null) leftScroll.style.width = leftPaneWidth;
        }

        void OnHeaderPointerDown(PointerDownEvent e)
        {
            moving = true;
            // Position is stored as a panel coordinate to match later PointerMoveEvent positions.
            grabStartPanel = e.position;
            grabStartX = posX;
            grabStartY = posY;
            PointerCaptureHelper.CapturePointer(header, e.pointerId);
            root.BringToFront();
            e.StopPropagation();
        }

        void OnHeaderPointerMove(PointerMoveEvent e)
        {
            if (!moving) return;
            // Offset from the press point. Pressing at (100, 50) with the window at (200, 80) and
            // moving to (130, 40) gives posX 230 and posY 70.
            Vector2 delta = (Vector2)e.position - grabStartPanel;
            posX = grabStartX + delta.x;
            posY = grabStartY + delta.y;
            ApplyLayout();
            e.StopPropagation();
        }

        void OnHeaderPointerUp(PointerUpEvent e)
        {
            if (!moving) return;
            moving = false;
            // Released only if a move was in progress.
            PointerCaptureHelper.ReleasePointer(header, e.pointerId);
            e.StopPropagation();
        }

        void OnResizePointerDown(PointerDownEvent e)
        {
            resizing = true;
            grabStartPanel = e.position;
            grabStartW = width;
            grabStartH = height;
            // Capturing on the grip keeps resize events coming once the pointer moves past the
            // grip as the window grows.
            PointerCaptureHelper.CapturePointer(resizeGrip, e.pointerId);
            e.StopPropagation();
        }

        void OnResizePointerMove(PointerMoveEvent e)
        {
            if (!resizing) return;
            Vector2 delta = (Vector2)e.position - grabStartPanel;
            // Clamped from below only. Starting at 700 and dragging 200 left gives max(620, 500) =
            // 620.
            width = Mathf.Max(minWidth, grabStartW + delta.x);
            height = Mathf.Max(minHeight, grabStartH + delta.y);
            ApplyLayout();
            e.StopPropagation();
        }

        void OnResizePointerUp(PointerUpEvent e)
        {
            if (!resizing) return;
            resizing = false;
            PointerCaptureHelper.ReleasePointer(resizeGrip, e.pointerId);
            e.StopPropagation();
        }

        static readonly Color PANEL = TfWidgets.Panel, PANEL2 = TfWidgets.Panel2, RAISED = TfWidgets.Raised;
        static readonly Color LINE = TfWidgets.Line, LINE_STRONG = TfWidgets.LineStrong;
        static readonly Color TEXT = TfWidgets.Text, TEXT_MID = TfWidgets.TextMid, TEXT_DIM = TfWidgets.TextDim;

        UnityEngine.UIElements.Label SectionLabel(string text) { return TfWidgets.SectionLabel(text); }
        UnityEngine.UIElements.VisualElement Row() { return TfWidgets.Row(); }
        UnityEngine.UIElements.Button MakeButton(string text, Action onClick)
        {
            // Looked up once and kept; the true argument includes inactive objects in the search.
            if (theme == null) theme = FindObjectOfType<UIThemeController>(true);
            return TfWidgets.Button(text, onClick, theme);
        }
        DarkDropdown MakeDropdown(List<string> choices, int index, Action<int> onPicked)
        {
            // Every dropdown is registered, including those inside boxes that get rebuilt;
            // ForgetDropdownsUnder removes those.
            var d = TfWidgets.Dropdown(choices, index, onPicked);
            allDrops.Add(d);
            return d;
        }

        /// <summary>
        /// Closes popups but keeps the list entries.
        /// </summary>
        void CloseAllPopups()
        {
            for (int i = 0; i < allDrops.Count; i++)
            {
                if (allDrops[i] != null) allDrops[i].ClosePopup();
            }
        }

        // Rebuilding a box orphans any dropdown inside it. Close those
        // dropdowns first, or their popup keeps rendering on the panel root
        // with nothing left to close it.
        void ForgetDropdownsUnder(UnityEngine.UIElements.VisualElement box)
        {
            // Walks backwards so RemoveAt does not skip the entry that moves into the freed slot.
            // Null entries are dropped along the way.
            for (int i = allDrops.Count - 1; i >= 0; i--)
            {
                var d = allDrops[i];
                if (d == null)
                {
                    allDrops.RemoveAt(i);
                    continue;
                }
                bool under = false;
                // Walks up the parent chain. A dropdown already detached has a null parent, never
                // matches, and stays in the list.
                var p = d.parent;
                while (p != null)
                {
                    if (p == box) { under = true; break; }
                    p = p.parent;
                }
                if (under)
                {
                    d.ClosePopup();
                    allDrops.RemoveAt(i);
                }
            }
        }
        /// <summary>
        /// Adds a label, slider and two-decimal value label row, and registers the slider with its
        /// getter for RefreshSliders.
        /// </summary>
        void AddSlider(UnityEngine.UIElements.VisualElement parent, string name, float lo, float hi,
            Func<float> read, Action<float> write)
        {
            var row = Row();
            var label = new UnityEngine.UIElements.Label(name);
            label.style.color = TEXT_MID;
            label.style.width = 74f;
            label.style.fontSize = 11f;
            row.Add(label);

            var slider = new UnityEngine.UIElements.Slider(lo, hi);
            slider.value = read();
            slider.style.flexGrow = 1f;
            row.Add(slider);

            var value = new UnityEngine.UIElements.Label(slider.value.ToString("0.00"));
            value.style.color = TEXT_DIM;
            value.style.width = 38f;
            value.style.fontSize = 11f;
            row.Add(value);

            // Each change writes the setting, updates the shown value, for example 1.234 as
            // "1.23", and requests a preview.
            slider.RegisterValueChangedCallback(delegate(ChangeEvent<float> e)
            {
                write(e.newValue);
                value.text = e.newValue.ToString("0.00");
                RequestPreview();
            });

            sliders.Add(slider);
            sliderReads.Add(read);
            sliderValueLabels.Add(value);
            parent.Add(row);
        }

        /// <summary>
        /// Uses SetValueWithoutNotify, so refreshing does not run the write callbacks or request
        /// previews.
        /// </summary>
        void RefreshSliders()
        {
            for (int i = 0; i < sliders.Count; i++)
            {
                float v = sliderReads[i]();
                sliders[i].SetValueWithoutNotify(v);
                sliderValueLabels[i].text = v.ToString("0.00");
            }
        }

        /// <summary>
        /// Thin static wrappers over TfWidgets styling helpers.
        /// </summary>
        static void Round(UnityEngine.UIElements.VisualElement e, float r)
        {
            TfWidgets.Round(e, r);
        }

        static void SetBorder(UnityEngine.UIElements.VisualElement e, float w, Color c)
        {
            TfWidgets.SetBorder(e, w, c);
        }
    }
}
