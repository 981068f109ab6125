using System;
using System.IO;

namespace TriLibExporter.Fbx.Writer
{
    /// <summary>
    /// Represents an array to be exported.
    /// </summary>
    public class FBXArray
    {
        /// <summary>
        /// Element count, not byte count; byte sizes are derived from it and the element type.
        /// </summary>
        private int _length;
        private FBXNode _node;
        private Type _type;

        /// <summary>
        /// Constructs a new FBXArray.
        /// </summary>
        /// <param name="length">The array length.</param>
        /// <param name="type">The array type.</param>
        /// <param name="node">The required node.</param>
        public FBXArray(int length, Type type, FBXNode node)
        {
            _length = length;
            _type = type;
            _node = node;
        }

        /// <summary>
        /// Gets the FBXArray byte data length.
        /// </summary>
        public int ByteDataLength
        {
            get
            {
                // When SetupCompression has filled CompressedData, the stored payload is the zlib
                // output, so its length replaces the raw size.
                if (_node.CompressedData != null)
                {
                    return _node.CompressedData.Length;
                }

                return DataLength;
            }
        }

        /// <summary>
        /// Gets the FBXArray byte length.
        /// </summary>
        public int ByteLength => 1 + 12 + ByteDataLength;

        /// <summary>
        /// Gets the FBXArray data length.
        /// </summary>
        public int DataLength
        {
            get
            {
                var length = 0;
                // Only int, long, float and double are supported; any other element type throws
                // here and in WriteProperties.
                if (_type == typeof(int))
                {
                    length += (4 * _length);
                }
                else if (_type == typeof(long))
                {
                    length += (8 * _length);
                }
                else if (_type == typeof(float))
                {
                    length += (4 * _length);
                }
                else if (_type == typeof(double))
                {
                    length += (8 * _length);
                }
                else
                {
                    throw new Exception();
                }

                return length;
            }
        }

        /// <summary>
        /// Writes the array byte data to a BinaryWriter.
        /// </summary>
        /// <param name="binaryWriter">The BinaryWriter to paste bytes on.</param>
        /// <param name="inArray">Is this array inside another array?.</param>
        public void Write(BinaryWriter binaryWriter, bool inArray = false)
        {
            // Nested arrays cannot be written this way and are rejected.
            if (inArray)
            {
                throw new Exception();
            }

            if (_type == typeof(int))
            {
                // BinaryWriter writes a char as UTF-8, so an ASCII code like 'i' takes exactly one
                // byte, which the 1 in ByteLength depends on.
                binaryWriter.Write('i');
            }
            else if (_type == typeof(long))
            {
                binaryWriter.Write('l');
            }
            else if (_type == typeof(float))
            {
                binaryWriter.Write('f');
            }
            else if (_type == typeof(double))
            {
                binaryWriter.Write('d');
            }
            binaryWriter.Write(_length);
            // Encoding flag: 1 means the payload that follows is zlib data, 0 means raw elements.
            binaryWriter.Write(_node.CompressedData != null ? 1 : 0);
            // Must match the bytes WriteProperties emits next, otherwise readers lose their place
            // in the stream.
            binaryWriter.Write(ByteDataLength);
            WriteProperties(binaryWriter);
        }

        /// <summary>
        /// Writes the node properties to a BinaryWriter.
        /// </summary>
        /// <param name="binaryWriter">The BinaryWriter to paste bytes on.</param>
        /// <param name="forceRaw">Should we force write the raw node.</param>
        public void WriteProperties(BinaryWriter binaryWriter, bool forceRaw = false)
        {
            // forceRaw lets SetupCompression get the uncompressed bytes even once CompressedData
            // is set. The non-short-circuit | still gives the plain boolean result.
            if (_node.CompressedData == null | forceRaw)
            {
                foreach (var property in _node.Properties)
                {
                    // Every element must be the property class that matches the array type, or the
                    // byte count from DataLength would be wrong.
                    if (_type == typeof(int) && !(property is FBXIntProperty))
                    {
                        throw new Exception();
                    }
                    if (_type == typeof(long) && !(property is FBXLongProperty))
                    {
                        throw new Exception();
                    }
                    if (_type == typeof(float) && !(property is FBXFloatProperty))
                    {
                        throw new Exception();
                    }
                    if (_type == typeof(double) && !(property is FBXDoubleProperty))
                    {
                        throw new Exception();
                    }
                    // true writes the value without its own type code, because the array header
                    // already carries it.
                    property.Write(binaryWriter, true);
                }
            }
            else
            {
                binaryWriter.Write(_node.CompressedData);
            }
        }
    }
}
