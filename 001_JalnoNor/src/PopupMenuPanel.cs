using System;
using UnityEngine;
using UnityEngine.UIElements;

/**
 * One column in a hierarchical menu: the root attached to its anchor, or a child column opened off to the right when a
 * submenu row is hovered. The chain is built one level at a time, each level holding a reference to the one below it: a child
 * column is created lazily on hover, by the root-level menu controller in HierarchicalPopupMenu, rather than all at once, since
 * whatever is in a submenu can depend on state that is not guaranteed stable from one hover to the next.
 *
 * Each column keeps a link to its parent, null for the root. When a level is closed, the controller detaches its child and
 * everything beneath it, so the sweep never has to remove a level while one below it is still open.
 */
public class PopupMenuPanel : VisualElement
{
    //How far a child column overlaps its parent, rather than starting exactly where the highlighted row ends, so moving the
    //pointer from the row across the divider into the child column is forgiving rather than needing to land exactly on the
    //corner of one and then immediately track along the other.
    public const float FlyoutOverlap = 4f;

    /// <summary>
    /// Set by the controller and null only for the root.
    /// </summary>
    public PopupMenuPanel parentPanel;
    /// <summary>
    /// Managed by the controller, which cuts it when the level below is closed.
    /// </summary>
    public PopupMenuPanel child;

    //The row this column's child is currently open off of, so hovering a different submenu row can put its highlight back.
    public MenuItemData openChildItem;
    public Button openChildRow;

    //These are wired by the root controller before Build is called; see HierarchicalPopupMenu for why they're callbacks
    //into it rather than each panel doing the work itself.
    public Action<MenuItemData> onCommand;
    public Action<PopupMenuPanel, Button, MenuItemData> onSubmenuRequest;

    //Fires for hovering of anything that is not a submenu row, to close whatever submenu this panel currently has open.
    public Action<PopupMenuPanel> onPlainRowHover;

    public PopupMenuPanel()
    {
        AddToClassList("layer-popup");
        style.position = Position.Absolute;
        style.minWidth = 170f;
    }

    /**
     * Rebuild this one column's rows from an item list, fresh from a provider or as handed in: no attempt at incremental
     * updating, since nothing in this menu is dynamic enough to be worth the complexity over a rebuild.
     */
    public void Build(System.Collections.Generic.List<MenuItemData> items)
    {
        // Clear runs first, so building with a null list leaves an empty column.
        Clear();
        if (items == null) return;

        // Only a header that comes before any other header gets the first-header class; rows and
        // separators do not affect it.
        bool first = true;
        foreach (MenuItemData item in items)
        {
            // Null entries are skipped rather than rendered as blank rows.
            if (item == null) continue;

            if (item.isSeparator)
            {
                VisualElement separator = new VisualElement();
                separator.AddToClassList("dark-popup-separator");

                //Never the hit target, so it can't eat pointer events at this column's level.
                separator.pickingMode = PickingMode.Ignore;
                Add(separator);
                continue;
            }

            if (item.isHeader)
            {
                Label header = new Label(item.label);
                header.AddToClassList("dark-popup-header");
                if (first) header.AddToClassList("dark-popup-header-first");

                //Same reasoning as the separator above: a header is a label, not a row, and a pickable hoverable one would eat
                //pointer events the same way.
                header.pickingMode = PickingMode.Ignore;
                Add(header);
                first = false;
                continue;
            }

            Add(BuildRow(item));
        }
    }

    /**
     * Remove the highlight this panel's open child was leaving on whichever row opened it, called whenever that child is
     * being torn down rather than replaced by a hover onto a different submenu row, both of which go through SetChildHighlight
     * instead.
     */
    public void ClearChildHighlight()
    {
        if (openChildRow != null)
            openChildRow.RemoveFromClassList("layer-popup-item-active");
        openChildRow = null;
        openChildItem = null;
    }

    public void SetChildHighlight(Button row, MenuItemData item)
    {
        // Clearing first removes the highlight class from any previous row, so only one row per
        // column is ever highlighted.
        ClearChildHighlight();
        openChildRow = row;
        openChildItem = item;
        if (row != null)
            row.AddToClassList("layer-popup-item-active");
    }

    /**
     * One row: a submenu row wires hover to open the child column rather than to run anything, a command row runs its action
     * and closes the whole chain; a disabled row just renders and gets no click handler.
     */
    private Button BuildRow(MenuItemData item)
    {
        Button row = new Button();
        row.text = item.label;
        row.AddToClassList("layer-popup-item");
        if (!string.IsNullOrEmpty(item.tooltip))
            row.tooltip = item.tooltip;

        // Having children takes priority over enabled: a disabled submenu row still opens on hover
        // and click.
        bool hasChildren = item.HasChildren();
        // The unpickable class is only a style; the row still receives hover, which arms the
        // delayed close.
        if (!hasChildren && !item.enabled)
            row.AddToClassList("dark-popup-item-unpickable");

        if (hasChildren)
        {
            //Room on the right for the arrow glyph so it never collides with the label's own text.
            row.style.paddingRight = 20f;
            VisualElement arrow = new VisualElement();
            arrow.AddToClassList("dark-popup-arrow");

            //Decoration only, so it never takes the pointer away from the row.
            arrow.pickingMode = PickingMode.Ignore;
            arrow.generateVisualContent += RefWindowGlyphs.DrawSubmenuArrow;
            row.Add(arrow);

            //Hover rather than click opens the child, so it doesn't tear itself back down the moment the pointer arrives.
            row.RegisterCallback<PointerEnterEvent>((PointerEnterEvent evt) =>
            {
                if (onSubmenuRequest != null) onSubmenuRequest(this, row, item);
            });

            //Clicking the row opens the child too.
            row.clicked += () =>
            {
                if (onSubmenuRequest != null) onSubmenuRequest(this, row, item);
            };
        }
        else
        {
            //Hovering a plain row arms a delayed close of whatever submenu is open off this column; see onPlainRowHover.
            row.RegisterCallback<PointerEnterEvent>((PointerEnterEvent evt) =>
            {
                if (onPlainRowHover != null) onPlainRowHover(this);
            });

            //Hover only shades the row; the command runs on click.
            if (item.enabled && item.action != null)
            {
                row.clicked += () =>
                {
                    if (onCommand != null) onCommand(item);
                };
            }
        }

        return row;
    }
}
