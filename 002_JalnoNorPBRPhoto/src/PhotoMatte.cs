/*
 * Builds an optional subject mask for a photo shot on a plain backdrop. SubjectMatte averages the
 * one-pixel border ring with SampleBorder and marks pixels near that colour. FloodFromBorder keeps
 * only marked pixels reachable from the edge, and everything else counts as subject.
 * LargestComponent then keeps the biggest 4-connected subject blob. A chain of ratio and colour
 * checks returns null instead of a mask when the split looks unreliable. NormalizeMasked is a
 * separate helper that picks percentile stretch points from the pixels such a mask covers.
 */
using System;
using System.Collections.Generic;

namespace JalnoNor.PBR.Photo {
  // Optional subject matte: marks near-border-coloured pixels as background and returns the
  // subject mask.
  public static class PhotoMatte {
    // If params request automatic matting and the border colour is distinctive,
    // returns a [0,1] subject (mask), else null.
    public static PhotoImageGray SubjectMatte(PhotoImageRGBA source, PhotoMatteParams p) {
      // A null params object or a null mode falls back to off, so p is known to be non-null once
      // the auto branch is reached.
      string mode = p != null && p.mode != null ? p.mode : PhotoMatteParams.ModeOff;
      if (mode == PhotoMatteParams.ModeOff) return null;
      if (mode != PhotoMatteParams.ModeAuto) throw new ArgumentException("Unknown matte mode: " + mode);

      float tolerance = p.tolerance;
      int feather = p.feather;

      int w = source.w, h = source.h;
      PhotoBorderColor bc = SampleBorder(source);

      // Marks pixels whose Euclidean RGB distance to the border mean is at most tolerance, in the
      // same units as the pixel data; alpha is ignored.
      byte[] bgRaw = new byte[w * h];
      int bgRawCount = 0;
      for (int i = 0; i < w * h; i++) {
        double dr = source.data[i * 4] - bc.r;
        double dg = source.data[i * 4 + 1] - bc.g;
        double db = source.data[i * 4 + 2] - bc.b;
        if (Math.Sqrt(dr * dr + dg * dg + db * db) <= tolerance) {
          bgRaw[i] = 1;
          bgRawCount++;
        }
      }

      // Rejects a backdrop that is barely present or fills nearly the whole frame: a 1000x1000
      // image needs between 40,000 and 930,000 near-border pixels.
      double bgFrac = (double)bgRawCount / (w * h);
      if (bgFrac < 0.04 || bgFrac > 0.93) return null;

      // Only backdrop-coloured pixels connected to the edge count as background, so enclosed
      // pixels that happen to match the backdrop stay in the subject.
      byte[] bgConnected = FloodFromBorder(bgRaw, w, h);
      int bgConnectedCount = 0;
      for (int i = 0; i < bgConnected.Length; i++) bgConnectedCount += bgConnected[i];
      if ((double)bgConnectedCount / (w * h) < 0.03) return null;

      byte[] subjectMask = new byte[w * h];
      int subjectCount = 0;
      for (int i = 0; i < subjectMask.Length; i++) {
        if (bgConnected[i] == 0) {
          subjectMask[i] = 1;
          subjectCount++;
        }
      }
      if (subjectCount == 0) return null;

      byte[] subjectComponent;
      int componentCount;
      // Dropping smaller blobs removes stray specks. If the kept blob holds under 60% of subject
      // pixels, no mask is returned: 550,000 subject pixels with a 500,000-pixel blob gives about
      // 0.91 and passes.
      LargestComponent(subjectMask, w, h, out subjectComponent, out componentCount);
      if (subjectCount != 0 && componentCount / (double)subjectCount < 0.6) return null;

      // The blob must also cover 2% of the frame, and the colour gate after this requires subject
      // and background means to differ by at least 3 x tolerance, which is 0.54 at the default
      // 0.18.
      if ((double)componentCount / (w * h) < 0.02) return null;

      // Review gate: if subject wasn't colour-distinct from background, reject.
      if (MeanColourSeparation(source, subjectComponent, bgConnected) < tolerance * 3d) return null;

      var gray = new PhotoImageGray(w, h);
      for (int i = 0; i < gray.data.Length; i++) gray.data[i] = subjectComponent[i];
      // With feather above zero, the hard 0/1 edge goes through PhotoGuided.GuidedFilter and is
      // clamped so the mask stays within [0,1]; otherwise the binary mask is returned.
      if (feather > 0) {
        gray = PhotoGuided.GuidedFilter(gray, feather, 0.02f);
        for (int i = 0; i < gray.data.Length; i++) gray.data[i] = PhotoImageOps.Clamp01(gray.data[i]);
      }
      gray.wrap = false;
      return gray;
    }

    /// <summary>
    /// Compares the mean colour of subject pixels with the mean colour of background pixels; pixels
    /// in neither mask are skipped. It returns 0 when either set is empty, which fails the caller's
    /// gate for any positive tolerance.
    /// </summary>
    private static double MeanColourSeparation(PhotoImageRGBA source, byte[] subjectMask, byte[] backgroundMask) {
      double sumR = 0, sumG = 0, sumB = 0;
      double bgSumR = 0, bgSumG = 0, bgSumB = 0;
      int n = 0, bgN = 0;
      for (int i = 0; i < subjectMask.Length; i++) {
        float r = source.data[i * 4], g = source.data[i * 4 + 1], b = source.data[i * 4 + 2];
        if (subjectMask[i] != 0) { sumR += r; sumG += g; sumB += b; n++; }
        else if (backgroundMask[i] != 0) { bgSumR += r; bgSumG += g; bgSumB += b; bgN++; }
      }
      if (n == 0 || bgN == 0) return 0;
      double dr = sumR / n - bgSumR / bgN;
      double dg = sumG / n - bgSumG / bgN;
      double db = sumB / n - bgSumB / bgN;
      return Math.Sqrt(dr * dr + dg * dg + db * db);
    }

    // Mean RGB of the 1-px border ring.
    public static PhotoBorderColor SampleBorder(PhotoImageRGBA source) {
      int w = source.w, h = source.h;
      double r = 0, g = 0, b = 0;
      int n = 0;
      // Full top and bottom rows plus side columns without corners count each border pixel once,
      // so a 4x3 image averages 10 pixels; with h = 1 the single row is added twice, which leaves
      // the mean unchanged.
      for (int x = 0; x < w; x++) {
        int i = x * 4;
        r += source.data[i]; g += source.data[i + 1]; b += source.data[i + 2]; n++;
        int j = ((h - 1) * w + x) * 4;
        r += source.data[j]; g += source.data[j + 1]; b += source.data[j + 2]; n++;
      }
      for (int y = 1; y < h - 1; y++) {
        int i = (y * w) * 4;
        r += source.data[i]; g += source.data[i + 1]; b += source.data[i + 2]; n++;
        int j = (y * w + w - 1) * 4;
        r += source.data[j]; g += source.data[j + 1]; b += source.data[j + 2]; n++;
      }
      return new PhotoBorderColor((float)(r / n), (float)(g / n), (float)(b / n));
    }

    /// <summary>
    /// Runs an iterative 4-connected flood seeded from every edge pixel. Push marks a pixel before
    /// stacking it, so corners seeded twice are still processed once, and outMask serves as both
    /// the result and the visited set.
    /// </summary>
    private static byte[] FloodFromBorder(byte[] bg, int w, int h) {
      var outMask = new byte[w * h];
      var stack = new Stack<int>();
      for (int x = 0; x < w; x++) { Push(bg, outMask, stack, x, 0, w); Push(bg, outMask, stack, x, h - 1, w); }
      for (int y = 0; y < h; y++) { Push(bg, outMask, stack, 0, y, w); Push(bg, outMask, stack, w - 1, y, w); }
      while (stack.Count > 0) {
        int idx = stack.Pop();
        int x = idx % w, y = (idx - x) / w;
        if (x > 0) Push(bg, outMask, stack, x - 1, y, w);
        if (x < w - 1) Push(bg, outMask, stack, x + 1, y, w);
        if (y > 0) Push(bg, outMask, stack, x, y - 1, w);
        if (y < h - 1) Push(bg, outMask, stack, x, y + 1, w);
      }
      return outMask;
    }

    private static void Push(byte[] bg, byte[] outMask, Stack<int> stack, int x, int y, int w) {
      int i = y * w + x;
      if (bg[i] != 0 && outMask[i] == 0) {
        outMask[i] = 1;
        stack.Push(i);
      }
    }

    // Largest 4-connected foreground component (avoid picking up interior bleed).
    private static void LargestComponent(byte[] bin, int w, int h, out byte[] mask, out int count) {
      var componentId = new int[w * h];
      for (int i = 0; i < componentId.Length; i++) componentId[i] = -1;
      int bestId = -1, bestSize = 0;
      int currentId = 0;
      var stack = new Stack<int>();

      for (int start = 0; start < bin.Length; start++) {
        if (bin[start] == 0 || componentId[start] != -1) continue;
        stack.Clear();
        stack.Push(start);
        componentId[start] = currentId;
        int size = 0;
        while (stack.Count > 0) {
          int j = stack.Pop();
          size++;
          int x = j % w, y = (j - x) / w;
          if (x > 0) Visit(bin, componentId, stack, j - 1, currentId);
          if (x < w - 1) Visit(bin, componentId, stack, j + 1, currentId);
          if (y > 0) Visit(bin, componentId, stack, j - w, currentId);
          if (y < h - 1) Visit(bin, componentId, stack, j + w, currentId);
        }
        if (size > bestSize) { bestSize = size; bestId = currentId; }
        currentId++;
      }

      var outMask = new byte[w * h];
      // If bin has no foreground, bestId stays -1 and an all-zero mask with count 0 is returned;
      // on a size tie the strict comparison above keeps the earlier component.
      if (bestId >= 0) {
        for (int i = 0; i < outMask.Length; i++) if (componentId[i] == bestId) outMask[i] = 1;
      }
      mask = outMask;
      count = bestSize;
    }

    private static void Visit(byte[] bin, int[] label, Stack<int> stack, int j, int current) {
      if (bin[j] != 0 && label[j] == -1) {
        label[j] = current;
        stack.Push(j);
      }
    }

    // percentileNormalize using only pixels with mask >= threshold when stats; else falls back to all pixels.
    // Output normalized to [0,1] using the same ramp rules as PhotoImageOps.NormalizeGray.
    public static PhotoImageGray NormalizeMasked(PhotoImageGray g, float clipPct, PhotoImageGray mask, float maskThreshold) {
      // mask must be at least as long as g.data.
      if (mask == null) return PhotoImageOps.NormalizeGray(g, clipPct);

      float threshold = maskThreshold;
      var kept = new List<float>();
      for (int i = 0; i < g.data.Length; i++) {
        if (mask.data[i] >= threshold) kept.Add(g.data[i]);
      }
      // Fewer than 16 masked pixels is too few to sample percentiles, so the stretch falls back to
      // all pixels.
      if (kept.Count < 16) return PhotoImageOps.NormalizeGray(g, clipPct);

      kept.Sort();

      if (clipPct < 0) clipPct = 0;
      // Indices are clamped into [0, Count-1]. Rounding down, 1000 kept values with clipPct 0.01
      // give loIdx 10 and hiIdx 990; a clipPct above 0.5 puts hi at or below lo, so the result is
      // a flat 0.5 map.
      int loIdx = PhotoJsMath.JsFloor(kept.Count * (double)clipPct);
      if (loIdx < 0) loIdx = 0;
      if (loIdx > kept.Count - 1) loIdx = kept.Count - 1;
      int hiIdx = PhotoJsMath.JsFloor(kept.Count * (1d - clipPct));
      if (hiIdx > kept.Count - 1) hiIdx = kept.Count - 1;
      if (hiIdx < 0) hiIdx = 0;

      float lo = kept[loIdx];
      float hi = kept[hiIdx];

      var outMap = new PhotoImageGray(g.w, g.h);
      double span = hi - lo;
      if (span < 1e-6) {
        for (int i = 0; i < outMap.data.Length; i++) outMap.data[i] = 0.5f;
        return outMap.Inherit(g);
      }
      // Stretch points come from masked pixels only, but every pixel is remapped and clamped, so
      // pixels outside the mask may saturate at 0 or 1.
      for (int i = 0; i < g.data.Length; i++) {
        outMap.data[i] = (float)PhotoImageOps.Clamp01((g.data[i] - lo) / span);
      }
      return outMap.Inherit(g);
    }

    // Convenience overload with a mask threshold of 0.5.
    public static PhotoImageGray NormalizeMasked(PhotoImageGray g, float clipPct, PhotoImageGray mask) {
      return NormalizeMasked(g, clipPct, mask, 0.5f);
    }
  }

  // Optional matte parameters (mode off|auto; tolerance & feather).
  public class PhotoMatteParams {
    public const string ModeOff = "off";
    public const string ModeAuto = "auto";
    public string mode = ModeOff;
    /// <summary>
    /// These defaults make the colour gate 0.54, and because feather is 6, feathering runs once
    /// mode is auto.
    /// </summary>
    public float tolerance = 0.18f;
    public int feather = 6;
    public PhotoMatteParams Clone() {
      return new PhotoMatteParams {
        mode = mode, tolerance = tolerance, feather = feather
      };
    }
  }
}
