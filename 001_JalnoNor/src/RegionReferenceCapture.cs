using System.Collections.Generic;
using UnityEngine;

/// Turns a free-form screen region into a reference-image crop. Captures
/// the current viewport through the screenshot machinery, then
/// polygon-masks that view down to the region: transparent outside it,
/// cropped to its bounding box, edges smoothed via small supersampling.
/// The result becomes an ordinary reference plane.
public class RegionReferenceCapture : MonoBehaviour
{
    /// Corner supersampling per edge pixel (2x2 = 4 sub-samples). 1
    /// disables antialiasing and leaves hard pixel edges.
    public int edgeSubsamples = 2;
    /// The viewport is captured at native resolution up to this width (a
    /// region smaller than the viewport is still grabbed whole, then
    /// cropped).
    public int maxViewportWidth = 4096;
    /// Input regions smaller than this (pixels on a side) are ignored.
    public int minCropSize = 4;
    public ScreenshotCapture screenshotCapture;
    public ReferenceImageController referenceController;
    public StatusBarController statusBar;

    /// Capture the region and add it as a new reference plane. Null on
    /// failure.
    public ReferenceImageWindow CaptureRegionToReference(
        IList<Vector2> regionScreen, string displayName)
    {
        var tex = CaptureRegionTexture(regionScreen);
        if (tex == null)
        {
            Report("Region reference: nothing to capture.");
            return null;
        }

        if (referenceController == null)
        {
            // The texture is owned here until handed to the controller, so it must be released on
            // this path.
            UnityEngine.Object.Destroy(tex);
            Report("Region reference: no reference controller.");
            return null;
        }

        var name = string.IsNullOrEmpty(displayName) ? "Region" : displayName;
        var window = referenceController.AddReferenceFromTexture(tex, name);
        if (window == null)
        {
            // The controller did not take the texture, so it is destroyed here to avoid leaking
            // it.
            UnityEngine.Object.Destroy(tex);
            return null;
        }

        Report("Region captured to reference: " + tex.width + " x " + tex.height);
        return window;
    }

    /// The cropped, masked texture for a screen-space polygon, or null if
    /// the region is degenerate / no view is available. The caller owns
    /// (and must destroy) the texture.
    public Texture2D CaptureRegionTexture(IList<Vector2> regionScreen)
    {
        if (regionScreen == null || regionScreen.Count < 3)
        {
            return null;
        }
        
        if (screenshotCapture == null || !screenshotCapture.HasViewport())
        {
            return null;
        }

        // The viewport rect is read again inside GrabViewport; this early check avoids changing
        // capture settings when none is available.
        if (!screenshotCapture.RegionInScreen(out var viewport))
        {
            return null;
        }

        if (viewport.width < 2f || viewport.height < 2f)
        {
            return null;
        }

        var full = GrabViewport();
        if (full == null)
        {
            return null;
        }

        Texture2D cut = null;
        try
        {
            cut = CutPolygon(full, viewport, regionScreen);
        }
        finally
        {
            // The full-viewport texture is always released, even if masking throws; only the crop
            // leaves this method.
            UnityEngine.Object.Destroy(full);
        }
        return cut;
    }

    /// Capture the current viewport at native resolution to a readable
    /// texture. The capture settings are changed here and restored here.
    /// Null when no viewport region is available.
    private Texture2D GrabViewport()
    {
        if (!screenshotCapture.RegionInScreen(out var viewport))
        {
            return null;
        }

        var saveAspect = screenshotCapture.aspectMode;
        var saveMode = screenshotCapture.captureMode;
        var saveWidth = screenshotCapture.imageWidth;
        Texture2D grabbed = null;
        try
        {
            screenshotCapture.aspectMode = ScreenshotCapture.Aspect.Current;
            screenshotCapture.captureMode = ScreenshotCapture.Mode.Color;

            // The viewport's own pixel size: the region rect IS the
            // viewport in screen space, so derive it from the rect.
            var w = Mathf.Clamp(Mathf.RoundToInt(viewport.width), 1, maxViewportWidth);
            screenshotCapture.imageWidth = w;

            // Overlays are restored in an inner finally so they come back even if rendering
            // throws, before the capture settings are put back.
            screenshotCapture.SetOverlaysHidden(true);
            try
            {
                grabbed = screenshotCapture.RenderNow();
            }
            finally
            {
                screenshotCapture.SetOverlaysHidden(false);
            }
        }
        finally
        {
            // Restore the user's capture settings whether or not the render succeeded.
            screenshotCapture.aspectMode = saveAspect;
            screenshotCapture.captureMode = saveMode;
            screenshotCapture.imageWidth = saveWidth;
        }

        return grabbed;
    }

    /// Polygon-mask + crop a captured viewport texture. Coverage is
    /// estimated per pixel with corner supersampling; crops smaller than
    /// minCropSize on a side are rejected.
    private Texture2D CutPolygon(
        Texture2D full, Rect viewport, IList<Vector2> poly)
    {
        // Scale from screen units to captured texture pixels; differs from 1 when the capture was
        // clamped to maxViewportWidth.
        var sx = full.width / viewport.width;
        var sy = full.height / viewport.height;
        var bb = PolyBounds(poly);
        // Floor the minimum and ceil the maximum so pixels partly covered by the region stay
        // inside the crop.
        var x0 = Mathf.FloorToInt((bb.xMin - viewport.xMin) * sx);
        var y0 = Mathf.FloorToInt((bb.yMin - viewport.yMin) * sy);
        var x1 = Mathf.CeilToInt((bb.xMax - viewport.xMin) * sx);
        var y1 = Mathf.CeilToInt((bb.yMax - viewport.yMin) * sy);
        // Clamping to the texture keeps the crop inside the buffer when the region extends past
        // the viewport; a region wholly outside collapses to zero width and is rejected below.
        x0 = Mathf.Clamp(x0, 0, full.width);
        y0 = Mathf.Clamp(y0, 0, full.height);
        x1 = Mathf.Clamp(x1, 0, full.width);
        y1 = Mathf.Clamp(y1, 0, full.height);

        var cw = x1 - x0;
        var ch = y1 - y0;
        
        if (cw < minCropSize || ch < minCropSize)
        {
            return null;
        }

        var src = full.GetPixels32();
        var cut = new Color32[cw * ch];
        // Sample grid is n x n per pixel, so n is held to 1..4; 1 gives a single centre sample and
        // hard edges, 4 gives 16 samples per pixel.
        var n = Mathf.Clamp(edgeSubsamples, 1, 4);
        var step = 1f / n;
        // Samples sit at sub-cell centres: with n = 2, step = 0.5 and offsets are 0.25 and 0.75 of
        // the pixel.
        var start = step * 0.5f;
        var invSamples = 1f / (n * n);

        for (var j = 0; j < ch; j++)
        {
            // Source rows are indexed from the bottom, matching the bottom-up screen y used for
            // the samples.
            var row = (y0 + j) * full.width;
            var outRow = j * cw;
            for (var i = 0; i < cw; i++)
            {
                var c = src[row + x0 + i];
                var covered = 0;
                for (var sj = 0; sj < n; sj++)
                {
                    // Captured textures are bottom-up (RenderNow readback):
                    // buffer row r maps to screen y = viewport.yMin + (r+0.5)/sy.
                    var sy2 = viewport.yMin + (y0 + j + start + sj * step) / sy;
                    for (var si = 0; si < n; si++)
                    {
                        var sx2 = viewport.xMin + (x0 + i + start + si * step) / sx;
                        if (PointInPoly(poly, sx2, sy2))
                        {
                            covered++;
                        }
                    }
                }

                if (covered == 0)
                {
                    // No sample inside gives fully transparent black, so outside colour never
                    // bleeds into filtering of the crop.
                    c = new Color32(0, 0, 0, 0);
                }
                else if (covered < n * n)
                {
                    // Partial coverage scales the existing alpha rather than replacing it, so
                    // already-transparent captured pixels stay transparent; 3 of 4 samples inside
                    // turns alpha 255 into 191.
                    c.a = (byte)Mathf.RoundToInt(c.a * (covered * invSamples));
                }

                cut[outRow + i] = c;
            }
        }

        var tex = new Texture2D(cw, ch, TextureFormat.RGBA32, false)
        {
            name = "RegionReference", wrapMode = TextureWrapMode.Clamp,
        };
        tex.SetPixels32(cut);
        tex.Apply(false);
        return tex;
    }

    public static Rect PolyBounds(IList<Vector2> poly)
    {
        // An empty list leaves min above max and yields a negative size; callers here always pass
        // at least three points.
        var min = new Vector2(float.MaxValue, float.MaxValue);
        var max = new Vector2(float.MinValue, float.MinValue);
        for (var i = 0; i < poly.Count; i++)
        {
            var p = poly[i];
            if (p.x < min.x) min.x = p.x;
            if (p.y < min.y) min.y = p.y;
            if (p.x > max.x) max.x = p.x;
            if (p.y > max.y) max.y = p.y;
        }

        return new Rect(min.x, min.y, max.x - min.x, max.y - min.y);
    }

    /// Even-odd ray cast.
    public static bool PointInPoly(IList<Vector2> poly, float px, float py)
    {
        var inside = false;
        var count = poly.Count;
        // j trails i, closing the polygon from the last vertex back to the first.
        for (int i = 0, j = count - 1; i < count; j = i++)
        {
            var ai = poly[i];
            var aj = poly[j];
            // The half-open test (one endpoint strictly above py) counts a vertex on the ray once
            // and skips horizontal edges, so the division below never divides by zero.
            if ((ai.y > py) != (aj.y > py) &&
                px < (aj.x - ai.x) * (py - ai.y) / (aj.y - ai.y) + ai.x)
            {
                inside = !inside;
            }
        }

        return inside;
    }

    private void Report(string msg)
    {
        if (statusBar != null)
        {
            statusBar.SetStatus(msg);
        }
        else
        {
            Debug.Log(msg);
        }
    }
}
