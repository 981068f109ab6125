/*
 * Builds the current-project block of the projects panel and keeps it in step with the project
 * manager. Build adds a name label, a path label, a row with Save and Save As buttons, and a
 * divider under the given parent, then calls Refresh. The two buttons pass their clicks on to the
 * owning panel. Refresh reads the manager's current project name and file path and sets the labels
 * and buttons from them. Close drops every reference, after which Refresh and both click handlers
 * do nothing.
 */
using UnityEngine;
using UnityEngine.UIElements;

// The "current project" block at the top of the projects panel: name, file
// path, and Save / Save As buttons.
public class ProjectsPanelCurrentSection
{
    private static readonly Color NameText = new Color(0.902f, 0.914f, 0.937f, 1f);
    private static readonly Color DimText = new Color(0.541f, 0.569f, 0.627f, 1f);
    private static readonly Color LineColor = new Color(0.208f, 0.231f, 0.271f, 1f);

    private ProjectsPanelController panel;
    private ProjectManager projectManager;
    private Label nameLabel;
    private Label pathLabel;
    private VisualElement saveRow;
    private Button saveBtn;
    private Button saveAsBtn;

    public void Build(VisualElement parent, ProjectsPanelController owner, ProjectManager manager, VisualElement appRootElement)
    {
        panel = owner;
        projectManager = manager;
        // With no parent nothing is built and nameLabel stays null, so any later Refresh returns
        // at once.
        if (parent == null) return;

        nameLabel = new Label("Untitled Project");
        nameLabel.style.color = NameText;
        nameLabel.style.fontSize = 15f;
        nameLabel.style.unityFontStyleAndWeight = FontStyle.Bold;
        nameLabel.style.whiteSpace = WhiteSpace.Normal;
        parent.Add(nameLabel);

        pathLabel = new Label("Not Saved");
        pathLabel.AddToClassList("modal-message");
        pathLabel.style.color = DimText;
        pathLabel.style.marginTop = 2f;
        pathLabel.style.marginBottom = 0f;
        pathLabel.style.whiteSpace = WhiteSpace.Normal;
        parent.Add(pathLabel);

        saveRow = new VisualElement();
        saveRow.style.flexDirection = FlexDirection.Row;
        saveRow.style.alignItems = Align.Center;
        saveRow.style.justifyContent = Justify.FlexEnd;
        saveRow.style.marginTop = 10f;
        parent.Add(saveRow);

        // The Save button's text and tooltip are left unset here, because Refresh sets them from
        // whether a file path exists.
        saveBtn = new Button();
        saveBtn.AddToClassList("modal-btn");
        saveBtn.style.marginRight = 0f;
        saveBtn.clicked += OnSaveClicked;
        saveRow.Add(saveBtn);

        saveAsBtn = new Button();
        saveAsBtn.text = "Save As...";
        saveAsBtn.AddToClassList("modal-btn");
        saveAsBtn.style.marginRight = 0f;
        saveAsBtn.tooltip = "Save this project to a new file";
        saveAsBtn.clicked += OnSaveAsClicked;
        saveRow.Add(saveAsBtn);

        VisualElement divider = new VisualElement();
        divider.style.height = 1f;
        divider.style.backgroundColor = LineColor;
        divider.style.marginTop = 16f;
        divider.style.marginBottom = 14f;
        // The negative side margins let the divider reach 4 px past the parent's content on each
        // side.
        divider.style.marginLeft = -4f;
        divider.style.marginRight = -4f;
        parent.Add(divider);

        Refresh();
    }

    public void Refresh()
    {
        // Covers calls made before Build created the labels or after Close cleared them.
        if (nameLabel == null) return;
        // A missing manager reads as an unsaved, untitled project, since both strings are empty.
        string projectName = projectManager == null ? "" : projectManager.currentProjectName;
        string filePath = projectManager == null ? "" : projectManager.currentProjectFilePath;
        nameLabel.text = string.IsNullOrEmpty(projectName) ? "Untitled Project" : projectName;

        bool hasPath = !string.IsNullOrEmpty(filePath);
        pathLabel.text = hasPath ? filePath : "Not Saved";
        pathLabel.tooltip = hasPath ? filePath : "";

        if (saveBtn != null)
        {
            saveBtn.text = hasPath ? "Save" : "Save...";
            saveBtn.tooltip = hasPath ? "Save this project" : "Save this project to a file";
            // The 8 px gap only separates Save from a visible Save As. When Save As is hidden the
            // margin is zero, so Save sits flush right.
            saveBtn.style.marginRight = hasPath ? 8f : 0f;
        }
        if (saveAsBtn != null)
        {
            // Save As shows only once the project has a file path. An unsaved project gets only
            // the "Save..." button.
            saveAsBtn.style.display = hasPath ? DisplayStyle.Flex : DisplayStyle.None;
        }
    }

    public void Close()
    {
        panel = null;
        projectManager = null;
        nameLabel = null;
        pathLabel = null;
        saveRow = null;
        saveBtn = null;
        saveAsBtn = null;
    }

    private void OnSaveClicked()
    {
        if (panel != null) panel.SaveCurrentOrOpen();
    }

    private void OnSaveAsClicked()
    {
        if (panel != null) panel.SaveAs();
    }
}
