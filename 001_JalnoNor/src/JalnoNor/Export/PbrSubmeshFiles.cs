namespace JalnoNor.Export
{
    /// <summary>
    /// The file names (with extension, no folder) a PBR export writes for one submesh, per role;
    /// null for a role the set has no file of. The OBJ material library links them.
    /// </summary>
    public class PbrSubmeshFiles
    {
        public string baseColor;
        public string normal;
        public string metallic;
        public string roughness;
        public string occlusion;
        public string height;
    }
}
