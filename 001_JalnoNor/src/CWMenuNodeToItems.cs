/*
 * Turns a tree of CWMenuNode entries into MenuItemData rows: ConvertMenus wraps each top-level
 * group in a submenu, and ConvertItems maps one level through ConvertItem, which recurses into
 * static children. Dynamic submenus defer their conversion to a lambda that asks dynamicProvider
 * for nodes by key. Commands call run with their token. Each level then has its separators tidied,
 * and levels that end up empty are dropped rather than shown as blank submenus.
 */
using System;
using System.Collections.Generic;

/// <summary>
/// Converts CWMenuNode menu trees into MenuItemData rows for the segmented button
/// (commands, separators, static and dynamic submenus).
/// </summary>
public static class CWMenuNodeToItems
{
    /// <summary>Convert top-level menu groups into submenu rows.</summary>
    public static List<MenuItemData> ConvertMenus(List<CWMenuNode> menus,
        Action<string> run, Func<string, List<CWMenuNode>> dynamicProvider)
    {
        List<MenuItemData> rows = new List<MenuItemData>();
        if (menus == null) return rows;
        for (int i = 0; i < menus.Count; i++)
        {
            CWMenuNode group = menus[i];
            if (group == null) continue;
            List<MenuItemData> children = ConvertItems(group.items, run, dynamicProvider);
            // A group whose items all convert to nothing, or reduce to separators only, gets no
            // row.
            if (children.Count == 0) continue;
            rows.Add(MenuItemData.Submenu(group.label, children));
        }
        return rows;
    }

    public static List<MenuItemData> ConvertItems(List<CWMenuNode> items,
        Action<string> run, Func<string, List<CWMenuNode>> dynamicProvider)
    {
        List<MenuItemData> rows = new List<MenuItemData>();
        if (items == null) return rows;
        for (int i = 0; i < items.Count; i++)
        {
            // ConvertItem returns null for nodes that should produce no row, and those are
            // skipped.
            MenuItemData row = ConvertItem(items[i], run, dynamicProvider);
            if (row != null) rows.Add(row);
        }
        TrimEdgeSeparators(rows);
        return rows;
    }

    static MenuItemData ConvertItem(CWMenuNode n, Action<string> run,
        Func<string, List<CWMenuNode>> dynamicProvider)
    {
        if (n == null) return null;
        if (n.separator) return MenuItemData.Separator();

        // The dynamic branch is checked before static children, so a node with a dynamicKey
        // ignores its items. The lambda converts whatever the provider returns for that key each
        // time it runs, and a missing provider yields an empty list.
        if (!string.IsNullOrEmpty(n.dynamicKey))
        {
            string key = n.dynamicKey;
            MenuItemData dyn = MenuItemData.Submenu(n.label,
                () => ConvertItems(dynamicProvider != null ? dynamicProvider(key) : null, run, dynamicProvider));
            dyn.tooltip = n.hint;
            return dyn;
        }

        if (n.items != null && n.items.Count > 0)
        {
            List<MenuItemData> children = ConvertItems(n.items, run, dynamicProvider);
            if (children.Count == 0) return null;
            MenuItemData sub = MenuItemData.Submenu(n.label, children);
            sub.tooltip = n.hint;
            return sub;
        }

        // A node with a non-empty sel produces no row, even if it also has a token.
        if (!string.IsNullOrEmpty(n.sel))
            return null;

        if (string.IsNullOrEmpty(n.token))
            return null;

        string token = n.token;
        // The token is copied into a local so the lambda keeps it. The row is enabled unless the
        // node is marked disabled.
        return MenuItemData.Command(n.label, n.hint, !n.disabled, () =>
        {
            if (run != null) run(token);
        });
    }

    /// <summary>
    /// For example, [sep, sep, cmd, sep] collapses to [sep, cmd, sep] and is then stripped to
    /// [cmd].
    /// </summary>
    static void TrimEdgeSeparators(List<MenuItemData> rows)
    {
        // collapse duplicate separators and strip leading/trailing ones
        for (int i = rows.Count - 1; i > 0; i--)
        {
            if (rows[i].isSeparator && rows[i - 1].isSeparator) rows.RemoveAt(i);
        }
        while (rows.Count > 0 && rows[0].isSeparator) rows.RemoveAt(0);
        while (rows.Count > 0 && rows[rows.Count - 1].isSeparator) rows.RemoveAt(rows.Count - 1);
    }
}
