using UnityEngine;

/// <summary>
/// Makes the decal just made continue the model's own pattern instead of starting a new tiling
/// alongside it.
///
/// The tile offset is derived from the capture square's corner, projected onto the camera's
/// right and up axes (rotated by the brush angle about the view direction) and divided by the
/// tile size, then wrapped to [0,1). An auto-tiled capture is shifted by half a tile. A nonzero
/// rotation jitter or follow-stroke makes the result approximate - see MatchedExactly.
/// </summary>
public class QuickTextureMatchPhase : MonoBehaviour
{
    public bool matchPhase = true;

    // A fresh random offset per stroke would undo the computed offset, so it is switched off
    // by default.
    public bool disableRandomOffset = true;

    public DecalSettings decalSettings;

    // Routed through the brush settings panel so its controls stay in sync.
    // Null = write the fields directly.
    public BrushSettingsPanel brushSettingsPanel;

    // Diagnostics for the last call.
    // "off" = matchPhase disabled, "no decalSettings" = never wired, "no camera" = no camera given,
    // "no square" = a zero-size capture; otherwise the offset that was written.
    public string lastResult = "never run";
    public Vector3 lastCenterWorld;
    public float lastTileSize;
    public Vector2 lastOffset;
    public bool lastAutoTileRolled;

    // True when the brush has no rotation jitter and does not follow the stroke, so the
    // computed offset holds for the whole stroke.
    public bool lastAngleWasClean;

    // Invocation count.
    public int applyCount;

    /// <summary>
    /// Writes the tile offset that aligns the decal's tiling with the captured square. Returns
    /// the offset written (0,0 when the phase is off or the inputs are unusable).
    /// </summary>
    public Vector2 Apply(Vector3 centerWorld, float worldSize, bool autoTileRolled, Camera cam)
    {
        applyCount++;
        lastCenterWorld = centerWorld;
        lastAutoTileRolled = autoTileRolled;

        // applyCount and lastCenterWorld are already updated when any of these early returns fire.
        if (!matchPhase) { lastResult = "off"; return Vector2.zero; }

        if (decalSettings == null) { lastResult = "no decalSettings"; return Vector2.zero; }
        if (cam == null) { lastResult = "no camera"; return Vector2.zero; }
        if (worldSize <= 0f) { lastResult = "no square"; return Vector2.zero; }

        // Runs on every successful call, so a random offset turned back on is switched off again
        // at the next capture.
        if (disableRandomOffset)
        {
            if (brushSettingsPanel != null)
                brushSettingsPanel.SetRandomOffsetOn(false);
            else if (decalSettings != null)
            {
                decalSettings.randomTileOffset = false;
                UserPreferences.SaveBrushRandomOffset(false);
            }
        }

        // Floor keeps the divisions below finite when tileSize is zero or negative.
        float tileSize = Mathf.Max(0.0001f, decalSettings.tileSize);
        lastTileSize = tileSize;

        // Camera axes, rotated by the brush angle about the view direction.
        Vector3 camRight = cam.transform.right;
        Vector3 camUp = cam.transform.up;
        float angle = decalSettings.angle;
        if (Mathf.Abs(angle) > 0.0001f)
        {
            Quaternion rot = Quaternion.AngleAxis(angle, cam.transform.forward.normalized);
            camRight = rot * camRight;
            camUp = rot * camUp;
        }

        float half = worldSize * 0.5f;
        // Projection of the square's lower-left corner (center minus half its size) in tile units.
        // For example, dot 1.3, worldSize 0.4, tile 0.5 gives u=(1.3-0.2)/0.5=2.2.
        float u = (Vector3.Dot(centerWorld, camRight) - half) / tileSize;
        float v = (Vector3.Dot(centerWorld, camUp) - half) / tileSize;
        // Negated so the tiling origin lands on the corner. Repeat wraps negatives into [0,1):
        // -2.2 gives 0.8.
        float offx = Mathf.Repeat(-u, 1f);
        float offy = Mathf.Repeat(-v, 1f);

        // An auto-tiled capture is rolled by half a tile, so shift the offset to match.
        if (autoTileRolled)
        {
            // Worked example: 0.8+0.5=1.3 wraps to 0.3.
            offx = Mathf.Repeat(offx + 0.5f, 1f);
            offy = Mathf.Repeat(offy + 0.5f, 1f);
        }

        lastOffset = new Vector2(offx, offy);
        decalSettings.tileOffset = lastOffset;
        // Read from the settings after the offset is written. Jitter or follow-stroke changes the
        // angle per dab, so the offset only holds approximately.
        lastAngleWasClean = Mathf.Abs(decalSettings.rotationJitter) < 0.0001f
                            && !decalSettings.followStroke;
        lastResult = "offset=(" + offx.ToString("0.###") + "," + offy.ToString("0.###")
                     + ") tile=" + tileSize.ToString("0.###")
                     + (autoTileRolled ? " +halfroll" : "")
                     + (lastAngleWasClean ? "" : " APPROX(jitter/follow)");
        return lastOffset;
    }

    /// <summary>
    /// True when matching is on, has run, used a clean angle and no half-tile roll.
    /// </summary>
    public bool MatchedExactly()
    {
        // applyCount also counts calls that returned early, while lastAngleWasClean keeps the
        // value from the last full run.
        return matchPhase && lastAngleWasClean && !lastAutoTileRolled && applyCount > 0;
    }
}
