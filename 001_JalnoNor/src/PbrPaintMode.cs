using System;
using UnityEngine;

/// <summary>
/// The PBR paint switch: on, a stroke paints colour plus the material channels; off, colour only.
/// </summary>
public class PbrPaintMode : MonoBehaviour
{
    [Tooltip("Whether strokes also write the material channels.")]
    public bool on;

    /// <summary>Raised after the mode flips.</summary>
    public event Action OnChanged;

    public void Toggle()
    {
        on = !on;
        Debug.Log("[PbrPaintMode] " + (on ? "on" : "off"));
        OnChanged?.Invoke();
    }
}
