using System;
using System.IO;
using UnityEngine;

/// <summary>
/// The pinned style picture: a result the maker liked, kept on disk between sessions and sent with
/// later squares so they are asked to match it.
/// </summary>
public static class NanoBananaStyleRef
{
    private const string FileName = "nanobanana-style.png";
    private static Texture2D cached;
    private static bool looked;

    private static string FilePath()
    {
        return Path.Combine(Application.persistentDataPath, FileName);
    }

    /// <summary>The pinned picture, or null when none is pinned.</summary>
    public static Texture2D Load()
    {
        if (cached != null || looked) return cached;
        looked = true;
        try
        {
            if (!File.Exists(FilePath())) return null;
            Texture2D t = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            if (t.LoadImage(File.ReadAllBytes(FilePath()))) { t.name = "NanoBananaStyle"; cached = t; }
            else UnityEngine.Object.Destroy(t);
        }
        catch (Exception e)
        {
            Debug.LogWarning("[NanoBanana] Could not read the pinned style: " + e.Message);
        }
        return cached;
    }

    /// <summary>Pins a copy of this picture, replacing any earlier one.</summary>
    public static bool Pin(Texture2D picture, out string error)
    {
        error = "";
        if (picture == null) { error = "There is no picture to pin."; return false; }
        try
        {
            byte[] png = picture.EncodeToPNG();
            Directory.CreateDirectory(Application.persistentDataPath);
            File.WriteAllBytes(FilePath(), png);
            Forget();
            Texture2D copy = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            copy.LoadImage(png);
            copy.name = "NanoBananaStyle";
            cached = copy;
            looked = true;
            return true;
        }
        catch (Exception e)
        {
            error = "JalnoNor could not keep the style picture. Details: " + e.Message;
            return false;
        }
    }

    public static void Clear()
    {
        try
        {
            if (File.Exists(FilePath())) File.Delete(FilePath());
        }
        catch (Exception e)
        {
            Debug.LogWarning("[NanoBanana] Could not delete the pinned style: " + e.Message);
        }
        Forget();
        looked = true;
    }

    private static void Forget()
    {
        if (cached != null) UnityEngine.Object.Destroy(cached);
        cached = null;
    }
}
