/*
 * Encodes the string to UTF-8 once, a null as zero bytes, then writes 'S', a four-byte length and
 * the bytes, whether or not inArray is set.
 */
using System.IO;
using System.Text;

namespace TriLibExporter.Fbx.Writer
{
    /// <summary>A string property ('S', length-prefixed UTF-8, no terminator).</summary>
    public class FBXStringProperty : IFBXProperty
    {
        public readonly byte[] Bytes;

        public FBXStringProperty(string value)
        {
            Bytes = Encoding.UTF8.GetBytes(value ?? "");
        }

        public void Write(BinaryWriter binaryWriter, bool inArray)
        {
            binaryWriter.Write((byte)'S');
            binaryWriter.Write(Bytes.Length);
            binaryWriter.Write(Bytes);
        }
    }
}
