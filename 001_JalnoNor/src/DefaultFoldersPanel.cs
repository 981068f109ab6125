using System;
using System.IO;
using UnityEngine;
using UnityEngine.UIElements;

/// User Preferences page's default folders block: a shared Content Directory row above the five
/// purposed rows (model imports, texture imports, model exports, texture exports, projects), each
/// showing its own saved folder and noting an override whenever a recognised Content Directory is
/// set above. The five rows are identical in structure, so the row loops share a single set of
/// element tables indexed by the row constants rather than five parallel copies of the same field
/// declarations. The content row classifies the chosen directory by structure (ContentTreeRules)
/// and shows what it resolved to; nothing about it changes the five per-purpose preferences,
/// which stay the real storage.
public class DefaultFoldersPanel : MonoBehaviour {
	/// Stable row indices into the element tables below.
	public const int RowModels = 0;
	public const int RowTextures = 1;
	public const int RowExportModels = 2;
	public const int RowExportTextures = 3;
	public const int RowProjects = 4;
	public const int RowCount = 5;

	public Button contentSetBtn, contentClearBtn;
	public Button[] setButtons = new Button[RowCount], clearButtons = new Button[RowCount];
	public Label contentPathLabel, contentKindLabel;
	public Label[] pathLabels = new Label[RowCount], overrideLabels = new Label[RowCount];

	public void Initialize(UIDocument doc) {
		if (doc == null) return;
		VisualElement root = doc.rootVisualElement;
		BindRow(root, RowModels, "models-folder");
		BindRow(root, RowTextures, "textures-folder");
		BindRow(root, RowExportModels, "export-models-folder");
		BindRow(root, RowExportTextures, "export-textures-folder");
		BindRow(root, RowProjects, "projects-folder");
		contentSetBtn = root.Q<Button>("content-dir-set-btn");
		contentClearBtn = root.Q<Button>("content-dir-clear-btn");
		contentPathLabel = root.Q<Label>("content-dir-path");
		contentKindLabel = root.Q<Label>("content-dir-kind");
		if (contentSetBtn != null) contentSetBtn.clicked += OnPickContentDirectory;
		if (contentClearBtn != null) contentClearBtn.clicked += OnClearContentDirectory;
		// Only the two import rows are migrated; this runs before RefreshAll so the labels show
		// the converted folder.
		MigrateFilePrefToFolder(RowModels);
		MigrateFilePrefToFolder(RowTextures);
		RefreshAll();
	}

	/// Caches one row's element references under its index and wires its two buttons by capturing
	/// the index in a lambda so both the native dialogs and the preference reads know which row the
	/// click belongs to.
	public void BindRow(VisualElement root, int row, string prefix) {
		if (root == null || row < 0 || row >= RowCount) return;
		setButtons[row] = root.Q<Button>(prefix + "-set-btn");
		clearButtons[row] = root.Q<Button>(prefix + "-clear-btn");
		pathLabels[row] = root.Q<Label>(prefix + "-path");
		overrideLabels[row] = root.Q<Label>(prefix + "-override");
		// Copying the row into a local gives each lambda its own fixed index.
		int captured = row;
		if (setButtons[row] != null) setButtons[row].clicked += () => OnPickFolder(captured);
		if (clearButtons[row] != null) clearButtons[row].clicked += () => OnClearFolder(captured);
	}

	public void OnPickFolder(int row) {
		string path = PickFolder("Choose " + RowTitle(row), GetSavedFolder(row));
		// A null path means the dialog was cancelled, and the saved folder stays unchanged.
		if (path == null) return;
		SetSavedFolder(row, path);
		RefreshAll();
	}

	public void OnClearFolder(int row) {
		// Clearing stores an empty string, which the path label shows as "Not set".
		SetSavedFolder(row, "");
		RefreshAll();
	}

	/// Choosing or clearing the Content Directory touches only that one preference; every row's
	/// override note then recomputes on the RefreshAll below.
	public void OnPickContentDirectory() {
		string path = PickFolder("Choose Default Content Directory", UserPreferences.GetContentDirectory());
		if (path == null) return;
		UserPreferences.SaveContentDirectory(path);
		RefreshAll();
	}

	public void OnClearContentDirectory() {
		UserPreferences.SaveContentDirectory("");
		RefreshAll();
	}

	public string PickFolder(string title, string startDir) {
		return ModernFolderPicker.PickFolder(title, startDir);
	}

	public void RefreshAll() {
		RefreshContentRow();
		// Computed once per refresh rather than per row, since each check classifies the directory
		// again.
		bool contentActive = ContentDirectoryActive();
		for (int row = 0; row < RowCount; row++) {
			SetPathLabel(pathLabels[row], GetSavedFolder(row));
			ShowOverrideNote(row, contentActive);
		}
	}

	/// Shows what the chosen content directory resolved to, or hides the kind line again when
	/// nothing is set. Classification is redone on every refresh.
	public void RefreshContentRow() {
		string saved = UserPreferences.GetContentDirectory();
		SetPathLabel(contentPathLabel, saved);
		if (contentKindLabel == null) return;
		if (string.IsNullOrEmpty(saved)) {
			contentKindLabel.style.display = DisplayStyle.None;
			return;
		}
		contentKindLabel.style.display = DisplayStyle.Flex;
		ContentTreeKind kind = ContentTreeRules.KindAt(saved);
		if (kind == ContentTreeKind.Unknown) {
			contentKindLabel.text = "Not recognised as a content directory, so it is being "
				+ "ignored. Expected a LightWave tree (Objects, Images, Scenes), a 3ds Max tree "
				+ "(scenes, sceneassets), a Maya project (workspace.mel) or a Modo project "
				+ "(.luxproject).";
			return;
		}
		string models = Leaf(ContentTreeRules.Subfolder(saved, kind, FolderPurpose.ImportModel));
		string exports = Leaf(ContentTreeRules.Subfolder(saved, kind, FolderPurpose.ExportModel));
		// Shows one name when import and export model folders share a leaf, otherwise both as
		// "import / export".
		string exportsText = string.Equals(models, exports) ? models : models + " / " + exports;
		contentKindLabel.text = ContentTreeRules.DisplayName(kind) + " project. Models: "
			+ exportsText + "   Textures: " + Leaf(ContentTreeRules.Subfolder(
			saved, kind, FolderPurpose.ImportTexture)) + "   Projects: " + Leaf(
			ContentTreeRules.Subfolder(saved, kind, FolderPurpose.Project));
	}

	/// Whether a saved Content Directory is in effect: empty disables it outright, and a non empty
	/// path that is not a recognised project does not count either.
	public bool ContentDirectoryActive() {
		string saved = UserPreferences.GetContentDirectory();
		// A path set but not recognised counts as inactive, so no row shows an override note for
		// it.
		return !string.IsNullOrEmpty(saved) && ContentTreeRules.KindAt(saved) != ContentTreeKind.Unknown;
	}

	public string GetSavedFolder(int row) {
		if (row == RowModels) return UserPreferences.GetModelsFolder();
		if (row == RowTextures) return UserPreferences.GetTexturesFolder();
		if (row == RowExportModels) return UserPreferences.GetExportModelsFolder();
		if (row == RowExportTextures) return UserPreferences.GetExportTexturesFolder();
		if (row == RowProjects) return UserPreferences.GetProjectFolder();
		// An out of range row reads as empty, which the labels show as "Not set".
		return "";
	}

	public void SetSavedFolder(int row, string path) {
		if (row == RowModels) UserPreferences.SaveModelsFolder(path);
		else if (row == RowTextures) UserPreferences.SaveTexturesFolder(path);
		else if (row == RowExportModels) UserPreferences.SaveExportModelsFolder(path);
		else if (row == RowExportTextures) UserPreferences.SaveExportTexturesFolder(path);
		else if (row == RowProjects) UserPreferences.SaveProjectFolder(path);
	}

	public string RowTitle(int row) {
		if (row == RowModels) return "Default Models Folder";
		if (row == RowTextures) return "Default Textures Folder";
		if (row == RowExportModels) return "Default Export Models Folder";
		if (row == RowExportTextures) return "Default Export Textures Folder";
		if (row == RowProjects) return "Default Projects Folder";
		return "Default Folder";
	}

	/// Converts a saved preference that points at a file into that file's directory, so model
	/// and texture rows that once stored a whole file read as folders.
	public void MigrateFilePrefToFolder(int row) {
		string saved = GetSavedFolder(row);
		// Only a path to an existing file is converted; a folder path or a missing file stays as
		// is.
		if (string.IsNullOrEmpty(saved) || !File.Exists(saved)) return;
		string folder = Path.GetDirectoryName(saved);
		// A file at a root has no parent directory name, and the old value is kept.
		if (string.IsNullOrEmpty(folder)) return;
		SetSavedFolder(row, folder);
	}

	/// Names the Content Directory as overriding a row's folder.
	/// Named only when a folder is actually saved: when nothing is set the path label already reads
	/// "Not set" and a content-directory note would claim a saved difference that does not exist.
	private void ShowOverrideNote(int row, bool overridden) {
		Label label = overrideLabels[row];
		if (label == null) return;
		bool named = overridden && !string.IsNullOrEmpty(GetSavedFolder(row));
		label.style.display = named ? DisplayStyle.Flex : DisplayStyle.None;
		if (named) label.text = "Overridden by the Content Directory above.";
	}

	private void SetPathLabel(Label label, string path) {
		if (label == null) return;
		label.text = string.IsNullOrEmpty(path) ? "Not set" : path;
	}

	/// Last segment of a directory path for the kind summary, or "(none)" when the path is empty
	/// or cannot be read.
	private string Leaf(string path) {
		if (string.IsNullOrEmpty(path)) return "(none)";
		try {
			return new DirectoryInfo(path).Name;
		} catch (Exception) {
			return "(none)";
		}
	}
}
