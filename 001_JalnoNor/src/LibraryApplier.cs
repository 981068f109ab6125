using UnityEngine;

/// <summary>
/// Puts one LibraryItem to work: paint, texture, brush or reference. This is
/// what the library's Use button calls, and it is the one place a
/// LibraryItem becomes a live texture or stamp.
///
/// Payload-backed kinds (Texture, Reference, Brush) reuse the existing
/// loaders and panels. A missing file is reported rather than failing
/// silently.
/// </summary>
public class LibraryApplier : MonoBehaviour
{
    public PaintEngine paintEngine;
    public JarSwatchController jarSwatches;
    public TextureLibraryManager textureLibrary;
    public TexturesPanel texturesPanel;
    public StampManager stampManager;
    public StampsPanel stampsPanel;
    public ReferenceImageController referenceImages;
    public StatusBarController statusBar;

    /// <summary>
    /// lastMessage holds the latest outcome, success or warning, for callers with no status bar.
    /// </summary>
    public string lastMessage = "";

    /// <summary>
    /// Apply one library item. Returns true when something was actually done,
    /// so the library can confirm "Used" honestly.
    ///
    /// RealPaint still succeeds when there is no shelf: the exact color is
    /// adopted as the brush color, so the tap is never wasted. Everything
    /// else needs its target to act on and says so plainly when it is missing.
    /// </summary>
    public bool Apply(LibraryItem item)
    {
        if (item == null) return Fail("There is nothing there to use.");

        switch (item.kind)
        {
            case LibraryItemKind.Color: return ApplyColor(item);
            case LibraryItemKind.RealPaint: return ApplyRealPaint(item);
            case LibraryItemKind.Texture: return ApplyTexture(item);
            case LibraryItemKind.Brush: return ApplyBrush(item);
            case LibraryItemKind.Reference: return ApplyReference(item);
            case LibraryItemKind.Object:
            case LibraryItemKind.Material:
                // Object and Material items are known kinds but are refused here with a message
                // rather than ignored.
                return Fail("JalnoNor cannot use a " + LibraryItem.KindLabel(item.kind)
                            + " from the library yet.");
            default:
                return Fail("JalnoNor does not know what to do with that item.");
        }
    }

    /// <summary>
    /// A plain color: adopt it as the brush color. Nothing is created in the
    /// scene - a color is a value, not a thing.
    /// </summary>
    private bool ApplyColor(LibraryItem item)
    {
        if (paintEngine == null) return Fail("There is nothing to paint on yet.");

        Color c = item.RgbColor();
        //The library stores no alpha for RGB records, but a brush color with
        //alpha 0 paints nothing - force it opaque so the swatch we promise is
        //really what comes out of the brush.
        c.a = 1f;
        paintEngine.SetBrushColorFromTool(c);
        return Ok(item.name + " is now the brush color");
    }

    /// <summary>
    /// A real paint: open a jar on the shelf carrying the code and swatch,
    /// and apply it.
    ///
    /// With no shelf, fall back to adopting the exact color as the brush
    /// color - the same promise Apply Color makes - and say so, rather than
    /// failing on a paint we could still put down.
    /// </summary>
    private bool ApplyRealPaint(LibraryItem item)
    {
        if (jarSwatches == null)
        {
            if (paintEngine == null) return Fail("There is nothing to paint on yet.");

            Color c = item.RgbColor();
            // Opaque for the same reason as in ApplyColor: the record carries no alpha.
            c.a = 1f;
            paintEngine.SetBrushColorFromTool(c);
            return Ok(item.name + " is now the brush color (no shelf in this build, so no jar was opened)");
        }

        // The hex text and the parsed color both go to the jar, so the shelf keeps the exact code
        // the user logged.
        JarSwatch jar = jarSwatches.SpawnFromStrings(item.brand, item.line, item.code, item.name, item.hex, item.RgbColor());
        // A null jar is taken to mean the shelf is full, and the failure is reported.
        if (jar == null) return Fail("There was no room on the shelf for another jar.");

        jarSwatches.Apply(jar);
        return Ok("Opened " + item.name + " on the shelf");
    }

    // ----- Payload-backed kinds ---------------------------------------------

    private bool ApplyTexture(LibraryItem item)
    {
        if (textureLibrary == null) return Fail("Textures are not available in this build.");
        Texture2D source = LoadPayload(item);
        if (source == null) return Fail(MissingFileMessage(item));
        int index = textureLibrary.AddTextureFromTexture(source, item.name, false);
        // The decoded source is freed as soon as the add returns, whether or not the add
        // succeeded.
        Destroy(source);   //the library keeps its own decoded copy
        if (index < 0) return Fail("JalnoNor could not add that texture.");
        if (texturesPanel != null) texturesPanel.RefreshAndSelect(index);
        else textureLibrary.SelectTexture(index);
        return Ok(item.name + " is now the brush texture");
    }

    private bool ApplyBrush(LibraryItem item)
    {
        if (stampManager == null) return Fail("Brushes are not available in this build.");
        Texture2D source = LoadPayload(item);
        if (source == null) return Fail(MissingFileMessage(item));
        // The brush path passes true where the texture path passes false to its own add call.
        int index = stampManager.AddImageStampFromTexture(source, item.name, true);
        Destroy(source);
        if (index < 0) return Fail("JalnoNor could not add that brush.");
        if (stampsPanel != null) stampsPanel.RefreshAndSelect(index);
        else stampManager.SelectStamp(index);
        return Ok(item.name + " is now the brush");
    }

    private bool ApplyReference(LibraryItem item)
    {
        if (referenceImages == null) return Fail("References are not available in this build.");
        string abs = LibraryPaths.Absolute(item.payload);
        // An empty absolute path means the payload is unknown, which is reported the same way as a
        // missing file.
        if (string.IsNullOrEmpty(abs)) return Fail(MissingFileMessage(item));
        var link = referenceImages.LoadReferenceFromFile(abs);
        if (link == null) return Fail(MissingFileMessage(item));
        return Ok("Opened " + item.name);
    }

    /// <summary>Decode an item's stored payload; null when missing.</summary>
    public Texture2D LoadPayload(LibraryItem item)
    {
        // An item with no payload, such as a color, yields null here and is reported as a missing
        // file.
        if (item == null || string.IsNullOrEmpty(item.payload)) return null;
        string abs = LibraryPaths.Absolute(item.payload);
        // Any decode or IO error becomes null so callers have a single missing-file path.
        try { return ImageFileLoader.Load(abs); }
        catch { return null; }
    }

    private string MissingFileMessage(LibraryItem item)
    {
        return "JalnoNor could not open " + item.name + " - its file is missing from "
               + LibraryPaths.Root() + ".";
    }

    // ----- Feedback ---------------------------------------------------------

    private bool Ok(string message)
    {
        lastMessage = message;
        if (statusBar != null) statusBar.SetStatus(message);
        return true;
    }

    private bool Fail(string message)
    {
        lastMessage = message;
        if (statusBar != null) statusBar.SetWarning(message);
        return false;
    }
}
