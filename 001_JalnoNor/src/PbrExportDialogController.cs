/*
 * Builds a modal that lists export presets, each a button that closes the modal and passes its
 * target engine to the exporter. Initialize must run first to find where the overlay mounts. Show
 * refuses to open until the paint engine reports it is painting, fills the preset list once, drops
 * any overlay already open, and then mounts a fresh one. Every way out (backdrop click, Escape,
 * Cancel or a preset) goes through Hide.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;
using JalnoNor.AssetForge;

// "Export PBR Texture Set..." modal -> pick a target engine and hand it to PbrExporter.
public class PbrExportDialogController : MonoBehaviour
{
    public PbrExporter exporter;
    public PaintEngine paintEngine;
    public StatusBarController statusBar;

    private UIDocument uiDocument;
    private VisualElement appRoot;
    private VisualElement overlay;

    /// <summary>
    /// Pairs a target engine with the button title and description text shown for it.
    /// </summary>
    private class Preset
    {
        public TargetEngine engine; public string title; public string desc;
        public Preset(TargetEngine e, string t, string d) { engine = e; title = t; desc = d; }
    }

    // Filled on the first Show().
    private readonly List<Preset> presets = new List<Preset>();

    private void BuildPresets()
    {
        // The list outlives each dialog, so this guard keeps repeated Show calls from adding
        // duplicate rows.
        if (presets.Count > 0) return;
        presets.Add(new Preset(TargetEngine.Roblox,
            "Roblox - SurfaceAppearance (4 maps)",
            "Color + Normal + Metalness + Roughness as four separate PNGs, from the channels you painted. " +
            "A normal or roughness you did not paint is generated from the color and the export says so. " +
            "OpenGL normals, roughness (not smoothness) - drop the maps straight into a SurfaceAppearance."));
    }

    public void Initialize(UIDocument doc)
    {
        uiDocument = doc;
        var root = uiDocument.rootVisualElement;
        // Falls back to the document root when no element has the "app" class. The doc passed in
        // must not be null, because its root is read without a check.
        appRoot = root.Q(null, "app") ?? root;
    }

    public void Show()
    {
        if (appRoot == null) { Debug.LogWarning("[PbrExportDialog] Not initialized."); return; }

        if (paintEngine == null || !paintEngine.isPainting)
        {
            var msg = "Paint a model first, then export a PBR set.";
            Debug.LogWarning("[PbrExportDialog] " + msg);
            if (statusBar != null) statusBar.SetStatus(msg);
            return;
        }

        BuildPresets();
        // Removes the overlay from an earlier Show, so opening twice replaces the dialog instead
        // of stacking a second one.
        Hide();

        overlay = new VisualElement();
        overlay.AddToClassList("modal-overlay");
        // Only a press on the backdrop itself closes the dialog. A press inside the box targets
        // the box or its children, not the overlay.
        overlay.RegisterCallback<PointerDownEvent>(evt => { if (evt.target == overlay) Hide(); }, TrickleDown.NoTrickleDown);
        overlay.RegisterCallback<KeyDownEvent>(evt => { if (evt.keyCode == KeyCode.Escape) { Hide(); evt.StopPropagation(); } }, TrickleDown.NoTrickleDown);

        var box = new VisualElement();
        box.AddToClassList("modal-box");
        overlay.Add(box);

        var title = new Label("Export PBR Texture Set");
        title.AddToClassList("modal-title");
        box.Add(title);

        var msgLabel = new Label("Pick a target. Each preset writes a full material set from your paint - you choose the save location next.");
        msgLabel.AddToClassList("modal-message");
        box.Add(msgLabel);

        for (int i = 0; i < presets.Count; i++)
        {
            var p = presets[i];
            var row = new VisualElement();
            row.style.flexDirection = FlexDirection.Column;
            row.style.marginTop = 6f; row.style.marginBottom = 6f;

            var confirm = new Button();
            confirm.text = p.title;
            confirm.AddToClassList("modal-btn");
            confirm.AddToClassList("save-opt-confirm");
            var eng = p.engine;
            // The modal is removed before the export starts, so it is already gone when the save
            // location is chosen.
            confirm.clicked += () => { Hide(); if (exporter != null) exporter.ExportSet(eng); };
            row.Add(confirm);

            var desc = new Label(p.desc);
            desc.AddToClassList("modal-message");
            desc.style.whiteSpace = WhiteSpace.Normal;
            row.Add(desc);

            box.Add(row);
        }

        var buttonArea = new VisualElement();
        buttonArea.AddToClassList("modal-buttons");
        box.Add(buttonArea);

        var cancel = new Button();
        cancel.text = "Cancel";
        cancel.AddToClassList("modal-btn");
        cancel.clicked += Hide;
        buttonArea.Add(cancel);

        appRoot.Add(overlay);
    }

    public void Hide()
    {
        // Clearing the field makes later calls do nothing, and it lets the next Show build from
        // scratch.
        if (overlay != null) { overlay.RemoveFromHierarchy(); overlay = null; }
    }
}
