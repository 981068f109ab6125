// Stand-in part of TriLib's model loader: reads binary FBX 7.x files (node records, zlib arrays) into a ModelData:
// Models with Lcl Translation/Rotation/Scaling, Mesh geometries (polygons fan-triangulated, normals, the first UV
// set, per-polygon materials), Materials with their diffuse texture's file name or embedded Video content, and the
// Connections between them. FBX's right-handed space is mirrored on X into Unity's (winding flipped).
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using UnityEngine;

namespace TriLibCore
{
    /// <summary>Reads a binary FBX file into a <see cref="ModelData"/>; text FBX files are refused.</summary>
    internal static class FbxReader
    {
        /// <summary>One node record: its name, its properties (numbers as long/double, strings, byte[], arrays as double[]) and its children.</summary>
        private sealed class Node
        {
            public string Name;
            public readonly List<object> Props = new List<object>();
            public readonly List<Node> Children = new List<Node>();

            public Node this[string name] => Children.Find(c => c.Name == name);
        }

        public static ModelData Read(string path)
        {
            byte[] bytes = File.ReadAllBytes(path);
            string head = Encoding.ASCII.GetString(bytes, 0, Math.Min(bytes.Length, 1024));
            if (!head.StartsWith("Kaydara FBX Binary", StringComparison.Ordinal))
            {
                // Text FBX files are refused here with an exception, unlike TriLib, which reads
                // both the text and the binary form.
                throw new InvalidDataException(head.Contains("FBXHeaderExtension") || head.StartsWith("; FBX", StringComparison.Ordinal)
                    ? "This FBX file is in the text (ASCII) form, which this build does not read; save it as binary FBX."
                    : "This is not an FBX file.");
            }
            Node root = new Node();
            try
            {
                BinaryReader reader = new BinaryReader(new MemoryStream(bytes));
                reader.BaseStream.Position = 23;
                bool wide = reader.ReadUInt32() >= 7500;
                for (Node node = ReadNode(reader, wide); node != null; node = ReadNode(reader, wide))
                {
                    root.Children.Add(node);
                }
            }
            catch (EndOfStreamException)
            {
                throw Truncated();
            }
            return Build(root);
        }

        private static Exception Truncated() => new InvalidDataException("The FBX file is cut short: it ends inside its data.");

        /// <summary>The next record, or null at a null record that ends a list of children.</summary>
        private static Node ReadNode(BinaryReader r, bool wide)
        {
            long end = wide ? (long)r.ReadUInt64() : r.ReadUInt32();
            long count = wide ? (long)r.ReadUInt64() : r.ReadUInt32();
            r.BaseStream.Position += wide ? 8 : 4;
            Node node = new Node { Name = Encoding.ASCII.GetString(Bytes(r, r.ReadByte())) };
            if (end == 0)
            {
                return null;
            }
            if (end > r.BaseStream.Length)
            {
                throw Truncated();
            }
            for (long i = 0; i < count; i++)
            {
                node.Props.Add(ReadProperty(r));
            }
            while (r.BaseStream.Position < end)
            {
                Node child = ReadNode(r, wide);
                if (child == null)
                {
                    break;
                }
                node.Children.Add(child);
            }
            r.BaseStream.Position = end;
            return node;
        }

        private static object ReadProperty(BinaryReader r)
        {
            char type = (char)r.ReadByte();
            switch (type)
            {
                case 'Y': return (long)r.ReadInt16();
                case 'C': return (long)r.ReadByte();
                case 'I': return (long)r.ReadInt32();
                case 'L': return r.ReadInt64();
                case 'F': return (double)r.ReadSingle();
                case 'D': return r.ReadDouble();
                case 'S': return Encoding.UTF8.GetString(Bytes(r, r.ReadInt32()));
                case 'R': return Bytes(r, r.ReadInt32());
                case 'i':
                case 'l':
                case 'f':
                case 'd':
                case 'b':
                    return ReadArray(r, type);
                default:
                    throw new InvalidDataException("The FBX file holds a property of unknown type '" + type + "'.");
            }
        }

        private static byte[] Bytes(BinaryReader r, int count)
        {
            if (count < 0 || r.BaseStream.Position + count > r.BaseStream.Length)
            {
                throw Truncated();
            }
            return r.ReadBytes(count);
        }

        /// <summary>An array property (raw or zlib-compressed) as doubles.</summary>
        private static double[] ReadArray(BinaryReader r, char type)
        {
            int count = r.ReadInt32();
            int encoding = r.ReadInt32();
            byte[] data = Bytes(r, r.ReadInt32());
            if (encoding == 1)
            {
                using (ZLibStream zlib = new ZLibStream(new MemoryStream(data), CompressionMode.Decompress))
                using (MemoryStream raw = new MemoryStream())
                {
                    zlib.CopyTo(raw);
                    data = raw.ToArray();
                }
            }
            int size = type == 'd' || type == 'l' ? 8 : type == 'b' ? 1 : 4;
            if (data.Length < (long)count * size)
            {
                throw Truncated();
            }
            double[] values = new double[count];
            for (int i = 0; i < count; i++)
            {
                values[i] = type == 'f' ? BitConverter.ToSingle(data, i * 4) : type == 'd' ? BitConverter.ToDouble(data, i * 8)
                    : type == 'i' ? BitConverter.ToInt32(data, i * 4) : type == 'l' ? BitConverter.ToInt64(data, i * 8) : data[i];
            }
            return values;
        }

        /// <summary>The Model tree with each Model's geometry and materials, following the Connections.</summary>
        private static ModelData Build(Node root)
        {
            Node objects = root["Objects"];
            if (objects == null)
            {
                throw new InvalidDataException("The FBX file holds no objects.");
            }
            Dictionary<long, Node> byId = new Dictionary<long, Node>();
            foreach (Node o in objects.Children)
            {
                if (o.Props.Count > 0 && o.Props[0] is long id)
                {
                    byId[id] = o;
                }
            }
            Dictionary<long, List<(Node Child, string Property)>> linked = new Dictionary<long, List<(Node, string)>>();
            Dictionary<long, long> parentModel = new Dictionary<long, long>();
            foreach (Node c in root["Connections"]?.Children ?? new List<Node>())
            {
                if (c.Props.Count < 3 || !(c.Props[1] is long child) || !(c.Props[2] is long parent) || !byId.TryGetValue(child, out Node o))
                {
                    continue;
                }
                if (!linked.TryGetValue(parent, out List<(Node, string)> list))
                {
                    linked[parent] = list = new List<(Node, string)>();
                }
                list.Add((o, c.Props.Count > 3 ? c.Props[3] as string : null));
                if (o.Name == "Model" && byId.TryGetValue(parent, out Node p) && p.Name == "Model")
                {
                    parentModel[child] = parent;
                }
            }
            List<(Node Child, string Property)> Linked(Node o) => linked.TryGetValue((long)o.Props[0], out List<(Node, string)> list) ? list : new List<(Node, string)>();

            ModelData data = new ModelData();
            Dictionary<long, ModelNode> nodes = new Dictionary<long, ModelNode>();
            Dictionary<Node, ModelMaterial> materials = new Dictionary<Node, ModelMaterial>();
            Dictionary<Node, (ModelMesh Mesh, List<int> Slots)> meshes = new Dictionary<Node, (ModelMesh, List<int>)>();
            foreach (Node o in objects.Children)
            {
                if (o.Name != "Model" || o.Props.Count == 0 || !(o.Props[0] is long id))
                {
                    continue;
                }
                ModelNode node = nodes[id] = ModelNodeOf(o);
                List<ModelMaterial> slots = new List<ModelMaterial>();
                Node geometry = null;
                foreach ((Node Child, string Property) link in Linked(o))
                {
                    if (link.Child.Name == "Material")
                    {
                        if (!materials.TryGetValue(link.Child, out ModelMaterial material))
                        {
                            materials[link.Child] = material = MaterialOf(link.Child, Linked);
                        }
                        slots.Add(material);
                    }
                    else if (link.Child.Name == "Geometry" && link.Child["PolygonVertexIndex"] != null)
                    {
                        geometry ??= link.Child;
                    }
                }
                if (geometry != null)
                {
                    if (!meshes.TryGetValue(geometry, out (ModelMesh Mesh, List<int> Slots) mesh))
                    {
                        meshes[geometry] = mesh = (MeshOf(geometry, out List<int> used), used);
                    }
                    node.Mesh = mesh.Mesh;
                    foreach (int slot in mesh.Slots)
                    {
                        node.Materials.Add(slot >= 0 && slot < slots.Count ? slots[slot] : null);
                    }
                }
            }
            foreach (KeyValuePair<long, ModelNode> pair in nodes)
            {
                if (parentModel.TryGetValue(pair.Key, out long parent) && nodes.TryGetValue(parent, out ModelNode parentNode))
                {
                    parentNode.Children.Add(pair.Value);
                }
                else
                {
                    data.Nodes.Add(pair.Value);
                }
            }
            return data;
        }

        /// <summary>"Name\0\x01Class" as binary files store object names: the name.</summary>
        private static string NameOf(Node o)
        {
            string name = o.Props.Count > 1 ? o.Props[1] as string ?? "" : "";
            int end = name.IndexOf("\0\u0001", StringComparison.Ordinal);
            return end >= 0 ? name.Substring(0, end) : name;
        }

        private static double D(object value) => Convert.ToDouble(value);

        /// <summary>A Properties70 entry's three numbers (e.g. Lcl Translation, DiffuseColor), or the fallback.</summary>
        private static Vector3 Prop3(Node o, string name, Vector3 fallback)
        {
            Node p = o["Properties70"]?.Children.Find(c => c.Props.Count >= 7 && c.Props[0] as string == name);
            return p == null ? fallback : new Vector3((float)D(p.Props[4]), (float)D(p.Props[5]), (float)D(p.Props[6]));
        }

        /// <summary>The Model's local transform: FBX Euler XYZ in degrees (X applied first), mirrored on X.</summary>
        private static ModelNode ModelNodeOf(Node o)
        {
            Vector3 t = Prop3(o, "Lcl Translation", Vector3.zero);
            Vector3 r = Prop3(o, "Lcl Rotation", Vector3.zero);
            Quaternion q = Quaternion.AngleAxis(r.z, Vector3.forward) * Quaternion.AngleAxis(r.y, Vector3.up) * Quaternion.AngleAxis(r.x, Vector3.right);
            return new ModelNode
            {
                Name = NameOf(o),
                Local = Matrix4x4.TRS(new Vector3(-t.x, t.y, t.z), new Quaternion(q.x, -q.y, -q.z, q.w), Prop3(o, "Lcl Scaling", Vector3.one))
            };
        }

        /// <summary>The material's name, diffuse colour and the texture on its diffuse or base-colour property.</summary>
        private static ModelMaterial MaterialOf(Node m, Func<Node, List<(Node Child, string Property)>> linked)
        {
            Vector3 c = Prop3(m, "DiffuseColor", Prop3(m, "Diffuse", Vector3.one));
            ModelMaterial material = new ModelMaterial { Name = NameOf(m), Color = new Color(c.x, c.y, c.z, 1f) };
            foreach ((Node Child, string Property) link in linked(m))
            {
                string property = (link.Property ?? "").Replace("_", "");
                if (link.Child.Name != "Texture"
                    || (property.IndexOf("Diffuse", StringComparison.OrdinalIgnoreCase) < 0 && property.IndexOf("BaseColor", StringComparison.OrdinalIgnoreCase) < 0))
                {
                    continue;
                }
                string relative = link.Child["RelativeFilename"]?.Props[0] as string;
                material.TextureFile = string.IsNullOrEmpty(relative) ? link.Child["FileName"]?.Props[0] as string : relative;
                foreach ((Node Child, string Property) video in linked(link.Child))
                {
                    if (video.Child.Name == "Video" && video.Child["Content"]?.Props.Count > 0 && video.Child["Content"].Props[0] is byte[] content && content.Length > 0)
                    {
                        material.TextureData = content;
                    }
                }
                break;
            }
            return material;
        }

        /// <summary>A layer element's values and how they map: by polygon vertex, polygon, control point or all the same.</summary>
        private sealed class Element
        {
            public string Mapping;
            public double[] Values;
            public double[] Index;

            public static Element Of(Node e, string values, string index)
            {
                if (e == null || e[values] == null)
                {
                    return null;
                }
                bool indexed = e["ReferenceInformationType"]?.Props[0] as string != "Direct" && e[index] != null;
                return new Element
                {
                    Mapping = e["MappingInformationType"]?.Props[0] as string ?? "ByPolygonVertex",
                    Values = (double[])e[values].Props[0],
                    Index = indexed ? (double[])e[index].Props[0] : null
                };
            }

            public int At(int corner, int controlPoint, int polygon)
            {
                int i = Mapping == "ByPolygonVertex" ? corner : Mapping == "ByPolygon" ? polygon : Mapping == "AllSame" ? 0 : controlPoint;
                return Index != null ? (int)Index[i] : i;
            }
        }

        /// <summary>
        /// The geometry as a mesh whose first vertices are the control points in order; a control point met again with
        /// another normal or UV becomes a new vertex. One submesh per material slot used, in slot order.
        /// </summary>
        private static ModelMesh MeshOf(Node g, out List<int> slots)
        {
            double[] v = (double[])g["Vertices"].Props[0];
            double[] corners = (double[])g["PolygonVertexIndex"].Props[0];
            Element normals = Element.Of(g["LayerElementNormal"], "Normals", "NormalsIndex");
            Element uvs = Element.Of(g["LayerElementUV"], "UV", "UVIndex");
            Element mats = Element.Of(g["LayerElementMaterial"], "Materials", "");
            ModelMesh mesh = new ModelMesh { Name = NameOf(g) };
            int count = v.Length / 3;
            for (int i = 0; i < count; i++)
            {
                mesh.Positions.Add(new Vector3(-(float)v[3 * i], (float)v[3 * i + 1], (float)v[3 * i + 2]));
                if (normals != null)
                {
                    mesh.Normals.Add(Vector3.zero);
                }
                if (uvs != null)
                {
                    mesh.Uv0.Add(Vector2.zero);
                }
            }
            bool[] claimed = new bool[count];
            Dictionary<(int, Vector3, Vector2), int> split = new Dictionary<(int, Vector3, Vector2), int>();
            SortedDictionary<int, List<int>> bySlot = new SortedDictionary<int, List<int>>();
            List<int> polygon = new List<int>();
            int polygonIndex = 0;
            for (int c = 0; c < corners.Length; c++)
            {
                int raw = (int)corners[c];
                int cp = raw < 0 ? ~raw : raw;
                Vector3 n = Vector3.zero;
                Vector2 uv = Vector2.zero;
                if (normals != null)
                {
                    int i = normals.At(c, cp, polygonIndex);
                    n = new Vector3(-(float)normals.Values[3 * i], (float)normals.Values[3 * i + 1], (float)normals.Values[3 * i + 2]);
                }
                if (uvs != null)
                {
                    int i = uvs.At(c, cp, polygonIndex);
                    uv = new Vector2((float)uvs.Values[2 * i], (float)uvs.Values[2 * i + 1]);
                }
                if (!claimed[cp])
                {
                    claimed[cp] = true;
                    split[(cp, n, uv)] = cp;
                    if (normals != null)
                    {
                        mesh.Normals[cp] = n;
                    }
                    if (uvs != null)
                    {
                        mesh.Uv0[cp] = uv;
                    }
                }
                if (!split.TryGetValue((cp, n, uv), out int vertex))
                {
                    split[(cp, n, uv)] = vertex = mesh.Positions.Count;
                    mesh.Positions.Add(mesh.Positions[cp]);
                    if (normals != null)
                    {
                        mesh.Normals.Add(n);
                    }
                    if (uvs != null)
                    {
                        mesh.Uv0.Add(uv);
                    }
                }
                polygon.Add(vertex);
                if (raw >= 0)
                {
                    continue;
                }
                int slot = mats != null ? (int)mats.Values[mats.Mapping == "AllSame" ? 0 : polygonIndex] : 0;
                if (!bySlot.TryGetValue(slot, out List<int> tris))
                {
                    bySlot[slot] = tris = new List<int>();
                }
                for (int k = 1; k + 1 < polygon.Count; k++)
                {
                    tris.Add(polygon[0]);
                    tris.Add(polygon[k + 1]);
                    tris.Add(polygon[k]);
                }
                polygon.Clear();
                polygonIndex++;
            }
            slots = new List<int>(bySlot.Keys);
            mesh.Submeshes.AddRange(bySlot.Values);
            return mesh;
        }
    }
}
