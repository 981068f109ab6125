// Stand-in part of TriLib's model loader: reads PLY files, ASCII and binary little-endian, into a ModelData of one
// mesh: vertex x y z, optional nx ny nz and s t / u v / texture_u texture_v, face index lists (fan-triangulated);
// other elements and properties are skipped. Mirrored on X into Unity's space (winding flipped).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using UnityEngine;

namespace TriLibCore
{
    /// <summary>Reads a PLY file into a <see cref="ModelData"/> of one node with one mesh.</summary>
    internal static class PlyReader
    {
        /// <summary>One property of an element: its name, value type and, for a list, the type of its count.</summary>
        private sealed class Property
        {
            public string Name;
            public string Type;
            public string CountType;
        }

        public static ModelData Read(string path)
        {
            byte[] bytes = File.ReadAllBytes(path);
            string text = Encoding.ASCII.GetString(bytes, 0, Math.Min(bytes.Length, 65536));
            int end = text.IndexOf("end_header", StringComparison.Ordinal);
            if (!text.StartsWith("ply", StringComparison.Ordinal) || end < 0)
            {
                throw new InvalidDataException("This is not a PLY file (or its header is cut short).");
            }
            int body = text.IndexOf('\n', end) + 1;
            if (body == 0)
            {
                body = bytes.Length;
            }
            string format = null;
            List<(string Name, int Count, List<Property> Props)> elements = new List<(string, int, List<Property>)>();
            foreach (string line in text.Substring(0, end).Split('\n'))
            {
                string[] w = line.Trim().Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                if (w.Length >= 2 && w[0] == "format")
                {
                    format = w[1];
                }
                else if (w.Length >= 3 && w[0] == "element")
                {
                    elements.Add((w[1], int.Parse(w[2], CultureInfo.InvariantCulture), new List<Property>()));
                }
                else if (w.Length >= 3 && w[0] == "property" && elements.Count > 0)
                {
                    elements[elements.Count - 1].Props.Add(w[1] == "list" && w.Length >= 5
                        ? new Property { CountType = w[2], Type = w[3], Name = w[4] }
                        : new Property { Type = w[1], Name = w[2] });
                }
            }
            if (format != "ascii" && format != "binary_little_endian")
            {
                throw new InvalidDataException("This PLY file is " + format + "; this build reads ASCII and binary little-endian PLY.");
            }
            Func<string, double> next = format == "ascii" ? AsciiValues(bytes, body) : BinaryValues(bytes, body);

            string name = Path.GetFileNameWithoutExtension(path);
            ModelMesh mesh = new ModelMesh { Name = name };
            List<int> tris = new List<int>();
            mesh.Submeshes.Add(tris);
            try
            {
                foreach ((string Name, int Count, List<Property> Props) element in elements)
                {
                    int x = element.Props.FindIndex(p => p.Name == "x"), nx = element.Props.FindIndex(p => p.Name == "nx");
                    int u = element.Props.FindIndex(p => p.Name == "s" || p.Name == "u" || p.Name == "texture_u");
                    double[] values = new double[element.Props.Count];
                    List<int> polygon = new List<int>();
                    for (int i = 0; i < element.Count; i++)
                    {
                        for (int p = 0; p < element.Props.Count; p++)
                        {
                            Property prop = element.Props[p];
                            if (prop.CountType == null)
                            {
                                values[p] = next(prop.Type);
                                continue;
                            }
                            int n = (int)next(prop.CountType);
                            bool indices = element.Name == "face" && (prop.Name == "vertex_indices" || prop.Name == "vertex_index");
                            polygon.Clear();
                            for (int k = 0; k < n; k++)
                            {
                                double value = next(prop.Type);
                                if (indices)
                                {
                                    polygon.Add((int)value);
                                }
                            }
                            for (int k = 1; k + 1 < polygon.Count; k++)
                            {
                                tris.Add(polygon[0]);
                                tris.Add(polygon[k + 1]);
                                tris.Add(polygon[k]);
                            }
                        }
                        if (element.Name != "vertex" || x < 0)
                        {
                            continue;
                        }
                        mesh.Positions.Add(new Vector3(-(float)values[x], (float)values[x + 1], (float)values[x + 2]));
                        if (nx >= 0)
                        {
                            mesh.Normals.Add(new Vector3(-(float)values[nx], (float)values[nx + 1], (float)values[nx + 2]));
                        }
                        if (u >= 0)
                        {
                            mesh.Uv0.Add(new Vector2((float)values[u], (float)values[u + 1]));
                        }
                    }
                }
            }
            catch (Exception e) when (e is EndOfStreamException || e is IndexOutOfRangeException)
            {
                throw new InvalidDataException("The PLY file is cut short: it ends before the elements its header lists.");
            }
            ModelData data = new ModelData();
            data.Nodes.Add(new ModelNode { Name = name, Mesh = mesh });
            return data;
        }

        /// <summary>The body's values one by one, read as text.</summary>
        private static Func<string, double> AsciiValues(byte[] bytes, int body)
        {
            string[] words = Encoding.ASCII.GetString(bytes, body, bytes.Length - body).Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            int at = 0;
            return type => double.Parse(words[at++], NumberStyles.Float, CultureInfo.InvariantCulture);
        }

        /// <summary>The body's values one by one, each read as its little-endian type.</summary>
        private static Func<string, double> BinaryValues(byte[] bytes, int body)
        {
            BinaryReader r = new BinaryReader(new MemoryStream(bytes, body, bytes.Length - body));
            return type =>
            {
                switch (type)
                {
                    case "char": case "int8": return r.ReadSByte();
                    case "uchar": case "uint8": return r.ReadByte();
                    case "short": case "int16": return r.ReadInt16();
                    case "ushort": case "uint16": return r.ReadUInt16();
                    case "int": case "int32": return r.ReadInt32();
                    case "uint": case "uint32": return r.ReadUInt32();
                    case "float": case "float32": return r.ReadSingle();
                    case "double": case "float64": return r.ReadDouble();
                    default: throw new InvalidDataException("The PLY file has a property of unknown type '" + type + "'.");
                }
            };
        }
    }
}
