using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Owns the current project's saved region fills (live regions). Every change raises OnChanged once.
/// </summary>
public class LiveRegionsStore : MonoBehaviour
{
    public event Action OnChanged;

    public List<LiveRegionData> items = new List<LiveRegionData>();

    public int Count
    {
        get { return items.Count; }
    }

    public void Add(LiveRegionData d)
    {
        if (d == null) return;
        items.Add(d);
        if (OnChanged != null) OnChanged();
    }

    /// <summary>Takes the live regions of a loaded project.</summary>
    public void ReplaceAll(List<LiveRegionData> list)
    {
        items.Clear();
        items.AddRange(list);
        if (OnChanged != null) OnChanged();
    }

    /// <summary>False (and nothing raised) when the region is not in the store.</summary>
    public bool Remove(LiveRegionData d)
    {
        if (d == null || !items.Remove(d)) return false;
        if (OnChanged != null) OnChanged();
        return true;
    }
}
