using System;

namespace JalnoNor.PBR.Photo
{
    /// <summary>
    /// What every pipeline image shares: its size and whether it tiles. Pixel rows run top-down.
    /// </summary>
    public abstract class PhotoImage
    {
        public int w, h;
        /// <summary>True when the image tiles, so edge reads wrap to the opposite side instead of
        /// repeating the border pixel.</summary>
        public bool wrap;

        /// <summary>Column or row index for a read at i along an axis of length n: wrapped when the
        /// image tiles, clamped to the border otherwise.</summary>
        public int Index(int i, int n)
        {
            if (wrap) return ((i % n) + n) % n;
            return i < 0 ? 0 : (i >= n ? n - 1 : i);
        }
    }

    /// <summary>
    /// Four float channels per pixel (R, G, B, A), each 0-1, in data[(y * w + x) * 4 + c].
    /// </summary>
    public class PhotoImageRGBA : PhotoImage
    {
        public float[] data;

        public PhotoImageRGBA(int w, int h)
        {
            this.w = w;
            this.h = h;
            data = new float[w * h * 4];
        }

        public PhotoImageRGBA Clone()
        {
            var c = new PhotoImageRGBA(w, h) { wrap = wrap };
            Array.Copy(data, c.data, data.Length);
            return c;
        }

        /// <summary>Takes over the tiling flag of the image this one was made from; returns this so
        /// it chains onto a return.</summary>
        public PhotoImageRGBA Inherit(PhotoImage from)
        {
            if (from != null) wrap = from.wrap;
            return this;
        }
    }

    /// <summary>
    /// One float channel per pixel in data[y * w + x].
    /// </summary>
    public class PhotoImageGray : PhotoImage
    {
        public float[] data;

        public PhotoImageGray(int w, int h)
        {
            this.w = w;
            this.h = h;
            data = new float[w * h];
        }

        public PhotoImageGray Inherit(PhotoImage from)
        {
            if (from != null) wrap = from.wrap;
            return this;
        }

        /// <summary>The value at (x, y); coordinates outside the image wrap or clamp as Index
        /// says.</summary>
        public float Sample(int x, int y)
        {
            return data[Index(y, h) * w + Index(x, w)];
        }
    }

    /// <summary>A gradient field: gx = dH/dx and gy = dH/dy per pixel.</summary>
    public class PhotoGradientField
    {
        public PhotoImageGray gx, gy;

        public PhotoGradientField(PhotoImageGray gx, PhotoImageGray gy)
        {
            this.gx = gx;
            this.gy = gy;
        }
    }

    /// <summary>Mean colour of an image's outer ring, in the image's 0-1 channel units.</summary>
    public class PhotoBorderColor
    {
        public float r, g, b;

        public PhotoBorderColor(float r, float g, float b)
        {
            this.r = r;
            this.g = g;
            this.b = b;
        }
    }

    /// <summary>
    /// Every map one pipeline run produces, with the parameters and prepared source it ran on.
    /// subjectMatte is null when matting is off or found no subject.
    /// </summary>
    public class PhotoMapSet
    {
        public PhotoParams parameters;
        public PhotoImageRGBA source;
        public PhotoImageGray subjectMatte;
        public PhotoImageGray height;
        public PhotoImageGray curvature;
        public PhotoImageGray ao;
        public PhotoImageRGBA normal;
        public PhotoImageRGBA albedo;
        public PhotoImageGray roughness;
        public PhotoImageGray metallic;
        public PhotoImageGray alpha;
    }
}
