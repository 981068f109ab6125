using UnityEngine;
using UnityEngine.UIElements;

namespace JalnoNor.SpherePainter
{
    /// <summary>
    /// The modal that asks before a panorama gets resized on the way in.
    /// </summary>
    public class PanoramaFitDialog : MonoBehaviour
    {
        /// <summary>
        /// Set true only while an overlay is up and its callback still pending; cleared by accept,
        /// dismiss and CancelIfShowing alike.
        /// </summary>
        public bool IsShowing;
        /// <summary>
        /// Recorded even when no UI exists, so the size last offered can be read back after a
        /// refused open.
        /// </summary>
        public Vector2Int lastOfferedSize;

        private VisualElement appRoot;
        private VisualElement overlay;
        private System.Action onAccepted;

        /// <summary>
        /// Wires the dialog to the host document, on which it builds its own overlay
        /// at show time rather than on the document's root.
        /// </summary>
        public void Initialize(UIDocument doc)
        {
            if (doc == null) return;
            VisualElement root = doc.rootVisualElement;
            // Prefers the element classed "app" so the overlay covers the whole app; falls back to
            // the document root when there is none.
            appRoot = root.Q(null, "app") ?? root;
        }

        /// <summary>
        /// Shows the dialog. <paramref name="accepted"/> runs once if the user opens
        /// the image at the offered size, and never otherwise.
        /// </summary>
        public void Show(int sourceW, int sourceH, int fitW, int fitH,
                         string costSentence, System.Action accepted)
        {
            lastOfferedSize = new Vector2Int(fitW, fitH);

            // Without a root there is nowhere to ask, so the callback is dropped and nothing is
            // opened or resized.
            if (appRoot == null)
            {
                Debug.LogWarning("[PanoramaFitDialog] No UI available; the image was not opened rather than resized without asking.");
                return;
            }

            // Replaces any earlier pending callback; BuildOverlay also removes the earlier
            // overlay, so only one dialog is ever live.
            onAccepted = accepted;
            IsShowing = true;
            BuildOverlay(sourceW, sourceH, fitW, fitH, costSentence);
        }

        /// <summary>
        /// Drops the pending callback without running it, so a later accept can never open a stale
        /// image.
        /// </summary>
        public void CancelIfShowing()
        {
            IsShowing = false;
            onAccepted = null;
            RemoveOverlay();
        }

        private void BuildOverlay(int sourceW, int sourceH, int fitW, int fitH, string costSentence)
        {
            // Showing twice would otherwise stack two overlays, with the first left holding focus
            // and keys.
            RemoveOverlay();

            overlay = new VisualElement();
            overlay.AddToClassList("modal-overlay");
            // Must be focusable for the key callback to fire; trickle-down lets it see keys before
            // the focused button does.
            overlay.focusable = true;
            // Return accepts; Escape, or Cmd/Ctrl + Period, dismisses.
            overlay.RegisterCallback<KeyDownEvent>(evt =>
            {
                if (evt.keyCode == KeyCode.Return || evt.keyCode == KeyCode.KeypadEnter)
                {
                    Accept();
                    evt.StopPropagation();
                }
                else if (evt.keyCode == KeyCode.Escape ||
                         (evt.keyCode == KeyCode.Period && (evt.commandKey || evt.ctrlKey)))
                {
                    Dismiss();
                    evt.StopPropagation();
                }
            }, TrickleDown.TrickleDown);

            VisualElement box = new VisualElement();
            box.AddToClassList("modal-box");
            overlay.Add(box);

            Label title = new Label("Panorama Is Larger Than The Canvas");
            title.AddToClassList("modal-title");
            box.Add(title);

            Label message = new Label(
                $"This image is {sourceW} x {sourceH}, which is more than JalnoNor will paint on.\n\n" +
                $"Open it at {fitW} x {fitH} instead? {costSentence}\n\n" +
                $"The image is resized once, on the way in. After that nothing is resampled, " +
                $"and the panorama you export comes back out at {fitW} x {fitH}.");
            message.AddToClassList("modal-message");
            box.Add(message);

            VisualElement buttons = new VisualElement();
            buttons.AddToClassList("modal-buttons");
            box.Add(buttons);

            Button openBtn = new Button(() => Accept());
            openBtn.text = $"Open at {fitW} x {fitH}";
            openBtn.AddToClassList("modal-btn");
            openBtn.AddToClassList("modal-btn-default");
            buttons.Add(openBtn);

            Button cancelBtn = new Button(() => Dismiss());
            cancelBtn.text = "Cancel";
            cancelBtn.AddToClassList("modal-btn");
            buttons.Add(cancelBtn);

            // Over the whole app rather than inside the modal layer, so the dialog reads as
            // the one thing that can be done right now.
            appRoot.Add(overlay);
            // Added last, so it is brought in front of anything added to the root after it was
            // built.
            overlay.BringToFront();
            // Focus on the default button, so Return works without a click.
            openBtn.Focus();
        }

        private void Accept()
        {
            // Copied and cleared before the overlay goes and before invoking, so a callback that
            // shows the dialog again keeps its own new callback and a double accept runs it only
            // once.
            var action = onAccepted;
            IsShowing = false;
            onAccepted = null;
            RemoveOverlay();
            action?.Invoke();
        }

        private void Dismiss()
        {
            IsShowing = false;
            onAccepted = null;
            RemoveOverlay();
        }

        private void RemoveOverlay()
        {
            if (overlay != null)
            {
                overlay.RemoveFromHierarchy();
                overlay = null;
            }
        }
    }
}
