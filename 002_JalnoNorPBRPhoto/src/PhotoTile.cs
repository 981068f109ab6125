using System;

namespace JalnoNor.PBR.Photo
{
    /// <summary>
    /// Output tiling: repeats each map tilesU x tilesV times within its own pixel size. Each
    /// map is first shrunk by area averaging to one tile's size, then that tile is repeated
    /// across the full output.
    /// </summary>
    public static class PhotoTile
    {
        public const int MinTiles = 1;
        public const int MaxTiles = 32;

        /// <summary>True when neither axis repeats, so tiling leaves the maps unchanged.</summary>
        public static bool IsIdentity(int tilesU, int tilesV)
        {
            // Counts of 0 or below also count as identity, matching the clamp to MinTiles.
            return tilesU <= 1 && tilesV <= 1;
        }

        public static int ClampTiles(int tiles)
        {
            if (tiles < MinTiles) return MinTiles;
            if (tiles > MaxTiles) return MaxTiles;
            return tiles;
        }

        /// <summary>
        /// Tile every map of the set. Tile counts are clamped to [MinTiles, MaxTiles]; the
        /// identity case returns the set unchanged.
        /// </summary>
        public static PhotoMapSet Apply(PhotoMapSet maps, int tilesU, int tilesV)
        {
            if (maps == null) return null;
            tilesU = ClampTiles(tilesU);
            tilesV = ClampTiles(tilesV);
            // The identity case returns the same map set instance, not a copy.
            if (IsIdentity(tilesU, tilesV)) return maps;
            return new PhotoMapSet
            {
                parameters = maps.parameters,
                albedo = TileRGBA(maps.albedo, tilesU, tilesV),
                normal = TileRGBA(maps.normal, tilesU, tilesV),
                metallic = TileGray(maps.metallic, tilesU, tilesV),
                roughness = TileGray(maps.roughness, tilesU, tilesV),
                ao = TileGray(maps.ao, tilesU, tilesV),
                height = TileGray(maps.height, tilesU, tilesV),
                subjectMatte = TileGray(maps.subjectMatte, tilesU, tilesV),
            };
        }

        public static PhotoImageGray TileGray(PhotoImageGray src, int tilesU, int tilesV)
        {
            if (src == null) return null;
            var outImg = new PhotoImageGray(src.w, src.h);
            if (IsIdentity(tilesU, tilesV))
            {
                Array.Copy(src.data, outImg.data, src.data.Length);
                return outImg.Inherit(src);
            }
            Tile(src.data, outImg.data, src.w, src.h, 1, tilesU, tilesV);
            return outImg.Inherit(src);
        }

        public static PhotoImageRGBA TileRGBA(PhotoImageRGBA src, int tilesU, int tilesV)
        {
            if (src == null) return null;
            var outImg = new PhotoImageRGBA(src.w, src.h);
            if (IsIdentity(tilesU, tilesV))
            {
                Array.Copy(src.data, outImg.data, src.data.Length);
                return outImg.Inherit(src);
            }
            Tile(src.data, outImg.data, src.w, src.h, 4, tilesU, tilesV);
            return outImg.Inherit(src);
        }

        static void Tile(float[] src, float[] dst, int w, int h, int ch, int tilesU, int tilesV)
        {
            // For example w = 1000 with 3 tiles gives tw = 333, so the pattern repeats three times
            // and one extra column wraps to the start of the tile.
            int tw = TileEdge(w, tilesU);
            int th = TileEdge(h, tilesV);
            var shrunk = new float[tw * th * ch];
            AreaShrink(src, shrunk, w, h, tw, th, ch);
            for (int y = 0; y < h; y++)
            {
                int sy = y % th;   // never exceeds the shrunk height: th <= h
                int srcRow = sy * tw * ch;
                int dstRow = y * (w * ch);
                for (int x = 0; x < w; x++)
                {
                    int sx = x % tw;
                    int s = srcRow + sx * ch, d = dstRow + x * ch;
                    for (int c = 0; c < ch; c++) dst[d + c] = shrunk[s + c];
                }
            }
        }

        /// <summary>Shrunk-tile pixel count per axis: edge / tiles rounded, clamped to
        /// [1, edge].</summary>
        static int TileEdge(int edge, int tiles)
        {
            int t = (int)Math.Round((double)edge / tiles);
            if (t < 1) t = 1;
            if (t > edge) t = edge;
            return t;
        }

        /// <summary>Area-average each source pixel into its output cell
        /// (outCol = floor(x * tw / w)), so every source pixel contributes exactly once and
        /// contributions never cross a cell boundary. Cells that receive no pixel are zero.</summary>
        static void AreaShrink(float[] src, float[] dst, int w, int h, int tw, int th, int ch)
        {
            var sum = new double[tw * th * ch];
            var count = new int[tw * th];
            for (int y = 0; y < h; y++)
            {
                // Long math keeps y * th from overflowing on large images.
                int oy = (int)((long)y * th / h);
                if (oy >= th) oy = th - 1;
                for (int x = 0; x < w; x++)
                {
                    int ox = (int)((long)x * tw / w);
                    if (ox >= tw) ox = tw - 1;
                    int s = (y * w + x) * ch;
                    int cell = oy * tw + ox;
                    int dcell = cell * ch;
                    for (int c = 0; c < ch; c++) sum[dcell + c] += src[s + c];
                    count[cell]++;
                }
            }
            for (int cell = 0; cell < count.Length; cell++)
            {
                int n = count[cell];
                int d = cell * ch;
                if (n == 0) { for (int c = 0; c < ch; c++) dst[d + c] = 0f; continue; }
                for (int c = 0; c < ch; c++) dst[d + c] = (float)(sum[d + c] / n);
            }
        }
    }
}
