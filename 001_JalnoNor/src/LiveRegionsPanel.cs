/*
 * Shows the saved live regions from the store as a grid of clickable thumbnail tiles. Initialize
 * finds the grid and empty-state label by name, subscribes Rebuild to the store's OnChanged, and
 * OnDestroy unsubscribes. Rebuild recreates every tile. Each tile draws its region polygon through
 * generateVisualContent. A click reopens the region in the region fill tool, while Alt-click or
 * the x button removes it from the store.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

public class LiveRegionsPanel : MonoBehaviour
{
    public LiveRegionsStore store;
    public RegionFillController regionFill;
    public ToolsPanel toolsPanel;
    public UIThemeController theme;

    private VisualElement grid;
    private Label emptyLabel;

    public void Initialize(UIDocument doc)
    {
        // With no document nothing is looked up or subscribed, so Rebuild returns at once because
        // grid stays null.
        if (doc == null) return;
        if (theme == null) theme = FindObjectOfType<UIThemeController>(true);
        var root = doc.rootVisualElement;
        grid = root.Q<VisualElement>("live-regions-library");
        emptyLabel = root.Q<Label>("live-regions-empty");

        if (store != null)
            store.OnChanged += Rebuild;

        Rebuild();
    }

    private void OnDestroy()
    {
        if (store != null)
            store.OnChanged -= Rebuild;
    }

    /// <summary>
    /// The grid is cleared first, so repeated calls replace tiles rather than adding to them. The
    /// empty label is shown when the store is missing or holds no items.
    /// </summary>
    public void Rebuild()
    {
        if (grid == null) return;
        grid.Clear();

        int n = store != null ? store.Count : 0;
        if (emptyLabel != null)
            emptyLabel.style.display = n == 0 ? DisplayStyle.Flex : DisplayStyle.None;

        if (store == null) return;

        foreach (LiveRegionData d in store.items)
        {
            if (d == null) continue;
            LiveRegionData captured = d;

            var tile = new VisualElement();
            tile.AddToClassList("lib-tile");
            tile.tooltip = d.name + " - click to re-open";
            // Overlay regions show their image as the tile background; DrawThumb then draws only
            // the outline over it.
            if (d.fillType == LiveRegionData.FillType.Overlay && d.overlayImage != null)
                tile.style.backgroundImage = new StyleBackground(d.overlayImage);

            var glyph = new VisualElement();
            glyph.pickingMode = PickingMode.Ignore;
            glyph.style.position = Position.Absolute;
            glyph.style.left = 0; glyph.style.top = 0;
            glyph.style.right = 0; glyph.style.bottom = 0;
            // The drawing callback captures this item, so each tile renders its own polygon
            // whenever the element is repainted.
            glyph.generateVisualContent += ctx => DrawThumb(ctx, captured);
            tile.Add(glyph);

            var nameLabel = new Label(d.name);
            nameLabel.pickingMode = PickingMode.Ignore;
            nameLabel.style.position = Position.Absolute;
            nameLabel.style.left = 2;
            nameLabel.style.right = 2;
            nameLabel.style.bottom = 1;
            nameLabel.style.fontSize = 8;
            nameLabel.style.unityTextAlign = TextAnchor.LowerCenter;
            nameLabel.style.color = new Color(1f, 1f, 1f, 0.9f);
            tile.Add(nameLabel);

            tile.RegisterCallback<ClickEvent>(evt =>
            {
                if (evt.altKey)
                {
                    if (store != null) store.Remove(captured);
                }
                else
                {
                    Restore(captured);
                }
            });

            var remove = new Button();
            remove.text = "x";
            remove.AddToClassList("lib-tile-remove");
            remove.RegisterCallback<ClickEvent>(evt =>
            {
                // Stops the click from reaching the tile's own handler, which would otherwise also
                // restore the region being removed.
                evt.StopPropagation();
                if (store != null) store.Remove(captured);
            });
            tile.Add(remove);

            grid.Add(tile);
        }
    }

    /// <summary>
    /// The region fill tool is selected before the clone is handed to it.
    /// </summary>
    private void Restore(LiveRegionData d)
    {
        if (toolsPanel != null)
            toolsPanel.SelectRegionFill();
        if (regionFill != null)
            regionFill.RestoreLiveRegion(d.Clone());
    }

    /// <summary>
    /// Fits the polygon's bounding box inside the content rect with a 4 px margin, using one scale
    /// for both axes and centring the leftover space. Example: points spanning 200 × 100 in a 64 ×
    /// 64 tile give 56 × 56 available and scale min(0.28, 0.56) = 0.28. The shape is then drawn 56
    /// × 28, with offY = 4 + 14 to centre it vertically. Fewer than three points or a rect under 4
    /// px draws nothing.
    /// </summary>
    private void DrawThumb(MeshGenerationContext ctx, LiveRegionData d)
    {
        if (d == null || d.points == null || d.points.Count < 3) return;
        Rect r = ctx.visualElement.contentRect;
        if (r.width < 4f || r.height < 4f) return;

        float minX = 1e9f, minY = 1e9f, maxX = -1e9f, maxY = -1e9f;
        for (int i = 0; i < d.points.Count; i++)
        {
            minX = Mathf.Min(minX, d.points[i].x);
            maxX = Mathf.Max(maxX, d.points[i].x);
            minY = Mathf.Min(minY, d.points[i].y);
            maxY = Mathf.Max(maxY, d.points[i].y);
        }
        // Zero-width or zero-height extents are clamped to avoid dividing by zero when scaling.
        float w = Mathf.Max(0.001f, maxX - minX);
        float h = Mathf.Max(0.001f, maxY - minY);
        float pad = 4f;
        float avW = r.width - pad * 2f;
        float avH = r.height - pad * 2f;
        float scale = Mathf.Min(avW / w, avH / h);
        float offX = r.x + pad + (avW - w * scale) * 0.5f;
        float offY = r.y + pad + (avH - h * scale) * 0.5f;

        var painter = ctx.painter2D;

        if (!(d.fillType == LiveRegionData.FillType.Overlay && d.overlayImage != null))
        {
            // Gradient regions are shown by the colour halfway between their two stops, and alpha
            // is forced to 0.85 for every fill.
            Color c = d.fillType == LiveRegionData.FillType.Gradient
                ? Color.Lerp(d.gradStart, d.gradEnd, 0.5f)
                : d.solidColor;
            c.a = 0.85f;
            painter.fillColor = c;

            painter.BeginPath();
            painter.MoveTo(MapPt(d.points[0], minX, maxY, scale, offX, offY));
            for (int i = 1; i < d.points.Count; i++)
                painter.LineTo(MapPt(d.points[i], minX, maxY, scale, offX, offY));
            painter.ClosePath();
            painter.Fill();
        }

        // The outline is always drawn, including over overlay images.
        painter.strokeColor = new Color(1f, 1f, 1f, 0.6f);
        painter.lineWidth = 1f;
        painter.BeginPath();
        painter.MoveTo(MapPt(d.points[0], minX, maxY, scale, offX, offY));
        for (int i = 1; i < d.points.Count; i++)
            painter.LineTo(MapPt(d.points[i], minX, maxY, scale, offX, offY));
        painter.ClosePath();
        painter.Stroke();
    }

    /// <summary>
    /// Flips y through maxY - q.y, so larger region y values are drawn higher in the y-down tile.
    /// </summary>
    private static Vector2 MapPt(Vector2 q, float minX, float maxY, float sc, float offX, float offY)
    {
        return new Vector2(offX + (q.x - minX) * sc, offY + (maxY - q.y) * sc);
    }
}
