using System.IO;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// The New Project window's recent list: recent model files (click to load one as a new project)
/// and the autosave snapshots of unsaved work (click to open one).
/// </summary>
public class NewProjectRecentList : MonoBehaviour
{
    public AppManager appManager;
    public NewProjectWindowController window;
    [Tooltip("Name of the element the rows go into.")]
    public string listName = "np-recent-list";

    private VisualElement list;

    public void Initialize(VisualElement root)
    {
        list = root != null ? root.Q(listName) : null;
    }

    /// <summary>Fills the list again from the recent files and the autosave folder.</summary>
    public void Rebuild()
    {
        if (list == null) return;
        list.Clear();
        foreach (string path in RecentMeshFiles.List())
        {
            if (!File.Exists(path)) continue;
            list.Add(Row(Path.GetFileName(path), path, () =>
            {
                if (appManager != null) appManager.LoadModelFromPath(path);
            }));
        }
        for (int i = 0; i < ProjectAutosave.SlotCount; i++)
        {
            string slot = ProjectAutosave.SlotPath(i);
            if (!File.Exists(slot)) continue;
            string label = "Unsaved work (" + File.GetLastWriteTime(slot).ToString("yyyy-MM-dd HH:mm") + ")";
            list.Add(Row(label, slot, () =>
            {
                if (appManager != null && appManager.projectManager != null) appManager.projectManager.LoadProjectFromFile(slot);
            }));
        }
        if (list.childCount == 0)
        {
            var none = new Label("Recent models appear here.");
            none.AddToClassList("np-recent-empty");
            list.Add(none);
        }
    }

    VisualElement Row(string text, string tooltip, System.Action open)
    {
        var row = new Button(() =>
        {
            if (window != null) window.SetOpen(false);
            open();
        });
        row.text = text;
        row.tooltip = tooltip;
        row.AddToClassList("np-recent-row");
        return row;
    }
}
