using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

// The section that turns a part's own albedo into a normal channel. This controller owns
// the section's slider block and its Preview / Apply button, and runs the preview through
// the shared view cascade.
public class DetailNormalPanel : MonoBehaviour
{
    public DetailNormalExtractor extractor;
    public PbrChannelsPanel channelsPanel;
    public SubmeshSelectionController submeshSelection;
    public StatusBarController statusBar;
    // Display cascade run when a preview opens. Null skips the cascade.
    public PbrViewCascade viewCascade;

    Slider radiusSlider;
    Slider strengthSlider;
    Label radiusValue;
    Label strengthValue;
    Button goBtn;
    Button cancelBtn;
    Label status;

    public void Initialize(UIDocument doc)
    {
        if (doc == null || doc.rootVisualElement == null) return;
        if (extractor == null) return;

        var root = doc.rootVisualElement;

        radiusSlider = root.Q<Slider>("normal-albedo-radius-slider");
        strengthSlider = root.Q<Slider>("normal-albedo-strength-slider");
        radiusValue = root.Q<Label>("normal-albedo-radius-value");
        strengthValue = root.Q<Label>("normal-albedo-strength-value");
        goBtn = root.Q<Button>("normal-albedo-go-btn");
        cancelBtn = root.Q<Button>("normal-albedo-cancel-btn");
        status = root.Q<Label>("normal-albedo-status");

        if (radiusSlider != null)
        {
            // Registering a callback does not fire for the current value, so the extractor is
            // seeded from the slider's starting value here.
            extractor.radiusTexels = radiusSlider.value;
            radiusSlider.RegisterValueChangedCallback(evt =>
            {
                extractor.radiusTexels = evt.newValue;
                if (radiusValue != null) radiusValue.text = evt.newValue.ToString("0.0");
                // Tick does nothing unless a preview is open, so dragging while idle only stores
                // the value.
                Tick();
            });
        }
        if (strengthSlider != null)
        {
            extractor.strength = strengthSlider.value;
            strengthSlider.RegisterValueChangedCallback(evt =>
            {
                extractor.strength = evt.newValue;
                if (strengthValue != null) strengthValue.text = evt.newValue.ToString("0.00");
                Tick();
            });
        }

        if (goBtn != null) goBtn.clicked += Go;
        if (cancelBtn != null) cancelBtn.clicked += () => Close(keep: false);

        // Collapsing the section is the same thing as clicking away from it.
        var section = root.Q<CollapsibleSection>("section-normal-from-albedo");
        if (section != null)
        {
            section.OnToggled += collapsed =>
            {
                if (collapsed) Close(keep: false);
            };
        }

        // Switching submeshes while a preview is up backs the preview out first.
        if (submeshSelection != null)
        {
            // Unsubscribing first keeps a repeated Initialize from leaving two handlers attached.
            submeshSelection.OnSelectionChanged -= HandleSelectionChanged;
            submeshSelection.OnSelectionChanged += HandleSelectionChanged;
        }

        RefreshButtons();
    }

    void Go()
    {
        if (extractor == null) return;
        if (extractor.previewing)
        {
            Close(keep: true);
        }
        else
        {
            Open();
        }
    }

    public void Open()
    {
        if (extractor == null) return;

        if (!extractor.BeginPreview())
        {
            Report(extractor.lastFailure);
            return;
        }

        if (!extractor.UpdatePreview())
        {
            // The failure is read before CancelPreview, so the report gives the reason the update
            // failed.
            string failure = extractor.lastFailure;
            extractor.CancelPreview();
            RefreshButtons();
            Report(failure);
            return;
        }

        RefreshButtons();
        string cascade = RunViewCascade();
        // A tangent note from the extractor replaces the default guidance rather than being added
        // to it.
        string message = string.IsNullOrEmpty(extractor.lastTangentNote)
            ? "Previewing. Drag the sliders to tune, then Apply."
            : extractor.lastTangentNote;
        if (!string.IsNullOrEmpty(cascade)) message = message + " " + cascade;
        Report(message);
    }

    // Runs the view cascade on the selected submesh, or on everything when none is selected.
    // Returns the cascade's sentence, or empty when there is no cascade.
    public string RunViewCascade()
    {
        if (viewCascade == null) return "";
        int index = submeshSelection != null ? submeshSelection.SelectedIndex : -1;
        // A negative index means nothing is selected, so the cascade runs on every submesh.
        if (index < 0) return viewCascade.Run();
        var picked = new List<int>(1);
        picked.Add(index);
        return viewCascade.Run(picked);
    }

    // Recompute the preview on every slider change while previewing. A failed update backs
    // the preview out and reports why.
    void Tick()
    {
        if (extractor == null || !extractor.previewing) return;
        if (!extractor.UpdatePreview())
        {
            // The reason is captured before Close, and reported after Close's own message, so it
            // is the one left showing.
            string failure = extractor.lastFailure;
            Close(keep: false);
            Report(failure);
        }
    }

    public void Close(bool keep)
    {
        if (extractor == null) return;

        // Whether a preview was open is taken before commit or cancel changes it. With no preview
        // open, Close only refreshes the buttons and reports nothing, so collapsing the section or
        // changing the selection while idle stays silent.
        bool wasPreviewing = extractor.previewing;
        if (keep) extractor.CommitPreview();
        else extractor.CancelPreview();

        RefreshButtons();

        if (!wasPreviewing) return;

        if (keep)
        {
            // The committed map lands in the Normal channel, so the deck re-reads its slots.
            if (channelsPanel != null) channelsPanel.RefreshAllocation();

            // The hint to turn on PBR Display is added only when the cascade's paint engine is
            // missing or not showing that display.
            bool displayOn = viewCascade != null && viewCascade.paintEngine != null && viewCascade.paintEngine.useSmpPbrDisplay;
            Report(displayOn ? "Written to the Normal channel." : "Written to the Normal channel. Turn PBR Display on to see it.");
        }
        else
        {
            Report("Cancelled. The Normal channel is back as it was.");
        }
    }

    // Go's label is a quiet toggle rather than a pair of fighting state tints: between
    // presses it offers the start, and while the preview is up it offers the commit.
    void RefreshButtons()
    {
        bool previewing = extractor != null && extractor.previewing;
        if (goBtn != null)
        {
            goBtn.text = previewing ? "Apply" : "Preview";
            goBtn.tooltip = previewing
                ? "Keep this normal map. One Ctrl+Z takes the whole thing back."
                : "Estimate a normal map from this part's color and show it on the model. " +
                  "Nothing is committed until you press Apply.";
        }
        if (cancelBtn != null)
        {
            // Cancel only has meaning while a preview is open, so it is hidden at all other times.
            cancelBtn.style.display = previewing ? DisplayStyle.Flex : DisplayStyle.None;
        }
    }

    void HandleSelectionChanged(int index)
    {
        if (extractor != null && extractor.previewing) Close(keep: false);
    }

    // Shows the message in the panel's own readout and in the status bar.
    void Report(string message)
    {
        // Empty messages are dropped, so a failure with no text leaves the previous status in
        // place.
        if (string.IsNullOrEmpty(message)) return;
        if (status != null) status.text = message;
        if (statusBar != null) statusBar.SetStatus(message);
    }

    void OnDestroy()
    {
        // Unsubscribing here stops the selection controller from calling into a destroyed panel.
        if (submeshSelection != null) submeshSelection.OnSelectionChanged -= HandleSelectionChanged;
    }
}
