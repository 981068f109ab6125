/*
 * Turns a window element found by name in a UIDocument into a floating tool window. A toggle
 * button, a header close button and Escape show or hide it, drags on its bare frame move it, and a
 * corner grip resizes it. Initialize must run first: it looks up the elements, rebuilds the
 * header, registers the callbacks and starts the window closed. Opening loads the library, centres
 * the window unless the user has dragged it, and notifies the panel; closing only notifies the
 * panel. Drag and resize each follow a single pointer id and capture that pointer, so moves keep
 * arriving after it leaves the element.
 */
using UnityEngine;
using UnityEngine.UIElements;

// Floating, draggable USER LIBRARY window: the left dock opens a
// movable tool window for brushes and textures without leaving the app.
// Mirrors the stamps window contract (header close button, drag outside
// controls, corner resize) and reuses the stamps window chrome for a
// consistent in-app presentation.
public class PersonalLibraryWindowController : MonoBehaviour {
  public PersonalLibraryPanel panel;
  public PersonalLibrary library;

  VisualElement appRoot;
  VisualElement window, header;
  Button openBtn, closeBtn;
  VisualElement resizeGrip;
  bool open;

  bool dragging, resizing;
  int dragPointerId = -1, resizePointerId = -1;
  Vector2 resizeStart;
  float startWidth, startHeight;
  /// <summary>
  /// Set by the first drag and never cleared, so later opens keep the user's position instead of
  /// centring again.
  /// </summary>
  bool userMoved;

  public bool IsOpen { get { return open; } }

  public void Initialize(UIDocument doc) {
    if (doc == null || doc.rootVisualElement == null) return;
    var root = doc.rootVisualElement;
    // Falls back to the document root when no element carries the "app" class.
    appRoot = root.Q(null, "app") ?? root;

    openBtn = root.Q<Button>("library-btn");
    window = root.Q("library-window");
    header = root.Q("library-header");
    resizeGrip = root.Q("library-resize");

    if (openBtn != null) openBtn.clicked += Toggle;
    BuildHeaderChrome();

    if (window != null) {
      window.RegisterCallback<PointerDownEvent>(OnFrameDown);
      window.RegisterCallback<PointerMoveEvent>(OnFrameMove);
      window.RegisterCallback<PointerUpEvent>(OnFrameUp);
      window.RegisterCallback<GeometryChangedEvent>(OnWindowGeometryChanged);
    }
    
    if (resizeGrip != null) {
      resizeGrip.RegisterCallback<PointerDownEvent>(OnGripDown);
      resizeGrip.RegisterCallback<PointerMoveEvent>(OnGripMove);
      resizeGrip.RegisterCallback<PointerUpEvent>(OnGripUp);
    }
    // Registered in the trickle-down phase, so this handler sees Escape before the focused child
    // that the key is aimed at.
    if (appRoot != null)
      appRoot.RegisterCallback<KeyDownEvent>(OnRootKeyDown, TrickleDown.TrickleDown);
    // Starting closed also calls panel.OnWindowClosed once during initialisation.
    SetOpen(false);
  }

  void BuildHeaderChrome() {
    if (header == null) return;
    // Clearing first drops whatever the markup placed in the header, so the header holds exactly
    // the close button, the title and the spacer.
    header.Clear();
    closeBtn = WindowChromeButtons.CreateCloseButton(() => SetOpen(false),
                                                     "Close the Personal Library");
    header.Add(closeBtn);
    var title = new Label("Personal Library");
    title.AddToClassList("stamps-window-title");
    title.pickingMode = PickingMode.Ignore;
    header.Add(title);
    // Balancing right spacer keeps the title optically centred.
    var spacer = new VisualElement();
    spacer.pickingMode = PickingMode.Ignore;
    spacer.style.width = 0;
    spacer.style.flexShrink = 0;
    header.Add(spacer);
  }

  public void Toggle() { SetOpen(!open); }

  /// <summary>
  /// Set when centring is requested and cleared only after PlaceWindow succeeds, so the geometry
  /// callback keeps retrying until layout sizes exist.
  /// </summary>
  bool wantPlace;

  public void SetOpen(bool value) {
    open = value;
    if (window != null)
      window.style.display = open ? DisplayStyle.Flex : DisplayStyle.None;
    if (open) {
      if (library != null) library.EnsureLoaded();
      ApplyDefaultPosition();
      if (panel != null) panel.OnWindowOpened();
    } else {
      if (panel != null) panel.OnWindowClosed();
    }
  }

  // Centre immediately once geometry exists; if the window is still
  // unlaid-out (0 size), defer to the GeometryChangedEvent below.
  void ApplyDefaultPosition() {
    if (window == null || userMoved) return;
    wantPlace = true;
    PlaceWindow();
  }

  void PlaceWindow() {
    if (window == null || userMoved || !wantPlace) return;
    var parent = window.parent;
    if (parent == null) return;
    float w = window.layout.width, h = window.layout.height;
    float pw = parent.contentRect.width, ph = parent.contentRect.height;
    if (float.IsNaN(w) || float.IsNaN(h) || w <= 1f || h <= 1f
        || pw <= 1f || ph <= 1f) return; // layout not ready yet
    // For example, a 400x300 window in a 1200x800 parent gets left 400 and top 250. A window
    // larger than its parent gives a negative offset, which the clamp turns into 0.
    float x = (pw - w) * 0.5f;
    float y = (ph - h) * 0.5f;
    window.style.left = Mathf.Clamp(x, 0f, Mathf.Max(0f, pw - w));
    window.style.top = Mathf.Clamp(y, 0f, Mathf.Max(0f, ph - h));
    wantPlace = false;
  }

  void OnWindowGeometryChanged(GeometryChangedEvent evt) {
    if (wantPlace) PlaceWindow();
  }

  bool IsDragSurface(VisualElement target) {
    // Walks up from the hit element, and the first match decides. Controls, the grip and library
    // tiles block a drag, reaching the window allows one, and a target outside the window yields
    // false.
    for (var e = target; e != null; e = e.parent) {
      if (e == window) return true;
      if (e == resizeGrip) return false;
      if (e is Button || e is TextField || e is UnityEngine.UIElements.Toggle || e is SliderInt
          || e is Slider || e is ScrollView || e is DarkDropdown
          || e is Image) return false;
      if (e.ClassListContains("library-tile")) return false;
    }
    return false;
  }

  void OnFrameDown(PointerDownEvent evt) {
    if (!IsDragSurface(evt.target as VisualElement)) return;
    dragging = true;
    dragPointerId = evt.pointerId;
    PointerCaptureHelper.CapturePointer(window, evt.pointerId);
    // Stopping propagation keeps ancestors from also acting on the press that starts a drag.
    evt.StopPropagation();
  }

  void OnFrameMove(PointerMoveEvent evt) {
    if (!dragging || evt.pointerId != dragPointerId) return;
    var d = evt.deltaPosition;
    MoveWindowBy(d.x, d.y);
    evt.StopPropagation();
  }

  void OnFrameUp(PointerUpEvent evt) {
    if (!dragging || evt.pointerId != dragPointerId) return;
    dragging = false;
    dragPointerId = -1;
    // Releases only while capture is still held, because capture may already have been lost.
    if (PointerCaptureHelper.HasPointerCapture(window, evt.pointerId))
      PointerCaptureHelper.ReleasePointer(window, evt.pointerId);
    evt.StopPropagation();
  }

  void MoveWindowBy(float dx, float dy) {
    if (window == null) return;
    userMoved = true;
    // resolvedStyle can be NaN before left and top are ever set, so the laid-out position stands
    // in.
    float left = window.resolvedStyle.left;
    float top = window.resolvedStyle.top;
    if (float.IsNaN(left)) left = window.layout.x;
    if (float.IsNaN(top)) top = window.layout.y;
    left += dx;
    top += dy;
    var parent = window.parent;
    if (parent != null) {
      // When the window is larger than its parent, the maximum is 0, which pins it to the top-left
      // corner.
      float maxLeft = Mathf.Max(0f, parent.contentRect.width - window.layout.width);
      float maxTop = Mathf.Max(0f, parent.contentRect.height - window.layout.height);
      left = Mathf.Clamp(left, 0f, maxLeft);
      top = Mathf.Clamp(top, 0f, maxTop);
    }
    window.style.left = left;
    window.style.top = top;
  }

  void OnGripDown(PointerDownEvent evt) {
    if (window == null) return;
    resizing = true;
    resizePointerId = evt.pointerId;
    resizeStart = evt.position;
    startWidth = window.layout.width;
    startHeight = window.layout.height;
    PointerCaptureHelper.CapturePointer(resizeGrip, evt.pointerId);
    evt.StopPropagation();
  }

  void OnGripMove(PointerMoveEvent evt) {
    if (!resizing || evt.pointerId != resizePointerId || window == null) return;
    // Measured from the press point against the size at press time, not step by step, so rounding
    // does not build up. For example, a start width of 500 and a move of -200 gives 300, which the
    // floor raises to 360.
    var delta = (Vector2)evt.position - resizeStart;
    window.style.width = Mathf.Max(360f, startWidth + delta.x);
    window.style.height = Mathf.Max(260f, startHeight + delta.y);
    evt.StopPropagation();
  }

  void OnGripUp(PointerUpEvent evt) {
    if (!resizing || evt.pointerId != resizePointerId) return;
    resizing = false;
    resizePointerId = -1;
    if (PointerCaptureHelper.HasPointerCapture(resizeGrip, evt.pointerId))
      PointerCaptureHelper.ReleasePointer(resizeGrip, evt.pointerId);
    evt.StopPropagation();
  }

  void OnRootKeyDown(KeyDownEvent evt) {
    // Consumes Escape only while the window is open; otherwise the key passes on to other
    // handlers.
    if (open && evt.keyCode == KeyCode.Escape) {
      SetOpen(false);
      evt.StopPropagation();
    }
  }
}
