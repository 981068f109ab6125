using System;
using UnityEngine;
using UnityEngine.UIElements;

public class SubmeshSelectionController : MonoBehaviour
{
    public AppManager appManager;
    public PaintEngine paintEngine;
    public UVPreviewController uvPreview;
    public SubmeshVisibilityController submeshVisibility;
    public OrbitCamera orbitCamera;
    public PaintInputBlocker inputBlocker;

    public StatusBarController statusBar;

    /// <summary>
    /// Fires when the actively-selected submesh changes — pick, hover-paint swap, or
    /// import lands. Routes through the selection choke point so every trigger notifies.
    /// </summary>
    public event Action<int> OnSelectionChanged;

    /// <summary>
    /// When true every submesh is selectable; when false only the actively-selected
    /// submesh accepts paint, the others refuse.
    /// </summary>
    public bool autoSelect = true;

    private UIDocument uiDocument;
    private Camera viewCamera;
    private bool pressHandled;
    private int lastNotifiedIndex = -1;

    public void Initialize(UIDocument doc)
    {
        uiDocument = doc;
        // Seeds the last-notified index with the current selection, so the first Update does not
        // fire OnSelectionChanged for a selection that was already in place.
        lastNotifiedIndex = SelectedIndex;
    }

    /// <summary>
    /// The single source of truth for which submesh is selected. Derived from the live
    /// preview state rather than cached, so no UI state can drift away from its record.
    /// Coerced to a valid index.
    /// </summary>
    public int SelectedIndex
    {
        get
        {
            int count = paintEngine != null ? paintEngine.GetSubmeshCount() : 0;
            if (count <= 0)
            {
                return -1;
            }

            // Falls back to slot 0 when there is no preview, so any mesh with submeshes always
            // reports a selection in range.
            int chosen = 0;
            if (uvPreview != null)
            {
                // An open preview panel's index wins. A pending index is used only while the
                // preview is hidden, and the panel's index is the last resort.
                if (uvPreview.isVisible && uvPreview.previewPanel != null)
                {
                    chosen = uvPreview.previewPanel.currentSubmeshIndex;
                }
                else if (uvPreview.pendingSubmeshIndex >= 0)
                {
                    chosen = uvPreview.pendingSubmeshIndex;
                }
                else if (uvPreview.previewPanel != null)
                {
                    chosen = uvPreview.previewPanel.currentSubmeshIndex;
                }
            }

            // Clamped because the preview may still hold an index from a mesh with more submeshes,
            // e.g. 5 after importing a 3-submesh mesh gives 2.
            return Mathf.Clamp(chosen, 0, count - 1);
        }
    }

    /// <summary>
    /// True if the given submesh is not currently selectable. Used by paint gating so
    /// stale highlights or stray paint events can't write to a non-selected submesh.
    /// </summary>
    public bool IsIndexRestricted(int index)
    {
        if (autoSelect)
        {
            return false;
        }
        int target = SelectedIndex;
        // With no submeshes the target is -1, and nothing is restricted.
        return target >= 0 && index != target;
    }

    /// <summary>
    /// Single funnel for every selection change. Every trigger — preview toggle,
    /// positional click, model import — goes through here, so the choke point fires no
    /// matter which one made it happen.
    /// </summary>
    public void Select(int index)
    {
        if (uvPreview == null)
        {
            return;
        }

        int count = paintEngine != null ? paintEngine.GetSubmeshCount() : 0;
        if (count <= 0)
        {
            return;
        }

        index = Mathf.Clamp(index, 0, count - 1);

        // The change is measured before SelectSubmesh runs, because SelectedIndex reads the
        // preview state that the call updates.
        bool changed = index != SelectedIndex;
        uvPreview.SelectSubmesh(index);

        // Notifying here rather than waiting for the next Update means listeners see the change in
        // the same frame.
        NotifyIfChanged();

        // Only a real change is worth announcing.
        if (changed && statusBar != null && paintEngine != null)
        {
            statusBar.SetStatus(paintEngine.GetSubmeshDisplayName(index) + " selected.");
        }
    }

    private void Update()
    {
        // Picks up import and any other path that changes submesh count without going
        // through Select.
        NotifyIfChanged();

        if (autoSelect)
        {
            AutoSelectFromPointer();
        }
        else
        {
            // Clears the press latch while auto-select is off, so a press held when it is turned
            // back on still counts as fresh.
            pressHandled = false;
        }
    }

    private void NotifyIfChanged()
    {
        int current = SelectedIndex;
        // Only a real difference notifies. Dropping to no submeshes (-1) updates the record
        // without raising the event.
        if (current == lastNotifiedIndex)
        {
            return;
        }
        lastNotifiedIndex = current;
        if (current >= 0)
        {
            OnSelectionChanged?.Invoke(current);
        }
    }

    private void AutoSelectFromPointer()
    {
        if (appManager == null || appManager.currentState != AppManager.AppState.Painting)
        {
            pressHandled = false;
            return;
        }

        if (!PointerInput.HasDevice())
        {
            return;
        }

        if (!PointerInput.IsPressed())
        {
            pressHandled = false;
            return;
        }

        // One pick per press: holding or dragging does not keep reselecting as the pointer crosses
        // other parts.
        if (pressHandled)
        {
            return;
        }

        // Latched before the gating checks, so a press rejected for UI, navigation or a hidden
        // part stays rejected even if the pointer moves off them during the drag.
        pressHandled = true;

        if (inputBlocker != null && inputBlocker.ToolsDormant)
        {
            return;
        }

        // The nav modifier owns left-drag: additive selection stands down, so a
        // Ctrl-drag rotates the model instead of seeding fills.
        if (PointerInput.NavModifierHeld())
        {
            return;
        }

        // Right/middle orbit drag, the modifier-left fallback orbit and the recenter
        // glide all own the canvas; stand auto-select down so none of them also drops
        // a fill at the press point.
        if (orbitCamera != null && (orbitCamera.isRotating || orbitCamera.isRecentering || orbitCamera.paintSuppressedByNav))
        {
            return;
        }

        Vector2 pos = PointerInput.Position();

        if (orbitCamera != null && orbitCamera.IsInMagicArea(pos))
        {
            return;
        }

        if (IsPointerOverUI(pos))
        {
            return;
        }

        int target = ResolvePositional(pos);
        if (target < 0)
        {
            return;
        }

        // A submesh cannot be selected while it is hidden, and one that is merely locked
        // cannot trigger the swap either.
        if (submeshVisibility != null && (submeshVisibility.IsSubmeshHidden(target) || submeshVisibility.IsSubmeshLocked(target)))
        {
            return;
        }

        if (target == SelectedIndex)
        {
            return;
        }

        Select(target);
    }

    public int ResolvePositional(Vector2 screenPos)
    {
        if (paintEngine == null || submeshVisibility == null)
        {
            return -1;
        }

        Camera cam = ViewCamera();
        if (cam == null)
        {
            return -1;
        }

        Ray ray = cam.ScreenPointToRay(screenPos);
        if (!paintEngine.PaintRaycast(ray, float.PositiveInfinity, OrientationGizmo.PaintRaycastMask(), out RaycastHit hit))
        {
            return -1;
        }

        return submeshVisibility.ResolveSubmeshIndex(hit);
    }

    private Camera ViewCamera()
    {
        if (orbitCamera != null)
        {
            Camera attached = orbitCamera.GetComponent<Camera>();
            if (attached != null)
            {
                return attached;
            }
        }
        if (viewCamera == null)
        {
            // Camera.main is cached only as a fallback. The orbit camera's own Camera is checked
            // on every call.
            viewCamera = Camera.main;
        }
        return viewCamera;
    }

    private bool IsPointerOverUI(Vector2 screenPos)
    {
        if (uiDocument == null || uiDocument.rootVisualElement == null)
        {
            return false;
        }

        IPanel panel = uiDocument.rootVisualElement.panel;
        if (panel == null)
        {
            return false;
        }

        // The panel works in top-left-origin coordinates while pointer positions start at the
        // bottom, so y is flipped first, e.g. y=100 on a 1080-high screen becomes 980.
        Vector2 panelPos = RuntimePanelUtils.ScreenToPanel(panel, new Vector2(screenPos.x, Screen.height - screenPos.y));
        return panel.Pick(panelPos) != null;
    }
}
