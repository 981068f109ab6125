using System;
using System.Globalization;
using UnityEngine;
using UnityEngine.UIElements;

// Confirmation prompt shown before a wireframe build. The build creates a second mesh of every edge in
// the model, which can take a while on a large model, so the app asks first and offers an out.

public class WireframeConfirmDialogController : MonoBehaviour
{
    /// <summary>
    /// Optional; when left unset it is looked up at Initialize, including inactive objects.
    /// </summary>
    public UIThemeController theme;

    private UIDocument uiDocument;
    private VisualElement appRoot, overlay, box;
    private Action pendingCancel;

    public void Initialize(UIDocument doc)
    {
        uiDocument = doc;
        if (uiDocument != null)
        {
            VisualElement root = uiDocument.rootVisualElement;
            // The overlay is attached to the element carrying the "app" class so it inherits the
            // app's styling; the document root is the fallback when no such element exists.
            appRoot = root.Q<VisualElement>(null, "app") ?? root;
        }
        if (theme == null) theme = FindObjectOfType<UIThemeController>(true);
    }

    /// <summary>Show the prompt. onConfirm runs on "Do it"; onCancel runs on cancel, Esc and outside-click.</summary>
    public void Show(int polygons, Action onConfirm, Action onCancel)
    {
        // Without a host element no prompt can be shown, so the build proceeds as if confirmed
        // rather than silently doing nothing.
        if (appRoot == null)
        {
            Debug.LogWarning("[WireframeConfirmDialog] Not initialized.");
            onConfirm?.Invoke();
            return;
        }

        // Tears down any prompt already open so only one overlay exists. Its pending cancel is
        // dropped without being invoked.
        Hide();
        pendingCancel = onCancel;

        overlay = new VisualElement();
        overlay.AddToClassList("modal-overlay");
        // Only a press on the dimmed overlay itself cancels. Presses inside the box have a
        // different target and fall through.
        overlay.RegisterCallback<PointerDownEvent>(evt => { if (evt.target == overlay) Cancel(); });
        overlay.RegisterCallback<KeyDownEvent>(evt =>
        {
            if (evt.keyCode != KeyCode.Escape) return;
            // Stopped so Esc does not also reach handlers further up the tree.
            Cancel(); evt.StopPropagation();
        });

        box = new VisualElement();
        box.AddToClassList("modal-box");
        overlay.Add(box);

        BuildView(polygons, onConfirm);

        // Added last, so the view is fully built before it becomes visible.
        appRoot.Add(overlay);
    }

    public void Hide()
    {
        if (overlay != null)
        {
            overlay.RemoveFromHierarchy();
            overlay = null;
        }
        box = null;
        // Clearing this means a later Cancel or Hide can never run the previous prompt's cancel
        // callback.
        pendingCancel = null;
    }

    private void BuildView(int polygons, Action onConfirm)
    {
        box.Clear();

        Label title = new Label("Set Up Wireframe?");
        title.AddToClassList("modal-title");
        box.Add(title);

        Label msg = new Label(
            "A JalnoNor wireframe is not just a display mode - behind the scenes it builds an entire " +
            "second mesh of every edge in your model. This model is " + FormatPolys(polygons) + " polygons, " +
            "so that build will take a while. A progress bar will show while it works, and you can cancel " +
            "it at any point.");
        msg.AddToClassList("modal-message");
        box.Add(msg);

        VisualElement buttons = new VisualElement();
        buttons.AddToClassList("modal-buttons");
        box.Add(buttons);

        Button cancel = new Button();
        cancel.text = "Cancel";
        cancel.AddToClassList("modal-btn");
        cancel.clicked += Cancel;
        buttons.Add(cancel);

        Button opt = new Button();
        opt.text = "Do it, I can wait";
        opt.AddToClassList("modal-btn");
        opt.AddToClassList("save-opt-confirm");
        // Clears the pending cancel before Hide so confirming never also counts as a cancel, then
        // confirms after the overlay is gone.
        opt.clicked += () => { pendingCancel = null; Hide(); onConfirm?.Invoke(); };
        buttons.Add(opt);

        // Focus starts on the confirm button, so Enter accepts. Deferred until the overlay is in a panel.
        opt.schedule.Execute(() => opt.Focus());
    }

    private void Cancel()
    {
        // The callback is taken before Hide clears it. It runs after the overlay is removed, so it
        // may open another prompt without this one interfering.
        Action onCancel = pendingCancel;
        pendingCancel = null;
        Hide();
        onCancel?.Invoke();
    }

    private static string FormatPolys(int n)
    {
        // Invariant culture gives the same grouping on every locale, e.g. 1234567 becomes
        // "1,234,567".
        return n.ToString("N0", CultureInfo.InvariantCulture);
    }
}
