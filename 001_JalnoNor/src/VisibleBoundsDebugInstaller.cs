using UnityEngine;
using Debug = UnityEngine.Debug;

/// <summary>
/// Waits for the OrbitCamera to appear, attaches a VisibleBoundsDebugOverlay to it once,
/// then removes its own GameObject. Looks every checkEveryFrames frames.
/// </summary>
public class VisibleBoundsDebugInstaller : MonoBehaviour
{
    public int checkEveryFrames = 30;

    private int counter;

    public void Update()
    {
        counter++;
        // checkEveryFrames must be at least 1 because it is the modulo divisor. At 30 the search
        // runs on frames 30, 60, 90 and so on.
        if (counter % checkEveryFrames != 0) return;

        OrbitCamera orbitCamera = FindFirstObjectByType<OrbitCamera>();
        if (orbitCamera == null) return;

        if (orbitCamera.GetComponent<VisibleBoundsDebugOverlay>() == null)
        {
            orbitCamera.gameObject.AddComponent<VisibleBoundsDebugOverlay>();
            Debug.Log("[VisibleBounds] overlay attached to " + orbitCamera.name + " - press SPACE to toggle the box");
        }
        // The installer removes itself once the camera is found, even if an overlay was already
        // attached.
        Destroy(gameObject);
    }
}
