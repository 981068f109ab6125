using UnityEngine;

/// <summary>How a dab is oriented: facing the camera (Screen) or along the surface normal (Normal).</summary>
public enum OrientationMode
{
    Screen = 0,
    Normal = 1
}

/// <summary>
/// The brush's settings: size, opacity, hardness, tip texture, pattern tiling and the normal
/// cut-off values. The brush panels write them, the brush tools and DecalBridge read them for
/// every dab.
/// </summary>
public class DecalSettings : MonoBehaviour
{
    [Tooltip("Brush radius in world units (0.001..1).")]
    public float radius = 0.15f;
    [Tooltip("Stroke opacity 0..1.")]
    public float opacity = 1f;
    [Tooltip("Alpha the painted texels are driven towards; below 1 strokes cut through.")]
    public float targetAlpha = 1f;
    [Tooltip("Edge hardness of the default soft disc 0..1.")]
    public float edgeHardness = 0.5f;
    [Tooltip("Hardness handed to the decal (sharpness of the falloff).")]
    public float hardness = 1f;
    [Tooltip("Dab colour; the tint of the tip texture.")]
    public Color color = Color.white;
    [Tooltip("Dab rotation in degrees.")]
    public float angle;
    [Tooltip("Random rotation added per dab, degrees.")]
    public float rotationJitter;
    [Tooltip("Rotate the dab along the stroke direction.")]
    public bool followStroke;
    [Tooltip("Screen: dab faces the camera. Normal: dab follows the surface normal.")]
    public OrientationMode orientation = OrientationMode.Screen;
    [Tooltip("How far the decal wraps around curved surfaces 0..1.")]
    public float wrapping = 1f;
    [Tooltip("Front-facing normal cut-off (1 = no cut).")]
    public float normalFront = 1f;
    [Tooltip("Back-facing normal cut-off.")]
    public float normalBack;
    [Tooltip("Width of the faded rim of the normal cut-off.")]
    public float normalFade = 0.01f;
    [Tooltip("Decal scale; multiplied with the radius.")]
    public Vector3 scale = Vector3.one;
    [Tooltip("Tip texture (stamp); null paints the soft disc.")]
    public Texture texture;
    [Tooltip("Pattern texture painted through the tip.")]
    public Texture patternTexture;
    [Tooltip("Texture tiled over the decal; null = none.")]
    public Texture tileTexture;
    [Tooltip("Keep the tip texture's own colours instead of tinting its luminance.")]
    public bool preserveTextureColor;
    [Tooltip("Strokes are axis-aligned rectangles instead of round dabs.")]
    public bool rectangular;
    [Tooltip("Tile the pattern in world space instead of stretching it over the dab.")]
    public bool tiling;
    [Tooltip("World size of one pattern tile.")]
    public float tileSize = 0.25f;
    [Tooltip("UV offset of the pattern tiles.")]
    public Vector2 tileOffset = Vector2.zero;
    [Tooltip("Roll a new random tile offset for each fill or stroke.")]
    public bool randomTileOffset;

    /// <summary>Picks a new random tile offset in [0,1)² when randomTileOffset is on; zero otherwise.</summary>
    public void RollTileOffset()
    {
        tileOffset = randomTileOffset ? new Vector2(Random.value, Random.value) : Vector2.zero;
    }
}
