using System;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// One tile on the library grid: a thumbnail with the item's name and kind over it, the item's tooltip,
/// and a corner button that opens the tile's menu.
///
/// The selection state is a CSS class set here. A left click selects, Ctrl/Cmd+click shows the item's
/// file, and a double-click uses the item.
/// </summary>
public static class PersonalLibraryTile {
	public static VisualElement Build(LibraryItem item,
									  Action<LibraryItem> onSelect, Action<LibraryItem> onUse,
									  Action<LibraryItem> onLocate, Action<LibraryItem, VisualElement> onMenu) {
		if (item == null) return null;

		VisualElement root = new VisualElement();
		root.AddToClassList("library-tile");
		root.tooltip = item.Tooltip();

		// The thumbnail; the tile owns the decoded texture and destroys it when it leaves the panel.
		VisualElement thumb = new VisualElement();
		thumb.AddToClassList("library-tile-thumb");
		// Ignores the pointer so clicks reach the tile root and its PointerDownEvent handler.
		thumb.pickingMode = PickingMode.Ignore;
		Texture2D image = LibraryThumbnailMaker.Read(item);
		if (image != null) thumb.style.backgroundImage = new StyleBackground(image);
		else {
			// Nothing decoded: fall back to the item's own color as a swatch.
			Color c = item.RgbColor(); c.a = 1f;
			thumb.style.backgroundColor = c;
		}
		root.Add(thumb);
		// The texture is captured so the tile can destroy it on detach. Grid.Clear on every
		// Refresh detaches tiles, so decoded thumbnails do not pile up.
		Texture2D owned = image;
		root.RegisterCallback<DetachFromPanelEvent>(evt => { if (owned != null) UnityEngine.Object.Destroy(owned); });

		root.Add(PersonalLibraryWidgets.TileLabel(item.name, "library-tile-name"));
		root.Add(PersonalLibraryWidgets.TileLabel(LibraryItem.KindLabel(item.kind), "library-tile-kind"));

		root.Add(PersonalLibraryWidgets.TileMenuButton("More for " + item.name, () => {
			if (onMenu != null) onMenu(item, root);
		}));

		root.RegisterCallback<PointerDownEvent>(evt => {
			if (evt.button != 0) return;
			// The order matters here. The Ctrl/Cmd check comes before the double-click check, so a
			// Ctrl double-click shows the file instead of using the item.
			if (evt.ctrlKey || evt.commandKey) { if (onLocate != null) onLocate(item); evt.StopPropagation(); return; }
			if (evt.clickCount >= 2) { if (onUse != null) onUse(item); evt.StopPropagation(); return; }
			if (onSelect != null) onSelect(item);
			evt.StopPropagation();
		});

		// Each rebuild points the item at its newest tile, which is what SetSelected, Flash and
		// BeginRename act on.
		item.element = root;
		return root;
	}

	public static void SetSelected(LibraryItem item, bool selected) {
		if (item == null || item.element == null) return;
		if (selected) item.element.AddToClassList("library-tile-selected");
		else item.element.RemoveFromClassList("library-tile-selected");
	}

	/// <summary>
	/// Briefly marks the item's tile with the flash class for 260 ms.
	/// </summary>
	public static void Flash(LibraryItem item) {
		if (item == null || item.element == null) return;
		VisualElement el = item.element;
		el.AddToClassList("library-tile-flash");
		// If the tile is rebuilt within 260 ms, the class is removed from the old, detached
		// element and the new tile never carries it.
		el.schedule.Execute(() => el.RemoveFromClassList("library-tile-flash")).ExecuteLater(260);
	}
}
