using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

// Global editor shortcuts. Scene-attached so they work regardless of which panel
// currently has logical focus. Skips while a TextField inside the UI Toolkit
// hierarchy owns keyboard focus so the user can still type into rename / new-
// project / camera/export fields without triggering paint undo / save shortcuts.
public class KeyboardShortcuts : MonoBehaviour
{
    // Set false to disable every shortcut handled here.
    public bool shortcutsEnabled = true;

    public PaintEngine paintEngine;
    public AppManager appManager;
    public ReferenceImageController referenceImages;
    public UIDocument uiDocument;

    public GhostToolController ghostTool;
    public PaintMask paintMask;
    public TransparencyMaskHistory transparencyHistory;
    public MeshOrientationController meshOrientation;
    public FeatureSearchWindow featureSearch;
    public ProjectSaveButton saveButton;
    public ProjectsPanelController projectsPanel;
    public NewProjectWindowController newProjectWindow;
    public ExportWindowController exportWindow;
    public StatusBarController statusBar;

    void Update()
    {
        if (!shortcutsEnabled) return;

        var kb = Keyboard.current;
        if (kb == null) return;
        if (IsTextInputFocused()) return;

        bool ctrl = kb.leftCtrlKey.isPressed || kb.rightCtrlKey.isPressed;
        bool cmd = kb.leftCommandKey.isPressed || kb.rightCommandKey.isPressed;
        // Every shortcut here needs Ctrl or Cmd held down.
        if (!ctrl && !cmd) return;

        bool shift = kb.leftShiftKey.isPressed || kb.rightShiftKey.isPressed;

        // Ctrl+Z / Ctrl+Shift+Z is bypassed when the menu bar owns the
        // shortcut, so firing this handler too would double-undo.
        if (!CWMenuBarShortcutGate.SuppressMenuOwnedShortcuts && kb.zKey.wasPressedThisFrame)
        {
            if (shift) Redo();
            else       Undo();
            return;
        }
        // Ctrl+Y redo is not gated by the menu bar, so it fires in both modes.
        if (kb.yKey.wasPressedThisFrame)
        {
            Redo();
            return;
        }

        // K = Features.
        if (kb.kKey.wasPressedThisFrame)
        {
            if (featureSearch != null) featureSearch.Toggle();
            return;
        }
        // E = Export (without Shift).
        if (!shift && kb.eKey.wasPressedThisFrame)
        {
            OpenExport();
            return;
        }

        // Bypassed when the menu bar owns Ctrl+S / Ctrl+Shift+S / Ctrl+O / Ctrl+N.
        if (!CWMenuBarShortcutGate.SuppressMenuOwnedShortcuts)
        {
            if (kb.sKey.wasPressedThisFrame)
            {
                if (shift) SaveProjectAs();
                else       SaveProject();
                return;
            }
            if (!shift && kb.oKey.wasPressedThisFrame) { OpenProject(); return; }
            if (!shift && kb.nKey.wasPressedThisFrame) { NewProject(); return; }
        }

        if (kb.iKey.wasPressedThisFrame) { ImportMesh(); return; }
        if (kb.rKey.wasPressedThisFrame) { ImportReference(); return; }
    }

    // Public so UI buttons can also trigger paint undo / redo without having
    // to reimplement the dispatch order.
    public void Undo()
    {
        // The first handler that consumes the undo wins. Only when none of the mask, ghost and
        // orientation handlers claim it does the paint history step.
        if (paintMask != null && paintMask.TryUndo()) return;
        if (ghostTool != null && ghostTool.TryUndo()) return;
        if (meshOrientation != null && meshOrientation.TryUndo()) return;
        // The transparency history steps back before paint on undo. Redo runs the mirror order,
        // with paint first and transparency second.
        if (transparencyHistory != null) transparencyHistory.StepUndoWithPaint();
        if (paintEngine != null) paintEngine.Undo();
    }

    public void Redo()
    {
        if (paintMask != null && paintMask.TryRedo()) return;
        if (ghostTool != null && ghostTool.TryRedo()) return;
        if (meshOrientation != null && meshOrientation.TryRedo()) return;
        if (paintEngine != null) paintEngine.Redo();
        if (transparencyHistory != null) transparencyHistory.StepRedoWithPaint();
    }

    // Ctrl+S saves through the save button if one is assigned, otherwise falls
    // through to the Projects panel's save action.
    public void SaveProject()
    {
        // When a save button is assigned, the Projects panel is never used here, even if TrySave
        // fails.
        if (saveButton != null) { if (!saveButton.TrySave()) Say("Nothing to save yet - load or paint something first."); return; }
        if (projectsPanel != null) projectsPanel.SaveCurrentOrOpen();
    }

    public void SaveProjectAs()
    {
        if (projectsPanel != null) projectsPanel.SaveAs();
    }

    public void OpenProject()
    {
        if (projectsPanel != null) projectsPanel.OpenFromDialog();
    }

    public void NewProject()
    {
        if (newProjectWindow != null) newProjectWindow.SetOpen(true);
    }

    public void OpenExport()
    {
        if (exportWindow != null) exportWindow.Export();
    }

    private void Say(string message)
    {
        if (statusBar != null) statusBar.SetStatus(message);
    }

    public void ImportMesh()
    {
        if (appManager != null) appManager.ImportModel();
    }

    public void ImportReference()
    {
        if (referenceImages != null) referenceImages.AddReferenceImage();
    }

    // Walk the focused VisualElement up the parent chain looking for a TextField.
    // UI Toolkit's input fields use an internally nested TextElement, so the
    // chain has to be walked to detect that the user is actually typing.
    private bool IsTextInputFocused()
    {
        if (uiDocument == null || uiDocument.rootVisualElement == null) return false;
        FocusController fc = uiDocument.rootVisualElement.focusController;
        if (fc == null) return false;
        // When nothing has focus this is null and the method returns false.
        VisualElement ve = fc.focusedElement as VisualElement;
        while (ve != null)
        {
            if (ve is TextField) return true;
            ve = ve.parent;
        }
        return false;
    }
}
