/*
 * Holds one int and writes its four little-endian bytes, preceded by the type code 'I' unless
 * inArray marks it as an array element.
 */
using System.IO;

namespace TriLibExporter.Fbx.Writer
{
    /// <summary>An int property ('I'; 'i' arrays).</summary>
    public class FBXIntProperty : IFBXProperty
    {
        public readonly int Value;

        public FBXIntProperty(int value)
        {
            Value = value;
        }

        public void Write(BinaryWriter binaryWriter, bool inArray)
        {
            if (!inArray)
            {
                binaryWriter.Write((byte)'I');
            }
            binaryWriter.Write(Value);
        }
    }
}
