using UnityEngine;

/// <summary>
/// The Measure kit's document state: the known real length the ruler span stands for, the
/// calibration (millimetres per model unit) worked out from it, and the scale exports are written
/// at once the calibration is committed. Lengths are kept in millimetres.
/// </summary>
public class MeasureState : MonoBehaviour
{
    /// <summary>A copy of the state, so a cancelled calibration can put it back.</summary>
    public class Snapshot
    {
        public int knownObjectIndex;
        public float knownLengthMm;
        public float mmPerUnit;
        public float exportMmPerUnit;
    }

    [Tooltip("Where the loaded model comes from; Measure needs a model to calibrate.")]
    public ModelImporter modelImporter;

    [Tooltip("Index into AlsavanKnownObjects.All, or -1 for a custom length.")]
    public int knownObjectIndex = 3;
    [Tooltip("Real length, in millimetres, the ruler's span stands for.")]
    public float knownLengthMm = 85.6f;
    [Tooltip("Calibrated millimetres per model unit; 0 = not calibrated.")]
    public float mmPerUnit;
    [Tooltip("Millimetres per model unit exports are written at; 0 = exports use raw model units.")]
    public float exportMmPerUnit;

    void Awake()
    {
        if (modelImporter == null) modelImporter = FindObjectOfType<ModelImporter>(true);
    }

    public bool Calibrated()
    {
        return mmPerUnit > 0f;
    }

    public bool ExportResized()
    {
        return exportMmPerUnit > 0f;
    }

    public bool ModelLoaded()
    {
        return modelImporter != null && modelImporter.currentModel != null;
    }

    /// <summary>Uses one of the built-in known objects as the length.</summary>
    public void SetKnownObject(int index)
    {
        if (index < 0 || index >= AlsavanKnownObjects.All.Count) return;
        knownObjectIndex = index;
        knownLengthMm = AlsavanKnownObjects.All[index].lengthMm;
    }

    /// <summary>Uses a typed length; false (nothing changed) unless it is a finite length above zero.</summary>
    public bool SetCustomLengthMm(float mm)
    {
        if (!(mm > 0f) || float.IsInfinity(mm)) return false;
        knownObjectIndex = -1;
        knownLengthMm = mm;
        return true;
    }

    /// <summary>Makes a ruler span of <paramref name="spanUnits"/> model units equal the known length.</summary>
    public bool Calibrate(float spanUnits)
    {
        if (!(knownLengthMm > 0f) || !(spanUnits > 1e-6f)) return false;
        float k = knownLengthMm / spanUnits;
        if (float.IsNaN(k) || float.IsInfinity(k) || k <= 0f) return false;
        mmPerUnit = k;
        return true;
    }

    /// <summary>Exports from now on are written at the calibrated scale.</summary>
    public void CommitResize()
    {
        if (Calibrated()) exportMmPerUnit = mmPerUnit;
    }

    public void ClearCalibration()
    {
        mmPerUnit = 0f;
    }

    public void ClearResize()
    {
        exportMmPerUnit = 0f;
    }

    /// <summary>A span in model units as millimetres; uncalibrated, one unit counts as a metre.</summary>
    public float DisplaySpanMm(float spanUnits)
    {
        return spanUnits * (Calibrated() ? mmPerUnit : 1000f);
    }

    /// <summary>The next calibration step still to do, for the calibrate card's status line.</summary>
    public string StepStatus(bool rulerVisible, bool onSurface, float spanUnits)
    {
        if (!ModelLoaded()) return "Load a model first.";
        if (!rulerVisible) return "Show the ruler.";
        if (!onSurface) return "Place both ends of the ruler on the model.";
        if (!(spanUnits > 0f)) return "The ruler's ends are on top of each other - move one.";
        if (!(knownLengthMm > 0f)) return "Enter the real length in mm.";
        return "";
    }

    public Snapshot TakeSnapshot()
    {
        Snapshot s = new Snapshot();
        s.knownObjectIndex = knownObjectIndex;
        s.knownLengthMm = knownLengthMm;
        s.mmPerUnit = mmPerUnit;
        s.exportMmPerUnit = exportMmPerUnit;
        return s;
    }

    public void RestoreSnapshot(Snapshot s)
    {
        if (s == null) return;
        knownObjectIndex = s.knownObjectIndex;
        knownLengthMm = s.knownLengthMm;
        mmPerUnit = s.mmPerUnit;
        exportMmPerUnit = s.exportMmPerUnit;
    }

    /// <summary>A millimetre length in the display unit the user chose (UnitDisplay), else in mm/m.</summary>
    public static string FormatMm(float mm)
    {
        if (UnitDisplay.Instance != null) return UnitDisplay.Instance.FormatLength(mm);
        if (!(mm > 0f)) return "0 mm";
        return mm >= 1000f ? (mm / 1000f).ToString("0.###") + " m" : mm.ToString("0.##") + " mm";
    }
}
