using System.IO;

namespace TriLibExporter.Fbx.Writer
{
    /// <summary>A boolean property ('C', one byte: 'T'/'Y' or 'F'/0 by convention, 1 or 0 here).</summary>
    public class FBXBoolProperty : IFBXProperty
    {
        public readonly bool Value;

        public FBXBoolProperty(bool value)
        {
            Value = value;
        }

        public void Write(BinaryWriter binaryWriter, bool inArray)
        {
            if (!inArray)
            {
                binaryWriter.Write((byte)'C');
            }
            binaryWriter.Write((byte)(Value ? 1 : 0));
        }
    }
}
