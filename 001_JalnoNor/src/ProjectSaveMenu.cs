using UnityEngine;
using UnityEngine.UIElements;

// The hamburger (☰) next to the save-floppy glyph. Opens a small popup below its anchor
// with "Save" and "Save As…", isolating the overwrite-vs-new-copy choice.
//
// Both actions are ProjectsPanelController methods. "Save" is enabled only when a
// project file is open; "Save As…" whenever a projects panel is wired. The popup closes
// on any pointer-down outside itself and its anchor; the listener trickles down on the
// app root and never stops the event.
public class ProjectSaveMenu : MonoBehaviour
{
    public ProjectsPanelController projectsPanel;
    public ProjectManager projectManager;

    private UIDocument uiDocument;
    private VisualElement appRoot;
    private VisualElement popup;
    private VisualElement anchorEl;

    public void Initialize(UIDocument doc)
    {
        uiDocument = doc;
        if (doc == null)
        {
            return;
        }
        VisualElement root = doc.rootVisualElement;
        appRoot = root.Q(null, "app") ?? root;
    }

    private void OnDestroy()
    {
        Close();
    }

    public bool IsOpen()
    {
        return popup != null;
    }

    /// <summary>
    /// A second press on the anchor closes the popup; the outside-click handler skips presses on
    /// the anchor, so the two never both fire.
    /// </summary>
    public void Toggle(VisualElement anchor)
    {
        if (popup != null)
        {
            Close();
            return;
        }
        Open(anchor);
    }

    public void Open(VisualElement anchor)
    {
        // Close first, so repeated opens never stack popups or register the root listener twice.
        Close();
        if (appRoot == null || anchor == null)
        {
            return;
        }
        anchorEl = anchor;

        popup = new VisualElement();
        popup.AddToClassList("layer-popup");
        popup.style.position = Position.Absolute;
        popup.style.minWidth = 150f;

        // Decided when the popup opens; the enabled state does not follow a project path that
        // changes while it is open.
        bool overwrite = projectManager != null && !string.IsNullOrEmpty(projectManager.currentProjectFilePath);
        AddItem("Save", overwrite, () =>
        {
            if (projectsPanel != null)
            {
                projectsPanel.SaveCurrentOrOpen();
            }
        });
        AddItem("Save As...", projectsPanel != null, () =>
        {
            if (projectsPanel != null)
            {
                projectsPanel.SaveAs();
            }
        });

        // Added before reading positions; its own width is unknown until layout, which is why the
        // horizontal clamp waits for OnPopupGeometry.
        appRoot.Add(popup);
        Rect anchorRect = anchor.worldBound;
        popup.style.left = anchorRect.x;
        popup.style.top = anchorRect.yMax + 2f;
        popup.RegisterCallback<GeometryChangedEvent>(OnPopupGeometry);

        // Trickle-down on the root sees every press before its target does, including ones a
        // target would stop.
        appRoot.RegisterCallback<PointerDownEvent>(OnAnyPointerDown, TrickleDown.TrickleDown);
    }

    public void Close()
    {
        if (appRoot != null)
        {
            appRoot.UnregisterCallback<PointerDownEvent>(OnAnyPointerDown, TrickleDown.TrickleDown);
        }
        if (popup != null)
        {
            popup.RemoveFromHierarchy();
            popup = null;
        }
    }

    private void AddItem(string text, bool enabled, System.Action action)
    {
        Button b = new Button();
        b.text = text;
        b.AddToClassList("layer-popup-item");
        b.SetEnabled(enabled);
        b.clicked += () =>
        {
            // Closes before running the action, so an action that opens other UI does not end up
            // with this popup still on top.
            Close();
            action();
        };
        popup.Add(b);
    }

    private void OnPopupGeometry(GeometryChangedEvent evt)
    {
        if (popup == null || uiDocument == null)
        {
            return;
        }
        // Clamp the popup to the panel's width so it never opens off-canvas.
        float panelWidth = uiDocument.rootVisualElement.worldBound.width;
        float w = popup.worldBound.width;
        // Keeps a 4 px margin. For example, a 150-wide popup at x = 900 in a 1000-wide panel moves
        // to left = 846.
        if (popup.worldBound.x + w > panelWidth - 4f)
        {
            popup.style.left = Mathf.Max(4f, panelWidth - w - 4f);
        }
    }

    // Outside clicks close the popup, but never eat the event: whatever the app does
    // with that pointer-down proceeds normally. Presses on the popup or its anchor are
    // left alone.
    private void OnAnyPointerDown(PointerDownEvent evt)
    {
        if (popup == null)
        {
            return;
        }
        VisualElement target = evt.target as VisualElement;
        for (VisualElement node = target; node != null; node = node.parent)
        {
            if (node == popup || node == anchorEl)
            {
                return;
            }
        }
        Close();
    }
}
