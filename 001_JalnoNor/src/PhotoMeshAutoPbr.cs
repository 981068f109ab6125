using System;
using System.IO;
using UnityEngine;

// PhotoPBR mesh auto re-apply: when switched on, each new photo-mesh build is painted again with the
// photo loaded in the photo-mesh window, once the user has applied a photo material by hand.
public class PhotoMeshAutoPbr : MonoBehaviour
{
    // ----- SCENE REFERENCES ---------------------------------------------------
    public JalnoNor.PBR.PhotoMeshBuilder meshBuilder;
    public JalnoNor.PBR.PhotoMaterialController photoMaterial;
    public PhotoMaterialWindowController photoMaterialWindow;
    public PhotoMeshWindowController photoMeshWindow;
    public StatusBarController statusBar;

    // ----- STATE --------------------------------------------------------------
    public bool autoOn;                       // off unless the saved setting turns it on
    /// <summary>
    /// The setting is stored as an int: 1 for on, 0 for off.
    /// </summary>
    private const string PrefKey = "smp.photomesh.autopbr";

    // The builder's event is hooked once, from Update, as soon as the builder is assigned.
    private bool subscribed;

    private void OnEnable()
    {
        autoOn = PlayerPrefs.GetInt(PrefKey, 0) != 0;
    }

    private void Update()
    {
        // Hooked from Update because the builder may be assigned after OnEnable. It subscribes at
        // most once.
        if (subscribed || meshBuilder == null) return;
        meshBuilder.OnBuilt += HandleBuilt;
        subscribed = true;
    }

    private void OnDestroy()
    {
        // Unhooks only when a subscription was made, so a builder assigned later is not touched.
        if (subscribed && meshBuilder != null) meshBuilder.OnBuilt -= HandleBuilt;
        subscribed = false;
    }

    public void SetAuto(bool on)
    {
        autoOn = on;
        PlayerPrefs.SetInt(PrefKey, on ? 1 : 0);
        PlayerPrefs.Save();                // Otherwise the setting only survives until the user quits cleanly.
    }

    public void ToggleAuto() { SetAuto(!autoOn); }

    // Armed once the user has applied a photo material through the dialog.
    public bool IsArmed()
    {
        // Needs a manual apply through the dialog, so the first painting is always done by hand.
        return photoMaterial != null && photoMaterialWindow != null && photoMaterialWindow.HasEverApplied();
    }

    private void HandleBuilt()
    {
        if (!autoOn) return;

        if (!IsArmed()) return;

        // The chain needs a file on disk; skip cleanly when there is nothing to read.
        string path = photoMeshWindow != null ? photoMeshWindow.GetLoadedPhotoPath() : "";
        // A missing path or file skips quietly. There is no report, because this runs on every
        // build.
        if (string.IsNullOrEmpty(path) || !File.Exists(path)) return;

        Texture2D tex = LoadPhoto(path);
        if (tex == null) return;

        // Borrow the controller's source slot for this one apply, then put back what was there.
        Texture2D previous = photoMaterial.sourcePhoto;
        photoMaterial.sourcePhoto = tex;
        photoMaterial.ApplyPhoto();
        // Restored right after the call. ApplyPhoto is assumed to use the photo before it returns,
        // because the texture is destroyed straight after.
        photoMaterial.sourcePhoto = previous;

        // This copy belongs to this component alone. The dialog's loadedPhoto is never destroyed
        // here.
        Destroy(tex);
        Report("Auto PhotoPBR applied to " + Path.GetFileName(path) + ".");
    }

    // A separate copy of the photo, so this component does not depend on the dialog's texture.
    private Texture2D LoadPhoto(string path)
    {
        try
        {
            Texture2D tex = ImageFileLoader.Load(path);
            if (tex == null)
            {
                ImageLoadAlert.Failure(path, "Auto PhotoPBR could not read that image. Details: " + ImageFileLoader.LastError);
                return null;
            }

            // Same wrap and filter as the dialog, so an auto apply paints like a manual one.
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Bilinear;
            return tex;
        }
        catch (Exception e)
        {
            Report("Auto PhotoPBR could not read that image file. Details: " + e.Message);
            return null;
        }
    }

    private void Report(string message)
    {
        if (statusBar != null) statusBar.SetStatus(message);
    }
}
