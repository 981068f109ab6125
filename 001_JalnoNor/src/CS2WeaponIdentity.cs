using System.IO;

/// <summary>Recognises which catalog weapon the loaded model is, from the file it was loaded from.</summary>
public static class CS2WeaponIdentity
{
    /// <summary>The catalog weapon whose OBJ is the current model file, or null.</summary>
    public static CS2Weapon Current(ModelImporter importer, CS2WeaponCatalog catalog)
    {
        if (importer == null || catalog == null || string.IsNullOrEmpty(importer.currentFilePath)) return null;
        return catalog.ByStem(Path.GetFileNameWithoutExtension(importer.currentFilePath));
    }
}
