/*
 * Produces a metallic map the size of the source, copying the source's settings through Inherit.
 * Off returns zeros, uniform fills one clamped value, and auto scores each pixel from saturation,
 * value and local luminance variation, then thresholds that score.
 */
namespace JalnoNor.PBR.Photo {
  // Metallic map: off, uniform, or a heuristic estimate from colour.
  public static class PhotoMetallic {
    // Output is a [0,1] gray map that inherits the source wrap/grid.
    //   null params or mode=="off"       → zeros
    //   mode=="uniform"                  → uniformValue broadcast
    //   otherwise                        → heuristic estimate (low saturation + high variance
    //                                      + brightness → metallic; high saturation → non-metal)
    public static PhotoImageGray GenerateMetallic(PhotoImageRGBA source, PhotoMetallicParams p) {
      string mode = p != null && p.mode != null ? p.mode : PhotoMetallicParams.ModeOff;
      var outG = new PhotoImageGray(source.w, source.h);
      outG.Inherit(source);
      if (mode == PhotoMetallicParams.ModeOff) return outG;
      if (mode == PhotoMetallicParams.ModeUniform) {
        // Out-of-range values are clamped, so 1.4 fills 1 and -0.2 fills 0.
        float u = PhotoImageOps.Clamp01(p != null ? p.uniformValue : 1f);
        for (int i = 0; i < outG.data.Length; i++) outG.data[i] = u;
        return outG;
      }
      // auto
      float satThreshold = p != null ? p.satThreshold : 0.25f;
      float threshold = p != null ? p.threshold : 0.55f;
      float softness = p != null ? p.softness : 0.15f;
      bool binary = p == null || p.binary;
      PhotoImageGray lum = PhotoImageOps.Luminance(source);
      PhotoImageGray sat = PhotoColor.SaturationMap(source);
      PhotoImageGray val = PhotoColor.ValueMap(source);
      PhotoImageGray variance = PhotoStats.RemapGray(
        PhotoStats.LocalStdDev(lum, 4),
        0f, 0.2f,
        0f, 1f);
      for (int i = 0; i < outG.data.Length; i++) {
        // With defaults, saturation 0 gives lowSat 1, value 0.8 gives brightness 0.5, and variance
        // 0.5 gives raw 0.45 + 0.175 + 0.1 = 0.725, above the upper edge 0.70, so the pixel scores
        // as metallic. Saturation at or above satThreshold forces raw to 0.
        double lowSat = 1 - PhotoImageOps.Clamp01((double)sat.data[i] / satThreshold);
        double brightness = PhotoImageOps.Clamp01((val.data[i] - 0.6) / 0.4);
        double raw = lowSat * (0.45 + 0.35 * variance.data[i] + 0.2 * brightness);
        double v = PhotoImageOps.Smoothstep(threshold - softness, threshold + softness, raw);
        // The binary cut is at v = 0.5, so softness only shapes the continuous output.
        outG.data[i] = binary ? (v > 0.5 ? 1 : 0) : (float)v;
      }
      return outG;
    }
  }

  // Metallic map parameters. mode ∈ {"off","uniform","auto"}.
  public class PhotoMetallicParams {
    public const string ModeOff = "off";
    public const string ModeUniform = "uniform";
    public const string ModeAuto = "auto";
    public string mode = ModeOff;
    public float uniformValue = 1f;       // 0..1, for mode=="uniform"
    public float satThreshold = 0.25f;
    public float threshold = 0.55f;
    public float softness = 0.15f;
    public bool binary = true;
    public PhotoMetallicParams Clone() {
      return new PhotoMetallicParams {
        mode = mode, uniformValue = uniformValue, satThreshold = satThreshold,
        threshold = threshold, softness = softness, binary = binary
      };
    }
  }
}
