namespace TriLibExporter
{
    /// <summary>
    /// An action queued to run on the main thread (see <see cref="Objects.Dispatcher"/>).
    /// </summary>
    public interface IContextualizedAction
    {
        /// <summary>The context the action belongs to, or null.</summary>
        AssetWriterContext GetContext();

        /// <summary>Runs the action.</summary>
        void Invoke();
    }
}
