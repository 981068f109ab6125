namespace TriLibExporter.Objects
{
    /// <summary>The material slots the exporter knows, whatever shader the source material used.</summary>
    public enum GenericMaterialProperty
    {
        DiffuseColor,
        DiffuseMap,
        NormalMap,
        Metallic,
        MetallicMap,
        Glossiness,
        GlossinessMap,
        OcclusionMap,
        EmissionColor,
        EmissionMap,
        DisplacementMap
    }
}
