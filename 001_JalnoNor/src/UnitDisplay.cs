using System;
using UnityEngine;
using XDPaint;

/// <summary>
/// Single source of truth for how lengths are DISPLAYED (metric or imperial) and how accurate
/// those displays are. All internal sizing stays in millimeters; only labels and
/// imperial-input conversion pass through here.
/// Listeners via OnChanged - every label/field re-renders when the toggle flips.
/// </summary>
public class UnitDisplay : MonoBehaviour
{
    /// <summary>
    /// Set by Awake and cleared in OnDestroy only when it still points at this instance.
    /// </summary>
    public static UnitDisplay Instance;
    public event Action OnChanged;

    /// <summary>The active display system - defaults to Metric; changes fire OnChanged.</summary>
    public UnitSystem system = UnitSystem.Metric;

    /// <summary>
    /// Maximum denominator used when rounding imperial fraction text (1/16 of an inch).
    /// </summary>
    public int fractionDenominator = ImperialLength.DefaultDenominator; // 16

    /// <summary>
    /// Converts a canonical millimeter-backed length into the active display unit. Decimal
    /// millimeters remain canonical; feet and inches are generated only for UI text.
    /// </summary>
    public string FormatLength(float mm)
    {
        // !(mm > 0) also catches NaN and negatives, which all show as zero.
        if (!(mm > 0f)) return system == UnitSystem.Imperial ? "0 in" : "0 mm";
        return system == UnitSystem.Imperial
            ? ImperialLength.FormatFeetInchesFraction(mm, fractionDenominator)
            : FormatMetric(mm);
    }

    /// <summary>Precise variant of FormatLength.</summary>
    public string FormatLengthPrecise(float mm)
    {
        if (!(mm > 0f)) return system == UnitSystem.Imperial ? "0 in" : "0 mm";
        return system == UnitSystem.Imperial
            ? ImperialLength.FormatFeetInchesDecimal(mm)
            : FormatMetricPrecise(mm);
    }

    /// <summary>
    /// Formats a length as plain fraction-rounded inches (never feet) in imperial mode, or as
    /// metric otherwise.
    /// </summary>
    public string FormatInches(float mm)
    {
        // No zero guard here, so non-positive input goes through the fraction path, which clamps
        // to 0.
        if (system == UnitSystem.Imperial) return ImperialLength.FormatInchesFraction(mm, fractionDenominator);
        return FormatMetric(mm);
    }

    // --- Convenience statics for non-MonoBehaviour callers ---
    public static string Format(float mm)
    {
        if (Instance != null) return Instance.FormatLength(mm);
        // Without an instance there is no unit preference, so metric is the fallback.
        return !(mm > 0f) ? "0 mm" : FormatMetric(mm);
    }
    public static string FormatPrecise(float mm)
    {
        if (Instance != null) return Instance.FormatLengthPrecise(mm);
        return !(mm > 0f) ? "0 mm" : FormatMetricPrecise(mm);
    }
    /// <summary>Formats millimeters as mm/cm/m.</summary>
    public static string FormatMetric(float mm)
    {
        if (!(mm > 0f)) return "0 mm";
        // E.g. 99.96 prints as "100.0 mm" because the switch to cm happens before rounding.
        if (mm < 100f) return mm.ToString("0.0") + " mm";
        if (mm < 1000f) return (mm / 10f).ToString("0.00") + " cm";
        return (mm / 1000f).ToString("0.000") + " m";
    }
    /// <summary>Precise metric: more decimals per step (mm/cm/m).</summary>
    public static string FormatMetricPrecise(float mm)
    {
        if (!(mm > 0f)) return "0 mm";
        if (mm < 100f) return mm.ToString("0.00") + " mm";
        if (mm < 1000f) return (mm / 10f).ToString("0.000") + " cm";
        return (mm / 1000f).ToString("0.0000") + " m";
    }

    void Awake()
    {
        Instance = this;
        // Defaults to metric when no preference has been saved.
        system = UserPreferences.GetImperialUnits(false)
            ? UnitSystem.Imperial
            : UnitSystem.Metric;
    }
    void OnDestroy() { if (Instance == this) Instance = null; }

    /// <summary>Switches display system and persists it; no-op if unchanged.</summary>
    public void SetSystem(UnitSystem s)
    {
        // Early return keeps listeners from re-rendering and the preference from being rewritten
        // when nothing changed.
        if (system == s) return;
        system = s;
        UserPreferences.SaveImperialUnits(s == UnitSystem.Imperial);
        if (OnChanged != null) OnChanged();
    }
    public bool Imperial() { return system == UnitSystem.Imperial; }
}
