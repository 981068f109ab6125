using UnityEngine;
using UnityEngine.UIElements;

/// <summary>Opens and closes the paint list window.</summary>
public class PaintListWindowController : MonoBehaviour
{
    [Tooltip("The main UI holding the window.")]
    public UIDocument uiDocument;

    [Tooltip("Name of the window element.")]
    public string windowName = "paint-list-window";

    public bool isOpen { get; private set; }

    public void SetOpen(bool open)
    {
        isOpen = open;
        VisualElement root = uiDocument != null ? uiDocument.rootVisualElement : null;
        VisualElement window = root != null ? root.Q<VisualElement>(windowName) : null;
        if (window != null) window.style.display = open ? DisplayStyle.Flex : DisplayStyle.None;
    }
}
