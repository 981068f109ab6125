/*
 * Values the airbrush reads for each dab: how much paint it lays down, how many dabs a second, and
 * how soft each dab's edge is.
 */
using UnityEngine;

/// <summary>Airbrush settings the Flow / Rate / Softness chips edit.</summary>
public class AirbrushSettings : MonoBehaviour
{
    [Tooltip("Paint laid down by each dab 0..1; low values build a coat gradually.")]
    public float flowStrength = 0.08f;
    [Tooltip("Dabs per second while the airbrush is held.")]
    public float dabsPerSecond = 60f;
    [Tooltip("Edge softness of each dab 0..1.")]
    public float softness = 0.8f;
}
