using UnityEngine;

namespace JalnoNor.PBR
{
    /// <summary>
    /// The glass library: each kind sets the base material (tint, roughness, metallic, occlusion)
    /// and the optical values (transmission, index of refraction, frosting) in one go.
    /// </summary>
    public static class GlassMaterialPreset
    {
        public enum Kind
        {
            ClearGlass,
            WindowGlass,
            Windshield,
            DirtyGlass,
            FrostedGlass,
            TintedGlass,
            Acrylic,
            Crystal,
            Water,
        }

        /// <summary>Human-readable name for a preset tile.</summary>
        public static string DisplayName(Kind kind)
        {
            switch (kind)
            {
                case Kind.WindowGlass:  return "Window Glass";
                case Kind.Windshield:   return "Windshield";
                case Kind.DirtyGlass:   return "Dirty Glass";
                case Kind.FrostedGlass: return "Frosted Glass";
                case Kind.TintedGlass:  return "Tinted Glass";
                case Kind.Acrylic:      return "Acrylic";
                case Kind.Crystal:      return "Crystal";
                case Kind.Water:        return "Water";
                default:                return "Clear Glass";
            }
        }

        /// <summary>One-line tooltip of a preset tile.</summary>
        public static string Description(Kind kind)
        {
            switch (kind)
            {
                case Kind.WindowGlass:  return "Float glass with a faint green edge tint.";
                case Kind.Windshield:   return "Laminated car glass: slightly tinted, very smooth.";
                case Kind.DirtyGlass:   return "Glass under dust and smears: rougher and less see-through.";
                case Kind.FrostedGlass: return "Sand-blasted glass: light passes, the view blurs.";
                case Kind.TintedGlass:  return "Dark smoked glass that lets little light through.";
                case Kind.Acrylic:      return "Clear plastic sheet: a little softer than glass.";
                case Kind.Crystal:      return "Lead crystal: brilliant and perfectly clear.";
                case Kind.Water:        return "Still water: clear with a blue cast.";
                default:                return "Plain clear glass: smooth, non-metal, almost fully see-through.";
            }
        }

        /// <summary>Writes the kind's base material and optical values; a null side is skipped.</summary>
        public static void ApplyBoth(BaseMaterialValues values, GlassOpticalValues glass, Kind kind)
        {
            Color tint; float rough, transmission, ior, frost = 0f;
            switch (kind)
            {
                case Kind.WindowGlass:  tint = new Color(0.80f, 0.93f, 0.84f); rough = 0.05f; transmission = 0.85f; ior = 1.52f; break;
                case Kind.Windshield:   tint = new Color(0.72f, 0.82f, 0.86f); rough = 0.04f; transmission = 0.80f; ior = 1.52f; break;
                case Kind.DirtyGlass:   tint = new Color(0.80f, 0.78f, 0.70f); rough = 0.45f; transmission = 0.55f; ior = 1.5f; break;
                case Kind.FrostedGlass: tint = new Color(0.88f, 0.90f, 0.92f); rough = 0.7f;  transmission = 0.6f;  ior = 1.5f; frost = 0.85f; break;
                case Kind.TintedGlass:  tint = new Color(0.40f, 0.46f, 0.52f); rough = 0.05f; transmission = 0.35f; ior = 1.52f; break;
                case Kind.Acrylic:      tint = new Color(0.90f, 0.91f, 0.88f); rough = 0.1f;  transmission = 0.88f; ior = 1.49f; break;
                case Kind.Crystal:      tint = new Color(0.94f, 0.94f, 1.00f); rough = 0.02f; transmission = 0.95f; ior = 1.7f; break;
                case Kind.Water:        tint = new Color(0.60f, 0.84f, 0.95f); rough = 0.02f; transmission = 0.9f;  ior = 1.33f; break;
                default:                tint = new Color(0.86f, 0.92f, 0.95f); rough = 0.03f; transmission = 0.92f; ior = 1.5f; break;
            }
            if (values != null)
            {
                values.albedo = tint;
                values.rough = rough;
                values.metallic = 0f;
                values.ao = 1f;
            }
            if (glass != null)
            {
                glass.transmission = transmission;
                glass.ior = ior;
                glass.frost = frost;
            }
        }
    }
}
