/*
 * Decodes a TIFF held in a byte array into a Color32 pixel array for its first directory, or into
 * a failure whose text tells the user what went wrong. Decode wraps DecodeInner so that any thrown
 * exception also becomes a failure. DecodeInner reads the header, parses the first directory,
 * checks every layout tag against the supported set, and then picks the strip or tile path. That
 * path decompresses each block into a scratch buffer, undoes Predictor 2, and hands the block to
 * EmitBlock, which clips it into one shared pixel array. Alpha rescue and orientation run last.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using UnityEngine;

// JalnoNor's import-side TIFF codec: pure managed code over plain byte[].
//
// Compression coverage: 1 uncompressed, 5 LZW, 32773 PackBits, and 8 / 32946 Deflate (zlib-wrapped
// or raw). Plus Predictor 2 (horizontal differencing), RowsPerStrip, palette color images, alpha in
// an extra sample (straight, or premultiplied - told by ExtraSamples 1), grayscale, bilevel, and
// tiled layout. BigTIFF, floating point, and the mask / CMYK / Lab / YCbCr / raw-sensor color
// spaces are plain refusals with a message naming the limitation - never a guessed picture.
//
// Robustness: every tag read is bounds-checked, and malformed input only ever has one outcome -
// a failed decode with a reason. Decompressors stop at their source end instead of trusting any count.

/// <summary>
/// Decodes TIFF bytes into pixels. Pure managed - no Unity texture API.
/// </summary>
public static class TiffDecoder
{
    /// <summary>
    /// Upper bound on width times height, checked before the Color32 array is allocated. 268435456
    /// is 2^28, so at four bytes per Color32 the array is at most 1 GiB, and width * height always
    /// fits in an int.
    /// </summary>
    const long MaxPixels = 268435456L;
    /// <summary>
    /// Cap on the decompressed size of one strip (2^29 bytes). DecodeStrips refuses a strip whose
    /// rows would need more. Tiles have their own, separate int.MaxValue / 2 cap.
    /// </summary>
    const long MaxStripBytes = 536870912L;

    /// <summary>
    /// Public entry point. An exception escaping DecodeInner is turned into a failure whose Details
    /// carry the exception's message, so callers get a result object rather than a throw.
    /// </summary>
    public static DecodedImage Decode(byte[] data)
    {
        try
        {
            return DecodeInner(data);
        }
        catch (Exception e)
        {
            return DecodedImage.Fail(
                "JalnoNor hit an unexpected problem reading this TIFF image. It may be damaged, " +
                "or use a TIFF variation JalnoNor does not read yet - try re-saving it as a PNG.\n\n" +
                "Details: " + e.Message);
        }
    }

    static DecodedImage DecodeInner(byte[] data)
    {
        // Eight bytes is the smallest classic header: the two-byte order mark, the two-byte
        // version and the four-byte first-directory offset. Null input is refused here too.
        if (data == null || data.Length < 8)
            return DecodedImage.Fail(Truncated("The file ends before its header does."));

        // BigTIFF is recognised by version 43 (0x2B) in either byte order: "II" followed by 2B 00,
        // or "MM" followed by 00 2B. It is refused before TiffReader ever sees it.
        bool bigTiff = (data[0] == 0x49 && data[1] == 0x49 && data[2] == 0x2B && data[3] == 0x00)
                       || (data[0] == 0x4D && data[1] == 0x4D && data[2] == 0x00 && data[3] == 0x2B);
        if (bigTiff)
            return DecodedImage.Fail(
                "JalnoNor could not open this TIFF image: it is a BigTIFF, the large-file variation " +
                "of TIFF, which JalnoNor does not read yet. Re-export it as a standard TIFF or as a " +
                "PNG.\n\nDetails: TIFF version 43 (BigTIFF).");

        TiffReader r = new TiffReader(data);
        int firstIfd;
        // When the header is rejected, the first four bytes are shown in hex via Hex so the user
        // can see what the file really starts with.
        if (!r.ReadHeader(out firstIfd))
            return DecodedImage.Fail(
                "JalnoNor could not read this file as a TIFF image. Its header does not look like a " +
                "TIFF - the file may be damaged, or it may be some other format that was renamed. " +
                "Try opening the original, or re-saving it as a PNG.\n\nDetails: " +
                "bytes 0-3 " + Hex(data, 0, 4) + ".");

        // Only the first directory is decoded. Its nextIfdOffset is read but not followed, so
        // later pages of a multi-page file are ignored.
        TiffDirectory ifd = TiffDirectory.Parse(r, firstIfd);
        if (!ifd.valid)
            return DecodedImage.Fail(Truncated("Its table of image properties runs past the end of the file."));

        // A missing width or height falls back to 0, and the check just below turns that into a
        // refusal.
        int width = ifd.IntValueOf(TiffDirectory.TagImageWidth, 0);
        int height = ifd.IntValueOf(TiffDirectory.TagImageLength, 0);
        if (width <= 0 || height <= 0)
            return DecodedImage.Fail(
                "JalnoNor could not open this TIFF image: it does not say how big it is, so there is " +
                "nothing to open. The file is probably damaged - try the original, or re-save it as a " +
                "PNG.\n\nDetails: ImageWidth " + width + ", ImageLength " + height + ".");

        // Multiplied as long so that two large ints cannot overflow before the comparison. For
        // example, 20000 x 20000 = 400,000,000, which exceeds 268,435,456 and is refused.
        if ((long)width * height > MaxPixels)
            return DecodedImage.Fail(
                "JalnoNor could not open this TIFF image: it is too large for JalnoNor to load (" +
                width + " by " + height + " pixels). Scale it down, or crop it, and export it again." +
                "\n\nDetails: " + ((long)width * height) + " pixels, limit " + MaxPixels + ".");

        // With no BitsPerSample tag, bits stays 1, so the image is read as bilevel.
        long[] bps = ifd.ValuesOf(TiffDirectory.TagBitsPerSample);
        int spp = ifd.IntValueOf(TiffDirectory.TagSamplesPerPixel, 1);
        int bits = 1;
        if (bps != null && bps.Length > 0)
        {
            bits = (int)bps[0];
            // Every channel must match the first. For example, 8/8/8 passes, while 5/6/5 is
            // refused with "5/6/5" built by Join.
            for (int i = 1; i < bps.Length; i++)
                if (bps[i] != bits)
                    return DecodedImage.Fail(
                        "JalnoNor could not open this TIFF image: its color channels are stored at " +
                        "different bit depths, which JalnoNor does not read yet. Re-export it with all " +
                        "channels at 8 bits, or save it as a PNG.\n\nDetails: BitsPerSample " + Join(bps) + ".");
            // When SamplesPerPixel is absent but BitsPerSample lists several values, the number of
            // values stands in for the sample count. For example, 8/8/8 with no SamplesPerPixel
            // tag gives spp 3.
            if (bps.Length > 1 && !ifd.Has(TiffDirectory.TagSamplesPerPixel))
                spp = bps.Length;
        }
        // At most four samples are accepted: up to three colour samples plus one alpha. EmitBlock
        // reads nothing past the alpha sample.
        if (spp < 1 || spp > 4)
            return DecodedImage.Fail(
                "JalnoNor could not open this TIFF image: it has " + spp + " color channels, and " +
                "JalnoNor reads up to four (red, green, blue and alpha). Flatten the extra channels " +
                "away on export, or save it as a PNG.\n\nDetails: SamplesPerPixel " + spp + ".");

        // Only the four widths Sample knows how to unpack get through. For example, 2- or 12-bit
        // samples are refused here.
        switch (bits)
        {
            case 1:
            case 4:
            case 8:
            case 16:
                break;
            default:
                return DecodedImage.Fail(
                    "JalnoNor could not open this TIFF image: it stores " + bits + " bits per color " +
                    "channel, and JalnoNor reads 1, 4, 8 and 16. Re-export it at 8 or 16 bits per " +
                    "channel, or save it as a PNG.\n\nDetails: BitsPerSample " + bits + ".");
        }

        // Only SampleFormat 3 is refused. A missing tag defaults to 1, and the samples are then
        // read as unsigned integers.
        if (ifd.ValueOf(TiffDirectory.TagSampleFormat, 1) == 3)
            return DecodedImage.Fail(
                "JalnoNor could not open this TIFF image: its pixels are stored as floating-point " +
                "values (a high dynamic range or height-map export), which JalnoNor does not read " +
                "yet. Re-export it at 8 or 16 bits per channel, or save it as a PNG.\n\nDetails: " +
                "SampleFormat 3 (floating point), BitsPerSample " + bits + ".");

        // -1 marks the tag as absent so a default can be chosen from the sample count.
        int photometric = ifd.IntValueOf(TiffDirectory.TagPhotometric, -1);
        // For example, four samples with no tag become RGB plus alpha, and two samples become
        // BlackIsZero gray plus alpha.
        if (photometric < 0)
            photometric = (spp >= 3) ? 2 : 1; // TIFF 6.0 default: RGB when there are three samples
        // Only 0 (WhiteIsZero), 1 (BlackIsZero), 2 (RGB) and 3 (palette) pass. Every other value
        // gets a tailored message from PhotometricRefusal.
        switch (photometric)
        {
            case 0:
            case 1:
            case 2:
            case 3:
                break;
            default:
                return DecodedImage.Fail(PhotometricRefusal(photometric));
        }
        // EmitBlock reads samples 0, 1 and 2 for RGB, so fewer than three samples cannot be turned
        // into colours.
        if (photometric == 2 && spp < 3)
            return DecodedImage.Fail(
                "JalnoNor could not open this TIFF image: it says it is a color image but only stores " +
                spp + " channel" + (spp == 1 ? "" : "s") + ", so its colors cannot be reconstructed. " +
                "The file is probably damaged - try the original, or re-save it as a PNG." +
                "\n\nDetails: PhotometricInterpretation 2 (RGB), SamplesPerPixel " + spp + ".");

        // An absent tag means 1 (interleaved). EmitBlock computes sample positions as col * spp +
        // s, which only fits interleaved data.
        long planar = ifd.ValueOf(TiffDirectory.TagPlanarConfiguration, 1);
        if (planar != 1)
            return DecodedImage.Fail(
                "JalnoNor could not open this TIFF image: it stores each color channel in a separate " +
                "plane, and JalnoNor reads the interleaved layout. Re-export it with interleaved " +
                "(chunky) channels, or save it as a PNG.\n\nDetails: PlanarConfiguration " + planar +
                " (separate planes).");

        // An absent tag means 1. Sample always takes the highest bit of a byte first, so 1- and
        // 4-bit data in the reversed order would come out scrambled.
        long fillOrder = ifd.ValueOf(TiffDirectory.TagFillOrder, 1);
        if (fillOrder != 1)
            return DecodedImage.Fail(
                "JalnoNor could not open this TIFF image: it stores its pixels in a reversed bit order " +
                "that JalnoNor does not unpack yet, so the picture would come out scrambled. Re-export " +
                "it from the program that made it, or save it as a PNG.\n\nDetails: FillOrder " +
                fillOrder + " (reversed).");

        // An absent tag means 1. The switch below is the only place that decides which schemes
        // reach Decompress.
        long compression = ifd.ValueOf(TiffDirectory.TagCompression, 1);
        switch (compression)
        {
            case 1:    // uncompressed
            case 0:    // nonstandard "no compression" some writers emit
            case 5:    // LZW
            case 32773: // PackBits
            case 8:    // Deflate
            case 32946: // old Deflate
                break;
            default:
                return DecodedImage.Fail(CompressionRefusal(compression));
        }

        // 1 means no predictor and 2 means horizontal differencing. Any other value is refused.
        long predictor = ifd.ValueOf(TiffDirectory.TagPredictor, 1);
        if (predictor != 1 && predictor != 2)
            return DecodedImage.Fail(
                "JalnoNor could not open this TIFF image: it was packed with a compression helper " +
                "JalnoNor does not undo yet, so its pixels would come out scrambled. Re-export it " +
                "with no predictor, or save it as a PNG.\n\nDetails: Predictor " + predictor + ".");
        // ApplyHorizontalPredictor handles only 8- and 16-bit samples, so predicted 1- and 4-bit
        // data would be left undone.
        if (predictor == 2 && bits != 8 && bits != 16)
            return DecodedImage.Fail(
                "JalnoNor could not open this TIFF image: it combines a compression helper with a " +
                bits + "-bit channel depth in a way JalnoNor cannot unpack. Re-export it at 8 bits " +
                "per channel, or save it as a PNG.\n\nDetails: Predictor 2 with BitsPerSample " + bits + ".");

        // Stays null unless the image is a palette image. EmitBlock only indexes it when
        // photometric is 3.
        Color32[] palette = null;
        if (photometric == 3)
        {
            // Sample returns only the high byte of a 16-bit value, so it could never address a
            // 65536-entry table. These images are refused before BuildPalette runs.
            if (bits == 16)
                return DecodedImage.Fail(
                    "JalnoNor could not open this TIFF image: it uses a 16-bit color palette, which " +
                    "JalnoNor does not read yet. Re-export it as an RGB or 8-bit palette TIFF, or save " +
                    "it as a PNG.\n\nDetails: PhotometricInterpretation 3 (palette), BitsPerSample 16.");
            // BuildPalette returns null when ColorMap is missing or shorter than three times
            // 2^bits values.
            palette = BuildPalette(ifd, bits);
            if (palette == null)
                return DecodedImage.Fail(
                    "JalnoNor could not open this TIFF image: it uses a color palette, but the palette " +
                    "is missing or the wrong size, so its colors cannot be reconstructed. Try the original " +
                    "file, or re-save it as a PNG.\n\nDetails: PhotometricInterpretation 3 (palette), " +
                    "BitsPerSample " + bits + ".");
        }

        // RGB has three colour samples. Gray, bilevel and palette images have one (a level or an
        // index).
        int colorSamples = (photometric == 2) ? 3 : 1;
        int alphaIndex = -1;
        bool premultiplied = false;
        // Any sample beyond the colour samples makes the next one alpha. For example, RGB with spp
        // 4 gives alphaIndex 3, and gray with spp 2 gives alphaIndex 1. Samples after the alpha
        // sample are skipped.
        if (spp > colorSamples)
        {
            alphaIndex = colorSamples; // the first sample past the color channels is alpha
            long[] extra = ifd.ValuesOf(TiffDirectory.TagExtraSamples);
            // Only the first ExtraSamples value is consulted. 0 (unspecified) and 2 (unassociated)
            // both leave the alpha treated as straight.
            if (extra != null && extra.Length > 0 && extra[0] == 1) // 1 = associated (premultiplied)
                premultiplied = true;
        }

        Color32[] pixels = new Color32[width * height];
        Color32 opaqueBlack = new Color32(0, 0, 0, 255);
        for (int i = 0; i < pixels.Length; i++)
            pixels[i] = opaqueBlack; // strips/tiles a malformed file leaves empty stay black

        // Either TileOffsets or TileWidth is enough to choose the tile path. Both paths write into
        // the same pixels array and return a refusal string only for layout problems, or null
        // otherwise.
        string trouble = ifd.Has(TiffDirectory.TagTileOffsets) || ifd.Has(TiffDirectory.TagTileWidth)
            ? DecodeTiles(r, ifd, pixels, width, height, bits, spp, photometric, palette, alphaIndex,
                          premultiplied, compression, predictor)
            : DecodeStrips(r, ifd, pixels, width, height, bits, spp, photometric, palette, alphaIndex,
                           premultiplied, compression, predictor);
        if (trouble != null)
            return DecodedImage.Fail(trouble);

        // The rescue runs only when the file had an alpha sample. Images without one are already
        // opaque, because EmitBlock's alpha defaults to 255.
        if (alphaIndex >= 0)
            RescueAllZeroAlpha(pixels);

        // Orientation is applied last, on finished pixels. Width and height go by ref so that
        // DecodedImage.From receives the swapped size for orientations 5-8.
        int orientation = ifd.IntValueOf(TiffDirectory.TagOrientation, 1);
        pixels = ApplyOrientation(pixels, orientation, ref width, ref height);
        return DecodedImage.From(width, height, pixels);
    }

    /// <summary>
    /// Rotate/mirror a decoded page so its rows run top-down and columns left-to-right, as JalnoNor
    /// always paints. Orientation 1 returns the page untouched; 5-8 swap the two dimensions.
    /// </summary>
    static Color32[] ApplyOrientation(Color32[] src, int orientation, ref int width, ref int height)
    {
        // Orientation 1, 0, negative values and values above 8 all return the same array,
        // untouched.
        if (orientation <= 1 || orientation > 8)
            return src;
        int w = width, h = height;
        bool swap = orientation >= 5;
        // For example, a 4x2 image with orientation 6 gives outW 2 and outH 4.
        int outW = swap ? h : w, outH = swap ? w : h;
        Color32[] dst = new Color32[outW * outH];
        // Walks the destination and pulls from the source, so every output pixel is assigned
        // exactly once.
        for (int y = 0; y < outH; y++)
        {
            for (int x = 0; x < outW; x++)
            {
                int srcX, srcY;
                switch (orientation)
                {
                    case 2: srcX = w - 1 - x; srcY = y; break;              // mirror horizontal
                    case 3: srcX = w - 1 - x; srcY = h - 1 - y; break;      // rotate 180
                    case 4: srcX = x; srcY = h - 1 - y; break;              // mirror vertical
                    case 5: srcX = y; srcY = x; break;                      // transpose
                    // Traced on a 4x2 source: destination (0,0) pulls srcX 0, srcY 1. So the
                    // source's bottom-left pixel becomes the top-left, as a clockwise quarter turn
                    // requires.
                    case 6: srcX = y; srcY = h - 1 - x; break;              // rotate 90 CW
                    case 7: srcX = w - 1 - y; srcY = h - 1 - x; break;      // transverse
                    case 8: srcX = w - 1 - y; srcY = x; break;              // rotate 90 CCW
                    default: srcX = x; srcY = y; break;
                }
                // The unsigned casts catch both negative indices and indices past the edge in a
                // single comparison.
                if ((uint)srcX < (uint)w && (uint)srcY < (uint)h)
                    dst[y * outW + x] = src[srcY * w + srcX];
            }
        }
        // The caller's dimensions change only here, after the copy is complete.
        width = outW;
        height = outH;
        return dst;
    }

    // ---------------------------------------------------------------------------------------
    // Strips - the classic layout; RowsPerStrip is the block height, each strip restarts the
    // compression (LZW clears its table per strip) so blocks decode independently.
    static string DecodeStrips(TiffReader r, TiffDirectory ifd, Color32[] pixels, int width, int height,
                               int bps, int spp, int photometric, Color32[] palette, int alphaIndex,
                               bool premultiplied, long compression, long predictor)
    {
        // StripByteCounts may be absent. In that case each strip is read up to the end of the file
        // (see srcCount below).
        long[] stripPos = ifd.ValuesOf(TiffDirectory.TagStripOffsets);
        long[] stripLen = ifd.ValuesOf(TiffDirectory.TagStripByteCounts);
        if (stripPos == null || stripPos.Length == 0)
            return Truncated("It does not say where its pixels are stored.");

        // An absent RowsPerStrip makes the whole image one strip. A count of zero or less, or one
        // larger than the height, also collapses to a single strip.
        long declaredRows = ifd.ValueOf(TiffDirectory.TagRowsPerStrip, height);
        if (declaredRows <= 0 || declaredRows > height)
            declaredRows = height;
        int rowsPerStrip = (int)declaredRows;

        // Rows start on byte boundaries, so partial bytes round up. For example, width 10 with one
        // 1-bit sample is 10 bits, giving (10 + 7) / 8 = 2 bytes per row.
        long rowBytesL = ((long)width * spp * bps + 7) / 8;
        // The int.MaxValue / 8 cap keeps rowBytes * rowsHere and later index arithmetic well
        // inside int range.
        if (rowBytesL <= 0 || rowBytesL > int.MaxValue / 8)
            return Truncated("Its row size does not make sense.");
        int rowBytes = (int)rowBytesL;

        // Ceiling division. For example, height 100 with 16 rows per strip gives 7 strips, and the
        // last one has 4 rows.
        int stripCount = (height + rowsPerStrip - 1) / rowsPerStrip;
        byte[] block = null;
        // Stops at whichever is fewer, the strips needed or the offsets given. Strips that have no
        // offset keep their rows opaque black.
        for (int s = 0; s < stripCount && s < stripPos.Length; s++)
        {
            int top = s * rowsPerStrip;
            // The final strip may be shorter than rowsPerStrip. Its row count is what sizes the
            // block below.
            int rowsHere = Math.Min(rowsPerStrip, height - top);
            if (rowsHere <= 0)
                break;
            long needed = (long)rowBytes * rowsHere;
            if (needed <= 0 || needed > MaxStripBytes)
                return "JalnoNor could not open this TIFF image: it stores its pixels in one very large " +
                    "block, more than JalnoNor can unpack at once. Re-export it in strips or tiles, " +
                    "scale it down, or save it as a PNG.\n\nDetails: strip " + s + " needs " + needed +
                    " bytes, limit " + MaxStripBytes + ".";
            int blockLen = (int)needed;
            // The buffer is reused while strips have the same size; only the shorter final strip
            // forces a new allocation. Clearing it means a short decompression leaves zeros rather
            // than bytes from the previous strip.
            if (block == null || block.Length != blockLen)
                block = new byte[blockLen];
            else
                Array.Clear(block, 0, blockLen);

            int srcOffset = (int)stripPos[s];
            // With no byte count for this strip, the source runs to the end of the file.
            int srcCount = (stripLen != null && s < stripLen.Length) ? (int)stripLen[s] : r.Length - srcOffset;
            // A false result skips the strip silently, leaving its rows opaque black. This is not
            // treated as an error.
            if (Decompress(r, srcOffset, srcCount, block, blockLen, compression))
            {
                // The predictor is undone before EmitBlock, one row at a time, over this strip's
                // rows only.
                if (predictor == 2)
                    ApplyHorizontalPredictor(block, rowBytes, rowsHere, width, spp, bps, r.littleEndian);
                EmitBlock(block, rowBytes, 0, top, width, rowsHere, pixels, width, height, bps, spp,
                          photometric, palette, alphaIndex, premultiplied, r.littleEndian);
            }
        }
        // Null means success, even when some strips were skipped.
        return null;
    }

    // ---------------------------------------------------------------------------------------
    // Tiles - the layout high-resolution scans use; each tile decodes at the tile's own width
    // and is clipped to the image.
    static string DecodeTiles(TiffReader r, TiffDirectory ifd, Color32[] pixels,
                              int width, int height, int bps, int spp, int photometric,
                              Color32[] palette, int alphaIndex, bool premultiplied,
                              long compression, long predictor)
    {
        // Missing tile dimensions fall back to 0, which the check below refuses.
        int iw = ifd.IntValueOf(TiffDirectory.TagTileWidth, 0);
        int ih = ifd.IntValueOf(TiffDirectory.TagTileLength, 0);
        long[] offs = ifd.ValuesOf(TiffDirectory.TagTileOffsets);
        long[] cnts = ifd.ValuesOf(TiffDirectory.TagTileByteCounts);
        if (iw <= 0 || ih <= 0 || offs == null || offs.Length == 0)
            return Truncated("It is stored in tiles, but does not say where or how big they are.");

        // Tile rows are sized by the tile's own width, not the image's. For example, a 256-wide
        // 8-bit RGB tile has 768-byte rows.
        long rowBytesL = ((long)iw * spp * bps + 7) / 8;
        long tileBytesL = rowBytesL * ih;
        // Caps one tile's buffer below int.MaxValue / 2 bytes so the cast to int and later index
        // sums cannot overflow.
        if (rowBytesL <= 0 || tileBytesL <= 0 || tileBytesL > int.MaxValue / 2)
            return Truncated("Its tile size does not make sense.");
        int rowBytes = (int)rowBytesL;
        int tileBytes = (int)tileBytesL;

        // Ceiling division. For example, 1000 pixels with 256-wide tiles gives 4 tiles across; the
        // last covers columns 768-1023, and EmitBlock drops the 24 columns past 999.
        int tilesAcross = (width + iw - 1) / iw;
        int tilesDown = (height + ih - 1) / ih;
        // One buffer of a fixed tile size serves every tile, since all tiles share the same
        // dimensions.
        byte[] block = new byte[tileBytes];
        for (int ty = 0; ty < tilesDown; ty++)
        {
            for (int tx = 0; tx < tilesAcross; tx++)
            {
                // Tiles are numbered row by row, matching the order of the TileOffsets array.
                int t = ty * tilesAcross + tx;
                // Leaves only this tile row. Later rows compute even larger indices and stop at
                // once, so the tiles that have no offset stay black.
                if (t >= offs.Length)
                    break;
                Array.Clear(block, 0, tileBytes);
                int srcOffset = (int)offs[t];
                int srcCount = (cnts != null && t < cnts.Length) ? (int)cnts[t] : r.Length - srcOffset;
                if (Decompress(r, srcOffset, srcCount, block, tileBytes, compression))
                {
                    if (predictor == 2)
                        ApplyHorizontalPredictor(block, rowBytes, ih, iw, spp, bps, r.littleEndian);
                    // The block's origin in the image is (tx * iw, ty * ih). EmitBlock clips
                    // whatever falls past the right or bottom edge.
                    EmitBlock(block, rowBytes, tx * iw, ty * ih, iw, ih, pixels, width, height, bps, spp,
                              photometric, palette, alphaIndex, premultiplied, r.littleEndian);
                }
            }
        }
        return null;
    }

    // ---------------------------------------------------------------------------------------
    // Decompression - strip/tile entry, then the per-scheme decoders.

    /// <summary>Decompress one block. Returns false when the source is unreadable or the scheme is not one this decoder reads.</summary>
    static bool Decompress(TiffReader r, int srcOffset, int srcCount, byte[] block, int expected,
                           long compression)
    {
        // Zero or negative counts mean there is nothing to read. A 32-bit count above int.MaxValue
        // arrives here negative through the int cast.
        if (srcCount <= 0)
            return false;
        // When the declared range runs past the file, the count is cut to the bytes left after the
        // offset. A negative offset, or one at or after the end, fails.
        if (!r.CanReadAt(srcOffset, srcCount))
        {
            srcCount = r.Length - srcOffset;
            if (srcOffset < 0 || srcCount <= 0)
                return false;
        }
        // Copies at most the block size. A shorter source leaves the rest of the already-cleared
        // block at zero.
        if (compression == 1 || compression == 0)
        {
            int copy = Math.Min(srcCount, expected);
            Array.Copy(r.data, srcOffset, block, 0, copy);
            return true;
        }
        if (compression == 5)
        {
            // LZW and PackBits get the source range and the whole block as their destination, and
            // the block length limits their output.
            TiffLzw.Decode(r.data, srcOffset, srcCount, block);
            return true;
        }
        if (compression == 32773)
        {
            TiffPackBits.Decode(r.data, srcOffset, srcCount, block);
            return true;
        }
        // Both Deflate codes share one path. InflateInto accepts data with or without the zlib
        // wrapper.
        if (compression == 8 || compression == 32946)
        {
            InflateInto(r.data, srcOffset, srcCount, block);
            return true;
        }
        // Any scheme not listed above yields false, and the caller then leaves the block black.
        return false;
    }

    /// <summary>
    /// Inflates into dst and returns the number of bytes produced, or 0 when the stream cannot be
    /// read.
    /// </summary>
    static int InflateInto(byte[] src, int offset, int count, byte[] dst)
    {
        int p = offset, len = count;
        if (len >= 2)
        {
            int cmf = src[offset], flg = src[offset + 1];
            // A zlib header has compression method 8 in the low nibble of the first byte, and the
            // two bytes read as a big-endian number divide by 31. For example, 0x78 0x9C is 30876
            // = 31 x 996. DeflateStream expects raw deflate, so these two bytes are skipped.
            if ((cmf & 0x0F) == 8 && ((cmf << 8) | flg) % 31 == 0)
            {
                p += 2;
                len -= 2;
            }
        }
        if (len <= 0)
            return 0;
        try
        {
            // A read-only stream over just the slice, so DeflateStream never sees bytes past
            // count.
            using (MemoryStream ms = new MemoryStream(src, p, len, false))
            using (DeflateStream ds = new DeflateStream(ms, CompressionMode.Decompress))
            {
                int total = 0;
                // Read may return fewer bytes than asked. The loop continues until the block is
                // full or the stream ends.
                while (total < dst.Length)
                {
                    int got = ds.Read(dst, total, dst.Length - total);
                    if (got <= 0)
                        break;
                    total += got;
                }
                return total;
            }
        }
        catch (Exception)
        {
            // A corrupt stream lands here. Bytes already inflated into dst before the exception
            // stay there.
            return 0;
        }
    }

    /// <summary>
    /// Undo the TIFF horizontal differencing predictor: each sample is a running sum of the
    /// same sample `spp` places earlier. Applied per row, independently (each strip's
    /// rows restart it). 8-bit arithmetic is exact under the modular wrap; 16-bit works on
    /// words in the file's byte order.
    /// </summary>
    static void ApplyHorizontalPredictor(byte[] block, int rowBytes, int rows, int pixelsPerRow,
                                         int spp, int bps, bool littleEndian)
    {
        if (bps == 8)
        {
            // For 8-bit data a row's sample count equals its byte count. Starting at s = spp
            // leaves the first pixel as stored. For example, an RGB row 10,20,30,5,5,5 becomes
            // 10,20,30,15,25,35.
            int rowSamples = pixelsPerRow * spp;
            for (int row = 0; row < rows; row++)
            {
                int rowStart = row * rowBytes;
                // Stops at the first row that would run past the block rather than reading out of
                // range.
                if (rowStart + rowSamples > block.Length)
                    break;
                for (int s = spp; s < rowSamples; s++)
                    block[rowStart + s] = (byte)(block[rowStart + s] + block[rowStart + s - spp]);
            }
        }
        else if (bps == 16)
        {
            int rowSamples = pixelsPerRow * spp;
            for (int row = 0; row < rows; row++)
            {
                int rowStart = row * rowBytes;
                // A 16-bit row needs two bytes per sample, so the bound doubles.
                if (rowStart + rowSamples * 2 > block.Length)
                    break;
                for (int s = spp; s < rowSamples; s++)
                {
                    int prev = GetWord(block, rowStart + (s - spp) * 2, littleEndian);
                    int cur = GetWord(block, rowStart + s * 2, littleEndian);
                    // The mask wraps modulo 65536, so 0xFFFF + 2 gives 1. Words are written back
                    // in file order so Sample can still find the high byte.
                    SetWord(block, rowStart + s * 2, (cur + prev) & 0xFFFF, littleEndian);
                }
            }
        }
    }

    /// <summary>
    /// Reads a 16-bit word at p. For example, bytes 0x34 0x12 give 0x1234 when little-endian and
    /// 0x3412 when big-endian.
    /// </summary>
    static int GetWord(byte[] b, int p, bool littleEndian)
    {
        return littleEndian ? (b[p] | (b[p + 1] << 8)) : ((b[p] << 8) | b[p + 1]);
    }

    /// <summary>
    /// The inverse of GetWord. Only the low 16 bits of v are stored.
    /// </summary>
    static void SetWord(byte[] b, int p, int v, bool littleEndian)
    {
        if (littleEndian) { b[p] = (byte)v; b[p + 1] = (byte)(v >> 8); }
        else { b[p] = (byte)(v >> 8); b[p + 1] = (byte)v; }
    }

    // ---------------------------------------------------------------------------------------
    // Assembly - turn decoded pixel bits into output pixels for one block.

    static void EmitBlock(byte[] block, int rowBytes, int bx, int by, int bw, int bh,
                          Color32[] pixels, int width, int height, int bps, int spp, int photometric,
                          Color32[] palette, int alphaIndex, bool premultiplied, bool littleEndian)
    {
        // 16-bit samples arrive from Sample already reduced to their high byte, so they share
        // 8-bit's 255. 4-bit samples top out at 15, and 1-bit samples at 1.
        int maxValue = (bps == 8) ? 255 : (bps == 4 ? 15 : (bps == 1 ? 1 : 255));
        for (int lr = 0; lr < bh; lr++)
        {
            int row = by + lr;
            if (row < 0)
                continue;
            // Rows past the image bottom end the block. This happens for the bottom row of tiles.
            if (row >= height)
                break;
            int rowStart = lr * rowBytes;
            // A block too short for a whole row stops here rather than reading partial rows.
            if (rowStart + rowBytes > block.Length)
                break;
            int destRowStart = row * width;
            for (int lc = 0; lc < bw; lc++)
            {
                int col = bx + lc;
                if (col < 0)
                    continue;
                // Columns past the right edge are dropped, which clips the rightmost tiles.
                if (col >= width)
                    break;
                int rr, gg, bb, aa = 255;
                // A palette index bypasses Scale and is clamped into the table. A 4-bit index
                // always fits a 16-entry table.
                if (photometric == 3) // palette
                {
                    int sample0 = Sample(block, rowStart, lc, 0, spp, bps, littleEndian);
                    if (sample0 < 0) sample0 = 0;
                    if (sample0 >= palette.Length) sample0 = palette.Length - 1;
                    Color32 p = palette[sample0];
                    rr = p.r; gg = p.g; bb = p.b;
                }
                else if (photometric == 2) // RGB
                {
                    rr = Scale(Sample(block, rowStart, lc, 0, spp, bps, littleEndian), maxValue);
                    gg = Scale(Sample(block, rowStart, lc, 1, spp, bps, littleEndian), maxValue);
                    bb = Scale(Sample(block, rowStart, lc, 2, spp, bps, littleEndian), maxValue);
                }
                else // grayscale / bilevel
                {
                    // For example, a 1-bit WhiteIsZero sample 0 scales to 0 and inverts to 255,
                    // which is white.
                    int level = Scale(Sample(block, rowStart, lc, 0, spp, bps, littleEndian), maxValue);
                    if (photometric == 0)
                        level = 255 - level; // WhiteIsZero inverts
                    rr = gg = bb = level;
                }
                if (alphaIndex >= 0 && alphaIndex < spp)
                {
                    aa = Scale(Sample(block, rowStart, lc, alphaIndex, spp, bps, littleEndian), maxValue);
                    // At alpha 0 the colour is kept as stored, and at 255 it needs no change, so
                    // only partial alpha is divided.
                    if (premultiplied && aa > 0 && aa < 255)
                    {
                        rr = UnPremultiply(rr, aa);
                        gg = UnPremultiply(gg, aa);
                        bb = UnPremultiply(bb, aa);
                    }
                }
                // Every component is already within 0-255, from Scale, UnPremultiply or a palette
                // byte, so the byte casts do not wrap.
                pixels[destRowStart + col] = new Color32((byte)rr, (byte)gg, (byte)bb, (byte)aa);
            }
        }
    }

    /// <summary>
    /// Fetches sample s of column col from the row starting at rowStart. Any index outside the
    /// block yields 0 instead of throwing.
    /// </summary>
    static int Sample(byte[] block, int rowStart, int col, int s, int spp, int bps, bool littleEndian)
    {
        // This is the sample's position within the row, counted in samples. For example, col 3,
        // spp 3, s 1 gives 10.
        int bitBase = col * spp + s;
        if (bps == 8)
        {
            int i = rowStart + bitBase;
            return (i < 0 || i >= block.Length) ? 0 : block[i];
        }
        if (bps == 16)
        {
            int i = rowStart + bitBase * 2;
            if (i < 0 || i + 1 >= block.Length)
                return 0;
            // 16-bit samples are reduced to 8 bits by dropping the low byte, so 0xABCD yields 0xAB
            // in either byte order.
            return littleEndian ? block[i + 1] : block[i]; // the high byte
        }
        if (bps == 4)
        {
            // Two samples share a byte, with the even-numbered sample in the high nibble. For
            // example, bitBase 5 reads the low nibble of byte 2.
            int i = rowStart + (bitBase >> 1);
            if (i < 0 || i >= block.Length)
                return 0;
            return (bitBase & 1) != 0 ? (block[i] & 0x0F) : ((block[i] >> 4) & 0x0F);
        }
        // 1 bit - high bit first
        {
            // For example, bitBase 10 reads byte 1, shifted right by 7 - 2 = 5.
            int i = rowStart + (bitBase >> 3);
            if (i < 0 || i >= block.Length)
                return 0;
            return (block[i] >> (7 - (bitBase & 7))) & 1;
        }
    }

    /// <summary>
    /// Stretches a sample onto 0-255. For example, 4-bit 7 becomes 7 * 255 / 15 = 119, and 1-bit 1
    /// becomes 255. Values already on the 0-255 scale are only clamped.
    /// </summary>
    static int Scale(int value, int maxValue)
    {
        if (maxValue == 255)
            return value < 0 ? 0 : (value > 255 ? 255 : value);
        if (maxValue <= 0)
            return 0;
        int v = value * 255 / maxValue;
        return v < 0 ? 0 : (v > 255 ? 255 : v);
    }

    /// <summary>
    /// Undoes premultiplication with integer division. For example, 64 at alpha 128 gives 127. A
    /// channel larger than its alpha would exceed 255 and is clamped.
    /// </summary>
    static int UnPremultiply(int channel, int alpha)
    {
        int v = channel * 255 / alpha;
        return v > 255 ? 255 : v;
    }

    /// <summary>
    /// An image whose alpha channel is zero everywhere would open fully invisible; such a page
    /// is shown opaque instead.
    /// </summary>
    static void RescueAllZeroAlpha(Color32[] pixels)
    {
        // Returns at the first non-zero alpha. Blocks left undecoded keep alpha 255, so a single
        // one of them already prevents the rescue.
        for (int i = 0; i < pixels.Length; i++)
            if (pixels[i].a != 0)
                return;
        for (int i = 0; i < pixels.Length; i++)
            pixels[i].a = 255;
    }

    // ---------------------------------------------------------------------------------------
    // Palettes

    static Color32[] BuildPalette(TiffDirectory ifd, int bps)
    {
        // ColorMap lists every red, then every green, then every blue, with 2^bits entries in each
        // group.
        long[] map = ifd.ValuesOf(TiffDirectory.TagColorMap);
        if (map == null)
            return null;
        // For example, 4-bit gives 16 entries, which need 48 map values; 1-bit gives 2 entries.
        int entries = 1 << bps;
        if (map.Length < entries * 3)
            return null;
        // If every value fits in 0-255 the table is read as 8-bit values. Otherwise each value's
        // high byte is used, so 65535 gives 255 and 32768 gives 128.
        bool eightBit = true;
        for (int i = 0; i < entries * 3; i++)
            if (map[i] > 255)
            {
                eightBit = false;
                break;
            }
        Color32[] pal = new Color32[entries];
        for (int i = 0; i < entries; i++)
        {
            long r = map[i], g = map[entries + i], b = map[entries * 2 + i];
            byte br = (byte)(eightBit ? (r & 0xFF) : ((r >> 8) & 0xFF));
            byte bg = (byte)(eightBit ? (g & 0xFF) : ((g >> 8) & 0xFF));
            byte bb = (byte)(eightBit ? (b & 0xFF) : ((b >> 8) & 0xFF));
            pal[i] = new Color32(br, bg, bb, 255);
        }
        return pal;
    }

    // ---------------------------------------------------------------------------------------
    // Refusals - each one names the limitation and the way out. Numbers are included as Details text.

    static string PhotometricRefusal(int photometric)
    {
        switch (photometric)
        {
            case 5:
                return
                    "JalnoNor could not open this TIFF image: it stores its color as CMYK print inks, " +
                    "and JalnoNor paints in RGB. Re-export it without CMYK - as RGB or grayscale - or " +
                    "save it as a PNG.\n\nDetails: PhotometricInterpretation 5 (CMYK).";
            case 6:
                return
                    "JalnoNor could not open this TIFF image: it stores its color as YCbCr, the " +
                    "layout used when a JPEG is wrapped inside a TIFF, which JalnoNor does not convert " +
                    "yet. Re-export it as an RGB TIFF, or save it as a PNG or JPEG.\n\nDetails: " +
                    "PhotometricInterpretation 6 (YCbCr).";
            case 4:
                return
                    "JalnoNor could not open this TIFF image: it is a transparency mask rather than a " +
                    "picture, so there is nothing to paint on. Open the image it belongs to instead, or " +
                    "re-export it as a grayscale TIFF or a PNG.\n\nDetails: PhotometricInterpretation 4 (transparency mask).";
            case 8:
            case 9:
            case 10:
                return
                    "JalnoNor could not open this TIFF image: it stores its color in a CIE Lab color " +
                    "space, and JalnoNor paints in RGB. Convert it to RGB on export, or save it as a " +
                    "PNG.\n\nDetails: PhotometricInterpretation " + photometric + " (CIE Lab).";
            case 32803:
            case 34892:
                return
                    "JalnoNor could not open this TIFF image: it holds unprocessed camera sensor data " +
                    "rather than a finished picture. Develop it in your photo software first and export " +
                    "it as a PNG or JPEG.\n\nDetails: PhotometricInterpretation " + photometric + " (raw sensor data).";
            default:
                return
                    "JalnoNor could not open this TIFF image: its colors are stored in a way JalnoNor " +
                    "does not read yet. Re-export it as an RGB or grayscale TIFF, or save it as a " +
                    "PNG.\n\nDetails: PhotometricInterpretation " + photometric + ".";
        }
    }

    /// <summary>
    /// Groups refused compression codes into a family name for the message. The numeric code always
    /// goes into Details.
    /// </summary>
    static string CompressionRefusal(long compression)
    {
        string what;
        switch (compression)
        {
            case 2: case 32771: case 3: case 4: what = "fax compression"; break;
            case 6: case 7: what = "JPEG compression inside the TIFF"; break;
            case 34712: what = "JPEG 2000 compression"; break;
            case 34925: what = "LZMA compression"; break;
            case 50000: case 50001: what = "Zstandard or WebP compression"; break;
            case 32809: case 32895: case 32896: case 32897: case 32898:
                what = "an old proprietary compression"; break;
            default: what = "a compression JalnoNor does not read yet"; break;
        }
        return
            "JalnoNor could not open this TIFF image: it uses " + what + ", and JalnoNor reads " +
            "uncompressed, LZW, PackBits and Deflate TIFFs. Re-export it with LZW or no compression, " +
            "or save it as a PNG.\n\nDetails: Compression " +
            compression + ".";
    }

    /// <summary>The shared beginning of every "the bytes are broken" refusal.</summary>
    static string Truncated(string detail)
    {
        return
            "JalnoNor could not read this TIFF image - it looks incomplete or damaged. If it came " +
            "from a download or a copy that was interrupted, try getting it again; otherwise re-save it " +
            "as a PNG from the program that made it.\n\nDetails: " + detail;
    }

    /// <summary>
    /// Formats up to count bytes as space-separated hex. It stops early at the end of data, so it
    /// is fine on short input.
    /// </summary>
    static string Hex(byte[] data, int offset, int count)
    {
        StringBuilder sb = new StringBuilder();
        for (int i = 0; i < count && offset + i < data.Length; i++)
        {
            if (i > 0) sb.Append(' ');
            sb.Append(data[offset + i].ToString("X2"));
        }
        return sb.ToString();
    }

    /// <summary>
    /// Joins values with '/', as in "8/8/16", for the mixed-depth refusal.
    /// </summary>
    static string Join(long[] values)
    {
        StringBuilder sb = new StringBuilder();
        for (int i = 0; i < values.Length; i++)
        {
            if (i > 0) sb.Append('/');
            sb.Append(values[i]);
        }
        return sb.ToString();
    }
}

/// <summary>
/// One TIFF Image File Directory: the tag table a page's layout lives in. Decoded lazily - a
/// directory is just its entries until something asks for a value.
/// </summary>
public class TiffDirectory
{
    /// <summary>
    /// One 12-byte directory record. Its value is decoded only when ValuesOf asks for it.
    /// </summary>
    public class Entry
    {
        public int tag;
        public int type;
        public int count;
        public int valueFieldOffset; // absolute offset of the 4-byte value/offset field
    }

    /// <summary>
    /// The offset of the following directory, as read from the table.
    /// </summary>
    public int nextIfdOffset;

    /// <summary>Whether the directory parsed in full - false means its entry table ran past the end of the file.</summary>
    public bool valid;

    public const int TagImageWidth = 256;
    public const int TagImageLength = 257;
    public const int TagBitsPerSample = 258;
    public const int TagCompression = 259;
    public const int TagPhotometric = 262;
    public const int TagFillOrder = 266;
    public const int TagStripOffsets = 273;
    public const int TagOrientation = 274;
    public const int TagSamplesPerPixel = 277;
    public const int TagRowsPerStrip = 278;
    public const int TagStripByteCounts = 279;
    public const int TagPlanarConfiguration = 284;
    public const int TagPredictor = 317;
    public const int TagColorMap = 320;
    public const int TagTileWidth = 322;
    public const int TagTileLength = 323;
    public const int TagTileOffsets = 324;
    public const int TagTileByteCounts = 325;
    public const int TagExtraSamples = 338;
    public const int TagSampleFormat = 339;

    /// <summary>
    /// Kept so that ValuesOf can read values lazily from the same bytes Parse walked.
    /// </summary>
    TiffReader reader;

    /// <summary>
    /// Keyed by tag number. Holds only the first entry per tag and only entries whose count passed
    /// the sign check.
    /// </summary>
    public Dictionary<int, Entry> entries = new Dictionary<int, Entry>();

    /// <summary>
    /// The layout is a 2-byte entry count, then 12 bytes per entry, then a 4-byte next offset. For
    /// example, 10 entries span 2 + 120 + 4 = 126 bytes, and the whole span is checked before any
    /// entry is read.
    /// </summary>
    public static TiffDirectory Parse(TiffReader r, int offset)
    {
        TiffDirectory ifd = new TiffDirectory();
        ifd.reader = r;
        ifd.valid = false;
        if (r == null || !r.CanReadAt(offset, 2))
            return ifd;
        // n is at most 65535, so n * 12 cannot overflow an int.
        int n = r.UInt16At(offset);
        if (!r.CanReadAt(offset, 2 + n * 12 + 4))
            return ifd; // entry table runs past the file
        for (int i = 0; i < n; i++)
        {
            int eo = offset + 2 + i * 12;
            Entry e = new Entry();
            e.tag = r.UInt16At(eo);
            e.type = r.UInt16At(eo + 2);
            // Counts above int.MaxValue turn negative through this cast and are then rejected by
            // the count check below.
            e.count = (int)r.UInt32At(eo + 4);
            e.valueFieldOffset = eo + 8;
            // First occurrence wins on duplicate tags (legal TIFF writers never duplicate; a
            // corrupt file might) - deterministic either way.
            if (e.count >= 0 && !ifd.entries.ContainsKey(e.tag))
                ifd.entries[e.tag] = e;
        }
        ifd.nextIfdOffset = (int)r.UInt32At(offset + 2 + n * 12);
        // The reader's overran flag also counts, so any read in this table that ran out of range
        // marks the directory invalid.
        ifd.valid = !r.overran;
        return ifd;
    }

    public bool Has(int tag)
    {
        return entries.ContainsKey(tag);
    }

    /// <summary>
    /// Byte size of each of the twelve TIFF field types. Unknown types give 0, which ValuesOf
    /// treats as having no value.
    /// </summary>
    public static int SizeOfType(int type)
    {
        switch (type)
        {
            case 1: return 1;   // BYTE
            case 2: return 1;   // ASCII
            case 3: return 2;   // SHORT
            case 4: return 4;   // LONG
            case 5: return 8;   // RATIONAL
            case 6: return 1;   // SBYTE
            case 7: return 1;   // UNDEFINED
            case 8: return 2;   // SSHORT
            case 9: return 4;   // SLONG
            case 10: return 8;  // SRATIONAL
            case 11: return 4;  // FLOAT
            case 12: return 8;  // DOUBLE
            default: return 0;
        }
    }

    /// <summary>
    /// Values totalling four bytes or fewer sit inline in the value field; larger ones live at the
    /// offset stored there. For example, two SHORTs (4 bytes) are inline, while three SHORTs (6
    /// bytes) are at an offset.
    /// </summary>
    public long[] ValuesOf(int tag)
    {
        Entry e;
        if (!entries.TryGetValue(tag, out e))
            return null;
        int sz = SizeOfType(e.type);
        if (sz == 0 || e.count <= 0)
            return null;
        long total = (long)sz * e.count;
        int dataOffset;
        if (total <= 4)
            dataOffset = e.valueFieldOffset;
        else
        {
            dataOffset = (int)reader.UInt32At(e.valueFieldOffset);
            // The whole range is checked before anything is read. An out-of-range array returns
            // null, exactly like a missing tag.
            if (!reader.CanReadAt(dataOffset, (int)Math.Min(total, int.MaxValue)))
                return null;
        }
        long[] result = new long[e.count];
        for (int i = 0; i < e.count; i++)
        {
            int p = dataOffset + i * sz;
            switch (e.type)
            {
                case 1: case 2: case 7: result[i] = reader.UInt8At(p); break;
                // The signed types are sign-extended through the casts. For example, SBYTE 0xFF
                // yields -1.
                case 6: result[i] = unchecked((sbyte)reader.UInt8At(p)); break;
                case 3: result[i] = reader.UInt16At(p); break;
                case 8: result[i] = unchecked((short)reader.UInt16At(p)); break;
                case 4: result[i] = reader.UInt32At(p); break;
                case 9: result[i] = unchecked((int)reader.UInt32At(p)); break;
                case 5: case 10:
                {
                    long numerator = reader.UInt32At(p);
                    long denominator = reader.UInt32At(p + 4);
                    // Rationals collapse to their truncated integer quotient, so 300/1 gives 300
                    // and 7/2 gives 3. A zero denominator gives 0.
                    result[i] = denominator != 0 ? numerator / denominator : 0;
                    break;
                }
                // FLOAT and DOUBLE have sizes but no case here, so their values come out as 0.
                default: result[i] = 0; break;
            }
        }
        return result;
    }

    /// <summary>
    /// Returns the first value. The fallback is used both when the tag is absent and when its
    /// values cannot be read.
    /// </summary>
    public long ValueOf(int tag, long fallback)
    {
        long[] v = ValuesOf(tag);
        return (v != null && v.Length > 0) ? v[0] : fallback;
    }

    /// <summary>
    /// Clamps into int range. For example, a LONG width of 4,000,000,000 becomes int.MaxValue,
    /// which the pixel limit then refuses.
    /// </summary>
    public int IntValueOf(int tag, int fallback)
    {
        long v = ValueOf(tag, fallback);
        if (v < int.MinValue) return int.MinValue;
        if (v > int.MaxValue) return int.MaxValue;
        return (int)v;
    }
}
