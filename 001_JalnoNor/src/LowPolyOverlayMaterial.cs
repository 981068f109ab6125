using UnityEngine;
using UnityEngine.Rendering;

/// <summary>
/// Unlit, alpha-blended, unshadowed materials for the low-poly and retopology overlays; optionally
/// drawn on top of the model regardless of depth.
/// </summary>
public static class LowPolyOverlayMaterial
{
    /// <summary>A new overlay material; alwaysOnTop turns off the depth test and draws after the scene.</summary>
    public static Material Create(string name, Color color, bool alwaysOnTop)
    {
        Shader shader = Shader.Find("Sprites/Default");
        if (shader == null) shader = Shader.Find("Unlit/Color");
        var material = new Material(shader) { name = name };
        material.SetInt("_ZWrite", 0);
        material.SetInt("_Cull", (int)CullMode.Off);
        material.SetInt("_ZTest", (int)(alwaysOnTop ? CompareFunction.Always : CompareFunction.LessEqual));
        material.renderQueue = alwaysOnTop ? (int)RenderQueue.Overlay : (int)RenderQueue.Transparent;
        SetColor(material, color);
        return material;
    }

    /// <summary>Sets the tint on both the built-in and URP colour properties.</summary>
    public static void SetColor(Material material, Color color)
    {
        if (material == null) return;
        material.SetColor("_Color", color);
        if (material.HasProperty("_BaseColor")) material.SetColor("_BaseColor", color);
    }
}
