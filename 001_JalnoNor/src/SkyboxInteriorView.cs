using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Puts the viewport inside a loaded skybox: the orbit camera moves inside
/// the cube, the flat grid is replaced by a radial grid that follows the
/// surface, and UI elements that cannot be used from inside are hidden.
///
/// Exit restores all of it, including the field of view saved on entry.
/// </summary>
public class SkyboxInteriorView : MonoBehaviour
{
    [Header("Scene references")]
    public OrbitCamera orbitCamera;
    public UIDocument uiDocument;
    public Renderer gridRenderer;
    public ProjectionController projectionController;
    public SkyboxRadialGrid radialGrid;
    public ViewportOverlayToggles overlayToggles;

    [Tooltip("The camera being looked through; its field of view is restored on exit.")]
    public Camera viewCamera;

    [Tooltip("Element names hidden while inside. Ortho has no perspective to " +
             "collapse from inside a cube; Lock holds a subject pivot that does " +
             "not exist for a wraparound; the origin button re-parks the very " +
             "pose interior view overrides.")]
    public string[] hiddenElementNames = { "ortho-btn", "lock-btn", "origin-fab" };

    public bool active;

    public GameObject surfaceRoot;
    bool gridWasEnabled;
    float savedFov;
    bool fovSaved;

    /// <summary>Enters interior mode around the given surface root.</summary>
    public void EnterSkyboxView(GameObject root)
    {
        // A second entry without an exit is ignored so the saved grid state and field of view are
        // not overwritten with interior values.
        if (active) return;
        active = true;
        surfaceRoot = root;

        if (orbitCamera != null)
        {
            // Without bounds the camera centres on the world origin.
            Vector3 interiorCenter = TryGetSurfaceBounds(out Bounds b) ? b.center : Vector3.zero;
            orbitCamera.EnterInterior(interiorCenter);

            if (projectionController != null)
                projectionController.SyncActiveState();
        }

        if (gridRenderer != null)
        {
            gridWasEnabled = gridRenderer.enabled;
            gridRenderer.enabled = false;
        }

        if (viewCamera != null)
        {
            // The field of view is saved here and only restored when fovSaved is set, so an exit
            // without a matching entry leaves it alone.
            savedFov = viewCamera.fieldOfView;
            fovSaved = true;
        }

        // The handler is removed on exit and in OnDestroy, so each entry adds it exactly once.
        if (overlayToggles != null)
            overlayToggles.OnGridChanged += HandleGridToggled;

        if (radialGrid != null)
        {
            // Without overlay toggles the radial grid is shown by default.
            radialGrid.SetVisible(overlayToggles == null || overlayToggles.IsGridOn());
            SyncRadialGridToSurface();
        }

        SetElementsHidden(true);
    }

    /// <summary>Restores the viewport to its pre-entry state.</summary>
    public void ExitSkyboxView()
    {
        if (!active) return;
        active = false;
        // Clearing the root stops Update from re-centring after exit.
        surfaceRoot = null;

        if (overlayToggles != null)
            overlayToggles.OnGridChanged -= HandleGridToggled;

        if (radialGrid != null)
            radialGrid.SetVisible(false);

        if (gridRenderer != null)
            gridRenderer.enabled = gridWasEnabled;

        if (viewCamera != null && fovSaved)
        {
            viewCamera.fieldOfView = savedFov;
            fovSaved = false;
        }

        SetElementsHidden(false);

        // The camera leaves the interior last, after the UI and grid are restored.
        if (orbitCamera != null)
            orbitCamera.ExitInterior();
    }

    void OnDestroy()
    {
        if (overlayToggles != null)
            overlayToggles.OnGridChanged -= HandleGridToggled;
    }

    void HandleGridToggled(bool on)
    {
        if (!active || radialGrid == null) return;
        radialGrid.SetVisible(on);
        if (on) SyncRadialGridToSurface();
    }

    // The surface can move or change size after Enter, so the viewer is
    // re-centred every frame rather than captured once at entry.
    void Update()
    {
        if (!active || surfaceRoot == null) return;
        SyncRadialGridToSurface();
    }

    void SyncRadialGridToSurface()
    {
        if (!TryGetSurfaceBounds(out Bounds b)) return;
        if (orbitCamera != null) orbitCamera.interiorCenter = b.center;
        if (radialGrid != null)
        {
            // The smallest half-extent of the bounds is the distance from the
            // centre to the nearest wall.
            float wall = Mathf.Min(b.extents.x, Mathf.Min(b.extents.y, b.extents.z));
            // For bounds with extents 5, 5 and 5, the grid radius is 4.5, keeping it just inside
            // the nearest wall.
            radialGrid.SetCenterAndRadius(b.center, wall * 0.9f);
        }
    }

    bool TryGetSurfaceBounds(out Bounds bounds)
    {
        bounds = default;
        if (surfaceRoot == null) return false;
        Renderer[] renderers = surfaceRoot.GetComponentsInChildren<Renderer>();
        if (renderers == null || renderers.Length == 0) return false;
        // Starting from the first renderer's bounds avoids encapsulating a zero-size box at the
        // origin.
        bounds = renderers[0].bounds;
        for (int i = 1; i < renderers.Length; i++)
            bounds.Encapsulate(renderers[i].bounds);
        return true;
    }

    void SetElementsHidden(bool hidden)
    {
        if (uiDocument == null || uiDocument.rootVisualElement == null) return;
        var root = uiDocument.rootVisualElement;
        for (int i = 0; i < hiddenElementNames.Length; i++)
        {
            VisualElement el = root.Q(hiddenElementNames[i]);
            if (el != null)
                el.style.display = hidden
                    ? new StyleEnum<DisplayStyle>(DisplayStyle.None)
                    : new StyleEnum<DisplayStyle>(StyleKeyword.Null);
        }
    }
}
