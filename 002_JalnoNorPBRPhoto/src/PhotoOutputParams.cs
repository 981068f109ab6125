/*
 * Selects the output resolution by one of three mode strings plus a size defaulting to 2048; Clone
 * copies both fields.
 */
namespace JalnoNor.PBR.Photo {
  // Output-resolution policy parameters.
  public class PhotoOutputParams {
    public const string ModeSource = "source";
    public const string ModeFixed = "fixed";
    public const string ModeFitPot = "fitPot";
    public string mode = ModeSource;     // "source" | "fixed" | "fitPot"
    public int size = 2048;
    public PhotoOutputParams Clone() {
      return new PhotoOutputParams { mode = mode, size = size };
    }
  }
}
