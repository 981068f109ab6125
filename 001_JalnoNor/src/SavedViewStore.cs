using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Holds saved camera views and save/restore logic.
///
/// Views automatically capture a small viewport thumbnail at save time.
/// </summary>
public class SavedViewStore : MonoBehaviour
{
    /// <summary>Number of numbered hotkey slots (1..9).</summary>
    public const int MaxKeySlots = 9;

    [Tooltip("The orbit camera views are snapped back into. Required.")]
    public OrbitCamera orbitCamera;

    [Tooltip("The viewport camera, used to capture a small thumbnail of the current view on save.")]
    public Camera viewCamera;

    [Tooltip("Reports every save/recall to the window's status bar. Optional.")]
    public StatusBarController statusBar;

    [Tooltip("Seconds to ease the camera to a recalled view. Instant at 0.")]
    public float recallDuration = 0.3f;

    [Tooltip("Thumbnail width in pixels for saved views (height derives from camera aspect).")]
    public int thumbnailWidth = 160;

    [Tooltip("Render a thumbnail of the viewport on every save. Disable for headless saves or extremely large viewport resolutions.")]
    public bool captureThumbnails = true;

    /// <summary>All saved views in creation order. Use the methods below to mutate.</summary>
    public List<SavedCameraView> views = new List<SavedCameraView>();

    public event Action OnViewsChanged;

    /// <summary>
    /// Saves the current camera state into the lowest free hotkey slot (0 if all are taken)
    /// with the given optional user label. Returns the saved view, or null if there is no model to save.
    /// </summary>
    public SavedCameraView SaveCurrent(string name)
    {
        if (orbitCamera == null)
        {
            return null;
        }
        // A false result means there is nothing to frame; the store is left untouched.
        if (!orbitCamera.GetViewState(out Vector3 offset, out float distance, out float yaw, out float pitch))
        {
            Report("No model to save a view of.");
            return null;
        }

        var view = new SavedCameraView
        {
            name = name ?? "",
            offset = offset,
            distance = distance,
            yaw = yaw,
            pitch = pitch,
            orthographic = orbitCamera.orthographic,
            orthoSize = orbitCamera.GetOrthoSize(),
            // Save into the lowest free hotkey slot so multiple quick saves fill 1..9.
            slot = LowestFreeSlot()
        };
        if (captureThumbnails)
        {
            // Grabbing before the Add means a failed capture still saves the view, only with an
            // empty thumbnail.
            view.thumbnailPngBase64 = GrabThumbnailBase64();
        }
        views.Add(view);
        // Listeners are notified only after the list holds the view, so a handler that re-reads
        // views sees it.
        Changed();
        Report("Saved " + view.DisplayName() + ".");
        return view;
    }

    /// <summary>
    /// Saves the current camera state into a specific hotkey slot, replacing any view
    /// already occupying it. <paramref name="name"/> is the view's label; pass null or
    /// empty to keep the existing label when replacing, or to leave it blank when creating.
    /// </summary>
    public SavedCameraView SaveToSlot(int slot, string name)
    {
        // Slot 0 is rejected here, so this method never creates an unslotted view.
        if (slot < 1 || slot > MaxKeySlots)
        {
            return null;
        }
        if (orbitCamera == null)
        {
            return null;
        }
        if (!orbitCamera.GetViewState(out Vector3 offset, out float distance, out float yaw, out float pitch))
        {
            Report("No model to save a view of.");
            return null;
        }

        // Only the first view with this slot is replaced; views appended by other paths are not
        // deduplicated.
        SavedCameraView existing = FindBySlot(slot);
        bool replacing = existing != null;
        if (!replacing)
        {
            existing = new SavedCameraView
            {
                slot = slot
            };
            // Added before its fields are filled, but no listener runs until Changed below, so
            // nobody sees a half-filled view.
            views.Add(existing);
        }
        if (!string.IsNullOrEmpty(name))
        {
            existing.name = name;
        }
        existing.offset = offset;
        existing.distance = distance;
        existing.yaw = yaw;
        existing.pitch = pitch;
        existing.orthographic = orbitCamera.orthographic;
        existing.orthoSize = orbitCamera.GetOrthoSize();
        if (captureThumbnails)
        {
            existing.thumbnailPngBase64 = GrabThumbnailBase64();
        }
        Changed();
        Report((replacing ? "Replaced " : "Saved ") + existing.DisplayName() + ".");
        return existing;
    }

    /// <summary>
    /// Snaps the camera to a saved view. Ortho views always snap instantly;
    /// perspective views ease over <see cref="recallDuration"/>.
    /// </summary>
    public bool Recall(SavedCameraView v)
    {
        if (v == null || orbitCamera == null)
        {
            return false;
        }
        // Projection is switched before the pose so the camera animates in the view's own
        // projection mode.
        orbitCamera.SetProjection(v.orthographic);
        if (v.orthographic)
        {
            orbitCamera.AnimateToView(v.offset, v.distance, v.yaw, v.pitch, 0f);
            // Ortho size is set after the move, so the move cannot overwrite the restored size.
            orbitCamera.SetOrthoSize(v.orthoSize);
        }
        else
        {
            orbitCamera.AnimateToView(v.offset, v.distance, v.yaw, v.pitch, recallDuration);
        }
        Report(v.DisplayName());
        return true;
    }

    /// <summary>Returns the view saved in the given hotkey slot, or null if the slot is empty.</summary>
    public SavedCameraView FindBySlot(int slot)
    {
        // Views with slot 0 have no hotkey, so slot 0 never matches one of them.
        if (slot < 1)
        {
            return null;
        }
        for (int i = 0; i < views.Count; i++)
        {
            if (views[i] != null && views[i].slot == slot)
            {
                return views[i];
            }
        }
        return null;
    }

    /// <summary>Recalls the view saved in the given hotkey slot. Returns false if the slot is empty.</summary>
    public bool RecallSlot(int slot)
    {
        SavedCameraView v = FindBySlot(slot);
        if (v == null)
        {
            Report("No view saved in slot " + slot + ".");
            return false;
        }
        return Recall(v);
    }

    public bool Delete(SavedCameraView v)
    {
        if (v == null)
        {
            return false;
        }
        if (!views.Remove(v))
        {
            return false;
        }
        Changed();
        return true;
    }

    /// <summary>Deletes the view saved in the given hotkey slot. Returns false if the slot is empty.</summary>
    public bool DeleteSlot(int slot)
    {
        // An empty slot hands null to Delete, which returns false without raising Changed.
        return Delete(FindBySlot(slot));
    }

    public void Rename(SavedCameraView v, string newName)
    {
        if (v == null)
        {
            return;
        }
        v.name = newName ?? "";
        Changed();
    }

    /// <summary>Removes every saved view.</summary>
    public void Clear()
    {
        // An empty list returns early so listeners are not notified of a change that never
        // happened.
        if (views.Count == 0)
        {
            return;
        }
        views.Clear();
        Changed();
    }

    /// <summary>Replaces the current views with deep copies of the given list.</summary>
    public void LoadFrom(List<SavedCameraView> loaded)
    {
        // Cloning breaks aliasing with the caller's list; null entries are dropped.
        views.Clear();
        if (loaded != null)
        {
            for (int i = 0; i < loaded.Count; i++)
            {
                if (loaded[i] != null)
                {
                    views.Add(loaded[i].Clone());
                }
            }
        }
        // Raised even when nothing was loaded, so listeners always redraw after a load.
        Changed();
    }

    /// <summary>Deep copies of all views, ready to serialize.</summary>
    public List<SavedCameraView> SnapshotForSave()
    {
        // Clones keep serialization and later edits to the live views independent of each other.
        var list = new List<SavedCameraView>(views.Count);
        for (int i = 0; i < views.Count; i++)
        {
            if (views[i] != null)
            {
                list.Add(views[i].Clone());
            }
        }
        return list;
    }

    /// <summary>
    /// Lowest hotkey slot (1..<see cref="MaxKeySlots"/>) that doesn't already have a view
    /// assigned, or 0 if every slot is taken.
    /// </summary>
    public int LowestFreeSlot()
    {
        // Calls FindBySlot for every slot, which costs at most 9 × views.Count checks.
        for (int slot = 1; slot <= MaxKeySlots; slot++)
        {
            if (FindBySlot(slot) == null)
            {
                return slot;
            }
        }
        return 0;
    }

    /// <summary>
    /// Renders the viewport camera into a small temporary texture and returns it
    /// as a base64 PNG (empty string on failure). The temporary camera is a copy of the
    /// live viewport camera so framing/projection match exactly.
    /// </summary>
    public string GrabThumbnailBase64()
    {
        if (viewCamera == null)
        {
            return "";
        }

        // Floors both sides at 16 px. With width 160 and aspect 16:9 the height is round(160 /
        // 1.778) = 90.
        int width = Mathf.Max(16, thumbnailWidth);
        // An aspect near zero, for example from a collapsed viewport, would make the height huge,
        // so 16:9 is used instead.
        float aspect = viewCamera.aspect > 0.01f ? viewCamera.aspect : 16f / 9f;
        int height = Mathf.Max(16, Mathf.RoundToInt(width / aspect));

        RenderTexture rt = null;
        GameObject thumbCamGo = null;
        Texture2D tex = null;
        // The active render target is global state; it is saved here and restored in finally,
        // whatever the outcome.
        RenderTexture previouslyActive = RenderTexture.active;
        try
        {
            rt = RenderTexture.GetTemporary(width, height, 24, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
            thumbCamGo = new GameObject("SavedViewThumbCam")
            {
                hideFlags = HideFlags.HideAndDontSave
            };
            Camera thumbCam = thumbCamGo.AddComponent<Camera>();
            // CopyFrom copies the viewport camera's settings, so the thumbnail framing and
            // projection match the live view.
            thumbCam.CopyFrom(viewCamera);
            // Full rect because the copied viewport rect may cover only part of the screen, which
            // would crop the texture.
            thumbCam.rect = new Rect(0f, 0f, 1f, 1f);
            thumbCam.targetTexture = rt;
            // Disabled so it renders only through the explicit Render call, never on its own each
            // frame.
            thumbCam.enabled = false;
            // force opaque bg
            Color bg = thumbCam.backgroundColor;
            // A transparent clear colour would leave alpha gaps; full alpha keeps the background
            // opaque in the capture.
            bg.a = 1f;
            thumbCam.backgroundColor = bg;
            thumbCam.Render();

            RenderTexture.active = rt;
            tex = new Texture2D(width, height, TextureFormat.RGB24, false);
            // ReadPixels reads from RenderTexture.active, which is why rt has to be active before
            // this call.
            tex.ReadPixels(new Rect(0, 0, width, height), 0, 0);
            tex.Apply(false);
            byte[] png = tex.EncodeToPNG();
            return png != null ? Convert.ToBase64String(png) : "";
        }
        catch (Exception e)
        {
            Debug.LogWarning("SavedViewStore: thumbnail failed - " + e.Message);
            return "";
        }
        finally
        {
            RenderTexture.active = previouslyActive;
            if (tex != null)
            {
                Destroy(tex);
            }
            if (thumbCamGo != null)
            {
                Destroy(thumbCamGo);
            }
            if (rt != null)
            {
                RenderTexture.ReleaseTemporary(rt);
            }
        }
    }

    /// <summary>
    /// Decodes a base64 PNG thumbnail back into a Texture2D (caller owns the result and
    /// should Destroy it). Returns null if the view has no thumbnail or it can't be decoded.
    /// </summary>
    public Texture2D DecodeThumbnail(SavedCameraView v)
    {
        if (v == null || string.IsNullOrEmpty(v.thumbnailPngBase64))
        {
            return null;
        }
        try
        {
            byte[] png = Convert.FromBase64String(v.thumbnailPngBase64);
            // The 2x2 size is a placeholder; LoadImage resizes the texture to the PNG's
            // dimensions.
            var tex = new Texture2D(2, 2, TextureFormat.RGB24, false);
            if (tex.LoadImage(png))
            {
                return tex;
            }
            // A failed decode destroys the texture here, since ownership only passes to the caller
            // on success.
            Destroy(tex);
            return null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    private void Changed()
    {
        if (OnViewsChanged != null)
        {
            OnViewsChanged();
        }
    }

    private void Report(string msg)
    {
        if (statusBar != null)
        {
            statusBar.SetStatus(msg);
        }
    }
}
