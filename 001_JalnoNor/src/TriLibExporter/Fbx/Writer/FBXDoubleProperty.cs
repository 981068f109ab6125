using System.IO;

namespace TriLibExporter.Fbx.Writer
{
    /// <summary>A double property ('D'; 'd' arrays).</summary>
    public class FBXDoubleProperty : IFBXProperty
    {
        public readonly double Value;

        public FBXDoubleProperty(double value)
        {
            Value = value;
        }

        public void Write(BinaryWriter binaryWriter, bool inArray)
        {
            // Inside an array the 'D' code is left out, and only the value's eight little-endian
            // bytes are written.
            if (!inArray)
            {
                binaryWriter.Write((byte)'D');
            }
            binaryWriter.Write(Value);
        }
    }
}
