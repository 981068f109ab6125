namespace JalnoNor.Export
{
    /// <summary>What one slot of a packed map holds.</summary>
    public enum PackSource
    {
        /// <summary>The source texture's value (its red byte), or the slot's neutral value.</summary>
        Channel,
        Zero,
        One,
        /// <summary>One minus roughness.</summary>
        Smoothness,
    }

    /// <summary>
    /// One packed RGBA map of a PBR export: what each of its four slots holds and the file-name
    /// suffix it is written with.
    /// </summary>
    public class PbrMapSpec
    {
        public string suffix;
        public PackSource r;
        public PackSource g;
        public PackSource b;
        public PackSource a;

        public PbrMapSpec(string suffix, PackSource r, PackSource g, PackSource b, PackSource a)
        {
            this.suffix = suffix;
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }
    }
}
