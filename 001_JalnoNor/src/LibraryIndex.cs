using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

/// <summary>
/// Persists Personal Library item records in the library's index file.
///
/// The format is plain key=value lines, so it can be read and repaired by
/// hand. The item's actual data lives in its own file under items/ - the
/// index only describes it.
///
/// Format:
///     # comment lines start with #
///     id=20260427-120000-bluecrayon
///     kind=Texture
///     name=My Blue Crayon
///     tags=crayon,blue
///     added=1793174400
///     source=/Users/someone/Pictures/Blue Crayon.png
///     payload=items/textures/20260427-120000-bluecrayon.png
///     thumb=thumbs/20260427-120000-bluecrayon.png
///     hex=#2b4c9a
///     brand=...
///     line=...
///     code=...
///
/// Records are separated by one or more blank lines. A record missing id
/// or a known kind is skipped by the loader rather than guessed at.
/// </summary>
public static class LibraryIndex
{
    public static string lastError = "";

    /// <summary>
    /// Number of records the last Load() dropped because they had no id or
    /// named a kind this build does not know. Kept separate from lastError so
    /// the caller can report it next to a successful parse instead of as a
    /// failure.
    /// </summary>
    public static int lastSkippedCount = 0;

    public static List<LibraryItem> Load()
    {
        var items = new List<LibraryItem>();
        lastSkippedCount = 0;
        lastError = "";

        string path = LibraryPaths.IndexFile();
        if (!File.Exists(path)) return items;

        string[] lines;
        try { lines = File.ReadAllLines(path); }
        catch (Exception e)
        {
            lastError = "JalnoNor could not read your library index. Details: " + e.Message;
            return items;
        }

        var record = new Dictionary<string, string>();
        // One pass past the last line adds a final blank line, so a record at end of file with no
        // trailing blank is still closed.
        for (int i = 0; i <= lines.Length; i++)
        {
            // A blank line (or the end of the file) closes the current record.
            string line = i < lines.Length ? lines[i] : "";
            if (i == lines.Length || line.Trim().Length == 0)
            {
                if (record.Count > 0)
                {
                    LibraryItem item = FromRecord(record);
                    // Dropped records are counted here, not reported as errors.
                    if (item != null) items.Add(item); else lastSkippedCount++;
                    record = new Dictionary<string, string>();
                }
                continue;
            }

            int eq = line.IndexOf('=');
            // A line with no '=' or a blank key, including a # comment, is ignored; '=' found
            // later in the value stays part of the value.
            if (eq <= 0) continue;

            // Keys are trimmed but values are not, so surrounding spaces in a hand-edited value
            // are kept.
            string key = line.Substring(0, eq).Trim();
            string value = Unescape(line.Substring(eq + 1));
            // A repeated key in one record keeps its last value.
            record[key] = value;
        }

        return items;
    }

    public static bool Save(List<LibraryItem> items)
    {
        lastError = "";
        if (items == null) items = new List<LibraryItem>();

        string path = LibraryPaths.IndexFile();
        // The index is written whole to a temporary file first, so a failed write never truncates
        // the existing index.
        string tmp = path + ".tmp";

        try
        {
            Directory.CreateDirectory(LibraryPaths.Root());

            var sb = new StringBuilder();
            sb.Append("# JalnoNor Personal Library index\n");
            sb.Append("# One record per blank-line-separated block. Hand-editable.\n");
            sb.Append("# Removing a record does NOT delete its files.\n\n");

            for (int i = 0; i < items.Count; i++)
            {
                AppendRecord(sb, items[i]);
                sb.Append('\n');
            }

            File.WriteAllText(tmp, sb.ToString());

            // File.Move refuses an existing destination, so an existing index is swapped in place
            // with File.Replace, which leaves it untouched if the swap fails.
            if (File.Exists(path)) File.Replace(tmp, path, null);
            else File.Move(tmp, path);
            return true;
        }
        catch (Exception e)
        {
            lastError = "JalnoNor could not save your library index. Details: " + e.Message;
            try { if (File.Exists(tmp)) File.Delete(tmp); } catch { /* best effort */ }
            return false;
        }
    }

    private static void AppendRecord(StringBuilder sb, LibraryItem it)
    {
        if (it == null) return;

        Write(sb, "id", it.id);
        // The kind is written with its enum name, which must stay in step with the strings
        // TryParseKind accepts.
        Write(sb, "kind", it.kind.ToString());
        Write(sb, "name", it.name);
        Write(sb, "tags", it.tags);
        // added is always written, even as 0, so every record has a timestamp line.
        Write(sb, "added", it.added.ToString());
        Write(sb, "source", it.source);
        Write(sb, "payload", it.payload);
        Write(sb, "thumb", it.thumb);

        // Kind-specific fields are only written when set, so a color record
        // and a texture record stay as small as their content allows.
        if (!string.IsNullOrEmpty(it.hex)) Write(sb, "hex", it.hex);
        if (!string.IsNullOrEmpty(it.brand)) Write(sb, "brand", it.brand);
        if (!string.IsNullOrEmpty(it.line)) Write(sb, "line", it.line);
        if (!string.IsNullOrEmpty(it.code)) Write(sb, "code", it.code);
    }

    private static void Write(StringBuilder sb, string key, string value)
    {
        sb.Append(key);
        sb.Append('=');
        sb.Append(Escape(value));
        sb.Append('\n');
    }

    private static LibraryItem FromRecord(Dictionary<string, string> r)
    {
        string id = Get(r, "id");
        if (string.IsNullOrEmpty(id)) return null;

        LibraryItemKind kind;
        // Only the exact case-sensitive names are accepted; any other spelling drops the record.
        if (!TryParseKind(Get(r, "kind"), out kind)) return null;

        var item = new LibraryItem
        {
            id = id,
            kind = kind,
            name = Get(r, "name"),
            tags = Get(r, "tags"),
            source = Get(r, "source"),
            payload = Get(r, "payload"),
            thumb = Get(r, "thumb"),
            hex = Get(r, "hex"),
            brand = Get(r, "brand"),
            line = Get(r, "line"),
            code = Get(r, "code")
        };

        long added;
        // A missing or malformed added value leaves the item's default.
        if (long.TryParse(Get(r, "added"), out added)) item.added = added;

        // Same fallback as on import: an unnamed record shows its id.
        if (string.IsNullOrEmpty(item.name)) item.name = item.id;
        return item;
    }

    public static bool TryParseKind(string text, out LibraryItemKind kind)
    {
        kind = LibraryItemKind.Color;
        if (string.IsNullOrEmpty(text)) return false;

        switch (text)
        {
            case "Texture": kind = LibraryItemKind.Texture; return true;
            case "Reference": kind = LibraryItemKind.Reference; return true;
            case "Brush": kind = LibraryItemKind.Brush; return true;
            case "Color": kind = LibraryItemKind.Color; return true;
            case "RealPaint": kind = LibraryItemKind.RealPaint; return true;
            case "Object": kind = LibraryItemKind.Object; return true;
            case "Material": kind = LibraryItemKind.Material; return true;
            default: return false;
        }
    }

    private static string Get(Dictionary<string, string> r, string key)
    {
        string v;
        return r.TryGetValue(key, out v) && v != null ? v : "";
    }

    // Escape/Unescape keep newlines from breaking the line-oriented format
    // above. A path with a newline in it would otherwise corrupt every record
    // after it.
    public static string Escape(string value)
    {
        if (string.IsNullOrEmpty(value)) return "";
        // Backslashes are escaped first, otherwise the backslashes added for \r and \n would be
        // doubled.
        return value.Replace("\\", "\\\\").Replace("\r", "\\r").Replace("\n", "\\n");
    }

    public static string Unescape(string value)
    {
        if (string.IsNullOrEmpty(value)) return "";

        var sb = new StringBuilder(value.Length);
        for (int i = 0; i < value.Length; i++)
        {
            char c = value[i];
            if (c == '\\' && i + 1 < value.Length)
            {
                char next = value[++i];
                if (next == 'n') sb.Append('\n');
                else if (next == 'r') sb.Append('\r');
                else if (next == '\\') sb.Append('\\');
                else { sb.Append('\\'); sb.Append(next); }
            }
            else
            {
                sb.Append(c);
            }
        }
        return sb.ToString();
    }
}
