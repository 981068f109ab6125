using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Owns the current project's notes. Structural changes (add, remove, clear, replace) raise
/// OnChanged once; text or layout edits of one note raise OnNoteEdited only.
/// </summary>
public class NotesStore : MonoBehaviour
{
    public event Action OnChanged;
    public event Action<NoteData> OnNoteEdited;

    public List<NoteData> items = new List<NoteData>();

    public int Count
    {
        get { return items.Count; }
    }

    /// <summary>Adds a blank note with the next free id (one above the highest in use).</summary>
    public NoteData Add()
    {
        int id = 1;
        for (int i = 0; i < items.Count; i++)
        {
            if (items[i] != null && items[i].id >= id) id = items[i].id + 1;
        }
        NoteData n = new NoteData();
        n.id = id;
        items.Add(n);
        Raise();
        return n;
    }

    public NoteData Find(int id)
    {
        for (int i = 0; i < items.Count; i++)
        {
            if (items[i] != null && items[i].id == id) return items[i];
        }
        return null;
    }

    /// <summary>Removes the note; false (and nothing raised) when it is not in the store.</summary>
    public bool Remove(NoteData n)
    {
        if (n == null || !items.Remove(n)) return false;
        Raise();
        return true;
    }

    public void Clear()
    {
        if (items.Count == 0) return;
        items.Clear();
        Raise();
    }

    /// <summary>Takes the notes of a loaded project; null entries are dropped.</summary>
    public void ReplaceAll(List<NoteData> list)
    {
        items.Clear();
        if (list != null)
        {
            for (int i = 0; i < list.Count; i++)
            {
                if (list[i] != null) items.Add(list[i]);
            }
        }
        Raise();
    }

    /// <summary>Reports an edit of one note's text, size or state; the list itself is unchanged.</summary>
    public void NoteEdited(NoteData n)
    {
        if (n != null && OnNoteEdited != null) OnNoteEdited(n);
    }

    void Raise()
    {
        if (OnChanged != null) OnChanged();
    }
}
