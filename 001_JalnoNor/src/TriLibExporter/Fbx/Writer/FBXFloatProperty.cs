/*
 * Holds one float and writes its four little-endian bytes, preceded by the type code 'F' unless
 * inArray marks it as an array element.
 */
using System.IO;

namespace TriLibExporter.Fbx.Writer
{
    /// <summary>A float property ('F'; 'f' arrays).</summary>
    public class FBXFloatProperty : IFBXProperty
    {
        public readonly float Value;

        public FBXFloatProperty(float value)
        {
            Value = value;
        }

        public void Write(BinaryWriter binaryWriter, bool inArray)
        {
            if (!inArray)
            {
                binaryWriter.Write((byte)'F');
            }
            binaryWriter.Write(Value);
        }
    }
}
