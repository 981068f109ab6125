// Stand-in part of TriLib's model loader: reads STL files, binary (80-byte header, triangle count, 50-byte facets)
// and ASCII (solid/facet/vertex), into a ModelData of one mesh, three vertices a facet, mirrored on X into Unity's space.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using UnityEngine;

namespace TriLibCore
{
    /// <summary>Reads an STL file into a <see cref="ModelData"/> of one node with one mesh.</summary>
    internal static class StlReader
    {
        public static ModelData Read(string path)
        {
            byte[] bytes = File.ReadAllBytes(path);
            string name = Path.GetFileNameWithoutExtension(path);
            ModelMesh mesh = new ModelMesh { Name = name };
            bool binary = bytes.Length >= 84 && 84 + 50L * BitConverter.ToUInt32(bytes, 80) == bytes.Length;
            if (binary)
            {
                int count = (int)BitConverter.ToUInt32(bytes, 80);
                for (int t = 0; t < count; t++)
                {
                    for (int k = 0; k < 3; k++)
                    {
                        int at = 84 + 50 * t + 12 + 12 * k;
                        mesh.Positions.Add(new Vector3(-BitConverter.ToSingle(bytes, at), BitConverter.ToSingle(bytes, at + 4), BitConverter.ToSingle(bytes, at + 8)));
                    }
                }
            }
            else
            {
                string[] words = Encoding.ASCII.GetString(bytes).Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 0 || words[0] != "solid")
                {
                    throw new InvalidDataException(bytes.Length >= 84 ? "The STL file is cut short: its size does not match its triangle count."
                        : "This is not an STL file.");
                }
                for (int i = 0; i + 3 < words.Length; i++)
                {
                    if (words[i] == "vertex")
                    {
                        mesh.Positions.Add(new Vector3(-Float(words[i + 1]), Float(words[i + 2]), Float(words[i + 3])));
                    }
                }
            }
            if (mesh.Positions.Count % 3 != 0)
            {
                throw new InvalidDataException("The STL file is cut short: its last facet is incomplete.");
            }
            mesh.Submeshes.Add(new List<int>());
            for (int i = 0; i < mesh.Positions.Count; i += 3)
            {
                mesh.Submeshes[0].Add(i);
                mesh.Submeshes[0].Add(i + 2);
                mesh.Submeshes[0].Add(i + 1);
            }
            ModelData data = new ModelData();
            data.Nodes.Add(new ModelNode { Name = name, Mesh = mesh });
            return data;
        }

        private static float Float(string s) => float.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture);
    }
}
