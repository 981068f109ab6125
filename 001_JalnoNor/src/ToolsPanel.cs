using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// The tool bar: which tool is current. Each tool is registered under an id ("brush", "eraser",
/// "blur", ...) with the action that switches it on and off; selecting one switches the previous
/// tool off, the new one on, and marks its tool button ("&lt;id&gt;-tool-btn") with the
/// "tool-active" class. The ghost and multiverse tools come wired as fields.
/// </summary>
public class ToolsPanel : MonoBehaviour
{
    public const string ButtonSuffix = "-tool-btn";
    public const string ActiveClass = "tool-active";

    [Tooltip("Document holding the tool buttons.")]
    public UIDocument uiDocument;
    [Tooltip("Tool selected at start.")]
    public string startTool = "brush";

    [Tooltip("Hide/reveal mesh parts tool.")]
    public GhostToolController ghostTool;
    [Tooltip("Hidden-part bookkeeping the ghost tool edits.")]
    public MeshGhoster ghoster;
    [Tooltip("Paint-from-another-source brush.")]
    public MultiverseBrushController multiverseBrush;
    [Tooltip("Preview of the multiverse brush under the cursor.")]
    public MultiverseHoverOverlay multiverseHover;
    [Tooltip("Reference images; picking a tool other than region fill ends a projecting one.")]
    public ReferenceImageController referenceImages;

    /// <summary>Id of the current tool; "" before the first selection.</summary>
    public string CurrentTool { get; private set; } = "";

    /// <summary>True while the eyedropper is the current tool.</summary>
    public bool EyedropperActive => CurrentTool == "eyedropper";

    private readonly Dictionary<string, Action<bool>> tools = new Dictionary<string, Action<bool>>();

    void Start()
    {
        if (ghostTool != null && !tools.ContainsKey("ghost")) RegisterTool("ghost", ghostTool.SetActive);
        if (multiverseBrush != null && !tools.ContainsKey("multiverse"))
        {
            RegisterTool("multiverse", on =>
            {
                multiverseBrush.SetActive(on);
                if (multiverseHover != null) multiverseHover.SetActive(on);
            });
        }
        if (uiDocument != null && uiDocument.rootVisualElement != null)
        {
            uiDocument.rootVisualElement.Query<Button>().ForEach(b =>
            {
                if (b.name == null || !b.name.EndsWith(ButtonSuffix, StringComparison.Ordinal)) return;
                string id = b.name.Substring(0, b.name.Length - ButtonSuffix.Length);
                if (tools.ContainsKey(id)) b.clicked += () => Select(id);
            });
        }
        if (string.IsNullOrEmpty(CurrentTool) && !string.IsNullOrEmpty(startTool)) Select(startTool);
    }

    /// <summary>Adds (or replaces) a tool; <paramref name="setActive"/> may be null for a tool
    /// that only needs <see cref="CurrentTool"/> (its option bar watches it).</summary>
    public void RegisterTool(string id, Action<bool> setActive)
    {
        tools[id] = setActive;
    }

    /// <summary>True when a tool is registered under <paramref name="id"/>.</summary>
    public bool HasTool(string id)
    {
        return id != null && tools.ContainsKey(id);
    }

    /// <summary>Makes <paramref name="id"/> the current tool and ends a projecting reference (unless the reference
    /// is the one selecting the brush, or region fill, which fills with it). Selecting the current tool again
    /// changes nothing else.</summary>
    public void Select(string id)
    {
        if (referenceImages != null && id != "regionfill") referenceImages.ReleaseReferenceForManualPaint();
        if (string.IsNullOrEmpty(id) || id == CurrentTool) return;
        string previous = CurrentTool;
        if (tools.TryGetValue(previous, out Action<bool> off) && off != null) off(false);
        CurrentTool = id;
        if (tools.TryGetValue(id, out Action<bool> on) && on != null) on(true);
        else if (!tools.ContainsKey(id)) Debug.LogWarning("[ToolsPanel] No tool registered as '" + id + "'.");
        MarkButtons(previous, id);
        Debug.Log("[ToolsPanel] Tool: " + id);
    }

    void MarkButtons(string previous, string current)
    {
        VisualElement root = uiDocument != null ? uiDocument.rootVisualElement : null;
        if (root == null) return;
        Button was = root.Q<Button>(previous + ButtonSuffix);
        if (was != null) was.RemoveFromClassList(ActiveClass);
        Button now = root.Q<Button>(current + ButtonSuffix);
        if (now != null) now.AddToClassList(ActiveClass);
    }

    public void SelectBrush() { Select("brush"); }
    public void SelectBlur() { Select("blur"); }
    public void SelectSmudge() { Select("smudge"); }
    public void SelectSharpen() { Select("sharpen"); }
    public void SelectStreak() { Select("streak"); }
    public void SelectEyedropper() { Select("eyedropper"); }
    public void SelectRegionFill() { Select("regionfill"); }
    public void SelectConnectedSelect() { Select("connectedselect"); }
    public void SelectGuides() { Select("guides"); }
    public void SelectNotes() { Select("notes"); }

    /// <summary>The diagnostic (hover info) tool on; when it is already on, back to the brush.</summary>
    public void ToggleDiagnostic()
    {
        if (CurrentTool == "diagnostic") SelectBrush();
        else Select("diagnostic");
    }
}
