// Stand-in for the XDPaint package (XDPaint.Examples): the package's example namespace, which a caller imports.
namespace XDPaint.Examples
{
    /// <summary>Keeps the XDPaint.Examples namespace that callers import; the stand-in has no examples.</summary>
    internal static class ExamplesNamespace
    {
    }
}
