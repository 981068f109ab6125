/*
 * Handles a rotation-lock button and feeds OrbitCamera the screen-space positions it uses for
 * rotation strips. The button flips orbitCamera.rotationLocked and updates its class and tooltip.
 * Each LateUpdate converts the gizmo display's center and the viewport overlay's right edge from
 * panel coordinates to screen pixels, flipping y, and passes them to SetRotateStrips.
 */
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Rotation lock toggle, and feeds OrbitCamera the screen-space strip bounds for rotation
/// masking, taken from the gizmo display and the viewport overlay.
/// </summary>
public class ViewportRotationController : MonoBehaviour
{
  public OrbitCamera orbitCamera;

  UIDocument uiDocument;
  Button lockButton;
  VisualElement gizmoDisplay;
  VisualElement viewportOverlay;

  const string ActiveClass = "lock-active";

  public void Initialize(UIDocument doc, OrbitCamera cam)
  {
    uiDocument = doc;
    orbitCamera = cam;
    // The camera is kept even without a document, but LateUpdate then does nothing because the
    // element references stay null.
    if (doc == null) return;

    VisualElement root = doc.rootVisualElement;
    lockButton = root.Q<Button>("lock-btn");
    gizmoDisplay = root.Q<VisualElement>("gizmo-display");
    viewportOverlay = root.Q<VisualElement>("viewport-overlay");

    if (lockButton != null)
    {
      lockButton.clicked += ToggleLock;
      // Sets the initial look from whatever lock state the camera already has.
      RefreshLockVisual();
    }
  }

  void ToggleLock()
  {
    if (orbitCamera == null) return;
    orbitCamera.rotationLocked = !orbitCamera.rotationLocked;
    RefreshLockVisual();
  }

  void RefreshLockVisual()
  {
    if (lockButton == null) return;
    bool locked = orbitCamera != null && orbitCamera.rotationLocked;
    if (locked) lockButton.AddToClassList(ActiveClass);
    else lockButton.RemoveFromClassList(ActiveClass);
    lockButton.tooltip = locked ? "Rotation locked (click to unlock)" : "Lock rotation";
  }

  void LateUpdate()
  {
    if (orbitCamera == null || gizmoDisplay == null || uiDocument == null) return;
    IPanel panel = uiDocument.rootVisualElement.panel;
    if (panel == null || panel.visualTree == null) return;

    Rect panelBound = panel.visualTree.worldBound;
    Rect cheekBound = gizmoDisplay.worldBound;
    if (panelBound.width <= 0 || panelBound.height <= 0) return;
    if (cheekBound.width <= 0 || cheekBound.height <= 0) return;

    // Panel-to-screen scale, e.g. a panel 960 wide on a 1920-pixel screen gives 2.
    float scaleX = Screen.width / panelBound.width;
    float scaleY = Screen.height / panelBound.height;

    // The strip is anchored at the center of the gizmo display, not at its edges.
    float stripX = cheekBound.center.x * scaleX;
    // UI Toolkit's y grows downward while Screen coordinates grow up from the bottom; e.g. center
    // y 100, scale 2, height 1080 gives 880.
    float stripY = Screen.height - (cheekBound.center.y * scaleY);

    // Falls back to the full screen width when there is no overlay or it has no width yet.
    float stripXR = Screen.width;
    if (viewportOverlay != null)
    {
      Rect vp = viewportOverlay.worldBound;
      if (vp.width > 0f) stripXR = vp.xMax * scaleX;
    }

    orbitCamera.SetRotateStrips(stripX, stripXR, stripY);
  }
}
