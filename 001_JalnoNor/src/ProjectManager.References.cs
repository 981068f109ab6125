/*
 * Saves and restores the reference images and the reference model along with the project.
 * WriteReferences writes each window's picture as a PNG into the project folder and records its
 * state and the model's fit in ProjectData. RestoreReferences rebuilds the windows from those
 * PNGs. It then reloads the model and applies the saved fit only once the loader reports success,
 * so the fit is never set on a model that is not there yet.
 */
using System;
using System.IO;
using UnityEngine;

/// <summary>
/// The project's references: the reference image windows (each picture saved beside the manifest
/// as refN.png) and the reference model with its fit.
/// </summary>
public partial class ProjectManager
{
    [Tooltip("The reference image windows, saved and restored with the project (optional).")]
    public ReferenceImageController referenceImages;
    [Tooltip("The reference model and its fit, saved and restored with the project (optional).")]
    public ReferenceMeshLoader referenceMesh;
    [Tooltip("Shows the restored reference model's fit (optional).")]
    public ReferenceMeshPanel referenceMeshPanel;

    /// <summary>Writes each reference window's picture and state, and the reference model's path and fit.</summary>
    private void WriteReferences(ProjectData data, string dir)
    {
        if (referenceImages != null)
        {
            foreach (ReferenceImageWindow win in referenceImages.windows)
            {
                // Windows with no picture are skipped and leave no entry, so only pictures that
                // exist get saved.
                if (win == null || win.texture == null) continue;
                // The number of entries written so far is the index, so the file numbers stay
                // consecutive even when windows are skipped.
                string png = ProjectPaths.ReferencePngPath(dir, data.references.Count);
                // A failed write throws and stops the save here.
                File.WriteAllBytes(png, win.texture.EncodeToPNG());
                data.references.Add(new ProjectData.ReferenceInfo
                {
                    fileName = Path.GetFileName(png),
                    posX = win.posX,
                    posY = win.posY,
                    width = win.width,
                    height = win.height,
                    zoom = win.zoom,
                    panX = win.panX,
                    panY = win.panY,
                    rotationDeg = win.rotationDeg,
                    tiled = win.tiled,
                    hidden = win.hidden,
                    detailMode = win.detailMode,
                    detailThreshold = win.detailThreshold,
                    active = win == referenceImages.activeOverlayWindow
                });
            }
        }

        // With no reference model, its path, visibility and fit are left as they were in data.
        if (referenceMesh == null || !referenceMesh.HasReference()) return;
        data.referenceMeshPath = referenceMesh.filePath;
        if (referenceMesh.ghost != null)
        {
            data.referenceMeshVisible = referenceMesh.ghost.IsVisible();
            data.referenceMeshOpacity = referenceMesh.ghost.GetOpacity();
        }
        ReferenceFit fit = referenceMesh.fit;
        // The fit values are written only while the fit is active; otherwise data keeps whatever
        // it already held.
        if (fit == null || !fit.IsActive) return;
        data.referenceFitScale = fit.userScale;
        data.referenceFitX = fit.userOffset.x;
        data.referenceFitY = fit.userOffset.y;
        data.referenceFitZ = fit.userOffset.z;
        data.referenceFitYaw = fit.userYaw;
        data.referenceFitPitch = fit.userPitch;
        data.referenceFitRoll = fit.userRoll;
    }

    /// <summary>Replaces the reference windows and the reference model with the project's.</summary>
    private void RestoreReferences(string dir, ProjectData data)
    {
        if (referenceImages != null)
        {
            // Closes the open windows first so a reopen replaces them instead of adding to them.
            referenceImages.CloseAll();
            ReferenceImageWindow projecting = null;
            foreach (ProjectData.ReferenceInfo info in data.references)
            {
                ReferenceImageWindow win = referenceImages.LoadReferenceFromFile(Path.Combine(dir, info.fileName));
                // A picture that fails to load is dropped, along with its saved state.
                if (win == null) continue;
                win.ApplyRelationshipState(info.posX, info.posY, info.width, info.height, info.rotationDeg, info.zoom, info.panX, info.panY);
                win.tiled = info.tiled;
                win.SetDetailMode(info.detailMode, info.detailThreshold);
                if (info.hidden) referenceImages.HideWindow(win);
                // If more than one entry is marked active, the last one to load becomes the
                // overlay.
                if (info.active) projecting = win;
            }
            // The overlay is set after the loop, once every window exists.
            if (projecting != null) referenceImages.SetActiveOverlay(projecting);
        }

        if (referenceMesh == null) return;
        // A project saved without a reference model clears the one currently loaded.
        if (string.IsNullOrEmpty(data.referenceMeshPath))
        {
            referenceMesh.ClearReference();
            return;
        }
        // These are declared as null first so each lambda can unsubscribe both handlers, itself
        // included.
        Action loaded = null;
        Action<string> failed = null;
        loaded = () =>
        {
            // Both handlers unsubscribe on the first outcome, so a later reference load does not
            // reapply this project's fit.
            referenceMesh.OnReferenceLoaded -= loaded;
            referenceMesh.OnReferenceError -= failed;
            if (referenceMesh.ghost != null)
            {
                referenceMesh.ghost.SetVisible(data.referenceMeshVisible);
                referenceMesh.ghost.SetOpacity(data.referenceMeshOpacity);
            }
            ReferenceFit fit = referenceMesh.fit;
            if (fit != null)
            {
                fit.userScale = data.referenceFitScale;
                fit.userOffset = new Vector3(data.referenceFitX, data.referenceFitY, data.referenceFitZ);
                fit.userYaw = data.referenceFitYaw;
                fit.userPitch = data.referenceFitPitch;
                fit.userRoll = data.referenceFitRoll;
                // The whole fit is set first and then applied once, so it is never applied
                // half-restored.
                fit.ApplyAndNotify();
            }
            if (referenceMeshPanel != null) referenceMeshPanel.Refresh();
        };
        failed = message =>
        {
            referenceMesh.OnReferenceLoaded -= loaded;
            referenceMesh.OnReferenceError -= failed;
        };
        // The handlers are subscribed before Load, so they still fire if Load reports its outcome
        // at once.
        referenceMesh.OnReferenceLoaded += loaded;
        referenceMesh.OnReferenceError += failed;
        referenceMesh.Load(data.referenceMeshPath);
    }
}
