using System;

namespace JalnoNor.PBR.Photo
{
    // Toksvig's technique: raise roughness where the normal map varies strongly over a footprint of
    // texels, so that shading with a filtered normal keeps the scattering of the lost detail.
    public static class PhotoToksvig
    {
        public static PhotoImageGray ApplyToksvig(PhotoImageGray roughness, PhotoImageRGBA normal, PhotoToksvigParams p)
        {
            // A null settings object falls back to the same defaults as the field initializers in
            // PhotoToksvigParams.
            int footprint = p != null ? p.footprint : 2;
            float amount = p != null ? p.amount : 1.0f;
            float pow = p != null ? p.power : 2.0f;
            // When disabled, the input image itself is returned rather than a copy, so callers may
            // get back the same instance.
            if (amount <= 0f || footprint < 1) return roughness;

            // Unpack the normal map from [0..1] into xyz components in [-1..1].
            PhotoImageGray nx = new PhotoImageGray(normal.w, normal.h), ny = new PhotoImageGray(normal.w, normal.h), nz = new PhotoImageGray(normal.w, normal.h);
            nx.Inherit(normal);
            ny.Inherit(normal);
            nz.Inherit(normal);
            // Normal data is read as four floats per pixel (RGBA), and only the first three
            // channels are used.
            for (int i = 0; i < nx.data.Length; i++)
            {
                nx.data[i] = normal.data[i * 4] * 2f - 1f;
                ny.data[i] = normal.data[i * 4 + 1] * 2f - 1f;
                nz.data[i] = normal.data[i * 4 + 2] * 2f - 1f;
            }
            // Blur each component over the footprint; the length of the averaged vector is the
            // mean normal length used below.
            PhotoImageGray bx = PhotoImageOps.BlurGray(nx, footprint, 2);
            PhotoImageGray by = PhotoImageOps.BlurGray(ny, footprint, 2);
            PhotoImageGray bz = PhotoImageOps.BlurGray(nz, footprint, 2);

            PhotoImageGray o = new PhotoImageGray(roughness.w, roughness.h);
            o.Inherit(roughness);
            // The blurred normals are indexed with the roughness pixel index, so both maps must
            // have the same size.
            for (int i = 0; i < o.data.Length; i++)
            {
                double xv = bx.data[i], yv = by.data[i], zv = bz.data[i], R = xv * xv + yv * yv + zv * zv;
                if (R > 1.0) R = 1.0; // a mean-normal length > 1 is not possible, only rounding noise
                double len = Math.Sqrt(R);
                // Example with pow=2 and len=0.8: 0.8/(0.8+0.4)=0.667. The floor avoids division
                // by zero when len and pow are both 0.
                double twop = len / Math.Max(1e-4, len + pow * (1.0 - len));
                // Target roughness: 1 at len=0, the original roughness at len=1. Blend toward it by
                // *amount*.
                double raw = 1.0 - roughness.data[i];
                // With roughness 0.3 and twop 0.667: 1-0.7*0.667≈0.533.
                double scattered = 1.0 - raw * twop;
                double blended = roughness.data[i] * (1.0 - amount) + scattered * amount;
                // An amount above 1 extrapolates past the target, so the result is clamped to
                // [0,1].
                if (blended > 1.0) blended = 1.0; if (blended < 0.0) blended = 0.0;
                o.data[i] = (float)blended;
            }
            return o;
        }
    }

    // Toksvig settings. *footprint* is the blur radius (px) on the normal map, *amount* the blend
    // coefficient toward the adjusted roughness, *power* the exponent weighting the mean normal length.
    public class PhotoToksvigParams
    {
        public int footprint = 2;
        public float amount = 1.0f, power = 2.0f;
        public PhotoToksvigParams Clone()
        {
            return new PhotoToksvigParams { footprint = footprint, amount = amount, power = power };
        }

    }
}
