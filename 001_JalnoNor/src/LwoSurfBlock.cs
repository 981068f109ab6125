/// <summary>
/// One texture layer (BLOK) of an LWO2 surface: its header kind and ordinal, the channel it
/// drives, and for an image map the clip, UV map and projection it uses.
/// </summary>
public class LwoSurfBlock
{
    /// <summary>IMAP, PROC, GRAD or SHDR.</summary>
    public string headerType = "";
    /// <summary>Sort key of the layer among its surface's blocks.</summary>
    public string ordinal = "";
    /// <summary>COLR, DIFF, BUMP, ...</summary>
    public string channel = "";
    public bool enabled = true;
    public int clipIndex = -1;
    public string uvMapName = "";
    public int projectionMode = -1;
}
