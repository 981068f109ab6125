/// <summary>
/// Builds the text sent with each square: the maker's own prompt, then the framing rules the tool
/// always adds so the answer lines up with the square it came from.
/// </summary>
public static class NanoBananaPrompt
{
    public const string Framing =
        "Return a single image. Keep the exact same framing, composition, scale, rotation and "
        + "proportions as the input - every feature must stay at the same position in the frame. "
        + "Fill the whole frame edge to edge. Do not add, remove or move any objects, do not crop, "
        + "do not zoom, do not add borders, text, watermarks, drop shadows or a background. "
        + "This is a flat texture patch, not a scene.";

    public static string Compose(string userPrompt)
    {
        string user = userPrompt != null ? userPrompt.Trim() : "";
        return user.Length > 0 ? user + "\n\n" + Framing : Framing;
    }
}
