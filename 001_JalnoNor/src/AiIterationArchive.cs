using System;
using System.IO;
using UnityEngine;

/// <summary>
/// Keeps every picture the image service returns, with the square that was sent and the prompt, in
/// its own folder under the app's data folder, so no result is lost when the next try replaces it.
/// </summary>
public class AiIterationArchive : MonoBehaviour
{
    [Tooltip("Folder under the app's data folder the tries are kept in.")]
    public string folderName = "AiIterations";

    /// <summary>The folder the last try went into; "" before the first.</summary>
    public string lastFolder = "";

    public void Archive(NanoBananaShot shot, Texture2D result, string prompt)
    {
        if (result == null) return;
        try
        {
            string dir = Path.Combine(Application.persistentDataPath, folderName, DateTime.Now.ToString("yyyyMMdd-HHmmss-fff"));
            Directory.CreateDirectory(dir);
            File.WriteAllBytes(Path.Combine(dir, "result.png"), result.EncodeToPNG());
            if (shot != null && shot.capture != null) File.WriteAllBytes(Path.Combine(dir, "sent.png"), shot.capture.EncodeToPNG());
            File.WriteAllText(Path.Combine(dir, "prompt.txt"), (prompt ?? "") + "\n\nModel: " + NanoBananaKeyStore.LoadModel()
                + (shot != null ? "\nTry: " + (shot.attempts) : "") + "\n");
            lastFolder = dir;
        }
        catch (Exception e)
        {
            Debug.LogWarning("[AiIterationArchive] Could not keep the picture: " + e.Message);
        }
    }
}
