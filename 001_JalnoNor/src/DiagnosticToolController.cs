/*
 * Builds and runs the options bar for a hover-info tool inside a UI Toolkit document. The bar
 * holds a Detail caption, a Normal/Verbose switch and a button that toggles a separate key window.
 * Initialize loads the saved Verbose choice, pushes it to the probe, then builds the bar hidden.
 * SetActive enables the overlay, shows or hides the bar, posts a status message and raises
 * OnActiveChanged. The button's highlight follows the key window through its OnOpenChanged event,
 * which is subscribed when the bar is built and again on each OnEnable.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

// Owns a run of the Diagnostic tool; the Diagnosis Key window holds the whole model's checks.
public class DiagnosticToolController : MonoBehaviour
{
    public UIDocument uiDocument;
    public UIThemeController theme;
    public HoverInfoOverlay overlay;
    public HoverInfoProbe probe;

    public StatusBarController statusBar;

    // "Diagnostic Paint" window opener.
    public DiagnosisKeyWindow keyWindow;

    /// <summary>
    /// Read by SetActive so that a repeated call with the current value is ignored.
    /// </summary>
    private bool active;

    // Tool-options panel: caption + Normal/Verbose + "Diagnostic Paint".
    private VisualElement barRoot;
    private SegmentedControl detailSeg;
    private Button keyBtn;

    /// <summary>
    /// Must hold the stored choice before EnsureBar runs, because it picks the switch's starting
    /// option.
    /// </summary>
    private bool verbose = true;

    public bool IsActive => active;

    public event Action<bool> OnActiveChanged;

    public void Initialize(UIDocument doc)
    {
        uiDocument = doc;
        if (theme == null) theme = FindObjectOfType<UIThemeController>(true);

        // The preference is read first so the bar is built showing the saved choice. The bar then
        // stays hidden until SetActive(true).
        verbose = UserPreferences.GetHoverInfoVerbose(true);
        ApplyVerbose(verbose);
        EnsureBar();
        ShowBar(false);
    }

    private void OnDisable()
    {
        // Going through SetActive disables the overlay, hides the bar and raises
        // OnActiveChanged(false), so listeners do not see a stale active state. OnEnable
        // subscribes the key-window handler again.
        if (active) SetActive(false);
        if (keyWindow != null) keyWindow.OnOpenChanged -= HandleKeyWindowOpen;
    }

    /// <summary>Turns the overlay observer on or off, shows or hides the tool-options panel and reports it
    /// on the status bar.</summary>
    public void SetActive(bool on)
    {
        // Without this guard, OnActiveChanged would fire again with an unchanged value.
        if (active == on) return;
        active = on;

        if (overlay != null) overlay.SetEnabled(on);

        // Builds the bar late if the document root was missing during Initialize. If it is still
        // missing, ShowBar does nothing.
        EnsureBar();
        ShowBar(on);

        if (statusBar != null)
            statusBar.SetStatus(on
                ? "Info tool - point at a mesh to read its name, UVs and why it will or will not paint. "
                  + "Click to PIN, click empty space to release. Nothing paints while this tool is active."
                : "Info tool off.");

        OnActiveChanged?.Invoke(on);
    }

    // ---------------------------------------------------------------------
    // Tool-options panel - one line: "Detail [Normal | Verbose]   |   [Diagnostic Paint]".
    // ---------------------------------------------------------------------

    private bool EnsureBar()
    {
        // The bar is built only once. False means no document or root yet, and the caller's
        // ShowBar then has no bar to show.
        if (barRoot != null) return true;
        if (uiDocument == null || uiDocument.rootVisualElement == null) return false;
        if (theme == null) theme = FindObjectOfType<UIThemeController>(true);

        VisualElement root = uiDocument.rootVisualElement;
        // The first named container found is used. If none exists, the bar goes straight onto the
        // document root.
        VisualElement host = root.Q("central-tool-settings")
                          ?? root.Q("viewport-overlay")
                          ?? root.Q("app")
                          ?? root;

        barRoot = new VisualElement();
        barRoot.name = "diagnostic-options";
        // Ignore makes the transparent outer row click-through, while its children can still be
        // picked.
        barRoot.pickingMode = PickingMode.Ignore;
        barRoot.style.flexDirection = FlexDirection.Row;
        barRoot.style.justifyContent = Justify.FlexStart;
        barRoot.style.alignItems = Align.Center;
        barRoot.style.flexShrink = 0f;

        VisualElement bar = new VisualElement();
        bar.style.flexDirection = FlexDirection.Row;
        bar.style.alignItems = Align.Center;
        bar.style.backgroundColor = new Color(0.08f, 0.08f, 0.09f, 0.88f);
        bar.style.borderTopLeftRadius = 8f;
        bar.style.borderTopRightRadius = 8f;
        bar.style.borderBottomLeftRadius = 8f;
        bar.style.borderBottomRightRadius = 8f;
        bar.style.paddingLeft = 12f;
        bar.style.paddingRight = 12f;
        bar.style.paddingTop = 4f;
        bar.style.paddingBottom = 4f;
        bar.style.height = 48f;
        bar.style.flexShrink = 0f;
        barRoot.Add(bar);

        bar.Add(MakeCaption("Detail"));

        detailSeg = new SegmentedControl(theme);
        // "verbose" maps to true and any other value to false.
        detailSeg.onChange = v => SetVerbose(v == "verbose");
        VisualElement detail = detailSeg.Build(new List<SegmentedControl.Option>
        {
            new SegmentedControl.Option
            {
                value = "normal", label = "Normal",
                tooltip = "Mesh, UV, state, layers and the paint verdict.",
            },
            new SegmentedControl.Option
            {
                value = "verbose", label = "Verbose",
                tooltip = "Adds triangle index, world position, distance and collider - what a bug report needs.",
            },
        }, verbose ? "verbose" : "normal");
        detail.AddToClassList("toolbar-label-seg");
        detail.style.flexShrink = 0f;
        bar.Add(detail);

        bar.Add(MakeSeparator());

        keyBtn = MakeBarButton("diagnosis-key-btn", "Diagnostic Paint", 0f, "Open Diagnostic Paint: run any of the whole-model checks - mesh faults, normal map faults, normal directions, unpainted, hidden, unlit, texel density - and read what every color on the model means. Drag it where you like; it stays there.", ToggleKeyWindow);
        bar.Add(keyBtn);
        // Subscribes now that keyBtn exists and styles the button for the window's current open
        // state.
        SubscribeKeyWindow();

        host.Add(barRoot);
        return true;
    }

    private Button MakeBarButton(string elementName, string label, float marginLeft, string tooltip, Action onClick)
    {
        Button btn = new Button(onClick) { name = elementName };
        btn.text = label;
        btn.tooltip = tooltip;
        btn.AddToClassList("valign-toggle");
        btn.style.marginLeft = marginLeft;
        btn.style.marginRight = 0f;
        btn.style.marginTop = 0f;
        btn.style.marginBottom = 0f;
        btn.style.paddingLeft = 10f;
        btn.style.paddingRight = 10f;
        btn.style.flexShrink = 0f;
        return btn;
    }

    private Label MakeCaption(string text) => new Label(text)
    {
        pickingMode = PickingMode.Ignore,
        style =
        {
            fontSize = 12,
            color = new Color(1f, 1f, 1f, 0.62f),
            whiteSpace = WhiteSpace.NoWrap,
            unityTextAlign = TextAnchor.MiddleLeft,
            marginRight = 8f,
            flexShrink = 0f,
        },
    };

    private VisualElement MakeSeparator() => new VisualElement
    {
        style =
        {
            width = 1f,
            height = 22f,
            flexShrink = 0f,
            marginLeft = 12f,
            marginRight = 12f,
            backgroundColor = new Color(1f, 1f, 1f, 0.18f),
        },
    };

    private void ToggleKeyWindow()
    {
        // With no key window assigned, the button click does nothing.
        if (keyWindow != null) keyWindow.Toggle();
    }

    private void HandleKeyWindowOpen(bool isOpen)
    {
        if (keyBtn == null) return;
        if (isOpen)
        {
            // The accent comes from the theme, or a fixed teal without one. It is applied as a
            // faint 16%-alpha fill and a 55%-alpha border.
            Color accent = theme != null ? theme.GetAccentVivid() : new Color(0.18f, 0.90f, 0.79f);
            keyBtn.style.backgroundColor = new Color(accent.r, accent.g, accent.b, 0.16f);
            keyBtn.style.color = accent;
            SetBorder(keyBtn, new Color(accent.r, accent.g, accent.b, 0.55f));
        }
        else
        {
            // StyleKeyword.Null clears the inline values, so the stylesheet's "valign-toggle" look
            // returns.
            keyBtn.style.backgroundColor = StyleKeyword.Null;
            keyBtn.style.color = StyleKeyword.Null;
            keyBtn.style.borderTopColor = StyleKeyword.Null;
            keyBtn.style.borderBottomColor = StyleKeyword.Null;
            keyBtn.style.borderLeftColor = StyleKeyword.Null;
            keyBtn.style.borderRightColor = StyleKeyword.Null;
        }
    }

    private static void SetBorder(VisualElement e, Color c)
    {
        e.style.borderTopColor = c;
        e.style.borderBottomColor = c;
        e.style.borderLeftColor = c;
        e.style.borderRightColor = c;
    }

    private void SubscribeKeyWindow()
    {
        if (keyWindow == null) return;
        // Removing before adding keeps a single subscription when both OnEnable and EnsureBar call
        // this. Removing a handler that was never added has no effect.
        keyWindow.OnOpenChanged -= HandleKeyWindowOpen;
        keyWindow.OnOpenChanged += HandleKeyWindowOpen;
        // When OnEnable runs before the bar is built, keyBtn is null and this call returns at
        // once; EnsureBar syncs the style later.
        HandleKeyWindowOpen(keyWindow.IsOpen);
    }

    private void OnEnable() { SubscribeKeyWindow(); }

    private void ShowBar(bool show)
    {
        // DisplayStyle.None also takes the bar out of layout, not just out of view.
        if (barRoot != null) barRoot.style.display = show ? DisplayStyle.Flex : DisplayStyle.None;
    }

    /// <summary>Normal or Verbose. Verbose adds the fields a bug report needs; the default
    /// (and the first run ever) is Verbose. Saves the choice.</summary>
    public void SetVerbose(bool on)
    {
        // Saves on every call, including calls from the switch itself and repeats of the same
        // value.
        verbose = on;
        UserPreferences.SaveHoverInfoVerbose(on);
        ApplyVerbose(on);
        if (detailSeg != null) detailSeg.SetValue(on ? "verbose" : "normal");
    }

    private void ApplyVerbose(bool on)
    {
        // With no probe assigned, the choice is still saved but has nowhere to apply.
        if (probe != null) probe.verbose = on;
    }
}
