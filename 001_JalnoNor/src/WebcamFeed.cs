using UnityEngine;

/// <summary>
/// Runs one camera at a time: StartCamera always tears down the previous texture and preview first,
/// and OnDisable or OnDestroy stops it so the device is released.
/// </summary>
public class WebcamFeed : MonoBehaviour
{
    public enum State
    {
        Idle,
        Starting,
        Live,
        Failed
    }

    public State state = State.Idle;

    // Why it failed, in a sentence a person can act on. Empty while fine.
    public string problem = "";

    public bool mirror = false;

    // How much of the picture is cut off on each side when a photo is taken,
    // as a fraction of its width or height.
    public float cropLeft = 0f;
    public float cropRight = 0f;
    public float cropTop = 0f;
    public float cropBottom = 0f;

    // Smallest share of the frame left once the edges are cropped off.
    public float minCropSpan = 0.05f;

    // What gets asked of the camera. The driver can answer with something else.
    public int requestedWidth = 1280;
    public int requestedHeight = 720;
    public int requestedFps = 30;

    public WebCamTexture cameraTexture;
    public RenderTexture preview;

    // Size the picture is actually coming at, which is not what was asked.
    public int frameWidth = 0;
    public int frameHeight = 0;

    // The camera this feed is set to use.
    public string deviceName = "";

    public int captureCount = 0;

    public event System.Action OnStateChanged;

    Coroutine startRoutine;

    public System.Collections.Generic.List<string> DeviceNames()
    {
        System.Collections.Generic.List<string> names = new System.Collections.Generic.List<string>();
        WebCamDevice[] devices = WebCamTexture.devices;
        for (int i = 0; i < devices.Length; i++)
        {
            names.Add(devices[i].name);
        }
        return names;
    }

    public void StartCamera(string name)
    {
        // Stopping first cancels any start still waiting on permission or frames, so two
        // coroutines never race to fill cameraTexture.
        StopCamera();

        System.Collections.Generic.List<string> names = DeviceNames();
        if (names.Count == 0)
        {
            deviceName = "";
            SetFailed("JalnoNor could not find a camera. Plug one in, or check that no other program has it open, then pick it from the list.");
            return;
        }

        // An unknown or empty name falls back to the first device rather than failing, so a camera
        // that was unplugged since last time still gives a picture.
        if (string.IsNullOrEmpty(name) || names.IndexOf(name) < 0)
        {
            name = names[0];
        }
        deviceName = name;

        state = State.Starting;
        problem = "";
        RaiseStateChanged();

        // Starting is announced before the coroutine runs, so listeners see Starting even when
        // permission or the device fails right away.
        startRoutine = StartCoroutine(StartRoutine(name));
    }

    public void StopCamera()
    {
        if (startRoutine != null)
        {
            StopCoroutine(startRoutine);
            startRoutine = null;
        }

        if (cameraTexture != null)
        {
            if (cameraTexture.isPlaying)
            {
                cameraTexture.Stop();
            }
            Destroy(cameraTexture);
            cameraTexture = null;
        }

        if (preview != null)
        {
            preview.Release();
            Destroy(preview);
            preview = null;
        }

        frameWidth = 0;
        frameHeight = 0;

        // Only raises the event on a real change, so calling StopCamera while already Idle is
        // silent.
        if (state != State.Idle)
        {
            state = State.Idle;
            RaiseStateChanged();
        }
    }

    System.Collections.IEnumerator StartRoutine(string name)
    {
        // Ask for camera permission before opening the device.
        yield return Application.RequestUserAuthorization(UserAuthorization.WebCam);
        if (!Application.HasUserAuthorization(UserAuthorization.WebCam))
        {
            SetFailed("JalnoNor was not allowed to use the camera. Allow camera access for JalnoNor in your system's privacy settings, then open this window again.");
            startRoutine = null;
            yield break;
        }

        cameraTexture = new WebCamTexture(name, requestedWidth, requestedHeight, requestedFps);
        cameraTexture.Play();

        // The driver needs a few frames before it knows what it actually got.
        float deadline = Time.unscaledTime + 8f;
        // The null check covers StopCamera being called from outside while this loop waits; the
        // routine then quits without touching state.
        while (cameraTexture != null && (cameraTexture.width <= 16 || cameraTexture.height <= 16))
        {
            if (Time.unscaledTime > deadline)
            {
                // The name is kept before StopCamera, which leaves Idle and raises an event;
                // SetFailed then overrides that with Failed.
                string missing = name;
                StopCamera();
                SetFailed("The camera \"" + missing + "\" did not start. Another program may be using it, or it may need to be plugged in again.");
                startRoutine = null;
                yield break;
            }
            yield return null;
        }

        // Reached only if the texture was destroyed while waiting, which means someone already
        // stopped the feed.
        if (cameraTexture == null)
        {
            startRoutine = null;
            yield break;
        }

        frameWidth = cameraTexture.width;
        frameHeight = cameraTexture.height;
        AllocatePreview();

        state = State.Live;
        problem = "";
        startRoutine = null;
        RaiseStateChanged();
    }

    void AllocatePreview()
    {
        if (preview != null)
        {
            preview.Release();
            Destroy(preview);
        }

        // No depth buffer: the preview is only ever a Blit target.
        preview = new RenderTexture(frameWidth, frameHeight, 0, RenderTextureFormat.ARGB32);
        preview.name = "WebcamPreview";
        preview.filterMode = FilterMode.Bilinear;
        preview.wrapMode = TextureWrapMode.Clamp;
        preview.Create();
    }

    void SetFailed(string why)
    {
        state = State.Failed;
        problem = why;
        RaiseStateChanged();
    }

    void RaiseStateChanged()
    {
        if (OnStateChanged != null)
        {
            OnStateChanged();
        }
    }

    void Update()
    {
        if (state != State.Live || cameraTexture == null || preview == null)
        {
            return;
        }
        // Skips frames where the camera gave nothing new, so the preview is not re-blitted every
        // render frame for no gain.
        if (!cameraTexture.didUpdateThisFrame)
        {
            return;
        }

        // Some drivers change resolution mid-stream, including the first few
        // frames after Play(). Follow rather than guess.
        if (cameraTexture.width != frameWidth || cameraTexture.height != frameHeight)
        {
            frameWidth = cameraTexture.width;
            frameHeight = cameraTexture.height;
            AllocatePreview();
            RaiseStateChanged();
        }

        BlitToPreview();
    }

    public void BlitToPreview()
    {
        if (cameraTexture == null || preview == null)
        {
            return;
        }

        // A scale of -1 with an offset of 1 flips that axis in UV space, e.g. u = 0.25 samples
        // 0.75; mirror flips horizontally, and the driver's vertical flag is undone the same way.
        Vector2 scale = new Vector2(mirror ? -1f : 1f, cameraTexture.videoVerticallyMirrored ? -1f : 1f);
        Vector2 offset = new Vector2(mirror ? 1f : 0f, cameraTexture.videoVerticallyMirrored ? 1f : 0f);

        Graphics.Blit(cameraTexture, preview, scale, offset);
    }

    public void SetCropLeft(float v)
    {
        // Each side is clamped against the opposite one so at least minCropSpan of the frame is
        // left, e.g. with cropRight 0.5 and minCropSpan 0.05, cropLeft can go at most to 0.45.
        cropLeft = Mathf.Clamp(v, 0f, 1f - minCropSpan - cropRight);
    }

    public void SetCropRight(float v)
    {
        cropRight = Mathf.Clamp(v, 0f, 1f - minCropSpan - cropLeft);
    }

    public void SetCropTop(float v)
    {
        cropTop = Mathf.Clamp(v, 0f, 1f - minCropSpan - cropBottom);
    }

    public void SetCropBottom(float v)
    {
        cropBottom = Mathf.Clamp(v, 0f, 1f - minCropSpan - cropTop);
    }

    public void ResetCrop()
    {
        cropLeft = 0f;
        cropRight = 0f;
        cropTop = 0f;
        cropBottom = 0f;
    }

    public bool HasCrop()
    {
        // The small threshold treats slider values that are nearly zero as no crop.
        return cropLeft > 0.0005f || cropRight > 0.0005f || cropTop > 0.0005f || cropBottom > 0.0005f;
    }

    // The crop in actual preview pixels, origin at the top left.
    public RectInt CropPixels()
    {
        // Max(1, ...) keeps the sizes positive before any frame size is known, so the clamps below
        // always have a valid range.
        int w = Mathf.Max(1, frameWidth);
        int h = Mathf.Max(1, frameHeight);

        int x = Mathf.Clamp(Mathf.RoundToInt(cropLeft * w), 0, w - 1);
        // The end is clamped to at least start + 1, so the rect is never narrower than one pixel
        // even when rounding collapses it.
        int x2 = Mathf.Clamp(Mathf.RoundToInt((1f - cropRight) * w), x + 1, w);
        int y = Mathf.Clamp(Mathf.RoundToInt(cropTop * h), 0, h - 1);
        int y2 = Mathf.Clamp(Mathf.RoundToInt((1f - cropBottom) * h), y + 1, h);

        return new RectInt(x, y, x2 - x, y2 - y);
    }

    public Texture2D CaptureCropped()
    {
        if (state != State.Live || preview == null)
        {
            return null;
        }

        // Re-blit now so the picture is the current frame, mirror included,
        // not the one from whenever Update last ran.
        BlitToPreview();
        RectInt rect = CropPixels();

        // ReadPixels reads from the bottom left, RectInt is top left.
        int readY = preview.height - (rect.y + rect.height);

        // ReadPixels reads from the active render texture; the previous one is put back so other
        // rendering is not left pointing at the preview.
        RenderTexture prevActive = RenderTexture.active;
        RenderTexture.active = preview;

        Texture2D snapshot = new Texture2D(rect.width, rect.height, TextureFormat.RGB24, false);
        snapshot.ReadPixels(new Rect(rect.x, readY, rect.width, rect.height), 0, 0, false);
        snapshot.Apply(false);

        RenderTexture.active = prevActive;

        // The counter only gives each snapshot a distinct name; the caller owns the returned
        // texture.
        captureCount++;
        snapshot.name = "Webcam " + captureCount;
        snapshot.wrapMode = TextureWrapMode.Clamp;
        snapshot.filterMode = FilterMode.Bilinear;

        return snapshot;
    }

    void OnDisable()
    {
        StopCamera();
    }

    void OnDestroy()
    {
        StopCamera();
    }
}
