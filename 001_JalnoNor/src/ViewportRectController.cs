/*
 * Each LateUpdate, measures the viewport-overlay element against the document root and sets the
 * camera's viewport rect to the same horizontal span, keeping full height. Camera and elements are
 * resolved lazily and cached, falling back to Camera.main.
 */
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Pushes the #viewport-overlay's horizontal extent into the camera's rect so world
/// rendering stops under the side HUD chrome. Runs in LateUpdate, after layout.
/// </summary>
public class ViewportRectController : MonoBehaviour
{
  public UIDocument uiDocument;
  public Camera targetCamera;

  public VisualElement root;
  public VisualElement viewportOverlay;

  public void Initialize(UIDocument doc, Camera cam)
  {
    uiDocument = doc;
    targetCamera = cam;
  }

  void LateUpdate()
  {
    var cam = ResolveCamera();
    if (cam == null) return;
    if (!ResolveElements()) return;

    Rect screenBound = root.worldBound;
    Rect overlayBound = viewportOverlay.worldBound;
    // Before layout the widths can be zero; skipping also avoids dividing by zero.
    if (screenBound.width <= 0 || overlayBound.width <= 0) return;

    // E.g. a root 1920 wide and an overlay starting at 320 with width 1280 give x 0.1667 and width
    // 0.6667.
    float normX = Mathf.Clamp01((overlayBound.xMin - screenBound.xMin) / screenBound.width);
    float normW = Mathf.Clamp01(overlayBound.width / screenBound.width);
    Rect newRect = new Rect(normX, 0f, normW, 1f);
    // Assigned only when changed, so a steady layout does not rewrite the rect every frame.
    if (cam.rect != newRect) cam.rect = newRect;
  }

  Camera ResolveCamera()
  {
    if (targetCamera != null) return targetCamera;
    targetCamera = Camera.main;
    return targetCamera;
  }

  bool ResolveElements()
  {
    // Once both elements are found they are kept and not queried again.
    if (viewportOverlay != null && root != null) return true;
    if (uiDocument == null) return false;
    root = uiDocument.rootVisualElement;
    if (root == null) return false;
    viewportOverlay = root.Q<VisualElement>("viewport-overlay");
    return viewportOverlay != null;
  }
}
