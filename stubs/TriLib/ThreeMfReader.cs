// Stand-in part of TriLib's model loader: reads 3MF files (a zip holding the 3D model XML) into a ModelData: each build
// item a node with its transform, its object's mesh (vertices, triangles) and its components as child nodes. Mirrored
// on X into Unity's space (winding flipped).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using UnityEngine;

namespace TriLibCore
{
    /// <summary>Reads a 3MF file into a <see cref="ModelData"/>.</summary>
    internal sealed class ThreeMfReader
    {
        private readonly Dictionary<string, XElement> objects = new Dictionary<string, XElement>();
        private readonly Dictionary<XElement, ModelMesh> meshes = new Dictionary<XElement, ModelMesh>();

        public static ModelData Read(string path)
        {
            XDocument doc = null;
            try
            {
                using (ZipArchive zip = ZipFile.OpenRead(path))
                {
                    string part = "3D/3dmodel.model";
                    ZipArchiveEntry rels = zip.GetEntry("_rels/.rels");
                    if (rels != null)
                    {
                        using (Stream s = rels.Open())
                        {
                            XElement start = XDocument.Load(s).Root.Elements()
                                .FirstOrDefault(e => ((string)e.Attribute("Type") ?? "").EndsWith("/3dmodel", StringComparison.Ordinal));
                            part = ((string)start?.Attribute("Target") ?? part).TrimStart('/');
                        }
                    }
                    ZipArchiveEntry entry = zip.GetEntry(part) ?? zip.Entries.FirstOrDefault(e => e.FullName.EndsWith(".model", StringComparison.OrdinalIgnoreCase));
                    using (Stream s = entry?.Open())
                    {
                        doc = s != null ? XDocument.Load(s) : null;
                    }
                }
            }
            catch (Exception e) when (e is XmlException || e is InvalidDataException)
            {
                throw new InvalidDataException("The 3MF file is not a whole zip archive or model (cut short?): " + e.Message);
            }
            if (doc == null)
            {
                throw new InvalidDataException("The 3MF file holds no 3D model part.");
            }
            ThreeMfReader reader = new ThreeMfReader();
            foreach (XElement o in Kids(Kid(doc.Root, "resources"), "object"))
            {
                reader.objects[(string)o.Attribute("id") ?? ""] = o;
            }
            ModelData data = new ModelData();
            foreach (XElement item in Kids(Kid(doc.Root, "build"), "item"))
            {
                if (reader.objects.TryGetValue((string)item.Attribute("objectid") ?? "", out XElement o))
                {
                    data.Nodes.Add(reader.NodeOf(o, (string)item.Attribute("transform")));
                }
            }
            return data;
        }

        private static IEnumerable<XElement> Kids(XElement e, string name) => e == null ? Enumerable.Empty<XElement>() : e.Elements().Where(k => k.Name.LocalName == name);

        private static XElement Kid(XElement e, string name) => Kids(e, name).FirstOrDefault();

        private static float F(XElement e, string name) => float.Parse((string)e.Attribute(name), NumberStyles.Float, CultureInfo.InvariantCulture);

        /// <summary>An object placed by a 3MF transform (m00 m01 m02 m10 ... m32, row vectors), with its mesh and its components below it.</summary>
        private ModelNode NodeOf(XElement o, string transform)
        {
            ModelNode node = new ModelNode { Name = (string)o.Attribute("name") ?? "Object" + (string)o.Attribute("id") };
            if (!string.IsNullOrEmpty(transform))
            {
                float[] f = transform.Split((char[])null, StringSplitOptions.RemoveEmptyEntries).Select(s => float.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture)).ToArray();
                Matrix4x4 m = Matrix4x4.identity;
                for (int j = 0; j < 3; j++)
                {
                    for (int i = 0; i < 4; i++)
                    {
                        m[j, i] = f[i * 3 + j];
                    }
                }
                node.Local = ModelBuilder.Mirror(m);
            }
            XElement mesh = Kid(o, "mesh");
            if (mesh != null)
            {
                if (!meshes.TryGetValue(mesh, out ModelMesh built))
                {
                    meshes[mesh] = built = MeshOf(mesh, node.Name);
                }
                node.Mesh = built;
            }
            foreach (XElement component in Kids(Kid(o, "components"), "component"))
            {
                if (objects.TryGetValue((string)component.Attribute("objectid") ?? "", out XElement child))
                {
                    node.Children.Add(NodeOf(child, (string)component.Attribute("transform")));
                }
            }
            return node;
        }

        private static ModelMesh MeshOf(XElement mesh, string name)
        {
            ModelMesh result = new ModelMesh { Name = name };
            foreach (XElement v in Kids(Kid(mesh, "vertices"), "vertex"))
            {
                result.Positions.Add(new Vector3(-F(v, "x"), F(v, "y"), F(v, "z")));
            }
            List<int> tris = new List<int>();
            foreach (XElement t in Kids(Kid(mesh, "triangles"), "triangle"))
            {
                tris.Add((int)t.Attribute("v1"));
                tris.Add((int)t.Attribute("v3"));
                tris.Add((int)t.Attribute("v2"));
            }
            result.Submeshes.Add(tris);
            return result;
        }
    }
}
