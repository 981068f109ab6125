using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// A jar off the shelf, still open, sitting on the canvas.
///
/// The shelf in the top strip is a catalog: small, full of types, one of
/// each. Putting a bottle on the canvas is a different intent - this is what
/// it was, and you want the rest from the shop. The jar is that paint made
/// real enough to pick up and park: drag it by the lid, set the brush from
/// the glass, keep a bunch of them on the table while you paint.
///
/// A second instance of a paint already on the table does not spawn a
/// duplicate. It flashes the one that is there.
/// </summary>
public class JarSwatchController : MonoBehaviour
{
    public PaintEngine paintEngine;
    public StatusBarController statusBar;
    public PaintUseLog useLog;

    // The menu's second line. Over in the library the bottle is gone and
    // only what was made from it stays, so going from the jar to its
    // ingredients is one click instead of an eyedropper hunt across the art.
    // Assigned by the scene hookup stage.
    public PersonalLibrary personalLibrary;
    public PersonalLibraryWindowController libraryWindow;

    // And from the jar to the catalog it came from. The jar knows its brand
    // and code and the menu opens the Real Paints window.
    public PaintPickerWindowController realPaints;

    // And back again: a paint without a home circle still has a jar on the
    // bench that already wears its name - so the menu gets the one route that
    // was missing. Assigned by the scene hookup stage.
    public ColorFavoritesController colorFavorites;

    public const int MaxJars = 40;

    private VisualElement overlay;   // #viewport-overlay
    private VisualElement appRoot;   // #app - parent for the open menu

    // Everything on the table, exposed as a writable list.
    public List<JarSwatch> jars = new List<JarSwatch>();

    public int JarCount => jars.Count;

    // Spawn staircase in pixels, for jars that do not already carry a position.
    // Each jar after the first is nudged by this much so a handful of them
    // overlap rather than lining up.
    public const float SpawnLeft = 24f;
    public const float SpawnTop = 24f;
    public const float SpawnStep = 20f;
    public const int SpawnWrap = 8;

    private int spawnIndex;

    // The jar whose menu is showing, or null.
    private VisualElement openMenu;
    private JarSwatch openMenuJar;

    public void Initialize(UIDocument doc, PaintEngine engine)
    {
        paintEngine = engine;
        if (doc == null || doc.rootVisualElement == null) return;

        overlay = doc.rootVisualElement.Q("viewport-overlay");
        appRoot = doc.rootVisualElement.Q(null, "app") ?? doc.rootVisualElement;

        if (overlay != null)
            overlay.RegisterCallback<GeometryChangedEvent>(OnOverlayGeometry);
    }

    // The window can be resized after a jar has been parked. Keep each jar's
    // fraction of the free area and recompute pixels from it - without
    // this, jars drift off the visible area.
    void OnOverlayGeometry(GeometryChangedEvent evt)
    {
        Vector2 size = OverlaySize();
        if (size.x < 1f || size.y < 1f) return;
        foreach (var jar in jars)
            ApplyNormPosition(jar, size);
    }

    void ApplyNormPosition(JarSwatch jar, Vector2 size)
    {
        if (jar == null || jar.element == null) return;
        // Fractions are clamped and scaled by the free span (overlay minus jar size), so 1.0 puts
        // the jar's far edge at the overlay edge. With an 800 px overlay and a 56 px jar, normX
        // 0.5 gives left 372.
        jar.element.style.left = Mathf.Clamp01(jar.normX) * Mathf.Max(0f, size.x - JarWidth());
        jar.element.style.top = Mathf.Clamp01(jar.normY) * Mathf.Max(0f, size.y - JarHeight());
    }

    // ----- public API ------------------------------------------------------

    /// <summary>
    /// Put a jar of this paint on the shelf.
    /// Null only when the shelf is full - a second click is not an error,
    /// the jar you still have is the same paint.
    /// </summary>
    public JarSwatch Spawn(PaintEntry entry)
    {
        if (entry == null) return null;
        return SpawnJar(JarSwatch.FromEntry(entry));
    }

    /// <summary>
    /// For callers that have the strings but not a PaintEntry.
    /// </summary>
    public JarSwatch SpawnFromStrings(string brand, string line, string code,
                                      string paintName, string hex, Color color)
    {
        return SpawnJar(new JarSwatch
        {
            brand = brand ?? "",
            line = line ?? "",
            code = code ?? "",
            paintName = paintName ?? "",
            hex = hex ?? "",
            color = new Color(color.r, color.g, color.b, 1f)
        });
    }

    JarSwatch SpawnJar(JarSwatch jar)
    {
        if (jar == null) return null;

        // Duplicates are matched by display name alone, so two paints that print the same name
        // share one jar. A duplicate returns the jar already there and flashes it; no second
        // element is built.
        var existing = Find(jar.DisplayName());
        if (existing != null)
        {
            Flash(existing);
            Say(existing.DisplayName() + " is already on the bench");
            return existing;
        }

        // The cap is checked after the duplicate test, so a paint already on the bench is still
        // found and flashed on a full shelf; null is returned only for a new paint.
        if (jars.Count >= MaxJars)
        {
            Say("That is " + MaxJars + " jars - put one away before opening another");
            return null;
        }

        Vector2 spawn = NextSpawnPoint();
        return Place(jar, spawn.x, spawn.y, true);
    }

    /// <summary>
    /// Put a jar back where it was left last time. Same paint, same place, so
    /// the shelf a project opens to is the one it closed with.
    /// normX/normY are fractions of the free area, so a different
    /// window size still lands the jar on the open space.
    /// </summary>
    public JarSwatch AddRestored(string brand, string line, string code,
                                 string paintName, string hex, Color color,
                                 float normX, float normY)
    {
        // Restored jars skip the duplicate check and read the cap silently, so a saved bench loads
        // exactly as stored with no status messages.
        if (jars.Count >= MaxJars) return null;

        var jar = new JarSwatch
        {
            brand = brand,
            line = line,
            code = code,
            paintName = paintName,
            hex = hex,
            color = color,
            normX = Mathf.Clamp01(normX),
            normY = Mathf.Clamp01(normY)
        };

        Vector2 size = OverlaySize();
        float left = jar.normX * Mathf.Max(0f, size.x - JarWidth());
        float top = jar.normY * Mathf.Max(0f, size.y - JarHeight());

        var placed = Place(jar, left, top, false);
        // Advancing the staircase past restored jars keeps the next spawned jar from landing on
        // the first restored slot's offset.
        if (placed != null)
            spawnIndex++;
        return placed; // null if the overlay is not built yet
    }

    JarSwatch Place(JarSwatch jar, float left, float top, bool announce)
    {
        if (jar == null || overlay == null) return null;

        var el = JarSwatchArt.Build(jar);
        if (el == null) return null;

        el.style.left = left;
        el.style.top = top;

        // Same drag machinery as every floating window: grip the lid, the
        // jar follows with clamping.
        FloatingWindowDrag.Attach(el, jar.lid);
        // After release, refresh of the pixel position, because clamping in
        // FloatingWindowDrag is done on every move and can already have
        // overridden the old value.
        var dragged = jar;
        // The lambda captures a local copy, so each handler always syncs the jar it was built for.
        jar.lid.RegisterCallback<PointerUpEvent>(_ => SyncOne(dragged));
        jar.lid.RegisterCallback<PointerCaptureOutEvent>(_ => SyncOne(dragged));
        // Grabbing the lid also shuts the open menu so it doesn't hover
        // over a jar you are done with.
        jar.lid.RegisterCallback<PointerDownEvent>(_ => CloseMenu());

        // The jar's big hit surface is the glass around the fill: a left
        // click sets the brush, Alt+click puts the jar away.
        var glass = jar.fill != null ? jar.fill.parent : null;
        if (glass != null)
        {
            glass.RegisterCallback<PointerDownEvent>(evt =>
            {
                // Only the primary button acts here; the right button falls through to the
                // element's handler, which opens the menu.
                if (evt.button != 0) return;
                if (evt.altKey) Remove(jar);
                else Apply(jar);
                // Stopping propagation keeps a glass click from also reaching the jar element's
                // own PointerDown handler.
                evt.StopPropagation();
            });
        }

        // The menu opens from either launcher: the caret button, or a
        // right-click anywhere on the jar.
        if (jar.caret != null)
        {
            var caretBtn = jar.caret as UnityEngine.UIElements.Button;
            if (caretBtn != null)
                caretBtn.clicked += () => ToggleMenu(jar);
        }
        el.RegisterCallback<PointerDownEvent>(evt =>
        {
            if (evt.button != 1) return;
            ToggleMenu(jar);
            evt.StopPropagation();
        });

        // Adding to the list before SetNormFromPixels lets JarWidth and JarHeight measure existing
        // jars. The new element has no layout yet, so until one is measured the fallback size is
        // used.
        jars.Add(jar);
        overlay.Add(el);
        // The fractions come from the requested pixels, so when a jar is spawned before the
        // overlay has a size it keeps its default fractions until the first sync.
        SetNormFromPixels(jar, left, top);
        if (announce)
            Say("Opened " + jar.DisplayName());
        return jar;
    }

    /// <summary>
    /// Load this paint into the brush - exactly what clicking a bottle in the
    /// Real Paints window does.
    /// </summary>
    public void Apply(JarSwatch jar)
    {
        if (jar == null || paintEngine == null) return;
        // The brush always gets an opaque colour, whatever alpha the jar carries.
        Color rgb = jar.color; rgb.a = 1f;
        paintEngine.SetBrushColorFromTool(rgb);
        if (useLog != null) useLog.Note(jar.brand, jar.line, jar.code,
                                        jar.paintName, jar.hex, rgb);
        Say(jar.DisplayName());
    }

    public void Remove(JarSwatch jar)
    {
        if (jar == null) return;
        // The menu is closed first so it never stays attached to a jar that is no longer in the
        // tree.
        if (openMenuJar == jar) CloseMenu();
        if (jar.element != null) jar.element.RemoveFromHierarchy();
        jars.Remove(jar);
        Say("Put away " + jar.DisplayName());
    }

    public void ClearAll()
    {
        CloseMenu();
        foreach (var jar in jars)
            if (jar.element != null) jar.element.RemoveFromHierarchy();
        jars.Clear();
        // Resetting the index restarts the staircase at the top-left slot for the next spawn.
        spawnIndex = 0;
    }

    /// <summary>
    /// A paint that is already on the bench, matched by its display name.
    /// </summary>
    public JarSwatch Find(string displayName)
    {
        if (string.IsNullOrEmpty(displayName)) return null;
        foreach (var jar in jars)
            if (jar.DisplayName() == displayName) return jar;
        return null;
    }

    /// <summary>
    /// Push each jar's current pixel position back into its normalised fields.
    /// </summary>
    public void SyncPositions()
    {
        foreach (var jar in jars)
            SyncOne(jar);
    }

    public void SyncOne(JarSwatch jar)
    {
        if (jar == null || jar.element == null) return;
        // Before the first layout Unity reports NaN, and SetNormFromPixels
        // would then poison the jar's norm with it - keep the last good
        // fraction instead.
        float left = jar.element.layout.x, top = jar.element.layout.y;
        if (float.IsNaN(left) || float.IsNaN(top)) return;
        SetNormFromPixels(jar, left, top);
    }

    void SetNormFromPixels(JarSwatch jar, float left, float top)
    {
        if (jar == null) return;
        Vector2 size = OverlaySize();
        // No real size yet: keep the last good fractions instead of dividing
        // by zero.
        if (size.x < 1f || size.y < 1f) return;
        // The divisor is held at 1 or more, so a jar wider than the overlay gives a finite
        // fraction. Example: left 200 in an 800 px overlay with a 56 px jar gives 200 / 744, about
        // 0.27.
        jar.normX = Mathf.Clamp01(left / Mathf.Max(1f, size.x - JarWidth()));
        jar.normY = Mathf.Clamp01(top / Mathf.Max(1f, size.y - JarHeight()));
    }

    // ----- internals -------------------------------------------------------

    Vector2 NextSpawnPoint()
    {
        // Eight jars step down a column, then the next column starts one jar width plus 10 px to
        // the right. Index 9 is column 1, row 1: left 24 + 66 + 7 = 97 and top 24 + 20 = 44 with a
        // 56 px jar.
        int col = spawnIndex % SpawnWrap;
        int row = spawnIndex / SpawnWrap;
        spawnIndex++;

        float jarW = JarWidth();
        float left = SpawnLeft + row * (jarW + 10f) + col * 7f;
        float top = SpawnTop + col * SpawnStep;

        // Keep every jar on the table.
        Vector2 size = OverlaySize();
        // Clamping is skipped while the overlay has no size, so early spawns keep their unclamped
        // staircase position.
        if (size.x > 1f) left = Mathf.Clamp(left, 0f, Mathf.Max(0f, size.x - jarW));
        if (size.y > 1f) top = Mathf.Clamp(top, 0f, Mathf.Max(0f, size.y - JarHeight()));
        return new Vector2(left, top);
    }

    Vector2 OverlaySize()
    {
        if (overlay == null) return Vector2.zero;
        var r = overlay.contentRect;
        if (float.IsNaN(r.width) || float.IsNaN(r.height)) return Vector2.zero;
        return new Vector2(r.width, r.height);
    }

    float JarWidth()
    {
        // The size is read from the first laid-out jar, so every jar is assumed to be the same
        // size.
        foreach (var jar in jars)
            if (jar.element != null)
            {
                float w = jar.element.layout.width;
                if (!float.IsNaN(w) && w > 1f) return w;
            }
        return 56f; // .jar-swatch-width before the first layout pass
    }

    float JarHeight()
    {
        foreach (var jar in jars)
            if (jar.element != null)
            {
                float h = jar.element.layout.height;
                if (!float.IsNaN(h) && h > 1f) return h;
            }
        return 86f; // .jar-swatch-height
    }

    void Flash(JarSwatch jar)
    {
        if (jar == null || jar.element == null) return;
        var el = jar.element;
        el.AddToClassList("jar-swatch-flash");
        // The flash class is removed after 260 ms, so repeated flashes only re-add a class already
        // present.
        el.schedule.Execute(() => el.RemoveFromClassList("jar-swatch-flash"))
            .ExecuteLater(260);
    }

    /// <summary>
    /// Open the menu for this jar. Toggling the same jar again closes it;
    /// opening a different jar's menu closes the previous one.
    /// </summary>
    public void ToggleMenu(JarSwatch jar)
    {
        if (jar == null) return;
        bool wasOpenForThis = openMenuJar == jar;
        // Every open menu is closed before building, so at most one menu exists at a time.
        CloseMenu();
        if (wasOpenForThis) return;

        var menu = JarSwatchMenu.Build(jar, this, personalLibrary, libraryWindow, realPaints, colorFavorites);
        // The menu is built before the element check; if the jar has no element the built menu is
        // simply dropped.
        if (menu == null || jar.element == null) return;

        var host = appRoot ?? jar.element.parent;
        if (host == null) return;

        // Added to #app, outside the canvas stacking context so both the toolbar
        // and the floating windows above the viewport can sit on top of it.
        host.Add(menu);
        // Shown now that it is in the tree.
        menu.style.display = DisplayStyle.Flex;
        RefWindowMenuPlacer.Detach(menu, jar.element,
                                   jar.caret != null ? (VisualElement)jar.caret : jar.lid);
        menu.BringToFront();

        openMenu = menu;
        openMenuJar = jar;

        // The static hook points at this controller so any menu item can close the menu it sits
        // in.
        JarSwatchMenu.closeAll = CloseMenu;
    }

    public void CloseMenu()
    {
        if (openMenu != null) openMenu.RemoveFromHierarchy();
        openMenu = null;
        openMenuJar = null;
    }

    void OnDestroy()
    {
        // Only clear the delegate if it is still ours.
        if (JarSwatchMenu.closeAll == (Action)CloseMenu) JarSwatchMenu.closeAll = null;
    }

    public void Say(string message)
    {
        if (statusBar != null) statusBar.SetStatus(message);
    }

    public void Warn(string message)
    {
        if (statusBar != null) statusBar.SetWarning(message);
    }
}
