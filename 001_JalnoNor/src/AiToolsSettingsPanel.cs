/*
 * Builds and runs the settings panel that switches the AI tools on or off and edits the image
 * service API key, the per-patch prompt and the model name. Initialize finds the toggle and body
 * in a UIDocument, wires the toggle to SetEnabled and then fills the body in code through
 * BuildBody. Each edit is written straight to NanoBananaKeyStore, and the status line is always
 * re-read from the store rather than from the text box. Results go to a status bar and to a status
 * line inside the panel; both are optional and are skipped when absent.
 */
using System;
using PaintIn3D;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Settings panel for the AI tools: the "Enable AI" toggle, the image service
/// API key, the prompt sent with every patch and the model name.
/// </summary>
public class AiToolsSettingsPanel : MonoBehaviour
{
    /// <summary>
    /// When this is empty, Initialize and SetEnabled search the scene for a gate, including
    /// inactive objects; an argument passed to Initialize replaces it.
    /// </summary>
    public AiToolsGate gate;

    /// <summary>
    /// Where the panel reports what happened. Falls back to a scene find.
    /// </summary>
    public StatusBarController statusBar;

    /// <summary>
    /// Theme used to paint the checkbox. Assign from the inspector; falls back
    /// to a scene find.
    /// </summary>
    public UIThemeController mpCheckboxTheme;

    /// <summary>
    /// These stay null if the UIDocument is missing or the named elements are not in it, so every
    /// handler below checks them before use.
    /// </summary>
    private Toggle toggle;
    private VisualElement body;
    private TextField keyField;
    private TextField modelField;
    private TextField promptField;
    private Label statusLine;

    /// <summary>
    /// Call this once per document, because a second call would add a second toggle callback and
    /// append a second copy of the body content. A null aiGate keeps whatever gate the inspector
    /// set.
    /// </summary>
    public void Initialize(UIDocument doc, AiToolsGate aiGate)
    {
        if (aiGate != null) gate = aiGate;
        if (gate == null)
        {
            gate = FindObjectOfType<AiToolsGate>(true);
        }
        // With no document, only the gate is resolved; SetEnabled still works, but there is no
        // toggle to update and no body to show.
        if (doc == null || doc.rootVisualElement == null)
        {
            return;
        }
        VisualElement root = doc.rootVisualElement;

        toggle = root.Q<Toggle>("ai-tools-toggle");
        body = root.Q("ai-tools-body");

        if (toggle != null)
        {
            if (mpCheckboxTheme == null) mpCheckboxTheme = FindObjectOfType<UIThemeController>(true);
            CheckboxToggle.Attach(toggle, mpCheckboxTheme);

            // Seed from the saved choice without raising a change event, so
            // SetEnabled does not run here.
            bool on = AiUnlock.IsEnabled();
            toggle.SetValueWithoutNotify(on);
            CheckboxToggle.Refresh(toggle, mpCheckboxTheme);

            // On a user click the toggle already holds evt.newValue, so SetEnabled finds the
            // values equal and leaves the checkbox alone.
            toggle.RegisterValueChangedCallback(evt => SetEnabled(evt.newValue));
        }

        // Without a body the key, prompt and model fields are never built, so the key and status
        // handlers later become no-ops.
        if (body == null)
        {
            return;
        }

        BuildBody();
        RefreshStatus();
        // This runs after BuildBody so the freshly built rows are hidden at once when the saved
        // choice is off.
        ApplyEnabledLook(AiUnlock.IsEnabled());
    }

    /// <summary>
    /// Switches the AI tools on or off, through the gate when there is one.
    /// </summary>
    public void SetEnabled(bool on)
    {
        // Code outside the toggle can call this, for example with on = true while the checkbox
        // shows false; the toggle is then synced below without re-entering this method.
        if (gate == null)
        {
            gate = FindObjectOfType<AiToolsGate>(true);
        }
        if (gate != null)
        {
            gate.SetEnabled(on);
        }
        else
        {
            // With no gate in the scene, the choice is written straight to the user preferences so
            // it still survives a restart.
            AiUnlock.Save(on);
        }

        // Only touch the toggle when its value actually differs.
        if (toggle != null && toggle.value != on)
        {
            toggle.SetValueWithoutNotify(on);
            // SetValueWithoutNotify does not repaint the checkbox on its own.
            CheckboxToggle.Refresh(toggle, mpCheckboxTheme);
        }
        ApplyEnabledLook(on);

        Report(on
            ? "AI tools on. The AI Retouch brush is in the tool dock."
            : "AI tools off.");
    }

    /// <summary>
    /// The order of the Add calls is the order on screen. This method also assigns keyField,
    /// statusLine, promptField and modelField, which the handlers rely on.
    /// </summary>
    private void BuildBody()
    {
        body.Add(Section("IMAGE SERVICE API KEY"));
        body.Add(Body("The AI Retouch brush sends the square you click on to Google's image service " +
                      "and paints the answer back. That needs an API key from your own Google AI Studio " +
                      "account, and the pictures it makes are billed to that account."));

        Button getKey = new Button(OnGetKey);
        getKey.text = "Get a key at aistudio.google.com";
        getKey.AddToClassList("mesh-btn-row");
        getKey.style.marginTop = 8;
        getKey.tooltip = "Opens https://aistudio.google.com/apikey in your web " +
                         "browser. Sign in, press Create API key, and copy it " +
                         "into the box below. Image generation is a paid feature, " +
                         "so that Google Cloud project needs billing switched on " +
                         "- the free tier will not generate pictures.";
        body.Add(getKey);

        keyField = NanoBananaWidgets.Line(true);
        Flush(keyField);
        keyField.style.marginTop = 6;
        body.Add(keyField);

        VisualElement row = new VisualElement();
        row.style.flexDirection = FlexDirection.Row;
        row.style.marginTop = 6;

        Button save = new Button(OnSave);
        save.text = "Save";
        save.AddToClassList("mesh-btn-row");
        save.style.flexGrow = 1;
        save.style.marginRight = 6;
        save.tooltip = "Store this key on this machine.";
        row.Add(save);

        Button clear = new Button(OnClear);
        clear.text = "Clear";
        clear.AddToClassList("mesh-btn-row");
        clear.style.width = 70;
        clear.tooltip = "Forget the stored key. The brush will refuse to run until a new one is saved.";
        row.Add(clear);

        body.Add(row);

        statusLine = new Label("");
        statusLine.style.fontSize = 11;
        statusLine.style.whiteSpace = WhiteSpace.Normal;
        statusLine.style.marginTop = 6;
        body.Add(statusLine);

        body.Add(Body(
            "WHERE IT IS KEPT: in a small file in JalnoNor's own data folder, next to your " +
            "registration. It is scrambled so it is not sitting in plain text in a backup or a " +
            "screen recording - but that is not real encryption, and anyone with access to this " +
            "machine could read it back. Use a key you are willing to replace."));

        body.Add(Section("WHAT TO DO WITH THE PATCH"));
        body.Add(Body("Sent with every square you click. Say what the surface should look like - the " +
                      "framing is handled for you below. Saved as you type."));

        promptField = NanoBananaWidgets.Multiline(90);
        Flush(promptField);
        // The stored prompt is loaded without notify, so filling the box does not trigger the save
        // callback below.
        promptField.SetValueWithoutNotify(NanoBananaKeyStore.LoadPrompt());
        // This saves on every change, so each keystroke writes the prompt to the store; there is
        // no separate Save button for it.
        promptField.RegisterValueChangedCallback(evt =>
        {
            NanoBananaKeyStore.SavePrompt(evt.newValue, out var err);
        });
        body.Add(promptField);

        Button reset = new Button(OnResetPrompt);
        reset.text = "Reset to default";
        reset.AddToClassList("mesh-btn-row");
        reset.style.marginTop = 6;
        reset.tooltip = "Put the sentence JalnoNor ships with back in the box.";
        body.Add(reset);

        body.Add(Section("JALNONOR ALWAYS ADDS"));
        body.Add(Body("You cannot change this part. It is what keeps the answer lined up with the square " +
                      "it came from, so it can be painted back exactly where it was taken."));

        // This block is only a label the user cannot edit; the code here does not send it
        // anywhere.
        Label locked = NanoBananaWidgets.ReadOnlyBlock(
            "Return a single image. Keep the exact same framing, composition, scale, rotation and "
            + "proportions as the input - every feature must stay at the same position in the frame. "
            + "Fill the whole frame edge to edge. Do not add, remove or move any objects, do not crop, "
            + "do not zoom, do not add borders, text, watermarks, drop shadows or a background. "
            + "This is a flat texture patch, not a scene.");
        locked.style.marginLeft = 0;
        locked.style.marginRight = 0;
        body.Add(locked);

        body.Add(Section("MODEL"));
        modelField = NanoBananaWidgets.Line(false);
        Flush(modelField);
        // The model name is loaded and saved the same way as the prompt: set without notify, then
        // saved on each change.
        modelField.SetValueWithoutNotify(NanoBananaKeyStore.LoadModel());
        modelField.RegisterValueChangedCallback(evt =>
        {
            NanoBananaKeyStore.SaveModel(evt.newValue, out var err);
        });
        body.Add(modelField);
        body.Add(Body("Leave this alone unless the service has told you to use a different model name. " +
                      "Default: gemini-3.1-flash-image"));
    }

    /// <summary>
    /// Removes the side margins of a widget so it lines up with the body text.
    /// </summary>
    private static void Flush(VisualElement el)
    {
        if (el == null) return;
        el.style.marginLeft = 0;
        el.style.marginRight = 0;
    }

    private static Label Section(string text)
    {
        Label l = NanoBananaWidgets.SectionLabel(text);
        l.style.marginLeft = 0;
        return l;
    }

    private static Label Body(string text)
    {
        Label l = NanoBananaWidgets.Body(text);
        l.style.marginLeft = 0;
        l.style.marginRight = 0;
        return l;
    }

    /// <summary>
    /// Hiding with DisplayStyle.None takes the body out of the layout, and SetEnabled(false) stops
    /// input as well.
    /// </summary>
    private void ApplyEnabledLook(bool on)
    {
        if (body == null) return;
        // Stop the fields taking input and hide them while AI is off - the API
        // key box means nothing with this off.
        body.SetEnabled(on);
        body.style.opacity = 1f;
        body.style.display = on ? DisplayStyle.Flex : DisplayStyle.None;
    }

    private void OnGetKey()
    {
        Application.OpenURL("https://aistudio.google.com/apikey");
        Report("Opening https://aistudio.google.com/apikey in your browser.");
    }

    private void OnSave()
    {
        // A missing key box is treated as an empty entry, so it ends in the warning below instead
        // of throwing.
        string key = keyField != null ? keyField.value : "";
        // A key made only of spaces, such as "   ", trims to length 0 and is refused, so the
        // stored key stays as it was.
        if (string.IsNullOrEmpty(key) || key.Trim().Length == 0)
        {
            SetStatus("Nothing typed - the stored key was left alone. Use Clear to remove it.", NanoBananaWidgets.Warn);
            return;
        }
        // On failure the typed key stays in the box and the store's own error text is shown in the
        // warning colour.
        if (!NanoBananaKeyStore.SaveApiKey(key, out string err))
        {
            SetStatus(err, NanoBananaWidgets.Warn);
            return;
        }
        // Do not leave the key sitting in the text box after it is stored.
        keyField.SetValueWithoutNotify("");
        // The status is read back from the store, so the masked stub shows what was actually kept.
        RefreshStatus();
        Report("API key saved.");
    }

    private void OnClear()
    {
        // Saving an empty string is how the key is removed. The status line is then refreshed from
        // the store and should now report that no key is stored.
        NanoBananaKeyStore.SaveApiKey("", out _);
        if (keyField != null) keyField.SetValueWithoutNotify("");
        RefreshStatus();
        Report("API key cleared.");
    }

    private void OnResetPrompt()
    {
        // The store is written first. The box is then updated without notify, so its change
        // callback does not save the same text a second time.
        NanoBananaKeyStore.SavePrompt(
            "Upscale this surface patch and make it look photorealistic. Add fine, believable material " +
            "detail - grain, wear, small imperfections - and keep the colours it already has.",
            out _);
        if (promptField != null)
            promptField.SetValueWithoutNotify(
                "Upscale this surface patch and make it look photorealistic. Add fine, believable material " +
                "detail - grain, wear, small imperfections - and keep the colours it already has.");
        Report("Prompt reset to the default.");
    }

    /// <summary>
    /// This is public so it can be called after the key changes from elsewhere; before BuildBody
    /// has run, SetStatus does nothing.
    /// </summary>
    public void RefreshStatus()
    {
        // Show a masked stub, never the key itself.
        string key = NanoBananaKeyStore.LoadApiKey();
        if (key.Length == 0)
        {
            SetStatus("No key stored. The AI Retouch brush will refuse to run.", NanoBananaWidgets.Warn);
        }
        else
        {
            SetStatus("Key stored: " + NanoBananaKeyStore.Mask(key), NanoBananaWidgets.Ok);
        }
    }

    private void SetStatus(string text, Color color)
    {
        // statusLine exists only after BuildBody, so any status set before then is dropped.
        if (statusLine == null) return;
        statusLine.text = text;
        statusLine.style.color = color;
    }

    private void Report(string message)
    {
        // The found bar is cached in the field. If no bar exists, the message is silently dropped.
        if (statusBar == null) statusBar = FindObjectOfType<StatusBarController>(true);
        if (statusBar != null) statusBar.SetStatus(message);
    }
}
