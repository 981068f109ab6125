/*
 * Holds the guide list and the visibility flag and announces changes to them. Changes to the list
 * or to visibility raise OnChanged, while GuideMoved raises only OnGuideMoved, so a position
 * update during a drag does not make listeners rebuild.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

// Owns the current project's guides. Every change raises OnChanged once.
public class GuidesStore : MonoBehaviour
{
    public bool visible;
    public event Action OnChanged;
    public event Action<GuideData> OnGuideMoved;

    public List<GuideData> items = new List<GuideData>();

    public int Count
    {
        get { return items.Count; }
    }

    public GuideData Add(bool horizontal)
    {
        GuideData g = new GuideData();
        g.horizontal = horizontal;
        // New guides start centred, at 0.5 on the 0 to 1 scale.
        g.position = 0.5f;
        items.Add(g);
        Raise();
        return g;
    }

    public void AddExisting(GuideData g)
    {
        if (g == null)
        {
            return;
        }
        items.Add(g);
        Raise();
    }

    public void Remove(GuideData g)
    {
        if (g == null)
        {
            return;
        }
        // Removing a guide that is not in the list raises nothing.
        if (!items.Remove(g))
        {
            return;
        }
        Raise();
    }

    public void Clear()
    {
        if (items.Count == 0)
        {
            return;
        }
        items.Clear();
        Raise();
    }

    public void ReplaceAll(List<GuideData> list)
    {
        // Null entries are dropped, and OnChanged is raised even when both lists are empty.
        items.Clear();
        if (list != null)
        {
            for (int i = 0; i < list.Count; i++)
            {
                GuideData g = list[i];
                if (g == null)
                {
                    continue;
                }
                items.Add(g);
            }
        }
        Raise();
    }

    public void SetVisible(bool on)
    {
        if (visible == on)
        {
            return;
        }
        visible = on;
        // The new visibility is also saved through UserPreferences.
        UserPreferences.SaveGuidesVisible(on);
        Raise();
    }

    public void NotifyChanged()
    {
        Raise();
    }

    public void GuideMoved(GuideData g)
    {
        if (OnGuideMoved != null)
        {
            OnGuideMoved(g);
        }
    }

    void Raise()
    {
        if (OnChanged != null)
        {
            OnChanged();
        }
    }
}
