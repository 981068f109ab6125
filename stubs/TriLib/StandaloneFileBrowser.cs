// Stand-in for TriLib's StandaloneFileBrowser (TriLibCore.SFB): no OS dialog opens; each dialog
// answers with the paths the host queued for it, and a dialog with nothing queued is cancelled.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace TriLibCore.SFB
{
    /// <summary>A named group of file extensions offered by a dialog (kept, filters nothing here).</summary>
    public struct ExtensionFilter
    {
        public string Name;
        public string[] Extensions;

        public ExtensionFilter(string filterName, params string[] filterExtensions)
        {
            Name = filterName;
            Extensions = filterExtensions;
        }
    }

    /// <summary>One item a dialog returned: the chosen path, and a stream opened on demand.</summary>
    public class ItemWithStream
    {
        /// <summary>Full path of the chosen file or folder.</summary>
        public string Name { get; set; }

        /// <summary>True when the item names a path.</summary>
        public bool HasData => !string.IsNullOrWhiteSpace(Name);

        /// <summary>Opens the chosen file for reading; null when the item has no path or the file is missing.</summary>
        public Stream OpenStream()
        {
            return HasData && File.Exists(Name) ? File.OpenRead(Name) : null;
        }
    }

    /// <summary>
    /// The OS file dialogs. The host answers the next dialog with <see cref="QueueAnswer"/>; every
    /// dialog takes the oldest queued answer, and one opened with nothing queued is cancelled
    /// (open and folder dialogs return an empty list, save dialogs null).
    /// </summary>
    public static class StandaloneFileBrowser
    {
        private static readonly Queue<string[]> Answers = new Queue<string[]>();

        /// <summary>Queues the answer of one future dialog: the paths it returns; none is a cancel.</summary>
        public static void QueueAnswer(params string[] paths)
        {
            lock (Answers)
            {
                Answers.Enqueue(paths ?? new string[0]);
            }
        }

        /// <summary>Number of queued answers no dialog has taken yet.</summary>
        public static int PendingAnswers
        {
            get
            {
                lock (Answers)
                {
                    return Answers.Count;
                }
            }
        }

        /// <summary>Drops every queued answer.</summary>
        public static void ClearAnswers()
        {
            lock (Answers)
            {
                Answers.Clear();
            }
        }

        public static IList<ItemWithStream> OpenFilePanel(string title, string directory, string extension, bool multiselect)
        {
            return Open("Open file", title, directory, multiselect);
        }

        public static IList<ItemWithStream> OpenFilePanel(string title, string directory, ExtensionFilter[] extensions, bool multiselect)
        {
            return Open("Open file", title, directory, multiselect);
        }

        public static IList<ItemWithStream> OpenFolderPanel(string title, string directory, bool multiselect)
        {
            return Open("Open folder", title, directory, multiselect);
        }

        public static ItemWithStream SaveFilePanel(string title, string directory, string defaultName, string extension)
        {
            return Save(title, directory);
        }

        public static ItemWithStream SaveFilePanel(string title, string directory, string defaultName, ExtensionFilter[] extensions)
        {
            return Save(title, directory);
        }

        private static IList<ItemWithStream> Open(string kind, string title, string directory, bool multiselect)
        {
            string[] paths = Next(kind, title, directory);
            List<ItemWithStream> items = new List<ItemWithStream>();
            foreach (string path in paths)
            {
                if (!string.IsNullOrEmpty(path))
                {
                    items.Add(new ItemWithStream { Name = path });
                }
                if (!multiselect && items.Count == 1)
                {
                    break;
                }
            }
            return items;
        }

        private static ItemWithStream Save(string title, string directory)
        {
            string[] paths = Next("Save file", title, directory);
            return paths.Length > 0 && !string.IsNullOrEmpty(paths[0]) ? new ItemWithStream { Name = paths[0] } : null;
        }

        private static string[] Next(string kind, string title, string directory)
        {
            string[] paths;
            lock (Answers)
            {
                paths = Answers.Count > 0 ? Answers.Dequeue() : new string[0];
            }
            Debug.Log("[StandaloneFileBrowser] " + kind + " dialog '" + title + "' in '" + directory + "': " +
                      (paths.Length == 0 ? "cancelled" : string.Join(", ", paths)));
            return paths;
        }
    }

    /// <summary>The Windows shell's file dialog COM class; not available off Windows, so creating one throws.</summary>
    public class FileOpenDialogRCW
    {
        public FileOpenDialogRCW()
        {
            throw new PlatformNotSupportedException("The Windows shell file dialog is not available on this platform.");
        }
    }
}
