namespace JalnoNor.Export
{
    /// <summary>What the Export button writes; <see cref="ExportTargetCatalog"/> describes each.</summary>
    public enum ExportTarget
    {
        CompositePng = 0,
        Pbr = 1,
        RobloxPbr = 2,
        PrintGlb = 3
    }
}
