/*
 * Fills a UI Toolkit grid with one tile per window in the controller's list. Initialize looks up
 * the grid and empty-label elements by name and must run before Rebuild draws anything. Rebuild
 * throws away and recreates every tile, so it has to run again after the window list changes.
 */
using UnityEngine;
using UnityEngine.UIElements;

public class RefsLibraryPanel : MonoBehaviour
{
    public ReferenceImageController controller;
    public UIThemeController theme;

    VisualElement grid;
    Label emptyLabel;

    public void Initialize(UIDocument doc)
    {
        if (doc == null) return;
        // The true argument lets the search also find a theme on an inactive object.
        if (theme == null) theme = FindObjectOfType<UIThemeController>(true);
        var root = doc.rootVisualElement;
        grid = root.Q<VisualElement>("refs-library");
        emptyLabel = root.Q<Label>("refs-empty");
        Rebuild();
    }

    public void Rebuild()
    {
        if (grid == null) return;
        grid.Clear();
        int count = controller != null ? controller.windows.Count : 0;
        // The empty label also shows when there is no controller, because count is then 0.
        if (emptyLabel != null) emptyLabel.style.display = count == 0 ? DisplayStyle.Flex : DisplayStyle.None;
        if (controller == null) return;

        foreach (var w in controller.windows)
        {
            if (w == null) continue;
            var captured = w;
            var tile = new VisualElement();
            tile.AddToClassList("lib-tile");
            if (w.titleLabel != null) tile.tooltip = w.titleLabel.text;
            if (w.texture != null) tile.style.backgroundImage = new StyleBackground(w.texture);
            bool shown = !w.hidden;
            if (shown) tile.AddToClassList("lib-tile-active");
            if (theme != null) theme.SetAccentBorder(tile, shown);

            tile.RegisterCallback<ClickEvent>(evt => controller.ShowWindow(captured));

            var remove = new Button();
            remove.text = "x";
            remove.AddToClassList("lib-tile-remove");
            // Stopping propagation keeps this click from reaching the tile, whose handler would
            // otherwise show the window being closed.
            remove.RegisterCallback<ClickEvent>(evt => { evt.StopPropagation(); controller.CloseWindow(captured); });
            tile.Add(remove);

            grid.Add(tile);
        }
    }
}
