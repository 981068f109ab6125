using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The saved text decals (text rendered to a stamp). Applying one arms the stamp tool with its
/// texture; the stamp is added to the library once and reused.
/// </summary>
public class TextDecalManager : MonoBehaviour
{
    /// <summary>One saved text decal.</summary>
    public class TextDecal
    {
        public string label;
        public Texture2D texture;
        /// <summary>Index of its stamp in StampManager; -1 until first applied.</summary>
        public int stampIndex = -1;
    }

    public StampManager stampManager;
    public List<TextDecal> decals = new List<TextDecal>();
    public int currentIndex = -1;

    public event Action OnChanged;

    public bool HasAny => decals.Count > 0;

    /// <summary>Saves a rendered text stamp as a new decal, makes it current and applies it.</summary>
    public int Add(string label, Texture2D texture)
    {
        if (texture == null) return -1;
        decals.Add(new TextDecal { label = label, texture = texture });
        Apply(decals.Count - 1);
        OnChanged?.Invoke();
        return decals.Count - 1;
    }

    /// <summary>Arms the stamp tool with decal index; false when it has no texture or there is no stamp manager.</summary>
    public bool Apply(int index)
    {
        if (index < 0 || index >= decals.Count || decals[index] == null || decals[index].texture == null || stampManager == null) return false;
        TextDecal d = decals[index];
        if (d.stampIndex < 0 || d.stampIndex >= stampManager.stampTextures.Count)
            d.stampIndex = stampManager.AddImageStampFromTexture(d.texture, d.label, false);
        if (d.stampIndex < 0) return false;
        stampManager.SetStampMode(true);
        stampManager.SelectStamp(d.stampIndex);
        currentIndex = index;
        return true;
    }

    public void ApplyCurrent()
    {
        Apply(currentIndex >= 0 ? currentIndex : decals.Count - 1);
    }
}
