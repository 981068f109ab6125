using UnityEngine;

/// <summary>
/// Engine identities in one place, so the code that compares objects or reads batched raycast
/// results does not depend on which id call the engine version offers.
/// </summary>
public static class UnityIds
{
    /// <summary>The object's engine id as a number; 0 for null or a destroyed object.</summary>
    public static long Of(Object o)
    {
        if (o == null) return 0;
        return o.GetInstanceID();
    }

    /// <summary>True when a batched raycast result is an empty slot: the ray hit nothing.</summary>
    public static bool Missed(RaycastHit hit)
    {
        return hit.collider == null;
    }
}
