using UnityEngine;

/// <summary>The Airbrush tool; its settings bar shows while the tool is active.</summary>
public class AirbrushController : MonoBehaviour
{
    [Tooltip("Settings the airbrush dabs with.")]
    public AirbrushSettings settings;
    [Tooltip("True while the Airbrush tool is the current tool.")]
    public bool airbrushActive;

    /// <summary>True while the Airbrush tool is the current tool.</summary>
    public bool IsActive => airbrushActive && isActiveAndEnabled;
}
