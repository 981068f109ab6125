/*
 * Adds two rings to the viewport-overlay element: one shown while the paint mask has tape, tinted
 * with the current tape color, and one shown while ghosting is active or meshes are marked or
 * hidden. Update calls Refresh every frame, which polls those states and changes a ring's display
 * only when its wanted state differs from the cached flag, and recolors the tape ring only when
 * the color changed. Nothing runs until Initialize finds the host element and builds the rings.
 */
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Draws colored rings inside the #viewport-overlay: one while masking tape is present
/// (tinted with the current tape color), and one while ghosting is active or meshes
/// are marked or hidden.
/// </summary>
public class ViewportStateBorder : MonoBehaviour
{
  public PaintMask paintMask;
  public PaintMaskOverlay maskOverlay;
  public MeshGhoster ghoster;
  public GhostToolController ghostTool;

  public float borderWidth = 2f;
  public Color fallbackTapeColor = new Color(0.15f, 0.5f, 0.95f, 1f);
  /// <summary>
  /// Applied once in Build; later changes to this field do not reach the ring.
  /// </summary>
  public Color ghostColor = new Color(0.18039216f, 0.9019608f, 0.7882353f, 1f);
  public bool enabledBorders = true;

  bool built;
  /// <summary>
  /// Cached visibility flags, compared in Refresh so the display style is written only on change.
  /// </summary>
  public bool tapeFrameShown;
  public bool ghostFrameShown;
  /// <summary>
  /// Starts fully transparent so the first Refresh with tape present paints the ring, unless the
  /// tape color is itself transparent black.
  /// </summary>
  Color appliedTapeColor = new Color(0, 0, 0, 0);

  VisualElement host;
  VisualElement tapeBox;
  VisualElement ghostBox;

  public void Initialize(UIDocument doc)
  {
    if (doc == null || doc.rootVisualElement == null) return;
    host = doc.rootVisualElement.Q("viewport-overlay");
    if (host == null) return;
    // Missing references are looked up, inactive objects included.
    if (paintMask == null) paintMask = FindObjectOfType<PaintMask>(true);
    if (maskOverlay == null) maskOverlay = FindObjectOfType<PaintMaskOverlay>(true);
    if (ghoster == null) ghoster = FindObjectOfType<MeshGhoster>(true);
    if (ghostTool == null) ghostTool = FindObjectOfType<GhostToolController>(true);

    Build();
    Refresh();
  }

  void Build()
  {
    tapeBox = MakeRing("viewport-tape-border", 0f);
    // Inset by one border width so it sits just inside the tape ring; with a width of 2, the tape
    // ring covers 0–2 px from the edge and this one 2–4 px.
    ghostBox = MakeRing("viewport-ghost-border", borderWidth);
    host.Add(tapeBox);
    host.Add(ghostBox);
    SetRingColor(ghostBox, ghostColor);
    built = true;
  }

  VisualElement MakeRing(string name, float inset)
  {
    // Rings ignore picking so clicks pass through to the viewport, and start hidden until Refresh
    // shows them.
    return new VisualElement
    {
      name = name,
      pickingMode = PickingMode.Ignore,
      style =
      {
        position = Position.Absolute,
        left = inset, top = inset, right = inset, bottom = inset,
        backgroundColor = Color.clear,
        borderTopWidth = borderWidth, borderBottomWidth = borderWidth,
        borderLeftWidth = borderWidth, borderRightWidth = borderWidth,
        display = DisplayStyle.None,
      }
    };
  }

  static void SetRingColor(VisualElement v, Color c)
  {
    v.style.borderTopColor = c;
    v.style.borderBottomColor = c;
    v.style.borderLeftColor = c;
    v.style.borderRightColor = c;
  }

  public bool WantTapeFrame() => paintMask != null && paintMask.hasTape;

  public bool WantGhostFrame()
  {
    // Any one of the three conditions is enough to show the ghost ring.
    if (ghostTool != null && ghostTool.ghostActive) return true;
    if (ghoster != null)
    {
      if (ghoster.HasMarks) return true;
      if (ghoster.HasHidden) return true;
    }
    return false;
  }

  public Color CurrentTapeColor()
  {
    return maskOverlay != null ? maskOverlay.CurrentTapeColor() : fallbackTapeColor;
  }

  void Update()
  {
    if (!built) return;
    Refresh();
  }

  public void Refresh()
  {
    if (!built) return;
    // With enabledBorders false both rings are hidden on the next Refresh.
    bool tapeWant = enabledBorders && WantTapeFrame();
    bool ghostWant = enabledBorders && WantGhostFrame();

    if (tapeWant != tapeFrameShown)
    {
      tapeFrameShown = tapeWant;
      tapeBox.style.display = tapeWant ? DisplayStyle.Flex : DisplayStyle.None;
    }
    if (ghostWant != ghostFrameShown)
    {
      ghostFrameShown = ghostWant;
      ghostBox.style.display = ghostWant ? DisplayStyle.Flex : DisplayStyle.None;
    }

    // Color is checked only while tape is wanted; a change made while hidden is applied when the
    // ring is next shown.
    if (tapeWant)
    {
      Color c = CurrentTapeColor();
      if (c != appliedTapeColor)
      {
        appliedTapeColor = c;
        SetRingColor(tapeBox, c);
      }
    }
  }
}
