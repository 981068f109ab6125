using System.Text;

namespace JalnoNor.Grass
{
    /// <summary>
    /// What each target engine expects of a foliage card: its alpha-test cutoff, the green
    /// direction of its normal maps, whether it needs card meshes, and the import notes for the README.
    /// </summary>
    public static class GrassEnginePreset
    {
        /// <summary>Dropdown labels, in <see cref="GrassEngine"/> order.</summary>
        public static readonly string[] Names = new string[]
        {
            "Unity", "Unreal Engine", "Godot", "All (Unity + Unreal + Godot)",
        };

        /// <summary>The engines one export writes for: the engine itself, or all three for All.</summary>
        public static GrassEngine[] Targets(GrassEngine engine)
        {
            return engine == GrassEngine.All
                ? new GrassEngine[] { GrassEngine.Unity, GrassEngine.Unreal, GrassEngine.Godot }
                : new GrassEngine[] { engine };
        }

        /// <summary>Alpha-test threshold the engine's default foliage material uses (Unreal's mask clip is 1/3).</summary>
        public static float AlphaCutoff(GrassEngine engine)
        {
            return engine == GrassEngine.Unreal ? 0.333f : 0.5f;
        }

        /// <summary>Unity and Godot read OpenGL normal maps (green up); Unreal reads DirectX ones (green down).</summary>
        public static bool NormalGreenUp(GrassEngine engine)
        {
            return engine != GrassEngine.Unreal;
        }

        /// <summary>Unreal and Godot need geometry for a card; Unity's terrain detail slot takes the bare texture.</summary>
        public static bool WantsCardMeshes(GrassEngine engine)
        {
            return engine != GrassEngine.Unity;
        }

        /// <summary>Unity's SpeedTree-style shaders take an "Extra" pack; Unreal and Godot an ORM pack.</summary>
        public static bool WantsOrm(GrassEngine engine)
        {
            return engine != GrassEngine.Unity;
        }

        /// <summary>Import notes for one engine, naming the files the export wrote.</summary>
        public static string ImportNotes(GrassEngine engine, string stem, bool hardAlpha)
        {
            float cutoff = AlphaCutoff(engine);
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("== " + Names[(int)engine] + " ==");
            switch (engine)
            {
                case GrassEngine.Unity:
                    sb.AppendLine("- " + stem + "_BaseColor.png: Texture Type Default, sRGB ON, Alpha Is Transparency ON,");
                    sb.AppendLine("  Mip Maps Preserve Coverage ON with Alpha Cutoff " + cutoff.ToString("0.00") + ".");
                    sb.AppendLine("- Normal map: Texture Type Normal map (OpenGL, green up).");
                    sb.AppendLine("- Translucency, wind mask and " + stem + "_Extra.png (R smoothness, G metallic, B AO): sRGB OFF.");
                    sb.AppendLine("- Terrain: Paint Details > Edit Details > Add Grass Texture, or use a card mesh as a detail mesh.");
                    break;
                case GrassEngine.Unreal:
                    sb.AppendLine("- " + stem + "_BaseColor.png: sRGB ON; Alpha Coverage Thresholds (0,0,0," + cutoff.ToString("0.00") + ") + Preserve Border.");
                    sb.AppendLine("- Normal map: " + stem + "_Normal_DX.png, compression Normalmap (DirectX, green down).");
                    sb.AppendLine("- " + stem + "_ORM.png (R AO, G roughness, B metallic): compression Masks, sRGB OFF.");
                    sb.AppendLine("- Material: Blend Mode Masked, Shading Model Two Sided Foliage, Opacity Mask Clip " + cutoff.ToString("0.000") + ";");
                    sb.AppendLine("  translucency into Subsurface Color, wind mask into SimpleGrassWind's WindWeight.");
                    sb.AppendLine("- Import the card OBJ as a Static Mesh for the Foliage tool.");
                    break;
                default:
                    sb.AppendLine("- " + stem + "_BaseColor.png: albedo, Transparency Alpha Scissor, threshold " + cutoff.ToString("0.00") + ".");
                    sb.AppendLine("  Godot has no preserve-coverage import; the Soft alpha profile keeps distant cards fuller.");
                    sb.AppendLine("- Normal map: OpenGL (green up), import as Normal Map.");
                    sb.AppendLine("- " + stem + "_ORM.png: ORMMaterial3D's ORM texture. Translucency into Backlight.");
                    sb.AppendLine("- Import the card OBJ and use it in a MultiMeshInstance3D.");
                    break;
            }
            sb.AppendLine("- Alpha profile: " + (hardAlpha ? "Hard (alpha is 0 or 1)." : "Soft (painted gradient kept)."));
            return sb.ToString();
        }
    }
}
