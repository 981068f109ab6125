using System;
using System.Collections.Generic;

/// <summary>
/// One row of a menu tree, whether a command, a submenu with children listed up front, a submenu whose children are built
/// only when the user actually hovers it open, a label, a divider, or an unpickable placeholder.
///
/// children and childrenProvider are two ways of saying the same thing: a simple submenu whose contents do not depend on
/// anything evaluated at open time is just a plain list, while anything that needs to know what is there right now provides
/// a delegate that is called at submenu-open time instead, once per open.
/// </summary>
public class MenuItemData
{
    public string label;
    public string tooltip;

    //Irrelevant for a divider or a header, both of which have no pick behaviour at all: a divider is a rule between groups,
    //and a header is a non-command row introducing the group below it.
    public bool enabled = true;
    public bool isSeparator;
    public bool isHeader;

    public Action action;

    public List<MenuItemData> children;
    public Func<List<MenuItemData>> childrenProvider;

    /**
     * Whether hovering this row should open a submenu at all. A row with a provider always counts, since the provider might
     * return something next time.
     */
    public bool HasChildren()
    {
        // A provider row always shows the arrow and opens a flyout, even when the provider will
        // return nothing.
        if (childrenProvider != null) return true;
        return children != null && children.Count > 0;
    }

    /**
     * The children to show. Never null, so a provider that returns null or an empty list both just mean nothing to show: the
     * caller substitutes its own "(nothing here yet)" placeholder rather than going blank like an empty panel would.
     */
    public List<MenuItemData> ResolveChildren()
    {
        if (childrenProvider != null)
        {
            // Called on every submenu open, so its cost is paid on each hover that opens the
            // flyout.
            List<MenuItemData> resolved = childrenProvider();
            // A fresh list is returned because the caller may add a placeholder to it.
            return resolved ?? new List<MenuItemData>();
        }
        // Returns the stored list itself, so the caller's placeholder is added to children, and
        // the next open then finds one item.
        return children ?? new List<MenuItemData>();
    }

    public static MenuItemData Command(string label, Action action)
    {
        return new MenuItemData { label = label, action = action };
    }

    public static MenuItemData Command(string label, string tooltip, bool enabled, Action action)
    {
        return new MenuItemData { label = label, tooltip = tooltip, enabled = enabled, action = action };
    }

    /// Static submenu whose children are known up front and do not depend on anything evaluated at open time.
    public static MenuItemData Submenu(string label, List<MenuItemData> children)
    {
        return new MenuItemData { label = label, children = children };
    }

    /// Submenu whose children are evaluated only after the user hovers it open, once per open - see ResolveChildren.
    public static MenuItemData Submenu(string label, Func<List<MenuItemData>> provider)
    {
        return new MenuItemData { label = label, childrenProvider = provider };
    }

    public static MenuItemData Separator()
    {
        return new MenuItemData { isSeparator = true };
    }

    /// Non-command label that opens the group of rows below it in the same flat list.
    public static MenuItemData Header(string label)
    {
        return new MenuItemData { label = label, isHeader = true };
    }

    /// Disabled placeholder row, for a submenu whose provider legitimately returned nothing still to show.
    public static MenuItemData Empty(string label)
    {
        // Without an action or children, this row gets no click handler and is drawn as
        // unpickable.
        return new MenuItemData { label = label, enabled = false };
    }
}
