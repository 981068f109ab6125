using System;

/// <summary>
/// A save that was written whole but never put in place: the complete "&lt;file&gt;.saving" next
/// to the project file it was meant to replace.
/// </summary>
public class InterruptedSaveFind
{
    /// <summary>The complete temp file.</summary>
    public string tempPath;
    /// <summary>The project file it was meant to become.</summary>
    public string targetPath;
    /// <summary>When the temp was written (local time).</summary>
    public DateTime writtenAt;
}
