using UnityEngine;
using UnityEngine.UIElements;
using System.Collections.Generic;

// Puts a Menu button on the main toolbar and opens the menu through the
// HierarchicalPopupMenu below it.
public class AppMenuButton : MonoBehaviour
{
    public CWMenuBarController menuBar;
    public HierarchicalPopupMenu popup;

    // On macOS the OS supplies the menu bar. Off by default, so this button
    // is not built on macOS.
    public bool showOnMac = false;

    public bool hidden;
    public int lastRowCount;

    Button menuBtn;

    // ============================================================================
    //  Build
    // ============================================================================

    public void Initialize(UIDocument doc)
    {
        // All three are required. If any is missing, no button is built and this returns quietly.
        if (doc == null || menuBar == null || popup == null) return;

        if (!showOnMac)
        {
            RuntimePlatform p = Application.platform;
            // The check covers both the editor and the player on macOS.
            if (p == RuntimePlatform.OSXEditor || p == RuntimePlatform.OSXPlayer) return;
        }

        Button meshBtn = doc.rootVisualElement.Q<Button>("mesh-btn");
        VisualElement group = meshBtn != null ? meshBtn.parent : null;
        if (group == null)
        {
            // Without the group there is nowhere honest to put a visible button,
            // so the button is simply not built, and the warning says so.
            Debug.LogWarning("[AppMenuButton] No toolbar group found (mesh-btn missing). The Menu button was not built.");
            return;
        }

        menuBtn = new Button(OnMenuClicked);
        menuBtn.name = "tb-menu-btn";
        menuBtn.AddToClassList("tbtn");
        menuBtn.AddToClassList("tbtn-edged");
        menuBtn.text = "Menu";
        menuBtn.tooltip = "Every command in the app: File, Edit, Tools, View, Help.";

        // The size is set inline so nothing outranks it. height 32 matches the
        // buttons it sits beside, width follows the text.
        menuBtn.style.height = 32;
        menuBtn.style.paddingLeft = 10;
        menuBtn.style.paddingRight = 10;

        // Applied before insertion so a hidden button never shows for a frame.
        ApplyHidden();

        // Inserted at index 0, so it sits first in the group that holds mesh-btn.
        group.Insert(0, menuBtn);
    }

    public void SetHidden(bool value)
    {
        hidden = value;
        ApplyHidden();
    }

    void ApplyHidden()
    {
        if (menuBtn == null) return;
        menuBtn.style.display = hidden ? DisplayStyle.None : DisplayStyle.Flex;
    }

    void Update()
    {
        // Re-applied every frame whenever the shown state disagrees with hidden.
        if (menuBtn == null) return;
        // Compares the inline display value against hidden. This corrects any other code that
        // writes display directly, on the next frame.
        if ((menuBtn.style.display.value == DisplayStyle.Flex) == hidden)
        {
            ApplyHidden();
        }
    }

    // ============================================================================
    //  Open
    // ============================================================================

    void OnMenuClicked()
    {
        if (popup == null || menuBar == null) return;
        // Rows are rebuilt on every click, so dynamic submenus reflect the current state.
        popup.Toggle(menuBtn, BuildRows());
    }

    /// <summary>
    /// Public so other callers can get the same rows. lastRowCount records the size of the latest
    /// build.
    /// </summary>
    public List<MenuItemData> BuildRows()
    {
        // The main menus, converted into popup rows.
        List<MenuItemData> rows = CWMenuNodeToItems.ConvertMenus(
            menuBar.BuildDefaultMenus(),
            menuBar.RunToken,
            menuBar.BuildDynamicSubmenu);
        lastRowCount = rows.Count;
        return rows;
    }
}
