/*
 * Takes a loaded photo and regenerates everything built from it whenever the photo or a setting
 * changes. Rebuild sanitizes the jar spec, then runs BuildPrepped, BuildWrap, BuildSheet and
 * ApplyPreview in that order, each reading the texture field the previous stage left. The
 * controller owns the textures it keeps and destroys replaced source, prepped, wrap and sheet-page
 * textures as new ones arrive, taking care not to destroy the source through the prepped
 * reference. OnRebuilt reports finished builds; OnProblem reports failures, which are also logged
 * as warnings.
 */
using System;
using UnityEngine;

// Owns the current photo, the prepped file, the wrap and the sheet, and rebuilds them
// in order when the user changes anything:
//
//   source
//     -> cutout
//     -> feather
//     -> curves
//     -> wrap
//     -> sheet
public class HeadJarController : MonoBehaviour
{
    // ----- parts -----

    public HeadPhotoPrep prep;
    public HeadJarCylinder preview;
    public HeadJarSheetBuilder sheetBuilder;
    public HeadJarExporter exporter;

    // ----- settings the page edits -----

    public HeadJarSpec jar = HeadJarPresets.Default();
    public PaperSpec paper = PaperSpec.Default();
    public HeadJarWrapSolver.Settings wrapSettings = new HeadJarWrapSolver.Settings();

    public bool useCutout = true;
    public float cutoutTolerance = 0.22f;
    public int cutoutFeather = 10;
    public bool useBacklightCurve = true;
    public bool useEdgeFeather = true;
    public bool showPreview = true;

    // ----- current state -----

    public bool cutoutDeclined;        // CutOut ran and returned nothing
    public Texture2D sourcePhoto;
    public Texture2D preppedPhoto;
    public string sourcePhotoPath = "";
    public Texture2D wrapTexture;
    public HeadJarSheetBuilder.Sheet sheet;

    // the next build suggests a photo width
    bool pendingAutoFit;

    // ----- events -----

    public Action OnRebuilt;
    public Action<string> OnProblem;

    // ----- derived readouts (valid after a build) -----

    public float usableArcDegrees;       // width the wall admits, degrees

    public void Initialize(HeadPhotoPrep photoPrep, HeadJarCylinder cylinderPreview,
        HeadJarSheetBuilder builder, HeadJarExporter sheetExporter)
    {
        prep = photoPrep;
        preview = cylinderPreview;
        sheetBuilder = builder;
        exporter = sheetExporter;
    }

    // ----- photo in -----

    public void SetPhoto(Texture2D photo, string path)
    {
        // The old source is destroyed only when a different texture arrives, so passing the same
        // photo again keeps it alive.
        if (sourcePhoto != null && sourcePhoto != photo)
        {
            DestroyTex(sourcePhoto);
        }
        sourcePhoto = photo;
        sourcePhotoPath = path == null ? "" : path;
        // A non-null photo makes the next BuildPrepped suggest a photo width; a null photo clears
        // the request.
        pendingAutoFit = sourcePhoto != null;
        Rebuild();
    }

    // ----- settings changed -----

    // Cut-out toggles re-measure the photo width.
    public void SetCutout(bool on)
    {
        if (useCutout == on)
        {
            return;
        }
        useCutout = on;
        pendingAutoFit = true;
        Rebuild();
    }

    public void Rebuild()
    {
        if (sourcePhoto == null)
        {
            // With no photo, derived textures are freed and OnRebuilt still fires.
            ClearDerived();
            if (OnRebuilt != null) { OnRebuilt(); }
            return;
        }

        jar.Sanitize();

        BuildPrepped();
        BuildWrap();
        BuildSheet();
        ApplyPreview();

        if (OnRebuilt != null) { OnRebuilt(); }
    }

    // Rebuilds the wrap and the preview without laying out the sheet.
    public void RebuildPreviewOnly()
    {
        if (sourcePhoto == null)
        {
            return;
        }
        // The sheet is not rebuilt here, so it keeps the layout of the last full Rebuild.
        jar.Sanitize();
        BuildPrepped();
        BuildWrap();
        ApplyPreview();
        if (OnRebuilt != null) { OnRebuilt(); }
    }

    // ----- stages -----

    void BuildPrepped()
    {
        // fresh holds the latest stage's output, starting from the source itself.
        Texture2D fresh = sourcePhoto;
        Texture2D cut = null;
        Texture2D fed = null;
        Texture2D curved = null;
        cutoutDeclined = false;

        if (useCutout)
        {
            cut = HeadJarMatte.CutOut(fresh, cutoutTolerance, cutoutFeather);
            if (cut != null)
            {
                fresh = cut;
            }
            else
            {
                // the cutout declined; go on with the ordinary prep
                cutoutDeclined = true;
            }
        }

        if (useEdgeFeather && prep != null)
        {
            fed = prep.FeatherEdges(fresh);
            // FeatherEdges may return its input; only a different texture advances the chain.
            if (fed != null && fed != fresh)
            {
                fresh = fed;
            }
        }

        if (useBacklightCurve && prep != null)
        {
            curved = prep.ApplyBacklightCurve(fresh);
            if (curved != null)
            {
                fresh = curved;
            }
        }

        // free the intermediates that are neither the source nor the result
        if (cut != null && cut != fresh)
        {
            DestroyTex(cut);
        }
        // The feathered texture is freed only when a later stage replaced it; the final result and
        // the source are kept.
        if (fed != null && fed != fresh && fed != sourcePhoto)
        {
            DestroyTex(fed);
        }

        // When no stage produced a new texture, the previous prepped photo is the source itself
        // and must not be destroyed.
        if (preppedPhoto != null && preppedPhoto != sourcePhoto)
        {
            DestroyTex(preppedPhoto);
        }
        preppedPhoto = fresh;

        // Auto-fit happens once, on the build after a new photo or a cutout toggle; otherwise the
        // current width is kept.
        if (pendingAutoFit && preppedPhoto != null)
        {
            wrapSettings.photoWidthMm = HeadPhotoPrep.SuggestPhotoWidthMm(preppedPhoto, jar);
            pendingAutoFit = false;
        }
    }

    void BuildWrap()
    {
        Texture2D flat = HeadJarWrapSolver.Build(preppedPhoto, jar, wrapSettings);
        // On failure the previous wrapTexture and usableArcDegrees stay in place, and the later
        // stages run with them.
        if (flat == null)
        {
            Problem("JalnoNor could not wrap that photo onto the jar. Check the jar size.");
            return;
        }

        if (wrapTexture != null)
        {
            DestroyTex(wrapTexture);
        }
        wrapTexture = flat;

        // what the wall actually admits
        usableArcDegrees = 180f;
        if (wrapSettings.useWallOptics)
        {
            // Example: a usable half-angle of 70 degrees gives 140, the smaller of 180 and 140; a
            // half-angle of 1 degree or less, or no map, leaves 180.
            HeadJarOptics.Map optics = HeadJarOptics.Solve(jar, wrapSettings.viewDistanceMm, 181);
            if (optics != null && optics.usableHalfAngleDeg > 1f)
            {
                usableArcDegrees = Mathf.Min(usableArcDegrees, optics.usableHalfAngleDeg * 2f);
            }
        }
    }

    void BuildSheet()
    {
        if (sheetBuilder == null)
        {
            return;
        }
        // Old sheet pages are destroyed before the new layout replaces them.
        ReleaseSheet();
        sheet = sheetBuilder.Build(wrapTexture, jar, paper);
    }

    void ApplyPreview()
    {
        if (preview == null)
        {
            return;
        }
        if (!showPreview)
        {
            // With the preview off, the cylinder is cleared instead of built.
            preview.Clear();
            return;
        }
        preview.Build(jar, wrapTexture);
    }

    // ----- export -----

    public bool ExportSheet()
    {
        if (exporter == null)
        {
            Problem("JalnoNor has no place to write the sheet right now.");
            return false;
        }
        if (sheet == null || sheet.pages == null || sheet.pages.Count == 0)
        {
            Problem("JalnoNor has not laid out a sheet yet. Load a photo first.");
            return false;
        }

        // Example: a source path of photos/portrait.png gives portrait-jar; an empty path or file
        // name keeps head-in-a-jar.
        string baseName = "head-in-a-jar";
        if (!string.IsNullOrEmpty(sourcePhotoPath))
        {
            string fromName = System.IO.Path.GetFileNameWithoutExtension(sourcePhotoPath);
            if (!string.IsNullOrEmpty(fromName))
            {
                baseName = fromName + "-jar";
            }
        }

        return exporter.ExportSheet(sheet, baseName);
    }

    // ----- lifecycle -----

    // Drops everything derived from the photo.
    void ClearDerived()
    {
        if (preppedPhoto != null && preppedPhoto != sourcePhoto)
        {
            DestroyTex(preppedPhoto);
        }
        preppedPhoto = null;

        if (wrapTexture != null)
        {
            DestroyTex(wrapTexture);
        }
        wrapTexture = null;

        ReleaseSheet();

        if (preview != null)
        {
            preview.Clear();
        }
    }

    void ReleaseSheet()
    {
        if (sheet == null || sheet.pages == null)
        {
            sheet = null;
            return;
        }
        for (int i = 0; i < sheet.pages.Count; i++)
        {
            // Each page is a texture the controller owns and destroys with the sheet.
            DestroyTex(sheet.pages[i]);
        }
        sheet = null;
    }

    void OnDestroy()
    {
        ClearDerived();
        // ClearDerived leaves the source alone, so it is destroyed separately here.
        if (sourcePhoto != null)
        {
            DestroyTex(sourcePhoto);
        }
        sourcePhoto = null;
    }

    // Editor-mode safe.
    void DestroyTex(Texture2D t)
    {
        if (t == null)
        {
            return;
        }
        // Destroy is deferred and meant for play mode, so outside play mode DestroyImmediate is
        // used.
        if (Application.isPlaying)
        {
            Destroy(t);
        }
        else
        {
            DestroyImmediate(t);
        }
    }

    void Problem(string message)
    {
        // Every problem is logged with a class prefix and also forwarded unprefixed to OnProblem.
        Debug.LogWarning("[HeadJarController] " + message);
        if (OnProblem != null)
        {
            OnProblem(message);
        }
    }
}
