using System;
using JalnoNor.Export;
using JalnoNor.Gltf;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UIElements;
using XDPaint.Core;

/// <summary>
/// Drives the Export button and its caret, and shows the modal that lists the
/// exports which are their own kind of file (clothing templates, grass card
/// sets). The modal is content-sized and parented to the UI Toolkit root.
/// </summary>
public class ExportWindowController : MonoBehaviour
{
    public PaintEngine paintEngine;
    public SaveDialogController saveDialog;
    public PbrExporter pbrExporter;
    public RobloxExportDialogController robloxExportDialog;
    public RobloxAvatarController robloxAvatar;
    public RobloxR15ExportDialogController r15ExportDialog;
    public RobloxR15AvatarController r15Avatar;
    public PolytoriaClothingExporter polytoriaExporter;
    public PolytoriaAvatarController polytoriaAvatar;
    public GrassExporter grassExporter;
    public GrassController grassController;
    public GrassExportDialogController grassExportDialog;
    public GlbExportRunner glbExportRunner;
    public StatusBarController statusBar;
    public ExportTargetSettings exportTargetSettings;
    public TextureExportLink exportLink;
    public LayeredTextureExporter layeredExporter;
    public CopyImageController copyImage;
    public UVPreviewController uvPreview;

    private UIDocument uiDocument;
    private VisualElement appRoot;

    private VisualElement overlay;

    /// <summary>
    /// Caches the UIDocument and the element with the "app" class, falling back to the document
    /// root when no such element exists. Show later re-resolves the host, so this cached value is
    /// only used when the document has no root.
    /// </summary>
    public void Initialize(UIDocument doc)
    {
        uiDocument = doc;
        VisualElement root = uiDocument.rootVisualElement;
        appRoot = root.Q(null, "app") ?? root;
    }

    /// <summary>
    /// Re-queries the host on every Show instead of trusting the cached appRoot, so a rebuilt or
    /// swapped visual tree is picked up. Returns null only when the document has no root and
    /// Initialize never found one.
    /// </summary>
    private VisualElement ResolveHost()
    {
        VisualElement root = uiDocument != null ? uiDocument.rootVisualElement : null;
        if (root == null) return appRoot;
        return root.Q(null, "app") ?? root;
    }

    public void Export()
    {
        // Every export entry point needs a model in painting mode; without one it warns in the
        // console and the status bar and writes nothing.
        if (paintEngine == null || !paintEngine.isPainting)
        {
            string msg = "Load and paint a model first, then export.";
            Debug.LogWarning("[ExportWindow] " + msg);
            if (statusBar != null) statusBar.SetStatus(msg);
            return;
        }

        // With no settings component wired, the catalog default target is used, so the button
        // still works in a bare scene.
        ExportTarget target = exportTargetSettings != null
            ? exportTargetSettings.GetTarget()
            : ExportTargetCatalog.Default;

        // When the model also has bespoke exports, say which format the button
        // is writing and where the others live; say nothing otherwise.
        if (HasContextualExports())
        {
            Report("Exporting as " + ExportTargetCatalog.Label(target)
                + ". Other exports for this model are under Meshes > Export Settings > More Export Options...");
        }

        // The hint above is only a status message; the export always runs for the chosen target.
        RunTarget(target);
    }

    /// <summary>
    /// Run the main export - the same one the Export button performs - for the
    /// given target.
    /// </summary>
    public void RunTarget(ExportTarget target)
    {
        // Order matters: PBR sets and mesh files are checked before the link, so a linked texture
        // never takes over those formats. Only a plain texture target can reach the link or the
        // save dialog.
        if (ExportTargetCatalog.IsPbrSet(target))
        {
            if (pbrExporter == null) { Report("Export failed: the PBR exporter is not wired."); return; }
            pbrExporter.ExportSet(ExportTargetCatalog.Engine(target));
            return;
        }

        // A mesh-file target is written by the GLB exporter rather than the
        // texture save dialog.
        if (ExportTargetCatalog.IsMeshFile(target))
        {
            if (glbExportRunner == null) { Report("Export failed: the GLB exporter is not wired."); return; }
            glbExportRunner.Run();
            return;
        }

        // A linked texture owns the Export button, so the same texture is
        // written again without re-asking for a path.
        if (ExportToLinkIfArmed()) return;

        if (saveDialog == null) { Report("Export failed: the texture save dialog is not wired."); return; }
        saveDialog.Show();
    }

    public void ExportAs()
    {
        if (paintEngine == null || !paintEngine.isPainting)
        {
            string msg = "Load and paint a model first, then export.";
            Debug.LogWarning("[ExportWindow] " + msg);
            if (statusBar != null) statusBar.SetStatus(msg);
            return;
        }

        // Same fallback as Export, so Export As and Export always resolve the same target.
        ExportTarget target = exportTargetSettings != null
            ? exportTargetSettings.GetTarget()
            : ExportTargetCatalog.Default;

        // A PBR set already asks for its folder on every export, so there is
        // nothing extra to ask for here.
        if (ExportTargetCatalog.IsPbrSet(target))
        {
            Report("A PBR set asks for its folder on every export, so there is nothing extra to set."
                + " Exporting as " + ExportTargetCatalog.Label(target) + ".");
            RunTarget(target);
            return;
        }

        // Same reasoning for a mesh file, which asks for its file name on
        // every export as well.
        if (ExportTargetCatalog.IsMeshFile(target))
        {
            Report("A " + ExportTargetCatalog.Label(target) + " export asks for its file name on every press,"
                + " so there is nothing extra to set. Exporting.");
            RunTarget(target);
            return;
        }

        // Unlike RunTarget, this path skips ExportToLinkIfArmed, so Export As always offers the
        // dialog even while a link is armed.
        if (saveDialog == null) { Report("Export failed: the texture save dialog is not wired."); return; }
        saveDialog.Show();
    }

    /// <summary>
    /// When a texture is linked, the Export button writes there instead of
    /// opening a picker. Returns false when nothing is linked, so the caller
    /// opens the dialog as it always did. Returns true either way once a link
    /// is armed - including when nothing was written, so a failed export does
    /// not silently fall through to a dialog and look like it worked.
    /// </summary>
    private bool ExportToLinkIfArmed()
    {
        // All three parts are required; if any is missing the link is treated as unarmed and the
        // caller falls back to the dialog.
        if (exportLink == null || !exportLink.HasTarget() || layeredExporter == null) return false;

        if (!layeredExporter.ExportToLink())
        {
            // Nothing was written; say so rather than open a dialog.
            Report("Nothing to export to " + exportLink.TargetFullPath()
                + " - no painted submesh was ready. Nothing was written.");
            return true;
        }

        Report("Exported to " + exportLink.TargetFullPath()
            + ". Use the Export caret > Export As... to write somewhere else.");
        return true;
    }

    public void ExportVisibleTextureOnce()
    {
        if (paintEngine == null || !paintEngine.isPainting)
        {
            string msg = "Load and paint a model first, then export.";
            Debug.LogWarning("[ExportWindow] " + msg);
            if (statusBar != null) statusBar.SetStatus(msg);
            return;
        }

        if (layeredExporter == null)
        {
            Report("Export failed: the texture exporter is not wired.");
            return;
        }

        // Writes only the visible submesh, with no picker.
        layeredExporter.ExportVisibleSubmeshOnce();
    }

    /// <summary>True while a bespoke template exporter has something loaded.</summary>
    public bool HasContextualExports()
    {
        // Uses the same four checks as the option blocks in Show. If one is added or removed in
        // only one place, the Export hint and the modal's list disagree.
        if (robloxAvatar != null && robloxAvatar.IsRobloxAvatarLoaded())
            return true;
        if (r15Avatar != null && r15Avatar.IsR15AvatarLoaded())
            return true;
        if (polytoriaAvatar != null && polytoriaAvatar.IsPolytoriaAvatarLoaded())
            return true;
        if (grassController != null && grassController.IsGrassCardLoaded())
            return true;
        return false;
    }

    private void Report(string message)
    {
        Debug.Log("[ExportWindow] " + message);
        if (statusBar != null) statusBar.SetStatus(message);
    }

    public void Show()
    {
        VisualElement host = ResolveHost();
        // The host is checked before the painting check, so a missing UI root only logs a warning
        // and sets no status message.
        if (host == null) { Debug.LogWarning("[ExportWindow] No UI root to attach to."); return; }

        if (paintEngine == null || !paintEngine.isPainting)
        {
            string notReady = "Load and paint a model first, then export.";
            Debug.LogWarning("[ExportWindow] " + notReady);
            if (statusBar != null) statusBar.SetStatus(notReady);
            return;
        }

        // Replace any window that is already open.
        Hide();

        overlay = new VisualElement();
        overlay.AddToClassList("modal-overlay");
        // Absolute with all four edges at 0 stretches the overlay over the whole host, so clicks
        // outside the box land on it.
        overlay.style.position = Position.Absolute;
        overlay.style.left = 0;
        overlay.style.right = 0;
        overlay.style.top = 0;
        overlay.style.bottom = 0;
        // Only a press directly on the overlay closes it. Presses inside the box target a child
        // element and are ignored.
        overlay.RegisterCallback<PointerDownEvent>(evt => { if (evt.target == overlay) Hide(); }, TrickleDown.NoTrickleDown);
        overlay.RegisterCallback<KeyDownEvent>(evt =>
        {
            // The overlay receives the key only while it or a child has focus. StopPropagation
            // keeps Escape from also reaching handlers further up.
            if (evt.keyCode == KeyCode.Escape)
            {
                Hide();
                evt.StopPropagation();
            }
        }, TrickleDown.NoTrickleDown);

        var box = new VisualElement();
        box.AddToClassList("modal-box");
        overlay.Add(box);

        var title = new Label("More Export Options");
        title.AddToClassList("modal-title");
        box.Add(title);

        // These are the exports that are NOT a format of the painted texture -
        // a named template for a specific tool. The texture's own formats come
        // out of the Export button.
        var msg = new Label(
            "Exports that are their own kind of file, rather than a format of the painted texture. "
            + "The texture itself comes out of the Export button, in whatever format Meshes > Export Settings is set to.");
        msg.AddToClassList("modal-message");
        msg.style.whiteSpace = WhiteSpace.Normal;
        box.Add(msg);

        // Each AddOption returns 1, so count is the number of options added and zero means no
        // template model is loaded.
        int count = 0;

        if (robloxAvatar != null && robloxAvatar.IsRobloxAvatarLoaded())
        {
            count += AddOption(box, "Roblox Clothing (Shirt / Pants)",
                "An upload-ready 585x559 classic-clothing template PNG for create.roblox.com. Opens a Shirt / Pants picker.",
                () => { if (robloxExportDialog != null) robloxExportDialog.Show(); });
        }

        if (r15Avatar != null && r15Avatar.IsR15AvatarLoaded())
        {
            count += AddOption(box, "Roblox R15 (Clothing / Head / Body Kit)",
                "Upload-ready 585x559 Shirt or Pants PNGs for create.roblox.com, the head's face texture, or a 15-part body kit for Studio. Opens a picker that says which of those you can sell as-is and which still need rigging.",
                () => { if (r15ExportDialog != null) r15ExportDialog.Show(); });
        }

        if (polytoriaAvatar != null && polytoriaAvatar.IsPolytoriaAvatarLoaded())
        {
            count += AddOption(box, "Polytoria Clothing",
                "Composites the painted parts into one Polytoria clothing template PNG.",
                () => { if (polytoriaExporter != null) polytoriaExporter.ExportClothing(); });
        }

        // A grass card adds three options, so one model can contribute several rows.
        if (grassController != null && grassController.IsGrassCardLoaded())
        {
            count += AddOption(box, "Grass Card Set...",
                "The full foliage texture set for Unity / Unreal / Godot: dilated basecolor, normal, translucency, packed maps, wind mask, card meshes and a README with the import settings. Opens the set dialog.",
                () => { if (grassExportDialog != null) grassExportDialog.Show(); });
            count += AddOption(box, "Grass Texture (PNG)",
                "Just the painted card as one transparent alpha-cutout PNG (edge-dilated, guide + base hidden).",
                () => { if (grassExporter != null) grassExporter.ExportTexture(); });
            count += AddOption(box, "Grass Mesh (OBJ)",
                "The grass card mesh as OBJ + MTL for the selected engine (Roblox / Unity / Unreal).",
                () => { if (grassExporter != null) grassExporter.ExportCardMesh(); });
        }

        // Without this, the modal would show only its title, the description and Cancel.
        if (count == 0)
        {
            var empty = new Label("This model has no extra export formats - press Export to write its texture.");
            empty.AddToClassList("modal-message");
            empty.style.whiteSpace = WhiteSpace.Normal;
            box.Add(empty);
        }

        var row = new VisualElement();
        row.AddToClassList("modal-buttons");
        box.Add(row);
        var cancel = new Button();
        cancel.text = "Cancel";
        cancel.AddToClassList("modal-btn");
        cancel.clicked += Hide;
        row.Add(cancel);

        // The box is centred only after the overlay is attached to the host, because placing it
        // needs the host's viewport.
        host.Add(overlay);
        overlay.BringToFront();
        ModalViewportPlacement.CentreInViewport(box, host);
    }

    public void Hide()
    {
        if (overlay != null)
        {
            // Safe to call repeatedly. It does nothing when no overlay is open, which lets Show
            // call it unconditionally.
            overlay.RemoveFromHierarchy();
            overlay = null;
        }
    }

    /// <summary>
    /// Put the painted texture on the system clipboard as an image, so it
    /// can be pasted anywhere.
    /// </summary>
    public void CopyTextureToClipboard()
    {
        // Reports only to the status bar, not the console, unlike Report.
        if (copyImage == null)
        {
            if (statusBar != null) statusBar.SetStatus("Copy failed: clipboard copy is not wired.");
            return;
        }
        copyImage.CopyResultToClipboard();
    }

    private int AddOption(VisualElement parent, string titleText, string desc, Action onPick)
    {
        // Adds no side button; the null label and action skip that branch.
        return AddOption(parent, titleText, desc, onPick, null, null);
    }

    // optional side action shown to the LEFT of the title button
    private int AddOption(VisualElement parent, string titleText, string desc, Action onPick,
                               string sideLabel, Action onSide)
    {
        var row = new VisualElement();
        row.style.flexDirection = FlexDirection.Column;
        row.style.marginTop = 6;
        row.style.marginBottom = 6;

        var line = new VisualElement();
        line.style.flexDirection = FlexDirection.Row;
        line.style.alignItems = Align.Stretch;
        row.Add(line);

        // The side button is added only when both a label and an action are given; either one
        // alone adds nothing.
        if (!string.IsNullOrEmpty(sideLabel) && onSide != null)
        {
            var sideBtn = new Button();
            sideBtn.text = sideLabel;
            sideBtn.AddToClassList("modal-btn");
            sideBtn.AddToClassList("save-opt-confirm");
            // Neither growing nor shrinking keeps the side button at its text width, while the
            // title button's flexGrow of 1 takes the rest of the row.
            sideBtn.style.flexGrow = 0;
            sideBtn.style.flexShrink = 0;
            sideBtn.style.marginRight = 4;
            sideBtn.tooltip = "Copy the painted texture to the clipboard";
            // The modal closes before the action runs, so a dialog the action opens is not covered
            // by this overlay.
            sideBtn.clicked += () => { Hide(); onSide(); };
            line.Add(sideBtn);
        }

        var btn = new Button();
        btn.text = titleText;
        btn.AddToClassList("modal-btn");
        btn.AddToClassList("save-opt-confirm");
        btn.style.flexGrow = 1;
        // onPick may be null; the click then only closes the modal.
        btn.clicked += () => { Hide(); if (onPick != null) onPick(); };
        line.Add(btn);

        var hint = new Label(desc);
        hint.AddToClassList("modal-message");
        hint.style.whiteSpace = WhiteSpace.Normal;
        row.Add(hint);
        parent.Add(row);
        // Always 1, so callers can total the added options with +=.
        return 1;
    }
}
