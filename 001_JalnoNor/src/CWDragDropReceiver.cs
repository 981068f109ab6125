using System;
using UnityEngine;

/// <summary>
/// Receives files dropped on the application window and hands their paths to whoever listens
/// (<see cref="DragDropRouter"/>). The host calls <see cref="Deliver"/> for each drop.
/// </summary>
public class CWDragDropReceiver
{
    /// <summary>The window's one receiver.</summary>
    public static CWDragDropReceiver Instance { get; } = new CWDragDropReceiver();

    /// <summary>Raised with the full paths of the files and folders of one drop.</summary>
    public event Action<string[]> FilesDropped;

    /// <summary>Hands one drop's paths to the listeners; false when the drop is empty or nobody listens.</summary>
    public static bool Deliver(string[] paths)
    {
        if (paths == null || paths.Length == 0) return false;
        Action<string[]> handler = Instance.FilesDropped;
        if (handler == null)
        {
            Debug.LogWarning("[DragDrop] " + paths.Length + " file(s) dropped but nothing is listening.");
            return false;
        }
        handler((string[])paths.Clone());
        return true;
    }
}
