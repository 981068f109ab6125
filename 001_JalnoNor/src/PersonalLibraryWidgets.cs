using System;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// The library window's own controls, built from the app's existing style classes.
///
/// Command buttons are edged tbtn buttons with the accent hover; the kind filters are buttons wearing
/// library-chip, with library-chip-on marking the active one.
/// </summary>
public static class PersonalLibraryWidgets {
	/// <summary>
	/// The search field, decorated through ToolbarNumberField.Apply like the app's other fields. Every
	/// change of its value calls back.
	/// </summary>
	public static TextField SearchField(string tooltip, Action onChanged) {
		TextField field = new TextField();
		field.name = "library-search";
		field.tooltip = tooltip;
		ToolbarNumberField.Apply(field);
		field.AddToClassList("library-search");
		// Fires on every keystroke, so each character typed rebuilds the whole grid.
		field.RegisterValueChangedCallback(_ => { if (onChanged != null) onChanged(); });
		return field;
	}

	public static Label FieldLabel(string text) {
		Label label = new Label(text);
		label.AddToClassList("library-field-label");
		label.pickingMode = PickingMode.Ignore;
		return label;
	}

	/// <summary>A command button with the edged tbtn look and the theme's accent on hover.</summary>
	public static Button ActionButton(string text, string tooltip, Action onClick, UIThemeController theme) {
		Button button = new Button(() => { if (onClick != null) onClick(); });
		button.text = text;
		button.tooltip = tooltip;
		button.AddToClassList("tbtn");
		button.AddToClassList("tbtn-edged");
		button.AddToClassList("library-action-btn");
		AccentHoverButton.Attach(button, theme);
		return button;
	}

	public static Button Chip(string label, int count, bool on, Action onClick) {
		Button chip = new Button(() => { if (onClick != null) onClick(); });
		// A count of zero shows the bare label, for example "Brush", while 4 shows "Brush  4".
		chip.text = count > 0 ? label + "  " + count : label;
		chip.AddToClassList("library-chip");
		if (on) chip.AddToClassList("library-chip-on");
		return chip;
	}

	/// <summary>The corner button on a tile that opens the tile's menu.</summary>
	public static Button TileMenuButton(string tooltip, Action onClick) {
		Button button = new Button(() => { if (onClick != null) onClick(); });
		button.text = "...";
		button.tooltip = tooltip;
		button.AddToClassList("tbtn");
		button.AddToClassList("library-tile-menu-btn");
		return button;
	}

	public static Label TileLabel(string text, string className) {
		Label label = new Label(text);
		label.AddToClassList(className);
		label.pickingMode = PickingMode.Ignore;
		return label;
	}

	/// <summary>A row in a popup menu, styled with the app's ref-window-menu-item class.</summary>
	public static Button MenuItem(string text, string tooltip, Action onClick) {
		Button button = new Button(() => { if (onClick != null) onClick(); });
		button.text = text;
		button.tooltip = tooltip;
		button.AddToClassList("ref-window-menu-item");
		return button;
	}

	public static VisualElement MenuSeparator() {
		VisualElement sep = new VisualElement();
		sep.AddToClassList("ref-window-menu-sep");
		sep.pickingMode = PickingMode.Ignore;
		return sep;
	}

	/// <summary>The small inline field used to rename a tile; the caller decides when it commits.</summary>
	public static TextField RenameField(string startingValue) {
		TextField field = new TextField();
		field.value = startingValue ?? "";
		ToolbarNumberField.Apply(field);
		field.AddToClassList("library-rename-field");
		field.style.height = 18f;
		field.style.minHeight = 18f;
		// Reaches Unity's inner text input by its built-in name to shrink the font to fit the 18
		// px field. If that name is not found, the field keeps its default text size.
		VisualElement input = field.Q("unity-text-input");
		if (input != null) { input.style.fontSize = 9f; input.style.minHeight = 12f; }
		return field;
	}
}
