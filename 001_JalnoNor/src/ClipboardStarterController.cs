using System.Collections.Generic;
using System.IO;
using UnityEngine;

// Paste from the system clipboard.
//
// Two clipboard shapes, one entry point:
//   - FILES (copied in a file browser): the paths route through
//     NewProjectWindowController.ImportPaths, the same code as picking them in the
//     Import browser.
//   - A PICTURE: there is no file to import, so the pixels themselves become an
//     image plane.
//
// The caller owns closing the window: this class only reports whether it did something
// with the clipboard.
public class ClipboardStarterController : MonoBehaviour
{
    public AppManager appManager;
    public NewProjectWindowController newProjectWindow;
    public ReferenceImageController referenceImages;
    public ImportErrorDialogController alertDialog;

    // Outcome of the last TryStartFromClipboard call: "files routed" (paths handed to
    // ImportPaths), "no router" (no import window wired), "image plane" (picture made
    // the plane), "image unreadable", or "nothing usable" (neither files nor a picture).
    public string lastResult = "";

    // Files in the last successful clipboard file read.
    public int lastFileCount = 0;

    /// <summary>
    /// Files are tried before a picture, so a clipboard holding both opens the files. Returns true
    /// when a path was taken, including failures the user was told about; false means nothing
    /// happened or there is no AppManager.
    /// </summary>
    public bool TryStartFromClipboard()
    {
        lastResult = "";
        lastFileCount = 0;

        if (appManager == null)
        {
            Debug.LogWarning("[ClipboardStarter] No AppManager wired.");
            return false;
        }

        // TryFilesFromClipboard returns true even when no import window is wired, so it never
        // falls through to the picture path.
        if (TryFilesFromClipboard()) return true;
        if (TryImageFromClipboard()) return true;

        lastResult = "nothing usable";
        Debug.Log("[ClipboardStarter] Clipboard holds no image and no files.");
        ShowAlert("Nothing to paste",
            "There is no picture or file on your clipboard right now. Copy an image "
            + "(or copy a file in your file browser) and try again.");
        return false;
    }

    // Returns true whenever the clipboard reported a picture, including when the image
    // itself turned out unreadable.
    private bool TryImageFromClipboard()
    {
        if (!CWClipboardBridge.HasImage()) return false;

        Texture2D tex;
        if (!CWClipboardBridge.TryGetImageTexture(out tex) || tex == null)
        {
            Debug.LogWarning("[ClipboardStarter] The clipboard reported a picture but it could not be read.");
            ShowAlert("Could not read that picture",
                "JalnoNor could not read the picture on your clipboard. Try copying it again.");
            lastResult = "image unreadable";
            // True here stops the caller from also showing the "nothing usable" alert; the user
            // has already been told.
            return true;
        }

        tex.name = "Pasted Image";

        // An empty path marks the plane as having no file behind it.
        appManager.LoadImagePlane(tex, "Pasted Image", "");
        lastResult = "image plane";
        return true;
    }

    // Returns false when the clipboard holds no file paths.
    private bool TryFilesFromClipboard()
    {
        string[] paths;
        if (!CWClipboardBridge.TryGetFilePaths(out paths) || paths == null || paths.Length == 0)
        {
            return false;
        }

        // Counted before the router check, so it is set even when the outcome is "no router".
        lastFileCount = paths.Length;
        Debug.Log("[ClipboardStarter] " + paths.Length + " copied file(s) on the clipboard; routing like Import...");

        if (newProjectWindow == null)
        {
            ShowAlert("Could not open those files", "JalnoNor could not open the copied file(s) right now.");
            lastResult = "no router";
            return true;
        }

        newProjectWindow.ImportPaths(new List<string>(paths));
        lastResult = "files routed";
        return true;
    }

    // An image file becomes a reference image when a model is showing (or no AppManager is
    // wired), otherwise an image plane.
    public bool RouteImage(string path)
    {
        if (string.IsNullOrEmpty(path)) return false;
        // A model already showing: the image goes in as a reference.
        if (appManager == null || SceneHasModel())
        {
            // With no AppManager this is the only route, since an image plane needs one.
            return referenceImages != null && referenceImages.LoadReferenceFromFile(path) != null;
        }
        Texture2D tex = LoadImageFile(path);
        if (tex == null) return false;
        string name = Path.GetFileNameWithoutExtension(path);
        appManager.LoadImagePlane(tex, name, path);
        return true;
    }

    // A 3D model is on screen, being viewed or painted.
    public bool SceneHasModel()
    {
        if (appManager == null) return false;
        return appManager.currentState == AppManager.AppState.Viewing
            || appManager.currentState == AppManager.AppState.Painting;
    }

    /// <summary>
    /// Clamp and bilinear filtering are set on every loaded image. A null result raises the load
    /// alert; an exception is only logged and also yields null.
    /// </summary>
    private Texture2D LoadImageFile(string path)
    {
        try
        {
            Texture2D tex = ImageFileLoader.Load(path);
            if (tex == null)
            {
                ImageLoadAlert.Failure(path);
                return null;
            }
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Bilinear;
            return tex;
        }
        catch (System.Exception ex)
        {
            Debug.LogWarning("[ClipboardStarter] Failed to load image '" + path + "': " + ex.Message);
            return null;
        }
    }

    private void ShowAlert(string title, string message)
    {
        if (alertDialog != null)
        {
            alertDialog.ShowMessage(title, message);
        }
        else
        {
            Debug.LogWarning("[ClipboardStarter] " + title + " - " + message);
        }
    }
}
