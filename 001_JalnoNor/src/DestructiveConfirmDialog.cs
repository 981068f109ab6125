using System;
using UnityEngine;
using UnityEngine.UIElements;

// In-app confirmation for an irreversible action, shown as a modal card over the app root.
//
// Cancel is the focused default, and Escape, Enter and Cmd/Ctrl+Period all cancel: a
// destructive control must never own Enter.
public static class DestructiveConfirmDialog
{
    public static VisualElement Show(
        VisualElement appRoot,
        string title,
        string message,
        string confirmText,
        Action onConfirm,
        Action onCancel = null)
    {
        if (appRoot == null)
        {
            // Never run the action without asking first: no root means no way to show the
            // card, so the only fail-safe direction is a no-op.
            Debug.LogWarning("[DestructiveConfirmDialog] No app root - refusing to run \"" + confirmText + "\" without asking.");
            return null;
        }

        var overlay = new VisualElement();
        overlay.AddToClassList("modal-overlay");
        // The overlay must be focusable to take part in focus. Key presses on the focused Cancel
        // button bubble up to this handler.
        overlay.focusable = true;

        // The Cancel button and the cancel keys share this path. The overlay is removed before
        // onCancel runs, so the callback sees the modal already gone.
        Action cancel = () =>
        {
            overlay.RemoveFromHierarchy();
            if (onCancel != null) onCancel.Invoke();
        };

        overlay.RegisterCallback<KeyDownEvent>(evt =>
        {
            if (evt.keyCode == KeyCode.Escape ||
                evt.keyCode == KeyCode.Return ||
                evt.keyCode == KeyCode.KeypadEnter ||
                (evt.keyCode == KeyCode.Period &&
                 (evt.commandKey || evt.ctrlKey)))
            {
                cancel();
                // Stopping propagation keeps these keys from reaching handlers beneath the modal.
                evt.StopPropagation();
            }
        }, TrickleDown.NoTrickleDown);

        var card = new VisualElement();
        card.AddToClassList("modal-box");
        overlay.Add(card);

        // Head row (icon tile, title) and body (message, buttons). The confirm button comes
        // first in the row; Cancel still takes the initial focus.
        var head = new VisualElement();
        head.AddToClassList("modal-head");
        card.Add(head);

        var iconTile = new VisualElement();
        iconTile.AddToClassList("modal-icon-tile");
        var icon = new VisualElement();
        icon.AddToClassList("modal-icon-glyph");
        icon.pickingMode = PickingMode.Ignore;
        iconTile.Add(icon);
        head.Add(iconTile);

        var titleLabel = new Label(title);
        titleLabel.AddToClassList("modal-title");
        titleLabel.AddToClassList("modal-head-title");
        head.Add(titleLabel);

        var messageLabel = new Label(message);
        messageLabel.AddToClassList("modal-message");
        card.Add(messageLabel);

        var buttons = new VisualElement();
        buttons.AddToClassList("modal-buttons");
        card.Add(buttons);

        var confirm = new Button();
        confirm.text = confirmText;
        confirm.AddToClassList("modal-btn");
        confirm.AddToClassList("modal-btn-danger");
        confirm.clicked += () =>
        {
            // Removing the overlay first means onConfirm runs with the modal already dismissed.
            overlay.RemoveFromHierarchy();
            if (onConfirm != null) onConfirm.Invoke();
        };
        buttons.Add(confirm);

        var cancelBtn = new Button();
        cancelBtn.text = "Cancel";
        cancelBtn.AddToClassList("modal-btn");
        cancelBtn.AddToClassList("modal-btn-default");
        cancelBtn.clicked += () => cancel();

        buttons.Add(cancelBtn);

        // The overlay joins the tree before Focus is called, because an element outside a panel
        // cannot take focus.
        appRoot.Add(overlay);
        cancelBtn.Focus();

        // Callers get the overlay back. Removing it directly runs neither callback.
        return overlay;
    }
}
