using System;
using System.Collections.Generic;
using TriLibCore.SFB;
using UnityEngine;

/// <summary>
/// The program's file dialogs, over TriLib's StandaloneFileBrowser. A dialog that fails is
/// logged and reported as cancelled (null), so callers handle one outcome.
/// </summary>
public static class NativeDialogs
{
    /// <summary>Open dialog; null or an empty list when cancelled.</summary>
    public static IList<ItemWithStream> OpenFilePanel(string title, string directory, ExtensionFilter[] extensions, bool multiselect)
    {
        return Guarded(() => StandaloneFileBrowser.OpenFilePanel(title, directory ?? "", extensions, multiselect), "Open");
    }

    /// <summary>Save dialog for one extension (without the dot); null when cancelled.</summary>
    public static ItemWithStream SaveFilePanel(string title, string directory, string defaultName, string extension)
    {
        return Guarded(() => StandaloneFileBrowser.SaveFilePanel(title, directory ?? "", defaultName ?? "", extension ?? ""), "Save");
    }

    /// <summary>Save dialog; null when cancelled.</summary>
    public static ItemWithStream SaveFilePanel(string title, string directory, string defaultName, ExtensionFilter[] extensions)
    {
        return Guarded(() => StandaloneFileBrowser.SaveFilePanel(title, directory ?? "", defaultName ?? "", extensions), "Save");
    }

    private static T Guarded<T>(Func<T> dialog, string kind) where T : class
    {
        NativeDialogGuard.Arm();
        try
        {
            return dialog();
        }
        catch (Exception e)
        {
            Debug.LogWarning("[NativeDialogs] " + kind + " dialog failed: " + e.Message);
            return null;
        }
    }
}
