using System.Collections.Generic;
using System.Text;

/// <summary>
/// The rows the hover readout shows, and nothing else.
///
/// Plain data with no Unity dependency.
/// </summary>
public class HoverInfoReport
{
    public class Row
    {
        public string label;
        public string value;
        public bool warn;
    }

    public List<Row> rows = new List<Row>();

    public bool hasHit;
    public bool canPaint;

    /// <summary>Why painting is blocked, empty when nothing is wrong.</summary>
    public string paintReason = "";

    public void Add(string label, string value)
    {
        rows.Add(new Row { label = label, value = value, warn = false });
    }

    public void Add(string label, string value, bool warn)
    {
        rows.Add(new Row { label = label, value = value, warn = warn });
    }

    /// <summary>Section heading - empty label and the text in the value slot.</summary>
    public void Heading(string text)
    {
        // An empty label is what marks a heading; ToPlainText prints it without a "label:" prefix.
        // A real row with an empty label would be treated the same way.
        rows.Add(new Row { label = "", value = text, warn = false });
    }

    public void Clear()
    {
        // Resets every field, so a report reused across probes never carries a stale verdict.
        rows.Clear();
        hasHit = false;
        canPaint = false;
        paintReason = "";
    }

    /// <summary>One line per row, headings untouched.</summary>
    public string ToPlainText()
    {
        StringBuilder sb = new StringBuilder();
        for (int i = 0; i < rows.Count; i++)
        {
            Row r = rows[i];
            if (string.IsNullOrEmpty(r.label)) sb.AppendLine(r.value);
            else sb.AppendLine(r.label + ": " + r.value);
        }
        return sb.ToString();
    }
}
