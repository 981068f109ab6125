using System.Text;
using JalnoNor.PBR;
using UnityEngine;

/*
 * MEASURES THE NORMAL CHANNEL END TO END. READ-ONLY - this component paints nothing,
 * writes no file and resizes nothing.
 *
 * On the probe key it logs the normal channel's layer stack (name, opacity, visibility and
 * render texture of each layer) and composites the stack to measure how far the normals
 * deviate from flat, so editor and player runs can be compared.
 */
public class NormalChannelProbe : MonoBehaviour
{
    public PbrChannelComposite composite;
    public ChannelLayerManager channelLayerManager;

    [Tooltip("The submesh whose normal stack the probe measures.")]
    public int positional;

    public KeyCode probeKey = KeyCode.F9;

    public string report = "";

    public void Update()
    {
        // Read-only and one keypress, so there is no debug menu to hide it behind.
        if (Input.GetKeyDown(probeKey)) Probe();
    }

    public void Probe()
    {
        report = BuildReport();
        Debug.Log(report);
    }

    public string BuildReport()
    {
        StringBuilder sb = new StringBuilder();
        sb.AppendLine("NORMAL CHANNEL PROBE  (" + (Application.isEditor ? "EDITOR" : "STANDALONE PLAYER") + ")");

        if (channelLayerManager == null)
        {
            sb.AppendLine("  no ChannelLayerManager - nothing to measure");
            return sb.ToString();
        }

        // Without this check every later call would query a stack that does not exist.
        if (!channelLayerManager.HasStack(positional, PaintChannel.Normal))
        {
            sb.AppendLine("  submesh " + positional + " has NO normal stack. Load a model and its maps first, then press the probe key again.");
            return sb.ToString();
        }

        AppendLayerLines(sb);
        AppendPixelLines(sb);
        return sb.ToString();
    }

    public void AppendLayerLines(StringBuilder sb)
    {
        int layers = channelLayerManager.GetLayerCount(positional, PaintChannel.Normal);
        sb.AppendLine("  normal layers: " + layers);

        for (int i = 0; i < layers; i++)
        {
            string name = channelLayerManager.GetLayerName(positional, PaintChannel.Normal, i);
            float opacity = channelLayerManager.GetLayerOpacity(positional, PaintChannel.Normal, i);
            bool visible = channelLayerManager.IsLayerVisible(positional, PaintChannel.Normal, i);

            // A null texture is reported on its line rather than treated as an error, so every
            // layer still gets listed.
            RenderTexture rt = channelLayerManager.GetLayerRenderTexture(positional, PaintChannel.Normal, i);

            sb.Append("    [" + i + "] '" + name + "' opacity=" + opacity.ToString("F3") + " visible=" + visible);
            if (rt == null) sb.AppendLine("  rt=NULL");
            else sb.AppendLine("  rt=" + rt.width + "x" + rt.height + " " + rt.graphicsFormat + " sRGB=" + rt.sRGB);
        }
    }

    /// <summary>
    /// The STRENGTH measure. Composites the normal stack into a readable Texture2D and reports
    /// how far its average deviates from neutral, in both the red and green channels.
    /// </summary>
    public void AppendPixelLines(StringBuilder sb)
    {
        if (composite == null)
        {
            sb.AppendLine("  no PbrChannelComposite - cannot read composited pixels");
            return;
        }

        // match the base layer's own size, 2048 when there is none
        RenderTexture baseRT = channelLayerManager.GetLayerRenderTexture(positional, PaintChannel.Normal, 0);
        // Layer 0 is taken to be the base; the composite is made at its size so the resolution
        // matches what is painted.
        int w = baseRT != null ? baseRT.width : 2048;
        int h = baseRT != null ? baseRT.height : 2048;
        Texture2D composited = composite.Composite(positional, PaintChannel.Normal, w, h);

        if (composited == null)
        {
            sb.AppendLine("  composited normal came back NULL");
            return;
        }

        Color32[] px = composited.GetPixels32();
        int cw = composited.width, ch = composited.height;

        // mean X, mean Y, and the mean |deviation from 0.5| of each
        double sumR = 0, sumG = 0, devR = 0, devG = 0;
        for (int i = 0; i < px.Length; i++)
        {
            // Bytes are divided by 255, so 128 reads as about 0.502 and a perfectly flat map shows
            // a small deviation, not zero.
            double r = px[i].r / 255.0;
            double g = px[i].g / 255.0;
            sumR += r; sumG += g;
            // Example: a red byte of 64 (0.251) adds 0.249 to the deviation, and so does 191.
            devR += r < 0.5 ? 0.5 - r : r - 0.5;
            devG += g < 0.5 ? 0.5 - g : g - 0.5;
        }

        // GetPixels32 of a texture holds at least one pixel, so n is never zero here.
        double n = px.Length;
        double meanR = sumR / n;

        sb.AppendLine("  composited normal: " + cw + "x" + ch + " " + composited.graphicsFormat);
        sb.AppendLine("    mean R = " + meanR.ToString("F4") + "   mean G = " + (sumG / n).ToString("F4") + "   (flat is 0.5000)");
        sb.AppendLine("    mean |dev from 0.5|: R = " + (devR / n).ToString("F4")
            + "   G = " + (devG / n).ToString("F4") + "   <-- THIS IS THE STRENGTH. Compare editor vs build.");

        // the mean red value read through a gamma decode and a gamma encode, for reference
        sb.AppendLine("    for reference, 0.5 pushed through an sRGB decode is 0.2140; mean R here decodes to "
            + Mathf.GammaToLinearSpace((float)meanR).ToString("F4") + " and encodes to "
            + Mathf.LinearToGammaSpace((float)meanR).ToString("F4"));
        sb.AppendLine("    IF THE DEVIATIONS MATCH, the pixel data is identical and the difference is in the shader or material, NOT in loading. Stop looking at colour space.");

        // The composited texture belongs to this probe only and is freed after being measured.
        Destroy(composited);
    }
}
