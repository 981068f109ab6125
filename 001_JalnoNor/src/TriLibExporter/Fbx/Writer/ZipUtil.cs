using System.IO;
using System.IO.Compression;

namespace TriLibExporter.Fbx.Writer
{
    /// <summary>Zlib compression for binary FBX arrays.</summary>
    public static class ZipUtil
    {
        /// <summary>The rest of <paramref name="input"/> deflated, with the zlib header and Adler-32 trailer.</summary>
        public static byte[] CompressWithZlibHeader(MemoryStream input)
        {
            using (var output = new MemoryStream())
            {
                using (var zlib = new ZLibStream(output, CompressionLevel.Optimal, true))
                {
                    input.CopyTo(zlib);
                }
                return output.ToArray();
            }
        }
    }
}
