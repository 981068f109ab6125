/*
 * Shows the license owner in a settings panel and lets the user remove the stored license after
 * confirming in a dialog. Initialize must run first: it finds the label, button and app root by
 * name or class, wires the button, and subscribes Refresh to the manager's state-change event,
 * which OnDestroy later removes. The confirmation dialog is built in code each time it opens and
 * attached to the app root. Confirming calls ClearCache on the manager, then removes the dialog.
 */
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// License-management panel shown in the settings. Displays who the stored
/// license belongs to (or "Unregistered."), and offers a "remove license"
/// button that opens a confirmation dialog. Confirming clears the stored
/// license through the RegistrationManager.
/// </summary>
public class LicenseSettingsPanel : MonoBehaviour
{
    private static readonly Color InfoText     = new Color(0.541f, 0.569f, 0.627f, 1f);
    private static readonly Color EditableText = new Color(0.96f, 0.97f, 0.99f, 1f);
    private static readonly Color ErrorText    = new Color(0.973f, 0.443f, 0.443f, 1f);

    /// <summary>
    /// Border colour for the Cancel button, so it stands apart from the red-bordered Delete button.
    /// </summary>
    private static readonly Color DefaultRing = new Color(0.545f, 0.851f, 1f, 1f);

    public RegistrationManager manager;

    private VisualElement appRoot;
    private Label ownerLabel;
    private Button removeBtn;

    // Inline confirm overlay (sibling inside appRoot, closes on Esc / Enter / Cmd+Period).
    private VisualElement confirmOverlay;

    // -------------------------------------------------------------------------
    // Setup
    // -------------------------------------------------------------------------
    public void Initialize(UIDocument doc, RegistrationManager mgr)
    {
        manager = mgr;

        VisualElement root = doc.rootVisualElement;
        // Uses the first element with the "app" class as the dialog host, or the document root if
        // there is none.
        appRoot = root.Q(null, "app") ?? root;

        ownerLabel = root.Q<Label>("license-owner-label");
        removeBtn  = root.Q<Button>("license-remove-btn");

        // If the button is missing, nothing in this class calls ShowRemoveConfirm, though outside
        // callers still can.
        if (removeBtn  != null) removeBtn.clicked  += ShowRemoveConfirm;

        // Without a manager, the panel only refreshes when Refresh is called directly.
        if (manager != null)
            manager.OnStateChanged += Refresh;

        Refresh();
    }

    void OnDestroy()
    {
        if (manager != null)
            manager.OnStateChanged -= Refresh;
    }

    /// <summary>Re-render the owner box and the remove button from the
    /// current license state.</summary>
    public void Refresh()
    {
        // Before Initialize, or when the label is missing, this returns without changing anything,
        // including the button.
        if (ownerLabel == null) return;

        // A missing manager counts the same as having no cached license.
        bool hasCache = manager != null && manager.HasCachedLicense();
        if (hasCache)
        {
            string email = string.IsNullOrEmpty(manager.email) ? "(unknown)" : manager.email;
            ownerLabel.text = "This copy is licensed to:\n" + email;
        }
        else
        {
            ownerLabel.text = "Unregistered.";
        }

        // The button is hidden whenever there is nothing to remove, which matches the guard in
        // ShowRemoveConfirm.
        if (removeBtn != null)
            removeBtn.style.display = hasCache ? DisplayStyle.Flex : DisplayStyle.None;
    }

    // -------------------------------------------------------------------------
    // Remove confirm
    // -------------------------------------------------------------------------
    public void ShowRemoveConfirm()
    {
        // Does nothing before Initialize, without a manager, or when no license is cached.
        if (appRoot == null || manager == null || !manager.HasCachedLicense()) return;
        // Removes any dialog that is already open, so at most one overlay exists at a time.
        CloseConfirm();

        confirmOverlay = new VisualElement();
        confirmOverlay.AddToClassList("modal-overlay");
        confirmOverlay.focusable = true;
        // The handler runs in the bubble phase, so it gets keys from focused children such as the
        // buttons. Enter closes the dialog like Escape does and never confirms the delete.
        confirmOverlay.RegisterCallback<KeyDownEvent>(evt =>
        {
            if (evt.keyCode == KeyCode.Escape ||
                evt.keyCode == KeyCode.Return ||
                evt.keyCode == KeyCode.KeypadEnter ||
                (evt.keyCode == KeyCode.Period && (evt.commandKey || evt.ctrlKey)))
            {
                CloseConfirm();
                // Keeps the closing key from also reaching handlers on the app root or higher.
                evt.StopPropagation();
            }
        }, TrickleDown.NoTrickleDown);

        VisualElement box = new VisualElement();
        box.AddToClassList("modal-box");
        box.style.minWidth = 380;
        confirmOverlay.Add(box);

        Label title = new Label("Remove License");
        title.AddToClassList("modal-title");
        box.Add(title);
        Label msg = new Label("This removes the license stored on this computer. " +
                              "JalnoNor will return to unregistered mode, and you will need " +
                              "to re-enter your email and activation code to register it again.");
        msg.AddToClassList("modal-message");
        msg.style.color = EditableText;
        msg.style.whiteSpace = WhiteSpace.Normal;
        msg.style.marginTop = 8;
        box.Add(msg);
        // Uses the same "(unknown)" fallback as Refresh, so both places show the same owner text.
        string email = string.IsNullOrEmpty(manager.email) ? "(unknown)" : manager.email;
        Label who = new Label("Currently licensed to: " + email);
        who.AddToClassList("modal-message");
        who.style.color  = InfoText;
        who.style.whiteSpace = WhiteSpace.Normal;
        who.style.marginTop = 8;
        box.Add(who);
        VisualElement row = new VisualElement();
        row.style.flexDirection = FlexDirection.Row;
        row.style.alignItems = Align.Center;
        row.style.justifyContent = Justify.FlexEnd;
        row.style.marginTop = 18;
        box.Add(row);

        Button confirmBtn = new Button();
        confirmBtn.text = "Delete";
        confirmBtn.AddToClassList("modal-btn");
        confirmBtn.style.minWidth = 74;
        confirmBtn.style.marginLeft = 0;
        confirmBtn.style.color = ErrorText;
        confirmBtn.style.borderTopWidth = confirmBtn.style.borderBottomWidth =
            confirmBtn.style.borderLeftWidth = confirmBtn.style.borderRightWidth = 2;
        confirmBtn.style.borderTopColor = confirmBtn.style.borderBottomColor =
            confirmBtn.style.borderLeftColor = confirmBtn.style.borderRightColor = new StyleColor(ErrorText);
        confirmBtn.clicked += () =>
        {
            // Clears the license before closing. The owner label and button update through Refresh
            // only if the manager raises its state-change event.
            manager.ClearCache();
            CloseConfirm();
        };
        row.Add(confirmBtn);

        Button cancelBtn = new Button();
        cancelBtn.text = "Cancel";
        cancelBtn.AddToClassList("modal-btn");
        cancelBtn.style.minWidth = 74;
        cancelBtn.style.marginLeft = 8;
        cancelBtn.style.borderTopWidth = cancelBtn.style.borderBottomWidth =
            cancelBtn.style.borderLeftWidth = cancelBtn.style.borderRightWidth = 2;
        cancelBtn.style.borderTopColor = cancelBtn.style.borderBottomColor =
            cancelBtn.style.borderLeftColor = cancelBtn.style.borderRightColor = new StyleColor(DefaultRing);
        cancelBtn.clicked += CloseConfirm;
        row.Add(cancelBtn);

        // Added as the last child, so UI Toolkit draws the overlay above the other children of the
        // app root.
        appRoot.Add(confirmOverlay);

        // Keyboard focus starts on Cancel rather than Delete, and focus inside the overlay lets
        // its key handler receive events.
        cancelBtn.Focus();
    }

    public void CloseConfirm()
    {
        // Clearing the field after removal means repeated calls, such as a key press after a
        // click, do nothing.
        if (confirmOverlay != null)
        {
            confirmOverlay.RemoveFromHierarchy();
            confirmOverlay = null;
        }
    }
}
