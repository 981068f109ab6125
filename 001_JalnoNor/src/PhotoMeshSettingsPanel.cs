/*
 * Builds a UI Toolkit settings panel for a generated photo mesh and routes user actions to other
 * scene components. The panel has three parts: a toggle button, a draggable window and a compact
 * mini bar. Initialize must be called first, since it creates all three and adds them under the
 * app root. The height slider and mini bar send depth to meshBuilder, the cut toggle rebuilds
 * through photoMeshWindow, and the PhotoPBR, Save Face, Save Solid and folder arrows each call
 * their own component. Update runs every frame to decide what may be visible and which save
 * buttons are enabled. The open, centre, minimize and drag handlers share the flags windowOpen,
 * minimized, dragging, userMoved and wantCenter.
 */
using System.IO;
using JalnoNor.PBR;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Any of the public component references may be left unset; each action checks the one it needs,
/// then either reports through Report or silently returns.
/// </summary>
public class PhotoMeshSettingsPanel : MonoBehaviour
{
    /// <summary>
    /// Without a builder, Update treats the viewport as having no mesh, so neither the button nor
    /// the window can ever show.
    /// </summary>
    public PhotoMeshBuilder meshBuilder;
    public PhotoMeshSolidifier solidifier;
    public PhotoMeshFaceSaver faceSaver;
    public PhotoMaterialWindowController photoMaterialWindow;
    public PhotoMeshWindowController photoMeshWindow;
    public PhotoMeshFolderNavigator folderNavigator;
    // Has PhotoPBR instantly re-apply a saved set whenever a photo lands on a mesh
    // (PhotoMeshAutoPbr).
    public PhotoMeshAutoPbr autoPbr;
    /// <summary>
    /// Optional; Report still writes its warning to the log when this is unset.
    /// </summary>
    public StatusBarController statusBar;
    /// <summary>
    /// If unassigned, several methods look it up lazily with FindObjectOfType, including inactive
    /// objects. Every colour user falls back to a fixed accent colour when none is found.
    /// </summary>
    public UIThemeController theme;

    /// <summary>
    /// The parent of the button, window and mini bar. Its content rect is the area the window is
    /// centred in and clamped to while dragging.
    /// </summary>
    private VisualElement appRoot;
    private Button openBtn;
    private VisualElement window;
    private VisualElement header;
    private Slider heightSlider;
    private Label heightValue;
    private Button solidBtn;
    private Label solidNote;
    private Button faceBtn;
    private Label faceNote;
    private Button prevBtn;
    private Button nextBtn;
    private Button autoBtn;
    private VisualElement autoCheck;
    private Label autoLabel;
    /// <summary>
    /// Both checkbox textures are loaded on the first RefreshAutoButton that needs them and then
    /// reused.
    /// </summary>
    private Texture2D checkEmptyTex;
    private Texture2D checkOnTex;
    private Button cutStretchedBtn;
    private Label cutStretchedNote;
    private PhotoMeshMiniBar miniBar;
    /// <summary>
    /// While true, the open button stays hidden and Update owns the mini bar's visibility; only
    /// Maximize clears it.
    /// </summary>
    private bool minimized;

    // Fixed widths for the arrow buttons and the Auto button, and the size of the
    // check box inside the Auto button.
    private const float NavButtonWidth = 36f;
    private const float AutoButtonWidth = 74f;
    private const float AutoCheckSize = 14f;

    /// <summary>
    /// -1 means no drag is in progress. Otherwise only pointer events carrying this id move the
    /// window.
    /// </summary>
    private int dragPointerId = -1;
    /// <summary>
    /// These four are looked up by name in Initialize. Any that is missing stays null and counts as
    /// closed or hidden in Update.
    /// </summary>
    private VisualElement texturesWindow;
    private VisualElement viewportHost;
    private VisualElement grassBtn;
    private VisualElement skyboxBtn;

    private bool windowOpen;
    private bool dragging;
    /// <summary>
    /// Set by the first header drag and never cleared, so later openings keep the user's position
    /// instead of recentring.
    /// </summary>
    private bool userMoved;
    /// <summary>
    /// A pending centring request. It stays set until CenterWindow has real sizes to work with, and
    /// each GeometryChangedEvent retries it.
    /// </summary>
    private bool wantCenter;

    /// <summary>
    /// The height range shared by the window slider and the mini bar. HeightDefault is used
    /// wherever the slider does not exist yet.
    /// </summary>
    private const float HeightMin = 0.0f;
    private const float HeightMax = 1.0f;
    private const float HeightDefault = 0.35f;

    /// <summary>
    /// Entry point, called with the scene's UIDocument. Nothing else in the panel does anything
    /// until this has built the elements.
    /// </summary>
    public void Initialize(UIDocument doc)
    {
        // With no document nothing is built, openBtn stays null, and Update returns immediately on
        // every frame.
        if (doc == null || doc.rootVisualElement == null)
        {
            return;
        }

        VisualElement root = doc.rootVisualElement;
        // Q(null, "app") matches by class name rather than element name; if no element has the
        // "app" class, everything is added to the document root itself.
        appRoot = root.Q<VisualElement>(null, "app") ?? root;

        if (theme == null)
        {
            theme = FindObjectOfType<UIThemeController>(true);
        }

        viewportHost = root.Q<VisualElement>("viewport-overlay");
        texturesWindow = root.Q<VisualElement>("textures-window");
        grassBtn = root.Q<VisualElement>("grass-settings-btn");
        skyboxBtn = root.Q<VisualElement>("skybox-settings-btn");

        // BuildWindow must run before BuildMiniBar only in the sense that both need theme;
        // BuildHeader runs inside BuildWindow because it adds the header to the existing window.
        BuildButton();
        BuildWindow();
        BuildMiniBar();
        // UI Toolkit draws later children above earlier ones, so the mini bar is added last and
        // sits on top of the window and button.
        appRoot.Add(openBtn);
        appRoot.Add(window);
        appRoot.Add(miniBar.Root);

        // Besides hiding the window, this sets windowOpen false and clears the button's accent
        // highlight through SetButtonActive.
        SetWindowOpen(false);

        // The button starts hidden; Update shows it whenever a photo mesh is on the
        // viewport and none of the other settings windows is open.
        openBtn.style.display = DisplayStyle.None;
    }

    /// <summary>
    /// The button's only action is ToggleWindow; Update decides when it is displayed.
    /// </summary>
    private void BuildButton()
    {
        openBtn = new Button(ToggleWindow);
        openBtn.name = "photomesh-settings-btn";
        openBtn.text = "PhotoMesh Settings...";
        openBtn.tooltip = "Height, photo material, Save Face and Save Solid for the generated mesh";
        openBtn.AddToClassList("photomesh-settings-btn");
        openBtn.style.display = DisplayStyle.None;
    }

    private void BuildWindow()
    {
        // The width is fixed at 300; the height comes from the content, and CenterWindow reads it
        // from layout.
        window = new VisualElement();
        window.name = "photomesh-window";
        window.AddToClassList("photomesh-window");
        window.style.position = Position.Absolute;
        window.style.width = 300;
        // Starts hidden; ToggleWindow and the Maximize button flip it.
        window.style.display = DisplayStyle.None;

        // Called before the content is added, so the header is the window's first child and sits
        // at the top.
        BuildHeader();

        // Everything under the header, indented slightly from the window edges.
        VisualElement content = new VisualElement();
        content.style.marginLeft = 2;
        content.style.marginRight = 2;
        content.style.marginTop = 6;
        content.style.marginBottom = 4;
        window.Add(content);

        // PhotoPBR opens its own editing window (separate from this panel): it takes the
        // photo this panel is generating the mesh from and turns it into the PBR set.
        VisualElement materialRow = new VisualElement();
        materialRow.style.flexDirection = FlexDirection.Row;
        content.Add(materialRow);

        Button photoMat = new Button(OpenPhotoMaterial);
        photoMat.text = "PhotoPBR...";
        photoMat.tooltip = "Turn this photo into color, normal, roughness, metallic, AO and height on the mesh";
        photoMat.AddToClassList("tbtn");
        photoMat.AddToClassList("tbtn-edged");
        photoMat.style.flexGrow = 1;
        photoMat.style.marginTop = 0;
        photoMat.style.marginBottom = 0;
        materialRow.Add(photoMat);

        // Re-runs PhotoPBR with its last settings each time a photo mesh is generated
        // (PhotoMeshAutoPbr). Hidden when there is no auto component.
        autoBtn = new Button(ToggleAutoPbr);
        // The visible content is the check icon and the label added as children below, so the
        // button's own text stays empty.
        autoBtn.text = string.Empty;
        autoBtn.AddToClassList("tbtn");
        autoBtn.AddToClassList("tbtn-edged");
        autoBtn.style.width = AutoButtonWidth;
        autoBtn.style.marginTop = 0;
        autoBtn.style.marginBottom = 0;
        autoBtn.style.marginLeft = 4;
        autoBtn.style.flexDirection = FlexDirection.Row;
        autoBtn.style.alignItems = Align.Center;
        autoBtn.style.justifyContent = Justify.Center;
        autoBtn.style.paddingLeft = 0;
        autoBtn.style.paddingRight = 0;

        // The Checkbox icon pair (unticked / ticked, white artwork) tinted with
        // theme.GetAccentVivid() while auto is on. The check lives inside the button
        // itself, so the whole button toggles Auto and flipping the state never
        // changes the button's size.
        autoCheck = new VisualElement();
        // Ignoring picking lets clicks on the icon and the label fall through to autoBtn, so the
        // whole button area toggles Auto.
        autoCheck.pickingMode = PickingMode.Ignore;
        autoCheck.style.width = AutoCheckSize;
        autoCheck.style.height = AutoCheckSize;
        autoCheck.style.flexShrink = 0;
        autoCheck.style.marginRight = 4;
        autoBtn.Add(autoCheck);

        autoLabel = new Label("Auto");
        autoLabel.pickingMode = PickingMode.Ignore;
        autoBtn.Add(autoLabel);

        materialRow.Add(autoBtn);

        // Sets the first icon, tint and tooltip, or hides the button entirely when autoPbr is
        // null.
        RefreshAutoButton();

        VisualElement sliderRow = new VisualElement();
        sliderRow.AddToClassList("slider-row");
        sliderRow.style.marginTop = 12;
        content.Add(sliderRow);

        VisualElement head = new VisualElement();
        head.AddToClassList("slider-head");
        sliderRow.Add(head);

        Label heightLabel = new Label("Height");
        heightLabel.AddToClassList("slider-label");
        head.Add(heightLabel);

        // Formats with two decimals, so the default shows as "0.35"; every later label update uses
        // the same "F2" format.
        heightValue = new Label(HeightDefault.ToString("F2"));
        heightValue.AddToClassList("slider-value");
        head.Add(heightValue);

        heightSlider = new Slider(HeightMin, HeightMax, SliderDirection.Horizontal, 0f);
        heightSlider.value = HeightDefault;
        // Fires only for real value changes, including user drags. The code elsewhere syncs the
        // slider with SetValueWithoutNotify precisely so that this does not run again.
        heightSlider.RegisterValueChangedCallback(e =>
        {
            ApplyHeight(e.newValue, true);
        });
        sliderRow.Add(heightSlider);

        // The photo mesh is either one continuous sheet or an arrangement of cut-out
        // flats floating at different depths. Toggling it rebuilds the current mesh.
        cutStretchedBtn = new Button(ToggleCutStretched);
        cutStretchedBtn.text = "Cut Stretched Triangles";
        cutStretchedBtn.AddToClassList("tbtn");
        cutStretchedBtn.AddToClassList("tbtn-edged");
        cutStretchedBtn.style.marginTop = 12;
        content.Add(cutStretchedBtn);

        cutStretchedNote = new Label("");
        cutStretchedNote.AddToClassList("tint-note");
        cutStretchedNote.style.whiteSpace = WhiteSpace.Normal;
        cutStretchedNote.style.marginTop = 4;
        content.Add(cutStretchedNote);

        // Sets the tooltip, border and note for whatever cutStretchedTriangles already holds,
        // which may be a saved preference.
        RefreshCutStretchedButton();

        faceBtn = new Button(SaveFace);
        faceBtn.text = "Save Face";
        faceBtn.tooltip = "Save just the distorted surface you can see, with the photo's own UV map. Nothing on screen changes";
        faceBtn.AddToClassList("tbtn");
        faceBtn.AddToClassList("tbtn-edged");
        faceBtn.style.marginTop = 12;
        content.Add(faceBtn);

        faceNote = new Label("Saves the single distorted surface - no back, no sides. The photo's own UV map is kept as it is, so nothing is rebaked and your model, your camera and your paint layers are left alone.");
        faceNote.AddToClassList("tint-note");
        faceNote.style.whiteSpace = WhiteSpace.Normal;
        faceNote.style.marginTop = 4;
        content.Add(faceNote);

        solidBtn = new Button(ConvertToSolid);
        solidBtn.text = "Save Solid";
        solidBtn.tooltip = "Close the sheet with a back plate and solid side walls, rebake the photo onto it, and save it";
        solidBtn.AddToClassList("tbtn");
        solidBtn.AddToClassList("tbtn-edged");
        solidBtn.style.marginTop = 12;
        content.Add(solidBtn);

        solidNote = new Label("Adds a back plate behind the deepest point, so the sides come out solid. The photo is rebaked onto the new UVs and you choose where to save it.");
        solidNote.AddToClassList("tint-note");
        solidNote.style.whiteSpace = WhiteSpace.Normal;
        solidNote.style.marginTop = 4;
        content.Add(solidNote);

        VisualElement footerRow = new VisualElement();
        footerRow.style.flexDirection = FlexDirection.Row;
        footerRow.style.marginTop = 16;
        content.Add(footerRow);

        // Back one photo and forward to the next in the same folder, keeping this window's
        // settings and the height slider in effect, so a whole set of images can be
        // surveyed without dragging a file onto the viewport each time.
        prevBtn = new Button(() => StepFolder(-1));
        prevBtn.text = "<";
        prevBtn.tooltip = "Previous photo in this folder (wraps around)";
        prevBtn.AddToClassList("tbtn");
        prevBtn.AddToClassList("tbtn-edged");
        prevBtn.style.width = NavButtonWidth;
        prevBtn.style.marginTop = 0;
        prevBtn.style.marginBottom = 0;
        footerRow.Add(prevBtn);

        Button startOver = new Button(StartOver);
        startOver.text = "Start Over...";
        startOver.tooltip = "Go back to choosing a photo and generate a new mesh";
        startOver.AddToClassList("tbtn");
        startOver.AddToClassList("tbtn-edged");
        // flexGrow lets this fill the width left between the two fixed-width arrows.
        startOver.style.flexGrow = 1;
        startOver.style.marginTop = 0;
        startOver.style.marginBottom = 0;
        startOver.style.marginLeft = 4;
        startOver.style.marginRight = 4;
        footerRow.Add(startOver);

        nextBtn = new Button(() => StepFolder(1));
        nextBtn.text = ">";
        nextBtn.tooltip = "Next photo in this folder (wraps around)";
        nextBtn.AddToClassList("tbtn");
        nextBtn.AddToClassList("tbtn-edged");
        nextBtn.style.width = NavButtonWidth;
        nextBtn.style.marginTop = 0;
        nextBtn.style.marginBottom = 0;
        footerRow.Add(nextBtn);

        Label navNote = new Label("The arrows load the previous or next image in the same folder, with these settings and this height.");
        navNote.AddToClassList("tint-note");
        navNote.style.whiteSpace = WhiteSpace.Normal;
        navNote.style.marginTop = 4;
        content.Add(navNote);

        // Layout sizes are only known after a layout pass. Retrying here lets an open request made
        // before layout still end with the window centred.
        window.RegisterCallback<GeometryChangedEvent>(evt =>
        {
            if (wantCenter)
            {
                CenterWindow();
            }
        });
    }

    /// <summary>
    /// Callbacks are assigned before Build, and Build receives the same range and default as the
    /// window slider so both controls cover the same heights.
    /// </summary>
    private void BuildMiniBar()
    {
        if (theme == null)
        {
            theme = FindObjectOfType<UIThemeController>(true);
        }

        miniBar = new PhotoMeshMiniBar(theme);
        miniBar.onStep = StepFolder;
        // Passes false because this callback writes the label itself. The window slider is updated
        // without notify, so its own callback does not apply the depth a second time.
        miniBar.onHeightChanged = value =>
        {
            ApplyHeight(value, false);
            if (heightSlider != null)
            {
                heightSlider.SetValueWithoutNotify(value);
            }
            if (heightValue != null)
            {
                heightValue.text = value.ToString("F2");
            }
        };
        miniBar.onMaximize = Maximize;
        miniBar.Build(HeightMin, HeightMax, HeightDefault);
    }

    /// <summary>
    /// Creates the title bar, which doubles as the drag handle for the whole window.
    /// </summary>
    private void BuildHeader()
    {
        header = new VisualElement();
        header.AddToClassList("mesh-panel-header");

        // Closing only hides the window; it does not minimize, so the open button reappears when
        // Update allows it.
        Button close = WindowChromeButtons.CreateCloseButton(() => SetWindowOpen(false), "Close the PhotoMesh Settings window");
        header.Add(close);

        Label title = new Label("PhotoMesh Settings");
        title.AddToClassList("mesh-panel-title");
        title.pickingMode = PickingMode.Ignore;
        header.Add(title);

        VisualElement spacer = new VisualElement();
        spacer.AddToClassList("spacer");
        spacer.pickingMode = PickingMode.Ignore;
        header.Add(spacer);

        Button minimize = WindowChromeButtons.CreateIconButton(
            "Icons/Window/WindowIcon_Minimize_Bare_64",
            "Minimize to the back / height / forward bar",
            Minimize,
            true);
        header.Add(minimize);

        // Down, move and up together form the drag; IsChromeButton keeps presses on the close and
        // minimize buttons from starting one.
        header.RegisterCallback<PointerDownEvent>(OnHeaderDown);
        header.RegisterCallback<PointerMoveEvent>(OnHeaderMove);
        header.RegisterCallback<PointerUpEvent>(OnHeaderUp);

        window.Add(header);
    }

    /// <summary>
    /// Runs every frame and is the only place the open button is shown, the mini bar is re-shown
    /// after being hidden for lack of room, and the save buttons are enabled.
    /// </summary>
    private void Update()
    {
        if (openBtn == null)
        {
            return;
        }

        // Checked every frame, so the panel appears within a frame of a mesh arriving and
        // disappears within a frame of it going.
        bool hasMesh = meshBuilder != null && meshBuilder.HasMesh();

        // While the Textures window or another settings window is open, keep this
        // button, the window and the bar out of the way.
        bool texturesOpen = texturesWindow != null && texturesWindow.resolvedStyle.display == DisplayStyle.Flex;
        // A missing grass or skybox element counts as not shown; only a resolved display of Flex
        // counts as open.
        bool otherSettingsOpen = (grassBtn != null && grassBtn.resolvedStyle.display == DisplayStyle.Flex)
                                 || (skyboxBtn != null && skyboxBtn.resolvedStyle.display == DisplayStyle.Flex);
        bool canShow = hasMesh && !texturesOpen && !otherSettingsOpen;

        // While minimized, the bar is hidden whenever the panel cannot show, and comes
        // back (following the viewport) once it can again.
        if (minimized && !canShow)
        {
            if (miniBar != null)
            {
                miniBar.SetVisible(false);
            }
        }
        else if (minimized)
        {
            if (miniBar != null && !miniBar.IsVisible())
            {
                miniBar.SetVisible(true);
            }
            if (miniBar != null)
            {
                miniBar.LayoutInto(viewportHost, appRoot);
            }
        }

        // The button is hidden while minimized even when it could show, because the mini bar's
        // maximize takes its place.
        openBtn.style.display = canShow && !minimized ? DisplayStyle.Flex : DisplayStyle.None;

        // Only the window is closed here; minimized is left as it is, so a minimized panel returns
        // as the bar rather than the window.
        if (!canShow && windowOpen)
        {
            SetWindowOpen(false);
        }

        // Polling the components every frame keeps each save button's enabled state current
        // without any callbacks from them.
        if (solidBtn != null)
        {
            solidBtn.SetEnabled(solidifier != null && solidifier.CanSolidify());
        }
        if (faceBtn != null)
        {
            faceBtn.SetEnabled(faceSaver != null && faceSaver.CanSaveFace());
        }
    }

    // Close this panel and go back to choosing a photo.
    private void StartOver()
    {
        if (photoMeshWindow == null)
        {
            Report("The Photo To Mesh window is not available.");
            return;
        }

        // This panel is closed first, then the Photo To Mesh window is opened.
        SetWindowOpen(false);
        photoMeshWindow.SetOpen(true);
    }

    // Reduce this window to the compact bar: close it, point the bar's slider at the
    // live height, re-read the accent, and place the bar over the viewport.
    private void Minimize()
    {
        if (miniBar == null)
        {
            return;
        }

        // The flag is set before closing the window, so from the next frame Update hides the open
        // button and manages the bar.
        minimized = true;
        SetWindowOpen(false);
        // Falls back to HeightDefault when the slider was never built, so the bar always receives
        // a value inside the range.
        miniBar.SetHeightWithoutNotify(heightSlider != null ? heightSlider.value : HeightDefault);
        miniBar.ApplyAccentBorder();
        miniBar.SetVisible(true);
        miniBar.LayoutInto(viewportHost, appRoot);
    }

    /// <summary>
    /// Hides the bar and reopens the window; SetWindowOpen then re-reads the mesh's displacement
    /// into both the slider and the bar.
    /// </summary>
    private void Maximize()
    {
        minimized = false;
        if (miniBar != null)
        {
            miniBar.SetVisible(false);
        }
        SetWindowOpen(true);
    }

    // The Auto checkbox: while on, PhotoPBR applies its last settings to every photo
    // mesh that is generated.
    private void ToggleAutoPbr()
    {
        if (autoPbr == null)
        {
            return;
        }

        // RefreshAutoButton runs straight after the toggle, so the icon, tint and label reflect
        // the new autoOn value.
        autoPbr.ToggleAuto();
        RefreshAutoButton();

        // Say so when nothing has been applied by hand yet, since the toggle changes
        // nothing until PhotoPBR has been run once.
        if (autoPbr.autoOn && !autoPbr.IsArmed())
        {
            Report("Auto is on, but PhotoPBR has not been applied yet - apply it once and Auto will repeat those settings.");
        }
    }

    /// <summary>
    /// Redraws the Auto button from autoPbr's state. Several callers invoke it: building the
    /// window, opening it, and toggling Auto.
    /// </summary>
    private void RefreshAutoButton()
    {
        if (autoBtn == null)
        {
            return;
        }

        if (autoPbr == null)
        {
            autoBtn.style.display = DisplayStyle.None;
            return;
        }

        autoBtn.style.display = DisplayStyle.Flex;
        // The tooltip depends on IsArmed, independently of autoOn, so an armed but switched-off
        // Auto still shows the "re-run" text.
        autoBtn.tooltip = autoPbr.IsArmed()
            ? "Re-run PhotoPBR with your last settings every time a photo mesh is generated"
            : "Apply PhotoPBR by hand once, then this repeats those settings on every new photo";

        if (theme == null)
        {
            theme = FindObjectOfType<UIThemeController>(true);
        }

        // The fixed fallback colour is used only when no theme controller exists anywhere in the
        // scene.
        Color accent = theme != null ? theme.GetAccentVivid() : new Color(1f, 0.55f, 0.15f, 1f);

        // Box and tick both follow the UI accent while on.
        if (checkEmptyTex == null)
        {
            // If a texture fails to load, the icon keeps whatever image it had, but the tint below
            // is still applied.
            checkEmptyTex = Resources.Load<Texture2D>("Icons/Checkbox/CheckboxIcon_Empty_64");
        }
        if (checkOnTex == null)
        {
            checkOnTex = Resources.Load<Texture2D>("Icons/Checkbox/CheckboxIcon_Check_64");
        }
        if (autoCheck != null)
        {
            Texture2D tex = autoPbr.autoOn ? checkOnTex : checkEmptyTex;
            if (tex != null)
            {
                autoCheck.style.backgroundImage = new StyleBackground(tex);
            }

            // Off is a light grey.
            autoCheck.style.unityBackgroundImageTintColor = autoPbr.autoOn
                ? accent
                : new Color(0.72f, 0.74f, 0.78f, 1f);
        }

        // The label is the accent while on and white while off.
        if (autoLabel != null)
        {
            autoLabel.style.color = autoPbr.autoOn ? accent : Color.white;
        }

        // When on, the button adds the accent class, an inline accent text colour and a 1-pixel
        // accent border on every side.
        if (autoPbr.autoOn)
        {
            autoBtn.AddToClassList("accent-vivid-fg");
            autoBtn.style.color = accent;
            autoBtn.style.borderTopWidth = 1;
            autoBtn.style.borderRightWidth = 1;
            autoBtn.style.borderBottomWidth = 1;
            autoBtn.style.borderLeftWidth = 1;
            if (theme != null)
            {
                theme.SetBorderColor(autoBtn, accent);
            }
            else
            {
                SetBorder(autoBtn, accent);
            }
        }
        else
        {
            // When off, the text colour is set inline to white rather than cleared, while the
            // border widths and colours are cleared back to the stylesheet.
            autoBtn.RemoveFromClassList("accent-vivid-fg");
            autoBtn.style.color = Color.white;
            autoBtn.style.borderTopWidth = StyleKeyword.Null;
            autoBtn.style.borderRightWidth = StyleKeyword.Null;
            autoBtn.style.borderBottomWidth = StyleKeyword.Null;
            autoBtn.style.borderLeftWidth = StyleKeyword.Null;
            autoBtn.style.borderTopColor = StyleKeyword.Null;
            autoBtn.style.borderRightColor = StyleKeyword.Null;
            autoBtn.style.borderBottomColor = StyleKeyword.Null;
            autoBtn.style.borderLeftColor = StyleKeyword.Null;
        }
    }

    // Toggles cutting the stretched triangles at depth edges. With a mesh on screen the
    // mesh is rebuilt at once; otherwise the setting applies to the next photo.
    private void ToggleCutStretched()
    {
        if (meshBuilder == null)
        {
            return;
        }

        // The builder's flag itself is the state; the button only mirrors it.
        bool on = !meshBuilder.cutStretchedTriangles;
        meshBuilder.cutStretchedTriangles = on;

        // Remembered between sessions.
        UserPreferences.SavePhotoMeshCutStretched(on);
        // This refresh runs before any rebuild, so on the no-mesh path the note describes the new
        // setting with the previous build's counts.
        RefreshCutStretchedButton();

        if (photoMeshWindow == null || !meshBuilder.HasMesh())
        {
            // Nothing is generated yet, so there is no mesh to rebuild. The new setting
            // simply applies to the next photo that comes in.
            Report(on
                ? "Stretched triangles will be cut from the next photo mesh."
                : "The next photo mesh will be built as one whole sheet.");
            return;
        }

        // Rebuilding also seeds the cut reference height with the slider value.
        RebuildFromSettings();
        // The second refresh picks up lastCutTriangles and lastTotalTriangles from the rebuild
        // that just ran.
        RefreshCutStretchedButton();
    }

    // Rebuild the current mesh with the current slider height.
    public void RebuildFromSettings()
    {
        RebuildFromSettings(true);
    }

    // Rebuild with the current slider height. seedCutReference also makes that height
    // the one the stretched strips are judged at.
    public void RebuildFromSettings(bool seedCutReference)
    {
        if (meshBuilder == null || photoMeshWindow == null)
        {
            return;
        }

        if (!meshBuilder.HasMesh())
        {
            return;
        }

        // The slider is the source of the height; HeightDefault is used only when the slider was
        // never built.
        float height = heightSlider != null ? heightSlider.value : HeightDefault;
        if (seedCutReference)
        {
            // Set before generation so the new build judges stretched strips at this height.
            meshBuilder.stretchCutReferenceHeight = height;
        }
        // After generating, the slider height is re-applied to the new mesh; the label is not
        // touched because the slider value has not changed.
        photoMeshWindow.GenerateWithCurrentSettings();
        ApplyHeight(height, false);
    }

    /// <summary>
    /// Redraws the cut toggle's tooltip, accent border and explanatory note from the builder's flag
    /// and its last triangle counts.
    /// </summary>
    private void RefreshCutStretchedButton()
    {
        if (cutStretchedBtn == null)
        {
            return;
        }

        if (theme == null)
        {
            theme = FindObjectOfType<UIThemeController>(true);
        }

        Color accent = theme != null ? theme.GetAccentVivid() : new Color(1f, 0.55f, 0.15f, 1f);
        // A missing builder reads as off.
        bool on = meshBuilder != null && meshBuilder.cutStretchedTriangles;
        cutStretchedBtn.tooltip = on
            ? "On: the smeared triangles at each depth edge are left out, so the mesh reads as cut-out paper flats. Rebuilds the mesh."
            : "Leave out the triangles that smear across a depth edge, turning the sheet into cut-out flats floating at different depths. Rebuilds the mesh.";

        if (on)
        {
            cutStretchedBtn.AddToClassList("accent-vivid-fg");
            cutStretchedBtn.style.color = accent;
            cutStretchedBtn.style.borderTopWidth = 1;
            cutStretchedBtn.style.borderRightWidth = 1;
            cutStretchedBtn.style.borderBottomWidth = 1;
            cutStretchedBtn.style.borderLeftWidth = 1;
            if (theme != null)
            {
                theme.SetBorderColor(cutStretchedBtn, accent);
            }
            else
            {
                SetBorder(cutStretchedBtn, accent);
            }
        }
        else
        {
            cutStretchedBtn.RemoveFromClassList("accent-vivid-fg");
            cutStretchedBtn.style.color = Color.white;
            cutStretchedBtn.style.borderTopWidth = StyleKeyword.Null;
            cutStretchedBtn.style.borderRightWidth = StyleKeyword.Null;
            cutStretchedBtn.style.borderBottomWidth = StyleKeyword.Null;
            cutStretchedBtn.style.borderLeftWidth = StyleKeyword.Null;
            cutStretchedBtn.style.borderTopColor = StyleKeyword.Null;
            cutStretchedBtn.style.borderRightColor = StyleKeyword.Null;
            cutStretchedBtn.style.borderBottomColor = StyleKeyword.Null;
            cutStretchedBtn.style.borderLeftColor = StyleKeyword.Null;
        }

        if (cutStretchedNote == null)
        {
            return;
        }

        if (!on)
        {
            cutStretchedNote.text = "The mesh is one continuous sheet, so depth edges come out stretched.";
        }
        else if (meshBuilder != null && meshBuilder.lastTotalTriangles > 0 && meshBuilder.lastCutTriangles > 0)
        {
            // For example, 1234 cut out of 20000 gives 100 × 1234 / 20000 = 6.17, which rounds to
            // 6%. The float multiply happens first, so the integer counts never divide as
            // integers.
            int pct = Mathf.RoundToInt(100f * meshBuilder.lastCutTriangles / meshBuilder.lastTotalTriangles);
            cutStretchedNote.text = "Cut " + meshBuilder.lastCutTriangles + " triangles (" + pct + "%). The holes are on purpose - painting through one lands on whatever is behind it.";
        }
        else
        {
            cutStretchedNote.text = "Nothing was steep enough to cut at this height. Raise Height and it will rebuild with more taken out.";
        }
    }

    /// <summary>
    /// Direction is -1 or +1 from the arrows; the mini bar's onStep arrives here too.
    /// </summary>
    private void StepFolder(int direction)
    {
        if (folderNavigator == null)
        {
            Report("Folder navigation is not available.");
            return;
        }

        // Seed the cut reference with the slider's current reading before the new
        // photo is loaded, so the next image is cut at the same height.
        float height = heightSlider != null ? heightSlider.value : HeightDefault;
        if (meshBuilder != null)
        {
            meshBuilder.stretchCutReferenceHeight = height;
        }

        // If stepping fails, the method returns without applying the height, but the reference set
        // above is already in place.
        if (!folderNavigator.Step(direction))
        {
            return;
        }

        // The same slider height is pushed onto the newly loaded mesh. The note is then refreshed
        // to show that mesh's cut counts.
        ApplyHeight(height, false);
        RefreshCutStretchedButton();
    }

    /// <summary>
    /// Closes this panel before showing PhotoPBR, so the two windows are never open together.
    /// </summary>
    private void OpenPhotoMaterial()
    {
        if (photoMaterialWindow == null)
        {
            Report("The PhotoPBR window is not available.");
            return;
        }

        SetWindowOpen(false);
        photoMaterialWindow.Show();

        // The photo this panel is generating the mesh from is carried over to PhotoPBR.
        string photoPath = photoMeshWindow != null ? photoMeshWindow.GetLoadedPhotoPath() : "";
        // The photo is passed over only when the path is non-empty and the file still exists on
        // disk; otherwise PhotoPBR opens without a new photo.
        if (!string.IsNullOrEmpty(photoPath) && File.Exists(photoPath))
        {
            photoMaterialWindow.LoadPhoto(photoPath);
        }
    }

    /// <summary>
    /// The single place where a height reaches the mesh, through meshBuilder.SetDepth. updateLabel
    /// is false for callers that write the label themselves or have not changed it.
    /// </summary>
    private void ApplyHeight(float value, bool updateLabel)
    {
        if (updateLabel && heightValue != null)
        {
            heightValue.text = value.ToString("F2");
        }

        if (meshBuilder != null)
        {
            meshBuilder.SetDepth(value);
        }
    }

    private void SaveFace()
    {
        if (faceSaver == null)
        {
            Report("Save Face is not available.");
            return;
        }

        // Pushes the slider's current height to the mesh first, so the saved face matches what the
        // slider shows. Unlike Save Solid, the window stays open.
        if (heightSlider != null)
        {
            ApplyHeight(heightSlider.value, false);
        }

        faceSaver.SaveFace();
    }

    private void ConvertToSolid()
    {
        if (solidifier == null)
        {
            Report("Save Solid is not available.");
            return;
        }

        // A cut mesh is several separate sheets floating at different depths, and the
        // back plate and rebake are built for one sheet. Refuse rather than produce that.
        if (meshBuilder != null && meshBuilder.cutStretchedTriangles)
        {
            Report("Save Solid needs a continuous surface. Turn off Cut Stretched Triangles first - the mesh will rebuild whole and can then be solidified. Save Face works as it is, holes and all.");
            return;
        }

        // As with Save Face, the mesh is brought to the slider height before saving.
        if (heightSlider != null)
        {
            ApplyHeight(heightSlider.value, false);
        }

        // Close the window before the save dialog opens.
        SetWindowOpen(false);

        solidifier.Solidify();
    }

    /// <summary>
    /// Reports only whether the full window is open; it returns false while the panel is minimized
    /// to the bar.
    /// </summary>
    public bool IsOpen()
    {
        return windowOpen;
    }

    private void ToggleWindow()
    {
        SetWindowOpen(!windowOpen);
    }

    /// <summary>
    /// The one place that opens or closes the window. On open it re-syncs the slider, the label,
    /// the bar and both toggle buttons from current state.
    /// </summary>
    private void SetWindowOpen(bool open)
    {
        // The flag is set even if the window was never built, so IsOpen and ToggleWindow stay
        // consistent.
        windowOpen = open;
        if (window != null)
        {
            window.style.display = open ? DisplayStyle.Flex : DisplayStyle.None;
            if (open)
            {
                ApplyWindowAccentBorder();
                // Recentres on every open until the user has dragged the window. wantCenter stays
                // set so the geometry callback can finish the job if sizes are not known yet.
                if (!userMoved)
                {
                    wantCenter = true;
                    CenterWindow();
                }
                window.BringToFront();

                if (meshBuilder != null && heightSlider != null)
                {
                    // Reads the mesh's real displacement without firing the callback, clamped into
                    // the slider range; a displacement of 1.4 shows as 1.00, and opening changes
                    // no depth.
                    heightSlider.SetValueWithoutNotify(Mathf.Clamp(meshBuilder.displacement, 0f, 1f));
                }

                if (heightSlider != null && heightValue != null)
                {
                    heightValue.text = heightSlider.value.ToString("F2");
                }

                if (miniBar != null && heightSlider != null)
                {
                    // Keeps the mini bar in step, so minimizing later starts the bar from the same
                    // height.
                    miniBar.SetHeightWithoutNotify(heightSlider.value);
                }

                RefreshAutoButton();
                RefreshCutStretchedButton();
            }
        }

        // Runs for both open and close, so the open button's accent highlight always matches
        // windowOpen.
        SetButtonActive(open);
    }

    /// <summary>
    /// Places the window in the middle of appRoot using the laid-out sizes. wantCenter is cleared
    /// only after a successful placement.
    /// </summary>
    private void CenterWindow()
    {
        if (window == null || appRoot == null)
        {
            return;
        }

        float windowW = window.layout.width;
        float windowH = window.layout.height;
        float rootW = appRoot.contentRect.width;
        float rootH = appRoot.contentRect.height;
        // Before the first layout pass the sizes are NaN or near zero. Returning here leaves
        // wantCenter set so the GeometryChangedEvent callback tries again.
        if (float.IsNaN(windowW) || float.IsNaN(windowH) || windowW <= 1f || windowH <= 1f || rootW <= 1f || rootH <= 1f)
        {
            return;
        }

        // Example: a 1920 × 1080 root and a 300 × 500 window give left 810 and top 290. A window
        // larger than the root is pinned at 0 rather than pushed off the top-left.
        window.style.left = Mathf.Max(0f, (rootW - windowW) * 0.5f);
        window.style.top = Mathf.Max(0f, (rootH - windowH) * 0.5f);
        wantCenter = false;
    }

    /// <summary>
    /// Starts a header drag; only one pointer can drag at a time.
    /// </summary>
    private void OnHeaderDown(PointerDownEvent evt)
    {
        // Presses that land on the close or minimize button, or anything inside them, are left for
        // the button to handle.
        if (IsChromeButton(evt.target as VisualElement))
        {
            return;
        }

        dragging = true;
        dragPointerId = evt.pointerId;
        // Any drag, even one that moves nothing, disables automatic centring from now on and
        // cancels a pending one.
        userMoved = true;
        wantCenter = false;
        // Capturing the pointer keeps move and up events coming to the header even when the
        // pointer leaves it during a fast drag.
        PointerCaptureHelper.CapturePointer(header, evt.pointerId);
        evt.StopPropagation();
    }

    private void OnHeaderMove(PointerMoveEvent evt)
    {
        if (!dragging || evt.pointerId != dragPointerId)
        {
            return;
        }

        // Moves by the pointer's per-event delta, so the window keeps its offset from the grab
        // point.
        MoveWindowBy(evt.deltaPosition.x, evt.deltaPosition.y);
        evt.StopPropagation();
    }

    private void OnHeaderUp(PointerUpEvent evt)
    {
        if (!dragging || evt.pointerId != dragPointerId)
        {
            return;
        }

        dragging = false;
        dragPointerId = -1;
        // Releases only when the header still holds the capture for this pointer.
        if (PointerCaptureHelper.HasPointerCapture(header, evt.pointerId))
        {
            PointerCaptureHelper.ReleasePointer(header, evt.pointerId);
        }
        evt.StopPropagation();
    }

    /// <summary>
    /// Walks up from the event target until it reaches the header. A Button anywhere on that path
    /// counts as window chrome; the header itself and the title do not.
    /// </summary>
    private bool IsChromeButton(VisualElement e)
    {
        while (e != null && e != header)
        {
            if (e is Button)
            {
                return true;
            }
            e = e.parent;
        }
        return false;
    }

    /// <summary>
    /// Moves the window by a delta and keeps it fully inside appRoot's content rect.
    /// </summary>
    private void MoveWindowBy(float dx, float dy)
    {
        if (window == null || appRoot == null)
        {
            return;
        }

        float x = window.resolvedStyle.left;
        float y = window.resolvedStyle.top;

        // An unset left or top resolves to NaN, so the laid-out position is used instead.
        if (float.IsNaN(x))
        {
            x = window.layout.x;
        }

        if (float.IsNaN(y))
        {
            y = window.layout.y;
        }

        x += dx;
        y += dy;

        // Example: a root 1280 wide and a window 300 wide give maxX 980, so x = 1000 becomes 980.
        // A window wider than the root gets maxX 0 and is pinned to the left edge.
        float maxX = Mathf.Max(0f, appRoot.contentRect.width - window.layout.width);
        float maxY = Mathf.Max(0f, appRoot.contentRect.height - window.layout.height);
        window.style.left = Mathf.Clamp(x, 0f, maxX);
        window.style.top = Mathf.Clamp(y, 0f, maxY);
    }

    /// <summary>
    /// Gives the window an accent-coloured border each time it opens, so it follows the current
    /// theme accent.
    /// </summary>
    private void ApplyWindowAccentBorder()
    {
        if (window == null)
        {
            return;
        }

        if (theme == null)
        {
            theme = FindObjectOfType<UIThemeController>(true);
        }

        Color accent = theme != null ? theme.GetAccentVivid() : new Color(1f, 0.55f, 0.15f, 1f);
        if (theme != null)
        {
            theme.SetBorderColor(window, accent);
        }
        else
        {
            SetBorder(window, accent);
        }
    }

    /// <summary>
    /// Highlights the open button while the window is open and restores its stylesheet look when
    /// closed.
    /// </summary>
    private void SetButtonActive(bool on)
    {
        if (openBtn == null)
        {
            return;
        }

        if (theme == null)
        {
            theme = FindObjectOfType<UIThemeController>(true);
        }

        Color accent = theme != null ? theme.GetAccentVivid() : new Color(1f, 0.55f, 0.15f, 1f);

        if (on)
        {
            openBtn.AddToClassList("accent-vivid-fg");
            openBtn.style.color = accent;
            openBtn.style.borderTopWidth = 1f;
            openBtn.style.borderRightWidth = 1f;
            openBtn.style.borderBottomWidth = 1f;
            openBtn.style.borderLeftWidth = 1f;
            if (theme != null)
            {
                theme.SetBorderColor(openBtn, accent);
            }
            else
            {
                SetBorder(openBtn, accent);
            }
        }
        else
        {
            // StyleKeyword.Null clears the inline styles so the button falls back to
            // its class styles rather than guessing the original widths and colours.
            openBtn.RemoveFromClassList("accent-vivid-fg");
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

    /// <summary>
    /// Sets only the four border colours; callers set the border widths themselves when they need
    /// them.
    /// </summary>
    private static void SetBorder(VisualElement e, Color c)
    {
        e.style.borderTopColor = c;
        e.style.borderRightColor = c;
        e.style.borderBottomColor = c;
        e.style.borderLeftColor = c;
    }

    /// <summary>
    /// Every message goes to the Unity log as a warning with a fixed prefix, and also to the status
    /// bar when one is assigned.
    /// </summary>
    private void Report(string message)
    {
        Debug.LogWarning("[PhotoMeshSettings] " + message);
        if (statusBar != null)
        {
            statusBar.SetStatus(message);
        }
    }
}
