using System.Text;

/// <summary>Names that are safe in OBJ/MTL statements and as file names.</summary>
public static class ObjNameSanitizer
{
    /// <summary>
    /// A file base name: letters, digits, '-', '_' and '.' kept, anything else (spaces, path
    /// characters) becomes '_'; "model" when nothing is left.
    /// </summary>
    public static string FileBase(string name)
    {
        string clean = Clean(name);
        return clean.Length > 0 ? clean : "model";
    }

    /// <summary>A material name without whitespace (MTL names end at a space), or the cleaned fallback when empty.</summary>
    public static string MaterialName(string raw, string fallback)
    {
        string clean = Clean(raw);
        if (clean.Length > 0) return clean;
        clean = Clean(fallback);
        return clean.Length > 0 ? clean : "material";
    }

    static string Clean(string name)
    {
        if (string.IsNullOrEmpty(name)) return "";
        var sb = new StringBuilder(name.Length);
        foreach (char c in name.Trim())
        {
            sb.Append(char.IsLetterOrDigit(c) && c < 128 || c == '-' || c == '_' || c == '.' ? c : '_');
        }
        return sb.ToString().Trim('.');
    }
}
