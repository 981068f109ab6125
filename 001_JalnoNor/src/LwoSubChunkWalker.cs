using System.Collections.Generic;

/// <summary>
/// Splits a byte range of an LWO2 chunk into its sub-chunks: an ID4 tag and a U2 size, the data
/// padded to an even length.
/// </summary>
public static class LwoSubChunkWalker
{
    public static List<LwoChunk> Walk(byte[] bytes, int start, int end)
    {
        var chunks = new List<LwoChunk>();
        if (bytes == null) return chunks;
        if (end > bytes.Length) end = bytes.Length;
        int p = start;
        // A sub-chunk header is 6 bytes; a shorter tail is left unread, and a size past the end
        // stops the walk keeping what was read.
        while (p >= 0 && p + 6 <= end)
        {
            string tag = LwoReader.ReadID4(bytes, ref p);
            int size = LwoReader.ReadU2(bytes, ref p);
            if (size > end - p) break;
            chunks.Add(new LwoChunk { tag = tag, dataStart = p, dataLength = size });
            p += size + (size & 1);
        }
        return chunks;
    }

    /// <summary>The first sub-chunk with the tag, or null.</summary>
    public static LwoChunk FindFirst(List<LwoChunk> chunks, string tag)
    {
        if (chunks == null) return null;
        for (int i = 0; i < chunks.Count; i++)
            if (chunks[i].tag == tag) return chunks[i];
        return null;
    }
}
