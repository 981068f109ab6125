/*
 * Builds and drives a registration dialog in a Unity UI Toolkit document, entirely in code.
 * Initialize finds the root, inserts a toolbar button, subscribes to the manager's state event
 * and, after a re-verify, may open the dialog. Open builds an overlay and fills its body with
 * either the registered summary or the email and code form, whose Activate step calls
 * manager.Register and swaps to the registered view on success. A second overlay confirms clearing
 * the license. Both overlays share the defaultAction and cancelAction fields that the key handler
 * reads, so whichever dialog last called SetDialogActions owns Return and Esc.
 */
using System;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Registration dialog. It locates its own DOM: the toolbar button and the
/// overlay are built in code.
///
/// Close it with Done / Cancel / Esc.
/// </summary>
public class RegistrationPanelController : MonoBehaviour
{
    /// <summary>
    /// Assigned by Initialize; Open, ShowDeleteConfirm and RefreshButton all treat a null manager
    /// as "do nothing" or "not registered".
    /// </summary>
    public RegistrationManager manager;
    private UIDocument uiDocument;
    /// <summary>
    /// Parent for both overlays: the first element with class "app", or the document root when none
    /// exists.
    /// </summary>
    private VisualElement appRoot;

    /// <summary>
    /// Null until BuildToolbarButton runs, which is why RefreshButton checks it before touching its
    /// style.
    /// </summary>
    private Button registrationBtn;

    // Open dialog (null while closed). The overlay is simply torn down when
    // closed.
    private VisualElement overlay;

    // Small standalone confirmation dialog (below).
    private VisualElement confirmOverlay;

    // Activation-entry form
    private Label statusLabel;

    // Keyboard actions for the open dialog: Esc runs cancel, Return runs the
    // default. Set by SetDialogActions and consumed by RegisterDialogKeys.
    private Action defaultAction;
    private Action cancelAction;

    /// <summary>
    /// Called after the main UIDocument is loaded. Builds the toolbar button
    /// next to the "project-save-btn" / "projects-btn" slot.
    /// </summary>
    public void Initialize(UIDocument doc, RegistrationManager mgr)
    {
        // Store both references before building anything, since the button and every later dialog
        // step read them.
        uiDocument = doc;
        manager = mgr;
        var root = doc.rootVisualElement;
        // Q(null, "app") matches by class, not by name, and returns the first match only.
        appRoot = root.Q(null, "app") ?? root;

        BuildToolbarButton(root);

        // RefreshButton runs on every manager state change; OnDestroy removes this same handler.
        if (manager != null) manager.OnStateChanged += RefreshButton;
        // Sets the initial visibility now, without waiting for the first state change.
        RefreshButton();

        // Launch-time check: re-verify, then open the dialog if the manager
        // says the user should be prompted.
        if (manager != null)
            manager.MaybeReverify(_ =>
            {
                // The callback's argument is ignored; the button is refreshed and the launch
                // prompt decided purely from the manager's state after re-verify.
                RefreshButton();
                if (manager.ShouldPromptOnLaunch()) Open();
            });
    }

    private void OnDestroy()
    {
        // Unsubscribing stops the manager from calling RefreshButton on a destroyed component.
        if (manager != null) manager.OnStateChanged -= RefreshButton;
    }

    // ----------------------------------------------------------- toolbar button

    /// <summary>
    /// Places the Registration button as the immediate sibling after
    /// "project-save-btn", with projects-btn as a fallback if that button is
    /// missing.
    /// </summary>
    private void BuildToolbarButton(VisualElement root)
    {
        // Second-choice anchor, used only when "project-save-btn" is not found.
        Button anchor = root.Q<Button>("projects-btn");

        registrationBtn = new Button();
        registrationBtn.name = "registration-btn";
        registrationBtn.text = "Unregistered";
        registrationBtn.AddToClassList("tbtn");
        registrationBtn.AddToClassList("tbtn-edged");
        registrationBtn.AddToClassList("tbtn-danger");
        // One click opens a closed dialog or closes an open one.
        registrationBtn.clicked += Toggle;

        // Anchor preference: "project-save-btn" first, otherwise "projects-btn".
        Button saveAnchor = root.Q<Button>("project-save-btn") ?? anchor;
        if (saveAnchor != null && saveAnchor.parent != null)
        {
            var parent = saveAnchor.parent;
            int idx = parent.IndexOf(saveAnchor);
            // Inserting at idx + 1 makes the new button the anchor's next sibling; for example an
            // anchor at index 3 puts it at index 4 and shifts later buttons right.
            parent.Insert(idx + 1, registrationBtn);
        }
        else
        {
            // When neither anchor exists, the first element with class "tb-group" receives the
            // button; if that is missing too, the button is never attached, though the warning is
            // still logged.
            var group = root.Q(null, "tb-group");
            if (group != null) group.Add(registrationBtn);
            Debug.LogWarning("[RegistrationPanelController] projects-btn not found; registration button appended to first toolbar group instead.");
        }
    }

    /// <summary>
    /// Shows the toolbar button only once a license is on record.
    /// </summary>
    public void RefreshButton()
    {
        if (registrationBtn == null) return;
        // Treat a missing manager as unregistered.
        bool registered = manager != null && manager.IsRegistered();
        // Hide the whole button when there's no license (unregistered) rather than
        // showing a warning state.
        registrationBtn.style.display = registered ? DisplayStyle.Flex : DisplayStyle.None;
    }

    // ----------------------------------------------------------- dialog

    public void Toggle()
    {
        // A non-null overlay is the only "dialog is open" flag this class keeps.
        if (overlay != null) Close(); else Open();
    }

    public void Open()
    {
        // Without a parent element or a manager, there is nothing to build or show.
        if (appRoot == null || manager == null) return;
        Close();   // idempotent: tear down any stale overlay / confirm dialog first
        overlay = new VisualElement();
        overlay.AddToClassList("modal-overlay");
        overlay.focusable = true;   // keyboard shortcuts land here
        // The key handler reads the shared action fields at key time, so it follows whatever
        // SetDialogActions installs later.
        RegisterDialogKeys(overlay);

        var box = new VisualElement();
        box.AddToClassList("modal-box");
        // minWidth is set inline so it reliably wins over any global
        // .modal-box width - this dialog shows two full-width prose paragraphs.
        box.style.minWidth = 380f;
        overlay.Add(box);

        var title = new Label("JalnoNor Registration");
        title.AddToClassList("modal-title");
        title.style.marginBottom = 0;
        box.Add(title);

        var body = new VisualElement();
        body.style.marginTop = 8f;
        box.Add(body);

        // The body is filled by exactly one of the two views; both clear it first, so a view can
        // later be swapped in place.
        if (manager.IsRegistered())
            ShowRegisteredView(body);
        else
        {
            string headerMsg = null;
            // The upgrade message replaces the default "no license" text and is drawn in the error
            // colour by ShowUnregisteredView.
            if (manager.NeedsUpgrade())
                headerMsg = "Your license covers versions released through " + manager.UpdatesEndLocal().ToString("yyyy-MM-dd") +
                            ", and those versions are yours forever. This version is newer - purchase an upgrade to use it, or keep using a covered version.";
            ShowUnregisteredView(body, headerMsg);
        }

        // Attached last, so the dialog appears fully built.
        appRoot.Add(overlay);
    }

    /// <summary>
    /// Tears out the registration overlay AND the small confirmation dialog, if
    /// present. Safe when nothing is open.
    /// </summary>
    public void Close()
    {
        // The confirm dialog is removed first, so closing never leaves it floating over the app
        // without its parent dialog.
        if (confirmOverlay != null)
        {
            confirmOverlay.RemoveFromHierarchy();
            confirmOverlay = null;
        }
        if (overlay != null)
        {
            overlay.RemoveFromHierarchy();
            overlay = null;
        }
        // Clearing statusLabel makes late SetStatus calls, such as a Register reply arriving after
        // Close, do nothing. Clearing the actions makes Return and Esc inert until another dialog
        // sets them.
        statusLabel = null;
        defaultAction = null;
        cancelAction = null;
    }

    // ------------------------------------------------------------- view states

    private void ShowUnregisteredView(VisualElement body, string headerMsg)
    {
        // Clearing lets this view replace whatever the body showed before.
        body.Clear();
        var msg = new Label();
        msg.AddToClassList("modal-message");
        if (!string.IsNullOrEmpty(headerMsg))
        {
            msg.text = headerMsg;
            msg.style.color = ErrorText;
        }
        else
        {
            msg.text = "No active license was found on this computer.";
            msg.style.color = InfoText;
        }
        msg.style.whiteSpace = WhiteSpace.Normal;
        msg.style.marginBottom = 4;
        body.Add(msg);

        // The free-use note is hidden on the upgrade path, where the header already explains the
        // situation.
        if (!manager.NeedsUpgrade())
        {
            var evalMsg = new Label("You are welcome to use JalnoNor free of charge for as long as you like. Unregistered copies add a watermark to exported and copied textures; registering removes it.");
            evalMsg.AddToClassList("modal-message");
            evalMsg.style.color = InfoText;
            evalMsg.style.whiteSpace = WhiteSpace.Normal;
            evalMsg.style.marginBottom = 12;
            body.Add(evalMsg);
        }

        // Permanent purchase prompt - always visible on this view.
        var buyBtn = new Button();
        // The label follows NeedsUpgrade, matching the header chosen in Open.
        buyBtn.text = manager.NeedsUpgrade() ? "Buy a JalnoNor Upgrade" : "Buy a Copy of JalnoNor";
        buyBtn.AddToClassList("modal-btn");
        buyBtn.style.marginLeft = 0;
        buyBtn.style.marginTop = 4;
        buyBtn.style.marginBottom = 16;
        // Blue text and border.
        buyBtn.style.color = new Color(0.231f, 0.510f, 0.965f, 1f);
        buyBtn.style.borderTopColor = new Color(0.231f, 0.510f, 0.965f, 1f);
        buyBtn.style.borderBottomColor = new Color(0.231f, 0.510f, 0.965f, 1f);
        buyBtn.style.borderLeftColor = new Color(0.231f, 0.510f, 0.965f, 1f);
        buyBtn.style.borderRightColor = new Color(0.231f, 0.510f, 0.965f, 1f);
        buyBtn.clicked += () =>
        {
            // With no purchase URL configured, the click does nothing.
            if (!string.IsNullOrEmpty(manager.purchaseUrl))
                Application.OpenURL(manager.purchaseUrl);
        };
        body.Add(buyBtn);

        var sep = new VisualElement();
        sep.style.height = 1;
        sep.style.backgroundColor = new Color(0.11f, 0.125f, 0.153f, 1f);
        sep.style.marginBottom = 14;
        body.Add(sep);

        // Email entry.
        var emailLabel = new Label("Email Address");
        emailLabel.style.color = InfoText;
        emailLabel.style.fontSize = 11;
        emailLabel.style.marginBottom = 4;
        body.Add(emailLabel);

        var emailField = new TextField();
        emailField.value = "";
        StyleField(emailField);
        emailField.style.marginBottom = 12;
        body.Add(emailField);

        // Activation code (numeric, 5 digits).
        var codeLabel = new Label("Activation Code");
        codeLabel.style.color = InfoText;
        codeLabel.style.fontSize = 11;
        codeLabel.style.marginBottom = 4;
        body.Add(codeLabel);

        var codeField = new TextField();
        // maxLength caps typed input; the change callback below also trims anything longer.
        codeField.maxLength = 5;
        codeField.value = "";
        StyleField(codeField);
        codeField.style.unityTextAlign = TextAnchor.MiddleCenter;
        codeField.style.letterSpacing = 6f;
        codeField.style.fontSize = 18;
        codeField.style.marginBottom = 12;
        // For example, typing or pasting "12a3-45" becomes "12345", and "1234567" is cut to
        // "12345".
        codeField.RegisterValueChangedCallback(evt =>
        {
            // Strip non-digits as the user types.
            string cleaned = "";
            var nv = evt.newValue ?? "";
            for (int i = 0; i < nv.Length; i++)
            {
                char c = nv[i];
                if (c >= '0' && c <= '9') cleaned += c;
            }
            if (cleaned.Length > 5) cleaned = cleaned.Substring(0, 5);
            // SetValueWithoutNotify writes the cleaned text without raising another change event,
            // so this callback does not run on its own output.
            if (cleaned != evt.newValue) codeField.SetValueWithoutNotify(cleaned);
        });
        body.Add(codeField);

        // Kept in the field so SetStatus can update it from the activate action and from the
        // Register reply.
        statusLabel = new Label("");
        statusLabel.AddToClassList("modal-message");
        statusLabel.style.minHeight = 16;
        statusLabel.style.marginBottom = 10;
        statusLabel.style.color = InfoText;
        statusLabel.style.whiteSpace = WhiteSpace.Normal;
        body.Add(statusLabel);

        // Footer: Clear... left, Cancel + Activate right.
        var footer = new VisualElement();
        footer.style.flexDirection = FlexDirection.Row;
        footer.style.alignItems = Align.Center;
        footer.style.justifyContent = Justify.SpaceBetween;
        footer.style.marginTop = 4;
        body.Add(footer);

        // Opens the separate confirm dialog rather than clearing anything directly.
        var deleteBtn = BuildDestructiveButton("Clear...", ShowDeleteConfirm);
        footer.Add(deleteBtn);

        var rightGroup = new VisualElement();
        rightGroup.style.flexDirection = FlexDirection.Row;
        rightGroup.style.alignItems = Align.Center;
        footer.Add(rightGroup);

        var cancelBtn = new Button();
        cancelBtn.text = "Cancel";
        cancelBtn.AddToClassList("modal-btn");
        StyleActionButton(cancelBtn);
        // Closing here discards whatever was typed; a pending Register reply then finds
        // statusLabel null.
        cancelBtn.clicked += Close;
        rightGroup.Add(cancelBtn);

        var activateBtn = new Button();
        activateBtn.text = "Activate";
        activateBtn.AddToClassList("modal-btn");
        activateBtn.AddToClassList("save-opt-confirm");
        StyleActionButton(activateBtn);
        activateBtn.style.marginLeft = 8;
        // Activate gets the default ring because Return runs the same doActivate action.
        MakeDefaultButton(activateBtn);
        rightGroup.Add(activateBtn);

        Action doActivate = () =>
        {
            // Disabling the button during the request doubles as the busy flag, so Return or a
            // second click cannot send another request.
            if (!activateBtn.enabledSelf) return;   // re-entry guard (Return / click)
            string email = (emailField.value ?? "").Trim();
            string code = (codeField.value ?? "").Trim();
            // IndexOf < 1 rejects both a missing '@' (-1) and a leading one (0); "a@b" passes with
            // index 1.
            if (email.IndexOf('@') < 1) { SetStatus("Please enter a valid email address.", true); return; }
            // The change callback already keeps only digits, so a length of 5 means five digits.
            if (code.Length != 5) { SetStatus("Please enter your 5-digit activation code.", true); return; }
            activateBtn.SetEnabled(false);
            activateBtn.text = "Activating...";
            SetStatus("Contacting server...", false);
            manager.Register(email, code, (ok, message) =>
            {
                if (ok)
                {
                    RefreshButton();
                    // The registered view is shown only when a dialog is still open; it also
                    // replaces the keyboard actions with Close.
                    if (overlay != null) ShowRegisteredView(body);
                }
                else
                {
                    SetStatus(message, true);
                    // On failure, the button is re-enabled and relabelled so the user can correct
                    // the entry and retry.
                    activateBtn.SetEnabled(true);
                    activateBtn.text = "Activate";
                }
            });
        };
        activateBtn.clicked += () => doActivate();
        // Return submits the form and Esc closes the dialog.
        SetDialogActions(doActivate, Close);
        // Puts the caret in the first field when the form opens.
        emailField.Focus();
    }

    private void ShowRegisteredView(VisualElement body)
    {
        body.Clear();

        var title = new Label("JalnoNor is registered.");
        title.style.color = OkText;
        title.style.fontSize = 15;
        title.style.unityFontStyleAndWeight = FontStyle.Bold;
        title.style.marginBottom = 12;
        body.Add(title);

        // Empty values and DateTime.MinValue are both shown as "(unknown)".
        AddInfoLine(body, "Email", string.IsNullOrEmpty(manager.email) ? "(unknown)" : manager.email);
        var registeredAt = manager.RegisteredAtLocal();
        AddInfoLine(body, "Registered", registeredAt == DateTime.MinValue ? "(unknown)" : registeredAt.ToString("yyyy-MM-dd"));
        var updatesEnd = manager.UpdatesEndLocal();
        AddInfoLine(body, "Free updates through", updatesEnd == DateTime.MinValue ? "(unknown)" : updatesEnd.ToString("yyyy-MM-dd"));
        AddInfoLine(body, "This version", "covered - yours forever");

        var footer = new VisualElement();
        footer.style.flexDirection = FlexDirection.Row;
        footer.style.alignItems = Align.Center;
        footer.style.justifyContent = Justify.SpaceBetween;
        footer.style.marginTop = 18;
        body.Add(footer);

        var deleteBtn = BuildDestructiveButton("Clear...", ShowDeleteConfirm);
        footer.Add(deleteBtn);

        var doneBtn = new Button();
        doneBtn.text = "Done";
        doneBtn.AddToClassList("modal-btn");
        StyleActionButton(doneBtn);
        MakeDefaultButton(doneBtn);
        doneBtn.clicked += Close;
        footer.Add(doneBtn);

        // In this view, Return and Esc both just close the dialog.
        SetDialogActions(Close, Close);
    }

    // ------------------------------------------------------------- dialog keys

    private void SetDialogActions(Action def, Action cancel)
    {
        defaultAction = def;
        cancelAction = cancel;
    }

    /// <summary>
    /// Registers the dialog's keyboard behaviour: Esc (or Ctrl/Cmd+Delete)
    /// runs the cancel action, Return runs the default action. Callbacks
    /// registered on the overlay bubble up from focused children.
    /// </summary>
    private void RegisterDialogKeys(VisualElement ve)
    {
        ve.RegisterCallback<KeyDownEvent>(evt =>
        {
            // Esc, or Delete held with Ctrl or Command, counts as cancel.
            if (evt.keyCode == KeyCode.Escape
                || (evt.keyCode == KeyCode.Delete && (evt.commandKey || evt.ctrlKey)))
            {
                // Propagation stops only when an action actually ran, so with no action set the
                // key continues to ancestors.
                if (cancelAction != null) { cancelAction(); evt.StopPropagation(); }
            }
            else if (evt.keyCode == KeyCode.Return || evt.keyCode == KeyCode.KeypadEnter)
            {
                if (defaultAction != null) { defaultAction(); evt.StopPropagation(); }
            }
        });
    }

    /// <summary>
    /// Footer-button metrics, inline so they reliably beat the blanket
    /// .modal-btn padding/margin.
    /// </summary>
    private void StyleActionButton(Button b)
    {
        b.style.minWidth = 74;
        b.style.marginTop = 0;
        b.style.marginBottom = 0;
    }

    /// <summary>
    /// Gives a primary (Return-default) button a 2px default-ring border.
    /// </summary>
    private void MakeDefaultButton(Button b)
    {
        // Chained assignment gives all four border widths 2px.
        b.style.borderLeftWidth = b.style.borderRightWidth = b.style.borderTopWidth = b.style.borderBottomWidth = 2f;
        b.style.borderTopColor = b.style.borderBottomColor = b.style.borderLeftColor = b.style.borderRightColor = DefaultRing;
    }

    private Button BuildDestructiveButton(string text, Action onClick)
    {
        var btn = new Button();
        btn.text = text;
        btn.AddToClassList("modal-btn");
        StyleActionButton(btn);
        btn.style.marginLeft = 0;
        btn.style.color = ErrorText;
        // Used for both Clear... buttons, each wired to ShowDeleteConfirm.
        btn.clicked += onClick;
        return btn;
    }

    /// <summary>
    /// The yellow caution triangle at the left of the delete confirmation's
    /// title row, with a "!" mark drawn on top.
    /// </summary>
    private VisualElement BuildCautionIcon()
    {
        var wrap = new VisualElement();
        wrap.style.width = 40;
        wrap.style.height = 40;
        wrap.style.marginRight = 14;
        wrap.style.flexShrink = 0;
        // Ignoring picking lets clicks pass through the icon to the elements under it.
        wrap.pickingMode = PickingMode.Ignore;

        var tri = Resources.Load<Texture2D>("Icons/triangle");
        // If the texture cannot be loaded, no triangle is drawn and only the "!" mark shows.
        if (tri != null)
        {
            wrap.style.backgroundImage = new StyleBackground(tri);
            wrap.style.unityBackgroundImageTintColor = CautionFill;
        }

        var exclaim = new Label("!");
        // Absolute positioning with left and right at 0 spans the full 40px width, so the centred
        // text sits in the middle, 13px down.
        exclaim.style.position = Position.Absolute;
        exclaim.style.left = 0;
        exclaim.style.right = 0;
        exclaim.style.top = 13;
        exclaim.style.unityTextAlign = TextAnchor.MiddleCenter;
        exclaim.style.unityFontStyleAndWeight = FontStyle.Bold;
        exclaim.style.fontSize = 15;
        exclaim.style.color = CautionFill;
        wrap.Add(exclaim);

        return wrap;
    }

    // ------------------------------------------------------ delete confirm

    /// <summary>
    /// Small standalone confirmation dialog before deleting the license, styled
    /// with the shared .modal-* classes.
    /// </summary>
    private void ShowDeleteConfirm()
    {
        // Same guard as Open.
        if (appRoot == null || manager == null) return;

        // Preserve the live registration dialog's keyboard actions so this
        // confirm replaces them, then restores them on either dismiss path.
        var prevDefault = defaultAction;
        var prevCancel = cancelAction;

        confirmOverlay = new VisualElement();
        confirmOverlay.AddToClassList("modal-overlay");
        confirmOverlay.focusable = true;
        // This overlay gets its own handler; it reads the same shared fields, which
        // SetDialogActions below points at this dialog.
        RegisterDialogKeys(confirmOverlay);

        var box = new VisualElement();
        box.AddToClassList("modal-box");
        box.style.minWidth = 380f;
        confirmOverlay.Add(box);

        // Title row: caution glyph beside the message text.
        var titleRow = new VisualElement();
        titleRow.style.flexDirection = FlexDirection.Row;
        titleRow.style.alignItems = Align.FlexStart;
        box.Add(titleRow);

        var caution = BuildCautionIcon();
        titleRow.Add(caution);

        var textCol = new VisualElement();
        textCol.style.flexGrow = 1;
        titleRow.Add(textCol);

        var msg = new Label("Delete the license from this computer?");
        msg.AddToClassList("modal-message");
        msg.style.color = EditableText;
        msg.style.unityFontStyleAndWeight = FontStyle.Bold;
        msg.style.whiteSpace = WhiteSpace.Normal;
        msg.style.marginBottom = 8;
        textCol.Add(msg);

        var hint = new Label("This only removes the license stored on this machine. " +
                             "If your license is still active, you can re-enter your email and " +
                             "activation code to reactivate it at any time.");
        hint.AddToClassList("modal-message");
        hint.style.color = InfoText;
        hint.style.whiteSpace = WhiteSpace.Normal;
        textCol.Add(hint);

        var footer = new VisualElement();
        footer.style.flexDirection = FlexDirection.Row;
        footer.style.alignItems = Align.Center;
        footer.style.justifyContent = Justify.FlexEnd;
        footer.style.marginTop = 18;
        box.Add(footer);

        // Shared by Cancel, Return and Esc; it removes only this overlay and hands the keys back
        // to the registration dialog.
        Action closeConfirm = () =>
        {
            if (confirmOverlay != null)
            {
                confirmOverlay.RemoveFromHierarchy();
                confirmOverlay = null;
            }
            // Restore the outer dialog's keyboard actions.
            defaultAction = prevDefault;
            cancelAction = prevCancel;
        };

        var deleteBtn = new Button();
        deleteBtn.text = "Delete License";
        deleteBtn.AddToClassList("modal-btn");
        StyleActionButton(deleteBtn);
        deleteBtn.style.marginLeft = 0;
        deleteBtn.style.color = ErrorText;
        deleteBtn.clicked += () =>
        {
            // Order matters: clear the stored license and refresh the button first, then close the
            // confirm (restoring actions that Close discards anyway), then rebuild via Open, which
            // checks IsRegistered again to choose a view.
            manager.ClearCache();
            RefreshButton();
            closeConfirm();
            Close();          // close the registration dialog too
            Open();           // reopen it, now showing the unregistered form
        };
        footer.Add(deleteBtn);

        var cancelBtn = new Button();
        cancelBtn.text = "Cancel";
        cancelBtn.AddToClassList("modal-btn");
        StyleActionButton(cancelBtn);
        cancelBtn.style.marginLeft = 8;
        MakeDefaultButton(cancelBtn);
        cancelBtn.clicked += () => closeConfirm();
        footer.Add(cancelBtn);

        // Return/Esc dismiss without deleting, like clicking Cancel.
        SetDialogActions(() => closeConfirm(), () => closeConfirm());

        // Added after the registration overlay, so it is the later child of appRoot.
        appRoot.Add(confirmOverlay);
        // Focus starts on Cancel, so keyboard events reach this overlay's handler from the start.
        cancelBtn.Focus();                             // safe default focus
    }

    // ------------------------------------------------------------- view helpers

    private void AddInfoLine(VisualElement body, string label, string value)
    {
        // Renders as one line of the form "Label: value".
        var lbl = new Label(label + ": " + value);
        lbl.AddToClassList("modal-message");
        lbl.style.color = InfoText;
        lbl.style.marginBottom = 4;
        lbl.style.whiteSpace = WhiteSpace.Normal;
        body.Add(lbl);
    }

    private void SetStatus(string text, bool isError)
    {
        // Null when no form is built or the dialog has been closed.
        if (statusLabel == null) return;
        statusLabel.text = text;
        statusLabel.style.color = isError ? ErrorText : InfoText;
    }

    /// <summary>
    /// Inline recolour of a text field: dark fill, light text and a subtle
    /// border line.
    /// </summary>
    private void StyleField(TextField field)
    {
        field.style.color = EditableText;
        field.style.marginTop = 0;
        field.style.marginBottom = 0;
        field.AddToClassList("reg-field");
        // Three lookups, by element name first and then by two class names, find the inner input;
        // when none matches, only the outer field is styled.
        var input = field.Q("unity-text-input") ?? field.Q(className: "unity-base-text-field__input") ?? field.Q(className: "unity-text-field__input");
        if (input != null)
        {
            input.style.backgroundColor = FieldBg;
            input.style.color = EditableText;
            input.style.borderTopColor = input.style.borderBottomColor =
                input.style.borderLeftColor = input.style.borderRightColor = FieldLine;
        }
    }

    // --------------------------------------------------------------- shared

    // Shared registration-dialog colours.
    private static readonly Color CautionFill = new Color(0.965f, 0.812f, 0.196f, 1f);
    /// <summary>
    /// Applied by MakeDefaultButton to the Activate, Done and confirm-dialog Cancel buttons.
    /// </summary>
    private static readonly Color DefaultRing = new Color(0.545f, 0.851f, 1f, 1f);      // default-button ring

    private static readonly Color EditableText = new Color(0.96f, 0.97f, 0.99f, 1f);
    private static readonly Color InfoText     = new Color(0.541f, 0.569f, 0.627f, 1f);
    private static readonly Color ErrorText    = new Color(0.973f, 0.443f, 0.443f, 1f);
    private static readonly Color OkText       = new Color(0.290f, 0.871f, 0.502f, 1f);
    private static readonly Color FieldBg      = new Color(0.086f, 0.102f, 0.129f, 1f);  // #161a21
    private static readonly Color FieldLine    = new Color(0.149f, 0.169f, 0.204f, 1f);
}
