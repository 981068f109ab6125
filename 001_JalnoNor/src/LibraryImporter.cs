using System;
using UnityEngine;

/// <summary>
/// Turns something into a LibraryItem and puts it in the library folder:
/// a Color typed in by hand, a Real Paint logged with its brand, line, code
/// and swatch, a file copied in, or a picture held in memory.
/// </summary>
public static class LibraryImporter
{
    public static string lastError = "";

    /// <summary>
    /// A plain color. The exact value is stored as hex, and an unnamed color
    /// is named after it.
    /// </summary>
    public static LibraryItem MakeColor(Color color, string name)
    {
        lastError = "";

        string hex = LibraryItem.ColorToHex(color);
        // An unnamed color takes its hex as its name, so it never shows up blank.
        if (string.IsNullOrEmpty(name)) name = hex;

        var item = new LibraryItem
        {
            kind = LibraryItemKind.Color,
            name = name,
            hex = hex,
            added = NowSeconds(),
            id = LibraryPaths.MakeId(name, LibraryPaths.HashText(hex + "|" + name))
        };
        return Finish(item, null);
    }

    /// <summary>
    /// A real paint: brand, line, code, name and a hex swatch. The id ignores
    /// the timestamp so re-entering the same paint finds the existing one.
    /// </summary>
    public static LibraryItem MakeRealPaint(string brand, string line, string code, string paintName, string hex, Color color)
    {
        lastError = "";
        // A missing hex is derived from the color, so every paint record carries a swatch.
        if (string.IsNullOrEmpty(hex)) hex = LibraryItem.ColorToHex(color);

        var item = new LibraryItem
        {
            kind = LibraryItemKind.RealPaint,
            brand = brand == null ? "" : brand,
            line = line == null ? "" : line,
            code = code == null ? "" : code,
            name = paintName == null ? "" : paintName,
            hex = hex,
            added = NowSeconds()
        };

        // The key leaves out hex and time, so re-entering the same brand, line, code and name
        // gives the same id.
        string key = item.brand + "|" + item.line + "|" + item.code + "|" + item.name;
        // Trim drops the spaces left by empty parts, for example an empty brand.
        string label = (item.brand + " " + item.code + " " + item.name).Trim();
        item.id = LibraryPaths.MakeId(label, LibraryPaths.HashText(key));
        return Finish(item, null);
    }

    /// <summary>
    /// A file the user added by hand: copy it into the kind's folder, keep a
    /// pointer to where it came from, and make its thumbnail. The payload is
    /// the bytes unchanged.
    ///
    /// Reserved kinds are refused rather than storing bytes nothing can read.
    /// </summary>
    public static LibraryItem MakeFromFile(string path, LibraryItemKind kind)
    {
        lastError = "";
        // Reserved kinds and missing files are refused before any byte is read or written.
        if (string.IsNullOrEmpty(path) || !System.IO.File.Exists(path))
        {
            lastError = "JalnoNor could not find that file.";
            return null;
        }
        if (LibraryItem.IsReserved(kind))
        {
            lastError = "JalnoNor cannot put a " + LibraryItem.KindLabel(kind)
                        + " in your library yet.";
            return null;
        }

        byte[] data;
        try { data = System.IO.File.ReadAllBytes(path); }
        catch (Exception e)
        {
            lastError = "JalnoNor could not read that file. Details: " + e.Message;
            return null;
        }

        string stem = System.IO.Path.GetFileNameWithoutExtension(path);
        string extension = System.IO.Path.GetExtension(path);

        var item = new LibraryItem
        {
            kind = kind,
            name = stem,
            source = path,
            added = NowSeconds(),
            id = LibraryPaths.MakeId(stem, LibraryPaths.HashBytes(data))
        };

        if (!LibraryPaths.EnsureFolders(kind))
        {
            lastError = "JalnoNor could not write to your library folder. Check that "
                        + LibraryPaths.Root() + " exists and is not read-only.";
            return null;
        }

        try
        {
            // The original extension is kept so the copied payload decodes the same way the source
            // does.
            string dest = System.IO.Path.Combine(LibraryPaths.ItemsDir(kind), item.id + extension);
            System.IO.File.WriteAllBytes(dest, data);
            item.payload = LibraryPaths.Relative(dest);
        }
        catch (Exception e)
        {
            lastError = "JalnoNor could not copy that file into your library. Details: " + e.Message;
            return null;
        }

        Texture2D decoded = null;
        // A file that will not decode as an image still becomes an item; only its thumbnail loses
        // the picture.
        try { decoded = ImageFileLoader.Load(path); } catch { decoded = null; }
        LibraryItem result = Finish(item, decoded);
        if (decoded != null) UnityEngine.Object.Destroy(decoded);
        return result;
    }

    /// <summary>
    /// Add a picture already held in memory as a Texture or Brush. The bytes
    /// are written as a PNG payload so the item is self-contained from the
    /// moment it exists.
    /// </summary>
    public static LibraryItem MakeFromTexture(Texture2D source, string name, LibraryItemKind kind)
    {
        lastError = "";
        if (source == null)
        {
            lastError = "JalnoNor has nothing to add there.";
            return null;
        }

        // What is stored is the downscaled copy, not the source at its full size.
        Texture2D copy = LibraryThumbnailMaker.Downscale(source);
        if (copy == null)
        {
            lastError = "JalnoNor could not read that image.";
            return null;
        }

        byte[] png = null;
        try { png = UnityEngine.ImageConversion.EncodeToPNG(copy); }
        catch { png = null; }

        // Every failure path from here on destroys the copy, since only this method owns it.
        if (png == null || png.Length == 0)
        {
            UnityEngine.Object.Destroy(copy);
            lastError = "JalnoNor could not read that image.";
            return null;
        }

        if (string.IsNullOrEmpty(name)) name = LibraryItem.KindLabel(kind);

        var item = new LibraryItem
        {
            kind = kind,
            name = name,
            added = NowSeconds(),
            id = LibraryPaths.MakeId(name, LibraryPaths.HashBytes(png))
        };

        if (!LibraryPaths.EnsureFolders(kind))
        {
            lastError = "JalnoNor could not write to your library folder.";
            UnityEngine.Object.Destroy(copy);
            return null;
        }

        LibraryItem result;
        try
        {
            // A memory picture is always stored as PNG, whatever its origin.
            string dest = System.IO.Path.Combine(LibraryPaths.ItemsDir(kind), item.id + ".png");
            System.IO.File.WriteAllBytes(dest, png);
            item.payload = LibraryPaths.Relative(dest);
            // Finish runs before the copy is destroyed because the thumbnail is drawn from it.
            result = Finish(item, copy);
        }
        catch (Exception e)
        {
            lastError = "JalnoNor could not copy that image into your library. Details: " + e.Message;
            UnityEngine.Object.Destroy(copy);
            return null;
        }

        UnityEngine.Object.Destroy(copy);
        return result;
    }

    /// <summary>
    /// Remove an item's files from disk. The library calls this before it
    /// rewrites the index so a deleted file does not come back as an orphan
    /// on the next scan. Text-only items have no files and succeed trivially.
    /// </summary>
    public static bool DeleteFiles(LibraryItem item)
    {
        lastError = "";
        if (item == null) return true;
        // The single & makes both deletes run even when the first one fails.
        bool ok = TryDelete(LibraryPaths.Absolute(item.payload))
                & TryDelete(LibraryPaths.Absolute(item.thumb));
        if (!ok) lastError = "JalnoNor removed the item from your library but could not delete its file. "
                           + "You can delete it by hand in " + LibraryPaths.Root() + ".";
        return ok;
    }

    private static bool TryDelete(string absolute)
    {
        // An empty path means there was no file to delete, which counts as success.
        if (string.IsNullOrEmpty(absolute)) return true;
        try
        {
            // An already missing file also counts as deleted.
            if (System.IO.File.Exists(absolute)) System.IO.File.Delete(absolute);
            return true;
        }
        catch { return false; }
    }

    // ----- Internals --------------------------------------------------------

    /// <summary>Name fallback and thumbnail, shared by every kind.</summary>
    private static LibraryItem Finish(LibraryItem it, Texture2D picture)
    {
        if (it == null) return null;
        if (string.IsNullOrEmpty(it.name)) it.name = it.id;
        // The folders are ensured again so a thumbnail can be written even for kinds that never
        // wrote a payload.
        LibraryPaths.EnsureFolders(it.kind);
        it.thumb = LibraryThumbnailMaker.Write(it, picture);
        return it;
    }

    private static long NowSeconds()
    {
        // Whole seconds since the Unix epoch in UTC, the same value stored on the added= line.
        return (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
    }
}
