using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

/// <summary>
/// Pastes an image off the system clipboard on Ctrl+V / Cmd+V as a floating
/// reference image, sized to fit the paste box.
///
/// Text fields own the shortcut while focused (pasting text into a field wins).
/// When the clipboard backend is unavailable, no image is pasted.
/// </summary>
public class PasteImageController : MonoBehaviour
{
    /// <summary>
    /// When false, Update ignores the shortcut, but TryPasteImage can still be called directly.
    /// </summary>
    public bool pasteEnabled = true;

    // Largest side of a pasted window; bigger images are scaled down to it.
    public float pasteBox = 300f;

    // Clipboard pastes may not land at the pointer when the app lost focus.
    public float pasteEdgeMargin = 10f;
    /// <summary>
    /// When true, an automated paste that arrives while the app is unfocused goes to the top-left
    /// corner instead of the pointer.
    /// </summary>
    public bool placeInCornerWhenUnfocused = true;
    /// <summary>
    /// Offset between successive corner pastes; it cycles through 8 steps, so with 24 the offsets
    /// run 0, 24, ..., 168 and then wrap back to 0.
    /// </summary>
    public float pasteCornerCascade = 24f;

    public ReferenceImageController referenceImages;
    public ImageCacheManager imageCache;
    public UIDocument uiDocument;
    public ClipboardStarterController clipboardStarter;

    int cornerCascadeIndex;
    bool loggedVersion;

    void Update()
    {
        if (!pasteEnabled) return;
        // Gives way to the menu bar when it owns the shortcut, so one keypress never pastes twice.
        if (CWMenuBarShortcutGate.SuppressMenuOwnedShortcuts) return;

        var kb = Keyboard.current;
        if (kb == null) return;
        // Fires only on the frame V goes down, so holding the keys never repeats the paste.
        if (!kb.vKey.wasPressedThisFrame) return;

        bool ctrl = kb.leftCtrlKey.isPressed || kb.rightCtrlKey.isPressed;
        bool cmd = kb.leftCommandKey.isPressed || kb.rightCommandKey.isPressed;
        if (!ctrl && !cmd) return;

        // A focused text field keeps Ctrl+V for pasting text.
        if (IsTextInputFocused()) return;

        TryPasteImage();
    }

    /// <summary>
    /// Reads the clipboard image and creates a floating reference window for it.
    /// Returns the new window, or null when the clipboard has no image (or the
    /// native paste backend isn't available on this platform).
    /// </summary>
    public ReferenceImageWindow TryPasteImage()
    {
        return TryPasteImage(automated: false);
    }

    /// <summary>
    /// Reads the clipboard image and creates a floating reference window for
    /// it. Returns the new window, or null when the clipboard has no image.
    ///
    /// Manual pastes into an empty scene first try a clipboard-driven start
    /// (see ClipboardStarterController).
    /// </summary>
    public ReferenceImageWindow TryPasteImage(bool automated)
    {
        if (referenceImages == null)
        {
            Debug.LogWarning("[PasteImageController] No ReferenceImageController wired.");
            return null;
        }

        bool hasImage = CWClipboardBridge.HasImage();
        if (!hasImage)
        {
            Debug.Log("[PasteImageController] Clipboard has no image to paste.");
            return null;
        }

        // Only manual pastes into a scene with no model may start a session from the clipboard; a
        // start that succeeds uses up the paste, so no reference window is made.
        if (!automated && clipboardStarter != null)
            if (!clipboardStarter.SceneHasModel() && clipboardStarter.TryStartFromClipboard())
                return null;

        if (!CWClipboardBridge.TryGetImagePng(out byte[] bytes))
        {
            Debug.Log("[PasteImageController] Could not read a clipboard image (native plugin missing or decode failed).");
            return null;
        }

        // Logs the backend version once per component, on the first successful read.
        if (!loggedVersion)
        {
            loggedVersion = true;
            Debug.Log("[PasteImageController] Clipboard backend: " + CWClipboardBridge.GetVersion());
        }

        if (imageCache == null)
        {
            Debug.LogWarning("[PasteImageController] No ImageCacheManager wired; cannot persist the pasted image.");
            return null;
        }

        // The image is written to disk first because the reference window is loaded from a file
        // path, not from bytes.
        string saved = imageCache.SaveBytes(bytes, "png");
        if (string.IsNullOrEmpty(saved))
        {
            Debug.LogWarning("[PasteImageController] Failed to write the pasted image to the cache.");
            return null;
        }

        var win = referenceImages.LoadReferenceFromFile(saved);
        if (win == null)
        {
            Debug.LogWarning("[PasteImageController] Failed to create a reference window from the pasted image.");
            return null;
        }

        PlacePasted(win, automated);
        Debug.Log("[PasteImageController] Pasted clipboard image as a reference (cached at " + saved + ").");
        return win;
    }

    /// <summary>
    /// Sizes the pasted window to fit the box and positions it: centred on the
    /// pointer, unless an automated paste arrives while the app is unfocused and
    /// corner placement is enabled; then at the top-left corner with a cascade
    /// for successive pastes.
    /// </summary>
    void PlacePasted(ReferenceImageWindow win, bool automated)
    {
        var panel = (uiDocument != null && uiDocument.rootVisualElement != null)
            ? uiDocument.rootVisualElement.panel
            : null;
        var host = referenceImages.Host;
        // Without a panel, host or texture the window keeps its default size and position.
        if (panel == null || host == null || win.texture == null) return;

        // Sizing comes before positioning, because the clamps below depend on the final width and
        // height.
        SizePasted(win);

        float hostW = Mathf.Max(1f, host.resolvedStyle.width);
        float hostH = Mathf.Max(1f, host.resolvedStyle.height);
        bool manual = !automated;
        // A manual paste always aims at the pointer, because the user is at the keyboard.
        bool canAimAtPointer = manual || !placeInCornerWhenUnfocused || Application.isFocused;

        if (canAimAtPointer)
        {
            Vector2 cursorScreen = GetCursorScreenPosition();
            // The Input System reports the cursor with a bottom-left origin, and panel space
            // starts at the top left, so Y is flipped first.
            Vector2 cursorPanel = RuntimePanelUtils.ScreenToPanel(panel,
                new Vector2(cursorScreen.x, Screen.height - cursorScreen.y));
            Rect hostBounds = host.worldBound;
            float localX = cursorPanel.x - hostBounds.x;
            float localY = cursorPanel.y - hostBounds.y;

            // Centres the window on the pointer and then keeps it inside the host.
            win.posX = ClampWithMargin(localX - win.width * 0.5f, win.width, hostW, pasteEdgeMargin);
            win.posY = ClampWithMargin(localY - win.height * 0.5f, win.height, hostH, pasteEdgeMargin);
        }
        else
        {
            // The post-increment moves the next corner paste one step further along.
            float cascade = pasteCornerCascade * (cornerCascadeIndex++ % 8);
            win.posX = ClampWithMargin(pasteEdgeMargin + cascade, win.width, hostW, pasteEdgeMargin);
            win.posY = ClampWithMargin(pasteEdgeMargin + cascade, win.height, hostH, pasteEdgeMargin);
        }

        win.ApplyClamp();
    }

    /// <summary>
    /// Scales a too-large pasted window down to pasteBox for a viewport-friendly
    /// default; smaller images keep their native pixel size. The window itself
    /// stays freely resizable — this only sets the pasted size.
    /// </summary>
    void SizePasted(ReferenceImageWindow win)
    {
        // A minimum of 1 keeps the divisions below from dividing by zero on a degenerate texture.
        int texW = Mathf.Max(1, win.texture.width);
        int texH = Mathf.Max(1, win.texture.height);

        float w = texW;
        float h = texH;
        // Only larger images are scaled. For example, 1200x600 with a box of 300 gives a scale of
        // 0.25, so 300x150; a 200x100 image stays as it is.
        if (texW > pasteBox || texH > pasteBox)
        {
            float scale = Mathf.Min(pasteBox / texW, pasteBox / texH);
            w = texW * scale;
            h = texH * scale;
        }

        win.width = w;
        win.height = h;
        // Lowers the minimum size so that a small paste is not forced up to the window's usual
        // minimum.
        win.minWidth = Mathf.Min(win.minWidth, w);
        win.minHeight = Mathf.Min(win.minHeight, h);
    }

    /// <summary>
    /// Keeps the window inside the viewport with a margin when it fits; when the
    /// host is too small the window is centred.
    /// </summary>
    float ClampWithMargin(float pos, float size, float host, float margin)
    {
        float lo = margin;
        float hi = host - size - margin;
        // When the window plus both margins does not fit (for example host 100, size 90, margin
        // 10), it is centred at 5, even if that breaks the margin.
        if (hi < lo) return (host - size) * 0.5f;
        return Mathf.Clamp(pos, lo, hi);
    }

    bool IsTextInputFocused()
    {
        if (uiDocument == null || uiDocument.rootVisualElement == null)
            return false;

        var fc = uiDocument.rootVisualElement.focusController;
        if (fc == null) return false;

        VisualElement focused = fc.focusedElement as VisualElement;
        while (focused != null)
        {
            // Walks up through the ancestors, because the focused element may be a child inside
            // the TextField.
            if (focused is TextField) return true;
            focused = focused.parent;
        }
        return false;
    }

    /// <summary>Cursor in bottom-left-origin screen pixels.</summary>
    Vector2 GetCursorScreenPosition()
    {
        if (Mouse.current != null)
            return Mouse.current.position.ReadValue();
        if (Pointer.current != null)
            return Pointer.current.position.ReadValue();
        // With no mouse or pointer device, the screen centre is used.
        return new Vector2(Screen.width * 0.5f, Screen.height * 0.5f);
    }
}
