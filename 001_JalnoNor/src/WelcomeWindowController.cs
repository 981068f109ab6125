using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// The movable, draggable welcome / info window. Clicking the JalnoNor logo toggles this
/// floating window (it doesn't follow the logo). It opens vertically centered in the viewport
/// but can be dragged anywhere via its entire surface (except buttons and toggles). It is
/// kept inside its parent while dragged, and dismisses by shooting down toward the logo,
/// shrinking to roughly a twentieth of its size while spinning and fading.
/// </summary>
public class WelcomeWindowController : MonoBehaviour
{
    public string youtubeUrl = "https://product.example/videos/";
    public string documentationUrl = "https://www.product.example/docs";

    //The "Little/Medium/Big" buttons apply a multiple of the auto-fit level that the settings
    //panel's AutoFitScale uses: Little = 80% of Medium, Big = 125% of Medium, Medium = 100%.
    public float littleMultiple = 0.8f;
    public float mediumMultiple = 1.0f;
    public float bigMultiple = 1.25f;

    public UIScaleSettingsPanel uiScalePanel;
    public TutorialController tutorial;  //optional; the hook for a guided tutorial

    public UIThemeController theme;  //highlights the currently applied UI-size button in a theme accent

    VisualElement appRoot;
    VisualElement window;
    VisualElement brandLogo;
    Button closeBtn;
    Button littleBtn, mediumBtn, bigBtn;
    Button youtubeBtn, docsBtn;
    Button tutorialBtn;  //created at runtime so UI2/UXML needs no change
    Toggle hideToggle;
    Label versionLabel, creditLabel;

    //Update notice row, shown only when UpdateChecker reports a newer release.
    public UpdateChecker updateChecker;
    VisualElement updateRow;
    Label updateLabel;
    Button updateBtn;

    bool open, shown, dismissing;
    bool dragging;
    bool userMoved;
    int dragPointerId = -1;
    bool wantCenter;
    
    // All our initialization.
    public void Initialize(UIDocument doc, UIScaleSettingsPanel scalePanel)
    {
        uiScalePanel = scalePanel;
        if (theme == null)
        {
            theme = UnityEngine.Object.FindObjectOfType<UIThemeController>(true);
        }
        
        UnityEngine.UIElements.VisualElement root = doc.rootVisualElement;
        

        // App is the whole hideable app; falls back to the document root when it's missing.
        appRoot = root.Q<VisualElement>(null, "app") ?? root;
        window = root.Q<VisualElement>("welcome-window");
        brandLogo = root.Q<VisualElement>("brand-logo");
        
        // Find all of our objects that we need.
        // The header strip gets the shared title-bar styling and its own close button.
        
        closeBtn = WindowTitleBar.CreateCloseButton(null, "Close the Welcome window");
        VisualElement header = root.Q<VisualElement>("welcome-header");
        if (header != null)
        {
            // The shared strip styling, in its full-bleed variant.
            WindowTitleBar.StyleHeaderFullBleed(header, 14f, 14f, 10f);
            header.Insert(0, closeBtn);
            WindowTitleBar.StyleTitle(header.Q<Label>());
        }
        // The header's own "X" replaces the standalone top-right-corner one.
        VisualElement headerPad = root.Q<VisualElement>("welcome-header-pad");
        if (headerPad != null) { headerPad.style.width = 0; headerPad.style.marginLeft = 0; }

        littleBtn = root.Q<Button>("welcome-ui-little-btn");
        mediumBtn = root.Q<Button>("welcome-ui-medium-btn");
        bigBtn = root.Q<Button>("welcome-ui-big-btn");
        youtubeBtn = root.Q<Button>("welcome-youtube-btn");
        docsBtn = root.Q<Button>("welcome-docs-btn");
        hideToggle = root.Q<Toggle>("welcome-hide-toggle");
        versionLabel = root.Q<Label>("welcome-version");
        creditLabel = root.Q<Label>("welcome-credit");

        
        // Fill in the little information panel.
        if (versionLabel != null) versionLabel.text = "JalnoNor " + Application.version;
        if (creditLabel != null) creditLabel.text = "by Jane Doe and John Smith";

        updateRow = root.Q<VisualElement>("welcome-update-row");
        updateLabel = root.Q<Label>("welcome-update-label");
        updateBtn = root.Q<Button>("welcome-update-btn");

        if (updateBtn != null)
        {
            updateBtn.clicked += () => { if (updateChecker != null) updateChecker.OpenDownloadPage(); };
        }
        if (updateChecker != null)
        {
            // This subscription is removed in OnDestroy, so the checker does not keep calling into
            // a destroyed controller.
            updateChecker.OnStateChanged += RefreshUpdateNotice;
        }
        RefreshUpdateNotice();
        
        // The header's own "X" closes the window.
        if (closeBtn != null) closeBtn.clicked += () => SetOpen(false);

        // UI-size presets. Each applies the mapped value through the shared UIScaleSettingsPanel
        // so the slider, percentage label, and persisted preference all stay in sync.
        
        if (littleBtn != null) littleBtn.clicked += () => ApplySize(littleMultiple);
        if (mediumBtn != null) mediumBtn.clicked += () => ApplySize(mediumMultiple);
        if (bigBtn != null) bigBtn.clicked += () => ApplySize(bigMultiple);

        if (youtubeBtn != null) youtubeBtn.clicked += () => OpenUrl(youtubeUrl);
        if (docsBtn != null) docsBtn.clicked += () => OpenUrl(documentationUrl);

        // A one-minute guided tour of the interface. If the TutorialController isn't wired in,
        // the button simply doesn't appear, so UI2/UXML needs no change.
        if (tutorial != null && docsBtn != null && docsBtn.parent != null)
        {
            // The window is closed first so the tour does not appear behind it.
            tutorialBtn = new Button(() => { SetOpen(false); tutorial.StartTour(); })
            {
                name = "welcome-tutorial-btn",
                text = "Tutorial",
                tooltip = "Take the one-minute guided tour of the interface"
            };
            tutorialBtn.AddToClassList("mesh-btn-row");
            // Same row as the Docs button.
            docsBtn.parent.Add(tutorialBtn);
        }

        if (hideToggle != null)
        {
            // Setting the value without notify shows the stored choice without saving it straight
            // back.
            hideToggle.SetValueWithoutNotify(UserPreferences.GetWelcomeHidden(false));
            hideToggle.RegisterValueChangedCallback(evt => UserPreferences.SaveWelcomeHidden(evt.newValue));
        }

        // Open/close by pressing the JalnoNor logo (PointerDownEvent, so it reacts the
        // instant the press lands).
        if (brandLogo != null)
            brandLogo.RegisterCallback<PointerDownEvent>(OnLogoDown);

        // Entire-surface drag. Captured moves then deliver regardless of the cursor.
        if (window != null)
        {
            window.RegisterCallback<PointerDownEvent>(OnWindowDown, TrickleDown.NoTrickleDown);
            window.RegisterCallback<PointerMoveEvent>(OnWindowMove, TrickleDown.NoTrickleDown);
            window.RegisterCallback<PointerUpEvent>(OnWindowUp, TrickleDown.NoTrickleDown);
        }

        // Vertically center once laid out.
        if (window != null)
            window.RegisterCallback<GeometryChangedEvent>(OnWindowGeometryChanged, TrickleDown.NoTrickleDown);

        // Escape closes it, and a click anywhere outside the window and logo closes it too.
        // TrickleDown (capture phase) so inner panels can't swallow the close.
        if (appRoot != null)
        {
            appRoot.RegisterCallback<KeyDownEvent>(OnRootKeyDown, TrickleDown.TrickleDown);
            // The logo is excluded in OnRootPointerDown. Without that check, a logo press would
            // close the window here and then Toggle would open it again.
            appRoot.RegisterCallback<PointerDownEvent>(OnRootPointerDown, TrickleDown.TrickleDown);
        }

        // Visible on first load unless the user hid it with the checkbox, in which case the
        // logo is the handle to reopen it.
        SetOpen(!UserPreferences.GetWelcomeHidden(false));
    }

    void OnLogoDown(PointerDownEvent evt)
    {
        Toggle();
        // Stopping propagation keeps the same press from starting a window drag or reaching other
        // pointer-down handlers.
        evt.StopPropagation();  //no dragging the logo with its window button
    }


    /// Applies the current auto-fit scale times the given multiple through the settings panel.
    void ApplySize(float multiple)
    {
        if (uiScalePanel != null)
            uiScalePanel.Set(ScaleFor(multiple));
        RefreshSizeHighlight();
    }

    public float ScaleFor(float multiple)
    {
        // With no settings panel, 0.8 is the fallback Medium scale, and this matches the
        // GetUIScale default in RefreshSizeHighlight.
        if (uiScalePanel == null) return 0.8f * multiple;
        float raw = uiScalePanel.AutoFitScale() * multiple;
        // This snaps the value to the slider's step. For example, with a 5% step and raw 1.13, the
        // result is round(22.6) * 0.05 = 1.15, so the preset button's highlight matches the slider
        // position.
        float step = uiScalePanel.stepPercent / 100f;  //settle the landed value onto the slider grid
        if (step <= 0f) return raw;
        return Mathf.Round(raw / step) * step;
    }

    void OpenUrl(string url)
    {
        if (!string.IsNullOrEmpty(url)) Application.OpenURL(url);
    }

    /// Shows/refreshes the update row from the UpdateChecker (hidden unless a newer release
    /// was found). Safe to call anytime; re-runs when the checker's state changes.
    public void RefreshUpdateNotice()
    {
        if (updateRow == null) return;

        bool available = updateChecker != null && updateChecker.updateAvailable;
        updateRow.style.display = available ? DisplayStyle.Flex : DisplayStyle.None;
        if (!available) return;

        string text = "JalnoNor " + updateChecker.latestVersion + " is available.";
        if (!string.IsNullOrEmpty(updateChecker.releaseNotes))
            text += " " + updateChecker.releaseNotes;
        if (updateLabel != null) updateLabel.text = text;
    }

    void OnDestroy()
    {
        if (updateChecker != null) updateChecker.OnStateChanged -= RefreshUpdateNotice;
    }

    // ------------------------------------------------------------------------
    // UI-size preset accent highlight
    // ------------------------------------------------------------------------

    /// Accent-tints whichever preset button matches the applied scale (none explicitly
    /// selected when nothing matches), using the theme's live accent color.
    public void RefreshSizeHighlight()
    {
        float current = uiScalePanel != null ? uiScalePanel.CurrentScale()
            : UserPreferences.GetUIScale(0.8f);
        SetAccent(littleBtn, MatchesSize(current, littleMultiple));
        SetAccent(mediumBtn, MatchesSize(current, mediumMultiple));
        SetAccent(bigBtn, MatchesSize(current, bigMultiple));
    }

    bool MatchesSize(float current, float multiple)
    {
        float target = ScaleFor(multiple);
        // The panel can clamp a value it is given, so the target is clamped the same way before
        // comparing. Otherwise a Big preset beyond the slider's maximum would never show as
        // selected.
        if (uiScalePanel != null) target = uiScalePanel.ClampScale(target);
        // A tolerance of 0.005 absorbs float rounding from the step snap and the stored
        // preference.
        return Mathf.Abs(current - target) < 0.005f;
    }

    void SetAccent(Button btn, bool on)
    {
        if (btn == null) return;

        if (on)
        {
            //Tag the button with the accent classes, and color it inline with the theme's
            //accent when a theme is present.
            btn.AddToClassList("accent-soft-bg");
            btn.AddToClassList("accent-fg");
            btn.AddToClassList("accent-border");
            if (theme != null)
            {
                Color accentColor = theme.GetAccent();
                // The fill uses 16% alpha and the border uses 45% alpha of the accent, while the
                // text uses the full accent color.
                btn.style.backgroundColor = new Color(accentColor.r, accentColor.g, accentColor.b, 0.16f);
                btn.style.color = accentColor;
                theme.SetBorderColor(btn, new Color(accentColor.r, accentColor.g, accentColor.b, 0.45f));
            }
        }
        else
        {
            btn.RemoveFromClassList("accent-soft-bg");
            btn.RemoveFromClassList("accent-fg");
            btn.RemoveFromClassList("accent-border");
            // StyleKeyword.Null removes the inline overrides, so the stylesheet colors apply
            // again. Each border side is reset one by one because the theme sets the border color
            // on the sides.
            btn.style.backgroundColor = StyleKeyword.Null;
            btn.style.color = StyleKeyword.Null;
            btn.style.borderTopColor = StyleKeyword.Null;
            btn.style.borderRightColor = StyleKeyword.Null;
            btn.style.borderBottomColor = StyleKeyword.Null;
            btn.style.borderLeftColor = StyleKeyword.Null;
        }
    }

    // ------------------------------------------------------------------------
    // Open / close (logo click) + pop-out animation
    // ------------------------------------------------------------------------

    public bool IsOpen => open;

    public void Toggle() { if (open) SetOpen(false); else SetOpen(true); }

    public void SetOpen(bool value)
    {
        open = value;
        if (window == null) return;

        if (open)
        {
            // Reopening partway through a dismissal must drop the pending end handler first. If it
            // stayed registered, it would hide the window right after it was shown.
            CancelDismiss();
            shown = true;
            window.style.display = DisplayStyle.Flex;
            RefreshSizeHighlight();
            ApplyDefaultPosition();
        }
        else
        {
            DismissAnimated();
        }
    }

    /// Dismiss: shoot down toward the logo, shrinking to ~1/20th and spinning while fading
    /// out. The inline transition duration is cleared so the stylesheet's timing applies;
    /// the window is hidden once the transition ends.
    public void DismissAnimated()
    {
        if (window == null) return;
        // A window that was never shown has no pose to animate from, and no transition would
        // start, so no end event would ever come to hide it. It is hidden at once instead.
        if (!shown) { window.style.display = DisplayStyle.None; return; }
        // A second close while the animation runs would register the end handler twice and start
        // the translate again from a position that is already moving.
        if (dismissing) return;

        dismissing = true;
        Vector2 toLogo = ComputeLogoOffset();

        // Clearing the inline duration lets the stylesheet timing drive this animation.
        // ResetTransforms sets it to zero, so without this line the window would jump straight to
        // the logo with no visible motion.
        window.style.transitionDuration = StyleKeyword.Null;
        // The handler is registered before the style changes that start the transition, so the end
        // event of this dismissal is caught. Every animated property raises its own
        // TransitionEndEvent; the first one to arrive hides the window, and the dismissing flag
        // plus the unregister in FinishHide keep the later ones from running it again.
        window.RegisterCallback<TransitionEndEvent>(OnDismissTransitionEnd, TrickleDown.NoTrickleDown);
        window.style.translate = new Translate(toLogo.x, toLogo.y, 0);
        window.style.scale = new Scale(new Vector2(0.05f, 0.05f));
        window.style.rotate = new Rotate(new Angle(-10f, AngleUnit.Degree));
        window.style.opacity = 0f;
    }

    /// How far the window's top-left corner has to travel to sit on the logo's center
    /// (a fixed offset when the window has no parent or the logo is missing).
    Vector2 ComputeLogoOffset()
    {
        VisualElement parent = window != null ? window.parent : null;
        // This fixed offset moves the window up and to the left by 220 on each axis, which is only
        // a guess at the logo's direction when it cannot be measured.
        if (parent == null || brandLogo == null) return new Vector2(-220f, -220f);

        // Both points are converted into the parent's space because left and top are in that
        // space. The offset is measured from the top-left corner, not the center, so the window's
        // corner is what lands on the logo center, and the 0.05 scale then shrinks the rest of the
        // window around it.
        Vector2 logoLocal = parent.WorldToLocal(brandLogo.worldBound.center);
        Vector2 windowLocalPosition = parent.WorldToLocal(window.worldBound.position);
        return logoLocal - windowLocalPosition;
    }

    void OnDismissTransitionEnd(TransitionEndEvent evt)
    {
        if (!dismissing) return;
        FinishHide();
    }

    void FinishHide()
    {
        dismissing = false;
        shown = false;
        if (window == null) return;
        window.UnregisterCallback<TransitionEndEvent>(OnDismissTransitionEnd);
        window.style.display = DisplayStyle.None;
        ResetTransforms();
    }

    /// Reopened mid-dismissal: cancel cleanly and return to the open pose.
    void CancelDismiss()
    {
        if (window == null || !dismissing) return;
        dismissing = false;
        window.UnregisterCallback<TransitionEndEvent>(OnDismissTransitionEnd);
        ResetTransforms();
    }

    void ResetTransforms()
    {
        // A zero duration makes the snap back to the open pose instant. Otherwise reopening would
        // play the dismissal in reverse, and any transition it started could fire end events after
        // the window is open again.
        window.style.transitionDuration = new StyleList<TimeValue>(new List<TimeValue> { new TimeValue(0f, TimeUnit.Second) });
        window.style.translate = new Translate(0, 0, 0);
        window.style.scale = new Scale(Vector2.one);
        window.style.rotate = new Rotate(new Angle(0f, AngleUnit.Degree));
        window.style.opacity = 1f;
    }

    /// Clicking anywhere outside the window AND the logo closes it (the logo owns its own
    /// open/close toggle, so a logo press must not also fire this dismiss). Runs in the
    /// capture phase, so it sees the press before any inner element can stop it.
    void OnRootPointerDown(PointerDownEvent evt)
    {
        // While a dismissal runs, shown is still true. This check keeps a second click from
        // starting SetOpen(false) again.
        if (!shown || dismissing) return;
        VisualElement target = evt.target as VisualElement;
        if (IsInside(target, window)) return;
        if (brandLogo != null && IsInside(target, brandLogo)) return;
        SetOpen(false);
    }

    bool IsInside(VisualElement node, VisualElement ancestor)
    {
        for (; node != null; node = node.parent)
        {
            if (node == ancestor) return true;
        }
        return false;
    }

    // ------------------------------------------------------------------------
    // Vertical centering + drag
    // ------------------------------------------------------------------------

    void ApplyDefaultPosition()
    {
        // Once the user has dragged the window, reopening keeps their position instead of
        // centering it again.
        if (window == null || userMoved) return;
        wantCenter = true;
        CenterWindow();
    }

    /// Centers the window within its parent, from the parent's measured content rect and the
    /// window's measured layout size. Retried on geometry changes until both measurements exist.
    void CenterWindow()
    {
        if (window == null || userMoved || !wantCenter) return;

        VisualElement canvas = window.parent;
        if (canvas == null) return;

        float ww = window.layout.width;
        float wh = window.layout.height;
        float cw = canvas.contentRect.width;
        float ch = canvas.contentRect.height;
        // Before the first layout, the sizes are NaN or zero, and centering with them would pin
        // the window at 0,0. The method returns without clearing wantCenter, so
        // OnWindowGeometryChanged tries again after the next layout.
        if (float.IsNaN(ww) || float.IsNaN(wh) || ww <= 1f || wh <= 1f || cw <= 1f || ch <= 1f) return;

        // If the window is larger than its parent, the value is clamped to 0, so the top-left edge
        // stays visible instead of going negative.
        window.style.left = Mathf.Max(0f, (cw - ww) * 0.5f);
        window.style.top = Mathf.Max(0f, (ch - wh) * 0.5f);
        wantCenter = false;
    }

    void OnWindowGeometryChanged(GeometryChangedEvent evt)
    {
        if (wantCenter) CenterWindow();
    }

    void OnWindowDown(PointerDownEvent evt)
    {
        // A press on a button or toggle is left alone, so its click still works. Capturing the
        // pointer here would take the pointer-up away from the control.
        if (IsInteractive(evt.target as VisualElement)) return;

        dragging = true;
        dragPointerId = evt.pointerId;
        PointerCaptureHelper.CapturePointer(window, evt.pointerId);
        // Stopping propagation keeps the press from reaching outer handlers that would treat it as
        // a drag or click on the content underneath.
        evt.StopPropagation();
    }

    void OnWindowMove(PointerMoveEvent evt)
    {
        // Only the pointer that started the drag moves the window, so a second touch or pen cannot
        // pull it.
        if (!dragging || evt.pointerId != dragPointerId) return;

        Vector2 delta = evt.deltaPosition;
        MoveWindowBy(delta.x, delta.y);
        evt.StopPropagation();
    }

    void OnWindowUp(PointerUpEvent evt)
    {
        if (!dragging || evt.pointerId != dragPointerId) return;

        dragging = false;
        dragPointerId = -1;
        if (PointerCaptureHelper.HasPointerCapture(window, evt.pointerId))
            PointerCaptureHelper.ReleasePointer(window, evt.pointerId);
        evt.StopPropagation();
    }

    /// Buttons and toggles still get clicked inside the window; dragging starts from anywhere
    /// else on its surface.
    bool IsInteractive(VisualElement node)
    {
        for (; node != null && node != window; node = node.parent)
        {
            if (node is Button || node is UnityEngine.UIElements.Toggle) return true;
        }
        return false;
    }

    void MoveWindowBy(float dx, float dy)
    {
        if (window == null) return;

        userMoved = true;

        float left = window.resolvedStyle.left;
        float top = window.resolvedStyle.top;
        // When no inline left or top has been set yet, resolvedStyle can give NaN. The laid-out
        // position is the starting point in that case.
        if (float.IsNaN(left)) left = window.layout.x;
        if (float.IsNaN(top)) top = window.layout.y;

        left += dx;
        top += dy;

        VisualElement parent = window.parent;
        if (parent != null)
        {
            // When the window is wider or taller than its parent, the maximum is 0, so Clamp pins
            // the window to the top-left corner.
            float maxX = Mathf.Max(0f, parent.contentRect.width - window.layout.width);
            float maxY = Mathf.Max(0f, parent.contentRect.height - window.layout.height);
            left = Mathf.Clamp(left, 0f, maxX);   //keep it inside the parent
            top = Mathf.Clamp(top, 0f, maxY);
        }

        window.style.left = left;
        window.style.top = top;
    }

    void OnRootKeyDown(KeyDownEvent evt)
    {
        // Escape is handled only while open, so when closed the key still reaches other handlers.
        if (!open || evt.keyCode != KeyCode.Escape) return;
        SetOpen(false);
        evt.StopPropagation();
    }
}
