using System;

/// <summary>One card of the Import window: what it brings in, and the action that does it.</summary>
public class ImportCategory
{
    /// <summary>Stable key; the router answers whether it has a target for it.</summary>
    public string id;
    public string title;
    /// <summary>Section heading the card is listed under.</summary>
    public string group;
    public string blurb;
    /// <summary>The file types, as shown on the card ("fbx  obj  lwo").</summary>
    public string extensions;
    /// <summary>True when the action needs a model on screen.</summary>
    public bool needsModel;
    public Action act;
}
