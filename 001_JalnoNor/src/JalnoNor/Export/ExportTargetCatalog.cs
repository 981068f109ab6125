using System.Collections.Generic;
using JalnoNor.AssetForge;

namespace JalnoNor.Export
{
    /// <summary>
    /// Maps <see cref="ExportTarget"/> to what the Export menu shows, so the menu labels and the
    /// exporter behavior share one definition. Targets:
    ///
    ///   CompositePng  - PNG, visible layers flattened.
    ///   Pbr           - separate PNGs per map type, art-friendly names, OpenGL +Y normals.
    ///   RobloxPbr     - the same separate PNGs, shaped for Roblox SurfaceAppearance: roughness (not smoothness).
    ///   PrintGlb      - one GLB with the painted color as its base texture, for color 3D printing.
    /// </summary>
    public static class ExportTargetCatalog
    {
        public static readonly ExportTarget Default = ExportTarget.CompositePng;

        // Display order is the order here; ToInt/FromInt use the enum values, not this order.
        static readonly ExportTarget[] Ordered = new ExportTarget[]
        {
            ExportTarget.CompositePng,
            ExportTarget.Pbr,
            ExportTarget.RobloxPbr,
            ExportTarget.PrintGlb
        };

        public static ExportTarget[] All()
        {
            // Returns a copy so callers cannot reorder the catalog itself.
            var a = new ExportTarget[Ordered.Length];
            for (int i = 0; i < Ordered.Length; i++) a[i] = Ordered[i];
            return a;
        }

        public static List<string> Labels()
        {
            var a = new List<string>(Ordered.Length);
            for (int i = 0; i < Ordered.Length; i++) a.Add(Label(Ordered[i]));
            return a;
        }

        public static string Label(ExportTarget t)
        {
            switch (t)
            {
                case ExportTarget.Pbr:          return "PBR";
                case ExportTarget.RobloxPbr:    return "Roblox PBR";
                case ExportTarget.PrintGlb:     return "3D Print (GLB)";
                case ExportTarget.CompositePng: return "Composite Texture (PNG)";
            }
            return "Composite Texture (PNG)";
        }

        /// <summary>One sentence for the export window's selected-format note.</summary>
        public static string Description(ExportTarget t)
        {
            switch (t)
            {
                case ExportTarget.Pbr:
                    return "Albedo, normal, roughness and metallic as separate PNGs with art-friendly names. OpenGL +Y normals.";
                case ExportTarget.RobloxPbr:
                    return "Four SurfaceAppearance maps - Color, Normal, Metalness, Roughness - for any Roblox MeshPart (props, vehicles, UGC accessories, not just avatars). Separate PNGs, roughness (not smoothness), no AO or height.";
                case ExportTarget.PrintGlb:
                    return "The whole model and its painted color in ONE .glb file, textures embedded. For color 3D printers and print services. Shape and color only - no normal, metallic, roughness or height map is carried.";
                case ExportTarget.CompositePng:
                    return "The painted texture as PNG, visible layers composited. Asks for all/one submesh and merged or separate layer files.";
            }
            return "The painted texture as PNG, visible layers composited. Asks for all/one submesh and merged or separate layer files.";
        }

        /// <summary>
        /// Unknown targets map to the Default's menu position rather than -1.
        /// </summary>
        public static int IndexOf(ExportTarget t) { for (int i = 0; i < Ordered.Length; i++) if (Ordered[i] == t) return i; return IndexOf(Default); }
        /// <summary>
        /// Out-of-range indexes, including -1 from an empty selection, fall back to Default.
        /// </summary>
        public static ExportTarget FromIndex(int index) { return (index >= 0 && index < Ordered.Length) ? Ordered[index] : Default; }

        public static int ToInt(ExportTarget t) { return (int)t; }
        public static ExportTarget FromInt(int v)
        {
            // Only values listed in Ordered are accepted; a stored int from an unknown enum value
            // becomes Default.
            for (int i = 0; i < Ordered.Length; i++) if ((int)Ordered[i] == v) return Ordered[i];
            return Default;
        }

        /// <summary>
        /// Stable string keys for saved settings; changing one makes old saves parse to Default.
        /// </summary>
        public static string Key(ExportTarget t)
        {
            switch (t)
            {
                case ExportTarget.Pbr:          return "pbr";
                case ExportTarget.RobloxPbr:    return "robloxPbr";
                case ExportTarget.PrintGlb:     return "printGlb";
                case ExportTarget.CompositePng: return "compositePng";
            }
            return "compositePng";
        }

        public static ExportTarget Parse(string key)
        {
            // Null, empty and unknown keys all give Default, so loading never fails.
            if (string.IsNullOrEmpty(key)) return Default;
            for (int i = 0; i < Ordered.Length; i++)
                if (Key(Ordered[i]) == key) return Ordered[i];
            return Default;
        }

        /// <summary>True for the targets that write a separate file per texture map (PBR family).</summary>
        public static bool IsPbrSet(ExportTarget t)
        {
            return t == ExportTarget.Pbr || t == ExportTarget.RobloxPbr;
        }

        public static bool IsMeshFile(ExportTarget t)
        {
            return t == ExportTarget.PrintGlb;
        }

        /// <summary>
        /// Which engine a target is meant for: RobloxPbr is Roblox, the rest are Unity.
        /// </summary>
        public static TargetEngine Engine(ExportTarget t)
        {
            return t == ExportTarget.RobloxPbr ? TargetEngine.Roblox : TargetEngine.Unity;
        }
    }
}
