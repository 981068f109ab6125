/*
 * Keeps the FILE section of the panel in step with the importer's current file path. When there is
 * a file it shows an info row with the name and full path, puts a shortened name in the section
 * title and enables the open-folder and info buttons; otherwise it shows the empty label.
 * Initialize looks up the elements, wires the buttons, subscribes Refresh to the app state-change
 * and model-loaded events, then refreshes once. OnDestroy removes those subscriptions.
 */
using System.IO;
using UnityEngine;
using UnityEngine.UIElements;

public class MeshFileSectionController : MonoBehaviour
{
    public AppManager appManager;
    public ModelImporter modelImporter;
    public FileInfoWindowController fileInfoWindow;
    public int headerNameMaxChars = 22;

    private CollapsibleSection fileSection;
    private VisualElement infoRow;
    private Label emptyLabel;
    private Label pathLabel;
    private Button openFolderBtn;
    private Button showInfoBtn;

    public void Initialize(UIDocument doc)
    {
        // The app manager's importer is used only when none was assigned directly.
        if (modelImporter == null && appManager != null)
            modelImporter = appManager.modelImporter;

        VisualElement root = doc.rootVisualElement;

        fileSection = root.Q<CollapsibleSection>("section-file");
        infoRow = root.Q<VisualElement>("file-info-row");
        emptyLabel = root.Q<Label>("file-empty");
        pathLabel = root.Q<Label>("file-path-label");
        openFolderBtn = root.Q<Button>("file-openfolder-btn");
        if (openFolderBtn != null)
        {
            SetFolderGlyph(openFolderBtn);
            openFolderBtn.clicked += OnOpenFolder;
        }

        showInfoBtn = root.Q<Button>("file-showinfo-btn");
        if (showInfoBtn != null)
            showInfoBtn.clicked += () => { if (fileInfoWindow != null) fileInfoWindow.Open(); };

        if (appManager != null)
            appManager.OnStateChanged += HandleStateChanged;
        if (modelImporter != null)
            modelImporter.OnModelLoaded += HandleModelLoaded;

        // Runs once now so a file loaded before these subscriptions is still shown.
        Refresh();
    }

    private void OnDestroy()
    {
        if (appManager != null)
            appManager.OnStateChanged -= HandleStateChanged;
        if (modelImporter != null)
            modelImporter.OnModelLoaded -= HandleModelLoaded;
    }

    private void SetFolderGlyph(Button btn)
    {
        if (btn == null) return;
        btn.text = string.Empty;
        var glyph = new VisualElement();
        glyph.AddToClassList("file-folder-glyph");
        glyph.pickingMode = PickingMode.Ignore;
        // Unlike the text, the glyph is added even when the texture is missing, leaving an icon
        // element with no image.
        var tex = Resources.Load<Texture2D>("Icons/folder");
        if (tex != null) glyph.style.backgroundImage = new StyleBackground(tex);
        btn.Add(glyph);
    }

    private void HandleModelLoaded(GameObject model) => Refresh();
    private void HandleStateChanged(AppManager.AppState state) => Refresh();

    private void Refresh()
    {
        // A null or empty path counts as no file.
        string path = modelImporter != null ? modelImporter.currentFilePath : "";
        bool hasFile = !string.IsNullOrEmpty(path);

        if (infoRow != null) infoRow.style.display = hasFile ? DisplayStyle.Flex : DisplayStyle.None;
        if (emptyLabel != null) emptyLabel.style.display = hasFile ? DisplayStyle.None : DisplayStyle.Flex;

        if (hasFile && pathLabel != null)
            pathLabel.text = System.IO.Path.GetFileName(path) + "\n" + path;

        if (fileSection != null)
            fileSection.Title = hasFile ? "FILE: " + ShortName(path) : "FILE";

        if (openFolderBtn != null) openFolderBtn.SetEnabled(hasFile);
        if (showInfoBtn != null) showInfoBtn.style.display = (hasFile && fileInfoWindow != null) ? DisplayStyle.Flex : DisplayStyle.None;
    }

    private string ShortName(string path)
    {
        string name = Path.GetFileName(path);
        if (string.IsNullOrEmpty(name)) return "";
        // Example with 22: a 30-character name keeps its first 19 characters plus "...", 22 in
        // all; limits below 4 are raised to 4 so at least one character precedes the ellipsis.
        int max = headerNameMaxChars;
        if (max < 4) max = 4;
        if (name.Length <= max) return name;
        return name.Substring(0, max - 3) + "...";
    }

    private void OnOpenFolder()
    {
        // Passes an empty string when no importer is set; Refresh already disables this button
        // when there is no file.
        RevealInFileBrowser.Show(modelImporter != null ? modelImporter.currentFilePath : "");
    }
}
