using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Per-submesh texture priority: each step up doubles a submesh's bake resolution, each step down
/// halves it, so important parts get more texels.
/// </summary>
public class SubmeshPriorityController : MonoBehaviour
{
    [Tooltip("Priority steps by positional submesh index (0 = as is, +1 = double, -1 = half).")]
    public List<int> priorities = new List<int>();

    [Tooltip("Smallest and largest resolution a priority may give.")]
    public int minResolution = 64;
    public int maxResolution = 8192;

    /// <summary>The resolution for submesh <paramref name="positional"/> after its priority.</summary>
    public int ApplyToResolution(int positional, int resolution)
    {
        int steps = positional >= 0 && positional < priorities.Count ? priorities[positional] : 0;
        if (steps == 0 || resolution <= 0) return resolution;
        float scaled = resolution * Mathf.Pow(2f, steps);
        return Mathf.Clamp(Mathf.RoundToInt(scaled), minResolution, maxResolution);
    }
}
