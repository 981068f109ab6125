/*
 * A floating transport bar built with UI Toolkit that drives a ModelAnimationController. It plays,
 * pauses and scrubs the current clip, cycles between clips, loads animation files through an
 * AnimationFileLoader, freezes the shown pose with an AnimationPoseLocker, and resets the model to
 * rest. Initialize must run first: it subscribes to the loader's events, builds the hidden window
 * into an overlay, and hooks the toolbar's anim-btn to ToggleWindow. Each frame Update polls the
 * controller. It shows or hides that toolbar button when availability or clip count changes, and
 * pushes the playback time into the slider and label. Actions that change the pose first release
 * any held lock. While locked, the transport controls are disabled.
 */
using UnityEngine;
using UnityEngine.UIElements;

public class AnimationTransportPanel : MonoBehaviour
{
    public ModelAnimationController modelAnimation;
    public AnimationPoseLocker poseLocker;
    public AnimationFileLoader animationLoader;

    private VisualElement window;
    private VisualElement leftRail;
    private VisualElement body;
    private Button closeButton;
    private VisualElement contentRow;
    private Label titleLabel;
    private Button clipButton;
    private Button loadButton;
    private Button animButton;
    private Button playButton;
    private Slider scrubSlider;
    private Label timeLabel;
    private VisualElement dividerLeft;
    private Button lockButton;
    private VisualElement lockGlyph;
    private VisualElement dividerRight;
    private Button restButton;

    /// <summary>
    /// Cached values from the previous frame, used by Update to detect changes. They start as
    /// false, false and 0, so a model with no animation and no rig never triggers a refresh, and
    /// the toolbar button stays hidden as Initialize left it.
    /// </summary>
    private bool lastHasAnimation;
    private bool lastAvailable;
    private int lastClipCount;

    // Drag, same shape as the mesh and light windows.
    private bool dragging;
    /// <summary>
    /// -1 means no pointer is dragging; otherwise it holds the id of the pointer captured in
    /// OnDragDown.
    /// </summary>
    private int dragPointerId = -1;
    private VisualElement dragHandle;
    /// <summary>
    /// Set by any drag, and it stops the automatic placement. OpenWindow clears it, so a reopened
    /// window is placed again.
    /// </summary>
    private bool userMoved;
    /// <summary>
    /// Stays true until OnWindowGeometryChanged manages to place the window.
    /// </summary>
    private bool wantInitialPlace = true;
    /// <summary>
    /// Mirrors the window's display state so ToggleWindow knows which way to go.
    /// </summary>
    private bool windowOpen;

    /// <summary>
    /// Loader events are subscribed before the document check, so they stay wired even when no UI
    /// gets built. Every refresh method checks its widgets for null. OnDestroy removes the same two
    /// handlers.
    /// </summary>
    public void Initialize(UIDocument doc, ModelAnimationController anim,
        AnimationPoseLocker locker, AnimationFileLoader loader)
    {
        modelAnimation = anim;
        poseLocker = locker;
        animationLoader = loader;
        if (animationLoader != null)
        {
            animationLoader.OnAnimationLoaded += HandleAnimationLoaded;
            animationLoader.OnAnimationError += HandleAnimationError;
        }
        if (doc == null || doc.rootVisualElement == null) return;

        VisualElement root = doc.rootVisualElement;
        // Falls back from viewport-overlay to app to the document root, so the window always has a
        // parent.
        VisualElement overlay = root.Q<VisualElement>("viewport-overlay");
        if (overlay == null) overlay = root.Q<VisualElement>("app");
        if (overlay == null) overlay = root;

        BuildUI(overlay);
        // The window starts closed; only the toolbar button or OpenWindow shows it.
        SetVisible(false);

        // Only available when the loaded thing actually has something to play.
        animButton = root.Q<Button>("anim-btn");
        if (animButton != null)
        {
            animButton.clicked += ToggleWindow;
            // Hidden until Update finds an animation, or a rig plus a loader.
            animButton.style.display = DisplayStyle.None;
        }
    }

    // ============================================================================
    //  UI
    // ============================================================================

    void BuildUI(VisualElement root)
    {
        window = new VisualElement();
        window.name = "animation-transport";
        window.AddToClassList("anim-transport");

        leftRail = new VisualElement();
        leftRail.name = "animation-transport-rail";
        leftRail.AddToClassList("anim-transport-rail");
        // The rail and the title label are both drag handles. OnDragDown ignores presses that land
        // on a button.
        RegisterDragHandle(leftRail);
        window.Add(leftRail);

        body = new VisualElement();
        body.name = "animation-transport-body";
        body.AddToClassList("anim-transport-body");
        window.Add(body);

        contentRow = new VisualElement();
        contentRow.name = "animation-transport-row";
        contentRow.AddToClassList("anim-transport-row");

        closeButton = new Button(OnCloseClicked) { text = "x" };
        closeButton.AddToClassList("mesh-close-btn");
        closeButton.tooltip = "Close";
        contentRow.Add(closeButton);

        titleLabel = new Label("Animation");
        titleLabel.AddToClassList("anim-transport-title");
        RegisterDragHandle(titleLabel);
        contentRow.Add(titleLabel);

        // Clip is the heavy part: showing which animation is loaded, switching
        // between several, and bringing in a new one.
        clipButton = new Button(OnClipClicked) { text = "Anim" };
        clipButton.AddToClassList("tbtn");
        clipButton.AddToClassList("tbtn-edged");
        clipButton.tooltip = "Switch animation";
        contentRow.Add(clipButton);

        // Load whenever the model has a rig, even with no animation on it yet,
        // so you can stop and load one in instead.
        if (animationLoader != null)
        {
            // The Load button only exists if a loader was passed to Initialize. Later refreshes
            // skip it when it is null.
            loadButton = new Button(OnLoadClicked) { text = "Load..." };
            loadButton.AddToClassList("tbtn");
            loadButton.AddToClassList("tbtn-edged");
            loadButton.tooltip = "Load an animation file onto this model";
            contentRow.Add(loadButton);
        }

        playButton = new Button(OnPlayClicked) { text = "Play" };
        StyleButton(playButton, 64f);
        contentRow.Add(playButton);

        // The slider runs over normalized time from 0 to 1, and OnScrub passes its value straight
        // to SetNormalizedTime.
        scrubSlider = new Slider(0f, 1f);
        scrubSlider.AddToClassList("anim-transport-scrub");
        // Code paths that move the slider use SetValueWithoutNotify, so this callback fires only
        // on user input.
        scrubSlider.RegisterValueChangedCallback(OnScrub);
        contentRow.Add(scrubSlider);

        timeLabel = new Label("0.00 / 0.00");
        timeLabel.AddToClassList("anim-transport-time");
        contentRow.Add(timeLabel);

        dividerLeft = MakeDivider();
        contentRow.Add(dividerLeft);

        lockButton = new Button(OnLockClicked);
        StyleIconButton(lockButton);
        lockButton.tooltip = "Lock pose to paint";

        lockGlyph = new VisualElement();
        lockGlyph.AddToClassList("btn-glyph");
        lockGlyph.pickingMode = PickingMode.Ignore;
        lockGlyph.style.width = 15;
        lockGlyph.style.height = 15;
        lockButton.Add(lockGlyph);
        // Draws the unlocked state: the open-lock icon, or the word Lock if the icon is missing.
        SetLockIcon(false);

        contentRow.Add(lockButton);

        dividerRight = MakeDivider();
        contentRow.Add(dividerRight);

        restButton = new Button(OnRestClicked) { text = "T" };
        StyleIconButton(restButton);
        restButton.style.unityTextAlign = TextAnchor.MiddleCenter;
        restButton.tooltip = "Reset to bind pose (T/A-pose)";
        contentRow.Add(restButton);

        body.Add(contentRow);

        // Geometry events come after layout, when real sizes are known, which the first placement
        // needs.
        window.RegisterCallback<GeometryChangedEvent>(OnWindowGeometryChanged, TrickleDown.NoTrickleDown);

        root.Add(window);
    }

    VisualElement MakeDivider()
    {
        VisualElement div = new VisualElement();
        div.AddToClassList("anim-transport-divider");
        div.pickingMode = PickingMode.Ignore;
        return div;
    }

    void StyleButton(Button b, float minWidth)
    {
        b.AddToClassList("tbtn");
        b.style.minWidth = minWidth;
    }

    /// <summary>
    /// Fixed 36 by 34 size with the glyph centered, shared by the lock and rest buttons.
    /// </summary>
    void StyleIconButton(Button b)
    {
        b.AddToClassList("tbtn");
        b.AddToClassList("tbtn-edged");
        b.style.width = 36;
        b.style.minWidth = 36;
        b.style.height = 34;
        b.style.paddingLeft = 0;
        b.style.paddingRight = 0;
        b.style.alignItems = Align.Center;
        b.style.justifyContent = Justify.Center;
    }

    // ============================================================================
    //  Drag, same as the other windows
    // ============================================================================

    void RegisterDragHandle(VisualElement e)
    {
        e.RegisterCallback<PointerDownEvent>(OnDragDown);
        e.RegisterCallback<PointerMoveEvent>(OnDragMove);
        e.RegisterCallback<PointerUpEvent>(OnDragUp);
    }

    // ============================================================================
    //  Clip
    // ============================================================================

    void OnClipClicked()
    {
        // Cycles forward and wraps; with 3 clips and index 2, next is (2+1)%3 = 0. With zero or
        // one clip there is nothing to switch, so it returns early.
        if (modelAnimation == null || modelAnimation.ClipCount() <= 1) return;
        int next = (modelAnimation.currentClipIndex + 1) % modelAnimation.ClipCount();
        ReleaseLockIfHeld();
        modelAnimation.SelectClip(next);
        RefreshClipLabel();
    }

    // ============================================================================
    //  Load, through the loader
    // ============================================================================

    void OnLoadClicked()
    {
        if (animationLoader == null) return;
        ReleaseLockIfHeld();
        // The dialog result arrives later through HandleAnimationLoaded or HandleAnimationError,
        // not as a return value.
        animationLoader.OpenFileDialog();
    }

    /// <summary>
    /// After a load, all labels are redone and the slider goes back to 0 without notifying, so
    /// OnScrub does not pause the new clip.
    /// </summary>
    void HandleAnimationLoaded(AnimationLoadReport report)
    {
        RefreshClipLabel();
        RefreshPlayLabel();
        RefreshTimeLabel();
        if (scrubSlider != null) scrubSlider.SetValueWithoutNotify(0f);
    }

    void HandleAnimationError(string message)
    {
        RefreshPlayLabel();   // Re-check whether loading is still available
    }

    void OnDestroy()
    {
        if (animationLoader != null)
        {
            animationLoader.OnAnimationLoaded -= HandleAnimationLoaded;
            animationLoader.OnAnimationError  -= HandleAnimationError;
        }
    }

    // ============================================================================
    //  Transport
    // ============================================================================

    void OnPlayClicked()
    {
        if (modelAnimation == null) return;

        // Playing a frozen pose makes no sense, so a locked panel doesn't play.
        if (poseLocker != null && poseLocker.isLocked) return;

        modelAnimation.TogglePlay();
        RefreshPlayLabel();
    }

    void OnLockClicked()
    {
        if (poseLocker == null || modelAnimation == null) return;

        // Locking pauses first so the frozen pose is the one on screen, and the Play label is
        // correct when controls are disabled.
        if (poseLocker.isLocked)
        {
            poseLocker.Unlock();
        }
        else
        {
            // Lock the pose currently showing.
            modelAnimation.Pause();
            poseLocker.LockCurrentPose();
        }
        RefreshLockState();
        RefreshPlayLabel();
    }

    void OnRestClicked()
    {
        if (modelAnimation == null) return;
        ReleaseLockIfHeld();
        // The slider is zeroed without notifying; a notified change would run OnScrub and undo the
        // rest pose by seeking.
        modelAnimation.StopAndRest();
        RefreshPlayLabel();
        RefreshTimeLabel();
        if (scrubSlider != null) scrubSlider.SetValueWithoutNotify(0f);
    }

    /// <summary>
    /// Scrubbing pauses before seeking, so playback does not move the pose off the dragged time.
    /// </summary>
    void OnScrub(ChangeEvent<float> evt)
    {
        if (modelAnimation == null) return;
        ReleaseLockIfHeld();
        modelAnimation.Pause();
        modelAnimation.SetNormalizedTime(evt.newValue);
        RefreshPlayLabel();
        RefreshTimeLabel();
    }

    /// <summary>
    /// Shared by every pose-changing action: it unlocks and redraws the lock button, but leaves the
    /// play controls to the caller's refresh.
    /// </summary>
    void ReleaseLockIfHeld()
    {
        if (poseLocker != null && poseLocker.isLocked)
        {
            poseLocker.Unlock();
            RefreshLockState();
        }
    }

    // ============================================================================
    //  Per frame sync
    // ============================================================================

    void Update()
    {
        if (modelAnimation == null) return;

        bool has = modelAnimation.hasAnimation;
        // Available means there is animation to play, or a rigged model plus a loader to bring one
        // in. A rigged model with no clips and a loader counts as available, so the button shows
        // and Load can be used.
        bool available = has || (modelAnimation.hasRig && animationLoader != null);
        if (has != lastHasAnimation || available != lastAvailable || modelAnimation.ClipCount() != lastClipCount)
        {
            lastHasAnimation = has;
            lastAvailable    = available;
            lastClipCount    = modelAnimation.ClipCount();

            if (animButton != null)
                animButton.style.display = available ? DisplayStyle.Flex : DisplayStyle.None;

            // When nothing is available the open window is closed as well as its toolbar button
            // hidden.
            if (!available) SetVisible(false);

            RefreshClipLabel();
            RefreshPlayLabel();
            RefreshLockState();
        }

        // Without animation there is no time to sync, so the slider and time label stop updating.
        if (!has) return;

        if (scrubSlider != null)
            scrubSlider.SetValueWithoutNotify(modelAnimation.NormalizedTime());
        RefreshTimeLabel();

        // Refreshes only when the label no longer matches the play state, so it can flip to Play
        // when playback stops by itself.
        if (playButton != null && playButton.text != (modelAnimation.isPlaying ? "Pause" : "Play")) RefreshPlayLabel();
    }

    void SetVisible(bool visible)
    {
        windowOpen = visible;
        if (window != null) window.style.display = visible ? DisplayStyle.Flex : DisplayStyle.None;
    }

    public void ToggleWindow()
    {
        if (windowOpen) { SetVisible(false); return; }
        OpenWindow();
    }

    /// <summary>
    /// Resetting both flags makes the next geometry change, caused by switching display to Flex,
    /// place the window bottom center again.
    /// </summary>
    public void OpenWindow()
    {
        wantInitialPlace = true;
        userMoved = false;
        SetVisible(true);
    }

    void OnCloseClicked() { SetVisible(false); }

    // ============================================================================
    //  Labels
    // ============================================================================

    void SetLockIcon(bool locked)
    {
        if (lockGlyph == null) return;

        // The texture is loaded from Resources on every call. If it is missing, the glyph is
        // hidden and the button shows a word instead.
        Texture2D tex = Resources.Load<Texture2D>(locked ? "Icons/lock" : "Icons/lock-open");
        if (tex != null)
        {
            lockGlyph.style.backgroundImage = new StyleBackground(tex);
            lockGlyph.style.display = DisplayStyle.Flex;
            if (lockButton != null) lockButton.text = string.Empty;
        }
        else
        {
            // No icon found, so the glyph stays out of the way and the word remains.
            lockGlyph.style.display = DisplayStyle.None;
            if (lockButton != null) lockButton.text = locked ? "Unlock" : "Lock";
        }
    }

    void RefreshClipLabel()
    {
        if (modelAnimation == null) return;
        int count = modelAnimation.ClipCount();

        if (count <= 0)
        {
            if (titleLabel != null)
            {
                titleLabel.text = "Animation: none loaded";
                titleLabel.tooltip = "This model has no animation. Use Load... to add one.";
            }
            if (clipButton != null)
            {
                clipButton.text = "Anim";
                clipButton.tooltip = string.Empty;
                clipButton.SetEnabled(false);
            }
            return;
        }

        // Names over 32 characters are cut for the title; a 40-character name shows its first 32,
        // while the tooltip keeps the full name.
        string name = modelAnimation.ClipName(modelAnimation.currentClipIndex);
        if (name != null && name.Length > 32) name = name.Substring(0, 32);
        if (titleLabel != null)
        {
            titleLabel.text = "Animation: " + name;
            titleLabel.tooltip = modelAnimation.ClipName(modelAnimation.currentClipIndex);
        }
        if (clipButton != null)
        {
            // Shows a 1-based position; index 0 of 3 clips reads "Anim 1/3".
            clipButton.text = "Anim " + (modelAnimation.currentClipIndex + 1) + "/" + count;
            clipButton.tooltip = count > 1 ? "Switch animation" : name;
            clipButton.SetEnabled(count > 1);
        }
    }

    void RefreshPlayLabel()
    {
        if (playButton == null || modelAnimation == null) return;

        playButton.text = modelAnimation.isPlaying ? "Pause" : "Play";

        // Playing a frozen pose is not a thing, so the panel shuts down while locked.
        bool locked = poseLocker != null && poseLocker.isLocked;
        // Play and scrub need at least one clip and no lock.
        bool enabled = !locked && modelAnimation.ClipCount() > 0;
        playButton.SetEnabled(enabled);
        if (scrubSlider != null) scrubSlider.SetEnabled(enabled);
        // Rest stays usable on a rigged model with no clips, so it can return to the bind pose.
        if (restButton != null) restButton.SetEnabled(!locked && (modelAnimation.ClipCount() > 0 || modelAnimation.hasRig));
        if (clipButton != null) clipButton.SetEnabled(enabled && modelAnimation.ClipCount() > 1);
        // Load also depends on the loader's own CanLoad answer. HandleAnimationError calls this
        // method so a failed load is reflected.
        if (loadButton != null) loadButton.SetEnabled(!locked && animationLoader != null && animationLoader.CanLoad());
    }

    void RefreshTimeLabel()
    {
        if (timeLabel == null || modelAnimation == null) return;
        // Two decimals on both sides; 1.5 seconds of a 3-second clip reads "1.50 / 3.00".
        timeLabel.text = modelAnimation.time.ToString("0.00") + " / " + modelAnimation.Duration().ToString("0.00");
    }

    void RefreshLockState()
    {
        if (lockButton == null) return;
        bool locked = poseLocker != null && poseLocker.isLocked;
        SetLockIcon(locked);
        lockButton.tooltip = locked ? "Unlock pose" : "Lock pose to paint";
        // The accent class marks the button while the pose is held.
        if (locked) lockButton.AddToClassList("tbtn-accent");
        else lockButton.RemoveFromClassList("tbtn-accent");
    }

    // ============================================================================
    //  Position
    // ============================================================================

    void OnWindowGeometryChanged(GeometryChangedEvent evt)
    {
        // Placement happens once per opening, and never after the user has dragged.
        if (userMoved || !wantInitialPlace || window == null) return;

        VisualElement parent = window.parent;
        if (parent == null) return;

        float w = window.layout.width;
        float h = window.layout.height;
        float pw = parent.contentRect.width;
        float ph = parent.contentRect.height;
        // Before the first layout, sizes can be NaN or near zero. Returning leaves
        // wantInitialPlace true, so a later geometry change tries again.
        if (float.IsNaN(w) || float.IsNaN(h) || w <= 1f || h <= 1f || pw <= 1f || ph <= 1f) return;

        // Centered horizontally and 16 units above the bottom. For a 1000 by 600 parent and a 400
        // by 50 window, that gives left 300 and top 534. Both are clamped at 0 for oversized
        // windows.
        window.style.left = Mathf.Max(0f, (pw - w) * 0.5f);
        window.style.top = Mathf.Max(0f, ph - h - 16f);
        wantInitialPlace = false;
    }

    void OnDragDown(PointerDownEvent evt)
    {
        // A press on a button inside a handle is left to the button, so it still clicks instead of
        // starting a drag.
        if (evt.target is Button) return;
        VisualElement handle = evt.currentTarget as VisualElement;
        if (handle == null) return;

        dragging = true;
        dragPointerId = evt.pointerId;
        dragHandle = handle;
        // Capturing keeps move and up events coming to this handle even when the pointer leaves
        // it.
        handle.CapturePointer(evt.pointerId);
        evt.StopPropagation();
    }

    void OnDragMove(PointerMoveEvent evt)
    {
        // Only the pointer that started the drag moves the window; other pointers are ignored.
        if (!dragging || evt.pointerId != dragPointerId) return;
        Vector2 d = evt.deltaPosition;
        MoveWindowBy(d.x, d.y);
        evt.StopPropagation();
    }

    void OnDragUp(PointerUpEvent evt)
    {
        if (!dragging || evt.pointerId != dragPointerId) return;
        dragging = false;
        dragPointerId = -1;
        // Capture is released only if the handle still holds it, since it may already have been
        // lost.
        if (dragHandle != null && dragHandle.HasPointerCapture(evt.pointerId)) dragHandle.ReleasePointer(evt.pointerId);
        dragHandle = null;
        evt.StopPropagation();
    }

    /// <summary>
    /// Any call marks the window as user-moved. It reads the resolved position, falling back to
    /// layout when the style is NaN, adds the delta and clamps to the parent. For a 1000-wide
    /// parent and a 400-wide window, maxX is 600, so left 580 plus 50 ends at 600.
    /// </summary>
    void MoveWindowBy(float dx, float dy)
    {
        if (window == null) return;
        userMoved = true;

        float left = window.resolvedStyle.left;
        float top = window.resolvedStyle.top;
        if (float.IsNaN(left)) left = window.layout.x;
        if (float.IsNaN(top)) top = window.layout.y;
        left += dx;
        top += dy;

        VisualElement parent = window.parent;
        if (parent != null)
        {
            float maxX = Mathf.Max(0f, parent.contentRect.width - window.layout.width);
            float maxY = Mathf.Max(0f, parent.contentRect.height - window.layout.height);
            left = Mathf.Clamp(left, 0f, maxX);
            top = Mathf.Clamp(top, 0f, maxY);
        }
        window.style.left = left;
        window.style.top = top;
    }
}
