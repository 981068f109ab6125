using UnityEngine;

/// <summary>
/// The application's image and file clipboard. Holds what was last put on it in the running
/// program: an image (kept as PNG bytes, so the caller may destroy its texture after copying)
/// or a list of file paths, which the host sets when files are copied outside the program.
/// Putting one on the clipboard replaces the other, as a system clipboard does.
/// </summary>
public static class CWClipboardBridge
{
    private static byte[] imagePng;
    private static string[] filePaths;

    /// <summary>Describes the clipboard backend for the logs.</summary>
    public static string GetVersion()
    {
        return "JalnoNor in-process clipboard 1.0";
    }

    /// <summary>True when the clipboard holds an image.</summary>
    public static bool HasImage()
    {
        return imagePng != null && imagePng.Length > 0;
    }

    /// <summary>Puts a copy of <paramref name="texture"/>'s pixels on the clipboard.</summary>
    public static bool TrySetImage(Texture2D texture)
    {
        if (texture == null) return false;
        byte[] png = texture.EncodeToPNG();
        if (png == null || png.Length == 0) return false;
        imagePng = png;
        filePaths = null;
        return true;
    }

    /// <summary>Gives the clipboard image as PNG bytes (a copy).</summary>
    public static bool TryGetImagePng(out byte[] png)
    {
        png = HasImage() ? (byte[])imagePng.Clone() : null;
        return png != null;
    }

    /// <summary>Gives the clipboard image as a new readable texture the caller owns.</summary>
    public static bool TryGetImageTexture(out Texture2D texture)
    {
        texture = null;
        if (!HasImage()) return false;
        Texture2D tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
        if (!tex.LoadImage(imagePng))
        {
            Object.Destroy(tex);
            return false;
        }
        texture = tex;
        return true;
    }

    /// <summary>Puts file paths on the clipboard (files copied in the user's file browser).</summary>
    public static bool TrySetFilePaths(string[] paths)
    {
        if (paths == null || paths.Length == 0) return false;
        filePaths = (string[])paths.Clone();
        imagePng = null;
        return true;
    }

    /// <summary>Gives the file paths on the clipboard, if any.</summary>
    public static bool TryGetFilePaths(out string[] paths)
    {
        paths = filePaths != null ? (string[])filePaths.Clone() : null;
        return paths != null && paths.Length > 0;
    }
}
