using System.Collections.Generic;
using System.IO;
using TriLibExporter.Mappers;
using TriLibExporter.Objects;
using UnityEngine;
using Object = UnityEngine.Object;

namespace TriLibExporter.Fbx.Writer
{
    public class FBXNode
    {
        public FBXArray Array;

        /// <summary>
        /// Stores the Node children.
        /// </summary>
        public LinkedList<FBXNode> Children;

        public byte[] CompressedData;

        public string Name;

        /// <summary>
        /// Stores the Node properties.
        /// </summary>
        public LinkedList<IFBXProperty> Properties;

        private readonly FBXFileWriter _writer;
        private int _childCount;
        private int _ident;
        private int _propertyCount;
        /// <summary>
        /// Constructs a new FBXNode.
        /// </summary>
        /// <param name="writer">The node FBXWriter.</param>
        public FBXNode(FBXFileWriter writer)
        {
            _writer = writer;
            _childCount = 0;
            _ident = 0;
            _propertyCount = 0;
            // Children and Properties lists exist only in binary mode; in text mode they stay
            // null, and callers must allow for that.
            if (_writer.IsBinary)
            {
                Children = new LinkedList<FBXNode>();
                Properties = new LinkedList<IFBXProperty>();
            }
        }

        /// <summary>
        /// Gets this node child count.
        /// </summary>
        public int ChildCount => _childCount;

        /// <summary>
        /// Gets the node identation.
        /// </summary>
        public int Ident => _ident;

        /// <summary>
        /// Writes a node ArrayNode.
        /// </summary>
        /// <returns>A child node.</returns>
        public FBXNode ArrayNode()
        {
            // In binary mode the array data sits on this node itself; text output needs a child
            // node named "a".
            return _writer.IsBinary ? this : Node("a");
        }

        public FBXNode ArrayProperty<T>(int length) where T : struct
        {
            _writer.WriteArray(length, this, typeof(T));
            // The array counts as a single property of the node, whatever its length.
            _propertyCount++;
            return this;
        }

        /// <summary>
        /// Closes a node in binary mode.
        /// </summary>
        public FBXNode Close()
        {
            // The discarded out value is not needed here; only the closing of this node's children
            // matters.
            _writer.CloseExistingChildren(_childCount, _ident, out _);
            return this;
        }

        /// <summary>
        /// Writes a node Comment in text mode.
        /// </summary>
        /// <param name="comment">The Comment</param>
        public FBXNode Comment(string comment)
        {
            // The post-increment leaves _childCount one higher, so WriteComment gets the new
            // count.
            _writer.WriteNodeHeader(_childCount++, _ident);
            _writer.WriteComment(_childCount, comment);
            return this;
        }

        public void EmbeddedProperty(TriLibExporter.Objects.Texture texture)
        {
            var data = ExporterMaterialMapper.GetPNGData(texture);
            _writer.WriteEmbeddedProperty(data, this);
        }

        /// <summary>
        /// Closes an empty node in text mode.
        /// </summary>
        public FBXNode Empty()
        {
            if (!_writer.IsBinary)
            {
                _writer.WriteChildrenStart();
                _writer.WriteChildrenEnd();
            }

            return this;
        }

        public FBXNode IEE754Property(float value)
        {
            if (_writer.IsBinary)
            {
                Property(value);
            }
            else
            {
                // Text output stores the float's raw IEEE 754 bits as an int, so the value comes
                // back exactly. For example, 1.0f is written as 1065353216.
                var propertyAsInt = System.BitConverter.ToInt32(System.BitConverter.GetBytes(value), 0);
                Property(propertyAsInt);
            }

            return this;
        }

        /// <summary>
        /// Writes a property literal to the writer.
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public FBXNode LiteralProperty(string value)
        {
            // Each property gets a header from the running count before its value, so the first
            // property can be told apart from the ones after it.
            _writer.WritePropertyHeader(_propertyCount++);
            _writer.WriteLiteralProperty(value, this);
            return this;
        }

        /// <summary>
        /// Writes a new node to the writer.
        /// </summary>
        /// <param name="name">The node name.</param>
        /// <returns></returns>
        public FBXNode Node(string name)
        {
            FBXNode node = new FBXNode(_writer);
            // The header uses the count before it is incremented, which lets the writer tell a
            // node's first child from its later ones.
            _writer.WriteNodeHeader(_childCount++, _ident);
            _writer.WriteNode(name, this, node);
            // Set after WriteNode, so anything WriteNode does with the new node sees indentation
            // 0. Children are one level deeper than their parent.
            node._ident = _ident + 1;
            return node;
        }

        /// <summary>
        /// Adds a boolean property to this node.
        /// </summary>
        /// <param name="value">Property value.</param>
        public FBXNode Property(bool value)
        {
            _writer.WritePropertyHeader(_propertyCount++);
            _writer.WriteProperty(value, this);
            return this;
        }

        /// <summary>
        /// Adds an int property to this node.
        /// </summary>
        /// <param name="value">Property value.</param>
        public FBXNode Property(int value)
        {
            _writer.WritePropertyHeader(_propertyCount++);
            _writer.WriteProperty(value, this);
            return this;
        }

        /// <summary>
        /// Adds a string property to this node.
        /// </summary>
        /// <param name="value">Property value.</param>
        public FBXNode Property(string value)
        {
            _writer.WritePropertyHeader(_propertyCount++);
            _writer.WriteProperty(value, this);
            return this;
        }

        /// <summary>
        /// Adds a long property to this node.
        /// </summary>
        /// <param name="value">Property value.</param>
        public FBXNode Property(long value)
        {
            _writer.WritePropertyHeader(_propertyCount++);
            _writer.WriteProperty(value, this);
            return this;
        }

        /// <summary>
        /// Adds a double property to this node.
        /// </summary>
        /// <param name="value">Property value.</param>
        public FBXNode Property(double value)
        {
            _writer.WritePropertyHeader(_propertyCount++);
            _writer.WriteProperty(value, this);
            return this;
        }

        /// <summary>
        /// Adds a float property to this node.
        /// </summary>
        /// <param name="value">Property value.</param>
        public FBXNode Property(float value)
        {
            _writer.WritePropertyHeader(_propertyCount++);
            _writer.WriteProperty(value, this);
            return this;
        }

        /// <summary>
        /// This must run before output is written, because ByteDataLength and the encoding flag
        /// read CompressedData.
        /// </summary>
        public void SetupCompression(AssetWriterContext context)
        {
            if (!context.Options.CompressData)
            {
                return;
            }
            // Only binary output with an array gets compressed; the whole subtree is walked either
            // way.
            if (_writer.IsBinary && Array != null)
            {
                var memoryStream = new MemoryStream();
                var binaryWriter = new BinaryWriter(memoryStream);
                // forceRaw makes sure the raw elements are the input to compression, not any old
                // compressed data.
                Array.WriteProperties(binaryWriter, true);
                binaryWriter.Flush();
                memoryStream.Seek(0, SeekOrigin.Begin);
                CompressedData = ZipUtil.CompressWithZlibHeader(memoryStream);
                memoryStream.Close();
            }
            // The null-conditional covers text mode, where Children is null; a null compared with
            // > 0 is false.
            if (Children?.Count > 0)
            {
                foreach (var child in Children)
                {
                    child.SetupCompression(context);
                }
            }
        }

        public override string ToString()
        {
            return Name ?? "No-Name";
        }

    }

    /// <summary>
    /// Extensions for the FBXNode.
    /// </summary>
    public static class FBXNodeExtensions
    {
        /// <summary>
        /// Adds a ColorRGB propertie to a certain node.
        /// </summary>
        /// <param name="node">The target FBX node.</param>
        /// <param name="value">The property value.</param>
        public static FBXNode ColorRGBProperty(this FBXNode node, Color value)
        {
            // Writes six properties, as in a Properties70 entry: a name, an empty type string, the
            // "A" flag, then r, g and b as doubles. Alpha is dropped.
            return node.Property("Color").Property("").Property("A").Property((double)value.r).Property((double)value.g).Property((double)value.b);
        }
        /// <summary>
        /// Adds a Vector propertie to a certain node.
        /// </summary>
        /// <param name="node">The target FBX node.</param>
        /// <param name="value">The property value.</param>
        public static FBXNode VectorProperty(this FBXNode node, Color value)
        {
            // This takes a Color but writes its r, g and b as the X, Y and Z of a "Vector" entry.
            return node.Property("Vector").Property("").Property("A").Property((double)value.r).Property((double)value.g).Property((double)value.b);
        }

        /// <summary>
        /// A node can save a property as a Matrix, given that it has 16 components
        /// </summary>
        public static void MatrixProperty(this FBXNode node, Matrix4x4 matrix)
        {
            // Matrix4x4's single-index accessor is column-major, so this writes column by column,
            // with the translation in elements 12 to 14.
            node.Property((double)matrix[0]);
            node.Property((double)matrix[1]);
            node.Property((double)matrix[2]);
            node.Property((double)matrix[3]);
            node.Property((double)matrix[4]);
            node.Property((double)matrix[5]);
            node.Property((double)matrix[6]);
            node.Property((double)matrix[7]);
            node.Property((double)matrix[8]);
            node.Property((double)matrix[9]);
            node.Property((double)matrix[10]);
            node.Property((double)matrix[11]);
            node.Property((double)matrix[12]);
            node.Property((double)matrix[13]);
            node.Property((double)matrix[14]);
            node.Property((double)matrix[15]);
        }

    }
}
