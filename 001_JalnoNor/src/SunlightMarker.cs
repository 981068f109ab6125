using UnityEngine;

/// <summary>
/// The in-scene Light tool's sun marker: renders the Directional Light's own
/// "Sunlight" gizmo (child of the sun, normally inactive) as a screen-space
/// cursor. It faces the camera and is sized as a fraction of the screen height. It sits
/// near the top of the view and moves left while the colour popover is open. It is
/// recoloured with the light colour.
///
/// Show() activates the gizmo; Hide() restores its original state.
///
/// The overlay colour is the light colour scaled by its intensity, with a floor so dim
/// lamps stay visible.
/// </summary>
public class SunlightMarker : MonoBehaviour
{
    [Tooltip("Light to mirror: gizmo direction, colour and brightness come from this light.")]
    public Light targetLight;

    [Tooltip("Camera whose view the gizmo faces. Defaults to Camera.main.")]
    public Camera viewCamera;

    [Tooltip("Keep the mesh facing the camera (icon style).")]
    public bool billboard;

    [Tooltip("Place the gizmo along the light direction instead of pinning it to the viewport.")]
    public bool followLightDirection = false;

    [Tooltip("Object name to look for when resolving the marker.")]
    public string markerName = "Sunlight";

    [Tooltip("The scene's shared ColorSwatchController, consulted so the gizmo shifts left " +
             "while the colour popover is open. Auto-found with FindObjectOfType if left " +
             "unassigned.")]
    public ColorSwatchController colorPicker;

    [Tooltip("Set once colorPicker has been looked up without success, so a scene without one " +
             "does not repeat the FindObjectOfType call every frame.")]
    public bool colorPickerSearched;

    [Tooltip("The marker transform. Auto-resolved by markerName if left null.")]
    public Transform marker;

    [Tooltip("Every renderer on the gizmo, captured so the overlay material can be " +
             "swapped in and back out. Filled in when the marker is resolved.")]
    public Renderer[] markerRenderers;

    [Tooltip("Overlay material written onto each renderer. If unassigned, a runtime " +
             "material is built from the 'Hidden/SMP/CursorOverlay' shader.")]
    public Material overlayMaterial;

    [Tooltip("Whether the gizmo is currently shown.")]
    public bool showing;

    // ---- restore state, captured on the first Show() --------------------------

    Material[][] originalMaterials;      // per renderer
    bool originalActive;
    Vector3 originalLocalPos;
    Quaternion originalLocalRot;
    Vector3 originalLocalScale;
    bool captured;
    bool warned;
    bool logged;

    public float distanceFromCamera = 3f;
    [Tooltip("Fraction of the camera's screen height the gizmo spans.")]
    public float screenHeightFraction = 0.1f;

    public Vector3 billboardOffsetEuler = new Vector3(-90, 0, 0);

    // ---- viewport-edge placement ---------------------------------------------
    // The gizmo is an icon pinned to the viewport yet world-sized, so its pixel size
    // stays constant. An open colour popover shifts it to the left.

    [Tooltip("Pixels the gizmo's top is kept clear of the viewport top, so it never " +
             "overlaps the top UI hint.")]
    public float topGapPixels = 40f;

    [Tooltip("Extra pixels the gizmo is kept clear of the colour popover while it is open.")]
    public float colorPickerAirPixels = 15f;

    [Tooltip("Distance in screen pixels from the right edge of the view to the left edge " +
             "of the colour popover.")]
    public float colorPopoverLeftInsetPixels = 437f;

    [Tooltip("Light intensity that reads as full brightness; higher intensities are capped here.")]
    public float strengthReference = 5f;

    [Tooltip("Brightness floor so a dim lamp is never invisible.")]
    public float minBrightness = 0.15f;

    // In world units. Set by MeasureBaseSize() from the local mesh bounds of
    // this gizmo instance; falls back to 1.
    float baseSize = 1f;

    [Tooltip("Print one summary line to the Console the first time the gizmo is shown.")]
    public bool logDiagnostics = true;

    void LateUpdate()
    {
        if (showing) UpdateMarker();
    }

    void OnDisable()
    {
        Hide();
    }

    /// <summary>Show the gizmo, then reposition and recolour it - the light may have
    /// changed brightness or colour since it was last shown.</summary>
    public void Show()
    {
        if (!Resolve()) return;
        if (!showing)
        {
            // Capture is guarded by its own flag, so the restore state always comes from the first
            // Show. Later Show/Hide cycles return the gizmo to that same state.
            Capture();

            // The swap happens before activation, so the gizmo never renders for a frame with its
            // authored materials.
            ApplyOverlayMaterial();
            marker.gameObject.SetActive(true);
            showing = true;
        }
        UpdateMarker();
        LogDiagnosticsOnce();
    }

    void LogDiagnosticsOnce()
    {
        // The log runs at most once per component lifetime, and only after a marker exists.
        if (!logDiagnostics || logged || marker == null) return;
        logged = true;

        int count = markerRenderers != null ? markerRenderers.Length : 0;
        int visible = 0;
        for (int i = 0; i < count; i++)
        {
            if (markerRenderers[i] != null && markerRenderers[i].enabled) visible++;
        }
        Camera cam = viewCamera != null ? viewCamera : Camera.main;
        Vector3 viewport = cam != null ? cam.WorldToViewportPoint(marker.position) : Vector3.zero;

        Debug.Log("SunlightMarker: shown. object=" + marker.name +
                   " parent=" + (marker.parent != null ? marker.parent.name : "<none>") +
                   " activeInHierarchy=" + marker.gameObject.activeInHierarchy +
                   " renderers=" + count + " (enabled " + visible + ")" +
                   " baseSize=" + baseSize +
                   " worldPos=" + marker.position +
                   " lossyScale=" + marker.lossyScale +
                   " viewport=" + viewport +
                   " camera=" + (cam != null ? cam.name : "<null>") +
                   " camPixelRect=" + (cam != null ? cam.pixelRect.ToString() : "<null>") +
                   " light=" + (targetLight != null ? targetLight.name : "<null>") +
                   " intensity=" + (targetLight != null ? targetLight.intensity : 0f) +
                   " overlayShader=" + (overlayMaterial != null && overlayMaterial.shader != null
                       ? overlayMaterial.shader.name : "<null>"));
    }

    public void Hide()
    {
        // Hide is also reached from OnDisable and OnDestroy. When nothing is showing it only
        // resets the flag, so repeated calls are harmless.
        if (!showing || marker == null)
        {
            showing = false;
            return;
        }
        RestoreMaterials();
        if (captured)
        {
            marker.localPosition = originalLocalPos;
            marker.localRotation = originalLocalRot;
            marker.localScale = originalLocalScale;
            marker.gameObject.SetActive(originalActive);
        }
        else
        {
            marker.gameObject.SetActive(false);
        }
        showing = false;
    }

    // ---- resolution ------------------------------------------------------------

    /// <summary>Find the gizmo object and collect its renderers. Returns
    /// false if the object could not be located.</summary>
    public bool Resolve()
    {
        // Once a marker is cached it is never searched for again, even if markerName changes
        // later.
        if (marker != null) return true;

        if (targetLight != null)
        {
            Transform[] children = targetLight.GetComponentsInChildren<Transform>(true);
            for (int i = 0; i < children.Length; i++)
            {
                // The light's own transform is skipped in case it carries the same name as the
                // gizmo.
                if (children[i] != targetLight.transform && children[i].name == markerName)
                {
                    Adopt(children[i]);
                    return true;
                }
            }
        }

        // Scans inactive objects too, keeping only those that belong to a scene.
        Transform[] everything = Resources.FindObjectsOfTypeAll<Transform>();
        for (int i = 0; i < everything.Length; i++)
        {
            Transform t = everything[i];
            if (t == null || t.name != markerName) continue;
            // FindObjectsOfTypeAll also returns prefab and asset transforms. Only objects in a
            // loaded scene have a valid scene.
            if (t.gameObject.scene.IsValid())
            {
                Adopt(t);
                return true;
            }
        }

        if (!warned)
        {
            warned = true;
            Debug.LogWarning("SunlightMarker: no object named '" + markerName + "' found in the " +
                          "scene, so the Light tool has no sun marker. It is authored as an " +
                          "inactive child of the Directional Light in SampleScene_Debug, which " +
                          "is the only scene in use - if this fired, check you are not in the " +
                          "stale SampleScene or HarperTest.");
        }
        return false;
    }

    void Adopt(Transform t)
    {
        marker = t;
        markerRenderers = marker.GetComponentsInChildren<Renderer>(true);

        baseSize = MeasureBaseSize();
    }

    // ---- scaling ---------------------------------------------------------------

    // baseSize is measured from this gizmo's own local mesh bounds at adopt time,
    // so the world scale can be derived from the wanted on-screen size.

    float MeasureBaseSize()
    {
        float s = 0f;
        MeshFilter[] filters = marker.GetComponentsInChildren<MeshFilter>(true);
        for (int i = 0; i < filters.Length; i++)
        {
            if (filters[i] == null || filters[i].sharedMesh == null) continue;
            Vector3 e = filters[i].sharedMesh.bounds.size;
            s = Mathf.Max(s, Mathf.Max(e.x, Mathf.Max(e.y, e.z)));
        }
        // The floor keeps baseSize positive, so the scale division never divides by zero or a tiny
        // value.
        return s > 0.0001f ? s : 1f;
    }

    // ---- material override ---------------------------------------------------

    /// <summary>Put the overlay material on every captured renderer,
    /// remembering what was there before.</summary>
    void ApplyOverlayMaterial()
    {
        if (overlayMaterial == null)
        {
            Shader sh = Shader.Find("Hidden/SMP/CursorOverlay");
            if (sh == null) sh = Shader.Find("Unlit/Transparent");
            if (sh == null) sh = Shader.Find("Sprites/Default");
            // When this returns, overlayMaterial stays null and ApplyLightColor does nothing. The
            // gizmo then shows with its authored materials.
            if (sh == null) return;                 // nothing usable - leave materials alone
            overlayMaterial = new Material(sh);
            overlayMaterial.name = "SunlightMarkerOverlay";
            // 5000 is the top of Unity's render queue range, so the gizmo draws over scene
            // geometry.
            overlayMaterial.renderQueue = 5000;    // after every scene queue
            // DontSave keeps the runtime material out of saved scenes; OnDestroy destroys it
            // explicitly.
            overlayMaterial.hideFlags = HideFlags.DontSave;
        }
        if (markerRenderers == null) return;

        originalMaterials = new Material[markerRenderers.Length][];
        for (int i = 0; i < markerRenderers.Length; i++)
        {
            if (markerRenderers[i] == null) continue;
            // The sharedMaterials getter returns a new array, so the stored copy is not changed
            // when the overlay array is assigned below.
            originalMaterials[i] = markerRenderers[i].sharedMaterials;
            // One overlay entry per submesh slot, so every submesh is covered.
            Material[] ov = new Material[markerRenderers[i].sharedMaterials.Length];
            for (int s = 0; s < ov.Length; s++) ov[s] = overlayMaterial;
            markerRenderers[i].sharedMaterials = ov;
            // Shadows are turned off here and are not put back by RestoreMaterials.
            markerRenderers[i].shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            markerRenderers[i].receiveShadows = false;
        }
    }

    void RestoreMaterials()
    {
        if (markerRenderers == null || originalMaterials == null) return;
        for (int i = 0; i < markerRenderers.Length && i < originalMaterials.Length; i++)
        {
            if (markerRenderers[i] == null || originalMaterials[i] == null) continue;
            markerRenderers[i].sharedMaterials = originalMaterials[i];
        }
        // Clearing the array stops a second Restore from reapplying stale materials.
        originalMaterials = null;
    }

    void Capture()
    {
        if (captured || marker == null) return;
        originalActive = marker.gameObject.activeSelf;
        originalLocalPos = marker.localPosition;
        originalLocalRot = marker.localRotation;
        originalLocalScale = marker.localScale;
        captured = true;
    }

    // ---- per-frame update ------------------------------------------------------

    public void UpdateMarker()
    {
        if (marker == null) return;
        Camera cam = viewCamera != null ? viewCamera : Camera.main;
        if (cam == null) return;

        PlaceInViewport(cam);
        ApplyLightColor();
    }

    /// <summary>Viewport position, rotation and sizing. While the colour popover is
    /// open the gizmo is moved left so it stays clear of it.</summary>
    void PlaceInViewport(Camera cam)
    {
        // 1. Distance along the view direction, kept in front of the camera's
        //    near clip so the sprite is never clipped.
        float dist = Mathf.Max(distanceFromCamera, Mathf.Max(cam.nearClipPlane, 0.01f) + 0.01f);

        // 2. Position.
        Vector3 pos;
        if (followLightDirection && targetLight != null)
        {
            // Subtracting forward places the gizmo toward the sun, on the side the light comes
            // from, at dist from the camera.
            pos = cam.transform.position - targetLight.transform.forward * dist;
        }
        else
        {
            // Anchored in screen pixels: horizontally centred, topGapPixels below the
            // top of the camera rect. The top edge is keyed off the camera rect rather
            // than Screen.height.
            Rect r = cam.pixelRect;
            float halfH = r.height * screenHeightFraction * 0.5f;
            // The gizmo is treated as square, so its half width equals its half height.
            float halfW = halfH;
            float centerX = r.center.x;
            // Worked example: on a 1080-pixel-high rect, halfH is 54 and topY = 1080 - 40 - 54 =
            // 986. topY is the gizmo's centre, which keeps its top edge topGapPixels below the
            // rect top.
            float topY = r.yMax - topGapPixels - halfH;
            if (ColorPickerIsOpen())
            {
                // Keep the gizmo's right edge left of the popover's left edge.
                float limitX = r.xMax - colorPopoverLeftInsetPixels - colorPickerAirPixels - halfW;
                if (centerX > limitX) centerX = limitX;
            }
            // Clamp so the gizmo can never leave the camera rect horizontally or vertically.
            float maxX = Mathf.Min(halfW, r.width * 0.5f);
            float maxY = Mathf.Min(halfH, r.height * 0.5f);
            centerX = Mathf.Clamp(centerX, r.xMin + maxX, r.xMax - maxX);
            topY = Mathf.Clamp(topY, r.yMin + maxY, r.yMax - maxY);
            // ScreenToWorldPoint takes z as the distance from the camera, which is why dist is
            // passed as z.
            pos = cam.ScreenToWorldPoint(new Vector3(centerX, topY, dist));
        }

        // 3. Rotation: face the camera with the icon offset, or fall back to the
        //    light direction / the marker's own orientation.
        Quaternion rot;
        // billboardOffsetEuler is applied on both rotation branches, so it also turns the gizmo
        // when it follows the light.
        if (billboard)
        {
            rot = cam.transform.rotation * Quaternion.Euler(billboardOffsetEuler);
        }
        else if (targetLight != null)
        {
            rot = targetLight.transform.rotation * Quaternion.Euler(billboardOffsetEuler);
        }
        else
        {
            rot = marker.rotation;
        }

        // 4. World-space scale from the projection, so the gizmo's on-screen size
        //    is independent of distance and field of view. At distance d the
        //    visible world plane is 2*d*tan(fov/2) tall.
        float worldH = cam.orthographic
            ? cam.orthographicSize * 2f
            : 2f * dist * Mathf.Tan(cam.fieldOfView * 0.5f * Mathf.Deg2Rad);
        // Worked example: with a perspective camera at fieldOfView 60 and dist 3, worldH =
        // 2*3*tan(30°) ≈ 3.46. At screenHeightFraction 0.1 that gives 0.346 world units, and with
        // baseSize 1 the scale is 0.346. Dividing by baseSize makes the mesh's largest extent, not
        // its unit size, span that height.
        float scale = Mathf.Max(0.0001f, worldH * screenHeightFraction) / baseSize;

        marker.position = pos;
        marker.rotation = rot;
        SetWorldScale(scale);
    }

    /// <summary>True while the scene's shared colour popover is open. Auto-finds the
    /// ColorSwatchController on first use; if none exists the search is not repeated.</summary>
    public bool ColorPickerIsOpen()
    {
        if (colorPicker == null && !colorPickerSearched)
        {
            colorPicker = FindObjectOfType<ColorSwatchController>();
            // The flag is set only on failure. If a found picker is destroyed later, the next call
            // searches again.
            if (colorPicker == null) colorPickerSearched = true;
        }
        return colorPicker != null && colorPicker.isOpen;
    }

    /// <summary>Set the marker's world scale to `scale`, compensating for its
    /// parent's lossy scale so the resulting world scale is `scale`,
    /// not `scale * parentLossyScale`.</summary>
    void SetWorldScale(float scale)
    {
        Transform p = marker.parent;
        if (p == null)
        {
            marker.localScale = Vector3.one * scale;
            return;
        }
        Vector3 ls = p.lossyScale;
        marker.localScale = new Vector3(
            Mathf.Approximately(ls.x, 0f) ? scale : scale / ls.x,
            Mathf.Approximately(ls.y, 0f) ? scale : scale / ls.y,
            Mathf.Approximately(ls.z, 0f) ? scale : scale / ls.z);
    }

    // ---- brightness / colour ---------------------------------------------------

    void ApplyLightColor()
    {
        if (overlayMaterial == null) return;

        Color color = Color.white;
        float intensity = 0f;
        if (targetLight != null)
        {
            color = targetLight.color;
            intensity = targetLight.intensity;
        }

        // Normalise intensity against a reference range, then scale the colour
        // by it so the gizmo goes darker when the lamp is dim, never below
        // minBrightness.
        float t = strengthReference > 0.0001f ? Mathf.Clamp01(intensity / strengthReference) : 0f;
        // Worked example: intensity 2.5 against strengthReference 5 gives t 0.5, so brightness =
        // lerp(0.15, 1, 0.5) = 0.575. Any intensity of 5 or more gives full colour, and 0 gives
        // 0.15.
        float brightness = Mathf.Lerp(minBrightness, 1f, t);
        // Alpha is forced to 1, so the light colour's own alpha never makes the gizmo transparent.
        Color c = new Color(color.r * brightness, color.g * brightness, color.b * brightness, 1f);

        // This writes to the shared overlay material, so every renderer on the gizmo takes the
        // same colour.
        if (overlayMaterial.HasProperty("_Color"))
            overlayMaterial.color = c;
    }

    void OnDestroy()
    {
        Hide();
        // Destroy also removes an assigned overlayMaterial, not just one built at runtime.
        if (overlayMaterial != null) Destroy(overlayMaterial);
    }
}
