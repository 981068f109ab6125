/*
 * Creates white materials and attaches color textures for imported models, using whichever lit
 * shader the running pipeline provides.
 */
using UnityEngine;

public static class ImportedMaterialFactory
{
    public static Shader FindImportShader()
    {
        // Falls back from URP Lit to Standard to Diffuse, and returns null if none of the three is
        // found.
        var shader = Shader.Find("Universal Render Pipeline/Lit");
        if (shader == null)
            shader = Shader.Find("Standard");
        if (shader == null)
            shader = Shader.Find("Diffuse");
        return shader;
    }

    public static Material CreateWhite(string materialName)
    {
        var material = new Material(FindImportShader());
        material.name = string.IsNullOrEmpty(materialName) ? "Default" : materialName;
        material.color = Color.white;
        // material.color writes _Color, but URP Lit reads _BaseColor, so both are set.
        if (material.HasProperty("_BaseColor"))
            material.SetColor("_BaseColor", Color.white);
        return material;
    }

    public static void ApplyColorTexture(Material material, Texture texture)
    {
        if (material == null || texture == null)
            return;

        material.mainTexture = texture;
        // mainTexture writes _MainTex, while URP Lit samples _BaseMap.
        if (material.HasProperty("_BaseMap"))
            material.SetTexture("_BaseMap", texture);
    }
}
