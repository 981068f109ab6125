using System;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// The menu that opens from a jar's caret (and from right-click anywhere on
/// the jar, which shares the same action): the same .ref-window-menu panel
/// the Reference Library's view dropdown uses, so it reads as the app's
/// existing "open a little panel at this tool" affordance.
///
/// Its ordering follows the paint: the obvious use of a bottle is to brush
/// with it, and only then does the order turn into understanding it - where
/// it can be found again, what else is close to its colour - then the
/// housekeeping (copy it, put it away).
/// </summary>
public static class JarSwatchMenu
{
    /// <summary>
    /// This is set by the controller that last opened a menu and cleared on its destroy, so it may
    /// be null when no menu has been opened.
    /// </summary>
    public static Action closeAll;

    /// <param name="library">For the library route - may be null (the item
    /// then warns that the library is not available).</param>
    /// <param name="libraryWindow">The window the route opens - null hides the
    /// item rather than pointing at a missing window.</param>
    /// <param name="realPaints">The same, for the catalog route.</param>
    /// <param name="favorites">The same, for the favorites strip.</param>
    public static VisualElement Build(JarSwatch jar, JarSwatchController owner,
                                      PersonalLibrary library,
                                      PersonalLibraryWindowController libraryWindow,
                                      PaintPickerWindowController realPaints,
                                      ColorFavoritesController favorites)
    {
        if (jar == null || owner == null) return null;

        var menu = new VisualElement();
        menu.name = "jar-swatch-menu";
        menu.AddToClassList("ref-window-menu");
        // The menu stays hidden until the caller has added it to the tree and placed it, so it
        // never shows at an unplaced spot.
        menu.style.display = DisplayStyle.None; // shown once it is placed

        menu.Add(Item("Paint With This",
            "Set the brush color to this paint. Same as clicking the glass.",
            () => owner.Apply(jar)));
        menu.Add(Item("Add To Personal Library",
            "Keep this paint outside this project, so it is there in every other one.",
            () => AddToLibrary(jar, owner, library)));
        // Routes whose window is missing are left out, but the library add stays and warns when
        // the library is null.
        if (libraryWindow != null)
            menu.Add(Item("Open Personal Library",
                "Show everything you have kept: paints, colors, textures, brushes and references.",
                () => libraryWindow.SetOpen(true)));
        menu.Add(Separator());
        if (realPaints != null)
            menu.Add(Item("Find Similar Paints",
                "Open Real Paints and rank every bottle by how close it is to this one.",
                () => OpenSimilar(jar, owner, realPaints)));
        if (favorites != null)
            menu.Add(Item("Add To Favorites",
                "Put this color on the favorites strip beside the color circle.",
                () => AddToFavorites(jar, owner, favorites)));
        menu.Add(Separator());

        var copy = Item("Copy Code",
            "Copy this paint's catalog code, ready to paste into an order.",
            () => CopyCode(jar, owner));
        // With no catalog code the item stays in the menu, disabled, and its tooltip names the
        // brand so the gap explains itself.
        if (string.IsNullOrEmpty(jar.code))
        {
            copy.SetEnabled(false);
            copy.tooltip = jar.brand + " sells this paint by name, not by a catalog number - "
                         + "there is no code to copy. Use Copy Hex, or the name on the label.";
        }
        menu.Add(copy);

        menu.Add(Item("Copy Hex", "Copy this paint's color as a hex value.",
            () => CopyHex(jar, owner)));
        menu.Add(Separator());
        menu.Add(Item("Put Away", "Take this jar off the shelf. Alt+click the glass does the same.",
            () => owner.Remove(jar)));
        return menu;
    }

    // ----- actions ---------------------------------------------------------

    static void AddToLibrary(JarSwatch jar, JarSwatchController owner,
                             PersonalLibrary library)
    {
        if (library == null)
        {
            owner.Warn("The Personal Library is not available in this build.");
            return;
        }
        // The library is loaded before adding so the new paint joins the kept set rather than a
        // blank one.
        library.EnsureLoaded();
        library.AddRealPaint(jar.brand, jar.line, jar.code, jar.paintName,
                             jar.hex, jar.color);
    }

    /// <summary>
    /// Open Real Paints for this paint. Applying the jar first keeps the
    /// window's own "Selected" sort honest.
    /// </summary>
    static void OpenSimilar(JarSwatch jar, JarSwatchController owner,
                            PaintPickerWindowController realPaints)
    {
        // Applying first makes the brush colour this paint's before the window opens on it.
        owner.Apply(jar);
        realPaints.SetOpen(true);
    }

    static void AddToFavorites(JarSwatch jar, JarSwatchController owner,
                               ColorFavoritesController favorites)
    {
        // AddCurrent stores the brush colour, so bring that across first -
        // otherwise the favorite would keep whatever the brush last was.
        owner.Apply(jar);
        favorites.AddCurrent();
        owner.Say("Added " + jar.DisplayName() + " to your favorites");
    }

    static void CopyCode(JarSwatch jar, JarSwatchController owner)
    {
        // Brand + code, the way it reads on the label.
        string text = (jar.brand + " " + jar.code).Trim();
        GUIUtility.systemCopyBuffer = text;
        owner.Say("Copied " + text);
    }

    static void CopyHex(JarSwatch jar, JarSwatchController owner)
    {
        // Prefer the source's own written value (the catalog) over the
        // recomputed one, which can round differently.
        string hex = !string.IsNullOrEmpty(jar.hex)
            ? jar.hex
            : LibraryItem.ColorToHex(jar.color);
        GUIUtility.systemCopyBuffer = hex;
        owner.Say("Copied " + hex);
    }

    // ----- element builders ------------------------------------------------

    static Button Item(string text, string tooltip, Action action)
    {
        var btn = new Button();
        btn.text = text;
        btn.tooltip = tooltip;
        btn.AddToClassList("ref-window-menu-item");
        // The menu closes before the action runs, so actions that remove the jar or open windows
        // start with no menu showing.
        btn.clicked += () =>
        {
            CloseAll();
            if (action != null) action();
        };
        return btn;
    }

    static VisualElement Separator()
    {
        var sep = new VisualElement();
        sep.AddToClassList("ref-window-menu-sep");
        // Separators ignore picking so clicks on the gaps fall through rather than being
        // swallowed.
        sep.pickingMode = PickingMode.Ignore;
        return sep;
    }

    static void CloseAll()
    {
        if (closeAll != null) closeAll();
    }
}
