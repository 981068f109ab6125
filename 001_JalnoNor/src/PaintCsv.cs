using System.Collections.Generic;
using System.Text;

// Minimal RFC-4180-ish CSV parser. The paint database CSV has quoted cells
// (paint names can contain commas) and one paint per line.
//
// Handles: quoted fields, doubled quotes inside quoted fields, CRLF/LF endings.

public static class PaintCsv
{
    // Parse a whole CSV document. Returns rows of string fields, first row is the header.
    public static List<List<string>> Parse(string text)
    {
        List<List<string>> rows = new List<List<string>>();
        // A null or empty document yields zero rows, which the caller reports as a bad header.
        if (string.IsNullOrEmpty(text)) return rows;

        List<string> row = new List<string>();
        StringBuilder cell = new StringBuilder();
        bool inQuotes = false;

        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            if (inQuotes)
            {
                if (c == '"')
                {
                    // A doubled quote inside quotes is one literal quote; the index skips its
                    // second half.
                    if (i + 1 < text.Length && text[i + 1] == '"') { cell.Append('"'); i++; }
                    else inQuotes = false;
                }
                else cell.Append(c);
            }
            else
            {
                // A quote opens quoting anywhere in an unquoted cell, not just at its start, and
                // quoted and unquoted text join in one cell.
                if (c == '"') inQuotes = true;
                else if (c == ',') { row.Add(cell.ToString()); cell.Length = 0; }
                else if (c == '\r') { /* swallow, CRLF */ }
                else if (c == '\n')
                {
                    // A blank line yields a row holding one empty field, which Load's field-count
                    // check then drops.
                    row.Add(cell.ToString()); cell.Length = 0;
                    rows.Add(row); row = new List<string>();
                }
                else cell.Append(c);
            }
        }
        // Flush a trailing row that has no final newline.
        if (cell.Length > 0 || row.Count > 0) { row.Add(cell.ToString()); rows.Add(row); }

        return rows;
    }
}
