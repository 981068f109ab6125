using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Single access point for the personal library: the list of items, adding, removing, renaming and so
/// on. Every change is written through to the index the moment it happens.
/// </summary>
public class PersonalLibrary : MonoBehaviour
{
    public List<LibraryItem> items = new List<LibraryItem>();
    public StatusBarController statusBar;

    /// <summary>Set when a load found entries it could not read.</summary>
    public int skippedOnLoad;

    /// <summary>
    /// The most recent problem this library reported, as a sentence a user can act on.
    /// </summary>
    public string lastError = "";
    public event Action OnChanged;

    private bool loaded;

    public bool IsLoaded { get { return loaded; } }

    public void EnsureLoaded()
    {
        if (loaded)
            return;
        Reload();
    }

    /// <summary>
    /// Replaces the whole list. Items held by callers from a previous load are no longer in it.
    /// </summary>
    public void Reload()
    {
        lastError = "";
        if (LibraryPaths.RootMissing())
        {
            // Deliberately not wiping the index file: the folder might come back.
            items.Clear();
            loaded = true;
            lastError = "JalnoNor could not find your library folder (" + LibraryPaths.Root() +
                        "). Nothing has been lost - reconnect the drive, or choose a new folder in Settings.";
            Raise();
            return;
        }

        items = LibraryIndex.Load();
        skippedOnLoad = LibraryIndex.lastSkippedCount;
        // An index-level error takes precedence over the skipped-count message, so only one of the
        // two is shown.
        if (!string.IsNullOrEmpty(LibraryIndex.lastError))
            lastError = LibraryIndex.lastError;
        else if (skippedOnLoad > 0)
            lastError = skippedOnLoad + (skippedOnLoad == 1 ? " item" : " items") +
                        " in your library could not be read and were skipped.";

        loaded = true;
        Raise();
    }

    // ------------------------------------------------------------------ adding

    /// <summary>A colour chip.</summary>
    public LibraryItem AddColor(Color color, string name)
    {
        return Commit(LibraryImporter.MakeColor(color, name));
    }

    /// <summary>A real paint shade, with its brand, line and code.</summary>
    public LibraryItem AddRealPaint(string brand, string line, string code, string paintName, string hex, Color color)
    {
        return Commit(LibraryImporter.MakeRealPaint(brand, line, code, paintName, hex, color));
    }

    /// <summary>A texture, reference picture, brush or asset copied from a file on disk.</summary>
    public LibraryItem AddFile(string path, LibraryItemKind kind)
    {
        return Commit(LibraryImporter.MakeFromFile(path, kind));
    }

    /// <summary>
    /// A texture that already exists as a Texture2D rather than as a file on disk.
    /// </summary>
    public LibraryItem AddTexture(Texture2D source, string name, LibraryItemKind kind)
    {
        return Commit(LibraryImporter.MakeFromTexture(source, name, kind));
    }

    /// <summary>
    /// Makers return null on failure and put the reason in LibraryImporter.lastError. A generic
    /// sentence is used when none was given.
    /// </summary>
    private LibraryItem Commit(LibraryItem made)
    {
        if (made == null)
        {
            lastError = string.IsNullOrEmpty(LibraryImporter.lastError)
                ? "JalnoNor could not add that to your library."
                : LibraryImporter.lastError;
            Say(lastError, warning:true);
            return null;
        }

        // A duplicate id counts as success and returns the existing item, so callers cannot tell a
        // fresh add from a duplicate add.
        LibraryItem existing = FindById(made.id);
        if (existing != null)
        {
            // Deliberately not re-added: the existing entry (and its file) is left exactly as it is.
            Say(existing.name + " is already in your library");
            return existing;
        }

        items.Add(made);
        lastError = "";
        if (!Save())
            return made;    // it is in the list; the warning from Save stands

        Say("Added " + made.name + " to your library");
        Raise();
        return made;
    }

    // ------------------------------------------------------------------ editing

    public bool Remove(LibraryItem item)
    {
        if (item == null)
            return false;
        // Matched by reference. An equal copy with the same id that is not in the list is
        // rejected.
        if (!items.Remove(item))
            return false;

        // The entry stays removed and the index is still saved when deleting its files fails. Only
        // the message changes.
        bool filesDeleted = LibraryImporter.DeleteFiles(item);
        Save();
        if (!filesDeleted)
            Say(LibraryImporter.lastError, true);
        else
            Say("Removed " + item.name + " from your library");
        Raise();
        return true;
    }

    public void Rename(LibraryItem item, string newName)
    {
        if (item == null || string.IsNullOrEmpty(newName))
            return;
        // The id and file names are kept, so renaming never moves files. A later add with the new
        // name gets a different id.
        item.name = newName;
        Save();
        Raise();
    }

    public void SetTags(LibraryItem item, string tags)
    {
        if (item == null)
            return;
        // Null becomes empty so Tooltip and Matches never see a null tags value.
        item.tags = tags ?? "";
        Save();
        Raise();
    }

    public LibraryItem FindById(string id)
    {
        if (string.IsNullOrEmpty(id))
            return null;
        for (int i = 0; i < items.Count; i++)
        {
            if (items[i].id == id)
                return items[i];
        }
        return null;
    }

    /// <summary>
    /// Items of a kind (or of every kind) matching the query, newest first.
    /// </summary>
    public List<LibraryItem> Search(string query, LibraryItemKind kind, bool allKinds)
    {
        var results = new List<LibraryItem>();

        string[] words = null;
        if (!string.IsNullOrEmpty(query))
        {
            // Splits on spaces, tabs and commas. A query made only of separators gives an empty
            // array, and then every item matches.
            words = query.ToLowerInvariant().Split(new char[] { ' ', '\t', ',' },
                StringSplitOptions.RemoveEmptyEntries);
        }

        // Walks the list backwards, so items appear newest first as long as new items are appended
        // to the end.
        for (int i = items.Count - 1; i >= 0; i--)
        {
            LibraryItem it = items[i];
            if (!allKinds && it.kind != kind)
                continue;
            if (words != null && !Matches(it, words))
                continue;
            results.Add(it);
        }
        return results;
    }

    public int CountOf(LibraryItemKind kind)
    {
        int n = 0;
        for (int i = 0; i < items.Count; i++)
        {
            if (items[i].kind == kind)
                n++;
        }
        return n;
    }

    private bool Matches(LibraryItem it, string[] words)
    {
        // Every word must appear somewhere across these fields joined together, as AND matching. A
        // word can also match across the joining spaces.
        string hay = (it.name + " " + it.tags + " " + it.brand + " " + it.line + " " + it.code + " " +
                      it.hex + " " + LibraryItem.KindLabel(it.kind)).ToLowerInvariant();
        for (int w = 0; w < words.Length; w++)
        {
            if (!hay.Contains(words[w]))
                return false;
        }
        return true;
    }

    // ------------------------------------------------------------------ persistence

    /// <summary>Writes the index now. Returns false (and says so) on failure.</summary>
    public bool Save()
    {
        if (LibraryIndex.Save(items))
            return true;

        lastError = LibraryIndex.lastError;
        Say(lastError, warning:true);
        return false;
    }

    private void Raise()
    {
        if (OnChanged != null)
            OnChanged();
    }

    private void Say(string message, bool warning = false)
    {
        if (statusBar == null || string.IsNullOrEmpty(message))
            return;
        if (warning)
            statusBar.SetWarning(message);
        else
            statusBar.SetStatus(message);
    }
}
