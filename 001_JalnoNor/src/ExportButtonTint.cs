using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Marks the top bar's Export button when the project has unsaved export-affecting changes:
/// the same export glyph the button already wears is tinted with the theme's vivid accent
/// and the tooltip says why Export is worth pressing now. Back to the clean tint once
/// everything is exported.
/// </summary>
public class ExportButtonTint : MonoBehaviour
{
    public ExportDirtyTracker exportDirty;
    public UIThemeController theme;
    /// <summary>Tint used while the exported files are up to date.</summary>
    public Color cleanTint = new Color(0.78f, 0.8f, 0.84f, 1f);
    public bool showingDirty;

    VisualElement glyph;
    Button button;
    /// <summary>
    /// Holds the dirty state last applied, so Apply runs only when that state changes rather than
    /// every frame.
    /// </summary>
    bool haveDirty;
    /// <summary>
    /// Stays false if the button or its glyph is missing, and Update then does nothing.
    /// </summary>
    bool ready;

    /// <summary>Run AFTER TopToolbarIcons.Initialize - it builds the button.</summary>
    public void Initialize(UIDocument doc)
    {
        if (doc == null)
            return;
        if (theme == null)
            theme = FindObjectOfType<UIThemeController>(true);

        VisualElement root = doc.rootVisualElement;
        button = root.Q<Button>("tb-export-btn");
        if (button == null)
        {
            Debug.LogWarning("[ExportButtonTint] No 'tb-export-btn' in the document - Initialize must run AFTER TopToolbarIcons.Initialize, which builds it.");
            return;
        }
        glyph = button.Q<VisualElement>(null, "btn-glyph");
        if (glyph == null)
            return;

        ready = true;
        // Applied once here, because Update only reacts to changes and would never paint the
        // initial state.
        haveDirty = exportDirty != null && exportDirty.IsDirty();
        Apply(haveDirty);
    }

    void Update()
    {
        if (!ready)
            return;
        bool dirty = exportDirty != null && exportDirty.IsDirty();
        if (dirty == haveDirty)
            return;
        Apply(dirty);
        haveDirty = dirty;
    }

    void Apply(bool dirty)
    {
        showingDirty = dirty;
        if (glyph != null)
        {
            // The theme's vivid accent while dirty, otherwise the clean tint.
            Color c = dirty && theme != null ? theme.GetAccentVivid() : cleanTint;
            glyph.style.unityBackgroundImageTintColor = c;
        }
        if (button != null)
        {
            if (dirty)
            {
                button.tooltip = "Export... - there are changes the exported files do not have yet.";
            }
            else
            {
                // The last-export description is added only when present, e.g. " (model.fbx)", so
                // it never leaves empty parentheses.
                string what = exportDirty != null && !string.IsNullOrEmpty(exportDirty.lastExportDescription)
                    ? " (" + exportDirty.lastExportDescription + ")"
                    : "";
                button.tooltip = "Export... - the exported files are up to date" + what + ". Press anyway to write them again.";
            }
        }
    }
}
