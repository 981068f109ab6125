using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Remembers the spots of source paint a streak stroke pulled from (screen position, radius) and drains
/// them over time: each spot thins from full down to <see cref="minThickness"/> over
/// <see cref="thinSeconds"/>, and every step hands back the depth to erase there.
/// </summary>
public class StreakSourceDrain : MonoBehaviour
{
    [Tooltip("Thickness a drained spot keeps (0..1).")]
    public float minThickness = 0.2f;

    [Tooltip("Seconds for a spot to drain from full to minThickness.")]
    public float thinSeconds = 0.6f;

    [Tooltip("Spots closer than this fraction of their radius merge into one.")]
    public float mergeFraction = 0.5f;

    class Spot
    {
        public Vector2 center;
        public float radius;
        public float thickness = 1f;
    }

    readonly List<Spot> spots = new List<Spot>();

    /// <summary>Forgets the spots of the previous stroke.</summary>
    public void BeginStroke()
    {
        spots.Clear();
    }

    /// <summary>Records a touched spot; a spot already near it grows instead of adding a new one.</summary>
    public void Touch(Vector2 center, float radius)
    {
        foreach (Spot s in spots)
        {
            if ((s.center - center).sqrMagnitude <= Mathf.Pow(s.radius * mergeFraction, 2f))
            {
                s.radius = Mathf.Max(s.radius, radius);
                return;
            }
        }
        Spot spot = new Spot();
        spot.center = center;
        spot.radius = Mathf.Max(0.5f, radius);
        spots.Add(spot);
    }

    /// <summary>Remaining thickness at a screen position: the thinnest spot covering it, 1 outside all.</summary>
    public float KeepAt(Vector2 pos)
    {
        float keep = 1f;
        foreach (Spot s in spots)
        {
            if ((s.center - pos).sqrMagnitude <= s.radius * s.radius) keep = Mathf.Min(keep, s.thickness);
        }
        return keep;
    }

    public int SpotCount()
    {
        return spots.Count;
    }

    /// <summary>
    /// Drains spot <paramref name="index"/> for <paramref name="dt"/> seconds at speed <paramref name="fade"/>.
    /// Returns false when the spot is already at its floor; otherwise its centre, radius and the depth
    /// (0..1) drained this step.
    /// </summary>
    public bool StepSpot(int index, float fade, float dt, out Vector2 center, out float radius, out float depth)
    {
        center = Vector2.zero;
        radius = 0f;
        depth = 0f;
        if (index < 0 || index >= spots.Count) return false;
        Spot s = spots[index];
        float floor = Mathf.Clamp01(minThickness);
        if (s.thickness <= floor) return false;
        float rate = (1f - floor) / Mathf.Max(0.02f, thinSeconds);
        float next = Mathf.Max(floor, s.thickness - rate * Mathf.Max(0f, fade) * dt);
        depth = s.thickness - next;
        s.thickness = next;
        center = s.center;
        radius = s.radius;
        return depth > 0f;
    }
}
