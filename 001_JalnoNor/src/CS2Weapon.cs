/// <summary>One Counter-Strike 2 weapon of the catalog: its model file stem, name and category.</summary>
public class CS2Weapon
{
    /// <summary>File name of the weapon's OBJ without extension; also the key of its thumbnail.</summary>
    public string objStem;
    public string displayName;
    public string category;
    /// <summary>Published triangle count; 0 when not known.</summary>
    public int triangles;

    public CS2Weapon(string objStem, string displayName, string category)
    {
        this.objStem = objStem;
        this.displayName = displayName;
        this.category = category;
    }

    /// <summary>Resources path of the tile thumbnail (no extension).</summary>
    public string ThumbnailResourcePath()
    {
        return "CS2Thumbs/" + objStem;
    }

    /// <summary>Second line of the detail card, e.g. "Rifle - weapon_ak47.obj".</summary>
    public string SubtitleLine()
    {
        return category + " - " + objStem + ".obj";
    }
}
