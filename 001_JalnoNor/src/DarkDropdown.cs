using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

// Dark styled replacement for the native popup select: a button showing the chosen item and a
// caret, which opens a dark popover under the field listing every entry. The current entry is
// highlighted in the accent colour, and picking a different one fires the change event.

/// Stand in for the native select. Rows are tracked by index; the field shows the text of the
/// selected row, or the placeholder when nothing is selected.
public class DarkDropdown : VisualElement {
	/// Semantic role of a row in a structured list. The popup builds one element per row from this,
	/// so separators and headers are not baked into the item strings.
	public enum RowKind {
		Item,        /// an ordinary selectable entry
		Separator,   /// structural break between groups, never an entry itself
		Header       /// a group label, never an entry itself
	}

	public Button field;
	public Label valueLabel;
	public VisualElement caret;
	public UIThemeController theme;
	public string placeholder = "";
	public event Action<int> onIndexChanged;
	private List<string> items = new List<string>();
	private List<RowKind> kinds = new List<RowKind>();
	private List<bool> pickable = new List<bool>();
	private int currentIndex = -1;
	private VisualElement popup;
	private float lastCloseTime = -1f;

	/// Assigns the semantic role of every row. Optional: a dropdown that never has structure
	/// simply keeps treating every row as an ordinary entry.
	public void SetRowKinds(List<RowKind> rowKinds) {
		// Copies the list so later changes to the caller's list do not alter the rows.
		kinds = rowKinds != null ? new List<RowKind>(rowKinds) : new List<RowKind>();
	}

	/// Marks individual rows as not pickable, so an entry can stay visible without being choosable.
	public void SetPickable(List<bool> rowPickable) {
		pickable = rowPickable != null ? new List<bool>(rowPickable) : new List<bool>();
	}

	/// Defaults to an ordinary entry for rows without an assigned role.
	private RowKind KindOf(int i) {
		if (i < 0 || i >= kinds.Count) return RowKind.Item;
		return kinds[i];
	}

	private bool IsPickable(int i) {
		// Separators and headers are never pickable, whatever the pickability list says.
		if (KindOf(i) != RowKind.Item) return false;
		// Rows past the end of the pickability list default to pickable.
		if (i < 0 || i >= pickable.Count) return true;
		return pickable[i];
	}

	public DarkDropdown() {
		AddToClassList("dark-dropdown");
		field = new Button();
		field.AddToClassList("dark-dropdown-field");
		field.clicked += TogglePopup;
		Add(field);
		valueLabel = new Label();
		valueLabel.AddToClassList("dark-dropdown-value");
		field.Add(valueLabel);
		caret = new VisualElement();
		caret.AddToClassList("dark-dropdown-caret");
		/// drawn in code rather than with a background image.
		caret.generateVisualContent += RefWindowGlyphs.DrawMenuCaret;
		field.Add(caret);
	}

	/// Replaces the list of choices, clearing row roles and pickability, and discarding the
	/// current index if it would now dangle past the end of the new list.
	public void SetChoices(List<string> choices) {
		items = choices != null ? new List<string>(choices) : new List<string>();
		// Roles and pickability are cleared because they are indexed to the old rows and would
		// mislabel new ones; set them again after every SetChoices.
		kinds.Clear();
		pickable.Clear();
		// A lower index is kept even if the new list holds a different string there.
		if (currentIndex >= items.Count) currentIndex = -1;
		RefreshField();
	}

	public List<string> GetChoices() {
		return new List<string>(items);
	}

	/// Selects the entry at the given index, treating an out of range value as clearing the selection
	/// rather than leaving a stale label up, and treating a structural row the same way: a
	/// separator or header can never become the selection, the control falls back to none instead.
	public void SetIndex(int i) {
		// An out of range value or a structural row clears the selection; rows marked unpickable
		// can still be selected from code.
		bool valid = i >= 0 && i < items.Count && KindOf(i) == RowKind.Item;
		currentIndex = valid ? i : -1;
		RefreshField();
	}

	/// The selected index, or -1 when nothing is selected, matching the native widget's convention.
	public int GetIndex() {
		return currentIndex;
	}

	/// The spelled out text of the current selection, or an empty string when nothing is selected.
	public string GetValue() {
		if (currentIndex < 0 || currentIndex >= items.Count) return "";
		return items[currentIndex];
	}

	private void RefreshField() {
		string current = GetValue();
		bool empty = string.IsNullOrEmpty(current);
		valueLabel.text = empty ? placeholder : current;
		// The placeholder class lets styles dim the text when the label shows the placeholder
		// rather than a value.
		if (empty) valueLabel.AddToClassList("dark-dropdown-placeholder");
		else valueLabel.RemoveFromClassList("dark-dropdown-placeholder");
		field.tooltip = empty ? placeholder : current;
	}

	private void TogglePopup() {
		// A click on the field while open closes the popup instead of reopening it.
		if (popup != null) { ClosePopup(); return; }
		if (items.Count == 0) return;
		// Within 0.15 seconds of a close, a click is ignored; the root pointer-down handler closes
		// the popup before the field's click arrives, and without this the same click would reopen
		// it.
		if (Time.unscaledTime - lastCloseTime < 0.15f) return;
		OpenPopup();
	}

	private void OpenPopup() {
		VisualElement root = panel != null ? panel.visualTree : null;
		if (root == null) return;
		/// the popup is added to the element with the "app" class when there is one, otherwise
		/// to the panel's visual tree.
		VisualElement host = root.Q(null, "app");
		if (host == null) host = root;
		popup = new VisualElement();
		popup.AddToClassList("dark-popup");
		for (int i = 0; i < items.Count; i++) {
			RowKind kind = KindOf(i);
			if (kind == RowKind.Separator) {
				VisualElement rule = new VisualElement();
				rule.AddToClassList("dark-popup-separator");
				popup.Add(rule);
				continue;
			}
			if (kind == RowKind.Header) {
				Label head = new Label(items[i]);
				head.AddToClassList("dark-popup-header");
				// Only a header that is the popup's first child gets the first-row class.
				if (popup.childCount == 0)
					head.AddToClassList("dark-popup-header-first");
				popup.Add(head);
				continue;
			}
			// Copies the loop variable so each click handler keeps its own row index.
			int captured = i;
			bool pick = IsPickable(i);
			Button row = new Button();
			row.text = items[i];
			row.AddToClassList("dark-popup-item");
			row.tooltip = items[i];
			if (!pick) row.AddToClassList("dark-popup-item-unpickable");
			else if (i == currentIndex) {
				row.AddToClassList("dark-popup-item-active");
				if (theme == null) theme = UnityEngine.Object.FindObjectOfType<UIThemeController>();
				if (theme != null) theme.SetAccentText(row, true);
			}
			row.clicked += () => {
				ClosePopup();
				if (!pick) return;
				// Picking the row that is already selected closes the popup without firing the
				// change event.
				if (captured == currentIndex) return;
				currentIndex = captured;
				RefreshField();
				if (onIndexChanged != null) onIndexChanged(captured);
			};
			popup.Add(row);
		}
		host.Add(popup);
		/// sets the popup below the field until it has a measured layout to check against, then
		/// shifts it above the field if it would otherwise run past the bottom edge of the view.
		Rect fieldRect = field.worldBound;
		popup.style.minWidth = fieldRect.width;
		popup.style.left = fieldRect.x;
		popup.style.top = fieldRect.y + fieldRect.height + 2f;
		popup.RegisterCallback<GeometryChangedEvent>((evt) => {
			if (popup == null) return;
			float viewHeight = root.worldBound.height;
			float popupHeight = popup.resolvedStyle.height;
			if (fieldRect.y + fieldRect.height + 2f + popupHeight > viewHeight) {
				float above = fieldRect.y - popupHeight - 2f;
				// Keeps at least 4 pixels from the top edge even when there is no room above
				// either.
				popup.style.top = Mathf.Max(4f, above);
			}
			float viewWidth = root.worldBound.width;
			float popupWidth = popup.resolvedStyle.width;
			if (fieldRect.x + popupWidth > viewWidth - 4f) {
				popup.style.left = Mathf.Max(4f, viewWidth - popupWidth - 4f);
			}
		});
		// Trickle-down sees the pointer press before any child handles it, so clicks anywhere
		// outside the popup close it.
		root.RegisterCallback<PointerDownEvent>(OnRootPointerDown, TrickleDown.TrickleDown);
	}

	private void OnRootPointerDown(PointerDownEvent evt) {
		if (popup == null) return;
		VisualElement target = evt.target as VisualElement;
		while (target != null) {
			// Presses inside the popup, or any of its rows, leave it open so the row's click can
			// run.
			if (target == popup) return;
			target = target.parent;
		}
		ClosePopup();
	}

	public bool IsOpen { get { return popup != null; } }

	public void ClosePopup() {
		if (popup == null) return;
		VisualElement root = popup.panel != null ? popup.panel.visualTree : null;
		if (root != null) root.UnregisterCallback<PointerDownEvent>(OnRootPointerDown, TrickleDown.TrickleDown);
		// Removes the popup from whatever host it was added to, the "app" element or the visual
		// tree.
		if (popup.parent != null) popup.parent.Remove(popup);
		popup = null;
		// Records the close time read by the reopen guard in TogglePopup.
		lastCloseTime = Time.unscaledTime;
	}
}
