/// <summary>Reads an LWO2 surface BLOK: its header sub-chunk (ordinal, CHAN, ENAB) then IMAG, VMAP and PROJ.</summary>
public static class LwoSurfBlockReader
{
    /// <summary>
    /// The first sub-chunk is always taken as the header, whatever its tag. Later ones are matched
    /// by tag, and unknown tags are skipped. A missing field keeps its default, for example
    /// clipIndex stays -1.
    /// </summary>
    public static LwoSurfBlock Read(byte[] bytes, int start, int end)
    {
        var block = new LwoSurfBlock();
        var chunks = LwoSubChunkWalker.Walk(bytes, start, end);
        for (int i = 0; i < chunks.Count; i++)
        {
            LwoChunk c = chunks[i];
            int q = c.dataStart, cEnd = c.dataStart + c.dataLength;
            if (i == 0)
            {
                block.headerType = c.tag;
                // ReadS0 moves q past the ordinal and its padding, so the nested CHAN/ENAB walk
                // starts right after it.
                if (q < cEnd) block.ordinal = LwoReader.ReadS0(bytes, ref q);
                foreach (LwoChunk h in LwoSubChunkWalker.Walk(bytes, q, cEnd))
                {
                    int hq = h.dataStart;
                    if (h.tag == "CHAN" && h.dataLength >= 4) block.channel = LwoReader.ReadID4(bytes, ref hq);
                    else if (h.tag == "ENAB" && h.dataLength >= 2) block.enabled = LwoReader.ReadU2(bytes, ref hq) != 0;
                }
            }
            else if (c.tag == "IMAG" && c.dataLength >= 2) block.clipIndex = LwoReader.ReadVX(bytes, ref q);
            else if (c.tag == "VMAP" && c.dataLength > 0) block.uvMapName = LwoReader.ReadS0(bytes, ref q);
            else if (c.tag == "PROJ" && c.dataLength >= 2) block.projectionMode = LwoReader.ReadU2(bytes, ref q);
        }
        return block;
    }
}
