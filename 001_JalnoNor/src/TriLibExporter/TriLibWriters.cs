using System.Linq;
using TriLibExporter.Fbx.Writer;

namespace TriLibExporter
{
    /// <summary>
    /// Represents the TriLib Writers API.
    /// </summary>
    public static class TriLibWriters
    {
        /// <summary>
        /// Gets a Writer suitable for a certain extension.
        /// </summary>
        /// <param name="extension">The Writer extension.</param>
        /// <returns></returns>
        public static WriterBase GetWriterForExtension(string extension)
        {
            // Only extensions listed by FBXWriter are recognised; the match is exact and
            // case-sensitive, so a caller must pass the extension in that same form.
            if (FBXWriter.Extensions.Contains(extension))
            {
                return new FBXWriter();
            }

            // Callers must handle null, which means no writer supports the extension.
            return null;
        }
    }
}
