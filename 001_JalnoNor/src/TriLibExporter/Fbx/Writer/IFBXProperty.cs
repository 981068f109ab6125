using System.IO;

namespace TriLibExporter.Fbx.Writer
{
    /// <summary>One property value of a binary FBX node.</summary>
    public interface IFBXProperty
    {
        /// <summary>
        /// Writes the value, preceded by its one-byte type code unless it is an element of an array
        /// (whose header carries the type).
        /// </summary>
        void Write(BinaryWriter binaryWriter, bool inArray);
    }
}
