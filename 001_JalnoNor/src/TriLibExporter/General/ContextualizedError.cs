using System;

namespace TriLibExporter.General
{
    /// <summary>
    /// Contextualized exception class.
    /// </summary>
    /// <typeparam name="T">The context type.</typeparam>
    public class ContextualizedError<T> : Exception, IContextualizedError, IAssetWriterContext
    {
        private string _innerStackTrace;

        /// <summary>
        /// The error context data.
        /// </summary>
        public readonly T ErrorContext;

        /// <summary>
        /// Initializes a new instance of the <see cref="ContextualizedError{T}"/> class.
        /// </summary>
        /// <param name="innerException">The inner exception.</param>
        /// <param name="errorContext">The error context.</param>
        public ContextualizedError(Exception innerException, T errorContext) : base("A contextualized error has occurred.", innerException)
        {
            // Keeps the inner exception's stack trace, so StackTrace reports where the inner
            // exception was thrown rather than where this wrapper was created.
            _innerStackTrace = innerException?.StackTrace ?? Environment.StackTrace;
            ErrorContext = errorContext;
        }

        public object GetContext() => ErrorContext;

        public Exception GetInnerException() => InnerException;

        /// <summary>
        /// Returns the stack captured in the constructor instead of the throw-site trace of this
        /// exception.
        /// </summary>
        public override string StackTrace => _innerStackTrace;

        public AssetWriterContext Context { get; set; }
    }
}
