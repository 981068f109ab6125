/*
 * Turns the toolbar's file buttons into 32-pixel icon buttons with tooltips, adds its own New and
 * Export buttons, and rearranges them with two thin dividers inside the import button's parent.
 * Initialize must run once the UI document is loaded. It stores references to the file buttons and
 * sets built; after that, SetFileButtonsHidden, ApplyHidden and the per-frame check in Update show
 * or hide them as one set. Click handlers route to whichever window or controller is assigned,
 * with a fallback when one is missing.
 */
using UnityEngine;
using UnityEngine.UIElements;

public class TopToolbarIcons : MonoBehaviour
{
    public MeshPanelController meshPanel;
    public ProjectsPanelController projectsPanel;
    public AppManager appManager;
    public PaintEngine paintEngine;
    public ExportWindowController exportWindow;
    public NewProjectWindowController newProjectWindow;
    public ExportWindow exportPlanWindow;
    public ImportWindow importWindow;
    public ProjectSaveButton projectSaveButton;

    /// <summary>
    /// When true, New, Open, Import, Export, the divider between them and the save button are
    /// hidden.
    /// </summary>
    public bool hideFileButtons;

    private VisualElement newBtnRef;
    private VisualElement openBtnRef;
    private VisualElement dividerRef;
    private VisualElement importBtnRef;
    private VisualElement exportBtnRef;

    /// <summary>
    /// Set only at the end of a successful Initialize. Until then ApplyHidden and Update do
    /// nothing, and a flag set earlier is applied once the buttons are built.
    /// </summary>
    private bool built;

    public void Initialize(UIDocument doc)
    {
        if (doc == null) return;
        VisualElement root = doc.rootVisualElement;
        Button importBtn = root.Q<Button>("mesh-btn");
        Button openBtn = root.Q<Button>("projects-btn");
        Button saveBtn = root.Q<Button>("project-save-btn");
        // Without both existing buttons there is no group to build into, so nothing changes and
        // built stays false.
        if (importBtn == null || openBtn == null) return;
        VisualElement fileGroup = importBtn.parent;
        if (fileGroup == null) return;

        Iconize(importBtn, "Icons/import", "Import... - everything JalnoNor can read: models, images, brushes, materials, HDRIs, fonts.");
        // Assigning a new Clickable replaces the button's click handling. It is replaced only when
        // an import window is assigned.
        if (importWindow != null) importBtn.clickable = new Clickable(OnImport);
        Iconize(openBtn, "Icons/ProjectIcon", "Open Project... - open the projects window to load or manage saved projects.");

        // The tutorial steps look up these names, so renaming them makes those steps unshowable.
        var newBtn = new Button(OnNew); newBtn.name = "tb-new-btn"; newBtn.AddToClassList("tbtn"); newBtn.AddToClassList("tbtn-edged");
        Iconize(newBtn, "Icons/new", "New Project... - start fresh: blank project, import files, or pick a starter object.");
        var exportBtn = new Button(OnExport); exportBtn.name = "tb-export-btn"; exportBtn.AddToClassList("tbtn"); exportBtn.AddToClassList("tbtn-edged");
        Iconize(exportBtn, "Icons/export", "Export... - mesh, textures, naming and destination in one window. It lists the files it will write before writing them.");

        Button library = root.Q<Button>("library-btn");
        Iconize(library, "Icons/Library", "Personal Library - the paints, colors, textures, brushes and reference images you keep across every project.");

        VisualElement fileDivider = BuildDivider();
        VisualElement importDivider = BuildDivider();

        // Adding an element that is already a child moves it to the end, so adding each entry in
        // turn leaves the group in this order. Entries not found in the document are null and
        // skipped. Only fileDivider is kept for hiding, so importDivider always stays visible.
        VisualElement[] order = { library, importDivider, newBtn, openBtn, saveBtn, fileDivider, importBtn, exportBtn };
        for (int i = 0; i < order.Length; i++) if (order[i] != null) fileGroup.Add(order[i]);

        newBtnRef = newBtn; openBtnRef = openBtn; dividerRef = fileDivider; importBtnRef = importBtn; exportBtnRef = exportBtn;
        built = true;
        ApplyHidden();
    }

    public void SetFileButtonsHidden(bool value) { hideFileButtons = value; ApplyHidden(); }

    private void ApplyHidden()
    {
        if (!built) return;
        DisplayStyle d = hideFileButtons ? DisplayStyle.None : DisplayStyle.Flex;
        SetDisplay(newBtnRef, d); SetDisplay(openBtnRef, d); SetDisplay(dividerRef, d);
        SetDisplay(importBtnRef, d); SetDisplay(exportBtnRef, d);
        if (projectSaveButton != null) projectSaveButton.SetHidden(hideFileButtons);
    }

    private static void SetDisplay(VisualElement e, DisplayStyle d) { if (e != null) e.style.display = d; }

    private void Update()
    {
        if (!built || newBtnRef == null) return;
        // Uses the New button as a probe. If its display no longer matches the flag, for example
        // Flex while hidden, the whole set is re-applied.
        if ((newBtnRef.style.display.value == DisplayStyle.Flex) == hideFileButtons) ApplyHidden();
    }

    /// <summary>
    /// Both dividers share this name. Each is a 1x22 pixel line at 16% white that ignores the
    /// pointer, so clicks reach what lies beneath.
    /// </summary>
    private VisualElement BuildDivider()
    {
        return new VisualElement
        {
            name = "tb-file-divider", pickingMode = PickingMode.Ignore,
            style =
            {
                width = 1f, height = 22f, marginLeft = 5f, marginRight = 5f,
                alignSelf = Align.Center, flexShrink = 0,
                backgroundColor = new Color(1f, 1f, 1f, 0.16f)
            }
        };
    }

    private void Iconize(Button btn, string iconResource, string tooltip)
    {
        if (btn == null) return;
        btn.text = string.Empty;
        btn.tooltip = tooltip;
        // Tight square frame: kill the inherited text padding/margins so nothing is left behind.
        btn.style.paddingLeft = 0f; btn.style.paddingRight = 0f; btn.style.paddingTop = 0f; btn.style.paddingBottom = 0f;
        btn.style.width = 32f; btn.style.height = 32f;

        // Reuses an existing glyph child, so calling this twice on one button does not stack a
        // second icon.
        VisualElement glyph = btn.Q<VisualElement>(null, "btn-glyph");
        if (glyph == null)
        {
            glyph = new VisualElement();
            glyph.AddToClassList("btn-glyph");
            glyph.pickingMode = PickingMode.Ignore;
            btn.Add(glyph);
        }
        glyph.style.width = Length.Percent(100f);
        glyph.style.height = Length.Percent(100f);
        glyph.style.marginLeft = 0f; glyph.style.marginRight = 0f; glyph.style.marginTop = 0f; glyph.style.marginBottom = 0f;

        // If the texture is not found in Resources, the glyph gets no image and the button shows
        // blank apart from its tooltip.
        Texture2D tex = Resources.Load<Texture2D>(iconResource);
        if (tex != null) glyph.style.backgroundImage = new StyleBackground(tex);
    }

    private void OnImport()
    {
        if (importWindow != null) importWindow.Toggle();
    }

    /// <summary>
    /// The export plan window is preferred. The direct export runs only when no plan window is
    /// assigned.
    /// </summary>
    private void OnExport()
    {
        if (exportPlanWindow != null) exportPlanWindow.Open();
        else if (exportWindow != null) exportWindow.Export();
    }

    private void OnNew()
    {
        if (newProjectWindow != null)
        {
            newProjectWindow.Toggle();
            return;
        }
        // Without a new-project window, New clears the scene. It goes through the mesh panel when
        // the paint engine has something to undo, and otherwise through the app manager.
        if (paintEngine != null && paintEngine.CanUndo() && meshPanel != null) meshPanel.ClearFromMenu();
        else if (appManager != null) appManager.ClearScene();
    }
}
