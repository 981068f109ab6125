/*
 * Maps a texture file name to the paint channel it feeds by splitting the file stem into
 * lower-case alphanumeric tokens and looking them up in suffix tables that EnsureBuilt fills once.
 * Match drops resolution tokens such as 4k and LOD tokens, then scans the remaining tokens from
 * the end. At each position it tries the token joined to the one before it ahead of the token
 * alone, and it stops at the first hit. A hit is either a known map with no channel (matched
 * false, with a note), a packed texture, or a channel with invert and green-flip flags. The
 * largest resolution found anywhere in the name is recorded separately.
 */
using System.Collections.Generic;
using System.Text;
using JalnoNor.PBR;
using UnityEngine;

/// <summary>
/// Every file suffix a Megascans 3D-asset download uses, and where JalnoNor puts it.
///
/// A Megascans 3D asset is a ZIP of a .fbx with .jpg/.png textures beside it and names like
///
///     13TM_Old_Book_12M_full_4k_diffuse.jpg
///     13TM_Old_Book_12M_full_4k_normalOpenGL.jpg
///     13TM_Old_Book_12M_full_4k_gloss.jpg
///     13TM_Old_Book_12M_full_4k_orm.jpg
///     13TM_Old_Book_12M_full_4k_specular.jpg
///     13TM_Old_Book_12M_full_4k_preview.jpg
///
/// Every one of those suffixes is listed below; _specular and _preview are recorded as maps
/// that have no paint channel, so they are never painted into another channel.
/// </summary>
public class MegascansSuffixMap : MonoBehaviour
{
    /// <summary>
    /// Keys must be lower-case: Tokenize lowercases every token and this dictionary uses the
    /// default case-sensitive comparer, so an upper-case key added here would never match.
    /// </summary>
    public Dictionary<string, PaintChannel> channelBySuffix = new Dictionary<string, PaintChannel>();

    /// <summary>Smoothness suffixes; their maps are inverted into roughness.</summary>
    public List<string> glossSuffixes = new List<string>();

    /// <summary>Normal suffixes in DirectX convention, whose green channel gets flipped.</summary>
    public List<string> normalDxSuffixes = new List<string>();

    /// <summary>Textures that pack several maps into one.</summary>
    public List<string> packedSuffixes = new List<string>();

    /// <summary>Known Megascans maps that JalnoNor has no paint channel for.</summary>
    public Dictionary<string, string> unusableBySuffix = new Dictionary<string, string>();

    /// <summary>
    /// Lets the tables be filled once per instance, whether Awake or a direct call to Match reaches
    /// EnsureBuilt first.
    /// </summary>
    private bool built;

    private void Awake()
    {
        EnsureBuilt();
    }

    public void EnsureBuilt()
    {
        if (built)
        {
            return;
        }

        // Marked before filling, so any later call returns at once instead of appending every
        // gloss, DX and packed suffix to its list a second time.
        built = true;

        channelBySuffix["albedo"] = PaintChannel.Albedo;
        channelBySuffix["basecolor"] = PaintChannel.Albedo;
        channelBySuffix["basecolor"] = PaintChannel.Albedo;
        channelBySuffix["diffuse"] = PaintChannel.Albedo;
        channelBySuffix["color"] = PaintChannel.Albedo;
        channelBySuffix["color"] = PaintChannel.Albedo;
        channelBySuffix["col"] = PaintChannel.Albedo;
        channelBySuffix["diff"] = PaintChannel.Albedo;

        channelBySuffix["normal"] = PaintChannel.Normal;
        channelBySuffix["normalgl"] = PaintChannel.Normal;
        channelBySuffix["normalopengl"] = PaintChannel.Normal;
        channelBySuffix["nor"] = PaintChannel.Normal;
        channelBySuffix["norgl"] = PaintChannel.Normal;
        channelBySuffix["nrm"] = PaintChannel.Normal;
        // DirectX-style names share the Normal channel; Resolve sets flipGreen for them because
        // the same names are listed in normalDxSuffixes.
        channelBySuffix["normaldx"] = PaintChannel.Normal;
        channelBySuffix["normaldirectx"] = PaintChannel.Normal;
        channelBySuffix["nordx"] = PaintChannel.Normal;

        channelBySuffix["roughness"] = PaintChannel.Rough;
        channelBySuffix["rough"] = PaintChannel.Rough;
        channelBySuffix["rgh"] = PaintChannel.Rough;
        // Gloss-type names feed the roughness channel; Resolve sets invert for them because the
        // same names are listed in glossSuffixes.
        channelBySuffix["gloss"] = PaintChannel.Rough;
        channelBySuffix["glossiness"] = PaintChannel.Rough;
        channelBySuffix["glossy"] = PaintChannel.Rough;
        channelBySuffix["smoothness"] = PaintChannel.Rough;

        channelBySuffix["ao"] = PaintChannel.AO;
        channelBySuffix["occlusion"] = PaintChannel.AO;
        channelBySuffix["ambientocclusion"] = PaintChannel.AO;

        channelBySuffix["displacement"] = PaintChannel.Height;
        channelBySuffix["disp"] = PaintChannel.Height;
        channelBySuffix["height"] = PaintChannel.Height;
        channelBySuffix["bump"] = PaintChannel.Height;

        channelBySuffix["metalness"] = PaintChannel.Metallic;
        channelBySuffix["metallic"] = PaintChannel.Metallic;
        channelBySuffix["metal"] = PaintChannel.Metallic;

        glossSuffixes.Add("gloss");
        glossSuffixes.Add("glossiness");
        glossSuffixes.Add("glossy");
        glossSuffixes.Add("smoothness");

        normalDxSuffixes.Add("normaldx");
        normalDxSuffixes.Add("normaldirectx");
        normalDxSuffixes.Add("nordx");

        // Packed names have no channel entry; Resolve reports them with packed set and does not
        // set channel.
        packedSuffixes.Add("orm");
        packedSuffixes.Add("arm");
        packedSuffixes.Add("occlusionroughnessmetallic");

        // Resolve checks this table before the packed and channel tables, so a token found here
        // ends the scan with matched false and this text as the note.
        unusableBySuffix["specular"] = "specular color, which a metalness workflow has no slot for";
        unusableBySuffix["spec"] = "specular color, which a metalness workflow has no slot for";
        unusableBySuffix["opacity"] = "opacity, which JalnoNor has no paint channel for yet";
        unusableBySuffix["alpha"] = "opacity, which JalnoNor has no paint channel for yet";
        unusableBySuffix["translucency"] = "translucency, which JalnoNor has no paint channel for yet";
        unusableBySuffix["transmission"] = "translucency, which JalnoNor has no paint channel for yet";
        unusableBySuffix["cavity"] = "a cavity map, which JalnoNor has no paint channel for";
        unusableBySuffix["curvature"] = "a curvature map, which JalnoNor has no paint channel for";
        unusableBySuffix["fuzz"] = "a fuzz map, which JalnoNor has no paint channel for";
        unusableBySuffix["preview"] = "a preview render, not a map";
        unusableBySuffix["thumb"] = "a preview render, not a map";
        unusableBySuffix["thumbnail"] = "a preview render, not a map";
    }

    public MegascansMapMatch Match(string pathOrName)
    {
        EnsureBuilt();

        // A null, empty or non-image name returns this match with none of its fields set by this
        // method; only names that ImageFileExtensions.Matches accepts go on to be tokenized.
        MegascansMapMatch match = new MegascansMapMatch();
        if (string.IsNullOrEmpty(pathOrName))
        {
            return match;
        }

        string fileName = FileNameOf(pathOrName);
        if (!ImageFileExtensions.Matches(fileName))
        {
            return match;
        }

        int extensionDot = fileName.LastIndexOf('.');
        // extensionDot > 0 keeps a name such as .jpg whole instead of leaving an empty stem.
        string stem = extensionDot > 0 ? fileName.Substring(0, extensionDot) : fileName;

        // Read from the unfiltered name because Tokenize removes resolution tokens; for
        // 13TM_Old_Book_12M_full_4k_normalOpenGL.jpg this gives 4096.
        match.resolution = ResolutionOfName(fileName);

        // For that example the tokens are 13tm, old, book, 12m, full and normalopengl; 4k has been
        // removed.
        List<string> tokens = Tokenize(stem);
        // Scanning from the end reaches the map suffix before the asset's own name parts: at i = 5
        // the pair fullnormalopengl misses, then normalopengl alone resolves to Normal.
        for (int i = tokens.Count - 1; i >= 0; i--)
        {
            if (i > 0)
            {
                // The pair is tried before the single token so that split names resolve to the
                // fuller suffix. Normal_DX yields normaldx with flipGreen set, whereas dx alone
                // misses and normal would then match with no flip.
                string pair = tokens[i - 1] + tokens[i];
                if (Resolve(pair, match))
                {
                    return match;
                }
            }

            if (Resolve(tokens[i], match))
            {
                return match;
            }
        }

        return match;
    }

    /// <summary>
    /// Returns true for any known suffix, including the unusable ones, and that is what stops
    /// Match's scan; only the first call that returns true writes into the match.
    /// </summary>
    private bool Resolve(string token, MegascansMapMatch m)
    {
        if (string.IsNullOrEmpty(token))
        {
            return false;
        }

        string reason;
        if (unusableBySuffix.TryGetValue(token, out reason))
        {
            m.matched = false;
            m.suffix = token;
            m.note = reason;
            return true;
        }

        if (packedSuffixes.Contains(token))
        {
            m.matched = true;
            m.packed = true;
            m.suffix = token;
            return true;
        }

        PaintChannel channel;
        if (channelBySuffix.TryGetValue(token, out channel))
        {
            m.matched = true;
            m.channel = channel;
            m.suffix = token;
            m.invert = glossSuffixes.Contains(token);
            m.flipGreen = normalDxSuffixes.Contains(token);
            return true;
        }

        return false;
    }

    public static string FileNameOf(string path)
    {
        if (string.IsNullOrEmpty(path))
        {
            return "";
        }

        // Backslashes become slashes so Windows-style paths split on any platform; a name with no
        // separator is returned unchanged.
        string normalized = path.Replace('\\', '/');
        int slash = normalized.LastIndexOf('/');
        if (slash < 0)
        {
            return normalized;
        }

        return normalized.Substring(slash + 1);
    }

    /// <summary>Lower-cased alphanumeric runs of a file stem, in order.</summary>
    public static List<string> Tokenize(string stem)
    {
        List<string> tokens = new List<string>();
        if (string.IsNullOrEmpty(stem))
        {
            return tokens;
        }

        // Any non-alphanumeric character ends the current token. A token is added only when
        // current is non-empty, so runs of separators produce no empty tokens.
        StringBuilder current = new StringBuilder();
        for (int i = 0; i < stem.Length; i++)
        {
            char c = stem[i];
            if (char.IsLetterOrDigit(c))
            {
                current.Append(char.ToLowerInvariant(c));
            }
            else if (current.Length > 0)
            {
                tokens.Add(current.ToString());
                current.Length = 0;
            }
        }

        if (current.Length > 0)
        {
            tokens.Add(current.ToString());
        }

        // Removal runs backwards so that RemoveAt never shifts an unchecked token into the current
        // index. Tokens such as 4k, 2048 and lod0 are removed; 12m, 100 and 64k stay.
        for (int i = tokens.Count - 1; i >= 0; i--)
        {
            if (IsResolutionToken(tokens[i]) || IsLodToken(tokens[i]))
            {
                tokens.RemoveAt(i);
            }
        }

        return tokens;
    }

    public static int ResolutionOfName(string pathOrName)
    {
        string fileName = FileNameOf(pathOrName);
        int extensionDot = fileName.LastIndexOf('.');
        string stem = extensionDot > 0 ? fileName.Substring(0, extensionDot) : fileName;

        // Splits the same way as Tokenize but without the filtering, so the resolution tokens
        // survive to be measured.
        StringBuilder current = new StringBuilder();
        List<string> tokens = new List<string>();
        for (int i = 0; i < stem.Length; i++)
        {
            char c = stem[i];
            if (char.IsLetterOrDigit(c))
            {
                current.Append(char.ToLowerInvariant(c));
            }
            else if (current.Length > 0)
            {
                tokens.Add(current.ToString());
                current.Length = 0;
            }
        }

        if (current.Length > 0)
        {
            tokens.Add(current.ToString());
        }

        // Keeps the largest value, so a name containing both 2k and 4096 reports 4096; 0 means the
        // name has no resolution token.
        int best = 0;
        for (int i = 0; i < tokens.Count; i++)
        {
            int value = ResolutionValue(tokens[i]);
            if (value > best)
            {
                best = value;
            }
        }

        return best;
    }

    private static int ResolutionValue(string token)
    {
        if (string.IsNullOrEmpty(token))
        {
            return 0;
        }

        int value;

        // A trailing k accepts 1 to 32 and multiplies by 1024: 4k gives 4096, while 64k or a
        // non-numeric prefix gives 0.
        if (token.Length >= 2 && token[token.Length - 1] == 'k')
        {
            if (int.TryParse(token.Substring(0, token.Length - 1), out value) && value > 0 && value <= 32)
            {
                return value * 1024;
            }

            return 0;
        }

        // Bare numbers count only from 256 to 32768, so a 12 or 100 inside an asset name is not
        // read as a size.
        if (int.TryParse(token, out value) && value >= 256 && value <= 32768)
        {
            return value;
        }

        return 0;
    }

    private static bool IsResolutionToken(string token)
    {
        return ResolutionValue(token) > 0;
    }

    private static bool IsLodToken(string token)
    {
        if (string.IsNullOrEmpty(token))
        {
            return false;
        }

        // Ordinal comparison is enough because every token has already been lowercased.
        if (!token.StartsWith("lod", System.StringComparison.Ordinal))
        {
            return false;
        }

        // Plain lod counts, as does lod followed only by digits: lod0 and lod12 match, lodx does
        // not.
        if (token.Length == 3)
        {
            return true;
        }

        for (int i = 3; i < token.Length; i++)
        {
            if (!char.IsDigit(token[i]))
            {
                return false;
            }
        }

        return true;
    }
}
