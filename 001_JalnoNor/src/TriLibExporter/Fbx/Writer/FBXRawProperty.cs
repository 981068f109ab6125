using System.IO;

namespace TriLibExporter.Fbx.Writer
{
    /// <summary>A raw binary property ('R', length-prefixed bytes), e.g. an embedded image.</summary>
    public class FBXRawProperty : IFBXProperty
    {
        public readonly byte[] Data;

        public FBXRawProperty(byte[] data)
        {
            Data = data ?? new byte[0];
        }

        public void Write(BinaryWriter binaryWriter, bool inArray)
        {
            binaryWriter.Write((byte)'R');
            binaryWriter.Write(Data.Length);
            binaryWriter.Write(Data);
        }
    }
}
