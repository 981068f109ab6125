using UnityEngine;

/// <summary>
/// The one screen square every "capture what I clicked" tool uses: centred on the clicked point,
/// as wide on screen as the brush's diameter is in the world at that point. Refuses, with the
/// reason, when the square cannot be captured (nothing under the click, too small to be useful, or
/// running off the viewport).
/// </summary>
public static class CaptureSquareMath
{
    /// <summary>Smallest square side, in screen pixels, worth capturing.</summary>
    public const float MinSidePixels = 16f;

    public static bool TrySquare(Camera cam, OrbitCamera orbit, PaintEngine paintEngine, ScreenshotCapture capture,
        float radius, Vector2 screenPos, out Rect region, out string refusal, out float worldSize, out Vector3 centerWorld)
    {
        bool aimed;
        return TrySquare(cam, orbit, paintEngine, capture, radius, screenPos, false,
            out region, out refusal, out worldSize, out centerWorld, out aimed);
    }

    /// <summary>
    /// With <paramref name="allowOffModel"/> a click beside the model still gives a square, at the
    /// depth of the orbit pivot; <paramref name="aimedAtModel"/> tells which it was.
    /// </summary>
    public static bool TrySquare(Camera cam, OrbitCamera orbit, PaintEngine paintEngine, ScreenshotCapture capture,
        float radius, Vector2 screenPos, bool allowOffModel, out Rect region, out string refusal,
        out float worldSize, out Vector3 centerWorld, out bool aimedAtModel)
    {
        region = new Rect();
        refusal = "";
        worldSize = 0f;
        centerWorld = Vector3.zero;
        aimedAtModel = false;
        if (cam == null || capture == null)
        {
            refusal = "The viewport camera is not ready.";
            return false;
        }
        if (!(radius > 0f))
        {
            refusal = "Set a brush size above zero - the square is the brush's width.";
            return false;
        }

        Ray ray = cam.ScreenPointToRay(screenPos);
        RaycastHit hit;
        if (paintEngine != null && paintEngine.PaintRaycast(ray, float.PositiveInfinity, OrientationGizmo.PaintRaycastMask(), out hit))
        {
            centerWorld = hit.point;
            aimedAtModel = true;
        }
        else
        {
            Vector3 pivot;
            float enter;
            if (!allowOffModel || orbit == null || !orbit.TryGetPivotWorldPosition(out pivot)
                || !new Plane(-cam.transform.forward, pivot).Raycast(ray, out enter))
            {
                refusal = "Click on the model - the square is taken around the spot you click.";
                return false;
            }
            centerWorld = ray.GetPoint(enter);
        }

        Vector3 c = cam.WorldToScreenPoint(centerWorld);
        Vector3 edge = cam.WorldToScreenPoint(centerWorld + cam.transform.right * radius);
        float half = Mathf.Abs(edge.x - c.x);
        if (half * 2f < MinSidePixels)
        {
            refusal = "The square is too small on screen - zoom in or make the brush bigger.";
            return false;
        }
        Rect view = cam.pixelRect;
        region = new Rect(c.x - half, c.y - half, half * 2f, half * 2f);
        if (region.xMin < view.xMin || region.yMin < view.yMin || region.xMax > view.xMax || region.yMax > view.yMax)
        {
            refusal = "The square runs off the viewport - zoom out, make the brush smaller, or click nearer the middle.";
            return false;
        }
        worldSize = radius * 2f;
        return true;
    }
}
