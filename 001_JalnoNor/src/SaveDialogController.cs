using UnityEngine;
using UnityEngine.UIElements;

// Export dialog. Opens from Export (and, via the export link, Export As).
// The choice buttons are DUMB - they just report a value; no logic lives in a button.
//   All Submeshes  / This Submesh Only   -> allSubmeshes
//   Merge / Separate Layer Files         -> merge
// "Keep saving to this file" (ON each time the dialog opens) controls what happens on Export:
//   ON with a current target -> the choices are copied onto the TextureExportLink and the
//          exporter writes to the linked file with no further dialog.
//   Otherwise -> the exporter runs a fresh Export with the choices; unticking the row
//          clears the link right away.
public class SaveDialogController : MonoBehaviour
{
    public LayeredTextureExporter exporter;
    public TextureExportLink      exportLink; // shared link + All/This / Merge choices
    public UVPreviewController    uvPreview;
    UIDocument  uiDocument;
    VisualElement appRoot, overlay;

    bool allSubmeshes = true;
    bool merge        = true;

    // Keep saving to this file: set ON whenever the dialog is shown.
    bool keepLink;

public void Initialize(UIDocument doc)
{
    uiDocument = doc;
    var root = uiDocument.rootVisualElement;
    appRoot = root.Q(null, "app") ?? root;
}

public void Show()
{
    // Initialize must have run first; without a root to attach the overlay to, the dialog cannot
    // be shown.
    if (appRoot == null) { Debug.LogWarning("[SaveDialogController] Not initialized."); return; }
    // Drops any overlay still open, so a second Show never stacks two dialogs.
    Hide();

    overlay = new VisualElement();
    overlay.AddToClassList("modal-overlay");
    overlay.RegisterCallback<PointerDownEvent>(evt =>
    {
        // Only a click on the dimmed backdrop closes; clicks inside the box have the box or a
        // child as target.
        if (evt.target == overlay) Hide();
    });
    overlay.RegisterCallback<KeyDownEvent>(evt =>
    {
        if (evt.keyCode == KeyCode.Escape) { Hide(); evt.StopPropagation(); }
    });

    var box = new VisualElement();
    box.AddToClassList("modal-box");
    overlay.Add(box);

    var title = new Label("Export Texture Settings");
    title.AddToClassList("modal-title");
    box.Add(title);

    var message = new Label("Choose what to export. Files are written as PNG. With \"Keep saving to this file\" on, later exports overwrite this same file with no dialog - use the Export caret > Export As... to change it.");
    message.AddToClassList("modal-message");
    message.style.whiteSpace = WhiteSpace.Normal;
    box.Add(message);

    // Start each time from the link's current choice when one exists.
    if (exportLink != null && exportLink.HasTarget())
    {
        // Without a target the previous dialog's choices carry over, since the fields are never
        // reset here.
        allSubmeshes = exportLink.allSubmeshes;
        merge        = exportLink.merge;
    }
    keepLink = true; // every fresh dialog starts as "keep saving over this file"

    // Dumb setting buttons: report the clicked value, update the highlight, nothing else.
    AddChoiceRow(box, "All Submeshes", "This Submesh Only", allSubmeshes,
        v => allSubmeshes = v);
    AddChoiceRow(box, "Merge Layer Files", "Separate Layer Files", merge,
        v => merge = v);

    // The target label and Refresh are built before the buttons, so saveBtn is still null on the
    // tick row's first calls; Refresh guards for that.
    var target  = new Label();
    target.AddToClassList("modal-message");
    Button saveBtn = null;

    void Refresh()
    {
        bool hasTarget = exportLink != null && exportLink.HasTarget();
        // The tick alone is not enough: with no linked file the export still needs a dialog, hence
        // the "Export..." label.
        bool effective = keepLink && hasTarget;
        target.text = hasTarget ? "Saving to: " + exportLink.TargetFullPath() : "";
        target.style.display = hasTarget ? DisplayStyle.Flex : DisplayStyle.None;
        if (saveBtn != null) saveBtn.text = effective ? "Export" : "Export...";
    }
    if (exportLink != null)
        AddTickRow(box, "Keep saving to this file", keepLink, v => { keepLink = v; if (!v) exportLink.Clear(); Refresh(); });

    box.Add(target);

    // ---- Buttons -------------------------------------------------------
    var buttons = new VisualElement();
    buttons.AddToClassList("modal-buttons");
    box.Add(buttons);

    var cancelBtn = new Button { text = "Cancel" };
    cancelBtn.AddToClassList("modal-btn");
    cancelBtn.clicked += Hide;
    buttons.Add(cancelBtn);

    saveBtn = new Button { text = "Export" };
    saveBtn.AddToClassList("modal-btn");
    saveBtn.AddToClassList("save-opt-confirm");
    saveBtn.clicked += () =>
    {
        // Closes first, so the dialog is gone even when no exporter is assigned.
        Hide();
        if (exporter == null) { Debug.LogWarning("[SaveDialogController] No exporter assigned."); return; }

        bool hasTarget = exportLink != null && exportLink.HasTarget();
        if (keepLink && hasTarget)
        {
            // One touch: keep the link current so later exports overwrite with no dialog.
            exportLink.allSubmeshes = allSubmeshes;
            exportLink.merge        = merge;
            // Marks the link as set from this dialog before the linked export runs.
            exportLink.fromProject  = false;
            exporter.ExportToLink();
            return;
        }
        // Fresh choices: export, and (if "Keep saving" is on) become linked at the returned path.
        exporter.Export(allSubmeshes, merge, keepLink);
    };
    buttons.Add(saveBtn);

    // One pass once saveBtn exists, so the label and "Export"/"Export..." text match the starting
    // state.
    Refresh();

    appRoot.Add(overlay);
    overlay.BringToFront();
    // Focus lands on Export, so Enter confirms and Escape reaches the overlay's key handler.
    saveBtn.Focus();

    ModalViewportPlacement.CentreInViewport(box, appRoot);
}

public void Hide()
{
    if (overlay != null) { overlay.RemoveFromHierarchy(); overlay = null; }
}

// Two-state button row. Pure reporter - callers own state and the active highlight.
void AddChoiceRow(VisualElement parent, string leftLabel, string rightLabel, bool initialLeft, System.Action<bool> onChange)
{
    var row = new VisualElement();
    row.AddToClassList("save-opt-row");

    Button left  = new Button { text = leftLabel  };
    Button right = new Button { text = rightLabel };
    left.AddToClassList("save-opt-btn");
    right.AddToClassList("save-opt-btn");

    System.Action<bool> apply = isLeft =>
    {
        if (isLeft) { left.AddToClassList("save-opt-btn-active");  right.RemoveFromClassList("save-opt-btn-active"); }
        else        { right.AddToClassList("save-opt-btn-active"); left.RemoveFromClassList("save-opt-btn-active"); }
    };

    // onChange runs before the highlight moves, so the caller's field already holds the new value.
    left.clicked  += () => { onChange?.Invoke(true);  apply(true);  };
    right.clicked += () => { onChange?.Invoke(false); apply(false); };

    row.Add(left); row.Add(right);
    parent.Add(row);
    // Sets the starting highlight without calling onChange, so building a row never changes the
    // caller's state.
    apply(initialLeft);
}

// A single tick row: a "panel-toggle" Toggle routed through CheckboxToggle, styled to sit
// left-aligned like the rows above.
void AddTickRow(VisualElement parent, string label, bool initialOn, System.Action<bool> onChange)
{
    var row = new VisualElement();
    row.AddToClassList("save-opt-row");

    var themeController = Object.FindObjectOfType<UIThemeController>(true);
    var toggle = new Toggle(label);
    toggle.AddToClassList("panel-toggle");
    toggle.style.marginLeft = 3;
    // Without notify, the initial value does not fire onChange, which would otherwise clear the
    // link.
    toggle.SetValueWithoutNotify(initialOn);
    toggle.RegisterValueChangedCallback(evt => onChange?.Invoke(evt.newValue));
    CheckboxToggle.Attach(toggle, themeController);

    row.Add(toggle);
    parent.Add(row);
}
}
