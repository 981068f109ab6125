using System.Collections.Generic;

/// <summary>
/// The Counter-Strike finish styles a finish file can name, numbered as the game numbers them,
/// with what each needs: a packed red/green/blue layer mask, a full-colour pattern, or no texture,
/// laid on the UVs or sprayed on from six directions, and how many colours it reads.
/// </summary>
public static class CS2FinishStyle
{
    /// <summary>What the pattern image holds.</summary>
    public enum PatternKind
    {
        /// <summary>No texture; the style is colours only.</summary>
        None,
        /// <summary>Up to three masks, one per red/green/blue channel, tinted by the colours.</summary>
        Packed,
        /// <summary>A full-colour image laid on as painted.</summary>
        FullColor,
    }

    /// <summary>How the game puts the pattern on the weapon.</summary>
    public enum Application
    {
        UV,
        Triplanar,
    }

    /// <summary>One style's description.</summary>
    public class Descriptor
    {
        public int styleNumber;
        public string displayName;
        public string note;
        public PatternKind pattern;
        public Application application;
        public int colorCount;
        public string[] colorLabels;
        public float defaultScale = 1f;
        public int defaultPhong = 32;

        public bool NeedsTexture()
        {
            return pattern != PatternKind.None;
        }
    }

    private static readonly List<Descriptor> all = new List<Descriptor>
    {
        new Descriptor { styleNumber = 1, displayName = "Solid Color", pattern = PatternKind.None, application = Application.UV, colorCount = 4,
            colorLabels = new[] { "Base", "Detail 1", "Detail 2", "Detail 3" },
            note = "Flat colours on the weapon's material groups; no texture is written." },
        new Descriptor { styleNumber = 2, displayName = "Hydrographic", pattern = PatternKind.Packed, application = Application.UV, colorCount = 4,
            colorLabels = new[] { "Base", "Red channel", "Green channel", "Blue channel" },
            note = "A dipped film: up to three painted layers, each tinted by its colour over the base." },
        new Descriptor { styleNumber = 3, displayName = "Spray Paint", pattern = PatternKind.Packed, application = Application.Triplanar, colorCount = 4,
            colorLabels = new[] { "Base", "Red channel", "Green channel", "Blue channel" }, defaultScale = 2f,
            note = "Stencilled spray layers, projected from six directions." },
        new Descriptor { styleNumber = 4, displayName = "Anodized", pattern = PatternKind.None, application = Application.UV, colorCount = 1,
            colorLabels = new[] { "Anodized colour" }, defaultPhong = 64,
            note = "A single tinted metal coat; no texture is written." },
        new Descriptor { styleNumber = 5, displayName = "Anodized Multicolored", pattern = PatternKind.Packed, application = Application.UV, colorCount = 4,
            colorLabels = new[] { "Base", "Red channel", "Green channel", "Blue channel" }, defaultPhong = 64,
            note = "Anodized metal with up to three masked colour areas." },
        new Descriptor { styleNumber = 6, displayName = "Anodized Airbrushed", pattern = PatternKind.Packed, application = Application.Triplanar, colorCount = 4,
            colorLabels = new[] { "Base", "Red channel", "Green channel", "Blue channel" }, defaultPhong = 64, defaultScale = 2f,
            note = "Airbrushed masks over anodized metal, projected from six directions." },
        new Descriptor { styleNumber = 7, displayName = "Custom Paint Job", pattern = PatternKind.FullColor, application = Application.UV, colorCount = 1,
            colorLabels = new[] { "Wear colour" },
            note = "The painted texture exactly as painted, laid on the weapon's UVs." },
        new Descriptor { styleNumber = 8, displayName = "Patina", pattern = PatternKind.FullColor, application = Application.UV, colorCount = 1,
            colorLabels = new[] { "Patina tint" }, defaultPhong = 16,
            note = "A full-colour pattern aged into the metal." },
        new Descriptor { styleNumber = 9, displayName = "Gunsmith", pattern = PatternKind.FullColor, application = Application.UV, colorCount = 1,
            colorLabels = new[] { "Wear colour" },
            note = "A full-colour pattern with the metal showing through where it wears." },
    };

    public static List<Descriptor> All()
    {
        return all;
    }

    /// <summary>The style with this number, or null.</summary>
    public static Descriptor ByNumber(int styleNumber)
    {
        foreach (Descriptor d in all) if (d.styleNumber == styleNumber) return d;
        return null;
    }

    /// <summary>Dropdown labels in <see cref="All"/> order, e.g. "7 - Custom Paint Job".</summary>
    public static List<string> DisplayNames()
    {
        List<string> names = new List<string>();
        foreach (Descriptor d in all) names.Add(d.styleNumber + " - " + d.displayName);
        return names;
    }

    public static string[] ColorLabels(Descriptor d)
    {
        return d != null && d.colorLabels != null ? d.colorLabels : new string[0];
    }
}
