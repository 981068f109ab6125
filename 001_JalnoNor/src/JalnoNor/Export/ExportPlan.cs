using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace JalnoNor.Export
{
    /// <summary>
    /// What one export will write - the mesh format and texture format and
    /// naming convention together - and, built from that plan, the list of
    /// file names it will produce.
    ///
    /// The point of this type is that the confirmation dialog and the
    /// exporter never describe the same export differently: the list
    /// ExportPlanFileList.Files returns includes the submesh count and the
    /// mesh's own extension.
    /// </summary>
    public class ExportPlan
    {
        public MeshExportFormat meshFormat;
        public bool includeSceneRig;
        /// <summary>False skips every texture file entirely.</summary>
        public bool exportTextures = true;
        /// <summary>The chosen texture file format.</summary>
        public TextureFileFormat format;
        /// <summary>Per-channel PBR maps instead of the composite texture
        /// files.</summary>
        public bool pbrSet;
        /// <summary>Collapse overlapping UV layouts into one texture.</summary>
        public bool merge = true;
        /// <summary>Plan textures for all submeshes rather than only the
        /// current selection.</summary>
        public bool allSubmeshes = true;
        /// <summary>One shared texture covering the whole model instead of
        /// per-submesh textures.</summary>
        public bool sharedTexture;
        public NamingConvention naming;
        public string folder = "";
        public string stem = "";
        public bool keepLink = true;

        /// <summary>
        /// Every field is copied; a new field must be added here too or clones will drop it.
        /// </summary>
        public ExportPlan Clone()
        {
            return new ExportPlan
            {
                meshFormat = meshFormat,
                includeSceneRig = includeSceneRig,
                exportTextures = exportTextures,
                pbrSet = pbrSet,
                format = format,
                merge = merge,
                allSubmeshes = allSubmeshes,
                sharedTexture = sharedTexture,
                naming = naming,
                folder = folder,
                stem = stem,
                keepLink = keepLink,
            };
        }

        public bool WritesAnything() { return meshFormat != MeshExportFormat.None || exportTextures; }

        public static string MeshExtension(MeshExportFormat f)
        {
            switch (f)
            {
                case MeshExportFormat.Fbx: return "fbx";
                case MeshExportFormat.Glb: return "glb";
                case MeshExportFormat.Obj: return "obj";
                case MeshExportFormat.Stl: return "stl";
                default: return "";
            }
        }

        public static string MeshLabel(MeshExportFormat f)
        {
            switch (f)
            {
                case MeshExportFormat.Fbx: return "FBX";
                case MeshExportFormat.Glb: return "GLB";
                case MeshExportFormat.Obj: return "OBJ";
                case MeshExportFormat.Stl: return "STL";
                default: return "None";
            }
        }

        /// <summary>Maps a mesh file extension back to the format enum, with
        /// leading dot and case ignored. Unknown extensions yield
        /// <c>MeshExportFormat.None</c> rather than throwing.</summary>
        public static MeshExportFormat FromExtension(string ext)
        {
            if (string.IsNullOrEmpty(ext)) return MeshExportFormat.None;
            string n = ext.Trim().TrimStart('.').ToLowerInvariant();
            switch (n)
            {
                case "fbx": return MeshExportFormat.Fbx;
                case "glb":
                // ".gltf" maps to Glb, so it round-trips back to the extension "glb".
                case "gltf": return MeshExportFormat.Glb;
                case "obj": return MeshExportFormat.Obj;
                case "stl": return MeshExportFormat.Stl;
                default: return MeshExportFormat.None;
            }
        }
    }

    /// <summary>
    /// The file names <see cref="ExportPlan"/> will write: the mesh file
    /// (plus the OBJ material file), then the texture files - one shared
    /// composite, the composite's planned per-submesh suffixes, or the PBR
    /// set's per-channel files.
    /// </summary>
    public static class ExportPlanFileList
    {
        public static List<string> Files(ExportPlan plan, LayeredTextureExporter composite,
                                         PbrExporter pbr, string modelName, List<string> notes = null)
        {
            List<string> files = new List<string>();
            if (notes != null) notes.Clear();
            if (plan == null) return files;

            // An empty stem falls back to the model name, then to "Texture" when that is empty
            // too.
            string baseStem = string.IsNullOrEmpty(plan.stem) ? modelName : plan.stem;
            if (string.IsNullOrEmpty(baseStem)) baseStem = "Texture";

            if (plan.meshFormat != MeshExportFormat.None)
            {
                // A stem for mesh names is replaced by the model name for the mesh file only;
                // texture names still use baseStem.
                string meshStem = ExportFileNamer.IsMeshNamesStem(baseStem) ? modelName : baseStem;
                meshStem = TextureExporter.SanitizeFilename(meshStem);
                string meshFile = meshStem + "." + ExportPlan.MeshExtension(plan.meshFormat);
                files.Add(meshFile);
                // Only OBJ writes a material sidecar.
                if (plan.meshFormat == MeshExportFormat.Obj)
                    files.Add(meshStem + ".mtl");
            }

            if (!plan.exportTextures) return files;

            string ext = TextureFileFormats.Extension(plan.format);

            // A shared texture is one composite file only when no PBR set is chosen; with a PBR
            // set it is passed on to PlanSet instead.
            if (plan.sharedTexture && !plan.pbrSet)
            {
                files.Add(ExportFileNamer.Compose(baseStem, NamingConventionCatalog.CompositeSuffix(plan.naming), modelName) + "." + ext);
                return files;
            }

            if (!plan.pbrSet)
            {
                if (composite == null) return files;
                List<string> suffixes = new List<string>();
                // If planning fails, the texture files are left off while any mesh file is kept,
                // so the list never names textures that would not be written.
                if (!composite.PlanSuffixes(plan.allSubmeshes, plan.merge, suffixes, out _, out string comment)) return files;
                string sMetal = NamingConventionCatalog.CompositeSuffix(plan.naming);
                for (int i = 0; i < suffixes.Count; i++)
                    files.Add(ExportFileNamer.Compose(baseStem, suffixes[i] + sMetal, comment) + "." + ext);
                return files;
            }

            if (pbr == null) return files;
            List<string> pbrSuffixes = new List<string>(), pbrMetals = new List<string>();
            if (!pbr.PlanSet(plan.naming, pbrSuffixes, pbrMetals, plan.sharedTexture)) return files;
            for (int i = 0; i < pbrSuffixes.Count; i++)
                files.Add(ExportFileNamer.Compose(baseStem, pbrSuffixes[i], modelName) + "." + ext);
            // Notes are filled only by the PBR path and are cleared on entry, so other paths
            // return them empty.
            if (notes != null) notes.AddRange(pbrMetals);
            return files;
        }

        public static string Describe(List<string> files, int maxNames)
        {
            if (files == null || files.Count == 0) return "Writes nothing.";
            StringBuilder sb = new StringBuilder();
            sb.Append("Writes ").Append(files.Count).Append(files.Count == 1 ? " file: " : " files: ");
            // A maxNames of zero or less lists no names, e.g. five files with 0 gives "Writes 5
            // files:  + 5 more".
            int shown = files.Count < maxNames ? files.Count : maxNames;
            for (int i = 0; i < shown; i++)
            {
                if (i > 0) sb.Append(", ");
                sb.Append(files[i]);
            }
            if (files.Count > shown) sb.Append(" + ").Append(files.Count - shown).Append(" more");
            return sb.ToString();
        }
    }
}
