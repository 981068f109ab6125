using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

// Aligns the round chip rows next to the orientation gizmo:
//   Bottom row  — camera
//   Upper  row  — lock, ortho, face, redo, undo, paste, reset camera
// Each chip's bottom offset is computed in absolute pixels from the parent
// panel's current height and recomputed on each Align(), so the rows track
// the cube when the gizmo panel resizes.
//   Bottom row sits at the level of the cube's upper face.
//   Upper  row is one row-step (rowStepPx) above the bottom row.
public class ViewportFabRowAligner : MonoBehaviour
{
    /// <summary>
    /// Raised after every successful Align so dependent UI can reposition against the new row
    /// heights.
    /// </summary>
    public event Action OnRowsMoved;

    public UIDocument uiDocument;
    public OrientationGizmo gizmo;

    public float rowStepPx = 38f;
    public float fallbackFaceFraction = 0.5555556f;
    public List<string> bottomRowNames = new List<string> { "camera-btn" };
    public List<string> upperRowNames = new List<string>
    {
        "lock-btn", "ortho-btn", "face-btn", "redo-btn", "undo-btn", "paste-btn", "reset-camera-btn"
    };

    // Post-align bottom-anchor pixel values for the two chip rows. Exposed
    // read-only so other UI can position itself relative to the chip rows
    // without hardcoding the cube geometry.
    public float ChipRowBottomPx => bottomRowPx;
    /// <summary>
    /// Only valid once aligned is true; before that it holds whatever was last written or zero.
    /// </summary>
    public float bottomRowPx;
    public float upperRowPx;
    public bool aligned;

    VisualElement root;
    VisualElement gizmoDisplay;

    public void Initialize()
    {
        if (uiDocument == null) return;
        root = uiDocument.rootVisualElement;
        if (root == null) return;

        gizmoDisplay = root.Q<VisualElement>("gizmo-display");
        if (gizmoDisplay == null) return;

        // Re-align on gizmoDisplay geometry changes so the chips track the
        // cube through panel resizes. Idempotent — re-running with the same
        // geometry writes the same bottom px.
        gizmoDisplay.UnregisterCallback<GeometryChangedEvent>(OnGizmoGeometry);
        gizmoDisplay.RegisterCallback<GeometryChangedEvent>(OnGizmoGeometry);
        Align();
    }

    void OnGizmoGeometry(GeometryChangedEvent _) => Align();

    public void Align()
    {
        if (root == null || gizmoDisplay == null) return;
        var parent = gizmoDisplay.parent;
        if (parent == null) return;

        // Uses the panel height as its width, which assumes the gizmo panel is square.
        float panelW = gizmoDisplay.layout.height;
        // Layout values are NaN or near zero before the first layout pass, so alignment waits for
        // a later geometry event.
        if (panelW <= 1f || float.IsNaN(panelW)) return;

        float viewportH = parent.layout.height;
        if (viewportH <= 1f || float.IsNaN(viewportH)) return;

        // Converts the panel's top-based yMax into a distance from the parent's bottom, matching
        // style.bottom.
        float panelBottomAbs = viewportH - gizmoDisplay.layout.yMax;
        float f = FaceFraction();
        // Example: a 180 px panel with f 0.5556 gives 90 × 0.4444 = 40 px above the panel bottom.
        float cubeCenterOffsetFromCenter = panelW * 0.5f * (1f - f);

        bottomRowPx = panelBottomAbs + cubeCenterOffsetFromCenter;
        upperRowPx  = bottomRowPx + rowStepPx;

        ApplyBottom(bottomRowNames, bottomRowPx);
        ApplyBottom(upperRowNames,  upperRowPx);
        aligned = true;
        OnRowsMoved?.Invoke();
    }

    // Fraction of gizmoDisplay height the cube's top face reaches: the cube
    // mesh's half-height relative to the gizmo's ortho size. Falls back to
    // fallbackFaceFraction while the gizmo is not set up.
    public float FaceFraction()
    {
        // The fallback is clamped to the same 0.05..1 range as the computed value, so a bad
        // inspector value cannot push rows off the panel.
        if (gizmo == null || !gizmo.isSetUp) return Mathf.Clamp(fallbackFaceFraction, 0.05f, 1f);
        float orthoSize = gizmo.orthoSize;
        if (orthoSize <= 0.0001f) return Mathf.Clamp(fallbackFaceFraction, 0.05f, 1f);

        // 0.5 is the half-height of a unit cube, used when the mesh bounds cannot be read.
        float halfNormalized = 0.5f;
        if (gizmo.cubeObject != null)
        {
            var mf = gizmo.cubeObject.GetComponent<MeshFilter>();
            if (mf != null && mf.sharedMesh != null)
            {
                float halfH = mf.sharedMesh.bounds.extents.y;
                if (halfH > 0.0001f) halfNormalized = halfH;
            }
        }

        // Example: mesh half-height 0.5 with ortho size 0.9 gives about 0.556.
        return Mathf.Clamp(halfNormalized / orthoSize, 0.05f, 1f);
    }

    // Returns the distance from the right edge of the chip's parent panel
    // to the named chip's right edge, in absolute pixels. Callers use this to
    // align floating popups with the chips.
    public bool TryGetRightOffset(string name, out float rightPx)
    {
        rightPx = 0f;
        if (root == null) return false;
        var chip = root.Q<VisualElement>(name);
        if (chip == null || chip.parent == null) return false;
        float parentW = chip.parent.layout.width;
        if (parentW <= 1f || float.IsNaN(parentW)) return false;
        float chipRight = chip.layout.xMax;
        if (float.IsNaN(chipRight)) return false;
        rightPx = parentW - chipRight;
        return true;
    }

    void ApplyBottom(List<string> names, float bottomPx)
    {
        if (names == null) return;
        for (int i = 0; i < names.Count; i++)
        {
            var el = root.Q<VisualElement>(names[i]);
            // Chips missing from the tree are skipped so the remaining ones still line up.
            if (el == null) continue;
            el.style.bottom = bottomPx;
        }
    }
}
