namespace JalnoNor.Export
{
    /// <summary>How exported texture files are suffixed; the values are stored in the preferences.</summary>
    public enum NamingConvention
    {
        /// <summary>name_albedo (Unity style).</summary>
        Albedo = 0,
        /// <summary>name_BaseColor (Unreal, Substance).</summary>
        BaseColor = 1,
        /// <summary>name_diffuse (Blender, older engines).</summary>
        Diffuse = 2
    }
}
