using System.Collections.Generic;

namespace JalnoNor.Export
{
    /// <summary>
    /// The naming conventions in menu order, with their labels, descriptions and the suffix the
    /// color (composite) texture gets under each.
    /// </summary>
    public static class NamingConventionCatalog
    {
        public static readonly NamingConvention Default = NamingConvention.Albedo;

        static readonly NamingConvention[] Ordered = { NamingConvention.Albedo, NamingConvention.BaseColor, NamingConvention.Diffuse };

        public static List<string> Labels()
        {
            var labels = new List<string>(Ordered.Length);
            foreach (var n in Ordered) labels.Add(Label(n));
            return labels;
        }

        public static string Label(NamingConvention n)
        {
            switch (n)
            {
                case NamingConvention.BaseColor: return "name_BaseColor (Unreal, Substance)";
                case NamingConvention.Diffuse: return "name_diffuse (Blender, classic)";
                default: return "name_albedo (Unity)";
            }
        }

        public static string Description(NamingConvention n)
        {
            switch (n)
            {
                case NamingConvention.BaseColor:
                    return "Unreal and Substance style: Model_BaseColor, Model_Normal, Model_Roughness, Model_Metallic.";
                case NamingConvention.Diffuse:
                    return "Classic style: Model_diffuse, Model_normal, Model_roughness, Model_metallic.";
                default:
                    return "Unity style: Model_albedo, Model_normal, Model_metallic, Model_smoothness.";
            }
        }

        /// <summary>The suffix of the color texture, e.g. "_albedo".</summary>
        public static string CompositeSuffix(NamingConvention n)
        {
            switch (n)
            {
                case NamingConvention.BaseColor: return "_BaseColor";
                case NamingConvention.Diffuse: return "_diffuse";
                default: return "_albedo";
            }
        }

        /// <summary>Menu position; an unknown value maps to the Default's.</summary>
        public static int IndexOf(NamingConvention n)
        {
            int i = System.Array.IndexOf(Ordered, n);
            return i >= 0 ? i : System.Array.IndexOf(Ordered, Default);
        }

        /// <summary>Out-of-range indexes fall back to Default.</summary>
        public static NamingConvention FromIndex(int index)
        {
            return index >= 0 && index < Ordered.Length ? Ordered[index] : Default;
        }

        /// <summary>A stored value back to the enum; unknown values give Default.</summary>
        public static NamingConvention FromInt(int value)
        {
            foreach (var n in Ordered) if ((int)n == value) return n;
            return Default;
        }
    }
}
