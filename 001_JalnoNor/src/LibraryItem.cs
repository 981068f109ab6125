using System;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// One reusable thing the user has collected - a colour, a real paint shade, a texture, a reference
/// picture, a model or a material. This is the plain record.
///
/// Files that belong to an item are kept as paths relative to the library folder (payload, thumb).
/// </summary>
[Serializable]
public class LibraryItem
{
    /// <summary>
    /// Identity used for duplicate detection in the library and to name the thumbnail file.
    /// PersonalLibrary compares it exactly, so two items that share it count as one.
    /// </summary>
    public string id = "";
    public LibraryItemKind kind = LibraryItemKind.Color;

    public string name = "";
    /// <summary>
    /// Search lower-cases the whole string and does substring matching, so a tag can also match
    /// part of a longer word.
    /// </summary>
    public string tags = "";            // space separated, searched

    public long added;
    public string source = "";          // where it came from, shown in the tooltip

    /// <summary>Path under the library folder. Empty for colours and real paint shades.</summary>
    public string payload = "";

    /// <summary>Path under the library folder, or empty when nothing could be drawn.</summary>
    public string thumb = "";

    // For colour items.
    public string hex = "";

    // For real paint shades.
    public string brand = "";
    public string line = "";
    public string code = "";

    /// <summary>
    /// UI element currently showing this item in the grid.
    /// </summary>
    public VisualElement element;

    /// <summary>
    /// True for colours and real paint shades, which live entirely in the record and have no file
    /// under the library folder.
    /// </summary>
    public bool HasNoPayload()
    {
        return kind == LibraryItemKind.Color || kind == LibraryItemKind.RealPaint;
    }

    public static bool IsReserved(LibraryItemKind k)
    {
        return k == LibraryItemKind.Object || k == LibraryItemKind.Material;
    }

    /// <summary>
    /// Parses hex on every call, so an empty or malformed hex gives white.
    /// </summary>
    public Color RgbColor()
    {
        return HexToColor(hex);
    }

    /// <summary>
    /// Accepts 6-digit hex, with or without a leading '#', letter case ignored. Anything else is white,
    /// which at least makes a bad entry visible instead of silently black.
    /// </summary>
    public static Color HexToColor(string value)
    {
        if (string.IsNullOrEmpty(value))
            return Color.white;

        // Surrounding whitespace is dropped before the optional leading '#' is stripped, so "
        // #ff8000 " is accepted.
        string h = value.Trim();
        if (h.Length > 0 && h[0] == '#')
            h = h.Substring(1);

        // Only the 6-digit form is accepted. 3-digit shorthand and 8-digit forms with alpha both
        // give white.
        if (h.Length != 6)
            return Color.white;

        if (!TryHexByte(h, 0, out int r)) return Color.white;
        if (!TryHexByte(h, 2, out int g)) return Color.white;
        if (!TryHexByte(h, 4, out int b)) return Color.white;

        // Alpha is always opaque. For example "#FF8000" gives r=255, g=128, b=0, which becomes (1,
        // 0.502, 0, 1).
        return new Color(r / 255f, g / 255f, b / 255f, 1f);
    }

    public static string ColorToHex(Color c)
    {
        // Color to Color32 conversion clamps and scales each channel to 0..255. Alpha is dropped,
        // so ColorToHex(HexToColor(x)) gives back the upper-case "#RRGGBB" form of x.
        Color32 c32 = c;
        return "#" + c32.r.ToString("X2") + c32.g.ToString("X2") + c32.b.ToString("X2");
    }

    private static bool TryHexByte(string s, int at, out int value)
    {
        value = 0;
        // The caller has already checked the length is 6, so at+1 is always in range for the
        // offsets 0, 2 and 4 used.
        int hi = HexDigit(s[at]);
        int lo = HexDigit(s[at + 1]);
        if (hi < 0 || lo < 0)
            return false;
        value = hi * 16 + lo;
        return true;
    }

    private static int HexDigit(char c)
    {
        // ASCII only. Other Unicode digit or letter forms give -1, which rejects the whole value.
        if (c >= '0' && c <= '9') return c - '0';
        if (c >= 'a' && c <= 'f') return 10 + (c - 'a');
        if (c >= 'A' && c <= 'F') return 10 + (c - 'A');
        return -1;
    }

    /// <summary>What the slot shows when you hover it.</summary>
    public string Tooltip()
    {
        string title = name;
        if (kind == LibraryItemKind.RealPaint)
        {
            // Brand and line are joined before trimming, so a missing brand or line leaves no
            // leading or trailing space. Code is added only when it is present.
            string bits = brand + " " + line;
            if (!string.IsNullOrEmpty(code))
                bits += " " + code;
            title = bits.Trim() + " " + name;
        }

        string t = title + "\n" + KindLabel(kind);
        if (!string.IsNullOrEmpty(hex))
            t += "   " + hex;
        if (!string.IsNullOrEmpty(tags))
            t += "\nTags: " + tags;
        if (!string.IsNullOrEmpty(source))
            t += "\nFrom: " + source;
        t += "\nDouble-click to use it. Ctrl+click to show the file.";
        return t;
    }

    public static string KindLabel(LibraryItemKind k)
    {
        switch (k)
        {
            case LibraryItemKind.Texture: return "Texture";
            case LibraryItemKind.Reference: return "Reference";
            case LibraryItemKind.Brush: return "Brush";
            case LibraryItemKind.Color: return "Color";
            case LibraryItemKind.RealPaint: return "Real Paint";
            case LibraryItemKind.Object: return "Object";
            case LibraryItemKind.Material: return "Material";
        }
        // Fallback for any enum value not listed above.
        return "Item";
    }
}

/// <summary>
/// Where the personal library lives, and how things in it are named and kept.
///
/// One folder for the whole library. A folder chosen in the preferences wins; otherwise the library
/// sits under the application's persistent data folder.
/// </summary>
public static class LibraryPaths
{
    public const string IndexFileName = "library.txt";
    public const string ItemsFolder = "items";
    public const string ThumbsFolder = "thumbs";

    public static string DefaultRoot()
    {
        return System.IO.Path.Combine(Application.persistentDataPath, "PersonalLibrary");
    }

    public static string Root()
    {
        string configured = UserPreferences.GetLibraryRoot();
        // An empty preference means the default location. A configured path is used as-is even
        // when it no longer exists; RootMissing reports that case.
        return string.IsNullOrEmpty(configured) ? DefaultRoot() : configured;
    }

    /// <summary>
    /// True when a folder was configured and is now missing - a moved drive, a renamed folder. Opening an
    /// empty library in that case would look like the user deleted everything, so the UI warns instead.
    /// </summary>
    public static bool RootMissing()
    {
        string configured = UserPreferences.GetLibraryRoot();
        return !string.IsNullOrEmpty(configured) && !System.IO.Directory.Exists(configured);
    }

    public static string IndexFile()
    {
        return System.IO.Path.Combine(Root(), IndexFileName);
    }

    public static string ItemsDir(LibraryItemKind kind)
    {
        // One subfolder per kind, named by the enum's ToString, e.g. <root>/items/Texture.
        // Renaming an enum member therefore moves where new files of that kind go.
        return System.IO.Path.Combine(System.IO.Path.Combine(Root(), ItemsFolder), kind.ToString());
    }

    public static string ThumbsDir()
    {
        return System.IO.Path.Combine(Root(), ThumbsFolder);
    }

    public static string Absolute(string relative)
    {
        // Empty stays empty, so items without a payload or thumbnail never resolve to the library
        // root itself.
        if (string.IsNullOrEmpty(relative))
            return "";
        // Relative paths always store '/' so they are readable on every platform.
        return System.IO.Path.Combine(Root(), relative.Replace('/', System.IO.Path.DirectorySeparatorChar));
    }

    public static string Relative(string absolute)
    {
        if (string.IsNullOrEmpty(absolute))
            return "";
        string root = Root();
        // Paths under the root become root-relative with '/' separators. Any other path is kept
        // whole, with only its separators normalised.
        if (absolute.StartsWith(root))
            return absolute.Substring(root.Length).TrimStart('/', '\\').Replace('\\', '/');
        return absolute.Replace('\\', '/');
    }

    /// <summary>Creates the folders for a kind. Returns false if the drive is unusable.</summary>
    public static bool EnsureFolders(LibraryItemKind kind)
    {
        // Each CreateDirectory call succeeds when the folder already exists, so this is safe to
        // call before every add.
        try
        {
            System.IO.Directory.CreateDirectory(Root());
            System.IO.Directory.CreateDirectory(ThumbsDir());
            System.IO.Directory.CreateDirectory(ItemsDir(kind));
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Lower-case letters, digits and single underscores, never leads or trails with one. Stripping every
    /// '.' also removes "..", so a crafted name cannot climb out of the library folder.
    /// </summary>
    public static string Sanitize(string name)
    {
        if (string.IsNullOrEmpty(name))
            return "item";

        var sb = new System.Text.StringBuilder(name.Length);
        bool lastUnderscore = false;
        // Output is capped at 48 characters. Characters that are not ASCII letters or digits
        // collapse into a single underscore, and the sb.Length > 0 check stops any underscore from
        // being emitted first.
        for (int i = 0; i < name.Length && sb.Length < 48; i++)
        {
            char c = name[i];
            if ((c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9'))
            {
                sb.Append(char.ToLowerInvariant(c));
                lastUnderscore = false;
            }
            else if (!lastUnderscore && sb.Length > 0)
            {
                sb.Append('_');
                lastUnderscore = true;
            }
        }

        // The Trim removes the one underscore a trailing run can leave. For example "My Brush.v2!"
        // becomes "my_brush_v2".
        string result = sb.ToString().Trim('_');
        // Names with no ASCII letters or digits, such as all punctuation or all non-Latin text,
        // fall back to "item".
        return result.Length == 0 ? "item" : result;
    }

    /// <summary>The sanitized name plus the first eight characters of a content hash.</summary>
    public static string MakeId(string displayName, string contentHash)
    {
        // With no hash, every item with the same sanitized name gets the same id. Commit then
        // treats them as duplicates.
        string h = string.IsNullOrEmpty(contentHash) ? "00000000" : contentHash;
        if (h.Length > 8)
            h = h.Substring(0, 8);
        // For example, name "Rust Red" with hash "a1b2c3d4e5" gives "rust_red_a1b2c3d4".
        return Sanitize(displayName) + "_" + h;
    }

    /// <summary>
    /// FNV-1a, 32 bit. Cheap, dependency-free and stable across platforms and runs.
    /// </summary>
    public static string HashBytes(byte[] data)
    {
        // Empty and null input share the same fixed result instead of the FNV offset basis.
        if (data == null || data.Length == 0)
            return "00000000";
        // Standard 32-bit FNV offset basis. The multiply below uses the FNV prime and wraps modulo
        // 2^32 because uint arithmetic is unchecked by default.
        uint h = 2166136261;
        for (int i = 0; i < data.Length; i++)
        {
            h = h ^ data[i];
            h = h * 16777619;
        }
        // Always 8 lower-case hex digits, which fits the 8-character cut in MakeId.
        return h.ToString("x8");
    }

    public static string HashText(string text)
    {
        if (string.IsNullOrEmpty(text))
            return "00000000";
        return HashBytes(System.Text.Encoding.UTF8.GetBytes(text));
    }
}

/// <summary>
/// Small thumbnails for the grid: a 128 px read-back of a texture, or a flat colour chip. The item's
/// own file is never modified.
/// </summary>
public static class LibraryThumbnailMaker
{
    public const int Size = 128;

    /// <summary>
    /// Reset at the start of each Write. Holds the last failure so the caller can show it after an
    /// empty return.
    /// </summary>
    public static string lastError = "";

    public static string Write(LibraryItem item, Texture2D source)
    {
        lastError = "";
        if (item == null)
            return "";

        Texture2D thumb = null;
        try
        {
            if (source != null)
                thumb = Downscale(source);
            else
                thumb = FlatColor(item.RgbColor(), item.kind == LibraryItemKind.RealPaint);

            if (thumb == null)
                return "";

            byte[] png = thumb.EncodeToPNG();
            if (png == null || png.Length == 0)
                return "";

            System.IO.Directory.CreateDirectory(LibraryPaths.ThumbsDir());
            // Named by id, so a second item with the same id overwrites this file.
            string file = System.IO.Path.Combine(LibraryPaths.ThumbsDir(), item.id + ".png");
            System.IO.File.WriteAllBytes(file, png);
            return LibraryPaths.Relative(file);
        }
        catch (Exception ex)
        {
            lastError = "JalnoNor could not write a library thumbnail. Details: " + ex.Message;
            return "";
        }
        finally
        {
            // The thumbnail texture is only needed for encoding. It is destroyed on every path,
            // including failures, so GPU memory does not leak.
            if (thumb != null)
                UnityEngine.Object.Destroy(thumb);
        }
    }

    public static Texture2D Read(LibraryItem item)
    {
        if (item == null || string.IsNullOrEmpty(item.thumb))
            return null;

        string file = LibraryPaths.Absolute(item.thumb);
        try
        {
            if (!System.IO.File.Exists(file))
                return null;

            byte[] data = System.IO.File.ReadAllBytes(file);
            // The 2x2 size is a placeholder. LoadImage resizes the texture to the PNG's own
            // dimensions.
            var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            if (!tex.LoadImage(data))
            {
                // A failed decode leaves a texture nobody owns, so it is destroyed here. On
                // success the caller owns the returned texture.
                UnityEngine.Object.Destroy(tex);
                return null;
            }
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Bilinear;
            return tex;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// A square Size x Size read-back of the source, drawn centred and fitted inside the square.
    /// Dimensions are clamped to at least 1 so the scale never divides by zero.
    /// </summary>
    public static Texture2D Downscale(Texture2D source)
    {
        if (source == null)
            return null;

        RenderTexture rt = RenderTexture.GetTemporary(Size, Size, 0,
            RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
        // ReadPixels reads from the active render texture. The previous target is restored in
        // finally so other rendering is not left drawing into rt.
        RenderTexture previous = RenderTexture.active;
        Texture2D readback = null;
        try
        {
            RenderTexture.active = rt;
            // Clears to transparent, so areas outside a non-square source stay see-through in the
            // PNG.
            GL.Clear(true, true, new Color(0f, 0f, 0f, 0f));

            float w = Mathf.Max(1, source.width);
            float h = Mathf.Max(1, source.height);

            // Pixel rectangle in the target, centred, never scaled above the source's own size.
            float fill = Mathf.Min(1f, Mathf.Min(Size / w, Size / h));
            float dstW = w * fill;
            float dstH = h * fill;
            float dstX = (Size - dstW) * 0.5f;
            float dstY = (Size - dstH) * 0.5f;

            GL.PushMatrix();
            GL.LoadPixelMatrix(0, Size, Size, 0);
            Graphics.DrawTexture(new Rect(dstX, dstY, dstW, dstH), source);
            GL.PopMatrix();

            readback = new Texture2D(Size, Size, TextureFormat.RGBA32, false);
            readback.ReadPixels(new Rect(0, 0, Size, Size), 0, 0, false);
            readback.Apply(false, false);
            readback.wrapMode = TextureWrapMode.Clamp;
            return readback;
        }
        catch
        {
            if (readback != null)
                UnityEngine.Object.Destroy(readback);
            return null;
        }
        finally
        {
            RenderTexture.active = previous;
            RenderTexture.ReleaseTemporary(rt);
        }
    }

    /// <summary>A plain chip in the given colour, optionally with a small jar band for real paint.</summary>
    public static Texture2D FlatColor(Color color, bool drawJar)
    {
        var tex = new Texture2D(Size, Size, TextureFormat.RGBA32, false);

        Color32 flat = color;
        flat.a = 255;
        // Fixed light grey used for the real-paint label band.
        Color32 jar = new Color32(176, 178, 181, 255);

        Color32[] px = new Color32[Size * Size];
        for (int i = 0; i < px.Length; i++)
            px[i] = flat;

        if (drawJar)
        {
            // A plain flat band where a jar label would be, rather than drawing a picture of a jar.
            int label = Size * 103 / 128;
            int inset = Size * 25 / 128;
            // Rows start at index 0 at the bottom in Texture2D, so the band is drawn along the
            // chip's top edge.
            for (int y = label; y < Size; y++)
                for (int x = inset; x < Size - inset; x++)
                    px[y * Size + x] = jar;
        }

        tex.SetPixels32(px);
        tex.Apply(false, false);
        tex.wrapMode = TextureWrapMode.Clamp;
        tex.filterMode = FilterMode.Bilinear;
        return tex;
    }
}
