using System;
using System.Collections;
using System.IO;
using System.IO.Compression;
using UnityEngine;
using UnityEngine.Networking;

/// <summary>
/// Fetches the Counter-Strike 2 weapon models: downloads the model archive from the first of the
/// known locations that answers, then unpacks every OBJ in it into <see cref="CS2WeaponPaths.Folder"/>.
/// Progress and a status line are kept for the panel; a cancel request stops between steps.
/// </summary>
public class CS2WeaponDownloader : MonoBehaviour
{
    public CS2WeaponCatalog catalog;

    [Tooltip("Locations of the weapon model archive, tried in order.")]
    public string[] archiveUrls =
    {
        "https://weapons-download.example/CS2/cs2_weapon_models.zip",
        "https://weapons-mirror.example/CS2/cs2_weapon_models.zip",
    };
    [Tooltip("Seconds before a request is given up.")]
    public int timeoutSeconds = 120;

    public bool busy;
    public float progress;
    public string status = "";
    public bool cancelRequested;
    /// <summary>True when every location answered "not found": the download has moved.</summary>
    public bool lastFailureWasMoved;

    /// <summary>Starts the download; <paramref name="done"/> gets true when models were installed.</summary>
    public void BeginDownload(Action<bool> done)
    {
        if (busy) return;
        StartCoroutine(Download(done));
    }

    private IEnumerator Download(Action<bool> done)
    {
        busy = true;
        cancelRequested = false;
        lastFailureWasMoved = false;
        progress = 0f;
        byte[] archive = null;
        int notFound = 0;
        string lastError = "";

        for (int i = 0; i < archiveUrls.Length && archive == null && !cancelRequested; i++)
        {
            status = "Downloading the weapon models (" + (i + 1) + "/" + archiveUrls.Length + ")...";
            using (UnityWebRequest req = UnityWebRequest.Get(archiveUrls[i]))
            {
                req.timeout = timeoutSeconds;
                UnityWebRequestAsyncOperation op = req.SendWebRequest();
                while (!op.isDone)
                {
                    if (cancelRequested)
                    {
                        req.Abort();
                        break;
                    }
                    progress = req.downloadProgress * 0.9f;
                    yield return null;
                }
                if (req.result == UnityWebRequest.Result.Success && req.downloadHandler != null && req.downloadHandler.data != null)
                    archive = req.downloadHandler.data;
                else if (req.responseCode == 404 || req.responseCode == 410)
                    notFound++;
                else
                    lastError = req.error;
            }
        }

        bool ok = false;
        if (cancelRequested)
        {
            status = "Download cancelled.";
        }
        else if (archive == null)
        {
            lastFailureWasMoved = notFound == archiveUrls.Length;
            status = lastFailureWasMoved
                ? "The weapon model download was not found where JalnoNor expects it."
                : "Could not download the weapon models: " + lastError;
        }
        else
        {
            status = "Unpacking...";
            progress = 0.9f;
            yield return null;
            try
            {
                int count = Unpack(archive);
                ok = count > 0;
                status = ok ? "Installed " + count + " weapon models." : "The download held no weapon models.";
            }
            catch (Exception ex)
            {
                status = "Could not unpack the weapon models: " + ex.Message;
            }
        }

        progress = ok ? 1f : 0f;
        busy = false;
        Debug.Log("[CS2WeaponDownloader] " + status);
        if (done != null) done(ok);
    }

    /// <summary>Writes every .obj (and .mtl) of the zip into the cache folder, flattened; returns the OBJ count.</summary>
    private int Unpack(byte[] archive)
    {
        Directory.CreateDirectory(CS2WeaponPaths.Folder);
        int objs = 0;
        using (ZipArchive zip = new ZipArchive(new MemoryStream(archive), ZipArchiveMode.Read))
        {
            foreach (ZipArchiveEntry entry in zip.Entries)
            {
                string ext = Path.GetExtension(entry.Name).ToLowerInvariant();
                if (ext != ".obj" && ext != ".mtl") continue;
                entry.ExtractToFile(Path.Combine(CS2WeaponPaths.Folder, entry.Name), true);
                if (ext == ".obj") objs++;
            }
        }
        return objs;
    }
}
