/*
 * Drives the library window. The toolbar and chip row are built once, and the tile grid is rebuilt
 * from library.Search on every search edit, chip pick, window open and library OnChanged event.
 * Filter state lives in allKinds and filterKind, and selectedId survives rebuilds so the highlight
 * comes back on the new tiles. Tile callbacks send selection, use, file reveal and the popup menu
 * back here; the single menu is held in openMenu and closed before any rebuild. Initialize must
 * run before OnWindowOpened, because it finds the elements and subscribes to the library.
 */
using System;
using System.Collections.Generic;
using TriLibCore.SFB;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// The library window: a toolbar with search, Add Files and the kind filter chips, and a grid of tiles
/// for whatever the library holds.
///
/// Selecting a tile changes nothing on the canvas. Using a tile (double-click or its menu) hands the item
/// to LibraryApplier. A tile's own file can be shown in the file browser, and a status line reports how
/// many items are shown and where the library lives.
/// </summary>
public class PersonalLibraryPanel : MonoBehaviour {
	/// <summary>
	/// Initialize overwrites library and applier with its arguments. theme only feeds the accent
	/// hover of the Add Files button, and when statusBar is null, Say and Warn do nothing.
	/// </summary>
	public PersonalLibrary library;
	public LibraryApplier applier;
	public StatusBarController statusBar;
	public UIThemeController theme;

	VisualElement appRoot;
	VisualElement toolbar;     // search field and the "Add Files..." button
	VisualElement chipRow;     // the kind filter chips
	ScrollView scroll;
	VisualElement grid;
	Label status;
	TextField searchField;

	/// <summary>
	/// At most one tile menu exists at a time; null means none is open.
	/// </summary>
	VisualElement openMenu;

	public bool allKinds = true;            // start by offering everything; a kind chip narrows it
	public LibraryItemKind filterKind;
	/// <summary>
	/// Empty means nothing is selected; it is compared against item ids whenever the tiles are
	/// rebuilt.
	/// </summary>
	public string selectedId = "";
	/// <summary>
	/// Set by BuildToolbar so the toolbar is filled only once, and a later Initialize call does not
	/// add a second search field.
	/// </summary>
	bool built;

	public void Initialize(UIDocument doc, PersonalLibrary lib, LibraryApplier apply) {
		library = lib;
		applier = apply;
		// Library and applier are kept even without a document, but then nothing is looked up or
		// subscribed, and Refresh returns early because grid stays null.
		if (doc == null || doc.rootVisualElement == null) return;
		VisualElement root = doc.rootVisualElement;
		// Queries by the class name "app" and falls back to the document root; this element
		// becomes the parent of the popup menu and of the remove dialog.
		appRoot = root.Q(null, "app") ?? root;
		toolbar = root.Q("library-toolbar");
		chipRow = root.Q("library-kinds");
		scroll = root.Q<ScrollView>("library-scroll");
		status = root.Q<Label>("library-status");

		// Any library change rebuilds the grid; OnDestroy removes this same handler.
		if (library != null) library.OnChanged += Refresh;
		BuildToolbar();
		BuildGrid();
	}

	void OnDestroy() {
		if (library != null) library.OnChanged -= Refresh;
		CloseMenu();
	}

	// ---------------------------------------------------------------- toolbar

	void BuildToolbar() {
		if (toolbar == null || built) return;
		built = true;
		toolbar.Clear();

		toolbar.Add(PersonalLibraryWidgets.FieldLabel("Search"));
		searchField = PersonalLibraryWidgets.SearchField("Filter by name, tag, brand or catalog code. Every word has to match.", Refresh);
		toolbar.Add(searchField);
		toolbar.Add(PersonalLibraryWidgets.ActionButton("Add Files...",
			"Copy image files into your library as textures, references or brushes. The originals are not moved or changed.",
			OnAddFiles, theme));

		BuildChips();
	}

	// The kind filter. Rebuilt when the window opens and whenever a chip is picked, each chip carrying the
	// library's count for its kind at that moment. Reserved kinds are shown disabled, with a tooltip saying
	// they are not in this version yet.
	void BuildChips() {
		if (chipRow == null) return;
		chipRow.Clear();

		// -1 marks the All chip; MakeChip treats any negative ordinal as All.
		chipRow.Add(MakeChip("All", -1, TotalCount()));
		LibraryItemKind[] order = new LibraryItemKind[] {
			LibraryItemKind.RealPaint, LibraryItemKind.Color, LibraryItemKind.Texture,
			LibraryItemKind.Brush, LibraryItemKind.Reference, LibraryItemKind.Object, LibraryItemKind.Material
		};
		for (int i = 0; i < order.Length; i++) {
			LibraryItemKind kind = order[i];
			Button chip = MakeChip(LibraryItem.KindLabel(kind), (int)kind, CountOf(kind));
			if (LibraryItem.IsReserved(kind)) {
				chip.SetEnabled(false);
				chip.tooltip = LibraryItem.KindLabel(kind) + " items are not in this version yet. The library format already carries them, so nothing you keep now will need redoing.";
			}
			chipRow.Add(chip);
		}
	}

	Button MakeChip(string label, int kindOrdinal, int count) {
		bool isAll = kindOrdinal < 0;
		// Only one chip is lit. While allKinds is true it is All; otherwise it is the chip whose
		// ordinal equals filterKind. For example, picking Brush sets allKinds false and filterKind
		// to Brush, so after the rebuild only the Brush chip wears library-chip-on.
		bool on = isAll ? allKinds : (!allKinds && (int)filterKind == kindOrdinal);
		return PersonalLibraryWidgets.Chip(label, count, on, () => {
			if (isAll) allKinds = true;
			else { allKinds = false; filterKind = (LibraryItemKind)kindOrdinal; }
			// The chips are rebuilt rather than restyled, which also refreshes their counts.
			BuildChips();
			Refresh();
		});
	}

	// ---------------------------------------------------------------- the grid

	void BuildGrid() {
		if (scroll == null) return;
		grid = new VisualElement();
		grid.name = "library-grid";
		grid.AddToClassList("library-grid");
		scroll.Add(grid);
	}

	public void OnWindowOpened() {
		// Loads the library when needed before the chips count items and the grid searches.
		if (library != null) library.EnsureLoaded();
		BuildChips();
		Refresh();
	}

	public void OnWindowClosed() {
		CloseMenu();
		// Clearing detaches every tile, and each tile then destroys the thumbnail texture it
		// decoded.
		if (grid != null) grid.Clear();
	}

	public void Refresh() {
		if (grid == null || library == null) return;
		// Closed first because the menu is placed against a tile that is about to be removed.
		CloseMenu();
		grid.Clear();

		string search = searchField != null ? searchField.value : "";
		List<LibraryItem> shown = library.Search(search, filterKind, allKinds);
		for (int i = 0; i < shown.Count; i++) {
			LibraryItem item = shown[i];
			VisualElement tile = PersonalLibraryTile.Build(item, OnTileSelect, OnTileUse, OnTileLocate, OnTileMenu);
			// Build returns null only for a null item, and such entries are skipped.
			if (tile == null) continue;
			grid.Add(tile);
			// The old tile element was discarded, so the remembered selection's highlight is put
			// back on its rebuilt tile.
			if (item.id == selectedId) PersonalLibraryTile.SetSelected(item, true);
		}

		UpdateStatus(shown.Count, search);
	}

	void UpdateStatus(int shown, string query) {
		if (status == null) return;
		// A library error takes priority over every count message and keeps the warning class
		// until a later update finds no error.
		if (library != null && !string.IsNullOrEmpty(library.lastError)) {
			status.text = library.lastError;
			status.AddToClassList("library-status-warn");
			return;
		}
		status.RemoveFromClassList("library-status-warn");

		int total = TotalCount();
		if (total == 0) {
			status.text = "Nothing in your library yet. Add a paint from its jar menu on the shelf, or press Add Files to copy in textures, brushes and references.";
			return;
		}
		if (shown == 0) {
			// With a kind filter the text reads, for example, "No brush items ..."; with All it
			// reads "No items ...".
			string kind = allKinds ? "" : LibraryItem.KindLabel(filterKind).ToLowerInvariant() + " ";
			if (!string.IsNullOrEmpty(query)) status.text = "No " + kind + "items match \"" + query + "\". Clear the search to see all " + total + ".";
			else status.text = "No " + kind + "items yet. Press All to see the other " + total + ".";
			return;
		}

		// For example, 10 items with 3 matching gives "3 of 10 items", while 1 of 1 gives "1
		// item"; the library root path follows either way.
		string shownLabel = shown == total
			? total + (total == 1 ? " item" : " items")
			: shown + " of " + total + " items";
		status.text = shownLabel + "  -  " + LibraryPaths.Root();
	}

	int TotalCount() { return library != null ? library.items.Count : 0; }
	int CountOf(LibraryItemKind kind) { return library != null ? library.CountOf(kind) : 0; }

	// ---------------------------------------------------------------- tile actions

	void OnTileSelect(LibraryItem item) {
		if (item == null) return;
		// The previous selection is found by id, so its highlight is cleared only while that item
		// still has an element.
		LibraryItem previous = library != null ? library.FindById(selectedId) : null;
		if (previous != null) PersonalLibraryTile.SetSelected(previous, false);
		selectedId = item.id;
		PersonalLibraryTile.SetSelected(item, true);
	}

	void OnTileUse(LibraryItem item) {
		OnTileSelect(item);
		// Use selects the tile even when no applier is present.
		if (applier == null) { Warn("The library cannot reach the rest of the app in this build."); return; }
		applier.Apply(item);
	}

	void OnTileLocate(LibraryItem item) {
		if (item == null) return;
		OnTileSelect(item);
		// Payload-free items get a status message instead of a file browser call.
		if (item.HasNoPayload()) {
			// An item without a payload has no file of its own; it lives only in the library index.
			Say(item.name + " is a " + LibraryItem.KindLabel(item.kind).ToLowerInvariant() + " - it lives in the library index, not in a file of its own.");
			return;
		}
		// A failed reveal reports the helper's own error, and an empty error shows nothing because
		// Warn ignores it.
		if (!RevealInFileBrowser.Show(LibraryPaths.Absolute(item.payload)))
			Warn(RevealInFileBrowser.lastError);
	}

	void OnTileMenu(LibraryItem item, VisualElement tile) {
		if (item == null || tile == null) return;
		OnTileSelect(item);
		// A menu request while one is open only closes it, so the corner button toggles the menu.
		if (openMenu != null) { CloseMenu(); return; }

		VisualElement menu = new VisualElement();
		menu.name = "library-tile-menu";
		menu.AddToClassList("ref-window-menu");

		menu.Add(MenuItem("Use", "Put this into the project - the same as a double-click on the tile.",
			() => OnTileUse(item)));
		// Show File is offered only for items that have a payload.
		if (!item.HasNoPayload()) menu.Add(MenuItem("Show File", "Show this item's file in your file browser. Ctrl+click the tile does the same.",
			() => OnTileLocate(item)));
		menu.Add(MenuSeparator());
		menu.Add(MenuItem("Rename...", "Change what this tile is called. The file on disk keeps its name.",
			() => BeginRename(item)));
		menu.Add(MenuSeparator());
		Button remove = MenuItem("Remove From Library", "Take this out of your library and delete JalnoNor's copy of it. Your original file is not touched.",
			() => ConfirmRemove(item));
		menu.Add(remove);

		// Without an app root the menu is built but never shown or recorded.
		if (appRoot == null) return;
		openMenu = menu;
		appRoot.Add(menu);
		RefWindowMenuPlacer.Detach(menu, tile, tile);
		menu.BringToFront();
	}

	void CloseMenu() {
		if (openMenu == null) return;
		openMenu.RemoveFromHierarchy();
		openMenu = null;
	}

	Button MenuItem(string text, string tooltip, Action action) {
		// Every menu row closes the menu before its action runs, so a rename field or dialog opens
		// with no menu in the way.
		return PersonalLibraryWidgets.MenuItem(text, tooltip, () => {
			CloseMenu();
			if (action != null) action();
		});
	}

	VisualElement MenuSeparator() {
		return PersonalLibraryWidgets.MenuSeparator();
	}

	// ---------------------------------------------------------------- rename / remove

	void BeginRename(LibraryItem item) {
		// The tile element is required because the rename field is placed inside the tile.
		if (item == null || item.element == null) return;
		TextField field = PersonalLibraryWidgets.RenameField(item.name);
		item.element.Add(field);
		field.Focus();
		field.SelectAll();

		// done makes finish run once, so a later focus-out cannot repeat the work after Return or
		// Escape has already finished it.
		bool done = false;
		System.Action<bool> finish = commit => {
			if (done) return;
			done = true;
			string value = field.value;
			field.RemoveFromHierarchy();
			// Only a non-empty, changed name goes to the library. A cancel, an empty value or the
			// same name rebuilds the grid instead, which redraws the tile without the field.
			if (commit && !string.IsNullOrEmpty(value) && value != item.name) {
				if (library != null) library.Rename(item, value);
			} else {
				Refresh();
			}
		};
		field.RegisterCallback<KeyDownEvent>(evt => {
			if (evt.keyCode == KeyCode.Return || evt.keyCode == KeyCode.KeypadEnter) { finish(true); evt.StopPropagation(); }
			else if (evt.keyCode == KeyCode.Escape) { finish(false); evt.StopPropagation(); }
		}, TrickleDown.NoTrickleDown);
		// Clicking away counts as confirming the new name.
		field.RegisterCallback<FocusOutEvent>(evt => finish(true), TrickleDown.NoTrickleDown);
	}

	void ConfirmRemove(LibraryItem item) {
		if (item == null || library == null) return;
		// The wording follows what removal affects: payload-free items only leave the index.
		string tail = item.HasNoPayload()
			? "This removes it from your library."
			: "This deletes JalnoNor's copy in " + LibraryPaths.Root() + ". The file you originally added it from is not touched.";
		DestructiveConfirmDialog.Show(
			appRoot,
			"Remove " + item.name + "\nfrom your library?",
			tail + " It cannot be undone.",
			"Remove From Library",
			() => library.Remove(item),
			null);
	}

	// ---------------------------------------------------------------- add files

	void OnAddFiles() {
		if (library == null) return;
		// The import kind comes from the active chip when that chip is neither reserved nor
		// payload-free. For example, a Brush filter imports brushes, while All, a reserved kind,
		// Color or RealPaint fall back to Texture.
		LibraryItemKind kind = LibraryItemKind.Texture;
		if (!allKinds && !LibraryItem.IsReserved(filterKind) && !PayloadFree(filterKind)) kind = filterKind;

		string seed = ImageDialogFolder.Start();
		var picked = NativeDialogs.OpenFilePanel("Add To Personal Library", seed,
			ImageFileExtensions.Filters(), true);
		// A cancelled or empty pick changes nothing.
		if (picked == null || picked.Count == 0) return;

		// Loaded before adding so the new items join the existing index.
		library.EnsureLoaded();
		int added = 0, failed = 0;
		for (int i = 0; i < picked.Count; i++) {
			// Entries without data are skipped and counted as neither added nor failed, so they
			// are missing from the message.
			if (!picked[i].HasData) continue;
			if (library.AddFile(picked[i].Name, kind) != null) added++;
			else failed++;
		}
		Refresh();

		string label = LibraryItem.KindLabel(kind).ToLowerInvariant();
		// For example, 3 added and 1 failed as textures gives "Added 3 textures; 1 could not be
		// read".
		if (added > 0 && failed == 0) Say("Added " + added + " " + label + (added == 1 ? "" : "s") + " to your library");
		else if (added > 0) Say("Added " + added + " " + label + (added == 1 ? "" : "s") + "; " + failed + " could not be read");
		else Warn("JalnoNor could not add any of those files.");
	}

	bool PayloadFree(LibraryItemKind kind) {
		// These two kinds are never chosen as the import kind.
		return kind == LibraryItemKind.Color || kind == LibraryItemKind.RealPaint;
	}

	void Say(string message) {
		if (statusBar != null) statusBar.SetStatus(message);
	}

	void Warn(string message) {
		// Empty warnings are dropped.
		if (string.IsNullOrEmpty(message)) return;
		if (statusBar != null) statusBar.SetWarning(message);
	}
}
