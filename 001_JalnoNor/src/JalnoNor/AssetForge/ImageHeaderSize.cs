namespace JalnoNor.AssetForge
{
    /// <summary>
    /// Reads an image's pixel size from the start of its file (PNG, JPEG, BMP, GIF) without
    /// decoding it, so size limits can be checked before anything is allocated.
    /// </summary>
    public static class ImageHeaderSize
    {
        /// <summary>False when the bytes are no known format or the header is cut short.</summary>
        public static bool TryReadFromBytes(byte[] b, out int width, out int height)
        {
            width = 0;
            height = 0;
            if (b == null || b.Length < 10) return false;
            if (b.Length >= 24 && b[0] == 0x89 && b[1] == (byte)'P' && b[2] == (byte)'N' && b[3] == (byte)'G')
            {
                // IHDR is always first: width and height big-endian at bytes 16 and 20.
                width = Be32(b, 16);
                height = Be32(b, 20);
            }
            else if (b[0] == 0xFF && b[1] == 0xD8)
            {
                if (!ReadJpeg(b, out width, out height)) return false;
            }
            else if (b.Length >= 26 && b[0] == (byte)'B' && b[1] == (byte)'M')
            {
                width = b[18] | b[19] << 8 | b[20] << 16 | b[21] << 24;
                height = b[22] | b[23] << 8 | b[24] << 16 | b[25] << 24;
                // A negative height marks a top-down bitmap.
                if (height < 0) height = -height;
            }
            else if (b[0] == (byte)'G' && b[1] == (byte)'I' && b[2] == (byte)'F')
            {
                width = b[6] | b[7] << 8;
                height = b[8] | b[9] << 8;
            }
            return width > 0 && height > 0;
        }

        private static int Be32(byte[] b, int i) => b[i] << 24 | b[i + 1] << 16 | b[i + 2] << 8 | b[i + 3];

        // Walks the marker segments to the first start-of-frame (SOF0..SOF15 but DHT, JPG, DAC).
        private static bool ReadJpeg(byte[] b, out int width, out int height)
        {
            width = 0;
            height = 0;
            int i = 2;
            while (i + 3 < b.Length)
            {
                if (b[i] != 0xFF) return false;
                byte marker = b[i + 1];
                if (marker == 0xFF) { i++; continue; }
                if (marker == 0xD8 || marker == 0x01 || (marker >= 0xD0 && marker <= 0xD7)) { i += 2; continue; }
                int len = b[i + 2] << 8 | b[i + 3];
                if (marker >= 0xC0 && marker <= 0xCF && marker != 0xC4 && marker != 0xC8 && marker != 0xCC)
                {
                    if (i + 8 >= b.Length) return false;
                    height = b[i + 5] << 8 | b[i + 6];
                    width = b[i + 7] << 8 | b[i + 8];
                    return true;
                }
                if (len < 2) return false;
                i += 2 + len;
            }
            return false;
        }
    }
}
