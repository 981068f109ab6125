/*
 * Copies editor-wide session settings into the project manifest on save and puts them back on
 * open. WriteSessionState reads each optional component that is assigned and fills the matching
 * ProjectData fields, and RestoreSessionState feeds those same fields back into the same
 * components. A field added to one method therefore needs its twin in the other. Each component is
 * checked for null on its own: an unassigned one leaves its fields as a new ProjectData has them
 * on save, and is skipped on open. Enums are stored as ints and cast back on restore.
 */
using UnityEngine;

/// <summary>
/// The project's export link, symmetry, camera view, online-material credits, measuring scale,
/// ideal-texel ruler scale and stamp mode: written into the manifest and put back at open.
/// </summary>
public partial class ProjectManager
{
    [Tooltip("The linked export target (\"Keep saving to this destination\"), saved and restored with the project (optional).")]
    public TextureExportLink exportLink;
    [Tooltip("The downloaded materials to credit, saved and restored with the project (optional).")]
    public OnlineMaterialCredits onlineCredits;
    [Tooltip("The mirror plane, saved and restored with the project (optional).")]
    public SymmetrySettings symmetry;
    [Tooltip("The view, saved and restored with the project (optional).")]
    public OrbitCamera orbitCamera;
    [Tooltip("The perspective/orthographic button, brought in step with a restored view (optional).")]
    public ProjectionController projectionController;
    [Tooltip("The model's real-world scale, saved and restored with the project (optional).")]
    public MeasureState measureState;
    [Tooltip("The ideal-texel ruler's scale, saved and restored with the project (optional).")]
    public IdealTexelRulerOverlay idealTexelRuler;
    [Tooltip("Stamp mode, saved and restored with the project (optional).")]
    public StampManager stampManager;

    /// <summary>Fills the manifest's export link, symmetry, camera, credits, measuring and stamp-mode fields.</summary>
    private void WriteSessionState(ProjectData data)
    {
        if (exportLink != null)
        {
            // exportLinked only records whether a target is set; the folder, stem and options
            // below are written either way, so the restore always receives them.
            data.exportLinked = exportLink.HasTarget();
            data.exportFolder = exportLink.folder;
            data.exportStem = exportLink.stem;
            // The format is kept as its int value and cast back in RestoreSessionState, so
            // reordering TextureFileFormat's members changes what saved manifests reopen as.
            data.exportFormat = (int)exportLink.format;
            data.exportAllSubmeshes = exportLink.allSubmeshes;
            data.exportMerge = exportLink.merge;
        }
        if (symmetry != null)
        {
            data.symmetryEnabled = symmetry.enabled;
            data.symmetryAxis = (int)symmetry.axis;
            data.symmetryPlane = symmetry.planeWorldCoord;
        }
        // The camera fields are filled only when GetViewState returns true; otherwise they keep
        // ProjectData's defaults, and the restore applies those as they are.
        if (orbitCamera != null && orbitCamera.GetViewState(out Vector3 offset, out float distance, out float yaw, out float pitch))
        {
            data.camOffset = offset;
            data.camDistance = distance;
            data.camYaw = yaw;
            data.camPitch = pitch;
            data.camOrtho = orbitCamera.orthographic;
            // The ortho size is saved even for a perspective view, but the restore uses it only
            // when camOrtho is set.
            data.camOrthoSize = orbitCamera.GetOrthoSize();
        }
        if (onlineCredits != null && onlineCredits.credits != null)
        {
            foreach (OnlineMaterialCredit c in onlineCredits.credits)
            {
                // Null entries are skipped, so the saved list can be shorter than the live one.
                if (c == null) continue;
                data.onlineCredits.Add(new ProjectData.OnlineCreditInfo
                {
                    provider = c.provider, assetId = c.assetId, title = c.title, authors = c.authors,
                    licence = c.licence, sourceUrl = c.sourceUrl, resolution = c.resolution, fetchedUtc = c.fetchedUtc
                });
            }
        }
        if (measureState != null)
        {
            // The four measuring values travel through a Snapshot; RestoreSessionState rebuilds
            // one from the same four fields.
            MeasureState.Snapshot m = measureState.TakeSnapshot();
            data.measureKnownIndex = m.knownObjectIndex;
            data.measureKnownLengthMm = m.knownLengthMm;
            data.measureMmPerUnit = m.mmPerUnit;
            data.measureExportMmPerUnit = m.exportMmPerUnit;
        }
        if (idealTexelRuler != null) data.idealTexelUnitsPerMetre = idealTexelRuler.unitsPerMetre;
        if (stampManager != null) data.stampMode = stampManager.stampMode;
    }

    /// <summary>Puts back what <see cref="WriteSessionState"/> wrote; runs once the load has framed the model.</summary>
    private void RestoreSessionState(ProjectData data)
    {
        // The format int is cast back to TextureFileFormat, the counterpart of the cast in
        // WriteSessionState.
        if (exportLink != null)
            exportLink.RestoreFromProject(data.exportLinked, data.exportFolder, data.exportStem,
                data.exportAllSubmeshes, data.exportMerge, (TextureFileFormat)data.exportFormat);
        if (symmetry != null)
        {
            // The plane coordinate is assigned directly, while the enabled flag and the axis are
            // set together through SetEnabledAxis.
            symmetry.planeWorldCoord = data.symmetryPlane;
            symmetry.SetEnabledAxis(data.symmetryEnabled, (SymmetrySettings.Axis)data.symmetryAxis);
        }
        if (orbitCamera != null)
        {
            // The projection is switched first, then the view is set, and the ortho size is
            // applied only in orthographic mode. The projection button is synced last so that it
            // shows the restored mode.
            orbitCamera.SetProjection(data.camOrtho);
            orbitCamera.SetViewState(data.camOffset, data.camDistance, data.camYaw, data.camPitch);
            if (data.camOrtho) orbitCamera.SetOrthoSize(data.camOrthoSize);
            if (projectionController != null) projectionController.SyncActiveState();
        }
        if (onlineCredits != null)
        {
            // The list is cleared first, so credits from the previous session do not mix with the
            // project's own; a project without credits ends with an empty list.
            onlineCredits.Clear();
            foreach (ProjectData.OnlineCreditInfo c in data.onlineCredits)
            {
                onlineCredits.Add(new OnlineMaterialCredit
                {
                    provider = c.provider, assetId = c.assetId, title = c.title, authors = c.authors,
                    licence = c.licence, sourceUrl = c.sourceUrl, resolution = c.resolution, fetchedUtc = c.fetchedUtc
                });
            }
        }
        if (measureState != null)
        {
            measureState.RestoreSnapshot(new MeasureState.Snapshot
            {
                knownObjectIndex = data.measureKnownIndex,
                knownLengthMm = data.measureKnownLengthMm,
                mmPerUnit = data.measureMmPerUnit,
                exportMmPerUnit = data.measureExportMmPerUnit
            });
        }
        // The ideal-texel ruler and stamp mode go through setters on restore, although they are
        // read as plain fields on save.
        if (idealTexelRuler != null) idealTexelRuler.SetUnitsPerMetre(data.idealTexelUnitsPerMetre);
        if (stampManager != null) stampManager.SetStampMode(data.stampMode);
    }
}
