using System;

/// <summary>
/// One self-contained answer fragment. The viewer cites <c>id</c>, never a page, so running the
/// tutor against a website later is a field swap - not a redesign of how replies are grounded.
/// </summary>
[Serializable]
public class TutorChunk
{
    public string id = "";
    public string title = "";
    public string section = "";
    /// <summary>
    /// Kept separate from id, so replies cite the id rather than where the text came from.
    /// </summary>
    public string source = "";

    // Plain prose only. That is what makes the chunk a single-field copy to the server.
    public string text = "";

    // Local only. Used to rank chunks; omitted from the outbound block.
    public string keywords = "";

    // Button and menu names used for literal highlighting in the reader. Empty on most chunks.
    public string reveal = "";
}
