/*
 * Saves and restores the per-project shelves and masks. On save, WriteShelvesAndTape appends jars,
 * paint uses, live regions and the library selection to the manifest. It also writes region
 * overlay PNGs, tape PNGs per submesh and slot, and the ghost file into dir. The tape files are
 * named from data.submeshFileBaseNames, so that list must already be filled. On open,
 * RestoreShelvesAndTape clears each shelf and refills it from the manifest, loading images from
 * open.dir; LoadTape builds one texture array for the live tape and one for each stored slot.
 */
using System.Collections.Generic;
using System.IO;
using UnityEngine;

/// <summary>
/// The project's shelves and lists (paint jars, paints used, live regions, the texture library's
/// selection), its masking tape with the stored slots, and its saved-ghost library.
/// </summary>
public partial class ProjectManager
{
    [Tooltip("The paint jars on the canvas, saved and restored with the project (optional).")]
    public JarSwatchController jarSwatches;
    [Tooltip("The paints used, saved and restored with the project (optional).")]
    public PaintUseLog paintUseLog;
    [Tooltip("The live regions and their overlay images, saved and restored with the project (optional).")]
    public LiveRegionsStore liveRegions;
    [Tooltip("The texture library whose selection is saved, by name, and restored with the project (optional).")]
    public TextureLibraryManager textureLibrary;
    [Tooltip("The Textures tab that shows the library's selection (optional).")]
    public TexturesPanel texturesPanel;
    [Tooltip("The masking tape and its stored slots, saved and restored with the project (optional).")]
    public PaintMask paintMask;
    [Tooltip("The saved-ghost library, saved and restored with the project (optional).")]
    public GhostPaintStore ghostStore;

    /// <summary>Fills the shelves' part of the manifest and writes the overlay images, the tape
    /// PNGs and ghosts.txt beside it.</summary>
    private void WriteShelvesAndTape(string dir, ProjectData data)
    {
        // Jars and paint uses are copied field by field into manifest records, keeping list order.
        if (jarSwatches != null)
            foreach (JarSwatch j in jarSwatches.jars)
                data.jars.Add(new ProjectData.JarInfo { brand = j.brand, line = j.line, code = j.code, paintName = j.paintName, hex = j.hex, color = j.color, normX = j.normX, normY = j.normY });
        if (paintUseLog != null)
            foreach (PaintUseEntry u in paintUseLog.entries)
                data.paintUses.Add(new ProjectData.PaintUseInfo { brand = u.brand, line = u.line, code = u.code, paintName = u.paintName, hex = u.hex, color = u.color, strokes = u.strokes, used = u.used });
        if (liveRegions != null)
        {
            for (int i = 0; i < liveRegions.items.Count; i++)
            {
                // The clone is the object that receives overlayFile and goes into the manifest.
                // For example, region 2 with an image is saved as "region2_overlay.png", and a
                // region without an image gets an empty name.
                LiveRegionData r = liveRegions.items[i].Clone();
                r.overlayFile = r.overlayImage != null ? "region" + i + "_overlay.png" : "";
                if (r.overlayImage != null) File.WriteAllBytes(Path.Combine(dir, r.overlayFile), r.overlayImage.EncodeToPNG());
                data.liveRegions.Add(r);
            }
        }
        // The selection is saved only when the index is in range. In that case libraryTextures
        // holds exactly that one texture's name and selectedTexture is 0. With no selection
        // nothing is added and selectedTexture keeps its default.
        if (textureLibrary != null && textureLibrary.selectedIndex >= 0 && textureLibrary.selectedIndex < textureLibrary.textures.Count)
        {
            data.libraryTextures.Add(new ProjectData.TextureInfo { name = textureLibrary.textures[textureLibrary.selectedIndex].name });
            data.selectedTexture = 0;
        }
        if (paintMask != null)
        {
            // The slot count is stored so that the restore knows how many slot PNGs to look for
            // per submesh.
            data.maskSlotCount = paintMask.MaskSlotCount;
            bool taped = paintMask.hasTape;
            for (int s = 0; s < data.submeshFileBaseNames.Count; s++)
            {
                string part = data.submeshFileBaseNames[s];
                // The live tape PNG is written only while tape is on, whereas every stored slot is
                // written each time. WritePng skips a null texture and destroys the one it writes.
                if (taped) WritePng(paintMask.ReadMaskTexture(s), ProjectPaths.MaskPngPathNamed(dir, part));
                for (int k = 0; k < data.maskSlotCount; k++)
                    WritePng(paintMask.ReadMaskTexture(s, k), ProjectPaths.MaskSlotPngPathNamed(dir, part, k));
            }
        }
        if (ghostStore != null) ghostStore.SaveToFile(ProjectPaths.GhostsPath(dir));
    }

    /// <summary>Puts the opened project's shelves, tape and ghost library back.</summary>
    private void RestoreShelvesAndTape(PendingOpen open)
    {
        ProjectData data = open.data;
        if (jarSwatches != null)
        {
            // Each shelf is cleared before it is refilled, so opening a project replaces entries
            // instead of appending to them.
            jarSwatches.ClearAll();
            foreach (ProjectData.JarInfo j in data.jars)
                jarSwatches.AddRestored(j.brand, j.line, j.code, j.paintName, j.hex, j.color, j.normX, j.normY);
        }
        if (paintUseLog != null)
        {
            paintUseLog.ClearAll();
            foreach (ProjectData.PaintUseInfo u in data.paintUses)
                paintUseLog.AddRestored(u.brand, u.line, u.code, u.paintName, u.hex, u.color, u.strokes, u.used);
        }
        if (liveRegions != null)
        {
            foreach (LiveRegionData r in data.liveRegions)
            {
                string png = Path.Combine(open.dir, r.overlayFile);
                // Only overlays whose PNG exists are loaded; the other regions go into ReplaceAll
                // without an image.
                if (File.Exists(png)) r.overlayImage = ImageFileLoader.Load(png);
            }
            // ReplaceAll receives the manifest's own region objects, with their images attached.
            liveRegions.ReplaceAll(data.liveRegions);
        }
        if (textureLibrary != null)
        {
            // The saved name is looked up in the current library. If no texture has that name,
            // index is -1, the selection is cleared, and the panel is refreshed with -1.
            string name = data.selectedTexture >= 0 && data.selectedTexture < data.libraryTextures.Count ? data.libraryTextures[data.selectedTexture].name : null;
            int index = textureLibrary.textures.FindIndex(t => t != null && t.name == name);
            if (index >= 0) textureLibrary.SelectTexture(index);
            else textureLibrary.ClearTexture();
            if (texturesPanel != null) texturesPanel.RefreshAndSelect(index);
        }
        if (paintMask != null)
        {
            // The count comes from the rebuilt model's paint engine, not from the manifest.
            int count = paintEngine.GetSubmeshCount();
            // Slot -1 selects the live tape's file names instead of a stored slot's.
            Texture2D[] live = LoadTape(open, count, -1);
            var stored = new List<Texture2D[]>();
            for (int k = 0; k < data.maskSlotCount; k++) stored.Add(LoadTape(open, count, k));
            paintMask.RestoreSaved(live, stored);
            // Live is appended only after RestoreSaved, so a single loop destroys every texture
            // that was loaded. RestoreSaved must copy whatever it keeps, because these textures do
            // not outlive this method.
            stored.Add(live);
            foreach (Texture2D[] textures in stored)
                foreach (Texture2D t in textures) if (t != null) Destroy(t);
        }
        if (ghostStore != null) ghostStore.LoadFromFile(ProjectPaths.GhostsPath(open.dir));
    }

    /// <summary>The project's tape PNGs, one per submesh (null where there is none): the live
    /// tape, or with <paramref name="slot"/> that stored slot's.</summary>
    private static Texture2D[] LoadTape(PendingOpen open, int count, int slot)
    {
        var textures = new Texture2D[count];
        // The loop is bounded by both the submesh count and the saved base names. For example,
        // with 3 submeshes and 2 names, entry 2 stays null.
        for (int s = 0; s < count && s < open.baseNames.Count; s++)
        {
            string png = slot < 0 ? ProjectPaths.MaskPngPathNamed(open.dir, open.baseNames[s]) : ProjectPaths.MaskSlotPngPathNamed(open.dir, open.baseNames[s], slot);
            // A missing PNG leaves its entry null, which the callers treat as "no tape for this
            // submesh".
            if (File.Exists(png)) textures[s] = ImageFileLoader.Load(png, true, false);
        }
        return textures;
    }
}
