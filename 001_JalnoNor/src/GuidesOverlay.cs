/*
 * Draws draggable horizontal and vertical guide lines over the UI Toolkit element named
 * "viewport-overlay", following the guides held in a GuidesStore. On each store change it tears
 * down and recreates one strip per guide: a wide, invisible hit area holding a 1-pixel line. It
 * keeps four lists indexed alike. Every frame, Update repositions the strips from each guide's 0
 * to 1 position, re-tints the lines when the theme accent changes and, in edit mode, leaves edit
 * mode on a click outside the guides. Dragging writes the new position straight into the guide.
 * Removal flashes the line red and then asks the store to drop the guide.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UIElements;

public class GuidesOverlay : MonoBehaviour
{
    public GuidesStore store;
    public UIThemeController theme;
    public event Action<bool> OnEditModeChanged;

    public const string ClassHorizontal = "guide-line-h";
    public const string ClassVertical = "guide-line-v";

    /// <summary>
    /// Thickness of each strip's hit area in pixels; the visible line sits at Floor(grabPx / 2)
    /// inside it, so 11 gives an offset of 5.
    /// </summary>
    public float grabPx = 11.0f;
    /// <summary>
    /// A drag that ends within this many pixels of either end of the host removes the guide.
    /// </summary>
    public float edgeRemovePx = 10.0f;
    /// <summary>
    /// Length of the red flash before removal; FlashRoutine never waits less than 0.05 seconds.
    /// </summary>
    public float flashSeconds = 0.18f;
    public Color fallbackColor = new Color(0.18039216f, 0.9019608f, 0.7882353f, 1f);
    static public readonly Color FlashRed = new Color(1.0f, 0.41960785f, 0.47058824f, 1.0f);

    /// <summary>
    /// Writing this field directly skips ApplyPicking and OnEditModeChanged, which SetEditMode
    /// performs.
    /// </summary>
    public bool editMode;

    VisualElement host;
    /// <summary>
    /// Entry i of drawn, strips, lines and flashing all describe the same guide, and the index
    /// captured by each strip's callbacks points into these lists until the next Rebuild clears
    /// them.
    /// </summary>
    readonly List<GuideData> drawn = new List<GuideData>();
    readonly List<VisualElement> strips = new List<VisualElement>();
    readonly List<VisualElement> lines = new List<VisualElement>();
    readonly List<bool> flashing = new List<bool>();
    /// <summary>
    /// Starts fully transparent so it differs from an opaque accent; Update compares against it to
    /// re-tint only on change.
    /// </summary>
    Color appliedColor = new Color(0, 0, 0, 0);
    /// <summary>
    /// Index of the guide being dragged, or -1; reset by SetEditMode(false), Rebuild, pointer up
    /// and lost capture.
    /// </summary>
    int dragIndex = -1;
    /// <summary>
    /// Pointer coordinate along the guide's movement axis (y for horizontal, x for vertical) and
    /// the guide's position at pointer down; each move is measured relative to these two.
    /// </summary>
    float dragStartPointer;
    float dragStartPos;

    // ===== wiring =====

    public void Initialize(UIDocument doc)
    {
        if (theme == null)
        {
            // Passing true makes the search include inactive objects.
            theme = FindObjectOfType<UIThemeController>(true);
        }
        if (doc == null || doc.rootVisualElement == null)
        {
            return;
        }
        // If the root has no element with this name, host stays null and Rebuild, Reposition and
        // Update do nothing.
        host = doc.rootVisualElement.Q("viewport-overlay");
        if (store != null)
        {
            store.OnChanged += Rebuild;
        }
        Rebuild();
    }

    void OnDestroy()
    {
        if (store != null)
        {
            store.OnChanged -= Rebuild;
        }
    }

    // ===== edit mode =====

    public void SetEditMode(bool on)
    {
        if (editMode == on)
        {
            return;
        }
        editMode = on;
        // Leaving edit mode abandons any drag in progress.
        if (!on)
        {
            dragIndex = -1;
        }
        ApplyPicking();
        if (OnEditModeChanged != null)
        {
            OnEditModeChanged(on);
        }
    }

    void ApplyPicking()
    {
        // Strips catch pointer events only while editing visible guides; otherwise clicks pass
        // through to whatever lies under the overlay.
        bool blocking = editMode && store != null && store.visible;

        for (int i = 0; i < strips.Count; i++)
        {
            strips[i].pickingMode = blocking ? PickingMode.Position : PickingMode.Ignore;
        }
    }

    // ===== building =====

    void Rebuild()
    {
        if (host == null || store == null)
        {
            return;
        }
        // Only strips are detached; each line is a child of its strip and leaves with it.
        for (int i = 0; i < strips.Count; i++)
        {
            if (strips[i].parent != null)
            {
                strips[i].RemoveFromHierarchy();
            }
        }
        drawn.Clear();
        strips.Clear();
        lines.Clear();
        flashing.Clear();
        // Indices captured by the old callbacks no longer match the lists, so no drag survives a
        // rebuild.
        dragIndex = -1;

        for (int i = 0; i < store.items.Count; i++)
        {
            GuideData g = store.items[i];
            if (g == null)
            {
                continue;
            }
            BuildOne(g);
        }

        // Fresh strips start unpicked, uncoloured and unplaced along their axis, so colour,
        // picking and placement are reapplied.
        ApplyColor(CurrentColor());
        ApplyPicking();
        Reposition();
    }

    void BuildOne(GuideData g)
    {
        VisualElement strip = new VisualElement();
        strip.name = g.horizontal ? "guide-strip-h" : "guide-strip-v";
        strip.AddToClassList(g.horizontal ? ClassHorizontal : ClassVertical);
        strip.style.position = Position.Absolute;
        strip.style.backgroundColor = Color.clear;
        strip.pickingMode = PickingMode.Ignore;
        strip.style.display = store.visible ? DisplayStyle.Flex : DisplayStyle.None;

        VisualElement line = new VisualElement();
        line.name = "guide-line";
        line.style.position = Position.Absolute;
        line.pickingMode = PickingMode.Ignore;

        if (g.horizontal)
        {
            // Horizontal strips span the full width and move vertically; Reposition sets their
            // top.
            strip.style.left = 0f;
            strip.style.right = 0f;
            strip.style.height = grabPx;
            line.style.left = 0f;
            line.style.right = 0f;
            line.style.height = 1f;
            line.style.top = Mathf.Floor(grabPx * 0.5f);
        }
        else
        {
            // Vertical strips move horizontally; Reposition sets their left and their height from
            // the host.
            strip.style.top = 0f;
            strip.style.width = grabPx;
            line.style.top = 0f;
            line.style.height = Length.Percent(100f);
            line.style.width = 1f;
            line.style.left = Mathf.Floor(grabPx * 0.5f);
        }

        strip.Add(line);
        host.Add(strip);

        // The index is read before the adds, so it equals the new entry's position in all four
        // lists.
        int index = drawn.Count;
        drawn.Add(g);
        strips.Add(strip);
        lines.Add(line);
        flashing.Add(false);

        strip.RegisterCallback<PointerDownEvent>(evt => OnStripDown(index, evt));
        strip.RegisterCallback<PointerMoveEvent>(evt => OnStripMove(index, evt));
        strip.RegisterCallback<PointerUpEvent>(evt => OnStripUp(index, evt));
        // If capture is lost without a pointer up, the drag ends so later moves are ignored.
        strip.RegisterCallback<PointerCaptureOutEvent>(evt =>
        {
            if (dragIndex == index)
            {
                dragIndex = -1;
            }
        });
    }

    void OnStripDown(int index, PointerDownEvent evt)
    {
        if (!editMode || index >= drawn.Count)
        {
            return;
        }
        GuideData g = drawn[index];
        if (g == null)
        {
            return;
        }

        // alt+click is the quick-remove gesture: one click, gone, with a flash
        if (evt.altKey)
        {
            evt.StopPropagation();
            FlashAndRemove(index);
            return;
        }

        // The pointer is converted to host-local coordinates, the same space Reposition places
        // strips in.
        Vector2 local = host.WorldToLocal(evt.position);
        dragIndex = index;
        dragStartPointer = g.horizontal ? local.y : local.x;
        dragStartPos = g.position;
        // Capture keeps move and up events coming to this strip even after the pointer leaves its
        // thin hit area.
        strips[index].CapturePointer(evt.pointerId);
        evt.StopPropagation();
    }

    void OnStripMove(int index, PointerMoveEvent evt)
    {
        if (dragIndex != index || index >= drawn.Count)
        {
            return;
        }
        GuideData g = drawn[index];
        if (g == null)
        {
            return;
        }

        Rect host_rect = host.contentRect;
        // Extent is the host size along the guide's axis; a host of one pixel or less is skipped
        // rather than divided by.
        float extent = g.horizontal ? host_rect.height : host_rect.width;
        if (extent <= 1.0f)
        {
            return;
        }

        Vector2 local = host.WorldToLocal(evt.position);
        float pointer = g.horizontal ? local.y : local.x;
        // Example: extent 800, start position 0.25 at pointer 200, pointer now 280 gives 0.25 + 80
        // / 800 = 0.35; Clamp01 keeps the result between 0 and 1.
        g.position = Mathf.Clamp01(dragStartPos + (pointer - dragStartPointer) / extent);
        Reposition();
        if (store != null)
        {
            // GuideMoved raises only OnGuideMoved, not OnChanged, so dragging does not trigger a
            // Rebuild that would recreate the strips mid-drag.
            store.GuideMoved(g);
        }
        evt.StopPropagation();
    }

    void OnStripUp(int index, PointerUpEvent evt)
    {
        if (dragIndex != index || index >= drawn.Count)
        {
            return;
        }
        GuideData g = drawn[index];
        // Drag state is cleared first so the early returns below still end the drag.
        dragIndex = -1;
        strips[index].ReleasePointer(evt.pointerId);
        evt.StopPropagation();

        if (g == null)
        {
            return;
        }
        Rect host_rect = host.contentRect;
        float extent = g.horizontal ? host_rect.height : host_rect.width;
        if (extent <= 1.0f)
        {
            return;
        }

        // Example with extent 800 and edgeRemovePx 10: position 0.01 is 8 px, at most 10, so the
        // guide goes; 0.99 is 792, at least 790, so it goes too.
        float pos_px = g.position * extent;
        if (pos_px <= edgeRemovePx || pos_px >= extent - edgeRemovePx)
        {
            FlashAndRemove(index);
        }
    }

    // ===== removal =====

    void FlashAndRemove(int index)
    {
        if (index < 0 || index >= drawn.Count)
        {
            return;
        }
        // The flag stops a second coroutine for the same guide; Rebuild resets all flags when the
        // store changes.
        if (flashing[index])
        {
            return;
        }
        flashing[index] = true;
        // The guide and line are passed instead of the index because the lists are rebuilt when
        // the store changes during the wait.
        StartCoroutine(FlashRoutine(drawn[index], lines[index]));
    }

    public void FlashAndRemoveAll()
    {
        // Starts a flash for every drawn guide not already flashing; each one is removed after its
        // own wait.
        for (int i = drawn.Count - 1; i >= 0; i--)
        {
            FlashAndRemove(i);
        }
    }

    IEnumerator FlashRoutine(GuideData g, VisualElement line)
    {
        if (line != null)
        {
            // ApplyColor skips flashing lines, so the red stays until the rebuild replaces the
            // line.
            line.style.backgroundColor = FlashRed;
        }
        // Realtime waiting is unaffected by Time.timeScale.
        yield return new WaitForSecondsRealtime(Mathf.Max(0.05f, flashSeconds));
        if (store != null)
        {
            // the store change rebuilds; if this guide is already gone it's a no-op
            store.Remove(g);
        }
    }

    // ===== per-frame upkeep =====

    void Update()
    {
        if (host == null || store == null)
        {
            return;
        }
        // Repositioning every frame follows host resizes without any layout callback.
        Reposition();
        Color c = CurrentColor();
        if (c != appliedColor)
        {
            ApplyColor(c);
        }
        if (editMode)
        {
            CheckClickAway();
        }
    }

    void CheckClickAway()
    {
        // A press while a drag is active never counts as a click away.
        if (dragIndex >= 0)
        {
            return;
        }
        if (!PointerInput.WasPressedThisFrame())
        {
            return;
        }
        if (host.panel == null)
        {
            return;
        }
        Vector2 screen = PointerInput.Position();
        // The screen y is flipped to Screen.height - y before ScreenToPanel maps it into panel
        // space for picking.
        Vector2 panel_pos = RuntimePanelUtils.ScreenToPanel(host.panel, new Vector2(screen.x, Screen.height - screen.y));
        VisualElement hit = host.panel.Pick(panel_pos);
        // Walking up from the picked element keeps edit mode for clicks on a guide strip or its
        // line, or anywhere inside an element named "guides-options".
        for (VisualElement walk = hit; walk != null; walk = walk.parent)
        {
            if (walk.ClassListContains(ClassHorizontal) || walk.ClassListContains(ClassVertical) || walk.name == "guides-options")
            {
                return;
            }
        }
        SetEditMode(false);
    }

    void Reposition()
    {
        if (host == null)
        {
            return;
        }
        Rect r = host.contentRect;
        // Placement is skipped while the host has no real size, so guides keep their last position
        // instead of collapsing to zero.
        if (r.width <= 1.0f || r.height <= 1.0f)
        {
            return;
        }
        bool vis = store != null && store.visible;
        // Example: grabPx 11 gives off 5; a horizontal guide at 0.5 in a 600-pixel host gets strip
        // top 300 - 5 = 295, and its line, 5 pixels down the strip, lands on pixel 300.
        float off = Mathf.Floor(grabPx * 0.5f);
        for (int i = 0; i < drawn.Count; i++)
        {
            GuideData g = drawn[i];
            VisualElement strip = strips[i];
            if (g == null || strip == null)
            {
                continue;
            }
            strip.style.display = vis ? DisplayStyle.Flex : DisplayStyle.None;
            if (!vis)
            {
                continue;
            }
            if (g.horizontal)
            {
                strip.style.top = Mathf.Round(g.position * r.height) - off;
            }
            else
            {
                float cx = Mathf.Round(g.position * r.width);
                strip.style.left = cx - off;
                strip.style.height = r.height;
            }
        }
    }

    Color CurrentColor()
    {
        if (theme != null)
        {
            // A theme, assigned or found during Initialize, always wins over fallbackColor.
            return theme.GetAccentVivid();
        }
        return fallbackColor;
    }

    void ApplyColor(Color c)
    {
        appliedColor = c;
        for (int i = 0; i < lines.Count; i++)
        {
            if (!flashing[i] && lines[i] != null)
            {
                lines[i].style.backgroundColor = c;
            }
        }
    }
}
