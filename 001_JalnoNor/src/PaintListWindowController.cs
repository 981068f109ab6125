using System.IO;
using TriLibCore.SFB;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Opens and closes the paint list window: every real paint of the session's use log (picked, and how
/// many strokes each laid), ready to copy to the clipboard or save as CSV - the shopping list.
/// </summary>
public class PaintListWindowController : MonoBehaviour
{
    [Tooltip("The main UI holding the window.")]
    public UIDocument uiDocument;

    [Tooltip("Name of the window element.")]
    public string windowName = "paint-list-window";

    [Tooltip("The session's paints and their strokes.")]
    public PaintUseLog useLog;

    public StatusBarController statusBar;

    public bool isOpen { get; private set; }

    private Label listLabel;
    private bool subscribed;

    public void SetOpen(bool open)
    {
        isOpen = open;
        VisualElement root = uiDocument != null ? uiDocument.rootVisualElement : null;
        VisualElement window = root != null ? root.Q<VisualElement>(windowName) : null;
        if (window == null && open && root != null) window = BuildWindow(root);
        if (window != null) window.style.display = open ? DisplayStyle.Flex : DisplayStyle.None;
        if (!open || window == null) return;
        if (listLabel == null) FillWindow(window);
        window.BringToFront();
        if (!subscribed && useLog != null)
        {
            useLog.OnChanged += Refresh;
            subscribed = true;
        }
        Refresh();
    }

    private void OnDestroy()
    {
        if (subscribed && useLog != null) useLog.OnChanged -= Refresh;
    }

    /// <summary>The list as text, grouped by brand, with hex codes.</summary>
    public string ListText()
    {
        if (useLog == null || useLog.Count == 0) return "No paints yet - pick one in Real Paints and paint with it.";
        return useLog.ToPlainText(true, true, false);
    }

    private void Refresh()
    {
        if (listLabel != null) listLabel.text = ListText();
    }

    private VisualElement BuildWindow(VisualElement root)
    {
        var window = new VisualElement { name = windowName };
        window.AddToClassList("modal-box");
        window.style.position = Position.Absolute;
        window.style.left = 240f;
        window.style.top = 80f;
        window.style.width = 360f;
        (root.Q("viewport-overlay") ?? root.Q(null, "app") ?? root).Add(window);
        return window;
    }

    private void FillWindow(VisualElement window)
    {
        var title = new Label("Paint List");
        title.AddToClassList("modal-title");
        window.Add(title);
        var scroll = new ScrollView(ScrollViewMode.Vertical);
        scroll.style.maxHeight = 320f;
        listLabel = new Label { name = "paint-list-text" };
        listLabel.style.whiteSpace = WhiteSpace.Normal;
        scroll.Add(listLabel);
        window.Add(scroll);
        var row = new VisualElement();
        row.AddToClassList("modal-buttons");
        row.Add(MakeButton("paint-list-copy-btn", "Copy", CopyList));
        row.Add(MakeButton("paint-list-save-btn", "Save CSV...", SaveCsv));
        row.Add(MakeButton("paint-list-close-btn", "Close", () => SetOpen(false)));
        window.Add(row);
    }

    private static Button MakeButton(string name, string text, System.Action action)
    {
        var b = new Button(action) { name = name, text = text };
        b.AddToClassList("modal-btn");
        return b;
    }

    private void CopyList()
    {
        GUIUtility.systemCopyBuffer = ListText();
        Say("Paint list copied.");
    }

    private void SaveCsv()
    {
        if (useLog == null) return;
        ItemWithStream saved = NativeDialogs.SaveFilePanel("Save Paint List", "", "paint-list", "csv");
        if (saved == null || !saved.HasData) return;
        string path = SaveFileExtension.Ensure(saved.Name, "csv");
        try
        {
            File.WriteAllText(path, useLog.ToCsv(false));
            Say("Paint list saved to " + path);
        }
        catch (IOException e)
        {
            Say("Could not save the paint list: " + e.Message);
        }
    }

    private void Say(string message)
    {
        Debug.Log("[PaintList] " + message);
        if (statusBar != null) statusBar.SetStatus(message);
    }
}
