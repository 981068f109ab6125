using UnityEngine;
using UnityEngine.UIElements;
using XDPaint;
using XDPaint.Controllers;
using JalnoNor.PBR;

/// <summary>
/// Owns the Wear tool: the physical-wear stroke that reveals metal and roughens paint / base.
/// </summary>
public class WearToolController : MonoBehaviour
{
    public PaintEngine paintEngine;
    public AppManager appManager;
    public StatusBarController statusBar;

    public WearToolPreset preset = WearToolPreset.RevealMetal();

    public bool compensateColorSpace = true;

    private bool active;
    private bool warnedDisplayOff;

    public bool IsActive => active;

    public void Initialize(UIDocument doc, PaintEngine engine, AppManager app)
    {
        if (engine != null) paintEngine = engine;
        if (app != null) appManager = app;
    }

    public void SetActive(bool on)
    {
        // Repeated calls with the same state do nothing, so re-activating while active never
        // repeats the display warning.
        if (active == on) return;
        active = on;
        if (on)
        {
            ReportDisplayStateOnce();
            return;
        }

        // Clearing the flag on deactivation lets the next activation warn again, giving one
        // warning per activation.
        warnedDisplayOff = false;
    }

    public void SelectPreset(string presetName)
    {
        // Null, empty and unknown names leave the current preset unchanged.
        if (string.IsNullOrEmpty(presetName)) return;

        switch (presetName)
        {
            case "revealmetal":
                preset = WearToolPreset.RevealMetal();
                if (statusBar != null) statusBar.SetStatus("Wear tool: " + preset.name);
                break;
        }
    }

    /// <summary>
    /// Tells the user once per activation that the PBR display has to be on to see the
    /// metallic and roughness this tool paints.
    /// </summary>
    private void ReportDisplayStateOnce()
    {
        if (warnedDisplayOff) return;
        // The flag is set before the display check, so a display that is on at activation also
        // counts as the one report.
        warnedDisplayOff = true;
        if (paintEngine == null || paintEngine.useSmpPbrDisplay) return;
        if (statusBar != null)
            statusBar.SetStatus("Wear paints metallic and roughness. Turn on Lighting > BASE MATERIAL > PBR Display to see them.");
    }
}
