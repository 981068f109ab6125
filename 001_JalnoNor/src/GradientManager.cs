using System;
using UnityEngine;

// Central store for the gradient fill tool's state. It holds the two endpoint
// colours, the fill mode (drag-direction or radial) and whether the tool is on.
// The UI writes to it and is called back so it can repaint. State persists
// across sessions through UserPreferences.
public class GradientManager : MonoBehaviour {
    public enum FillMode { Drag = 0, Radial = 1 }

    // Which of the two endpoint colours the colour picker is currently editing.
    public enum EditTarget { Start = 0, End = 1 }

    public bool gradientOn;
    public Color startColor = Color.white;
    public Color endColor = Color.black;
    public FillMode fillMode = FillMode.Drag;
    public EditTarget editTarget = EditTarget.Start;

    public event Action OnGradientChanged;

    bool loaded;

    void Awake() { LoadFromPrefs(); }

    public void LoadFromPrefs() {
        // Guards against double loading. Awake and external callers can both call this, and a
        // second load would overwrite unsaved changes.
        if (loaded) return;
        loaded = true;
        gradientOn = UserPreferences.GetGradientOn(false);
        startColor = UserPreferences.GetGradientStart(Color.white);
        endColor = UserPreferences.GetGradientEnd(Color.black);
        // Any stored value other than 1 falls back to Drag.
        fillMode = UserPreferences.GetGradientFillMode(0) == 1 ? FillMode.Radial : FillMode.Drag;
    }

    // --- Setters (each persists + notifies) ---------------------------------

    public void SetGradientOn(bool on) { gradientOn = on; UserPreferences.SaveGradientOn(on); Raise(); }
    public void SetStartColor(Color c) { startColor = c; UserPreferences.SaveGradientStart(startColor); Raise(); }
    public void SetEndColor(Color c) { endColor = c; UserPreferences.SaveGradientEnd(endColor); Raise(); }
    // Leaves the other channels alone so this can double as a standalone alpha
    // control without clobbering a just-picked colour.
    public void SetStartAlpha(float a) { SetStartColor(new Color(startColor.r, startColor.g, startColor.b, Mathf.Clamp01(a))); }
    public void SetEndAlpha(float a) { SetEndColor(new Color(endColor.r, endColor.g, endColor.b, Mathf.Clamp01(a))); }
    public void SetFillMode(FillMode mode) { fillMode = mode; UserPreferences.SaveGradientFillMode(mode == FillMode.Radial ? 1 : 0); Raise(); }

    /// <summary>
    /// The edit target is UI-only state. It is not persisted, unlike the other setters.
    /// </summary>
    public void SetEditTarget(EditTarget target) { editTarget = target; Raise(); }

    // --- Colour edit targeting (start/end only) -----------------------------

    public Color ActiveEditColor() {
        return editTarget == EditTarget.End ? endColor : startColor;
    }
    public void SetActiveEditColor(Color c) {
        // Only RGB comes from the picker. The endpoint keeps its existing alpha, which
        // SetStartAlpha and SetEndAlpha control.
        if (editTarget == EditTarget.End) SetEndColor(new Color(c.r, c.g, c.b, endColor.a));
        else SetStartColor(new Color(c.r, c.g, c.b, startColor.a));
    }

    // --- Gradient queries used while painting -------------------------------

    // Colour at 't' (clamped 0..1) along the configured gradient.
    public Color Evaluate(float t) {
        t = Mathf.Clamp01(t);
        // Straight RGBA lerp: t = 0.5 between white and black gives (0.5, 0.5, 0.5, 1).
        return Color.Lerp(startColor, endColor, t);
    }

    void Raise() { if (OnGradientChanged != null) OnGradientChanged(); }
}
