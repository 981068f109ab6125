namespace TriLibExporter
{
    /// <summary>
    /// Anything that carries the export context it belongs to (the context itself, errors raised while exporting).
    /// </summary>
    public interface IAssetWriterContext
    {
        /// <summary>The export context.</summary>
        AssetWriterContext Context { get; }
    }
}
