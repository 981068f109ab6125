using System.Collections.Generic;

/// <summary>
/// One IFF chunk of a LightWave file: its tag, where its data lies, and for a FORM its type and
/// the chunks nested in it.
/// </summary>
public class LwoChunk
{
    public string tag = "";
    public bool isForm;
    /// <summary>The 4-byte type of a FORM ("SURF", "CLIP", ...); empty for plain chunks.</summary>
    public string formType = "";
    public int dataStart;
    public int dataLength;
    public List<LwoChunk> children = new List<LwoChunk>();

    /// <summary>What the chunk holds: a FORM's type, otherwise its tag.</summary>
    public string Kind()
    {
        return isForm ? formType : tag;
    }

    /// <summary>A plain chunk whose tag is all zero bytes or blanks: the data of its FORM (LWO3).</summary>
    public bool IsAnonymous()
    {
        return !isForm && (tag == null || tag.Trim('\0', ' ').Length == 0);
    }
}
