/*
 * Builds the export window's destination card and keeps it in step with the owner's shared plan.
 * Build creates the folder row, the name row, the files summary and the keep-linked toggle; stem
 * and keepLink edits go straight into owner.plan and then call owner.Refresh. RefreshFiles
 * recomputes the planned file names, caches them in lastFiles and sets singleFile. That flag
 * decides whether the name row shows, what the path label reads, and whether Browse opens a
 * save-file dialog or a folder picker. Sync pushes plan values back into the controls without
 * raising change events, and RefreshFiles, Sync and Browse read owner, so Build must run first.
 */
using System.Collections.Generic;
using System.IO;
using JalnoNor.Export;
using TriLibCore.SFB;
using UnityEngine;
using UnityEngine.UIElements;
//
// ExportWindowDestination.cs
//
// The export window's DESTINATION card and name controls: the folder row, the name stem
// and the keep-linked toggle.
//

public class ExportWindowDestination
{
	public ExportWindow owner;
	public VisualElement root;
	public VisualElement folderRow;
	public VisualElement nameRow;
	public Button folderBtn;
	public Label pathLabel;
	public TextField stemField;
	public Button browseBtn;
	public Label filesLine;
	public Toggle keepToggle;
	/// <summary>
	/// True when the last RefreshFiles planned exactly one file; it switches the card between file
	/// mode and folder mode.
	/// </summary>
	public bool singleFile;
	/// <summary>
	/// File names from the last RefreshFiles, relative to plan.folder; it starts empty so FileCount
	/// returns 0 before any refresh.
	/// </summary>
	List<string> lastFiles = new List<string>();

	public void Build(VisualElement parent, ExportWindow win)
	{
		owner = win;
		root = new VisualElement();
		root.style.marginLeft = 12f;
		root.style.marginRight = 12f;

		root.Add(ExportWindow.SectionLabel("DESTINATION", 14f));

		folderRow = new VisualElement();
		folderRow.style.flexDirection = FlexDirection.Row;
		folderRow.style.alignItems = Align.Center;
		folderRow.style.marginBottom = 4f;
		folderBtn = WindowChromeButtons.CreateIconButton("Icons/folder", "Show the enclosing folder", OnRevealFolder, false);
		folderBtn.style.flexShrink = 0f;
		folderBtn.style.marginRight = 8f;
		folderRow.Add(folderBtn);
		pathLabel = new Label("");
		pathLabel.style.flexGrow = 1f;
		pathLabel.style.flexShrink = 1f;
		pathLabel.style.minWidth = 0f;
		pathLabel.style.fontSize = 11f;
		pathLabel.style.color = win.textDimColor;
		pathLabel.style.overflow = Overflow.Hidden;
		pathLabel.style.textOverflow = TextOverflow.Ellipsis;
		pathLabel.style.whiteSpace = WhiteSpace.NoWrap;
		pathLabel.style.marginRight = 6f;
		folderRow.Add(pathLabel);
		browseBtn = new Button(OnBrowse);
		browseBtn.text = "Browse...";
		browseBtn.AddToClassList("tbtn");
		browseBtn.style.flexShrink = 0f;
		folderRow.Add(browseBtn);
		root.Add(folderRow);

		nameRow = new VisualElement();
		nameRow.style.flexDirection = FlexDirection.Row;
		nameRow.style.alignItems = Align.Center;
		nameRow.style.marginBottom = 4f;
		Label nameLabel = new Label("Name");
		nameLabel.style.width = 84f;
		nameLabel.style.flexShrink = 0f;
		nameLabel.style.fontSize = 11f;
		nameLabel.style.color = win.textColor;
		nameRow.Add(nameLabel);
		stemField = new TextField();
		// Not delayed, so every keystroke updates plan.stem and refreshes, and the files line
		// follows the typing.
		stemField.isDelayed = false;
		stemField.tooltip = "The file name the suffixes hang off. Type _ alone to name each file after its submesh instead.";
		stemField.style.flexGrow = 1f;
		stemField.style.minWidth = 0f;
		ToolbarNumberField.Apply(stemField);
		// Seeding without notify keeps Build from writing the plan back and refreshing.
		stemField.SetValueWithoutNotify(owner.plan.stem);
		stemField.RegisterValueChangedCallback(evt => { owner.plan.stem = evt.newValue; owner.Refresh(); });
		nameRow.Add(stemField);
		root.Add(nameRow);

		filesLine = new Label("");
		filesLine.style.whiteSpace = WhiteSpace.Normal;
		filesLine.style.fontSize = 11f;
		filesLine.style.color = win.textDimColor;
		filesLine.style.marginTop = 2f;
		filesLine.style.marginBottom = 6f;
		root.Add(filesLine);

		keepToggle = new Toggle();
		keepToggle.label = "Keep saving to this destination";
		keepToggle.tooltip = "Remember this folder and name so the toolbar Export button writes here again with no window. Export As... reopens this window.";
		keepToggle.SetValueWithoutNotify(owner.plan.keepLink);
		keepToggle.RegisterValueChangedCallback(evt => { owner.plan.keepLink = evt.newValue; owner.Refresh(); });
		ExportWindow.StyleToggle(keepToggle, win);
		CheckboxToggle.Attach(keepToggle, win.theme);
		root.Add(keepToggle);

		parent.Add(root);
	}

	public void Sync()
	{
		if (stemField != null)
			stemField.SetValueWithoutNotify(owner.plan.stem);
		if (keepToggle != null)
			keepToggle.SetValueWithoutNotify(owner.plan.keepLink);
	}

	public void RefreshFiles()
	{
		List<string> none = new List<string>();
		bool icon = owner.IconActive();
		if (icon)
		{
			lastFiles = new List<string>();
			// Icon mode plans a single file, named from the stem or, when the stem is empty, from
			// the model name.
			lastFiles.Add(owner.iconExporter.PlannedFileName(string.IsNullOrEmpty(owner.plan.stem) ? owner.ModelName() : owner.plan.stem));
		}
		else
		{
			lastFiles = ExportPlanFileList.Files(owner.plan, owner.layeredExporter, owner.pbrExporter, owner.ModelName(), none);
		}
		// For example, a list of three names leaves singleFile false, so the name row stays
		// visible and the label shows the folder rather than a file path.
		singleFile = lastFiles.Count == 1;

		if (folderBtn != null)
		{
			bool hasFolder = !string.IsNullOrEmpty(owner.plan.folder);
			folderBtn.SetEnabled(hasFolder);
			folderBtn.style.opacity = hasFolder ? 1f : 0.45f;
			folderBtn.tooltip = hasFolder
				? "Show the enclosing folder"
				: "Show the enclosing folder - pick a destination first";
		}
		// In single-file mode the name is picked in Browse's save dialog, so the stem row is
		// hidden.
		if (nameRow != null)
			nameRow.style.display = singleFile ? DisplayStyle.None : DisplayStyle.Flex;

		if (pathLabel != null)
		{
			if (string.IsNullOrEmpty(owner.plan.folder))
				pathLabel.text = singleFile ? "(choose a file)" : "(choose a folder)";
			else if (singleFile)
				pathLabel.text = Path.Combine(owner.plan.folder, lastFiles[0]);
			else
				pathLabel.text = owner.plan.folder;
			// The label ellipsizes long paths, so the tooltip carries the full text.
			pathLabel.tooltip = pathLabel.text;
		}

		if (filesLine != null)
		{
			string describe = ExportPlanFileList.Describe(lastFiles, 6);
			if (owner.plan.meshFormat == MeshExportFormat.Stl)
			{
				describe = describe + ". STL carries geometry only";
			}
			if (!string.IsNullOrEmpty(owner.plan.folder) && !singleFile)
			{
				// Rewrites the "Writes N files:" header to name the folder. TrimEnd strips
				// trailing separators so GetFileName does not return empty; for example, folder
				// "C:\out\" with 3 files gives "Writes 3 files to out:". If the text lacks that
				// exact phrase, Replace leaves it as it is.
				describe = describe.Replace("Writes " + lastFiles.Count + " files:", "Writes " + lastFiles.Count + " files to " + Path.GetFileName(owner.plan.folder.TrimEnd('\\', '/')) + ":");
			}
			filesLine.text = describe;
		}
		if (keepToggle != null)
		{
			// The toggle is hidden in icon mode and enabled only when textures are exported and
			// pbrSet is off.
			keepToggle.style.display = icon ? DisplayStyle.None : DisplayStyle.Flex;
			bool avail = owner.plan.exportTextures && !owner.plan.pbrSet && !icon;
			keepToggle.SetEnabled(avail);
			keepToggle.style.opacity = avail ? 1f : 0.45f;
		}
	}

	void OnRevealFolder()
	{
		if (owner == null || string.IsNullOrEmpty(owner.plan.folder))
		{
			return;
		}
		// Selecting a file opens its folder with the file highlighted.
		string target = owner.plan.folder;
		// The target falls back to the folder when the planned file has not been written yet.
		if (singleFile && lastFiles != null && lastFiles.Count == 1)
		{
			string one = Path.Combine(owner.plan.folder, lastFiles[0]);
			if (File.Exists(one))
			{
				target = one;
			}
		}
		// On failure the reveal helper's lastError is shown through the owner.
		if (!RevealInFileBrowser.Show(target))
		{
			owner.Report(RevealInFileBrowser.lastError);
		}
	}

	public int FileCount()
	{
		if (lastFiles == null)
		{
			return 0;
		}
		return lastFiles.Count;
	}

	FolderPurpose Purpose()
	{
		// Chooses which start folder FolderRouter offers when no folder is set yet.
		return owner.plan.exportTextures ? FolderPurpose.ExportTexture : FolderPurpose.ExportModel;
	}

	void OnBrowse()
	{
		Browse();
	}

	public void Browse()
	{
		// Starts the dialog in the current destination, or in the router's start folder when none
		// is set.
		string start = string.IsNullOrEmpty(owner.plan.folder) ? FolderRouter.Start(Purpose()) : owner.plan.folder;
		if (singleFile && lastFiles.Count == 1)
		{
			string ext = Path.GetExtension(lastFiles[0]).TrimStart('.');
			string defaultName = Path.GetFileNameWithoutExtension(lastFiles[0]);
			ItemWithStream savedFile = NativeDialogs.SaveFilePanel("Export", start, defaultName, ext);
			if (savedFile == null || string.IsNullOrEmpty(savedFile.Name))
			{
				owner.Report("Export destination unchanged.");
				return;
			}
			// Ensure is given the planned extension, and the resulting path is then split into
			// folder and stem.
			string path = SaveFileExtension.Ensure(savedFile.Name, ext);
			owner.plan.folder = Path.GetDirectoryName(path);
			// The offered name is the stem plus the planned suffix; a chosen name ending in that
			// suffix keeps it once.
			string stemPart = TextureExporter.SanitizeFilename(owner.plan.stem);
			// Example: stem "Robot" and offered name "Robot_albedo" give suffix "_albedo", and
			// picking "Crate_albedo" sets the stem to "Crate". Picking "Crate" fails EndsWith and
			// keeps "Crate". If the offered name does not start with the sanitized stem, the
			// suffix is empty and the whole picked name becomes the stem.
			string suffix = defaultName.StartsWith(stemPart) ? defaultName.Substring(stemPart.Length) : "";
			string picked = Path.GetFileNameWithoutExtension(path);
			owner.plan.stem = picked.EndsWith(suffix) ? picked.Substring(0, picked.Length - suffix.Length) : picked;
			// Sync comes before Refresh so the stem field shows the new stem.
			Sync();
			owner.Refresh();
			return;
		}
		string chosen = ModernFolderPicker.PickFolder("Choose Export Folder", start);
		if (string.IsNullOrEmpty(chosen))
		{
			owner.Report("Export destination unchanged.");
			return;
		}
		owner.plan.folder = chosen;
		// Folder mode fills an empty stem with the model name so the planned files still get a
		// name.
		if (string.IsNullOrEmpty(owner.plan.stem))
		{
			owner.plan.stem = owner.ModelName();
		}
		Sync();
		owner.Refresh();
	}
}
