using UnityEngine;

#pragma warning disable 1591

namespace JalnoNor.PBR
{
    /// <summary>
    /// Material presets for <see cref="BaseMaterialValues"/> - a handful of quick starting
    /// materials the user can pick instead of typing raw numbers.
    /// </summary>
    public static class BaseMaterialPreset
    {
        /// <summary>
        /// Order only matters for the switches below: any value not listed there (including
        /// AllPlastic) falls to the default branch, so a new kind behaves as All Plastic until it
        /// gets its own case.
        /// </summary>
        public enum Kind
        {
            AllPlastic,
            AllMetal,
            Matte,
            Polished,
        }

        /// <summary>Human-readable name for a preset button.</summary>
        public static string DisplayName(Kind kind)
        {
            switch (kind)
            {
                case Kind.AllMetal:   return "All Metal";
                case Kind.Matte:      return "Matte";
                case Kind.Polished:   return "Polished";
                // Out-of-range values also land here, so the button never shows an empty name.
                default:              return "All Plastic";
            }
        }

        /// <summary>One-line tooltip shown on the preset button.</summary>
        public static string Description(Kind kind)
        {
            switch (kind)
            {
                case Kind.AllMetal:
                    return "Make this mesh bare metal underneath. Paint over it, then use the wear tools to chip back down to it.";
                case Kind.Matte:
                    return "Rough, non-reflective surface - chalk, unfinished plastic, flat paint.";
                case Kind.Polished:
                    return "Smooth and reflective - lacquer, glass, polished metal if combined with All Metal.";
                default:
                    return "The default: non-metal, medium roughness. Exactly how a mesh looks with no material set at all.";
            }
        }

        /// <summary>
        /// Overwrites <paramref name="values"/> with this preset's defaults. Only touches the
        /// fields a preset is actually meant to change - e.g. Matte/Polished only change
        /// roughness, so picking one won't reset the albedo the designer already picked.
        /// </summary>
        public static void Apply(BaseMaterialValues values, Kind kind)
        {
            // A null target is ignored rather than thrown on, so callers can pass an unset field.
            if (values == null) return;
            switch (kind)
            {
                case Kind.AllMetal:
                    values.metallic = 1f;
                    values.rough    = 0.25f;
                    // All Metal replaces albedo too, unlike Matte and Polished, which change only
                    // roughness.
                    values.albedo   = new Color(0.72f, 0.73f, 0.75f, 1f); // neutral metal grey
                    break;
                case Kind.Matte:
                    values.rough = 0.80f;
                    break;
                case Kind.Polished:
                    values.rough = 0.10f;
                    break;
                // These three values equal the field initialisers of BaseMaterialValues, so
                // IsDefault() is true afterwards as long as ao and height are still at 1 and 0.5.
                default: // AllPlastic - reset to a neutral starting point
                    values.metallic = 0f;
                    values.rough    = 0.5f;
                    values.albedo   = new Color(0.5f, 0.5f, 0.5f, 1f);
                    break;
            }
            // Clamping also forces albedo alpha to 1, so a preset never leaves a translucent base.
            values.Clamp();
        }
    }
}
