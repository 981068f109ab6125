/*
 * Holds one long and writes its eight little-endian bytes, preceded by the type code 'L' unless
 * inArray marks it as an array element.
 */
using System.IO;

namespace TriLibExporter.Fbx.Writer
{
    /// <summary>A long property ('L'; 'l' arrays).</summary>
    public class FBXLongProperty : IFBXProperty
    {
        public readonly long Value;

        public FBXLongProperty(long value)
        {
            Value = value;
        }

        public void Write(BinaryWriter binaryWriter, bool inArray)
        {
            if (!inArray)
            {
                binaryWriter.Write((byte)'L');
            }
            binaryWriter.Write(Value);
        }
    }
}
