using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using XDPaint;

// The session's list of paints that were actually used, fed by real brush events rather than
// by picking in the library: whichever paint is current when a stroke commits is "used".
//
// Why brush events and not library picks: a pick that is then overwritten by anything else
// would still have been on the list. Hooking commits instead records what was actually painted.

// One distinct paint the user has had current.
//
// Identity for de-duplication is brand+line+code+name (see Key). Colour is kept so the
// entry can be shown and so later brush colour changes can be compared against it.
[Serializable]
public class PaintUseEntry
{
    public string brand = "";
    public string line = "";
    public string code = "";
    public string paintName = "";
    public string hex = "";
    public Color color = Color.white;

    // Committed strokes spent with this paint current. 0 means it was current but never
    // produced a laid stroke -- kept and listed rather than dropped, because "I tried this one"
    // is itself the answer being recorded.
    public int strokes;

    // Ever spent at least one committed stroke.
    public bool used;

    // Full name, as on the tube label: "Winsor & Newton Cotman 660 Alizarin Crimson".
    public string DisplayName()
    {
        return string.IsNullOrEmpty(code) ? (brand + " " + line + " " + paintName) : (brand + " " + line + " " + code + " " + paintName);
    }

    // Compact name without the brand.
    public string ShortName()
    {
        return string.IsNullOrEmpty(code) ? (line + " " + paintName) : (line + " " + code + " " + paintName);
    }

    public string Key()
    {
        // Lowercasing makes de-duplication case-insensitive; a "|" inside a field can make two
        // different paints share a key.
        return (brand + "|" + line + "|" + code + "|" + paintName).ToLowerInvariant();
    }
}

public class PaintUseLog : MonoBehaviour
{
    public const int MaxEntries = 400;

    // Two current-colour events carrying the same colour are the same pick. Colours round-trip
    // through float math and 8-bit texture formats, so exact equality is too strict a test.
    public const float ColorEpsilon = 0.009803922f;

    public event Action OnChanged;

    // Ordered by first pick. Read through Sorted() for display order.
    public List<PaintUseEntry> entries = new List<PaintUseEntry>();

    // Which entry a committed stroke is being attributed to. -1 = the brush colour no longer
    // matches any entry.
    public int currentIndex = -1;

    public PaintEngine paintEngine;
    public UndoJournal undoJournal;

    private bool subscribed;

    public void Initialize(PaintEngine engine, UndoJournal journal)
    {
        paintEngine = engine;
        undoJournal = journal;
        Subscribe();
    }

    public void Subscribe()
    {
        if (subscribed) return;
        if (paintEngine != null) paintEngine.OnBrushColorSet += HandleBrushColorSet;
        if (undoJournal != null) undoJournal.OnManagerTouched += HandleManagerTouched;
        // The flag is set even when both sources are null, so a later Initialize with real sources
        // will not subscribe.
        subscribed = true;
    }

    public void Unsubscribe()
    {
        if (!subscribed) return;
        if (paintEngine != null) paintEngine.OnBrushColorSet -= HandleBrushColorSet;
        if (undoJournal != null) undoJournal.OnManagerTouched -= HandleManagerTouched;
        subscribed = false;
    }

    public void OnDestroy()
    {
        Unsubscribe();
    }

    // Record a pick from the library grid and make it current.
    public void NotePick(PaintEntry e)
    {
        if (e == null) return;
        Note(e.brand, e.line, e.code, e.name, e.hex, e.rgb);
    }

    public void NoteJar(JarSwatch jar)
    {
        if (jar == null) return;
        Note(jar.brand, jar.line, jar.code, jar.paintName, jar.hex, jar.color);
    }

    public void Note(string brand, string line, string code, string paintName, string hex, Color color)
    {
        // Alpha is forced to 1 so a stored colour never carries transparency; SameColor ignores
        // alpha anyway.
        color.a = 1f;
        PaintUseEntry e = Find(brand, line, code, paintName);
        if (e == null)
        {
            e = new PaintUseEntry();
            e.brand = brand ?? "";
            e.line = line ?? "";
            e.code = code ?? "";
            e.paintName = paintName ?? "";
            e.hex = hex ?? "";
            e.color = color;
            // MakeRoom runs before the add. If every entry is used it removes nothing, so the list
            // can grow past MaxEntries.
            MakeRoom();
            entries.Add(e);
        }
        else
        {
            // A repeat pick refreshes the colour the brush is compared against, while an empty hex
            // never overwrites a stored one.
            e.color = color;
            if (!string.IsNullOrEmpty(hex)) e.hex = hex;
        }
        // Repinning current is what lets strokes be credited again after a colour change unpinned
        // it.
        currentIndex = entries.IndexOf(e);
        Announce();
    }

    // Restore one saved row. Returns null once the list already holds MaxEntries rows.
    public PaintUseEntry AddRestored(string brand, string line, string code, string paintName,
                                     string hex, Color color, int strokes, bool used)
    {
        if (entries.Count >= MaxEntries) return null;
        PaintUseEntry e = new PaintUseEntry();
        e.brand = brand ?? "";
        e.line = line ?? "";
        e.code = code ?? "";
        e.paintName = paintName ?? "";
        e.hex = hex ?? "";
        e.color = color;
        e.strokes = Mathf.Max(0, strokes);
        // Stroke counts below 0 clamp to 0, and any positive count forces used so restored data
        // stays consistent.
        e.used = used || e.strokes > 0;
        entries.Add(e);
        Announce();
        return e;
    }

    public void Remove(PaintUseEntry e)
    {
        if (e == null) return;
        int i = entries.IndexOf(e);
        if (i < 0) return;
        entries.RemoveAt(i);
        // After a removal, current is cleared if it pointed at the removed row, or shifted down so
        // it keeps naming the same entry.
        if (currentIndex == i) currentIndex = -1;
        else if (currentIndex > i) currentIndex--;
        Announce();
    }

    public void ClearAll()
    {
        entries.Clear();
        currentIndex = -1;
        Announce();
    }

    public int Count { get { return entries.Count; } }

    public int UsedCount
    {
        get
        {
            int n = 0;
            for (int i = 0; i < entries.Count; i++) if (entries[i].used) n++;
            return n;
        }
    }

    public PaintUseEntry Current
    {
        get { return (currentIndex >= 0 && currentIndex < entries.Count) ? entries[currentIndex] : null; }
    }

    public PaintUseEntry Find(string brand, string line, string code, string paintName)
    {
        PaintUseEntry needle = new PaintUseEntry();
        needle.brand = brand ?? "";
        needle.line = line ?? "";
        needle.code = code ?? "";
        needle.paintName = paintName ?? "";
        string k = needle.Key();
        for (int i = 0; i < entries.Count; i++)
        {
            // A linear scan that rebuilds each key, so cost grows with the list; MaxEntries keeps
            // it bounded.
            if (entries[i].Key() == k) return entries[i];
        }
        return null;
    }

    // Used paints first ordered by committed strokes (most-used first), then -- if not limited
    // to used ones -- the picked-but-unused tubes in pick order.
    public List<PaintUseEntry> Sorted(bool usedOnly)
    {
        List<PaintUseEntry> uses = new List<PaintUseEntry>();
        List<PaintUseEntry> idle = new List<PaintUseEntry>();
        for (int i = 0; i < entries.Count; i++)
        {
            if (entries[i].used) uses.Add(entries[i]);
            else if (!usedOnly) idle.Add(entries[i]);
        }
        // List.Sort is unstable, so used entries with equal stroke counts can come out in any
        // order.
        uses.Sort(delegate(PaintUseEntry a, PaintUseEntry b) { return b.strokes.CompareTo(a.strokes); });
        uses.AddRange(idle);
        return uses;
    }

    // Multi-line plain text the painter can paste into an email.
    public string ToPlainText(bool groupByBrand, bool includeHex, bool usedOnly)
    {
        List<PaintUseEntry> list = Sorted(usedOnly);
        StringBuilder sb = new StringBuilder();
        if (list.Count == 0)
        {
            sb.Append("No paints yet - pick one in Real Paints.");
            return sb.ToString();
        }
        if (!groupByBrand)
        {
            for (int i = 0; i < list.Count; i++) sb.Append(Line(list[i], includeHex, true)).Append("\n");
            return sb.ToString();
        }
        List<string> brandOrder = new List<string>();
        // Brand groups follow first appearance in sorted order, so the brand with the most-used
        // paint comes first.
        for (int i = 0; i < list.Count; i++) if (!brandOrder.Contains(list[i].brand)) brandOrder.Add(list[i].brand);
        for (int b = 0; b < brandOrder.Count; b++)
        {
            if (b > 0) sb.Append("\n");
            // An empty brand is listed under "Other".
            sb.Append(string.IsNullOrEmpty(brandOrder[b]) ? "Other" : brandOrder[b]).Append("\n");
            for (int i = 0; i < list.Count; i++)
            {
                if (list[i].brand != brandOrder[b]) continue;
                sb.Append("  ").Append(Line(list[i], includeHex, false)).Append("\n");
            }
        }
        return sb.ToString();
    }

    private string Line(PaintUseEntry e, bool includeHex, bool withBrand)
    {
        StringBuilder sb = new StringBuilder();
        sb.Append(withBrand ? e.DisplayName() : e.ShortName());
        if (includeHex && !string.IsNullOrEmpty(e.hex)) sb.Append("  ").Append(e.hex);
        if (!e.used) sb.Append("  (picked, not used)");
        return sb.ToString();
    }

    public string ToCsv(bool usedOnly)
    {
        List<PaintUseEntry> list = Sorted(usedOnly);
        StringBuilder sb = new StringBuilder();
        sb.Append("Brand,Line,Code,Name,Hex,Strokes,Used\n");
        for (int i = 0; i < list.Count; i++)
        {
            PaintUseEntry e = list[i];
            sb.Append(Csv(e.brand)).Append(",");
            sb.Append(Csv(e.line)).Append(",");
            sb.Append(Csv(e.code)).Append(",");
            sb.Append(Csv(e.paintName)).Append(",");
            sb.Append(Csv(e.hex)).Append(",");
            sb.Append(e.strokes).Append(",");
            sb.Append(e.used ? "yes" : "no").Append("\n");
        }
        return sb.ToString();
    }

    private static string Csv(string s)
    {
        if (s == null) return "";
        // Only commas and quotes trigger quoting; a field with a newline is written bare and would
        // split the row.
        if (s.IndexOf(',') < 0 && s.IndexOf('"') < 0) return s;
        return "\"" + s.Replace("\"", "\"\"") + "\"";
    }

    private void HandleBrushColorSet(Color c)
    {
        // The brush no longer carries the current entry's colour -> attribute later strokes to
        // "unattributed" until something re-pins it. Re-entering an entry is a pick and does not
        // go through here: NotePick pins it itself.
        PaintUseEntry e = Current;
        if (e == null) return;
        // Any colour change beyond the epsilon unpins current, even a small tweak the painter then
        // paints with.
        if (!SameColor(e.color, c)) currentIndex = -1;
    }

    private void HandleManagerTouched(PaintManager pm)
    {
        // A committed stroke: credit it to the current entry.
        PaintUseEntry e = Current;
        // Strokes made while nothing is pinned are not counted anywhere.
        if (e == null) return;
        e.strokes++;
        e.used = true;
        Announce();
    }

    private static bool SameColor(Color a, Color b)
    {
        return Mathf.Abs(a.r - b.r) <= ColorEpsilon &&
               Mathf.Abs(a.g - b.g) <= ColorEpsilon &&
               Mathf.Abs(a.b - b.b) <= ColorEpsilon;
    }

    private void MakeRoom()
    {
        // Eviction removes the oldest unused entry by list position, which is first-pick order.
        if (entries.Count < MaxEntries) return;
        // Drop the oldest unused tube; used paints are never dropped.
        for (int i = 0; i < entries.Count; i++)
        {
            if (!entries[i].used)
            {
                entries.RemoveAt(i);
                if (currentIndex == i) currentIndex = -1;
                else if (currentIndex > i) currentIndex--;
                return;
            }
        }
    }

    private void Announce()
    {
        if (OnChanged != null) OnChanged();
    }
}
