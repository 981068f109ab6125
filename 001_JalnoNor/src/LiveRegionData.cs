using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// A saved region fill: the region outline in screen space, the camera view it was drawn from,
/// and the fill it was given (solid brush colour, gradient or overlay image). Saved with the project.
/// </summary>
public class LiveRegionData
{
    /// <summary>Values of <see cref="fillType"/>.</summary>
    public static class FillType
    {
        public const int Solid = 0;
        public const int Gradient = 1;
        public const int Overlay = 2;
    }

    public string name = "Region";
    public int shapeMode;
    public List<Vector2> points = new List<Vector2>();

    public bool hasCamera;
    public Vector3 camOffset;
    public float camDistance;
    public float camYaw;
    public float camPitch;
    public bool camOrtho;
    public float camOrthoSize;

    public float featherPx;
    public bool invert;
    public bool paintThrough;
    public int fillType;

    public Color solidColor = Color.white;
    public Color gradStart = Color.black;
    public Color gradEnd = Color.white;
    /// <summary>0 = linear (drag), 1 = radial.</summary>
    public int gradMode;
    public float gradAngleRad;
    public float gradManualExtentPx;
    public bool gradRadialCenterSet;
    public Vector2 gradRadialCenter;
    public float gradRadialRadiusPx;

    public Texture2D overlayImage;
    /// <summary>File the overlay image is saved to inside the project.</summary>
    public string overlayFile = "";
    public Vector2 overlayCenter;
    public Vector2 overlaySize;
    public float overlayRotRad;
    public bool overlayTiled;
    public float overlayOpacity = 1f;

    /// <summary>A copy with its own point list; the overlay image is shared.</summary>
    public LiveRegionData Clone()
    {
        LiveRegionData c = (LiveRegionData)MemberwiseClone();
        c.points = points != null ? new List<Vector2>(points) : new List<Vector2>();
        return c;
    }
}
