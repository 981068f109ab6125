/*
 * Shows a modal picker of skybox platform presets over the app's UI root and hands the chosen
 * preset index to a callback supplied by the caller. Initialize must run before Show so a root is
 * known; without a root, Show calls back at once with the remembered preset. Choose clamps the
 * index, stores it in prefs and lastChosenPreset, clears the pending callback and overlay, then
 * invokes the callback. Cancel, Escape or Ctrl/Cmd+Period close the dialog without any callback.
 */
using System;
using UnityEngine;
using UnityEngine.UIElements;
using JalnoNor.Skybox;

/// <summary>
/// Asks which platform the painted sky is for, because the paint canvas is
/// sized to that platform's maximum image resolution.
///
/// The pick is remembered in prefs so the next showing preselects it.
/// </summary>
public class SkyboxPlatformDialog : MonoBehaviour
{
    public bool IsShowing;

    /// <summary>
    /// Stays -1 until the first pick through Choose; the no-root path of Show does not set it.
    /// </summary>
    public int lastChosenPreset = -1;

    VisualElement appRoot;
    VisualElement overlay;
    Action<int> onChosen;

    public void Initialize(UIDocument doc)
    {
        if (doc == null) return;
        VisualElement root = doc.rootVisualElement;
        // Falls back to the document root when no element carries the "app" class.
        appRoot = root.Q(null, "app") ?? root;
    }

    /// <summary>
    /// Shows the picker. chosen receives the preset index, already
    /// remembered. Without a UI root it is called at once with the
    /// remembered preset.
    /// </summary>
    public void Show(Action<int> chosen)
    {
        // The remembered preset is clamped before use, both for the immediate callback and for
        // choosing which button is the default.
        int preselect = SkyboxMap.ClampPresetIndex(UserPreferences.GetSkyboxPreset(0));
        if (appRoot == null)
        {
            chosen?.Invoke(preselect);
            return;
        }
        onChosen = chosen;
        IsShowing = true;
        BuildOverlay(preselect);
    }

    /// <summary>Dismisses without choosing.</summary>
    public void CancelIfShowing()
    {
        IsShowing = false;
        onChosen = null;
        RemoveOverlay();
    }

    // ----- Overlay ----------------------------------------------------------

    void BuildOverlay(int preselect)
    {
        // Clearing any existing overlay first means a second Show replaces the dialog rather than
        // stacking a second one.
        RemoveOverlay();

        overlay = new VisualElement();
        overlay.AddToClassList("modal-overlay");
        overlay.focusable = true;
        // Enter always picks the preselected preset, not the focused button; StopPropagation keeps
        // these keys from reaching the UI underneath.
        overlay.RegisterCallback<KeyDownEvent>(evt =>
        {
            if (evt.keyCode == KeyCode.Return || evt.keyCode == KeyCode.KeypadEnter)
            {
                Choose(preselect);
                evt.StopPropagation();
            }
            else if (evt.keyCode == KeyCode.Escape ||
                     (evt.keyCode == KeyCode.Period && (evt.commandKey || evt.ctrlKey)))
            {
                Dismiss();
                evt.StopPropagation();
            }
        }, TrickleDown.NoTrickleDown);

        var box = new VisualElement();
        box.AddToClassList("modal-box");
        overlay.Add(box);

        var title = new Label("Skybox Target");
        title.AddToClassList("modal-title");
        box.Add(title);

        var message = new Label(
            "Where will this sky be used? The paint canvas is sized to that " +
            "platform's maximum, so nothing you paint is ever downsampled.");
        message.AddToClassList("modal-message");
        box.Add(message);

        Button preselectBtn = null;
        var presetsHeader = new Label("Presets");
        presetsHeader.AddToClassList("modal-section-header");
        box.Add(presetsHeader);

        var presetsRow = new VisualElement();
        presetsRow.AddToClassList("modal-section-row");
        box.Add(presetsRow);

        var standardsHeader = new Label("Other Standards");
        standardsHeader.AddToClassList("modal-section-header");
        box.Add(standardsHeader);

        var standards = new VisualElement();
        standards.AddToClassList("modal-section-row");
        box.Add(standards);

        // The local index gives each click handler its own value rather than the shared loop
        // variable; equirect presets go to the Other Standards row, the rest to Presets.
        for (int i = 0; i < SkyboxMap.PresetNames.Length; i++)
        {
            int index = i;

            var btn = new Button(() => Choose(index));
            btn.text = SkyboxMap.PresetNames[i];
            btn.tooltip = SkyboxMap.PresetSummary(i);
            btn.AddToClassList("modal-btn");
            if (i == preselect)
            {
                btn.AddToClassList("modal-btn-default");
                preselectBtn = btn;
            }
            (SkyboxMap.PresetIsEquirect(i) ? standards : presetsRow).Add(btn);
        }

        var buttons = new VisualElement();
        buttons.AddToClassList("modal-buttons");
        box.Add(buttons);

        var cancel = new Button(Dismiss);
        cancel.text = "Cancel";
        cancel.AddToClassList("modal-btn");
        buttons.Add(cancel);

        appRoot.Add(overlay);
        overlay.BringToFront();

        // Focus on the default button or the overlay lets key presses bubble to the overlay's
        // KeyDown handler.
        if (preselectBtn != null) preselectBtn.Focus();
        else overlay.Focus();
    }

    void Choose(int presetIndex)
    {
        int clamped = SkyboxMap.ClampPresetIndex(presetIndex);
        lastChosenPreset = clamped;
        UserPreferences.SaveSkyboxPreset(clamped);
        // The callback is copied before onChosen is cleared and runs last, after the overlay is
        // gone, so it may call Show again without losing the new overlay.
        Action<int> callback = onChosen;

        IsShowing = false;
        onChosen = null;
        RemoveOverlay();

        // Greppable in the editor log: which target was picked.
        Debug.Log("[SkyboxPlatformDialog] Target: " + SkyboxMap.PresetNames[clamped] +
                  " (" + SkyboxMap.PresetSummary(clamped) + ")");
        callback?.Invoke(clamped);
    }

    /// <summary>
    /// Does the same reset as CancelIfShowing; the caller receives no callback on dismissal.
    /// </summary>
    void Dismiss()
    {
        IsShowing = false;
        onChosen = null;
        RemoveOverlay();
    }

    void RemoveOverlay()
    {
        if (overlay != null)
        {
            overlay.RemoveFromHierarchy();
            overlay = null;
        }
    }
}
