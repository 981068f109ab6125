using System.Collections.Generic;

/// <summary>
/// One node of the application menu tree: a command (label + token), a static submenu (items),
/// a submenu built when it opens (dynamicKey), a separator, or a native text-editing action
/// (sel) that only an OS menu bar performs.
/// </summary>
public class CWMenuNode
{
    public string label;
    /// <summary>Tooltip; for commands with a shortcut it names the keys.</summary>
    public string hint;
    public List<CWMenuNode> items;
    /// <summary>Command run through <see cref="CWMenuBarController.RunToken"/>.</summary>
    public string token;
    /// <summary>Key handed to <see cref="CWMenuBarController.BuildDynamicSubmenu"/> each time the submenu opens.</summary>
    public string dynamicKey;
    /// <summary>Selector of a standard OS action (cut:, copy:, paste:); the in-window menu shows no row for it.</summary>
    public string sel;
    public bool separator;
    public bool disabled;

    public static CWMenuNode Command(string label, string token, string hint = null, bool disabled = false)
    {
        return new CWMenuNode { label = label, token = token, hint = hint, disabled = disabled };
    }

    public static CWMenuNode Submenu(string label, params CWMenuNode[] items)
    {
        return new CWMenuNode { label = label, items = new List<CWMenuNode>(items) };
    }

    public static CWMenuNode Dynamic(string label, string key)
    {
        return new CWMenuNode { label = label, dynamicKey = key };
    }

    public static CWMenuNode Native(string label, string sel, string hint = null)
    {
        return new CWMenuNode { label = label, sel = sel, hint = hint };
    }

    public static CWMenuNode Separator()
    {
        return new CWMenuNode { separator = true };
    }
}
