using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace TriLibExporter.Fbx.Writer
{
    /// <summary>
    /// The FBX 7.3 file an <see cref="FBXNode"/> tree is written into. Text (ASCII) output is written
    /// as the nodes are added; binary output keeps the tree and writes it in <see cref="Finish"/>,
    /// since every binary node starts with the offset of its end.
    /// </summary>
    public class FBXFileWriter
    {
        public const int Version = 7300;

        static readonly byte[] FooterId = { 0xfa, 0xbc, 0xab, 0x09, 0xd0, 0xc8, 0xd4, 0x66, 0xb1, 0x76, 0xfb, 0x83, 0x1c, 0xf7, 0x26, 0x7e };
        static readonly byte[] FooterMagic = { 0xf8, 0x5a, 0x8c, 0x6a, 0xde, 0xf5, 0xd9, 0x7e, 0xec, 0xe9, 0x0c, 0xe3, 0x75, 0x8f, 0x29, 0x0b };

        readonly Stream _stream;
        readonly StreamWriter _text;

        public FBXFileWriter(Stream stream, bool binary)
        {
            _stream = stream;
            IsBinary = binary;
            if (!binary)
            {
                _text = new StreamWriter(stream, new UTF8Encoding(false), 65536, true);
                _text.Write("; FBX 7.3.0 project file\n; ----------------------------------------------------\n");
            }
            Root = new FBXNode(this) { Name = "" };
        }

        /// <summary>True for binary output, false for text.</summary>
        public bool IsBinary { get; }

        /// <summary>The document node; its children are the file's top-level nodes.</summary>
        public FBXNode Root { get; }

        public void WriteNodeHeader(int childCount, int ident)
        {
            if (IsBinary) return;
            // The first child of a node opens its block; the document node has none.
            if (childCount == 0 && ident > 0) _text.Write(" {");
            _text.Write('\n');
            Tabs(ident);
        }

        public void WriteNode(string name, FBXNode parent, FBXNode node)
        {
            node.Name = name;
            if (IsBinary) parent.Children.AddLast(node);
            else _text.Write(name + ":");
        }

        public void CloseExistingChildren(int childCount, int ident, out bool closed)
        {
            closed = !IsBinary && childCount > 0 && ident > 0;
            if (!closed) return;
            _text.Write('\n');
            Tabs(ident - 1);
            _text.Write('}');
        }

        public void WriteChildrenStart()
        {
            if (!IsBinary) _text.Write(" {");
        }

        public void WriteChildrenEnd()
        {
            if (!IsBinary) _text.Write(" }");
        }

        public void WriteComment(int childCount, string comment)
        {
            if (!IsBinary) _text.Write("; " + comment);
        }

        public void WritePropertyHeader(int propertyCount)
        {
            if (!IsBinary) _text.Write(propertyCount == 0 ? " " : ",");
        }

        public void WriteArray(int length, FBXNode node, Type type)
        {
            if (IsBinary) node.Array = new FBXArray(length, type, node);
            else _text.Write(" *" + length.ToString(CultureInfo.InvariantCulture));
        }

        public void WriteProperty(bool value, FBXNode node) => Add(node, new FBXBoolProperty(value), value ? "1" : "0");

        public void WriteProperty(int value, FBXNode node) => Add(node, new FBXIntProperty(value), value.ToString(CultureInfo.InvariantCulture));

        public void WriteProperty(long value, FBXNode node) => Add(node, new FBXLongProperty(value), value.ToString(CultureInfo.InvariantCulture));

        public void WriteProperty(float value, FBXNode node) => Add(node, new FBXFloatProperty(value), value.ToString("R", CultureInfo.InvariantCulture));

        public void WriteProperty(double value, FBXNode node) => Add(node, new FBXDoubleProperty(value), value.ToString("R", CultureInfo.InvariantCulture));

        public void WriteProperty(string value, FBXNode node) => Add(node, new FBXStringProperty(value), "\"" + (value ?? "").Replace("\"", "&quot;") + "\"");

        /// <summary>An unquoted text value such as "T"; binary files store T/Y and F/N as a boolean.</summary>
        public void WriteLiteralProperty(string value, FBXNode node)
        {
            bool flag = value == "T" || value == "Y";
            IFBXProperty binary = flag || value == "F" || value == "N" ? new FBXBoolProperty(flag) : new FBXStringProperty(value);
            Add(node, binary, value);
        }

        /// <summary>Embedded file data: a raw property in binary, base64 text in ASCII.</summary>
        public void WriteEmbeddedProperty(byte[] data, FBXNode node) => Add(node, new FBXRawProperty(data), " \"" + Convert.ToBase64String(data) + "\"");

        /// <summary>Ends the file: writes the binary tree with its footer, or flushes the text.</summary>
        public void Finish()
        {
            if (!IsBinary)
            {
                _text.Write('\n');
                _text.Flush();
                return;
            }
            using (var memory = new MemoryStream())
            using (var writer = new BinaryWriter(memory, Encoding.UTF8, true))
            {
                writer.Write(Encoding.ASCII.GetBytes("Kaydara FBX Binary  \0"));
                writer.Write((byte)0x1a);
                writer.Write((byte)0);
                writer.Write((uint)Version);
                foreach (var node in Root.Children)
                {
                    WriteBinaryNode(writer, node);
                }
                writer.Write(new byte[13]);
                writer.Write(FooterId);
                int padding = 16 - (int)(memory.Position % 16);
                writer.Write(new byte[padding]);
                writer.Write(0u);
                writer.Write((uint)Version);
                writer.Write(new byte[120]);
                writer.Write(FooterMagic);
                writer.Flush();
                memory.Position = 0;
                memory.CopyTo(_stream);
            }
            _stream.Flush();
        }

        /// <summary>
        /// A node record: end offset, property count, property bytes, name, properties, then the
        /// children closed by a 13-byte null record (also written for a node with no properties).
        /// </summary>
        static void WriteBinaryNode(BinaryWriter writer, FBXNode node)
        {
            var stream = writer.BaseStream;
            long start = stream.Position;
            int propertyCount = node.Array != null ? 1 : node.Properties.Count;
            writer.Write(0u);
            writer.Write((uint)propertyCount);
            writer.Write(0u);
            byte[] name = Encoding.ASCII.GetBytes(node.Name ?? "");
            writer.Write((byte)name.Length);
            writer.Write(name);
            long propertiesStart = stream.Position;
            if (node.Array != null)
            {
                node.Array.Write(writer);
            }
            else
            {
                foreach (var property in node.Properties)
                {
                    property.Write(writer, false);
                }
            }
            long propertiesEnd = stream.Position;
            if (node.Children.Count > 0 || propertyCount == 0)
            {
                foreach (var child in node.Children)
                {
                    WriteBinaryNode(writer, child);
                }
                writer.Write(new byte[13]);
            }
            long end = stream.Position;
            stream.Position = start;
            writer.Write((uint)end);
            stream.Position = start + 8;
            writer.Write((uint)(propertiesEnd - propertiesStart));
            stream.Position = end;
        }

        void Add(FBXNode node, IFBXProperty binary, string text)
        {
            if (IsBinary) node.Properties.AddLast(binary);
            else _text.Write(text);
        }

        void Tabs(int count)
        {
            for (int i = 0; i < count; i++) _text.Write('\t');
        }
    }
}
