using UnityEngine;

/// <summary>
/// Shared plain paint material for the built-in test meshes (quad, box, sphere, rigs): the
/// pipeline's lit shader with a blank white base texture that the paint engine draws into.
/// </summary>
public static class QuadMeshFactory
{
    /// <summary>Side of the base texture that BuildMaterial creates.</summary>
    public const int DefaultTextureSize = 2048;

    /// <summary>
    /// A new material on URP/Lit (Standard when URP is absent) with a new blank base texture on
    /// _BaseMap (or _MainTex). The caller owns both.
    /// </summary>
    public static Material BuildMaterial()
    {
        Shader shader = Shader.Find("Universal Render Pipeline/Lit");
        if (shader == null) shader = Shader.Find("Standard");
        var material = new Material(shader) { name = "PaintMaterial" };
        Texture2D texture = BuildBaseTexture(DefaultTextureSize);
        material.SetTexture(material.HasProperty("_BaseMap") ? "_BaseMap" : "_MainTex", texture);
        if (material.HasProperty("_BaseColor")) material.SetColor("_BaseColor", Color.white);
        return material;
    }

    /// <summary>A size x size opaque white RGBA32 texture with mipmaps, applied and readable.</summary>
    public static Texture2D BuildBaseTexture(int size)
    {
        size = Mathf.Max(1, size);
        var texture = new Texture2D(size, size, TextureFormat.RGBA32, true) { name = "BaseTexture" };
        var pixels = new Color32[size * size];
        var white = new Color32(255, 255, 255, 255);
        for (int i = 0; i < pixels.Length; i++) pixels[i] = white;
        texture.SetPixels32(pixels);
        texture.Apply();
        return texture;
    }
}
