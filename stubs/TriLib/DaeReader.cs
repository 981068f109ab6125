// Stand-in part of TriLib's model loader: reads COLLADA (.dae) files into a ModelData: the visual scene's nodes with
// their matrix/translate/rotate/scale, instanced geometries (triangles and polylist: positions, normals, the first
// texture coordinates), bound materials with their effect's diffuse colour or image file. Mirrored on X into Unity's space.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using UnityEngine;

namespace TriLibCore
{
    /// <summary>Reads a COLLADA file into a <see cref="ModelData"/>.</summary>
    internal sealed class DaeReader
    {
        private readonly Dictionary<string, XElement> ids = new Dictionary<string, XElement>();
        private readonly Dictionary<XElement, (ModelMesh Mesh, List<string> Symbols)> meshes = new Dictionary<XElement, (ModelMesh, List<string>)>();
        private readonly Dictionary<XElement, ModelMaterial> materials = new Dictionary<XElement, ModelMaterial>();

        public static ModelData Read(string path)
        {
            XDocument doc;
            try
            {
                doc = XDocument.Load(path);
            }
            catch (XmlException e)
            {
                throw new InvalidDataException("The DAE file is not whole XML (cut short?): " + e.Message);
            }
            if (doc.Root.Name.LocalName != "COLLADA")
            {
                throw new InvalidDataException("This is not a COLLADA (.dae) file.");
            }
            DaeReader reader = new DaeReader();
            foreach (XElement e in doc.Root.Descendants())
            {
                string id = (string)e.Attribute("id");
                if (id != null)
                {
                    reader.ids[id] = e;
                }
            }
            XElement scene = reader.Ref((string)Kids(Kid(doc.Root, "scene"), "instance_visual_scene").FirstOrDefault()?.Attribute("url"))
                ?? doc.Root.Descendants().FirstOrDefault(e => e.Name.LocalName == "visual_scene");
            ModelData data = new ModelData();
            foreach (XElement node in Kids(scene, "node"))
            {
                data.Nodes.Add(reader.NodeOf(node));
            }
            return data;
        }

        private static IEnumerable<XElement> Kids(XElement e, string name) => e == null ? Enumerable.Empty<XElement>() : e.Elements().Where(k => k.Name.LocalName == name);

        private static XElement Kid(XElement e, string name) => Kids(e, name).FirstOrDefault();

        private static float[] Floats(XElement e) => e == null ? new float[0]
            : e.Value.Split((char[])null, StringSplitOptions.RemoveEmptyEntries).Select(s => float.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture)).ToArray();

        private XElement Ref(string url) => url != null && ids.TryGetValue(url.TrimStart('#'), out XElement e) ? e : null;

        /// <summary>A node: its transforms in document order, its instanced geometries (the second and later on child nodes) and its children.</summary>
        private ModelNode NodeOf(XElement n)
        {
            ModelNode node = new ModelNode { Name = (string)n.Attribute("name") ?? (string)n.Attribute("id") };
            Matrix4x4 local = Matrix4x4.identity;
            foreach (XElement e in n.Elements())
            {
                float[] f = Floats(e);
                switch (e.Name.LocalName)
                {
                    case "matrix":
                        Matrix4x4 m = Matrix4x4.identity;
                        for (int i = 0; i < 16 && i < f.Length; i++)
                        {
                            m[i / 4, i % 4] = f[i];
                        }
                        local *= m;
                        break;
                    case "translate":
                        local *= Matrix4x4.Translate(new Vector3(f[0], f[1], f[2]));
                        break;
                    case "rotate":
                        local *= Matrix4x4.Rotate(Quaternion.AngleAxis(f[3], new Vector3(f[0], f[1], f[2])));
                        break;
                    case "scale":
                        local *= Matrix4x4.Scale(new Vector3(f[0], f[1], f[2]));
                        break;
                    case "instance_geometry":
                        AddGeometry(node, e);
                        break;
                    case "node":
                        node.Children.Add(NodeOf(e));
                        break;
                    case "instance_node":
                        XElement target = Ref((string)e.Attribute("url"));
                        if (target != null)
                        {
                            node.Children.Add(NodeOf(target));
                        }
                        break;
                }
            }
            node.Local = ModelBuilder.Mirror(local);
            return node;
        }

        private void AddGeometry(ModelNode node, XElement instance)
        {
            XElement geometry = Ref((string)instance.Attribute("url"));
            if (geometry == null || Kid(geometry, "mesh") == null)
            {
                return;
            }
            if (!meshes.TryGetValue(geometry, out (ModelMesh Mesh, List<string> Symbols) mesh))
            {
                meshes[geometry] = mesh = MeshOf(geometry);
            }
            ModelNode target = node;
            if (node.Mesh != null)
            {
                node.Children.Add(target = new ModelNode { Name = (string)geometry.Attribute("name") ?? node.Name });
            }
            target.Mesh = mesh.Mesh;
            Dictionary<string, XElement> bound = instance.Descendants().Where(e => e.Name.LocalName == "instance_material")
                .GroupBy(e => (string)e.Attribute("symbol") ?? "").ToDictionary(g => g.Key, g => Ref((string)g.First().Attribute("target")));
            foreach (string symbol in mesh.Symbols)
            {
                XElement material = symbol != null && bound.TryGetValue(symbol, out XElement m) ? m : null;
                if (material != null && !materials.ContainsKey(material))
                {
                    materials[material] = MaterialOf(material);
                }
                target.Materials.Add(material != null ? materials[material] : null);
            }
        }

        /// <summary>The geometry's triangles and polylists, one submesh each; a vertex per distinct (position, normal, uv) index triple.</summary>
        private (ModelMesh, List<string>) MeshOf(XElement geometry)
        {
            ModelMesh mesh = new ModelMesh { Name = (string)geometry.Attribute("name") ?? (string)geometry.Attribute("id") };
            List<string> symbols = new List<string>();
            Dictionary<(int, int, int), int> vertices = new Dictionary<(int, int, int), int>();
            bool hasNormals = false, hasUvs = false;
            foreach (XElement prim in Kid(geometry, "mesh").Elements().Where(e => e.Name.LocalName == "triangles" || e.Name.LocalName == "polylist"))
            {
                List<XElement> inputs = Kids(prim, "input").ToList();
                int stride = inputs.Count == 0 ? 1 : inputs.Max(i => (int?)i.Attribute("offset") ?? 0) + 1;
                XElement vertex = inputs.Find(i => (string)i.Attribute("semantic") == "VERTEX");
                List<XElement> perVertex = Kids(Ref((string)vertex?.Attribute("source")), "input").ToList();
                (float[] Values, int Stride, int Offset) Input(string semantic)
                {
                    XElement own = inputs.Where(i => (string)i.Attribute("semantic") == semantic).OrderBy(i => (int?)i.Attribute("set") ?? 0).FirstOrDefault();
                    XElement input = own ?? perVertex.Find(i => (string)i.Attribute("semantic") == semantic);
                    XElement source = Ref((string)input?.Attribute("source"));
                    if (source == null)
                    {
                        return (null, 0, 0);
                    }
                    XElement accessor = source.Descendants().FirstOrDefault(e => e.Name.LocalName == "accessor");
                    return (Floats(Kid(source, "float_array")), (int?)accessor?.Attribute("stride") ?? 1, own != null ? (int?)own.Attribute("offset") ?? 0 : (int?)vertex.Attribute("offset") ?? 0);
                }
                (float[] Values, int Stride, int Offset) pos = Input("POSITION"), nrm = Input("NORMAL"), uv = Input("TEXCOORD");
                if (pos.Values == null)
                {
                    continue;
                }
                hasNormals |= nrm.Values != null;
                hasUvs |= uv.Values != null;
                int[] p = Floats(Kid(prim, "p")).Select(v => (int)v).ToArray();
                int[] counts = prim.Name.LocalName == "polylist" ? Floats(Kid(prim, "vcount")).Select(v => (int)v).ToArray()
                    : Enumerable.Repeat(3, (int?)prim.Attribute("count") ?? p.Length / stride / 3).ToArray();
                List<int> tris = new List<int>();
                int corner = 0;
                foreach (int count in counts)
                {
                    int[] polygon = new int[count];
                    for (int k = 0; k < count; k++, corner++)
                    {
                        (int, int, int) key = (p[corner * stride + pos.Offset], nrm.Values != null ? p[corner * stride + nrm.Offset] : -1, uv.Values != null ? p[corner * stride + uv.Offset] : -1);
                        if (!vertices.TryGetValue(key, out polygon[k]))
                        {
                            vertices[key] = polygon[k] = mesh.Positions.Count;
                            mesh.Positions.Add(Vector(pos, key.Item1, true));
                            mesh.Normals.Add(nrm.Values != null ? Vector(nrm, key.Item2, true) : Vector3.zero);
                            mesh.Uv0.Add(uv.Values != null ? (Vector2)Vector(uv, key.Item3, false) : Vector2.zero);
                        }
                    }
                    for (int k = 1; k + 1 < count; k++)
                    {
                        tris.Add(polygon[0]);
                        tris.Add(polygon[k + 1]);
                        tris.Add(polygon[k]);
                    }
                }
                mesh.Submeshes.Add(tris);
                symbols.Add((string)prim.Attribute("material"));
            }
            if (!hasNormals)
            {
                mesh.Normals.Clear();
            }
            if (!hasUvs)
            {
                mesh.Uv0.Clear();
            }
            return (mesh, symbols);
        }

        /// <summary>Element i of a source (two or three components), X negated for positions and normals.</summary>
        private static Vector3 Vector((float[] Values, int Stride, int Offset) source, int i, bool mirror)
        {
            float[] v = source.Values;
            int at = i * source.Stride;
            return new Vector3(mirror ? -v[at] : v[at], v[at + 1], source.Stride > 2 ? v[at + 2] : 0f);
        }

        /// <summary>The material's name and its effect's diffuse colour or image file (through the sampler and surface params).</summary>
        private ModelMaterial MaterialOf(XElement material)
        {
            ModelMaterial result = new ModelMaterial { Name = (string)material.Attribute("name") ?? (string)material.Attribute("id") };
            XElement effect = Ref((string)Kid(material, "instance_effect")?.Attribute("url"));
            XElement diffuse = effect?.Descendants().FirstOrDefault(e => e.Name.LocalName == "diffuse");
            float[] colour = Floats(Kid(diffuse, "color"));
            if (colour.Length >= 3)
            {
                result.Color = new Color(colour[0], colour[1], colour[2], colour.Length > 3 ? colour[3] : 1f);
            }
            string name = (string)Kid(diffuse, "texture")?.Attribute("texture");
            for (int hop = 0; name != null && hop < 3; hop++)
            {
                XElement param = effect.Descendants().FirstOrDefault(e => e.Name.LocalName == "newparam" && (string)e.Attribute("sid") == name);
                XElement next = param?.Descendants().FirstOrDefault(e => e.Name.LocalName == "source" || e.Name.LocalName == "init_from" || e.Name.LocalName == "instance_image");
                if (next == null)
                {
                    break;
                }
                name = next.Name.LocalName == "instance_image" ? ((string)next.Attribute("url")).TrimStart('#') : next.Value.Trim();
            }
            XElement image = name != null ? Ref(name) : null;
            XElement init = Kid(image, "init_from");
            string file = (Kid(init, "ref") ?? init)?.Value.Trim();
            if (!string.IsNullOrEmpty(file))
            {
                result.TextureFile = Uri.UnescapeDataString(file.StartsWith("file://", StringComparison.OrdinalIgnoreCase) ? new Uri(file).LocalPath : file);
            }
            return result;
        }
    }
}
