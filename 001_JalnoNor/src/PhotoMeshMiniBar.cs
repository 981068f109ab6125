using System;
using UnityEngine;
using UnityEngine.UIElements;

// The small floating bar that belongs to the mesh view: a drag handle, Previous, Height,
// Next, and a button that shows the full PhotoMesh Settings window. Until it is moved it sits
// centred along the bottom edge of the safe frame.
//
// Dragging the bar by its own handle moves it anywhere afterwards, and the position is held
// within the viewport every time the view relays out.
//
// Pointer capture keeps a drag of this bar alive even when the pointer leaves the handle
// mid-drag.
public class PhotoMeshMiniBar
{
    private readonly UIThemeController theme;

    public const float SafeInset = 10f;
    // The handle is a strip at the bar's own left end, so the whole of it belongs to dragging.
    public const float HandleWidth = 10f;
    private const float ArrowWidth = 30f;

    private VisualElement root;
    private VisualElement handle;
    private PillSlider heightSlider;
    private bool visible;
    private bool dragging;
    private Vector2 dragOffset;
    private bool userMoved;
    private float posLeft;
    private float posTop;
    private bool posValid;
    private bool displayed;      // what the bar itself is showing
    private float appliedWidth;  // the width last written to the bar
    private int dragPointerId = -1;

    public Action<float> onHeightChanged;       // the Height slider's value changes
    public Action<int> onStep;                  // previous and next, in the folder
    public Action onMaximize;                   // open the full PhotoMesh Settings window

    public PhotoMeshMiniBar(UIThemeController themeController)
    {
        this.theme = themeController;
    }

    public VisualElement Root { get { return root; } }

    public VisualElement Build(float heightMin, float heightMax, float heightStart)
    {
        // The Root is built here, hidden, so ApplyAccentBorder can already be called while the
        // bar is still hidden.
        root = new VisualElement();
        root.name = "photomesh-mini-bar";
        root.AddToClassList("photomesh-mini-bar");
        root.style.position = Position.Absolute;
        root.style.flexDirection = FlexDirection.Row;
        root.style.alignItems = Align.Center;
        // Hidden until LayoutInto has a position, so it never shows for a frame at the 240 width
        // or at the origin.
        root.style.display = DisplayStyle.None;
        // A starting width; LayoutInto sets the real one from the safe frame.
        root.style.width = 240;
        root.AddToClassList("mesh-panel");
        // The mesh-panel rule gives tall paddings, which is fine in a column but too much
        // for this floating strip.
        root.style.paddingLeft = 4; root.style.paddingRight = 4;
        root.style.paddingTop = 4; root.style.paddingBottom = 4;

        BuildHandle();

        Button previous = new Button(delegate() { if (onStep != null) onStep(-1); });
        previous.text = "<";
        previous.tooltip = "Previous photo in this folder";
        previous.AddToClassList("tbtn");
        previous.AddToClassList("tbtn-edged");
        previous.style.width = ArrowWidth;
        previous.style.flexShrink = 0;
        ClearVerticalMargins(previous);
        root.Add(previous);

        heightSlider = new PillSlider(theme);
        // The slider's change is forwarded through a null check, so onHeightChanged can be set or
        // replaced after Build.
        heightSlider.onChanged = delegate(float v) { if (onHeightChanged != null) onHeightChanged(v); };
        VisualElement built = heightSlider.Build(heightMin, heightMax, heightStart);
        built.tooltip = "Height";
        built.style.marginLeft = 6;
        built.style.marginRight = 6;
        root.Add(built);

        Button next = new Button(delegate() { if (onStep != null) onStep(1); });
        next.text = ">";
        next.tooltip = "Next photo in this folder";
        next.AddToClassList("tbtn");
        next.AddToClassList("tbtn-edged");
        next.style.width = ArrowWidth;
        next.style.flexShrink = 0;
        ClearVerticalMargins(next);
        root.Add(next);

        VisualElement divider = new VisualElement();
        divider.style.width = 1;
        divider.style.height = 20;
        divider.style.marginLeft = 6;
        divider.style.marginRight = 6;
        divider.style.flexShrink = 0;
        divider.style.backgroundColor = new Color(1f, 1f, 1f, 0.22f);
        divider.pickingMode = PickingMode.Ignore;
        root.Add(divider);

        Button eject = WindowChromeButtons.CreateIconButton(
            "Icons/Window/WindowIcon_Maximize_Bare_64",
            "Show the full PhotoMesh Settings window",
            delegate() { if (onMaximize != null) onMaximize(); },
            false);
        eject.style.width = ArrowWidth;
        eject.style.flexShrink = 0;
        ClearVerticalMargins(eject);
        root.Add(eject);

        return root;
    }

    private void BuildHandle()
    {
        handle = new VisualElement();
        handle.name = "photomesh-mini-handle";
        handle.style.width = HandleWidth;
        handle.style.flexShrink = 0;
        handle.style.alignSelf = Align.Stretch;
        handle.style.backgroundColor = new Color(1f, 1f, 1f, 0.14f);
        handle.style.borderTopLeftRadius = 3;
        handle.style.borderBottomLeftRadius = 3;
        handle.style.borderTopRightRadius = 3;
        handle.style.borderBottomRightRadius = 3;
        handle.style.marginRight = 4;
        handle.tooltip = "Drag to move this bar";
        handle.RegisterCallback<PointerDownEvent>(OnHandleDown);
        handle.RegisterCallback<PointerMoveEvent>(OnHandleMove);
        handle.RegisterCallback<PointerUpEvent>(OnHandleUp);
        root.Add(handle);
    }

    // The bar is only displayed once it has a position; until then LayoutInto shows it when
    // it places it.
    public void SetVisible(bool on)
    {
        visible = on;
        if (root == null) return;
        // displayed tracks what is on screen while visible tracks what was asked for, so
        // LayoutInto can show a bar that was asked to show before it had a position.
        displayed = on && posValid;
        root.style.display = displayed ? DisplayStyle.Flex : DisplayStyle.None;
        // Bring it to the front so other overlays added after it do not cover it.
        if (on) root.BringToFront();
    }

    public bool IsVisible() { return visible; }

    // Works out the bar's width and position; a hidden bar keeps the last position it worked
    // out, so showing it again lands it where it was.
    public void LayoutInto(VisualElement viewport, VisualElement space)
    {
        if (root == null) return;
        Rect safe;
        // Without a safe frame nothing is changed, so the bar keeps its last width and position.
        if (!TikTokSafeFrame.TryGet(viewport, space, out safe)) return;

        // The width is written only when it has changed, so the bar is not re-laid out on
        // every call.
        float width = Mathf.Max(120f, safe.width - SafeInset);
        if (!posValid || !Mathf.Approximately(appliedWidth, width))
        {
            appliedWidth = width;
            root.style.width = width;
        }

        // How tall the bar draws; before it has been laid out it has no height yet, so a
        // fallback is used.
        float height = root.resolvedStyle.height;
        // 40 is only a guess for the first layout; later calls read the real height.
        if (float.IsNaN(height) || height <= 1f) height = 40f;

        Rect inner;
        if (!TikTokSafeFrame.TryGetViewport(viewport, space, out inner)) return;
        float minLeft = inner.x;
        float maxLeft = inner.x + inner.width - width;
        // When the bar is wider or taller than the viewport the range collapses to its top-left
        // corner, so Clamp gets a valid range.
        if (maxLeft < minLeft) maxLeft = minLeft;
        float minTop = inner.y;
        float maxTop = inner.y + inner.height - height;
        if (maxTop < minTop) maxTop = minTop;

        float targetLeft, targetTop;
        // A dragged position is reused and re-clamped, so a shrinking viewport pulls the bar back
        // inside it.
        if (userMoved && posValid)
        {
            targetLeft = posLeft;
            targetTop = posTop;
        }
        else
        {
            // Centred across the safe frame, along the bottom edge of the viewport.
            targetLeft = safe.x + (safe.width - width) * 0.5f;
            targetTop = maxTop;
        }

        posLeft = Mathf.Clamp(targetLeft, minLeft, maxLeft);
        posTop = Mathf.Clamp(targetTop, minTop, maxTop);
        posValid = true;

        root.style.left = posLeft;
        root.style.top = posTop;

        // This is where a bar asked to show before it had a position finally appears.
        if (visible && !displayed)
        {
            displayed = true;
            root.style.display = DisplayStyle.Flex;
            root.BringToFront();
        }
    }

    // Sets the slider without raising onHeightChanged.
    public void SetHeightWithoutNotify(float value)
    {
        if (heightSlider != null) heightSlider.SetValueWithoutNotify(value);
    }

    public void ApplyAccentBorder()
    {
        if (root != null && theme != null) theme.SetBorderColor(root, theme.GetAccentVivid());
        if (heightSlider != null) heightSlider.ApplyAccent();
    }

    // ---- Dragging -----------------------------------------------------------------------

    private void OnHandleDown(PointerDownEvent evt)
    {
        // Only the primary button starts a drag.
        if (evt.button != 0) return;
        dragging = true;
        dragPointerId = evt.pointerId;
        userMoved = true;
        // The offset keeps the point grabbed under the pointer instead of snapping the bar's
        // corner to it.
        dragOffset = (Vector2)evt.position - new Vector2(posLeft, posTop);
        // Capturing the pointer keeps move and up events coming to the handle after the pointer
        // leaves it.
        PointerCaptureHelper.CapturePointer(handle, evt.pointerId);
        evt.StopPropagation();
    }

    private void OnHandleMove(PointerMoveEvent evt)
    {
        // Events from any other pointer are ignored while one drag is in progress.
        if (!dragging || evt.pointerId != dragPointerId) return;
        // The unclamped position is stored, so the bar can follow the pointer past the viewport
        // edge until the next LayoutInto clamps it.
        Vector2 p = (Vector2)evt.position - dragOffset;
        posLeft = p.x;
        posTop = p.y;
        posValid = true;
        // The next LayoutInto clamps this into the viewport. Applied directly here so the bar
        // follows the pointer this frame.
        root.style.left = p.x;
        root.style.top = p.y;
        evt.StopPropagation();
    }

    private void OnHandleUp(PointerUpEvent evt)
    {
        if (!dragging || evt.pointerId != dragPointerId) return;
        dragging = false;
        dragPointerId = -1;
        // Release only when the handle still holds the capture, since capture may already have
        // been taken elsewhere.
        if (PointerCaptureHelper.HasPointerCapture(handle, evt.pointerId))
            PointerCaptureHelper.ReleasePointer(handle, evt.pointerId);
        evt.StopPropagation();
    }

    // The buttons' shared classes give them vertical margins that this row does not want.
    private static void ClearVerticalMargins(VisualElement e)
    {
        e.style.marginTop = 0;
        e.style.marginBottom = 0;
    }
}
