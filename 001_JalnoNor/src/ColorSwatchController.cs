/*
 * Keeps a floating color window and its toggle button in step with the paint engine and the stamp
 * manager. Initialize finds the button and popover by name and wires the toggle, a header close
 * button, dragging and an optional eyedropper. It then starts the window closed and paints the
 * button. The button shows the brush color as its background. When a valid stamp is selected, it
 * also shows the stamp image, tinted with that color unless the stamp keeps its own colors.
 * Redraws come from the brush color event and from a per-frame poll of the stamp index and color.
 */
using System;
using UnityEngine;
using UnityEngine.UIElements;

// Drives the floating color popover: the swatch button shows the brush color (or the current
// stamp), toggles the popover, and the popover gets a close box, a drag header and an eyedropper.
public class ColorSwatchController : MonoBehaviour
{
    public PaintEngine paintEngine;
    public StampManager stampManager;
    public ToolsPanel toolsPanel;

    public Button fab;
    public VisualElement popover;
    public VisualElement header;
    public Button closeBtn;
    public Button eyedropBtn;
    public VisualElement root;
    public bool isOpen;

    /// <summary>
    /// These start values differ from the -1 index used when there is no stamp manager and from any
    /// color in the 0..1 range, so the first comparison forces a redraw.
    /// </summary>
    int lastStampIndex = -2;
    Color lastColor = new Color(-1f, -1f, -1f, -1f);

    public void Initialize(UIDocument uiDoc, PaintEngine engine, StampManager stamps)
    {
        // An early return leaves fab or popover null, which turns Open, Close and RefreshSwatch
        // into no-ops.
        if (uiDoc == null)
        {
            Debug.LogWarning("[ColorSwatchController] uiDoc is null.");
            return;
        }
        paintEngine = engine;
        stampManager = stamps;
        root = uiDoc.rootVisualElement;

        fab = root.Q<Button>("color-fab");
        popover = root.Q<VisualElement>("color-popover");
        if (fab == null || popover == null)
        {
            Debug.LogWarning("[ColorSwatchController] 'color-fab' or 'color-popover' not found in UXML.");
            return;
        }
        fab.clicked += Toggle;

        header = root.Q<VisualElement>("color-popover-header");
        BuildCloseBox();
        FloatingWindowDrag.Attach(popover, header);

        eyedropBtn = root.Q<Button>("color-eyedrop-btn");
        if (eyedropBtn != null)
        {
            var icon = Resources.Load<Texture2D>("Icons/eyedropper");
            if (icon != null)
            {
                eyedropBtn.style.backgroundImage = new StyleBackground(icon);
                eyedropBtn.style.unityBackgroundImageTintColor = new Color(0.86f, 0.9f, 0.93f, 1f);
            }
            eyedropBtn.clicked += OnEyedropClicked;
        }

        // This is unsubscribed in OnDestroy, and stamp changes, which raise no event here, are
        // caught by the poll in Update.
        if (paintEngine != null)
            paintEngine.OnBrushColorChanged += HandleBrushColorChanged;

        // Closing first hides the popover no matter which classes the UXML starts with.
        Close();
        RefreshSwatch();
    }

    void OnDestroy()
    {
        if (paintEngine != null)
            paintEngine.OnBrushColorChanged -= HandleBrushColorChanged;
    }

    void Update()
    {
        int stampIndex = stampManager != null ? stampManager.currentStampIndex : -1;
        Color color = paintEngine != null ? paintEngine.brushColor : Color.white;
        // The poll catches changes made without the color event, such as a new stamp index;
        // alpha-only changes cause no redraw because ColorsEqual ignores alpha.
        if (stampIndex != lastStampIndex || !ColorsEqual(color, lastColor))
            RefreshSwatch();
    }

    void BuildCloseBox()
    {
        if (header == null)
        {
            Debug.LogWarning("[ColorSwatchController] No 'color-popover-header', so the close box was not built. Renamed in the UXML?");
            return;
        }
        closeBtn = WindowChromeButtons.CreateCloseButton(Close, "Close the paint color window");
        // Inserting at index 0 puts the close button ahead of the header's other children.
        header.Insert(0, closeBtn);
    }

    public void OnEyedropClicked()
    {
        if (toolsPanel != null)
            toolsPanel.SelectEyedropper();
    }

    public void Toggle()
    {
        if (isOpen)
        {
            Close();
            return;
        }
        Open();
    }

    public void Open()
    {
        if (popover == null) return;
        popover.RemoveFromClassList("color-popover-hidden");
        isOpen = true;
        if (fab != null) fab.Focus();
    }

    public void Close()
    {
        if (popover == null) return;
        popover.AddToClassList("color-popover-hidden");
        isOpen = false;
    }

    public void RefreshSwatch()
    {
        if (fab == null) return;

        Color color = paintEngine != null ? paintEngine.brushColor : Color.white;
        // Alpha is forced to 1 so a translucent brush still shows as a solid swatch, and storing
        // this opaque copy still matches in Update because alpha is not compared.
        color.a = 1f;
        lastColor = color;
        lastStampIndex = stampManager != null ? stampManager.currentStampIndex : -1;

        fab.style.backgroundColor = color;

        Texture2D stamp = GetCurrentStamp(out bool preserveColor);
        if (stamp != null)
        {
            fab.style.backgroundImage = new StyleBackground(stamp);
            // A white tint keeps the stamp's own colors, and any other tint multiplies them by the
            // brush color.
            fab.style.unityBackgroundImageTintColor = preserveColor ? Color.white : color;
            return;
        }
        // With no stamp, the image is cleared and the tint reset, so only the background color
        // shows.
        fab.style.backgroundImage = StyleKeyword.None;
        fab.style.unityBackgroundImageTintColor = Color.white;
    }

    Texture2D GetCurrentStamp(out bool preserveColor)
    {
        preserveColor = false;
        if (stampManager == null) return null;

        int index = stampManager.currentStampIndex;
        // An out-of-range index, including -1, means no stamp is shown.
        if (index < 0 || index >= stampManager.stampTextures.Count) return null;

        // stampPreserveColor can be shorter than stampTextures, and a missing entry counts as
        // false.
        if (index < stampManager.stampPreserveColor.Count)
            preserveColor = stampManager.stampPreserveColor[index];
        return stampManager.stampTextures[index];
    }

    void HandleBrushColorChanged(Color c)
    {
        RefreshSwatch();
    }

    static bool ColorsEqual(Color a, Color b)
    {
        // Approximately tolerates tiny float drift between frames, and alpha is left out of the
        // comparison.
        return Mathf.Approximately(a.r, b.r) && Mathf.Approximately(a.g, b.g) && Mathf.Approximately(a.b, b.b);
    }
}
