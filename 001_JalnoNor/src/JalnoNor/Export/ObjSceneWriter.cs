using System.Collections.Generic;
using System.IO;
using System.Text;
using JalnoNor.Gltf;

namespace JalnoNor.Export
{
    /// <summary>
    /// The OBJ mesh step of an export plan: every part in one right-handed OBJ with a material per
    /// part, and the .mtl pointing at the texture files the texture step writes.
    /// </summary>
    public static class ObjSceneWriter
    {
        public static string LastError { get; private set; } = "";
        public static int LastPolygonCount { get; private set; }
        public static int LastSplitFaceCount { get; private set; }

        /// <summary>
        /// Writes <paramref name="path"/> and its .mtl. Part i's material links
        /// <paramref name="textureFiles"/>[i] as its color map when the list covers every part, and
        /// the PBR files of <paramref name="pbrFiles"/>[i] when given. Quads and n-gons of the source
        /// (<paramref name="polygons"/>) are kept where the UVs allow.
        /// </summary>
        public static bool Write(string path, List<GlbExportPart> parts, List<string> textureFiles, List<PbrSubmeshFiles> pbrFiles, List<SourcePolygons> polygons)
        {
            LastError = "";
            LastPolygonCount = 0;
            LastSplitFaceCount = 0;
            if (parts == null || parts.Count == 0)
            {
                LastError = "nothing to write";
                return false;
            }
            string stem = Path.GetFileNameWithoutExtension(path);
            string mtlFile = stem + ".mtl";
            var obj = new StringBuilder(1 << 16);
            var mtl = new StringBuilder("# JalnoNor export\n");
            obj.Append("# JalnoNor export\nmtllib ").Append(mtlFile).Append('\n');
            var usedNames = new HashSet<string>();
            int offset = 0;
            for (int i = 0; i < parts.Count; i++)
            {
                var part = parts[i];
                string name = ExportFileNamer.Uniquify(ObjNameSanitizer.MaterialName(part.name, stem + "_" + (i + 1)), usedNames);
                mtl.Append("newmtl ").Append(name).Append("\nKa 0 0 0\nKd 1 1 1\nKs 0 0 0\nd 1\nillum 1\n");
                if (textureFiles != null && textureFiles.Count == parts.Count && !string.IsNullOrEmpty(textureFiles[i]))
                {
                    mtl.Append("map_Kd ").Append(textureFiles[i]).Append('\n');
                }
                if (pbrFiles != null && i < pbrFiles.Count && pbrFiles[i] != null)
                {
                    var files = pbrFiles[i];
                    Map(mtl, "map_Kd", files.baseColor);
                    Map(mtl, "norm", files.normal);
                    Map(mtl, "map_Pm", files.metallic);
                    Map(mtl, "map_Pr", files.roughness);
                    Map(mtl, "map_Ka", files.occlusion);
                    Map(mtl, "disp", files.height);
                }
                mtl.Append('\n');
                var source = polygons != null ? SourcePolygons.For(polygons, part.mesh, part.submeshIndex) : null;
                int[] sizes = source != null ? source.SizesFor(part.submeshIndex) : null;
                offset += ObjMultiMaterialWriter.AppendPart(obj, part.mesh, part.submeshIndex, part.toRootLocal, name, name, sizes, offset, out int kept, out int split);
                LastPolygonCount += kept;
                LastSplitFaceCount += split;
            }
            try
            {
                File.WriteAllText(path, obj.ToString());
                File.WriteAllText(Path.Combine(Path.GetDirectoryName(path) ?? "", mtlFile), mtl.ToString());
                return true;
            }
            catch (System.Exception e)
            {
                LastError = e.Message;
                UnityEngine.Debug.LogError("[ObjSceneWriter] Failed to write '" + path + "': " + e.Message);
                return false;
            }
        }

        static void Map(StringBuilder mtl, string statement, string file)
        {
            if (!string.IsNullOrEmpty(file)) mtl.Append(statement).Append(' ').Append(file).Append('\n');
        }
    }
}
