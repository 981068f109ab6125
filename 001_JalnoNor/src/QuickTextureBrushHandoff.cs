using UnityEngine;

// The brush/texture setup a captured texture needs to stamp seamlessly,
// applied once when a capture lands.
//
// Tiling goes through BrushSettingsPanel.SetTilingOn, the same switch the
// panel's own controls use, so nothing set here is a value the user cannot
// change back.
public class QuickTextureBrushHandoff : MonoBehaviour
{
    public BrushSettingsPanel brushSettingsPanel;
    public DecalSettings decalSettings;
    public PaintEngine paintEngine;
    public SmoothFollowBrush followBrush;
    public BrushOptionBar brushOptionBar;
    public GradientPanel gradientPanel;
    public GradientManager gradientManager;

    public bool applyTiling = true;
    public bool applyFollowOff = true;
    public bool applyFollowStrokeOff = true;
    public bool applyGradientOff = true;
    public bool applyWhite = true;

    public string lastResult = "never run";

    public int applyCount;

    public void Apply()
    {
        // NO-ARG = tiling ON.
        Apply(true);
    }

    // AUTO TILE drives TILING: ON turns tiling on, OFF stamps the picture once,
    // so tiling is turned off in the same move.
    public void Apply(bool tilingOn)
    {
        applyCount++;
        string result = "";
        if (applyTiling)
        {
            // The panel switch is preferred because it updates the panel's own controls as well as
            // the brush.
            if (brushSettingsPanel != null)
            {
                brushSettingsPanel.SetTilingOn(tilingOn);
                result += tilingOn ? "tiling " : "tiling-off ";
            }
            else if (decalSettings != null)
            {
                // Model-only: set and save the value by hand.
                decalSettings.tiling = tilingOn;
                UserPreferences.SaveBrushTiling(tilingOn);
                result += (tilingOn ? "tiling" : "tiling-off") + "(model-only) ";
            }
        }

        if (applyFollowOff && followBrush != null)
        {
            // Follow distance 0: the stroke holds on the captured texture.
            followBrush.SetFollowDistance(0f);
            followBrush.ClearState();
            if (brushOptionBar != null) brushOptionBar.RefreshChipValues();
            result += "rope-off ";
        }

        if (applyFollowStrokeOff && decalSettings != null)
        {
            // Follow Stroke would re-roll every stamp's angle. Saved, then both
            // the texture panel's and the Stamps panel's toggles are synced.
            decalSettings.followStroke = false;
            UserPreferences.SaveBrushFollowStroke(false);
            if (brushSettingsPanel != null)
            {
                brushSettingsPanel.SyncFollowStrokeFromBrush();
                if (brushSettingsPanel.stampsPanel != null)
                    brushSettingsPanel.stampsPanel.SyncFollowStrokeFromBrush();
            }
            result += "follow-stroke-off ";
        }

        // Gradient OFF, by the panel's own path when it is wired.
        if (applyGradientOff && gradientPanel != null)
        {
            gradientPanel.TurnOffToSolid();
            result += "gradient-off ";
        }
        else if (applyGradientOff && gradientManager != null)
        {
            gradientManager.SetGradientOn(false);
            result += "gradient-off(model-only) ";
        }

        if (applyWhite && paintEngine != null)
        {
            // White so the brush colour leaves the captured texture's colours unchanged.
            paintEngine.SetBrushColorFromTool(Color.white);
            result += "white ";
        }

        // Each handoff step adds a tag; an empty result means nothing was wired, not that
        // everything failed.
        lastResult = result.Length > 0 ? result.TrimEnd() : "nothing wired";
    }
}
