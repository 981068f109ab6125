using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace JalnoNor.Gltf
{
    /// <summary>
    /// Assembles the glTF JSON for a static (unrigged) export. We write this
    /// ourselves rather than leaning on the Unity JsonUtility so the document
    /// shape is explicit and easy to reason about. This writer only builds
    /// the JSON string.
    /// </summary>
    public static class GltfJsonWriter
    {
        /// <summary>Header stamped into every exported document.</summary>
        public const string Generator = "JalnoNor";

        /// <summary>
        /// Part i becomes node i + 1, mesh i and material i, so parts, accessors and views must
        /// already agree on those indices; nothing here checks them.
        /// </summary>
        public static string Build(string rootName, List<GltfWritePart> parts,
                                   List<GltfAccessor> accessors,
                                   List<GltfBufferView> views, int bufferLength)
        {
            // Separators are written by hand ("i > 0" before each element, "," before each
            // top-level key), so a new section must keep that pattern or the JSON breaks.
            var sb = new StringBuilder(4096);
            sb.Append("{");

            sb.Append("\"asset\":{\"version\":\"2.0\",\"generator\":\"")
              .Append(Escape(Generator)).Append("\"},");

            sb.Append("\"scene\":0,");
            sb.Append("\"scenes\":[{\"nodes\":[0]}],");

            // Node 0 is the root and carries no transform; the part nodes
            // 1..n are its children.
            sb.Append("\"nodes\":[");
            sb.Append("{\"name\":\"").Append(Escape(rootName)).Append("\",\"children\":[");
            int i;
            for (i = 0; i < parts.Count; i++)
            {
                if (i > 0) sb.Append(",");
                // Child indices start at 1 because node 0 is this root; with no parts the root
                // gets an empty children array.
                sb.Append(Int(i + 1));
            }
            sb.Append("]}");
            for (i = 0; i < parts.Count; i++)
            {
                sb.Append(",{\"name\":\"").Append(Escape(parts[i].name))
                  .Append("\",\"mesh\":").Append(Int(i)).Append("}");
            }
            sb.Append("],");

            // Meshes. One primitive each, and each primitive gets its OWN
            // material.
            sb.Append("\"meshes\":[");
            for (i = 0; i < parts.Count; i++)
            {
                GltfWritePart p = parts[i];
                if (i > 0) sb.Append(",");
                sb.Append("{\"name\":\"").Append(Escape(p.name))
                  .Append("\",\"primitives\":[{\"attributes\":{");
                sb.Append("\"POSITION\":").Append(Int(p.positionAccessor));
                if (p.normalAccessor >= 0)
                    sb.Append(",\"NORMAL\":").Append(Int(p.normalAccessor));
                if (p.uvAccessor >= 0)
                    sb.Append(",\"TEXCOORD_0\":").Append(Int(p.uvAccessor));
                sb.Append("},\"indices\":").Append(Int(p.indexAccessor));
                // The material index equals the part index, which only holds because the materials
                // loop below writes exactly one material per part, in the same order.
                sb.Append(",\"material\":").Append(Int(i));
                // 4 = TRIANGLES (the glTF default, stated anyway).
                sb.Append(",\"mode\":4}]}");
            }
            sb.Append("],");

            // Materials. One per primitive. The baseColorTexture indices are
            // counted independently of i so a part with no texture still
            // gets a material (baseColorFactor) rather than being left
            // without one at all.
            sb.Append("\"materials\":[");
            // texIndex advances only for textured parts, so it matches the texture t written in
            // the textures loop below; both loops must skip the same parts.
            int texIndex = 0;
            for (i = 0; i < parts.Count; i++)
            {
                GltfWritePart p = parts[i];
                if (i > 0) sb.Append(",");
                sb.Append("{\"name\":\"").Append(Escape(p.name)).Append("_mat\",");
                sb.Append("\"doubleSided\":false,");
                sb.Append("\"pbrMetallicRoughness\":{");
                if (p.HasTexture)
                {
                    // The trailing comma here and after baseColorFactor is closed by the metallic
                    // and roughness factors appended below, which are always written.
                    sb.Append("\"baseColorTexture\":{\"index\":")
                      .Append(Int(texIndex)).Append("},");
                    texIndex++;
                }
                else
                {
                    sb.Append("\"baseColorFactor\":[1,1,1,1],");
                }
                // No metallic/roughness textures, only constant factors.
                sb.Append("\"metallicFactor\":0,\"roughnessFactor\":1}}");
            }
            sb.Append("]");

            // Textures / images / samplers. One texture per textured
            // primitive. Omitted entirely when there are none.
            int texCount = CountTextures(parts);
            if (texCount > 0)
            {
                sb.Append(",\"textures\":[");
                int t = 0;
                for (i = 0; i < parts.Count; i++)
                {
                    if (!parts[i].HasTexture) continue;
                    if (t > 0) sb.Append(",");
                    // Texture t reads image t through sampler 0.
                    sb.Append("{\"sampler\":0,\"source\":").Append(Int(t)).Append("}");
                    t++;
                }
                sb.Append("],\"images\":[");
                t = 0;
                for (i = 0; i < parts.Count; i++)
                {
                    if (!parts[i].HasTexture) continue;
                    if (t > 0) sb.Append(",");
                    // An image points at the part's imageView buffer view rather than a uri, since
                    // the single buffer holds the PNG bytes.
                    sb.Append("{\"name\":\"").Append(Escape(parts[i].name))
                      .Append("_color\",\"mimeType\":\"image/png\",\"bufferView\":")
                      .Append(Int(parts[i].imageView)).Append("}");
                    t++;
                }
                // 9729 is LINEAR filtering and 10497 is REPEAT wrapping; the one sampler is shared
                // by every texture.
                sb.Append("],\"samplers\":[{\"magFilter\":9729,\"minFilter\":9729,")
                  .Append("\"wrapS\":10497,\"wrapT\":10497}]");
            }

            // Accessors.
            sb.Append(",\"accessors\":[");
            for (i = 0; i < accessors.Count; i++)
            {
                GltfAccessor a = accessors[i];
                if (i > 0) sb.Append(",");
                sb.Append("{\"bufferView\":").Append(Int(a.bufferView));
                sb.Append(",\"componentType\":").Append(Int(a.componentType));
                sb.Append(",\"count\":").Append(Int(a.count));
                // The type is written unescaped, so it must already be a plain glTF accessor type
                // such as "VEC3".
                sb.Append(",\"type\":\"").Append(a.type).Append("\"");
                if (a.min != null)
                {
                    sb.Append(",\"min\":");
                    AppendFloatArray(sb, a.min);
                }
                if (a.max != null)
                {
                    sb.Append(",\"max\":");
                    AppendFloatArray(sb, a.max);
                }
                sb.Append("}");
            }
            sb.Append("],");

            // Buffer views.
            sb.Append("\"bufferViews\":[");
            for (i = 0; i < views.Count; i++)
            {
                GltfBufferView v = views[i];
                if (i > 0) sb.Append(",");
                // byteOffset is the view's position WITHIN the single buffer.
                sb.Append("{\"buffer\":0,\"byteOffset\":").Append(Int(v.byteOffset));
                sb.Append(",\"byteLength\":").Append(Int(v.byteLength));
                if (v.byteStride > 0)
                    sb.Append(",\"byteStride\":").Append(Int(v.byteStride));
                // target is only written when set; views that are never used
                // as drawing data directly (like image data) omit it.
                if (v.target != 0)
                    sb.Append(",\"target\":").Append(Int(v.target));
                sb.Append("}");
            }
            sb.Append("],");

            // A single buffer with no uri.
            sb.Append("\"buffers\":[{\"byteLength\":").Append(Int(bufferLength))
              .Append("}]");

            sb.Append("}");
            return sb.ToString();
        }

        private static int CountTextures(List<GltfWritePart> parts)
        {
            int n = 0;
            for (int i = 0; i < parts.Count; i++)
                if (parts[i].HasTexture) n++;
            return n;
        }

        private static void AppendFloatArray(StringBuilder sb, float[] values)
        {
            sb.Append("[");
            for (int i = 0; i < values.Length; i++)
            {
                if (i > 0) sb.Append(",");
                sb.Append(Float(values[i]));
            }
            sb.Append("]");
        }

        // ----- scalar formatting -------------------------------------------

        public static string Float(float v)
        {
            // JSON has no NaN or Infinity literals, so these become 0 to keep the document
            // parseable.
            if (float.IsNaN(v) || float.IsInfinity(v)) return "0";
            // "R" is the round-trip format: enough digits to reproduce the
            // exact float.
            return v.ToString("R", CultureInfo.InvariantCulture);
        }

        public static string Int(int v)
        {
            // The invariant culture keeps numbers free of locale separators, e.g. 1234 is never
            // written as "1.234".
            return v.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>Escapes a string for a JSON string literal.</summary>
        public static string Escape(string s)
        {
            // Null and empty both become "", so a missing name produces "name":"" instead of
            // failing.
            if (string.IsNullOrEmpty(s)) return "";
            StringBuilder sb = new StringBuilder(s.Length + 8);
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (c == '"') sb.Append("\\\"");
                else if (c == '\\') sb.Append("\\\\");
                else if (c == '\n') sb.Append("\\n");
                else if (c == '\r') sb.Append("\\r");
                else if (c == '\t') sb.Append("\\t");
                else if (c < 0x20 || c > 0x7E) sb.Append('_');
                else sb.Append(c);
            }
            return sb.ToString();
        }
    }
}
