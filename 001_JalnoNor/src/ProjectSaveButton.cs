using UnityEngine;
using UnityEngine.UIElements;

// The pocket bottom bar's top action reports project state instead of only saving:
// it stays gray while the open project and the current session have no tracked changes,
// then turns the theme's vivid accent (UIThemeController.GetAccentVivid) the moment
// edits are detected.
//
// Clicking this button IS "Save" through ProjectsPanelController.SaveCurrentOrOpen
// (falling back to ProjectManager.SaveCurrentProject when no panel is wired); the next
// Update() re-evaluates the dirty state. The dirty definition is in IsDirty.
//
// The Save / Save As popup (ProjectSaveMenu) is closed whenever this button is hidden
// or has nothing to save.
public class ProjectSaveButton : MonoBehaviour
{
    // The icon's color when nothing is dirty (matches the bottom bar's icon gray).
    public Color cleanTint = new Color(0.78f, 0.8f, 0.84f, 1f);

    public ProjectManager projectManager;
    public ProjectsPanelController projectsPanel;
    public PaintEngine paintEngine;
    public UIThemeController theme;

    // Save / Save As popup (optional wiring).
    public ProjectSaveMenu saveMenu;

    // Hidden during save-mode / help-page (SaveModeController drives this).
    public bool hidden;

    // One console line per dirty<->clean transition, naming its cause.
    public bool logDirtyChanges;

    private Button button;
    private VisualElement glyph;
    private bool haveEnabled;
    private bool haveDirty;
    private bool ready;

    // Post-save probe: after a save commits, wait two frames and then log the FULL dirty
    // picture — PaintEngine.CanUndo, ProjectManager.assetsDirty / layerStateDirty, the
    // project path, and HasSaveableMesh — so a still-lit icon can be traced without guessing.
    private int probeFrames;
    private bool probeArmed;
    public string dirtyReason = "";

    public void Initialize(UIDocument doc)
    {
        if (doc == null)
        {
            return;
        }

        VisualElement root = doc.rootVisualElement;
        if (theme == null)
        {
            theme = FindObjectOfType<UIThemeController>(true);
        }

        button = root.Q<Button>("project-save-btn");
        if (button == null)
        {
            return;
        }

        // The disk glyph is the whole button, so the button's own padding is stripped.
        button.text = string.Empty;
        button.style.paddingLeft = 0f;
        button.style.paddingRight = 0f;
        button.style.paddingTop = 0f;
        button.style.paddingBottom = 0f;
        button.style.width = 32f;
        button.style.height = 32f;
        button.tooltip = "Save project (updates the open project file)";

        glyph = new VisualElement();
        glyph.AddToClassList("btn-glyph");
        glyph.pickingMode = PickingMode.Ignore;
        // Percent sizes keep the icon inside the button's box instead of overflowing
        // the rounded border's corners.
        glyph.style.width = Length.Percent(100f);
        glyph.style.height = Length.Percent(100f);
        glyph.style.marginLeft = 0f;
        glyph.style.marginRight = 0f;
        glyph.style.marginTop = 0f;
        glyph.style.marginBottom = 0f;

        Texture2D icon = Resources.Load<Texture2D>("Icons/SaveIcon");
        if (icon != null)
        {
            glyph.style.backgroundImage = new StyleBackground(icon);
        }
        button.Add(glyph);

        button.clicked += OnClicked;

        if (projectManager != null)
        {
            projectManager.OnResult += HandleSaveResult;
        }

        ready = true;

        // Probe the existing state once on initialization.
        haveEnabled = CanSave();
        ApplyEnabled(haveEnabled);
        haveDirty = IsDirty();
        ApplyTint(haveDirty);
    }

    private void OnDestroy()
    {
        if (button != null)
        {
            button.clicked -= OnClicked;
        }
        if (projectManager != null)
        {
            projectManager.OnResult -= HandleSaveResult;
        }
    }

    // One-click save entry point for routed bottom-bar gestures. Unlike the UI-clicked
    // path, this intentionally does not depend on a swipe-up/bottom-bar visibility state:
    // a valid routed gesture may arrive on the way from/to another page.
    public bool TrySave()
    {
        if (!CanSave())
        {
            return false;
        }
        OnClicked();
        return true;
    }

    // The Save flow lives in ProjectsPanelController; without a panel the project
    // manager saves the current project directly.
    private void OnClicked()
    {
        if (!CanSave())
        {
            return;
        }

        if (projectsPanel != null)
        {
            projectsPanel.SaveCurrentOrOpen();
            return;
        }

        if (projectManager != null)
        {
            projectManager.SaveCurrentProject();
        }
    }

    // After a successful save, arm a post-save probe: two frames from now, log the whole
    // dirty picture so a still-lit icon identifies its cause. Failures are ignored: a
    // failed save changes nothing and cannot clear a dirty flag.
    private void HandleSaveResult(bool ok, string message)
    {
        if (!ok)
        {
            return;
        }
        // The probe only counts frames and logs; Update re-evaluates dirtiness every frame
        // regardless. Two frames leave time for any post-save flag clearing to land.
        probeArmed = true;
        probeFrames = 2;
    }

    private void RunPostSaveProbe()
    {
        bool paint = HasPaintEdits();
        bool assets = HasLoadedAssets();
        bool layerState = HasLayerStateEdits();
        string path = projectManager == null ? "<no ProjectManager>" :
            (string.IsNullOrEmpty(projectManager.currentProjectFilePath) ? "<EMPTY>" : projectManager.currentProjectFilePath);
        bool mesh = projectsPanel != null && projectsPanel.HasSaveableMesh();
        bool dirty = IsDirty();
        Debug.Log("[ProjectSaveButton] POST-SAVE PROBE\n"
            + "  icon should be: " + (dirty ? "LIT (dirty)" : "GRAY (clean)") + "\n"
            + "  reason: " + (dirty ? dirtyReason : "(clean)") + "\n"
            + "  paintEngine.CanUndo()          = " + paint + "\n"
            + "  projectManager.assetsDirty     = " + assets + "\n"
            + "  projectManager.layerStateDirty = " + layerState + "\n"
            + "  currentProjectFilePath         = " + path + "\n"
            + "  HasSaveableMesh()              = " + mesh + "\n"
            + "  haveDirty (last applied tint)  = " + haveDirty + "\n"
            + "  button enabled                 = " + haveEnabled);
    }

    private void Update()
    {
        if (!ready || button == null)
        {
            return;
        }

        // Runs before the early return for a disabled button, so the probe still logs when a save
        // leaves nothing saveable.
        if (probeArmed)
        {
            probeFrames--;
            if (probeFrames <= 0)
            {
                probeArmed = false;
                RunPostSaveProbe();
            }
        }

        bool enabled = CanSave();
        if (enabled != haveEnabled)
        {
            ApplyEnabled(enabled);
            haveEnabled = enabled;
        }

        // A disabled button skips the dirty check; ApplyEnabled(false) has already forced the gray
        // tint and haveDirty to false.
        if (!enabled)
        {
            return;
        }

        bool dirty = IsDirty();
        if (dirty != haveDirty)
        {
            if (logDirtyChanges)
            {
                Debug.Log("[ProjectSaveButton] dirty -> " + dirty
                    + (dirty ? "  because: " + dirtyReason : "  (clean)"));
            }
            ApplyTint(dirty);
            haveDirty = dirty;
        }
    }

    public bool CanSave()
    {
        // Enabled whenever any source of saveable content exists, which is broader than IsDirty: a
        // mesh already saved to a project file is enabled but clean.
        return (projectsPanel != null && projectsPanel.HasSaveableMesh())
            || HasLoadedAssets() || HasPaintEdits() || HasLayerStateEdits();
    }

    private bool HasLoadedAssets()
    {
        return projectManager != null && projectManager.assetsDirty;
    }

    private bool HasPaintEdits()
    {
        return paintEngine != null && paintEngine.CanUndo();
    }

    // Visibility/opacity toggles do not touch the paint stroke undo stack, so they get
    // their own flag — in effect, anything the project file would record but the stroke
    // stack is blind to.
    private bool HasLayerStateEdits()
    {
        return projectManager != null && projectManager.layerStateDirty;
    }

    // Dirty = changes the open .vike would not capture:
    //   - paint edits on the undo stack, content added this session, layer state changes;
    //   - otherwise, with no project file yet, a loaded saveable mesh.
    //
    // paintEngine/projectManager/projectsPanel may each be unwired in a scene; each
    // check simply reports false then.
    private bool IsDirty()
    {
        // The order fixes which cause dirtyReason reports when several hold at once. The mesh
        // check runs only when no project file exists, since an open file already holds the mesh.
        if (HasPaintEdits())
        {
            dirtyReason = "paint edits on the undo stack (paintEngine.CanUndo)";
            return true;
        }
        if (HasLoadedAssets())
        {
            dirtyReason = "content added this session (projectManager.assetsDirty)";
            return true;
        }
        if (HasLayerStateEdits())
        {
            dirtyReason = "layer visibility changed (projectManager.layerStateDirty)";
            return true;
        }

        bool havePath = projectManager != null && !string.IsNullOrEmpty(projectManager.currentProjectFilePath);
        if (havePath)
        {
            dirtyReason = string.Empty;
            return false;
        }

        if (projectsPanel != null && projectsPanel.HasSaveableMesh())
        {
            dirtyReason = "a mesh is loaded and the session has no project file yet";
            return true;
        }

        dirtyReason = string.Empty;
        return false;
    }

    public void SetHidden(bool value)
    {
        hidden = value;
        if (button != null)
        {
            button.style.display = hidden ? DisplayStyle.None : DisplayStyle.Flex;
        }
        if (hidden && saveMenu != null)
        {
            saveMenu.Close();
        }
    }

    private void ApplyEnabled(bool enabled)
    {
        if (button != null)
        {
            // Reapplies the hidden state, because an enable change must not reshow a hidden
            // button.
            button.style.display = hidden ? DisplayStyle.None : DisplayStyle.Flex;
            button.SetEnabled(enabled);
            button.tooltip = enabled
                ? "Save project (updates the open project file)"
                : "Save project (nothing to save yet)";
        }
        if (!enabled)
        {
            if (saveMenu != null)
            {
                saveMenu.Close();
            }
            ApplyTint(false);
            haveDirty = false;
        }
    }

    private void ApplyTint(bool dirty)
    {
        if (glyph == null)
        {
            return;
        }
        // Without a theme, a dirty state falls back to cleanTint, so the icon cannot signal
        // changes.
        Color c = dirty && theme != null ? theme.GetAccentVivid() : cleanTint;
        glyph.style.unityBackgroundImageTintColor = c;
    }
}
