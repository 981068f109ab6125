using System;

namespace TriLibExporter
{
    /// <summary>
    /// An export error together with the context it happened in.
    /// </summary>
    public interface IContextualizedError
    {
        /// <summary>The context data the error was raised with.</summary>
        object GetContext();

        /// <summary>The exception that caused the error.</summary>
        Exception GetInnerException();
    }
}
