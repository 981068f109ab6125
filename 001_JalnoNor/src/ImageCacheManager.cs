using System;
using System.IO;
using UnityEngine;

/// <summary>
/// Keeps copies of images that have no file of their own (pasted from the clipboard, or turned
/// in the photo window) in a cache folder under the app's data folder, so they can be referred to
/// by path.
/// </summary>
public class ImageCacheManager : MonoBehaviour
{
    [Tooltip("Folder name under Application.persistentDataPath that holds the cached images.")]
    public string cacheFolderName = "ImageCache";

    /// <summary>Writes the bytes to a new file with the given extension; returns its path, or null on failure.</summary>
    public string SaveBytes(byte[] bytes, string extension)
    {
        if (bytes == null || bytes.Length == 0) return null;
        try
        {
            string folder = Path.Combine(Application.persistentDataPath, cacheFolderName);
            Directory.CreateDirectory(folder);
            string ext = string.IsNullOrEmpty(extension) ? "png" : extension.TrimStart('.');
            string path = Path.Combine(folder, DateTime.Now.ToString("yyyyMMdd_HHmmss") + "_" + Guid.NewGuid().ToString("N").Substring(0, 8) + "." + ext);
            File.WriteAllBytes(path, bytes);
            return path;
        }
        catch (Exception e)
        {
            Debug.LogWarning("[ImageCacheManager] Could not save the image: " + e.Message);
            return null;
        }
    }
}
