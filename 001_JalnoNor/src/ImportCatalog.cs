/*
 * Builds the Import window's eight cards in a fixed order under the headings "Models", "Images"
 * and "Other". Each card's action is a closure over the router and the card id that calls
 * router.Open(id) when clicked. The router then checks whether a component is wired for that id.
 * The extension strings are caption text only: nothing here filters files by them. Only Animation
 * and Image into Layer are marked as needing a model on screen.
 */
using System.Collections.Generic;

/// <summary>The Import window's cards, in display order, each handing off to the router.</summary>
public static class ImportCatalog
{
    /// <summary>
    /// Returns a new list on each call, and the order of the Add calls is the display order.
    /// </summary>
    public static List<ImportCategory> Build(ImportRouter router)
    {
        var list = new List<ImportCategory>();
        Add(list, router, ImportRouter.Model, "Model", "Models", "fbx  obj  lwo  gltf  glb  dae  stl  ply  3mf  usd",
            "A mesh to paint. It replaces the model on screen.", false);
        Add(list, router, ImportRouter.ReferenceMesh, "Reference Mesh", "Models", "fbx  obj  gltf  glb",
            "A second mesh shown beside the model to compare against.", false);
        // The clips go onto the rig of the model on screen, so this card needs a model.
        Add(list, router, ImportRouter.Animation, "Animation", "Models", "fbx  dae  gltf  glb  bvh",
            "Clips for the rig of the model on screen.", true);
        Add(list, router, ImportRouter.LayerImage, "Image into Layer", "Images", "png  jpg  tga  tif  psd  bmp  exr  hdr  webp",
            "A picture painted into the active layer.", true);
        Add(list, router, ImportRouter.ReferenceImage, "Reference Image", "Images", "png  jpg  tga  tif  psd  bmp  webp",
            "A picture in its own floating window to paint from.", false);
        Add(list, router, ImportRouter.Skybox, "Environment", "Images", "hdr  exr  png  jpg",
            "A panorama or six cube faces as the backdrop and lighting.", false);
        Add(list, router, ImportRouter.Brushes, "Photoshop Brushes", "Other", "abr",
            "Brush tips from a Photoshop brush set.", false);
        Add(list, router, ImportRouter.Project, "Project", "Other", "mpaint  mpaintz  smp",
            "A saved JalnoNor project.", false);
        return list;
    }

    /// <summary>
    /// Because id is a parameter, each call's closure captures its own value, so each card opens
    /// its own import.
    /// </summary>
    private static void Add(List<ImportCategory> list, ImportRouter router, string id, string title, string group,
        string extensions, string blurb, bool needsModel)
    {
        // A null router is checked at click time, not at build time, and then the click does
        // nothing.
        list.Add(new ImportCategory
        {
            id = id,
            title = title,
            group = group,
            extensions = extensions,
            blurb = blurb,
            needsModel = needsModel,
            act = () => { if (router != null) router.Open(id); }
        });
    }
}
