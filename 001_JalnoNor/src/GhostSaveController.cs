/*
 * Builds and runs a UI Toolkit modal for managing named ghost paints kept in a GhostPaintStore:
 * saving the MeshGhoster's current marks under a name, listing the saved names, restoring one onto
 * the model and deleting one. Initialize runs first to wire the document, store and ghoster and to
 * subscribe to the store's change event. Open then builds the whole window tree fresh and keeps
 * its live controls in fields. Close tears the tree down and nulls those fields, so each handler
 * that touches them checks for null and does nothing once the window is gone. The selected name is
 * the state that the row highlight, info label and action buttons all read through
 * ApplySelectionState.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// The ghost-painting manager window. Lists the named ghosts held by the store, lets you save
/// the current ghost paint under a name, and restore (reload) any of the saved ghosts onto the
/// model.
/// </summary>
public class GhostSaveController : MonoBehaviour
{
    /// <summary>
    /// The ghost names offered, in this fixed order. When the window opens, the name box is
    /// filled with the first of these that is not currently claimed by an existing ghost, so the
    /// usual flow reads Ghost 1, Ghost 2, ... without typing.
    /// </summary>
    public static readonly string[] DefaultNames =
    {
        "Ghost 1", "Ghost 2", "Ghost 3", "Ghost 4", "Ghost 5",
        "Ghost 6", "Ghost 7", "Ghost 8", "Ghost 9", "Ghost 10",
    };

    /// <summary>
    /// Set in the Inspector or by Initialize; Open falls back to uiDocument to find appRoot when
    /// Initialize found none.
    /// </summary>
    public UIDocument uiDocument;
    public GhostPaintStore store;
    public MeshGhoster ghoster;

    /// <summary>
    /// Parent for the manager overlay and for both confirm dialogs: the first descendant with class
    /// "app", or the document root when there is none.
    /// </summary>
    private VisualElement appRoot;
    private VisualElement overlay;        // full-screen dim backdrop (null when closed)
    private TextField nameField;          // name box for the ghost to save
    private VisualElement listContainer;  // the scrollable ghost rows
    private Label statusLabel;            // transient message (save/restore/delete result)
    private Label infoLabel;              // triangle count for the selected ghost
    private Button deleteBtn;             // shown only while a ghost is selected
    private Button restoreBtn;            // reload the selected ghost onto the model

    /// <summary>
    /// Set by SelectRow; cleared by Close, and by RebuildList when the name no longer appears in
    /// the store.
    /// </summary>
    private string selected;              // name of the highlighted (selected) ghost, or null

    private static readonly Color EditableText = new Color(0.96f, 0.97f, 0.99f, 1f); // #F5F7FC
    private static readonly Color ListText = new Color(0.902f, 0.914f, 0.937f, 1f);  // #E6E9EF
    private static readonly Color RowSelected = new Color(0.18039216f, 0.9019608f, 0.7882353f, 0.16f); // #2EE6C9
    private static readonly Color RowClear = new Color(0f, 0f, 0f, 0f);
    private static readonly Color GreenBorder = new Color(0.36f, 0.80f, 0.45f, 1f);  // #5CCC73
    private static readonly Color InfoText = new Color(0.541f, 0.569f, 0.627f, 1f);  // #8A919F

    /// <summary>
    /// Wires the three collaborators and resolves appRoot, accepting a null document or store; with
    /// no store the window still opens but lists nothing and saves nothing.
    /// </summary>
    public void Initialize(UIDocument doc, GhostPaintStore ghostStore, MeshGhoster meshGhoster)
    {
        uiDocument = doc;
        store = ghostStore;
        ghoster = meshGhoster;
        var root = doc != null ? doc.rootVisualElement : null;
        if (root != null)
            appRoot = root.Q(null, "app") ?? root;
        // Store changes drive RebuildList while the window is open; the matching unsubscribe is in
        // OnDestroy.
        if (store != null)
            store.OnChanged += OnStoreChanged;
    }

    /// <summary>
    /// Unhooks from the store so it stops calling back into a destroyed controller.
    /// </summary>
    private void OnDestroy()
    {
        if (store != null)
            store.OnChanged -= OnStoreChanged;
    }

    /// <summary>
    /// The overlay reference is the single open/closed flag, which is why Close must null it.
    /// </summary>
    public bool IsOpen => overlay != null;

    public void Toggle()
    {
        if (overlay != null) Close();
        else Open();
    }

    public void Open()
    {
        // Late lookup covers a controller whose document was assigned in the Inspector rather than
        // passed to Initialize.
        if (appRoot == null && uiDocument != null)
        {
            var root = uiDocument.rootVisualElement;
            if (root != null) appRoot = root.Q(null, "app") ?? root;
        }
        // With nowhere to attach the window, Open does nothing and IsOpen stays false.
        if (appRoot == null) return;

        // Discards any previous overlay and its control references so reopening never stacks two
        // windows.
        Close();

        // Full-screen dim backdrop; clicking outside the window closes it, Escape closes too.
        overlay = new VisualElement();
        overlay.AddToClassList("modal-overlay");
        // Checking the target means clicks inside the window, which bubble up to the overlay, do
        // not close it; only a click on the backdrop itself does.
        overlay.RegisterCallback<PointerDownEvent>(evt => { if (evt.target == overlay) Close(); });
        overlay.RegisterCallback<KeyDownEvent>(evt =>
        {
            // Key events reach the overlay only while focus is inside it, which is why Open ends
            // by focusing the name field.
            if (evt.keyCode == KeyCode.Escape)
            {
                Close();
                evt.StopPropagation();
            }
        });

        // The manager window; minWidth keeps it at least this wide.
        var window = new VisualElement();
        window.AddToClassList("modal-box");
        window.style.minWidth = 360f;
        overlay.Add(window);

        var titleRow = new VisualElement();
        titleRow.style.flexDirection = FlexDirection.Row;
        titleRow.style.alignItems = Align.Center;
        window.Add(titleRow);

        var title = new Label("Ghost Paintings");
        title.AddToClassList("modal-title");
        title.style.flexGrow = 1f;
        title.style.marginBottom = 0f;
        titleRow.Add(title);

        var closeBtn = new Button();
        closeBtn.text = "x";
        closeBtn.style.width = 24f; closeBtn.style.height = 24f;
        closeBtn.style.paddingLeft = 0f; closeBtn.style.paddingRight = 0f;
        closeBtn.style.paddingTop = 0f; closeBtn.style.paddingBottom = 0f;
        closeBtn.style.marginLeft = 6f;
        closeBtn.style.backgroundColor = RowClear;
        closeBtn.style.borderTopWidth = 0f;
        closeBtn.style.borderBottomWidth = 0f;
        closeBtn.style.borderLeftWidth = 0f;
        closeBtn.style.borderRightWidth = 0f;
        closeBtn.style.color = InfoText;
        closeBtn.style.fontSize = 15f;
        closeBtn.clicked += Close;
        titleRow.Add(closeBtn);

        window.Add(SectionHeader("SAVE CURRENT GHOST", true));

        var saveRow = new VisualElement();
        saveRow.style.flexDirection = FlexDirection.Row;
        saveRow.style.alignItems = Align.Center;
        window.Add(saveRow);

        nameField = new TextField();
        // Prefills the next unclaimed default name, e.g. with Ghost 1 and Ghost 2 saved the box
        // reads Ghost 3.
        nameField.value = DefaultName();
        nameField.style.flexGrow = 1f;
        nameField.style.marginRight = 8f;
        StyleNameField(nameField);
        saveRow.Add(nameField);

        var saveBtn = new Button();
        saveBtn.text = "Save";
        saveBtn.AddToClassList("modal-btn");
        saveBtn.AddToClassList("save-opt-confirm");
        saveBtn.style.marginLeft = 0f;
        saveBtn.clicked += OnSaveClicked;
        saveRow.Add(saveBtn);

        window.Add(Divider());
        // Passes false so the header gets no top margin; the divider just above already supplies
        // the spacing.
        window.Add(SectionHeader("RESTORE A GHOST", false));

        // Scrollable list of saved ghosts (scrolls only when the list outgrows the cap).
        var scroll = new ScrollView(ScrollViewMode.Vertical);
        // Beyond 124 pixels of rows the view scrolls instead of growing the window.
        scroll.style.maxHeight = 124f;
        scroll.style.backgroundColor = new Color(0.086f, 0.102f, 0.129f, 1f); // #161A21
        scroll.style.paddingTop = 4f; scroll.style.paddingBottom = 4f;
        scroll.style.paddingLeft = 4f; scroll.style.paddingRight = 4f;
        scroll.style.borderLeftWidth = scroll.style.borderRightWidth =
            scroll.style.borderBottomWidth = scroll.style.borderTopWidth = 1f;
        scroll.style.borderLeftColor = scroll.style.borderRightColor =
            scroll.style.borderBottomColor = scroll.style.borderTopColor = new Color(0.149f, 0.169f, 0.204f, 1f); // #262B34
        scroll.style.borderBottomLeftRadius = scroll.style.borderBottomRightRadius =
            scroll.style.borderTopLeftRadius = scroll.style.borderTopRightRadius = 6f;
        window.Add(scroll);
        // Rows go into the scroll view's content container, not the scroll view itself, so Clear
        // in RebuildList leaves the scroller intact.
        listContainer = scroll.contentContainer;

        infoLabel = new Label("");
        infoLabel.AddToClassList("modal-message");
        infoLabel.style.color = InfoText;
        infoLabel.style.marginTop = 8f;
        infoLabel.style.minHeight = 16f;
        infoLabel.style.whiteSpace = WhiteSpace.Normal;
        window.Add(infoLabel);

        var actions = new VisualElement();
        actions.style.flexDirection = FlexDirection.Row;
        actions.style.alignItems = Align.Center;
        actions.style.marginTop = 10f;
        window.Add(actions);

        // Starts visible but RebuildList, via ApplySelectionState, hides it until a row is
        // selected.
        deleteBtn = new Button();
        deleteBtn.text = "Delete";
        deleteBtn.AddToClassList("modal-btn");
        deleteBtn.AddToClassList("modal-btn-danger");
        deleteBtn.style.marginLeft = 0f;
        deleteBtn.clicked += () =>
        {
            if (!string.IsNullOrEmpty(selected)) ShowDeleteConfirm(selected);
        };
        actions.Add(deleteBtn);

        var spacer = new VisualElement();
        spacer.style.flexGrow = 1f;
        actions.Add(spacer);

        // Kept in the layout but disabled with no selection, unlike Delete which is hidden
        // entirely.
        restoreBtn = new Button();
        restoreBtn.text = "Restore";
        restoreBtn.AddToClassList("modal-btn");
        restoreBtn.style.color = GreenBorder;
        restoreBtn.style.borderTopColor = restoreBtn.style.borderBottomColor =
            restoreBtn.style.borderLeftColor = restoreBtn.style.borderRightColor = GreenBorder;
        restoreBtn.clicked += () =>
        {
            if (!string.IsNullOrEmpty(selected)) RestoreGhost(selected);
        };
        actions.Add(restoreBtn);

        statusLabel = new Label("");
        statusLabel.AddToClassList("modal-message");
        statusLabel.style.marginTop = 8f;
        statusLabel.style.marginBottom = 0f;
        window.Add(statusLabel);

        // The list can only be built once the controls exist and listContainer is set, so
        // attaching and RebuildList come last.
        appRoot.Add(overlay);
        RebuildList();
        nameField.Focus();
    }

    public void Close()
    {
        // Removing the overlay drops the whole window tree; the fields below are nulled so late
        // callbacks such as SetStatus and OnStoreChanged become no-ops.
        if (overlay != null) { overlay.RemoveFromHierarchy(); overlay = null; }
        nameField = null; listContainer = null; statusLabel = null; infoLabel = null;
        deleteBtn = null; restoreBtn = null; selected = null;
    }



    /// <summary>The first DefaultNames entry not claimed by an existing ghost, else "Ghost N"
    /// where N is one more than the current total.</summary>
    private string DefaultName()
    {
        // Walks the fixed list in order and takes the first unused entry: with Ghost 1, Ghost 2
        // and Ghost 4 saved, the result is Ghost 3.
        var existing = store != null ? store.ListNames() : new List<string>();
        foreach (var candidate in DefaultNames)
        {
            if (!existing.Contains(candidate))
                return candidate;
        }
        // Reached only when all ten defaults are taken; with exactly those ten saved, the count is
        // 10 and the result is Ghost 11.
        return "Ghost " + (existing.Count + 1);
    }

    /// <summary>
    /// The first flag gives the top header 12 pixels of space below the title row; later headers
    /// rely on a divider for spacing.
    /// </summary>
    private Label SectionHeader(string text, bool first)
    {
        return new Label(text)
        {
            style =
            {
                color = InfoText,
                fontSize = 10f,
                unityFontStyleAndWeight = FontStyle.Bold,
                letterSpacing = 1f,
                marginTop = first ? 12f : 0f,
                marginBottom = 6f,
            },
        };
    }



    /// <summary>
    /// A one-pixel rule with 14 pixels above and 6 below, separating the save and restore sections.
    /// </summary>
    private VisualElement Divider()
    {
        return new VisualElement()
        {
            style =
            {
                height = 1f,
                backgroundColor = new Color(0.11f, 0.125f, 0.153f, 1f), // #1C2027
                marginTop = 14f, marginBottom = 6f,
            },
        };
    }

    /// <summary>Styles the name field: a dark fill, bright text, and a subtle border from the
    /// shared row grey (#262B34).</summary>
    private void StyleNameField(TextField field)
    {
        field.style.color = EditableText;

        // Colours on the TextField itself do not reach its inner input box, so the inner element
        // is looked up by name and then by class.
        var input = field.Q("unity-text-input")
                 ?? field.Q(null, "unity-base-text-field__input");
        if (input != null)
        {
            input.style.backgroundColor = new Color(0.086f, 0.102f, 0.129f, 1f); // #161A21
            input.style.color = EditableText;
            input.style.borderTopColor = input.style.borderBottomColor =
                input.style.borderLeftColor = input.style.borderRightColor = new Color(0.149f, 0.169f, 0.204f, 1f); // #262B34
        }
    }

    private void OnSaveClicked()
    {
        // Both are null after Close, so a late click does nothing.
        if (store == null || nameField == null) return;

        // Only a paint the user actually applied can be saved as a ghost.
        if (ghoster == null || !ghoster.HasMarks)
        {
            // Checked before the name, so an empty model reports this message even when the name
            // box is also blank.
            SetStatus("Paint a ghost selection on the model first.");
            return;
        }

        var name = nameField.value;
        // The Trim test rejects names made only of spaces; a valid name is still saved with its
        // surrounding spaces kept.
        if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(name.Trim()))
        {
            SetStatus("Type a name for the ghost first.");
            return;
        }
        // SaveCurrent overwrites an existing ghost of the same name, so confirm first.
        if (store.Exists(name))
        {
            ShowOverwriteConfirm(name);
            return;
        }
        // The message appears only when SaveCurrent reports success.
        if (store.SaveCurrent(name))
            SetStatus("Saved ghost '" + name + "'.");
    }

    private void ShowOverwriteConfirm(string name)
    {
        // The confirmed action calls SaveCurrent directly, skipping the Exists check that led
        // here.
        var confirm = MakeConfirm("Overwrite ghost?",
            "A ghost named '" + name + "' already exists. Saving will replace it.",
            "Overwrite", () =>
            {
                if (store.SaveCurrent(name))
                    SetStatus("Saved ghost '" + name + "'.");
            });
        // Added after the manager overlay, so it sits above it and takes pointer input first.
        if (appRoot != null) appRoot.Add(confirm);
    }

    private void ShowDeleteConfirm(string name)
    {
        var confirm = MakeConfirm("Delete ghost?",
            "Permanently delete the ghost '" + name + "'?",
            "Delete", () =>
            {
                // The list refreshes through the store's change event, not here.
                store.Delete(name);
                SetStatus("Deleted ghost '" + name + "'.");
            });
        if (appRoot != null) appRoot.Add(confirm);
    }

    /// <summary>Builds a small modal asking to confirm a destructive ghost action. The confirm
    /// button carries the destructive (red) styling while Cancel just dismisses.</summary>
    private VisualElement MakeConfirm(string titleText, string msgText, string confirmText, Action onConfirm)
    {
        // Each dialog is a throwaway overlay that removes itself on backdrop click, Escape, Cancel
        // or confirm; nothing keeps a reference to it.
        var confirm = new VisualElement();
        confirm.AddToClassList("modal-overlay");
        confirm.RegisterCallback<PointerDownEvent>(evt => { if (evt.target == confirm) confirm.RemoveFromHierarchy(); });
        confirm.RegisterCallback<KeyDownEvent>(evt =>
        {
            if (evt.keyCode == KeyCode.Escape) { confirm.RemoveFromHierarchy(); evt.StopPropagation(); }
        });

        var dialog = new VisualElement();
        dialog.AddToClassList("modal-box");
        confirm.Add(dialog);

        var title = new Label(titleText);
        title.AddToClassList("modal-title");
        dialog.Add(title);

        var msg = new Label(msgText);
        msg.AddToClassList("modal-message");
        dialog.Add(msg);

        var buttons = new VisualElement();
        buttons.AddToClassList("modal-buttons");
        dialog.Add(buttons);

        var cancelBtn = new Button();
        cancelBtn.text = "Cancel";
        cancelBtn.AddToClassList("modal-btn");
        cancelBtn.clicked += () => confirm.RemoveFromHierarchy();
        buttons.Add(cancelBtn);

        var confirmBtn = new Button();
        confirmBtn.text = confirmText;
        confirmBtn.AddToClassList("modal-btn");
        confirmBtn.AddToClassList("modal-btn-danger");
        confirmBtn.clicked += () =>
        {
            // The dialog is removed before the action runs, so an action that closes or rebuilds
            // the manager acts with the dialog already gone.
            confirm.RemoveFromHierarchy();
            if (onConfirm != null) onConfirm();
        };
        buttons.Add(confirmBtn);

        return confirm;
    }

    /// <summary>Rebuilds the saved-ghost rows from the store, preserving the selection when the
    /// selected ghost still exists.</summary>
    private void RebuildList()
    {
        // Nothing to fill while the window is closed; OnStoreChanged relies on this as well.
        if (listContainer == null || store == null) return;
        listContainer.Clear();

        var names = store.ListNames();
        // The placeholder label has no userData, so ApplySelectionState never highlights it.
        if (names.Count == 0)
        {
            var empty = new Label("No saved ghosts yet.");
            empty.AddToClassList("modal-message");
            listContainer.Add(empty);
            selected = null;
            ApplySelectionState();
            return;
        }

        // Keeps the selection across rebuilds only while the store still lists that name, e.g.
        // after deleting the selected ghost it is dropped.
        if (!string.IsNullOrEmpty(selected) && !names.Contains(selected))
            selected = null;

        foreach (var entry in names)
        {
            var ghostName = entry;
            var row = new VisualElement();
            // The name on the row lets ApplySelectionState match rows to the selection without
            // rebuilding them.
            row.userData = ghostName;
            row.style.flexDirection = FlexDirection.Row;
            row.style.alignItems = Align.Center;
            row.style.marginBottom = 2f;
            row.style.paddingTop = 4f; row.style.paddingBottom = 4f;
            row.style.paddingLeft = 8f; row.style.paddingRight = 8f;
            row.style.borderTopLeftRadius = row.style.borderTopRightRadius =
                row.style.borderBottomLeftRadius = row.style.borderBottomRightRadius = 6f;

            var nameLabel = new Label(ghostName);
            nameLabel.style.flexGrow = 1f;
            nameLabel.style.color = ListText;
            // Ignoring the label makes the row itself the click target.
            nameLabel.pickingMode = PickingMode.Ignore;
            row.Add(nameLabel);

            // Single click selects; double-click restores the ghost onto the model.
            row.RegisterCallback<ClickEvent>(evt =>
            {
                // The first click of a double-click arrives with a count of one and already
                // selects the row; the second restores it and closes the window.
                if (evt.clickCount >= 2) RestoreGhost(ghostName);
                else SelectRow(ghostName);
            });
            listContainer.Add(row);
        }

        ApplySelectionState();
    }

    /// <summary>Selects a row and shows the details of its ghost.</summary>
    private void SelectRow(string name)
    {
        // Only the highlight, buttons and info text update here; the rows themselves are not
        // rebuilt.
        selected = name;
        ApplySelectionState();
        UpdateInfo(name);
    }

    /// <summary>Highlights the selected row and shows/hides the delete and restore controls.</summary>
    private void ApplySelectionState()
    {
        if (listContainer != null)
        {
            foreach (var child in listContainer.Children())
            {
                // Compares the stored name with the selection, so exactly the matching row gets
                // the tinted background and all others are cleared.
                var n = child.userData as string;
                bool isSel = n != null && n == selected;
                child.style.backgroundColor = isSel ? RowSelected : RowClear;
            }
        }

        bool hasSelection = !string.IsNullOrEmpty(selected);
        if (deleteBtn != null)
            deleteBtn.style.display = hasSelection ? DisplayStyle.Flex : DisplayStyle.None;
        if (restoreBtn != null)
            restoreBtn.SetEnabled(hasSelection);
        // With a selection the info text is left alone because SelectRow fills it straight after
        // via UpdateInfo.
        if (!hasSelection && infoLabel != null)
            infoLabel.text = "Select a ghost to see its details.";
    }

    private void UpdateInfo(string name)
    {
        if (store == null || infoLabel == null) return;
        // A name that Find no longer resolves blanks the line instead of showing a stale count.
        var data = store.Find(name);
        if (data == null) { infoLabel.text = ""; return; }
        infoLabel.text = data.CountTriangles() + " triangle(s) marked.";
    }

    private void RestoreGhost(string name)
    {
        if (store == null) return;
        // The status text is set on the current window, and Close then runs whether or not the
        // restore succeeded.
        if (store.Restore(name))
            SetStatus("Restored ghost '" + name + "'.");
        Close();
    }

    private void OnStoreChanged()
    {
        // While closed nothing is rebuilt; Open builds the list fresh from the store.
        if (overlay == null) return; // list rebuilds when the window next opens
        RebuildList();
    }

    private void SetStatus(string text)
    {
        // Null after Close, so messages raised once the window is gone are dropped.
        if (statusLabel != null) statusLabel.text = text;
    }
}
