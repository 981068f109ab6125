/*
 * Shows a modal export dialog over the app's UI with four export actions, each of which closes the
 * dialog and calls the matching exporter method. Initialize must run first to find the root
 * element, which is the first element with class "app", or the document root if there is none.
 * Show refuses to open until the avatar controller reports a loaded R15 avatar. Hide removes the
 * overlay and does nothing when no overlay is open.
 */
using UnityEngine;
using UnityEngine.UIElements;

public class RobloxR15ExportDialogController : MonoBehaviour
{
    public RobloxR15Exporter exporter;

    public RobloxR15AvatarController avatar;

    public StatusBarController statusBar;

    UIDocument uiDocument;
    VisualElement appRoot;
    VisualElement overlay;

    public void Initialize(UIDocument doc)
    {
        uiDocument = doc;
        VisualElement doc2 = uiDocument.rootVisualElement;
        // Q(null, "app") matches by class only; the ?? falls back to the document root when no
        // element has that class.
        appRoot = doc2.Q(null, "app") ?? doc2;
    }

    public void Show()
    {
        if (appRoot == null)
        {
            Debug.LogWarning("[RobloxR15ExportDialog] Not initialized.");
            return;
        }

        if (avatar == null || !avatar.IsR15AvatarLoaded())
        {
            string message = "Load the Roblox R15 avatar first (New Project > Starter Objects > Roblox R15).";
            Debug.LogWarning("[RobloxR15ExportDialog] " + message);
            if (statusBar != null)
            {
                statusBar.SetStatus(message);
            }

            return;
        }

        // Any dialog already open is removed first, so repeated Show calls never stack overlays.
        Hide();

        overlay = new VisualElement();
        overlay.AddToClassList("modal-overlay");
        overlay.RegisterCallback<PointerDownEvent>(evt =>
        {
            // Only a press on the dim overlay itself closes the dialog; presses inside the box
            // bubble up with the box or its children as their target.
            if (evt.target == overlay)
            {
                Hide();
            }
        });
        overlay.RegisterCallback<KeyDownEvent>(evt =>
        {
            // StopPropagation keeps Escape from also reaching handlers further up the tree after
            // the dialog closes.
            if (evt.keyCode == KeyCode.Escape)
            {
                Hide();
                evt.StopPropagation();
            }
        });

        var box = new VisualElement();
        box.AddToClassList("modal-box");
        overlay.Add(box);

        var title = new Label("Export Roblox R15");
        title.AddToClassList("modal-title");
        box.Add(title);

        var message2 = new Label(
            "READY TO UPLOAD AND SELL\n" +
            "Shirt - torso and both arms, 585x559 PNG.\n" +
            "Pants - torso and both legs, 585x559 PNG.\n" +
            "Both INCLUDE the torso, so export each separately - hide layers between them if you want different torso art. These render on R15 and R6 avatars alike.\n\n" +
            "STARTING POINTS, NOT FINISHED ITEMS\n" +
            "Head Face - the head's albedo. In Studio assign it as the head mesh's TextureID (not as a Decal).\n" +
            "Body Kit - the fifteen R15 parts, correctly named, plus your textures and a ReadMe. It still needs a rig, outer cages, attachment points and FACS poses added in Studio before it can be sold as an avatar body.\n\n" +
            "BEFORE YOU UPLOAD\n" +
            "Since 14 July 2026 Roblox charges 80 Robux to upload any avatar item, and selling one also needs ID and 2-step verification plus an active Roblox Plus or Premium subscription. Check their fees page for the current numbers.");
        message2.AddToClassList("modal-message");
        box.Add(message2);

        var row = new VisualElement();
        row.AddToClassList("modal-buttons");
        box.Add(row);

        var cancelBtn = new Button();
        cancelBtn.text = "Cancel";
        cancelBtn.AddToClassList("modal-btn");
        cancelBtn.clicked += Hide;
        row.Add(cancelBtn);

        // Buttons appear in the row in the order they are added, starting with Cancel.
        var kitBtn = AddExportButton(row, "Body Kit", "Fifteen named R15 parts + textures + ReadMe, into a folder you pick - a Studio starting point");
        kitBtn.clicked += () =>
        {
            // Hide runs before the export, so the dialog closes even when no exporter is wired, in
            // which case the click does nothing else.
            Hide();
            if (exporter != null)
            {
                exporter.ExportBodyKit();
            }
        };

        var headBtn = AddExportButton(row, "Head Face", "The head's painted albedo, for a dynamic head's TextureID");
        headBtn.clicked += () =>
        {
            Hide();
            if (exporter != null)
            {
                exporter.ExportHeadFace();
            }
        };

        var pantsBtn = AddExportButton(row, "Pants", "Torso + both legs, 585x559 template - Roblox asset type: Pants");
        pantsBtn.clicked += () =>
        {
            Hide();
            if (exporter != null)
            {
                exporter.ExportPants();
            }
        };

        var shirtBtn = AddExportButton(row, "Shirt", "Torso + both arms, 585x559 template - Roblox asset type: Shirt");
        shirtBtn.clicked += () =>
        {
            Hide();
            if (exporter != null)
            {
                exporter.ExportShirt();
            }
        };
        // Shirt gets the confirm style and the initial focus, making it the default choice.
        shirtBtn.AddToClassList("save-opt-confirm");

        appRoot.Add(overlay);
        // Focus is requested only after the overlay is attached to the panel, so the button can
        // take it and Escape key events reach the overlay's handler.
        shirtBtn.Focus();
    }

    public void Hide()
    {
        if (overlay != null)
        {
            overlay.RemoveFromHierarchy();
            overlay = null;
        }
    }

    /// <summary>
    /// Creates a button with the modal style, text and tooltip, and appends it to parent; callers
    /// attach their own click handlers.
    /// </summary>
    Button AddExportButton(VisualElement parent, string text, string tooltip)
    {
        var btn = new Button();
        btn.text = text;
        btn.tooltip = tooltip;
        btn.AddToClassList("modal-btn");
        parent.Add(btn);
        return btn;
    }
}
