using System;

namespace JalnoNor.PBR.Photo {
  // Normal map from height via a Sobel gradient.
  public static class PhotoNormal {
    // Height → 3D normal from the 3x3 Sobel gradient. Returns RGBA storage:
    // 0.5 + 0.5·N in [0,1]. Neighbours are read through the height map's Sample.
    public static PhotoImageRGBA GenerateNormal(PhotoImageGray height, PhotoNormalParams p) {
      float strength = p != null ? p.strength : 2f;
      bool flipY = p != null && p.flipY;
      bool flipX = p != null && p.flipX;
      var outp = new PhotoImageRGBA(height.w, height.h);
      for (int y = 0; y < height.h; y++) {
        for (int x = 0; x < height.w; x++) {
          // Edge handling is whatever Sample does for out-of-range coordinates, for example
          // wrapping.
          float nw = height.Sample(x - 1, y - 1), n = height.Sample(x, y - 1), ne = height.Sample(x + 1, y - 1);
          float w = height.Sample(x - 1, y), e = height.Sample(x + 1, y);
          float sw = height.Sample(x - 1, y + 1), s = height.Sample(x, y + 1), se = height.Sample(x + 1, y + 1);
          // Sobel weights sum to 4 per side, so a unit height step across the kernel gives gx = 4
          // before strength is applied.
          double gx = (ne + 2d * e + se) - (nw + 2d * w + sw);
          double gy = (sw + 2d * s + se) - (nw + 2d * n + ne);
          // X is negated so height rising to the right tilts the normal left. Y keeps its sign
          // because rows run downward.
          double nx = -gx * strength, ny = gy * strength, nz = 1;
          double len = Math.Sqrt(nx * nx + ny * ny + nz * nz);
          // nz starts at 1, so len is at least 1 and division by zero cannot occur.
          nx /= len; ny /= len; nz /= len;
          if (flipX) nx = -nx;
          if (flipY) ny = -ny;
          int i = (y * height.w + x) * 4;
          outp.data[i]     = (float)(nx * 0.5 + 0.5);
          outp.data[i + 1] = (float)(ny * 0.5 + 0.5);
          outp.data[i + 2] = (float)(nz * 0.5 + 0.5);
          // Alpha is always opaque.
          outp.data[i + 3] = 1f;
        }
      }
      return outp.Inherit(height);
    }
  }

  // Normal-map parameters: scalar strength plus optional Y/X flips.
  public class PhotoNormalParams {
    public float strength = 2f;
    public bool flipY = false;
    public bool flipX = false;
    public PhotoNormalParams Clone() {
      return new PhotoNormalParams { strength = strength, flipY = flipY, flipX = flipX };
    }
  }
}
