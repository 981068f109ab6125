/*
 * Builds the glTF 2.0 JSON text for a rigged export in one pass. It only refers to accessors,
 * buffer views and a single buffer that the caller has already laid out, and writes no binary data
 * itself. Nodes are numbered root first, then one mesh node per part, then the joints. Joint
 * parent indices are positions in the joint list, so every joint reference is offset by the part
 * count plus one. The skin and the JOINTS_0/WEIGHTS_0 attributes appear only when there are joints
 * and an inverse-bind accessor, and a part also needs its own complete skin assignment. Materials,
 * textures, images and samplers follow the same numbering as GltfJsonWriter.
 */
using System.Collections.Generic;
using System.Text;

namespace JalnoNor.Gltf
{
    /// <summary>
    /// Document assembly for the skinned export. Sibling to GltfJsonWriter:
    /// that one builds a static document, this one a rigged one - joint
    /// nodes, a skin, and JOINTS_0/WEIGHTS_0 on the skinned primitives.
    ///
    /// Kept as its own class rather than a flag threaded through
    /// GltfJsonWriter, so the static path's document assembly stays
    /// untouched.
    /// </summary>
    public static class GltfSkinnedJsonWriter
    {
        public static string Build(string rootName, List<GltfSkinnedPart> parts,
                                   List<GltfJointNode> joints,
                                   int inverseBindAccessor, List<GltfAccessor> accessors,
                                   List<GltfBufferView> views, int bufferLength)
        {
            // Null lists are swapped for empty ones, so the emptiness test and every loop below
            // can read Count directly.
            if (parts == null) parts = new List<GltfSkinnedPart>();
            if (joints == null) joints = new List<GltfJointNode>();
            if (accessors == null) accessors = new List<GltfAccessor>();
            if (views == null) views = new List<GltfBufferView>();

            // With no part, no accessor or no view, null is returned instead of a partial JSON
            // string, so callers must handle null.
            if (parts.Count == 0 || accessors.Count == 0 || views.Count == 0)
                return null;

            int n = parts.Count;
            // Node indexing: 0 is the root, 1..n are the mesh nodes, and the
            // joint nodes follow at n + 1 - which is why jointNodeBase exists
            // instead of every site re-deriving it.
            int jointNodeBase = 1 + n;
            // Both conditions are needed: with joints but an inverseBindAccessor of -1, the joint
            // nodes are still written, yet no skins array, node skin reference or
            // JOINTS_0/WEIGHTS_0 appears, and the joints remain plain transforms.
            bool rigged = joints.Count > 0 && inverseBindAccessor >= 0;

            StringBuilder sb = new StringBuilder(8192);
            sb.Append("{");

            sb.Append("\"asset\":{\"version\":\"2.0\",\"generator\":\"")
              .Append(GltfJsonWriter.Escape(GltfJsonWriter.Generator)).Append("\"},");

            sb.Append("\"scene\":0,");
            // Each mesh node is a scene root beside node 0 rather than its child; with two parts
            // this writes "nodes":[0,1,2].
            sb.Append("\"scenes\":[{\"nodes\":[0");
            // The scene lists the root and the mesh nodes; the skeleton
            // roots hang under the root node.
            for (int i = 0; i < n; i++) sb.Append(",").Append(GltfJsonWriter.Int(i + 1));
            sb.Append("]}],");

            sb.Append("\"nodes\":[");
            sb.Append("{\"name\":\"").Append(GltfJsonWriter.Escape(rootName)).Append("\"");
            // Node 0's children are only the parentless joints, and the children key is left out
            // when there are none. Example: two parts and joint parents [-1,0,-1] give
            // jointNodeBase 3 and children [3,5], while joint 1 is listed under joint 0 instead.
            bool anyRoot = false;
            for (int j = 0; j < joints.Count; j++)
            {
                if (joints[j].parentIndex >= 0) continue;
                if (!anyRoot) { sb.Append(",\"children\":["); anyRoot = true; }
                else sb.Append(",");
                sb.Append(GltfJsonWriter.Int(jointNodeBase + j));
            }
            if (anyRoot) sb.Append("]");
            sb.Append("}");

            for (int i = 0; i < n; i++)
            {
                GltfSkinnedPart p = parts[i];
                sb.Append(",{\"name\":\"").Append(GltfJsonWriter.Escape(p.name))
                  .Append("\",\"mesh\":").Append(GltfJsonWriter.Int(i));
                // The node references its mesh AND its skin - that pairing
                // is how a viewer knows this particular node is deformed,
                // distinct from a joint.
                if (rigged && p.HasSkin)
                    sb.Append(",\"skin\":").Append(GltfJsonWriter.Int(p.skinIndex));
                sb.Append("}");
            }
            for (int j = 0; j < joints.Count; j++)
            {
                GltfJointNode k = joints[j];
                sb.Append(",{\"name\":\"").Append(GltfJsonWriter.Escape(k.name)).Append("\"");
                // Omit the transform outright when it is identity (a pure
                // pivot node) rather than writing an explicit identity.
                if (!k.IsIdentity())
                {
                    // When written, translation, rotation (an x,y,z,w quaternion) and scale always
                    // appear together. Float writes NaN or infinity as 0, so a bad component
                    // cannot break the JSON.
                    sb.Append(",\"translation\":[")
                      .Append(GltfJsonWriter.Float(k.translation.x)).Append(",")
                      .Append(GltfJsonWriter.Float(k.translation.y)).Append(",")
                      .Append(GltfJsonWriter.Float(k.translation.z)).Append("]");
                    sb.Append(",\"rotation\":[")
                      .Append(GltfJsonWriter.Float(k.rotation.x)).Append(",")
                      .Append(GltfJsonWriter.Float(k.rotation.y)).Append(",")
                      .Append(GltfJsonWriter.Float(k.rotation.z)).Append(",")
                      .Append(GltfJsonWriter.Float(k.rotation.w)).Append("]");
                    sb.Append(",\"scale\":[")
                      .Append(GltfJsonWriter.Float(k.scale.x)).Append(",")
                      .Append(GltfJsonWriter.Float(k.scale.y)).Append(",")
                      .Append(GltfJsonWriter.Float(k.scale.z)).Append("]");
                }
                // Children are found by scanning for joints whose parentIndex equals this joint's
                // list position, so parent indices must refer to positions in this same joints
                // list.
                AppendJointChildren(sb, joints, j, jointNodeBase);
                sb.Append("}");
            }
            sb.Append("],");

            if (rigged)
            {
                // Exactly one skin is written, listing every joint in list order. The inverse-bind
                // accessor must therefore hold one matrix per joint in that order, and skin 0 is
                // the only target a part's skinIndex can name.
                sb.Append("\"skins\":[{\"inverseBindMatrices\":")
                  .Append(GltfJsonWriter.Int(inverseBindAccessor));
                // "skeleton" names the common root of the joints. Only
                // emitted when there is exactly one root.
                int root = FindSingleRoot(joints);
                // With parents [-1,0,-1], FindSingleRoot returns -1 and skeleton is omitted; with
                // a single root at list index 0 and one part, skeleton is node 2.
                if (root >= 0)
                    sb.Append(",\"skeleton\":").Append(GltfJsonWriter.Int(jointNodeBase + root));
                sb.Append(",\"joints\":[");
                for (int j = 0; j < joints.Count; j++)
                {
                    if (j > 0) sb.Append(",");
                    sb.Append(GltfJsonWriter.Int(jointNodeBase + j));
                }
                sb.Append("]}],");
            }

            sb.Append("\"meshes\":[");
            for (int i = 0; i < n; i++)
            {
                GltfSkinnedPart p = parts[i];
                if (i > 0) sb.Append(",");
                sb.Append("{\"name\":\"").Append(GltfJsonWriter.Escape(p.name))
                  .Append("\",\"primitives\":[{\"attributes\":{");
                sb.Append("\"POSITION\":").Append(GltfJsonWriter.Int(p.positionAccessor));
                if (p.normalAccessor >= 0)
                    sb.Append(",\"NORMAL\":").Append(GltfJsonWriter.Int(p.normalAccessor));
                if (p.uvAccessor >= 0)
                    sb.Append(",\"TEXCOORD_0\":").Append(GltfJsonWriter.Int(p.uvAccessor));
                // A part without a complete assignment (skin index plus both accessors) is written
                // like a static primitive, even in a rigged document.
                if (rigged && p.HasSkin)
                {
                    sb.Append(",\"JOINTS_0\":").Append(GltfJsonWriter.Int(p.jointsAccessor));
                    sb.Append(",\"WEIGHTS_0\":").Append(GltfJsonWriter.Int(p.weightsAccessor));
                }
                sb.Append("},\"indices\":").Append(GltfJsonWriter.Int(p.indexAccessor));
                // The material index equals the part index, because the materials loop writes one
                // material per part in the same order.
                sb.Append(",\"material\":").Append(GltfJsonWriter.Int(i));
                sb.Append(",\"mode\":4}]}");
            }
            sb.Append("],");

            // Materials/textures/images/samplers are written exactly as the
            // static path writes them.
            sb.Append("\"materials\":[");
            // texIndex advances only on textured parts. For HasTexture [true,false,true], parts 0
            // and 2 get textures 0 and 1, and part 1 gets a white baseColorFactor. The textures
            // loop below must count the same way.
            int texIndex = 0;
            for (int i = 0; i < n; i++)
            {
                GltfSkinnedPart p = parts[i];
                if (i > 0) sb.Append(",");
                sb.Append("{\"name\":\"").Append(GltfJsonWriter.Escape(p.name)).Append("_mat\",");
                sb.Append("\"doubleSided\":false,");
                sb.Append("\"pbrMetallicRoughness\":{");
                if (p.HasTexture)
                {
                    sb.Append("\"baseColorTexture\":{\"index\":")
                      .Append(GltfJsonWriter.Int(texIndex)).Append("},");
                    texIndex++;
                }
                else
                {
                    sb.Append("\"baseColorFactor\":[1,1,1,1],");
                }
                sb.Append("\"metallicFactor\":0,\"roughnessFactor\":1}}");
            }
            sb.Append("]");

            int texCount = CountTextures(parts);
            // glTF does not allow these top-level arrays to be empty, so textures, images and
            // samplers are left out entirely when no part is textured.
            if (texCount > 0)
            {
                sb.Append(",\"textures\":[");
                int t = 0;
                for (int i = 0; i < n; i++)
                {
                    if (!parts[i].HasTexture) continue;
                    if (t > 0) sb.Append(",");
                    // Texture t reads image t through the one sampler; both loops skip untextured
                    // parts identically, so the two arrays stay aligned.
                    sb.Append("{\"sampler\":0,\"source\":").Append(GltfJsonWriter.Int(t)).Append("}");
                    t++;
                }
                sb.Append("],\"images\":[");
                t = 0;
                for (int i = 0; i < n; i++)
                {
                    if (!parts[i].HasTexture) continue;
                    if (t > 0) sb.Append(",");
                    sb.Append("{\"name\":\"").Append(GltfJsonWriter.Escape(parts[i].name))
                      .Append("_color\",\"mimeType\":\"image/png\",\"bufferView\":")
                      .Append(GltfJsonWriter.Int(parts[i].imageView)).Append("}");
                    t++;
                }
                // 9729 is LINEAR filtering and 10497 is REPEAT wrapping, the WebGL constants glTF
                // uses.
                sb.Append("],\"samplers\":[{\"magFilter\":9729,\"minFilter\":9729,")
                  .Append("\"wrapS\":10497,\"wrapT\":10497}]");
            }

            sb.Append(",\"accessors\":[");
            for (int i = 0; i < accessors.Count; i++)
            {
                GltfAccessor a = accessors[i];
                if (i > 0) sb.Append(",");
                sb.Append("{\"bufferView\":").Append(GltfJsonWriter.Int(a.bufferView));
                sb.Append(",\"componentType\":").Append(GltfJsonWriter.Int(a.componentType));
                sb.Append(",\"count\":").Append(GltfJsonWriter.Int(a.count));
                sb.Append(",\"type\":\"").Append(a.type).Append("\"");
                // normalized is written only when set, marking integer data that reads as 0..1;
                // GltfJsonWriter never writes this key.
                if (a.normalized) sb.Append(",\"normalized\":true");
                if (a.min != null) { sb.Append(",\"min\":"); AppendFloatArray(sb, a.min); }
                if (a.max != null) { sb.Append(",\"max\":"); AppendFloatArray(sb, a.max); }
                sb.Append("}");
            }
            sb.Append("],");

            sb.Append("\"bufferViews\":[");
            for (int i = 0; i < views.Count; i++)
            {
                GltfBufferView v = views[i];
                if (i > 0) sb.Append(",");
                // Every view sits in buffer 0 at its byteOffset; stride and target are added only
                // when positive or nonzero.
                sb.Append("{\"buffer\":0,\"byteOffset\":").Append(GltfJsonWriter.Int(v.byteOffset));
                sb.Append(",\"byteLength\":").Append(GltfJsonWriter.Int(v.byteLength));
                if (v.byteStride > 0) sb.Append(",\"byteStride\":").Append(GltfJsonWriter.Int(v.byteStride));
                if (v.target != 0) sb.Append(",\"target\":").Append(GltfJsonWriter.Int(v.target));
                sb.Append("}");
            }
            sb.Append("],");

            // The buffer has a byteLength but no uri, so whoever writes the file must supply the
            // bytes alongside this JSON.
            sb.Append("\"buffers\":[{\"byteLength\":").Append(GltfJsonWriter.Int(bufferLength)).Append("}]");

            sb.Append("}");
            return sb.ToString();
        }

        private static void AppendJointChildren(StringBuilder sb, List<GltfJointNode> joints,
                                                int self, int jointNodeBase)
        {
            // Adds a children key for joint self only when some joint names it as parent, so leaf
            // joints get no key.
            bool any = false;
            for (int j = 0; j < joints.Count; j++)
            {
                if (joints[j].parentIndex != self) continue;
                if (!any) { sb.Append(",\"children\":["); any = true; }
                else sb.Append(",");
                sb.Append(GltfJsonWriter.Int(jointNodeBase + j));
            }
            if (any) sb.Append("]");
        }

        /// <summary>
        /// The single joint with no parent, or -1 if there are zero or
        /// several.
        /// </summary>
        private static int FindSingleRoot(List<GltfJointNode> joints)
        {
            // Returns -1 as soon as a second parentless joint appears, and also when there are
            // none: parents [-1,0,-1] give -1, and [-1,0,1] give 0.
            int found = -1;
            for (int j = 0; j < joints.Count; j++)
            {
                if (joints[j].parentIndex >= 0) continue;
                if (found >= 0) return -1;
                found = j;
            }
            return found;
        }

        private static int CountTextures(List<GltfSkinnedPart> parts)
        {
            // Uses the same HasTexture test as the materials loop, so this count equals the final
            // texIndex.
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
                sb.Append(GltfJsonWriter.Float(values[i]));
            }
            sb.Append("]");
        }
    }
}
