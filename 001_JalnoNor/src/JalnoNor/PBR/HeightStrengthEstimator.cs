using UnityEngine;

namespace JalnoNor.PBR
{
    /// <summary>
    /// Suggests the layer opacity a downloaded height map goes on with, from the map's own
    /// spread of values: a map using the full range is toned down, a faint one is kept at full
    /// strength. Declines (keeping the caller's fallback) for unreadable or flat maps.
    /// </summary>
    public class HeightStrengthEstimator : MonoBehaviour
    {
        [Tooltip("Standard deviation (0..1) a height map reads as 'full strength' at opacity 1.")]
        public float referenceSpread = 0.08f;
        [Tooltip("Lowest opacity ever suggested.")]
        public float minOpacity = 0.2f;

        /// <summary>Why the last estimate kept the fallback, or what it measured.</summary>
        public string lastDecline = "";

        public float SuggestOpacity(Texture2D height, float fallback)
        {
            if (height == null) { lastDecline = "no map"; return fallback; }
            Color32[] px;
            try { px = height.GetPixels32(); }
            catch (System.Exception e) { lastDecline = "unreadable: " + e.Message; return fallback; }
            if (px == null || px.Length == 0) { lastDecline = "empty map"; return fallback; }
            int step = Mathf.Max(1, px.Length / 65536);
            double sum = 0, sq = 0; int n = 0;
            for (int i = 0; i < px.Length; i += step)
            {
                double v = px[i].r / 255.0;
                sum += v; sq += v * v; n++;
            }
            double mean = sum / n;
            float spread = (float)System.Math.Sqrt(System.Math.Max(0, sq / n - mean * mean));
            if (spread < 0.004f) { lastDecline = "flat map (spread " + spread.ToString("0.000") + ")"; return fallback; }
            float o = Mathf.Clamp(referenceSpread / spread, minOpacity, 1f);
            lastDecline = "spread " + spread.ToString("0.000") + " -> opacity " + o.ToString("0.00");
            return o;
        }
    }
}
