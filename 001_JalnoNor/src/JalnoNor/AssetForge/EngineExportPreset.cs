namespace JalnoNor.AssetForge
{
    /// <summary>
    /// Per-engine export conventions: the file suffix of each cube face and the largest
    /// sky face the engine takes.
    /// </summary>
    public static class EngineExportPreset
    {
        private static readonly string[] RobloxSuffixes =
            { "SkyboxUp", "SkyboxDn", "SkyboxFt", "SkyboxBk", "SkyboxLf", "SkyboxRt" };
        private static readonly string[] AxisSuffixes = { "PY", "NY", "NZ", "PZ", "NX", "PX" };

        /// <summary>
        /// The six face suffixes in <see cref="CubeFace"/> order. Polytoria takes the Roblox
        /// names; Unity takes the axis names (PY = +Y ... NX = -X). A fresh array each call.
        /// </summary>
        public static string[] CubeFaceSuffixes(TargetEngine engine)
        {
            string[] src = engine == TargetEngine.Unity ? AxisSuffixes : RobloxSuffixes;
            return (string[])src.Clone();
        }

        /// <summary>The largest square sky face, in pixels, the engine accepts.</summary>
        public static int MaxSkyboxFaceResolution(TargetEngine engine)
        {
            switch (engine)
            {
                case TargetEngine.Unity: return 2048;
                default: return 1024;
            }
        }
    }
}
