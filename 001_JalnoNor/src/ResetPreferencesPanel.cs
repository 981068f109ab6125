using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UIElements;

/// <summary>Settings control that clears saved preferences after a confirmation.</summary>
public class ResetPreferencesPanel : MonoBehaviour
{
    public StatusBarController statusBar;

    public VisualElement appRoot;

    private Button resetButton;
    private VisualElement confirmOverlay;
    // Armed by DoReset, fired once by SceneManager.sceneLoaded after the reload - a
    // second PlayerPrefs.DeleteAll in case anything saved on the way out wrote a new
    // key behind the first wipe.
    private static bool postReloadWipeArmed = false;

    // Hooks the reset button and resolves the app root.
    public void Initialize(UIDocument doc)
    {
        if (doc == null || doc.rootVisualElement == null) return;

        var root = doc.rootVisualElement;
        // Falls back to the document root when no element named "app" exists, so appRoot is never
        // null after a valid document.
        appRoot = root.Q("app") ?? root;

        resetButton = appRoot.Q<Button>("reset-prefs-btn");
        if (resetButton != null)
            resetButton.clicked += ShowConfirmModal;
    }

    // Builds the "Reset Almost Everything" modal.
    public void ShowConfirmModal()
    {
        // Any modal already open is removed first, so repeated clicks never stack overlays.
        HideConfirmModal();
        if (appRoot == null) return;

        confirmOverlay = MakeOverlay();
        confirmOverlay.RegisterCallback<KeyDownEvent>(evt =>
        {
            if (evt.keyCode == KeyCode.Escape)
            {
                HideConfirmModal();
                evt.StopPropagation();
            }
        });

        VisualElement box = MakeBox();
        confirmOverlay.Add(box);

        Label title = new Label("Reset Almost Everything");
        title.AddToClassList("modal-title");
        box.Add(title);

        Label message = new Label(
            "Clears every saved setting - brush sizes, folders, tool options, window sizes, recent files - " +
            "and puts JalnoNor back to how it starts on a new machine. Your models, textures and projects on disk are NOT touched.");
        message.AddToClassList("modal-message");
        box.Add(message);

        Label registrationMessage = new Label("Registration info will not be wiped out.");
        registrationMessage.AddToClassList("modal-message");
        box.Add(registrationMessage);

        Label warningMessage = new Label("JalnoNor will reload so the defaults take effect. Save your work first - anything unsaved is lost.");
        warningMessage.AddToClassList("modal-message");
        box.Add(warningMessage);

        VisualElement buttonRow = MakeButtonRow();
        box.Add(buttonRow);

        Button cancelBtn = MakeBtn("Cancel");
        cancelBtn.clicked += HideConfirmModal;
        buttonRow.Add(cancelBtn);

        Button confirmBtn = MakeBtn("Reset");
        confirmBtn.AddToClassList("save-opt-confirm");
        confirmBtn.AddToClassList("modal-btn-default");
        // The modal is removed before the reset so the reload does not start with the overlay
        // still attached.
        confirmBtn.clicked += () => { HideConfirmModal(); DoReset(); };
        buttonRow.Add(confirmBtn);

        appRoot.Add(confirmOverlay);
        // The overlay is focusable and takes focus so Escape reaches its KeyDownEvent handler.
        confirmOverlay.Focus();
    }

    // Removes the reset confirmation modal.
    public void HideConfirmModal()
    {
        if (confirmOverlay == null) return;
        if (confirmOverlay.parent != null)
            confirmOverlay.parent.Remove(confirmOverlay);
        confirmOverlay = null;
    }

    // Wipes all PlayerPrefs keys and reloads the scene, so nothing cached in memory
    // keeps the old values.
    public void DoReset()
    {
        // Save right after DeleteAll writes the empty state to disk before the reload tears the
        // scene down.
        PlayerPrefs.DeleteAll();
        PlayerPrefs.Save();
        Debug.Log("[ResetPreferencesPanel] PlayerPrefs.DeleteAll() done. Registration cache (" +
                  RegistrationPaths.CacheFilePath() +
                  ") is a file on disk and was not affected. Reloading the scene; a second wipe " +
                  "runs after teardown to clear anything OnDestroy/OnDisable saved on the way out.");
        // Armed before LoadScene so the handler is already subscribed when sceneLoaded fires for
        // the reloaded scene.
        ArmPostReloadWipe();
        // A scene reload re-runs every component's Awake/Start from scratch.
        SceneManager.LoadScene(SceneManager.GetActiveScene().name);
    }

    // Arms a one-shot second wipe after the next scene load.
    public static void ArmPostReloadWipe()
    {
        // Arming twice would subscribe OnSceneReloaded twice and run the wipe twice, so a second
        // arm before the reload is a no-op.
        if (postReloadWipeArmed) return;
        postReloadWipeArmed = true;
        SceneManager.sceneLoaded += OnSceneReloaded;
    }

    private static void OnSceneReloaded(Scene scene, LoadSceneMode mode)
    {
        // No matter what Awake/OnDestroy/OnDisable saved on the way in or out, clear it
        // again now that the whole old scene is torn down.
        SceneManager.sceneLoaded -= OnSceneReloaded;
        postReloadWipeArmed = false;
        PlayerPrefs.DeleteAll();
        PlayerPrefs.Save();
        Debug.Log("[ResetPreferencesPanel] Second wipe done after scene reload. Settings are now at their defaults.");
    }

    // Full-window overlay for the reset confirmation modal.
    private VisualElement MakeOverlay()
    {
        VisualElement el = new VisualElement();
        el.AddToClassList("modal-overlay");
        el.focusable = true;
        return el;
    }

    // Modal window box.
    private VisualElement MakeBox()
    {
        VisualElement el = new VisualElement();
        el.AddToClassList("modal-box");
        return el;
    }

    // Cancel/Confirm button row.
    private VisualElement MakeButtonRow()
    {
        VisualElement el = new VisualElement();
        el.AddToClassList("modal-buttons");
        return el;
    }

    // Plain modal button.
    private Button MakeBtn(string text)
    {
        Button b = new Button();
        b.text = text;
        b.AddToClassList("modal-btn");
        return b;
    }
}
