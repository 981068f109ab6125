using System;
using System.Collections.Generic;
using UnityEngine;

// ============================================
// AbrParser.cs
// ============================================
// Decodes a Photoshop .abr brush file into AbrBrush entries.
//
// Supported:
//   - version 6+ (compound 8BIM file):
//       * `samp` - sampled brush tip records.
//       * `desc` - brush name + dynamics: Diameter, Angle, Hardness, Spacing,
//         Roundness and angle jitter. Sampled entries are paired positionally
//         with decoded `samp` tips.
//   - version 1 / 2 (flat sequential brushes): sampled tips with spacing.
//
// Anything that can't be read cleanly is skipped rather than thrown, so a partly
// unsupported file still yields whatever brushes could be decoded.
// ============================================
public static class AbrParser
{
    /// <summary>
    /// Never throws: any failure is reported through error with whatever brushes were decoded
    /// before it. The invertTips flag is passed through to BuildTip.
    /// </summary>
    public static List<AbrBrush> Parse(byte[] bytes, bool invertTips, out string error)
    {
        error = null;

        List<AbrBrush> result = new List<AbrBrush>();

        // Four bytes is enough for the version and v6 subversion fields.
        if (bytes == null || bytes.Length < 4)
        {
            error = "File is empty or too small to be an ABR.";
            return result;
        }

        try
        {
            AbrBinaryReader r = new AbrBinaryReader(bytes);
            int version = r.ReadUInt16();

            if (version == 1 || version == 2)
            {
                ParseV12(r, version, invertTips, result);
            }
            else if (version >= 6)
            {
                // The subversion sets where each sampled tip's header sits.
                int subversion = r.ReadUInt16();
                ParseV6(r, subversion, invertTips, result);
            }
            else
            {
                error = "Unsupported ABR version " + version + ".";
                return result;
            }
        }
        catch (Exception e)
        {
            error = "ABR parse error: " + e.Message;
            return result;
        }

        // An empty result with no other error is still reported so the caller can show it.
        if (result.Count == 0 && error == null)
        {
            error = "No brushes were found in the file.";
        }

        return result;
    }

    // ============================================================
    // Version 1 & 2 (flat sequential brush list)
    // ============================================================

    private static void ParseV12(AbrBinaryReader r, int version, bool invert, List<AbrBrush> outList)
    {
        // The loop stops early when fewer than the 6-byte type and size remain, even if count says
        // more.
        int count = r.ReadUInt16();

        for (int i = 0; i < count && r.Remaining > 6; i++)
        {
            int type = r.ReadInt16();
            int size = r.ReadInt32();
            int next = r.position + size;

            // A size running past the file is clamped so Seek stays in range.
            if (next > r.Length) next = r.Length;

            try
            {
                if (type == 2)
                {
                    // Sampled brush.
                    r.ReadInt32(); // misc
                    // Spacing is stored as a percent, for example 25 becomes 0.25.
                    int spacing = r.ReadInt16();

                    if (version == 2)
                    {
                        r.ReadUnicodeString(); // name (v2 only)
                    }

                    r.ReadUInt8(); // antialiasing
                    r.ReadInt16(); // short bounds
                    r.ReadInt16();
                    r.ReadInt16();
                    r.ReadInt16();

                    int bounds_top = r.ReadInt32();
                    int bounds_left = r.ReadInt32();
                    int bounds_bottom = r.ReadInt32();
                    int bounds_right = r.ReadInt32();
                    int depth = r.ReadInt16();
                    int compress = r.ReadUInt8();

                    int width = bounds_right - bounds_left;
                    int height = bounds_bottom - bounds_top;

                    // Any other depth, or an implausible size, is skipped without creating a
                    // brush.
                    if (PlausibleDims(width, height) && (depth == 8 || depth == 16))
                    {
                        byte[] gray = ReadSampleData(r, width, height, depth, compress, next);

                        AbrBrush b = new AbrBrush();
                        b.sampled = true;
                        b.sourceVersion = version;
                        b.diameterPx = Mathf.Max(width, height);

                        if (spacing > 0)
                            b.spacingFraction = spacing / 100f;

                        b.tip = BuildTip(width, height, gray, invert);
                        b.name = "ABR Tip " + (outList.Count + 1);
                        outList.Add(b);
                    }
                }
            }
            catch (Exception e)
            {
                Debug.LogWarning("[AbrParser] Skipped a v" + version + " brush: " + e.Message);
            }

            // Always jumps to the record's declared end, whether it was decoded, skipped, unknown
            // or failed.
            r.Seek(next);
        }
    }

    // ============================================================
    // Version 6: compound 8BIM file
    // ============================================================

    private static void ParseV6(AbrBinaryReader r, int subversion, bool invert, List<AbrBrush> outList)
    {
        List<AbrBrush> sampled = new List<AbrBrush>();
        List<AbrParamSet> paramSets = new List<AbrParamSet>();

        // Twelve bytes covers the signature, type and size of one block header.
        while (r.Remaining >= 12)
        {
            // Every block starts with an 8BIM signature; anything else ends the scan.
            string sig = r.ReadAscii(4);

            if (sig != "8BIM") break;

            string type = r.ReadAscii(4);
            int size = r.ReadInt32();
            // A negative size cannot move the scan forward, so it ends the scan.
            if (size < 0) break;
            int next = r.position + size;
            if (next > r.Length) next = r.Length;

            if (type == "samp")
            {
                // Not wrapped in try: TryReadV6Sample catches its own decode failures.
                ParseSampV6(r, next, subversion, invert, sampled);
            }
            else if (type == "desc")
            {
                try
                {
                    ParseDescParams(r, next, paramSets);
                }
                catch (Exception e)
                {
                    Debug.LogWarning("[AbrParser] Descriptor params skipped: " + e.Message);
                }
            }

            // Other blocks (e.g. `patt`) are ignored.
            r.Seek(next);
        }

        MergeSampledAndParams(sampled, paramSets, outList);
    }

    // Walks the length-prefixed sub-records inside a `samp` block.
    private static void ParseSampV6(AbrBinaryReader r, int blockEnd, int subversion, bool invert, List<AbrBrush> outList)
    {
        // A size of 0 or less ends the samp block, since it could not move the reader forward.
        while (r.position + 4 <= blockEnd)
        {
            int subSize = r.ReadInt32();
            if (subSize <= 0) break;

            int contentStart = r.position;
            int next = contentStart + subSize;

            // Records are padded to 4-byte alignment; round up and clamp to the
            // enclosing block.
            while ((next & 3) != 0) next++;
            if (next > blockEnd) next = blockEnd;

            // contentStart is the record start, after its 4-byte size.
            AbrBrush brush = TryReadV6Sample(r, contentStart, next, subversion, invert);

            if (brush != null)
            {
                brush.name = "ABR Tip " + (outList.Count + 1);
                outList.Add(brush);
            }

            r.Seek(next);
        }
    }

    // The sample header sits at different offsets depending on the record layout,
    // so each candidate offset is tried until one yields a plausible image header;
    // subversion 2 records put it after a 301-byte header.
    private static AbrBrush TryReadV6Sample(AbrBinaryReader r, int contentStart, int next, int subversion, bool invert)
    {
        // The first offset that passes every header check wins, so their order matters.
        int[] offsets = subversion == 2 ? new int[] { 301 } : new int[] { 0, 4, 8, 12, 16, 20, 24, 37, 47 };

        foreach (int delta in offsets)
        {
            int hdr = contentStart + delta;
            // Seventeen bytes is the header: four 32-bit bounds, 16-bit depth and 8-bit
            // compression.
            if (hdr + 17 > next) continue;

            r.Seek(hdr);
            int top = r.ReadInt32();
            int left = r.ReadInt32();
            int bottom = r.ReadInt32();
            int right = r.ReadInt32();
            int depth = r.ReadInt16();
            int compress = r.ReadUInt8();

            int width = right - left;
            int height = bottom - top;

            if (!PlausibleDims(width, height) || (depth != 8 && depth != 16) || (compress != 0 && compress != 1))
                continue;

            if (compress == 0)
            {
                // Long arithmetic so width*height*2 at 8192x8192 cannot overflow.
                long rawBytes = (long)width * height * (depth / 8);
                // Raw data that does not fit means the offset is wrong, so the next one is tried.
                if (r.position + rawBytes > next) continue;
            }

            try
            {
                byte[] gray = ReadSampleData(r, width, height, depth, compress, next);

                AbrBrush b = new AbrBrush();
                b.sampled = true;
                b.sourceVersion = 6;
                b.diameterPx = Mathf.Max(width, height);
                b.tip = BuildTip(width, height, gray, invert);
                return b;
            }
            catch
            {
                continue;
            }
        }

        return null;
    }

    // ============================================================
    // Pixel/tip reconstruction
    // ============================================================

    // Returns one byte per pixel, top scanline first.
    private static byte[] ReadSampleData(AbrBinaryReader r, int width, int height, int depth, int compress, int limit)
    {
        int bytesPerPixel = depth / 8;
        int rowBytes = width * bytesPerPixel;
        // At most 8192*8192*2 bytes, within int because of PlausibleDims.
        int total = rowBytes * height;
        byte[] buffer = new byte[total];

        if (compress == 0)
        {
            for (int i = 0; i < total; i++)
            {
                if (r.position >= limit) break; // truncated - leftover pixels stay 0 (transparent)
                buffer[i] = r.ReadUInt8();
            }
        }
        else
        {
            // One byte count per scanline, stored as height unsigned 16-bit values.
            int[] lengths = new int[height];
            for (int y = 0; y < height; y++)
                lengths[y] = r.position + 2 <= limit ? r.ReadUInt16() : 0;

            for (int y = 0; y < height; y++)
            {
                // Row lengths are clamped to what is left before limit, so a bad length cannot
                // read past the block.
                int avail = Mathf.Min(lengths[y], Mathf.Max(0, limit - r.position));
                // A short or truncated row just leaves the rest of the scanline
                // as 0 bytes, which BuildTip renders as fully transparent.
                r.DecodePackBitsRow(buffer, y * rowBytes, avail, rowBytes);
            }
        }

        // Pack into 1 byte per pixel. For 16-bit data only the high byte of each
        // big-endian sample is kept; the low byte is dropped.
        byte[] gray = new byte[width * height];

        if (bytesPerPixel == 1)
        {
            Array.Copy(buffer, gray, Mathf.Min(gray.Length, buffer.Length));
        }
        else
        {
            for (int i = 0; i < gray.Length; i++)
            {
                int srcIndex = i * 2;
                // Taking every other byte keeps the big-endian high byte, so 0x12 0x34 becomes
                // 0x12.
                gray[i] = srcIndex < buffer.Length ? buffer[srcIndex] : (byte)0;
            }
        }

        return gray;
    }

    // Builds the in-memory tip texture: white RGB, alpha equal to the tip's
    // coverage, matching the existing image-stamp format.
    private static Texture2D BuildTip(int width, int height, byte[] gray, bool invert)
    {
        // Polarity is found from the source data before the rows are flipped.
        bool lightBorder = BorderIsLight(width, height, gray);

        Texture2D tex = new Texture2D(width, height, TextureFormat.RGBA32, false);
        Color32[] pixels = new Color32[width * height];

        // Rows are flipped vertically into Unity texture space.
        for (int y = 0; y < height; y++)
        {
            int srcRow = y * width;
            // Source row 0 is the top, but Unity row 0 is the bottom.
            int dstRow = (height - 1 - y) * width;

            for (int x = 0; x < width; x++)
            {
                byte g = gray[srcRow + x];

                // On a light surround dark pixels are coverage, so g = 0 gives alpha 255.
                byte alpha = lightBorder ? (byte)(255 - g) : g;
                if (invert) alpha = (byte)(255 - alpha);

                pixels[dstRow + x] = new Color32(255, 255, 255, alpha);
            }
        }

        tex.SetPixels32(pixels);
        // The pixels are uploaded to the GPU with no mipmaps, to match the texture created without
        // them.
        tex.Apply(false);
        tex.wrapMode = TextureWrapMode.Clamp;
        tex.filterMode = FilterMode.Bilinear;
        return tex;
    }

    // Photoshop tips are either dark coverage on a light surround or light
    // coverage on a dark surround. Sampling the border tells the two apart so
    // coverage always maps to alpha; the optional invert flag then composes on
    // top for the user.
    private static bool BorderIsLight(int width, int height, byte[] gray)
    {
        // Tips under 3 pixels wide or high are treated as having a light border.
        if (width < 3 || height < 3) return true;

        long sum = 0;
        int count = 0;
        int bottomRow = (height - 1) * width;

        for (int x = 0; x < width; x++)
        {
            sum += gray[x]; count++;
            sum += gray[bottomRow + x]; count++;
        }

        // Corners are already counted in the top and bottom rows, so only inner rows are added
        // here.
        for (int y = 1; y < height - 1; y++)
        {
            sum += gray[y * width]; count++;
            sum += gray[y * width + (width - 1)]; count++;
        }

        double mean = count > 0 ? (double)sum / count : 255.0;
        // A mean of exactly 127.5 or above counts as light; 127 counts as dark.
        return mean > 127.0;
    }

    // ============================================================
    // v6 desc/params
    // ============================================================

    private class AbrParamSet
    {
        public string name;
        public bool sampled;
        public double diameter; public bool diameterKnown;
        public float hardness; public bool hardnessKnown;
        public float spacing; public bool spacingKnown;
        public float angle; public bool angleKnown;
        public float roundness; public bool roundnessKnown;
        public float angleJitter; public bool angleJitterKnown;
    }

    private static bool PlausibleDims(int w, int h)
    {
        // 8192 caps each side, which also keeps buffer sizes within int.
        return w > 0 && h > 0 && w <= 8192 && h <= 8192;
    }

    private static void MergeSampledAndParams(List<AbrBrush> sampled, List<AbrParamSet> paramSets, List<AbrBrush> outList)
    {
        // With no descriptor data every decoded tip passes through unchanged, still named "ABR Tip
        // N".
        if (paramSets.Count == 0)
        {
            outList.AddRange(sampled);
            return;
        }

        int tipIndex = 0;

        foreach (AbrParamSet ps in paramSets)
        {
            if (ps.sampled)
            {
                // Sampled descriptors beyond the number of decoded tips are dropped.
                if (tipIndex < sampled.Count)
                {
                    AbrBrush sb = sampled[tipIndex];
                    tipIndex++;
                    ApplyParams(sb, ps, false);
                    outList.Add(sb);
                }
            }
            else
            {
                AbrBrush cb = new AbrBrush();
                cb.sampled = false;
                cb.sourceVersion = 6;
                ApplyParams(cb, ps, true);
                outList.Add(cb);
            }
        }

        // Any remaining decoded tips with no matching descriptor are still
        // surfaced rather than dropped.
        while (tipIndex < sampled.Count)
        {
            outList.Add(sampled[tipIndex]);
            tipIndex++;
        }
    }

    // takeDiameter is only used for computed (non-sampled) brushes, since only
    // those have no embedded bitmap to derive size from.
    private static void ApplyParams(AbrBrush b, AbrParamSet ps, bool takeDiameter)
    {
        if (!string.IsNullOrEmpty(ps.name)) b.name = ps.name;
        if (ps.hardnessKnown) b.hardness = Mathf.Clamp01(ps.hardness);
        // Spacing is already a fraction here; 0 or below keeps the unspecified -1.
        if (ps.spacingKnown && ps.spacing > 0) b.spacingFraction = ps.spacing;
        if (ps.angleKnown) b.angleDeg = ps.angle;

        if (ps.angleJitterKnown)
        {
            b.angleJitter = Mathf.Clamp01(ps.angleJitter);
            b.angleJitterKnown = true;
        }

        if (ps.roundnessKnown) b.roundness = Mathf.Clamp01(ps.roundness);

        // Rounded: a diameter of 12.6 gives 13 pixels.
        if (takeDiameter && ps.diameterKnown)
            b.diameterPx = Mathf.RoundToInt((float)ps.diameter);
    }

    private static void ParseDescParams(AbrBinaryReader r, int blockEnd, List<AbrParamSet> outSets)
    {
        // Only one descriptor is read; blockEnd is not used, and ParseV6 seeks past the block
        // afterwards.
        r.ReadInt32(); // descriptor version
        Dictionary<string, object> desc = ReadDescriptor(r);

        if (!desc.TryGetValue("Brsh", out object brshObj)) return;
        if (!(brshObj is List<object> entries)) return;

        foreach (object entryObj in entries)
        {
            if (!(entryObj is Dictionary<string, object> entry)) continue;

            // An entry may wrap the real payload one level deeper, under a
            // 'Brsh' key - unwrap that when present; keep the outer dict too
            // since name/sampledData may live there alongside it.
            Dictionary<string, object> payload = entry;
            // Only unwrapped when the outer dict has no Dmtr, so a flat entry with both keys keeps
            // its own values.
            if (!entry.ContainsKey("Dmtr") && entry.TryGetValue("Brsh", out object inner) && inner is Dictionary<string, object> innerDict)
                payload = innerDict;

            AbrParamSet ps = new AbrParamSet();
            ps.sampled = entry.ContainsKey("sampledData") || payload.ContainsKey("sampledData");

            ps.name = GetString(entry, "Nm  ");
            // The outer name wins; the payload name is used only when the outer one is empty.
            if (string.IsNullOrEmpty(ps.name)) ps.name = GetString(payload, "Nm  ");

            if (TryGetNumber(payload, "Dmtr", out double d))
            {
                ps.diameter = d;
                ps.diameterKnown = true;
            }

            if (TryGetNumber(payload, "Hrdn", out double h))
            {
                // Photoshop percent: 75 becomes 0.75; clamped later in ApplyParams.
                ps.hardness = (float)(h / 100.0);
                ps.hardnessKnown = true;
            }

            if (TryGetNumber(payload, "Spcn", out double s))
            {
                ps.spacing = (float)(s / 100.0);
                ps.spacingKnown = true;
            }

            if (TryGetNumber(payload, "Angl", out double a))
            {
                // Angle is kept as given, with no scaling.
                ps.angle = (float)a;
                ps.angleKnown = true;
            }

            if (TryGetNumber(payload, "Rndn", out double rn))
            {
                ps.roundness = (float)(rn / 100.0);
                ps.roundnessKnown = true;
            }

            if (TryGetNumberInObject(entry, "angleDynamics", "jitter", out double aj)
                || TryGetNumberInObject(payload, "angleDynamics", "jitter", out aj))
            {
                ps.angleJitter = Mathf.Clamp01((float)(aj / 100.0));
                ps.angleJitterKnown = true;
            }

            outSets.Add(ps);
        }
    }

    private static string GetString(Dictionary<string, object> d, string key)
    {
        return d != null && d.TryGetValue(key, out object o) && o is string s ? s : null;
    }

    private static bool TryGetNumber(Dictionary<string, object> d, string key, out double value)
    {
        value = 0;
        // Only values stored as double match; ReadValue turns long and bool into double so they
        // count as numbers.
        return d != null && d.TryGetValue(key, out object o) && o is double dbl ? (value = dbl, true).Item2 : false;
    }

    private static bool TryGetNumberInObject(Dictionary<string, object> d, string objKey, string numKey, out double value)
    {
        value = 0;
        if (d == null || !d.TryGetValue(objKey, out object o)) return false;
        return TryGetNumber(o as Dictionary<string, object>, numKey, out value);
    }

    // ============================================================
    // Generic descriptor reader (Photoshop action-descriptor encoding, used for
    // the v6 `desc` block and for the nested values inside it)
    // ============================================================

    // Descriptor values are dynamically typed per OSType: Dictionary for 'Objc'
    // and 'GlbO' descriptors, List for 'VlLs', double for numeric OSTypes
    // ('doub'/'UntF'/'long'/'bool'), string for 'TEXT'/'enum', null for types
    // whose contents this parser doesn't need (refs, class ids, raw data) but
    // still has to skip correctly to stay aligned.
    private static Dictionary<string, object> ReadDescriptor(AbrBinaryReader r)
    {
        r.ReadUnicodeString();      // class name (unused)
        r.ReadIdString();           // class id (unused)
        int itemCount = r.ReadInt32();

        Dictionary<string, object> d = new Dictionary<string, object>();

        for (int i = 0; i < itemCount; i++)
        {
            string key = r.ReadIdString();
            string ostype = r.ReadAscii(4);
            object value = ReadValue(r, ostype);
            // Later duplicates overwrite earlier ones.
            d[key] = value; // last wins for duplicate keys
        }

        return d;
    }

    private static object ReadValue(AbrBinaryReader r, string ostype)
    {
        switch (ostype)
        {
            case "Objc":
            case "GlbO":
                return ReadDescriptor(r);

            case "VlLs":
                {
                    // Each list item carries its own 4-byte OSType before its value.
                    int count = r.ReadInt32();
                    List<object> list = new List<object>();
                    for (int i = 0; i < count; i++)
                    {
                        string elemType = r.ReadAscii(4);
                        list.Add(ReadValue(r, elemType));
                    }
                    return list;
                }

            case "doub":
                return r.ReadDoubleBE();

            case "UntF":
                r.ReadAscii(4); // units id
                return r.ReadDoubleBE();

            case "TEXT":
                return r.ReadUnicodeString();

            case "enum":
                r.ReadIdString(); // enum type id
                return r.ReadIdString(); // value id

            case "long":
                return (double)r.ReadInt32();

            case "comp":
                r.Skip(8); // 64-bit value, not needed for ABR
                return null;

            case "bool":
                // A bool is one byte, stored as 0 or 1 as a double.
                return (double)r.ReadUInt8();

            case "type":   // class type (unicode name + id)
            case "GlbC":   // class object reference (same layout)
                r.ReadUnicodeString();
                r.ReadIdString();
                return null;

            case "alis":
            case "tdta":
                {
                    int len = r.ReadInt32();
                    // A negative len moves the reader backwards; the next read then goes wrong and
                    // the block is abandoned.
                    r.Skip(len); // alias record / raw data blob, not needed here
                    return null;
                }

            case "obj ":   // reference list
                ReadReferenceSkip(r);
                return null;

            default:
                // An unknown type cannot be skipped because its length is unknown, so the whole
                // descriptor is abandoned.
                throw new Exception("Unknown descriptor OSType '" + ostype + "'");
        }
    }

    // Reference lists ('obj ' values) are consumed only to keep the stream aligned.
    private static void ReadReferenceSkip(AbrBinaryReader r)
    {
        int count = r.ReadInt32();

        for (int i = 0; i < count; i++)
        {
            string refType = r.ReadAscii(4);

            switch (refType)
            {
                case "prop":
                    r.ReadUnicodeString(); // name
                    r.ReadIdString();      // class id
                    r.ReadIdString();      // desired key
                    break;
                case "Clss":
                    r.ReadUnicodeString(); // name
                    r.ReadIdString();      // class id
                    break;
                case "Enmr":
                    r.ReadUnicodeString(); // name
                    r.ReadIdString();      // class id
                    r.ReadIdString();      // type id
                    r.ReadIdString();      // enum value id
                    break;
                case "rele":
                    r.ReadUnicodeString(); // name
                    r.ReadIdString();      // class id
                    r.ReadInt32();         // offset
                    break;
                case "Idnt":
                    r.ReadInt32();         // identifier
                    break;
                case "indx":
                    r.ReadInt32();         // index
                    break;
                case "name":
                    r.ReadUnicodeString(); // class name
                    r.ReadIdString();      // class id
                    r.ReadUnicodeString(); // string
                    break;
                default:
                    // As with unknown OSTypes, the reader cannot stay aligned past an unknown
                    // reference type.
                    throw new Exception("Unknown reference type '" + refType + "'");
            }
        }
    }
}
