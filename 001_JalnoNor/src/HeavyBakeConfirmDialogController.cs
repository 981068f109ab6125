/*
 * Shows a modal confirmation before a bake from a source with many triangles, and passes the
 * user's choice to one of two callbacks. Initialize must run first to find the host element; if it
 * has not, Show logs a warning and runs the confirm callback at once. Show rebuilds the overlay
 * and box on every call and keeps the cancel callback in pendingCancel. A press on the backdrop,
 * Escape, or the Cancel button all end in Cancel, while the confirm button hides the dialog
 * without running the cancel callback.
 */
using System;
using UnityEngine;
using UnityEngine.UIElements;

public class HeavyBakeConfirmDialogController : MonoBehaviour
{
    public UIThemeController theme;

    UIDocument uiDocument;
    VisualElement appRoot;
    VisualElement overlay;
    VisualElement box;
    Action pendingCancel;

    public void Initialize(UIDocument doc)
    {
        uiDocument = doc;
        if (uiDocument != null)
        {
            VisualElement root = uiDocument.rootVisualElement;
            // Q(null, "app") finds the first descendant with the "app" class; falling back to the
            // root keeps the dialog usable in documents without one.
            appRoot = root.Q(null, "app") ?? root;
        }
        if (theme == null) theme = FindObjectOfType<UIThemeController>(true);
    }

    public void Show(long triangles, string sourceName, Action onConfirm, Action onCancel)
    {
        if (appRoot == null)
        {
            Debug.LogWarning("[HeavyBakeConfirmDialog] Not initialized.");
            if (onConfirm != null) onConfirm();
            return;
        }

        // Hide first so a second Show replaces any open dialog instead of stacking overlays; it
        // drops the earlier cancel callback without running it.
        Hide();
        pendingCancel = onCancel;

        overlay = new VisualElement();
        overlay.AddToClassList("modal-overlay");
        overlay.RegisterCallback<PointerDownEvent>(evt =>
        {
            // Only presses directly on the backdrop cancel, since presses inside the box have the
            // box or one of its children as target.
            if (evt.target == overlay) Cancel();
        }, TrickleDown.NoTrickleDown);
        // Key events only reach the overlay when focus is inside it, which the scheduled focus of
        // the confirm button provides.
        overlay.RegisterCallback<KeyDownEvent>(evt =>
        {
            if (evt.keyCode != KeyCode.Escape) return;
            Cancel();
            evt.StopPropagation();
        }, TrickleDown.NoTrickleDown);
        box = new VisualElement();
        box.AddToClassList("modal-box");
        overlay.Add(box);
        BuildView(triangles, sourceName, onConfirm);
        appRoot.Add(overlay);
    }

    public void Hide()
    {
        if (overlay != null) { overlay.RemoveFromHierarchy(); overlay = null; }
        box = null;
        pendingCancel = null;
    }

    void BuildView(long triangles, string sourceName, Action onConfirm)
    {
        box.Clear();

        var title = new Label("Bake From a Heavy Source?");
        title.AddToClassList("modal-title");
        box.Add(title);

        string what = string.IsNullOrEmpty(sourceName) ? "The selected source" : "\"" + sourceName + "\"";
        var message = new Label(what + " has " + FormatCount(triangles) + " triangles. Before JalnoNor can trace detail off it, it has to build a physics surface over every one of those triangles, and at this size that can take anywhere from several seconds to a few minutes and use a lot of memory. The progress bar will keep moving and you can cancel at any point. If you picked the wrong source, back out and choose a lighter one.");
        message.AddToClassList("modal-message");
        box.Add(message);

        var buttons = new VisualElement();
        buttons.AddToClassList("modal-buttons");
        box.Add(buttons);

        var cancelBtn = new Button { text = "Cancel" };
        cancelBtn.AddToClassList("modal-btn");
        cancelBtn.clicked += Cancel;
        buttons.Add(cancelBtn);

        var confirmBtn = new Button { text = "Do it, I can wait" };
        confirmBtn.AddToClassList("modal-btn");
        confirmBtn.AddToClassList("save-opt-confirm");
        // onConfirm runs after the dialog is removed, so the callback is free to open another
        // dialog.
        confirmBtn.clicked += () =>
        {
            pendingCancel = null;
            Hide();
            if (onConfirm != null) onConfirm();
        };
        buttons.Add(confirmBtn);
        // Focus is scheduled rather than immediate because Show attaches the overlay to the panel
        // only after BuildView returns.
        confirmBtn.schedule.Execute(() => confirmBtn.Focus());
    }

    void Cancel()
    {
        // The callback is copied before Hide, which nulls pendingCancel, and runs after the dialog
        // is gone.
        Action cb = pendingCancel;
        pendingCancel = null;
        Hide();
        if (cb != null) cb();
    }

    static string FormatCount(long n)
    {
        // "N0" under the invariant culture groups thousands with commas and drops decimals, so
        // 2500000 becomes "2,500,000".
        return n.ToString("N0", System.Globalization.CultureInfo.InvariantCulture);
    }
}
