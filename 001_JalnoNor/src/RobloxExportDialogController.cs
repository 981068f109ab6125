/*
 * Builds and tears down a UI Toolkit modal at run time: Initialize must run first to find the root
 * element, and Show does nothing without it or without a loaded Roblox avatar. Show replaces any
 * open overlay with a new overlay, box, explanatory text and Cancel, Pants and Shirt buttons. Hide
 * detaches the overlay and forgets it, and each export button hides the dialog before calling the
 * exporter.
 */
using UnityEngine;
using UnityEngine.UIElements;

/// Modal dialog for exporting one editor's work as a Roblox clothing image.
///
/// Opens as an overlay appended to the app root; Escape or a click outside the box closes it.
public class RobloxExportDialogController : MonoBehaviour
{
    public RobloxClothingExporter exporter;
    public RobloxAvatarController avatar;
    public StatusBarController statusBar;

    UIDocument uiDocument;
    VisualElement appRoot;
    VisualElement overlay;

    public void Initialize(UIDocument doc)
    {
        uiDocument = doc;
        var root = uiDocument.rootVisualElement;
        // Takes the first descendant with the "app" class, and otherwise the document root, so
        // appRoot is set once Initialize has run.
        appRoot  = root.Q(null, "app") ?? root;
    }

    public void Show()
    {
        if (appRoot == null) { Debug.LogWarning("[RobloxExportDialog] Not initialized."); return; }

        // The dialog only opens once the Roblox avatar is loaded, and the message names the way to load it.
        if (avatar == null || !avatar.IsRobloxAvatarLoaded())
        {
            string message = "Load the Roblox avatar first (Mesh window > Starters > Roblox).";
            Debug.LogWarning("[RobloxExportDialog] " + message);
            if (statusBar != null) statusBar.SetStatus(message);
            return;
        }

        // Clears any overlay still showing, so calling Show twice replaces the dialog instead of
        // stacking a second one.
        Hide();

        overlay = new VisualElement();
        overlay.AddToClassList("modal-overlay");
        // Presses on the box or its children bubble up with a different target, so only a press on
        // the bare overlay closes it.
        overlay.RegisterCallback<PointerDownEvent>(evt => { if (evt.target == overlay) Hide(); });
        overlay.RegisterCallback<KeyDownEvent>(evt =>
        {
            // Stopping propagation keeps this Escape press from reaching handlers further up the
            // tree after the dialog is gone.
            if (evt.keyCode == KeyCode.Escape) { Hide(); evt.StopPropagation(); }
        });

        var box = new VisualElement();
        box.AddToClassList("modal-box");
        overlay.Add(box);

        var title = new Label("Export Roblox Clothing");
        title.AddToClassList("modal-title");
        box.Add(title);

        var msg = new Label(
            "Writes an upload-ready 585x559 PNG for create.roblox.com.\n\n" +
            "Shirt - wraps the torso and both arms.\n" +
            "Pants - wraps the torso and both legs.\n\n" +
            "Both INCLUDE the torso, so export each separately - hide layers between them if you want different " +
            "torso art.\n\n" +
            "BEFORE YOU UPLOAD\n" +
            "Since 14 July 2026 Roblox charges 80 Robux to upload any avatar item, and selling one also needs ID " +
            "and 2-step verification plus an active Roblox Plus or Premium subscription. Check their fees page for " +
            "the current numbers.");
        msg.AddToClassList("modal-message");
        box.Add(msg);

        var buttonRow = new VisualElement();
        buttonRow.AddToClassList("modal-buttons");
        box.Add(buttonRow);

        var cancel = new Button();
        cancel.text = "Cancel";
        cancel.AddToClassList("modal-btn");
        cancel.clicked += Hide;
        buttonRow.Add(cancel);

        // The dialog closes before the export runs, and with no exporter assigned the button only
        // closes it.
        AddExportButton(buttonRow, "Pants",
            "Torso + both legs, 585x559 template - Roblox asset type: Pants")
            .clicked += () => { Hide(); if (exporter != null) exporter.ExportPants(); };

        Button shirt = AddExportButton(buttonRow, "Shirt",
            "Torso + both arms, 585x559 template - Roblox asset type: Shirt");
        shirt.clicked += () => { Hide(); if (exporter != null) exporter.ExportShirt(); };
        shirt.AddToClassList("save-opt-confirm");

        appRoot.Add(overlay);
        // Key events go to the focused element and bubble up, so focusing a button inside the
        // overlay is what lets its Escape handler fire.
        shirt.Focus();
    }

    public void Hide()
    {
        if (overlay != null)
        {
            overlay.RemoveFromHierarchy();
            // Dropping the reference makes further Hide calls do nothing until Show builds a new
            // overlay.
            overlay = null;
        }
    }

    /// <summary>
    /// Returns the button so each caller attaches its own click handler.
    /// </summary>
    Button AddExportButton(VisualElement parent, string text, string tooltip)
    {
        var btn = new Button();
        btn.text    = text;
        btn.tooltip = tooltip;
        btn.AddToClassList("modal-btn");
        parent.Add(btn);
        return btn;
    }
}
