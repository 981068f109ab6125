/*
 * Shows the app state and the loaded model's name and triangle count in two status-bar labels
 * found by name in the UI document. Initialize subscribes to the app manager's state changes and
 * runs the handler once for the current state; OnDestroy unsubscribes. Other code can post plain,
 * colored or warning messages, and warnings are also passed to the tutor state.
 */
using UnityEngine;
using UnityEngine.UIElements;

public class StatusBarController : MonoBehaviour
{
    public AppManager appManager;
    public TutorAppState tutorState;
    Label statusLabel;
    Label modelNameLabel;

    public void Initialize(UIDocument doc, AppManager app)
    {
        appManager = app;
        var root = doc.rootVisualElement;

        statusLabel = root.Q<Label>("status-label");
        modelNameLabel = root.Q<Label>("model-name-label");

        appManager.OnStateChanged += HandleStateChanged;
        // The immediate call fills both labels without waiting for the first state change.
        HandleStateChanged(appManager.currentState);
    }

    void OnDestroy()
    {
        if (appManager != null)
            appManager.OnStateChanged -= HandleStateChanged;
    }

    public void SetStatus(string message)
    {
        if (statusLabel == null) return;
        statusLabel.text = message;
        // StyleKeyword.Null clears a color left by an earlier colored or warning message, so the
        // stylesheet color applies again.
        statusLabel.style.color = StyleKeyword.Null;
    }

    public void SetStatus(string message, Color color)
    {
        if (statusLabel == null) return;
        statusLabel.text = message;
        statusLabel.style.color = color;
    }

    public void SetWarning(string message)
    {
        SetStatus(message, new Color(1f, 0.42f, 0.47f));
        if (tutorState != null) tutorState.NoteRefusal(message);
    }

    void HandleStateChanged(AppManager.AppState state)
    {
        SetStatus("State: " + state.ToString());
        RefreshModelLabel();
    }

    public void RefreshModelLabel()
    {
        if (modelNameLabel == null || appManager == null) return;
        if (string.IsNullOrEmpty(appManager.currentModelName))
        {
            modelNameLabel.text = "";
            return;
        }
        string suffix = appManager.currentModelName;
        // A count of 0 or less leaves only the name; "N0" adds group separators, so 12345 shows as
        // "12,345 tris" in an English culture.
        if (appManager.currentModelPolyCount > 0)
            suffix += "  -  " + appManager.currentModelPolyCount.ToString("N0") + " tris";
        modelNameLabel.text = suffix;
    }
}
