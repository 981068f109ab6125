/*
 * Drives a flyout of three mutually exclusive sub-tools: the camera (face tool), layers (focus
 * mesh) and bottom pick. Opening the flyout shows the bar, raises the blocker's group flag and
 * arms the camera tool. Closing it lowers the flag, disarms whichever tool is armed and hides the
 * face tool's reset. A button click disarms every tool and re-arms its own tool only if that tool
 * was off, so a second click turns it off. Update copies each tool's armed flag onto its button
 * every frame.
 */
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Bottom-right flyout for the focus / camera tool.
/// </summary>
public class FocusToolbarController : MonoBehaviour
{
    public FaceToolController faceTool;
    public FocusMeshToolController focusMeshTool;
    public PickBottomToolController pickBottomTool;
    public PaintInputBlocker paintInputBlocker;

    private VisualElement bar;
    private Button cameraBtn;
    private Button layersBtn;
    private Button bottomBtn;
    private const string ActiveClass = "focus-fly-btn-active";
    /// <summary>
    /// Guards SetActive, so repeated calls with the same value do nothing.
    /// </summary>
    public bool flyoutActive;

    public void Initialize(UIDocument doc)
    {
        if (doc == null || doc.rootVisualElement == null) return;
        VisualElement root = doc.rootVisualElement;
        bar = root.Q("focus-tool-bar");
        cameraBtn = root.Q<Button>("focus-fly-camera");
        layersBtn = root.Q<Button>("focus-fly-layers");
        bottomBtn = root.Q<Button>("focus-fly-bottom");

        // Glyph squares, not letters.
        SetGlyph(cameraBtn, "camera");
        SetGlyph(layersBtn, "stack");
        SetGlyph(bottomBtn, "pickbottom");

        if (cameraBtn != null) cameraBtn.clicked += OnCamera;
        if (layersBtn != null) layersBtn.clicked += OnLayers;
        if (bottomBtn != null) bottomBtn.clicked += OnBottom;

        // The bar starts hidden with flyoutActive false, so the first SetActive(true) takes
        // effect.
        ShowBar(false);
    }

    public void SetActive(bool on)
    {
        if (on == flyoutActive) return;
        flyoutActive = on;
        ShowBar(on);
        // Held true for the whole open flyout, including the gaps between tool switches, so a click
        // at the Camera / Layers / Bottom buttons (or the empty bar around them) cannot paint through.
        if (paintInputBlocker != null) paintInputBlocker.focusToolGroupActive = on;

        if (on)
        {
            ArmDefault();
        }
        else
        {
            DisarmAll();
            if (faceTool != null) faceTool.HideReset();
        }
    }

    /// <summary>Camera is the entry point of the group - it is what the chrome item opens into.</summary>
    public void ArmDefault()
    {
        // With no face tool assigned, this returns before DisarmAll and leaves any armed tool as
        // it is.
        if (faceTool == null) return;
        DisarmAll();
        faceTool.Arm();
    }

    private void OnCamera()
    {
        if (faceTool == null) return;
        // The state is captured before DisarmAll clears it. If the camera was armed, a click
        // leaves every tool off; if it was off, the click leaves only the camera armed.
        bool was = faceTool.faceToolActive;
        DisarmAll();
        if (!was) faceTool.Arm();
    }

    private void OnLayers()
    {
        if (focusMeshTool == null) return;
        bool was = focusMeshTool.focusToolActive;
        DisarmAll();
        if (!was) focusMeshTool.Arm();
    }

    private void OnBottom()
    {
        if (pickBottomTool == null) return;
        bool was = pickBottomTool.pickBottomActive;
        DisarmAll();
        if (!was) pickBottomTool.Arm();
    }

    /// <summary>
    /// Only armed tools are disarmed, so an idle tool's Disarm cannot undo state set by the armed
    /// one. The focus tool's Disarm, for example, resets the cursor and its blocker flag.
    /// </summary>
    private void DisarmAll()
    {
        if (faceTool != null && faceTool.faceToolActive) faceTool.Disarm();
        if (focusMeshTool != null && focusMeshTool.focusToolActive) focusMeshTool.Disarm();
        if (pickBottomTool != null && pickBottomTool.pickBottomActive) pickBottomTool.Disarm();
    }

    private void Update()
    {
        // A sub-tool can disarm itself after a successful pick (focus, pick-bottom); reflect that.
        Reflect(cameraBtn, faceTool != null && faceTool.faceToolActive);
        Reflect(layersBtn, focusMeshTool != null && focusMeshTool.focusToolActive);
        Reflect(bottomBtn, pickBottomTool != null && pickBottomTool.pickBottomActive);
    }

    private static void Reflect(Button btn, bool armed)
    {
        if (btn == null) return;
        // Checking first means the class list changes only when the armed state flips, not every
        // frame.
        bool has = btn.ClassListContains(ActiveClass);
        if (armed && !has) btn.AddToClassList(ActiveClass);
        else if (!armed && has) btn.RemoveFromClassList(ActiveClass);
    }

    private void ShowBar(bool show)
    {
        if (bar == null) return;
        bar.style.display = show ? DisplayStyle.Flex : DisplayStyle.None;
    }

    private void SetGlyph(Button btn, string iconName)
    {
        if (btn == null) return;
        // The text is cleared so only the icon shows. Picking is ignored so that clicks on the
        // glyph reach the button. A missing icon leaves an empty glyph element.
        btn.text = string.Empty;
        var glyph = new VisualElement();
        glyph.AddToClassList("btn-glyph");
        glyph.pickingMode = PickingMode.Ignore;
        // Loaded from Resources/Icons/ followed by the icon name.
        Texture2D tex = Resources.Load<Texture2D>("Icons/" + iconName);
        if (tex != null) glyph.style.backgroundImage = new StyleBackground(tex);
        btn.Add(glyph);
    }
}
