using System;
using System.Collections.Generic;
using UnityEngine;

public static class LwoParser
{
    private const string LogPrefix = "[LwoParser]";

    /// <summary>
    /// Throws on anything that is not a FORM of LWO2 or LWO3; the 12 bytes are the FORM tag, size
    /// and type.
    /// </summary>
    public static LwoDocument Parse(byte[] bytes)
    {
        if (bytes == null || bytes.Length < 12)
            throw new Exception("Not an LWO file (too short).");

        int p = 0;
        string formTag = LwoReader.ReadID4(bytes, ref p);
        uint formSize = LwoReader.ReadU4(bytes, ref p);
        string makeId = LwoReader.ReadID4(bytes, ref p);
        if (formTag != "FORM") throw new Exception("Not an IFF file (missing FORM header).");
        if (makeId == "LWOB")
            throw new Exception("LWOB (LightWave 5) not supported - too old; resave as LWO2 or LWO3 in any LightWave 6.0 or later.");
        if (makeId != "LWO2" && makeId != "LWO3")
            throw new Exception("Not a LightWave LWO2 or LWO3 object (FORM type is '" + makeId + "').");

        bool isLwo2 = makeId == "LWO2";
        // The FORM size counts from after its 8-byte header; a size larger than the file is
        // clamped to the data actually present.
        int end = 8 + (int)formSize;
        if (end > bytes.Length) end = bytes.Length;

        var doc = new LwoDocument();
        doc.isLwo2 = isLwo2;
        LwoLayer cur = null;
        int pendingPolsStart = 0;
        bool pendingPols = false;

        while (p + 8 <= end)
        {
            int blockStart = p;
            string tag = LwoReader.ReadID4(bytes, ref p);
            uint size = LwoReader.ReadU4(bytes, ref p);
            // Compared as unsigned so a huge declared size cannot wrap the int offset before the
            // bounds check.
            if (size > (uint)(end - p))
                throw new Exception("Corrupt LWO file: block '" + tag + "' at offset " + blockStart + " declares " + size + " bytes but only " + (end - p) + " remain.");
            int next = p + (int)size;

            if (tag == "FORM")
            {
                string type = LwoReader.ReadID4(bytes, ref p);
                // LWO3 CLIP and SURF come as nested FORMs; the type ID is consumed before the
                // payload is handed on.
                if (type == "CLIP") ParseClip(bytes, p, next, doc);
                else if (type == "SURF") ParseSurf(bytes, p, next, doc);
            }
            else if (isLwo2 && tag == "CLIP") ParseClip2(bytes, p, next, doc);
            else if (isLwo2 && tag == "SURF") ParseSurf2(bytes, p, next, doc);
            else if (tag == "LAYR")
            {
                cur = ParseLayr(bytes, ref p, next);
                doc.layers.Add(cur);
                // A new layer resets the pending POLS, so PTAG or VMAD before that layer's own
                // POLS is ignored.
                pendingPols = false;
            }
            else if (tag == "PNTS")
            {
                // Data appearing before any LAYR goes into an implicit layer 0 with an empty name.
                cur = EnsureLayer(doc, cur);
                // Each point is three 4-byte floats; a trailing partial point is ignored.
                int count = (int)(size / 12);
                for (int i = 0; i < count; i++) cur.points.Add(LwoReader.ReadVec3(bytes, ref p));
            }
            else if (tag == "POLS")
            {
                cur = EnsureLayer(doc, cur);
                // PTAG and VMAD that follow use this block's starting offset, so they must come
                // after the POLS they refer to.
                pendingPols = ParsePols(bytes, ref p, next, cur, out pendingPolsStart);
            }
            else if (tag == "TAGS")
            {
                while (p < next) doc.tags.Add(LwoReader.ReadS0(bytes, ref p));
            }
            else if (tag == "PTAG")
            {
                cur = EnsureLayer(doc, cur);
                ParsePtag(bytes, ref p, next, cur, pendingPolsStart, pendingPols);
            }
            else if (tag == "VMAP")
            {
                cur = EnsureLayer(doc, cur);
                ParseVmap(bytes, ref p, next, cur);
            }
            else if (tag == "VMAD")
            {
                cur = EnsureLayer(doc, cur);
                ParseVmad(bytes, ref p, next, cur, pendingPolsStart, pendingPols);
            }

            p = next;
            // IFF pads odd-sized blocks to an even boundary; the pad byte is skipped only if it
            // lies within the form.
            if ((size & 1) != 0 && p < end) p++;
            // Guards against a block that would leave the cursor in place or move it backwards,
            // which would loop forever.
            if (p <= blockStart) throw new Exception("Corrupt LWO file: parser made no progress at offset " + blockStart + ".");
        }

        return doc;
    }

    private static LwoLayer EnsureLayer(LwoDocument doc, LwoLayer current)
    {
        if (current != null) return current;
        var layer = new LwoLayer();
        layer.number = 0;
        layer.name = "";
        doc.layers.Add(layer);
        return layer;
    }

    private static LwoLayer ParseLayr(byte[] bytes, ref int offset, int dataEnd)
    {
        var layer = new LwoLayer();
        layer.number = LwoReader.ReadU2(bytes, ref offset);
        ushort flags = LwoReader.ReadU2(bytes, ref offset);
        layer.hidden = (flags & 1) != 0;
        layer.pivot = LwoReader.ReadVec3(bytes, ref offset);
        if (offset < dataEnd) layer.name = LwoReader.ReadS0(bytes, ref offset);
        return layer;
    }

    /// Parses one POLS block. polsStart is the layer's polygon count BEFORE this block's polygons -
    /// it converts the block-relative indices PTAG and VMAD carry into layer-wide polygon indices.
    /// Returns false (and adds no polygons) for polygon sets other than FACE/PTCH, which import skips.
    private static bool ParsePols(byte[] bytes, ref int offset, int dataEnd, LwoLayer layer, out int polsStart)
    {
        polsStart = layer.polygons.Count;
        string polType = LwoReader.ReadID4(bytes, ref offset);
        if (polType != "FACE" && polType != "PTCH")
        {
            Debug.Log(LogPrefix + " Skipping POLS type '" + polType + "' (only FACE/PTCH import).");
            return false;
        }

        while (offset + 2 <= dataEnd)
        {
            // Only the low 10 bits count vertices, so at most 1023 corners per polygon.
            int vertexCount = LwoReader.ReadU2(bytes, ref offset) & 0x3FF; // low 10 bits; high bits are flags
            var verts = new int[vertexCount];
            bool complete = true;
            for (int i = 0; i < vertexCount; i++)
            {
                if (offset >= dataEnd) { complete = false; break; }
                verts[i] = LwoReader.ReadVX(bytes, ref offset);
            }
            // A polygon cut short by the block end is dropped along with anything after it.
            if (!complete) break;
            layer.polygons.Add(verts);
            // Every polygon starts unassigned (-1) until a PTAG SURF sets it.
            layer.polygonSurfaceTag.Add(-1);
        }
        return true;
    }

    /// Reads PTAG chunks: SURF tags assign polygons their surface (unassigned polygons keep -1).
    /// Other tag types (PART/SMGP/...) carry no surface assignment and are skipped.
    /// The last PTAG wins when a polygon is re-tagged.
    private static void ParsePtag(byte[] bytes, ref int offset, int dataEnd, LwoLayer layer,
                                  int polsStart, bool polsValid)
    {
        string tagType = LwoReader.ReadID4(bytes, ref offset);
        // Surface tags are ignored when the last POLS block was skipped, since its indices would
        // refer to polygons never added.
        if (tagType != "SURF" || !polsValid) return;

        while (offset < dataEnd)
        {
            int polIndex = LwoReader.ReadVX(bytes, ref offset); // poly index is VX even in LWO2
            if (offset + 2 > dataEnd) break;
            int tagValue = LwoReader.ReadU2(bytes, ref offset); // tag ordinal is always U2

            int abs = polsStart + polIndex;
            // Indices outside the polygons already added are dropped silently.
            if (abs >= 0 && abs < layer.polygonSurfaceTag.Count)
                layer.polygonSurfaceTag[abs] = tagValue;
        }
    }

    /// VMAP TXUV: one record per point (point index, then U and V), shared by every polygon corner
    /// at that point.
    private static void ParseVmap(byte[] bytes, ref int offset, int dataEnd, LwoLayer layer)
    {
        string type = LwoReader.ReadID4(bytes, ref offset);
        int dim = LwoReader.ReadU2(bytes, ref offset);
        string name = LwoReader.ReadS0(bytes, ref offset);
        if (type != "TXUV" || dim != 2) return;

        LwoUvMap map = GetOrAddUvMap(layer, name);
        while (offset < dataEnd)
        {
            int ptIndex = LwoReader.ReadVX(bytes, ref offset);
            if (offset + 8 > dataEnd) break;
            float u = LwoReader.ReadF4(bytes, ref offset);
            float v = LwoReader.ReadF4(bytes, ref offset);
            // The point index is not checked against the layer's points; a repeated point
            // overwrites the earlier UV.
            map.perPoint[ptIndex] = new Vector2(u, v);
        }
    }

    /// VMAD TXUV: like VMAP, but each record carries the point index followed by the polygon index,
    /// so the UV applies to that one polygon corner.
    private static void ParseVmad(byte[] bytes, ref int offset, int dataEnd, LwoLayer layer,
                                  int polsStart, bool polsValid)
    {
        string type = LwoReader.ReadID4(bytes, ref offset);
        int dim = LwoReader.ReadU2(bytes, ref offset);
        string name = LwoReader.ReadS0(bytes, ref offset);
        if (type != "TXUV" || dim != 2 || !polsValid) return;

        LwoUvMap map = GetOrAddUvMap(layer, name);
        while (offset < dataEnd)
        {
            int ptIndex = LwoReader.ReadVX(bytes, ref offset);
            if (offset >= dataEnd) break;
            int polIndex = LwoReader.ReadVX(bytes, ref offset);
            if (offset + 8 > dataEnd) break;
            float u = LwoReader.ReadF4(bytes, ref offset);
            float v = LwoReader.ReadF4(bytes, ref offset);
            // The polygon index is made layer-wide with polsStart so it matches the index Build
            // uses in TryGetCorner.
            map.perCorner[LwoUvMap.CornerKey(ptIndex, polsStart + polIndex)] = new Vector2(u, v);
        }
    }

    private static LwoUvMap GetOrAddUvMap(LwoLayer layer, string name)
    {
        // VMAP and VMAD blocks with the same name share one map, so per-point and per-corner UVs
        // combine.
        var existing = layer.FindUvMap(name);
        if (existing != null) return existing;
        var map = new LwoUvMap();
        map.name = name;
        layer.uvMaps.Add(map);
        return map;
    }

    /// CLIP form: an anonymous chunk holds the index and a STIL chunk holds the still filename.
    /// Non-STIL sources are logged and skipped.
    private static void ParseClip(byte[] bytes, int start, int end, LwoDocument doc)
    {
        var chunks = LwoChunkWalker.Walk(bytes, start, end, 0);

        int index = -1;
        for (int i = 0; i < chunks.Count; i++)
        {
            // Only the first anonymous chunk with at least four bytes supplies the index; without
            // one the clip is dropped.
            if (chunks[i].IsAnonymous() && chunks[i].dataLength >= 4)
            {
                int q = chunks[i].dataStart;
                index = (int)LwoReader.ReadU4(bytes, ref q);
                break;
            }
        }
        if (index < 0)
        {
            Debug.LogWarning(LogPrefix + " CLIP form without an index - skipped.");
            return;
        }

        var stil = LwoChunkWalker.FindFirst(chunks, "STIL");
        int fStart, fLength;
        if (stil != null && LwoChunkWalker.TryGetPayload(stil, out fStart, out fLength) && fLength > 0)
        {
            int fp = fStart;
            var clip = new LwoClip();
            clip.index = index;
            clip.fileName = LwoReader.ReadS0(bytes, ref fp);
            doc.clips.Add(clip);
            return;
        }

        string[] nonStillSources = { "ISEQ", "ANIM", "XREF", "STCC" };
        for (int i = 0; i < nonStillSources.Length; i++)
        {
            if (LwoChunkWalker.FindFirst(chunks, nonStillSources[i]) != null)
            {
                Debug.LogWarning(LogPrefix + " CLIP " + index + " uses unsupported source '" + nonStillSources[i] + "' (only STIL still images import).");
                return;
            }
        }
        Debug.LogWarning(LogPrefix + " CLIP " + index + " has no recognizable still-image source - skipped.");
    }

    /// LWO2 CLIP (chunk form): a U4 index followed by standard sub-chunks; STIL carries the
    /// path. Non-STIL sources are logged and skipped.
    private static void ParseClip2(byte[] bytes, int start, int end, LwoDocument doc)
    {
        // Four bytes are needed for the U4 index before any sub-chunks.
        if (start + 4 > end)
        {
            Debug.LogWarning(LogPrefix + " LWO2 CLIP chunk too short for an index - skipped.");
            return;
        }
        int q = start;
        int index = (int)LwoReader.ReadU4(bytes, ref q);
        var chunks = LwoSubChunkWalker.Walk(bytes, q, end);

        var stil = LwoSubChunkWalker.FindFirst(chunks, "STIL");
        if (stil != null && stil.dataLength > 0)
        {
            int fp = stil.dataStart;
            var clip = new LwoClip();
            clip.index = index;
            clip.fileName = LwoReader.ReadS0(bytes, ref fp);
            doc.clips.Add(clip);
            return;
        }

        string[] nonStillSources = { "ISEQ", "ANIM", "XREF", "STCC" };
        for (int i = 0; i < nonStillSources.Length; i++)
        {
            if (LwoSubChunkWalker.FindFirst(chunks, nonStillSources[i]) != null)
            {
                Debug.LogWarning(LogPrefix + " CLIP " + index + " uses unsupported source '" + nonStillSources[i] + "' (only STIL still images import).");
                return;
            }
        }
        Debug.LogWarning(LogPrefix + " CLIP " + index + " has no recognizable still-image source - skipped.");
    }

    /// LWO2 SURF (chunk form): surface name and source name as S0 strings, then standard
    /// sub-chunks. The base color comes from the first COLR; the colour image comes from the
    /// BLOK chunks, chosen by SelectColorBlock.
    private static void ParseSurf2(byte[] bytes, int start, int end, LwoDocument doc)
    {
        int p = start;
        var surf = new LwoSurface();
        surf.name = LwoReader.ReadS0(bytes, ref p);
        if (p < end) surf.sourceName = LwoReader.ReadS0(bytes, ref p);

        var chunks = LwoSubChunkWalker.Walk(bytes, p, end);
        var blocks = new List<LwoSurfBlock>();
        for (int i = 0; i < chunks.Count; i++)
        {
            var sub = chunks[i];
            if (sub.tag == "COLR")
            {
                // Only the first COLR with a full 12-byte colour counts; later ones are ignored.
                if (!surf.hasColor && sub.dataLength >= 12)
                {
                    int q = sub.dataStart;
                    surf.color = LwoReader.ReadColor(bytes, ref q);
                    surf.hasColor = true;
                }
            }
            else if (sub.tag == "BLOK")
            {
                blocks.Add(LwoSurfBlockReader.Read(bytes, sub.dataStart, sub.dataStart + sub.dataLength));
            }
        }

        var colour = SelectColorBlock(blocks);
        if (colour != null)
        {
            surf.clipIndex = colour.clipIndex;
            // A null UV map name becomes empty so the builder's IsNullOrEmpty check sends it to
            // the layer's first map.
            surf.uvMapName = colour.uvMapName ?? "";
            surf.projectionMode = colour.projectionMode;
        }
        doc.surfaces.Add(surf);
    }

    /// The surface's colour image: among enabled COLR-channel IMAP blocks that reference an image,
    /// sorted by ordinal, the first one with a UV map wins; otherwise the first one.
    private static LwoSurfBlock SelectColorBlock(List<LwoSurfBlock> blocks)
    {
        var candidates = new List<LwoSurfBlock>();
        for (int i = 0; i < blocks.Count; i++)
        {
            var b = blocks[i];
            // Disabled blocks, other channels, non-image blocks and blocks with no clip are never
            // chosen.
            if (b.headerType == "IMAP" && b.channel == "COLR" && b.enabled && b.clipIndex >= 0)
                candidates.Add(b);
        }
        if (candidates.Count == 0) return null;
        SortByOrdinal(candidates);
        for (int i = 0; i < candidates.Count; i++)
            if (!string.IsNullOrEmpty(candidates[i].uvMapName)) return candidates[i];
        return candidates[0];
    }

    /// <summary>
    /// Insertion sort is stable, so blocks with equal ordinals keep file order; ordinals compare by
    /// raw character codes.
    /// </summary>
    private static void SortByOrdinal(List<LwoSurfBlock> list)
    {
        for (int i = 1; i < list.Count; i++)
        {
            var item = list[i];
            int j = i - 1;
            while (j >= 0 && string.CompareOrdinal(list[j].ordinal, item.ordinal) > 0)
            {
                list[j + 1] = list[j];
                j--;
            }
            list[j + 1] = item;
        }
    }

    /// SURF form: the first anonymous chunk holds the surface name and an optional source name;
    /// the image is taken from the nested blocks found by ScanForImageBlocks.
    private static void ParseSurf(byte[] bytes, int start, int end, LwoDocument doc)
    {
        var chunks = LwoChunkWalker.Walk(bytes, start, end, 0);
        var surf = new LwoSurface();

        for (int i = 0; i < chunks.Count; i++)
        {
            if (chunks[i].IsAnonymous() && chunks[i].dataLength > 0)
            {
                int q = chunks[i].dataStart, payloadEnd = chunks[i].dataStart + chunks[i].dataLength;
                surf.name = LwoReader.ReadS0(bytes, ref q);
                if (q < payloadEnd) surf.sourceName = LwoReader.ReadS0(bytes, ref q);
                break;
            }
        }

        var entries = new List<SurfImageEntry>();
        ScanForImageBlocks(bytes, chunks, surf, entries);

        SurfImageEntry chosen = null;
        for (int i = 0; i < entries.Count; i++)
        {
            // Entries arrive nested-first, so a deeper image with a UV map beats an outer one.
            if (entries[i].clipIndex < 0 || string.IsNullOrEmpty(entries[i].uvMapName)) continue;
            chosen = entries[i]; // first image that also carries a UV map
            break;
        }
        if (chosen == null)
        {
            // No image is paired with a UV map: keep the first image and let the builder's
            // layer-UV fallback apply.
            for (int i = 0; i < entries.Count; i++)
            {
                if (entries[i].clipIndex < 0) continue;
                chosen = entries[i];
                break;
            }
        }
        if (chosen != null)
        {
            surf.clipIndex = chosen.clipIndex;
            surf.uvMapName = chosen.uvMapName ?? "";
            surf.projectionMode = chosen.projectionMode;
        }
        doc.surfaces.Add(surf);
    }

    /// Walks the chunks collecting every IMAG reference into entries and reading the first COLR as
    /// the surface's base color. An image without its own VMAP/PROJ inherits those of the enclosing
    /// level. Nested forms are scanned after the current level.
    private static void ScanForImageBlocks(byte[] bytes, List<LwoChunk> blocks, LwoSurface surface,
                                           List<SurfImageEntry> entries)
    {
        // Within one level the first IMAG, VMAP and PROJ each win; later repeats are ignored.
        var own = new SurfImageEntry();       // this level's image and mapping; first wins per chunk
        var nested = new List<LwoChunk>();    // nested form chunks, scanned after this level

        for (int i = 0; i < blocks.Count; i++)
        {
            var b = blocks[i];
            string kind = b.Kind();
            int bStart, bLength;
            if (kind == "IMAG")
            {
                if (LwoChunkWalker.TryGetPayload(b, out bStart, out bLength) && bLength >= 2)
                {
                    int q = bStart;
                    int clipIndex = LwoReader.ReadVX(bytes, ref q);
                    if (own.clipIndex < 0) own.clipIndex = clipIndex;
                }
            }
            else if (kind == "VMAP")
            {
                if (LwoChunkWalker.TryGetPayload(b, out bStart, out bLength) && bLength > 0)
                {
                    int q = bStart;
                    string uvMapName = LwoReader.ReadS0(bytes, ref q);
                    if (string.IsNullOrEmpty(own.uvMapName)) own.uvMapName = uvMapName;
                }
            }
            else if (kind == "PROJ")
            {
                if (LwoChunkWalker.TryGetPayload(b, out bStart, out bLength) && bLength >= 2)
                {
                    int q = bStart;
                    int mode = LwoReader.ReadU2(bytes, ref q);
                    if (own.projectionMode < 0) own.projectionMode = mode;
                }
            }
            else if (kind == "COLR")
            {
                // surface base color
                if (!surface.hasColor && LwoChunkWalker.TryGetPayload(b, out bStart, out bLength) && bLength >= 12)
                {
                    int q = bStart;
                    surface.color = LwoReader.ReadColor(bytes, ref q);
                    surface.hasColor = true;
                }
            }
            else if (b.isForm)
            {
                nested.Add(b); // nested forms under this level
            }
        }

        for (int i = 0; i < nested.Count; i++)
        {
            int firstChild = entries.Count;
            ScanForImageBlocks(bytes, nested[i].children, surface, entries);
            for (int k = firstChild; k < entries.Count; k++)
            {
                // Inheritance is applied after each nested scan, so only that nested form's
                // entries take this level's mapping, and only where they lack their own.
                if (string.IsNullOrEmpty(entries[k].uvMapName)) entries[k].uvMapName = own.uvMapName;
                if (entries[k].projectionMode < 0) entries[k].projectionMode = own.projectionMode;
            }
        }

        // This level's own image is added last, after the images of its nested forms.
        if (own.clipIndex >= 0) entries.Add(own);
    }

    private class SurfImageEntry
    {
        public int clipIndex = -1;
        public string uvMapName = "";
        public int projectionMode = -1;
    }
}
