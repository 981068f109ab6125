using System;
using System.Text;
using UnityEngine;

/// <summary>
/// A short, secret-free context line so the tutor knows what the user is doing. Everything it
/// collects is already on screen: the active tool, the mode, whether they are registered, and
/// the last "I cannot do that" message - which is the one thing a control question needs.
///
/// The last refusal is the point. "How do I rotate the UVs" with a model in the viewport should
/// open with "the gizmo is greyed because there is no mesh selected in UV mode", not with the
/// generic tools article. AppManager already writes that reason to its onscreen error panel and
/// to the log, so mirroring it is one call rather than a second system to keep in sync.
/// </summary>
public class TutorAppState : MonoBehaviour
{
    public ModeController modeController;
    public ToolsPanel toolsPanel;
    public AppManager appManager;
    public RegistrationManager registration;

    public string lastErrorText = "";
    /// <summary>
    /// Starts far in the past so no refusal counts as recent before NoteRefusal runs.
    /// </summary>
    public float lastErrorTime = -999f;
    public float errorWindowSeconds = 60f;

    public int maxChars = 1000;
    public string lastBlock = "";

    /// <summary>
    /// A null or empty message clears the stored refusal.
    /// </summary>
    public void NoteRefusal(string message)
    {
        if (string.IsNullOrEmpty(message)) { lastErrorText = ""; return; }
        // Capped at 160 characters so one long message cannot crowd out the rest of the block.
        lastErrorText = TutorHistory.Clip(message, 160);
        // Unscaled time keeps the refusal window running while the game's time scale is paused.
        lastErrorTime = Time.unscaledTime;
    }

    public string Build()
    {
        StringBuilder sb = new StringBuilder();

        if (modeController != null) Line(sb, "sidebar mode", modeController.currentMode.ToString());
        if (toolsPanel != null) Line(sb, "active tool", toolsPanel.CurrentTool);

        if (appManager != null)
        {
            Line(sb, "app state", appManager.currentState.ToString());
            bool hasModel = !string.IsNullOrEmpty(appManager.currentModelName);
            Line(sb, "model loaded", hasModel ? "yes" : "no");
            // A non-positive count is left out instead of being reported as zero triangles.
            if (hasModel && appManager.currentModelPolyCount > 0)
            {
                Line(sb, "model triangles", appManager.currentModelPolyCount.ToString());
            }
        }

        Line(sb, "registration", RegistrationWord());
        Line(sb, "platform", Application.platform.ToString());
        Line(sb, "app version", Application.version);

        // Only a refusal from the last errorWindowSeconds (60 by default) is sent; older ones are
        // treated as unrelated to the question.
        if (!string.IsNullOrEmpty(lastErrorText) &&
            (Time.unscaledTime - lastErrorTime) <= errorWindowSeconds)
        {
            Line(sb, "last refusal", lastErrorText);
        }

        string block = sb.ToString().TrimEnd();
        // Hard truncation may cut the last line mid-value once the block passes maxChars.
        if (block.Length > maxChars) block = block.Substring(0, maxChars);
        lastBlock = block;
        return block;
    }

    public string RegistrationWord()
    {
        if (registration == null) return "unknown";
        return registration.IsRegistered() ? "registered" : "trial";
    }

    private static void Line(StringBuilder sb, string key, string value)
    {
        // Missing values drop the whole line, so the key never appears with a blank value.
        if (string.IsNullOrEmpty(value)) return;
        sb.Append(key).Append(": ").Append(value).Append('\n');
    }
}
