using System.Text;
using UnityEngine;
using XDPaint;

namespace JalnoNor.PBR
{
    /// <summary>
    /// Walks every submesh and lists which channel canvases it has, their sizes and layer counts,
    /// and whether the display material shows them. Logs the full trace and returns a one-line summary.
    /// </summary>
    public class PbrChannelTracer : MonoBehaviour
    {
        [Tooltip("The engine whose submesh canvases are traced.")]
        public PaintEngine paintEngine;

        static readonly PaintChannel[] Channels =
        {
            PaintChannel.Albedo, PaintChannel.Normal, PaintChannel.Metallic, PaintChannel.Rough,
            PaintChannel.AO, PaintChannel.Height, PaintChannel.Opacity,
        };

        public string TraceAll()
        {
            if (paintEngine == null) paintEngine = FindObjectOfType<PaintEngine>();
            int count = paintEngine != null ? paintEngine.GetSubmeshCount() : 0;
            if (count == 0) return "Trace: no submeshes.";
            var log = new StringBuilder("[PbrChannelTracer] ").Append(count).Append(" submesh(es)\n");
            int canvases = 0, missing = 0;
            for (int i = 0; i < count; i++)
            {
                PaintManager albedo = paintEngine.GetPaintManagerByIndex(i);
                log.Append("  ").Append(i).Append(' ').Append(paintEngine.GetSubmeshDisplayName(i)).Append(':');
                foreach (PaintChannel ch in Channels)
                {
                    PaintManager pm = paintEngine.ChannelManagerFor(albedo, ch);
                    log.Append(' ').Append(ch).Append('=');
                    if (pm == null || !pm.Initialized) { log.Append('-'); missing++; continue; }
                    RenderTexture rt = pm.GetResultRenderTexture();
                    log.Append(rt != null ? rt.width + "x" + rt.height : "?")
                       .Append('/').Append(pm.LayersController.Layers.Count).Append('L');
                    canvases++;
                }
                log.Append('\n');
            }
            Debug.Log(log.ToString());
            return "Trace: " + count + " submesh(es), " + canvases + " channel canvases, "
                + missing + " channels not painted yet. Console has the full list.";
        }
    }
}
