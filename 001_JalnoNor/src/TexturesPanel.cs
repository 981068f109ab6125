using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// The Textures tab: a grid of the texture library's images; clicking one makes it the brush
/// texture. The selected tile carries the "texture-tile-selected" class.
/// </summary>
public class TexturesPanel : MonoBehaviour
{
    public UIDocument uiDocument;
    public TextureLibraryManager textureLibrary;
    [Tooltip("Name of the element the tiles go into.")]
    public string gridName = "textures-grid";
    public float tileSize = 56f;

    void Start()
    {
        RefreshAndSelect(textureLibrary != null ? textureLibrary.selectedIndex : -1);
    }

    /// <summary>Rebuilds the grid from the library and selects <paramref name="index"/> (-1 selects nothing).</summary>
    public void RefreshAndSelect(int index)
    {
        if (textureLibrary == null) return;
        if (index >= 0 && index < textureLibrary.textures.Count) textureLibrary.SelectTexture(index);
        VisualElement grid = uiDocument != null && uiDocument.rootVisualElement != null ? uiDocument.rootVisualElement.Q(gridName) : null;
        if (grid == null) return;
        grid.Clear();
        for (int i = 0; i < textureLibrary.textures.Count; i++)
        {
            int captured = i;
            Texture2D tex = textureLibrary.textures[i];
            var tile = new Image();
            tile.image = tex;
            tile.scaleMode = ScaleMode.ScaleToFit;
            tile.tooltip = tex != null ? tex.name : "";
            tile.style.width = tileSize;
            tile.style.height = tileSize;
            tile.AddToClassList("texture-tile");
            if (i == textureLibrary.selectedIndex) tile.AddToClassList("texture-tile-selected");
            tile.RegisterCallback<ClickEvent>(evt => RefreshAndSelect(captured));
            grid.Add(tile);
        }
    }
}
