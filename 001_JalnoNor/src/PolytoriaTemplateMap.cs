/*
 * Describes the 1024-pixel clothing template: pixel rectangles per body part, with y measured from
 * the top. PartForSubmeshName maps mesh names to parts, RectsForPart returns a part's rectangles,
 * and ToUnityY flips a rectangle's y for Unity's bottom-origin textures.
 */
using UnityEngine;

public static class PolytoriaTemplateMap
{
    public const int CanvasSize = 1024;

    public static readonly Part[] ClothingParts = new Part[]
    {
        Part.Torso,
        Part.LeftArm,
        Part.RightArm,
        Part.LeftLeg,
        Part.RightLeg
    };

    /// <summary>
    /// Each rectangle is (x, y from top, width, height); the torso spans two.
    /// </summary>
    public static readonly RectInt[] TorsoRects = new RectInt[]
    {
        new RectInt(351, 7, 322, 482),
        new RectInt(439, 519, 146, 290)
    };

    public static readonly RectInt[] RightArmRects = new RectInt[]
    {
        new RectInt(6, 7, 264, 418)
    };

    public static readonly RectInt[] LeftArmRects = new RectInt[]
    {
        new RectInt(754, 7, 264, 418)
    };

    public static readonly RectInt[] RightLegRects = new RectInt[]
    {
        new RectInt(14, 597, 256, 420)
    };

    public static readonly RectInt[] LeftLegRects = new RectInt[]
    {
        new RectInt(754, 597, 256, 420)
    };

    public enum Part
    {
        None,
        Head,
        Torso,
        LeftArm,
        RightArm,
        LeftLeg,
        RightLeg
    }

    /// <summary>
    /// Spaces, underscores, hyphens and dots are removed before matching, so "Right Leg.001"
    /// becomes "rightleg001" and gives RightLeg. The checks run in this order and the first match
    /// wins.
    /// </summary>
    public static Part PartForSubmeshName(string name)
    {
        if (string.IsNullOrEmpty(name))
        {
            return Part.None;
        }

        string lower = name.ToLowerInvariant().Replace(" ", "").Replace("_", "").Replace("-", "").Replace(".", "");

        if (lower.Contains("leftarm"))
        {
            return Part.LeftArm;
        }

        if (lower.Contains("rightarm"))
        {
            return Part.RightArm;
        }

        if (lower.Contains("leftleg"))
        {
            return Part.LeftLeg;
        }

        if (lower.Contains("rightleg"))
        {
            return Part.RightLeg;
        }

        if (lower.Contains("torso"))
        {
            return Part.Torso;
        }

        if (lower.Contains("head"))
        {
            return Part.Head;
        }

        return Part.None;
    }

    /// <summary>
    /// Head, None and unknown parts get an empty array, so nothing is copied for them.
    /// </summary>
    public static RectInt[] RectsForPart(Part part)
    {
        switch (part)
        {
            case Part.Torso:
                return TorsoRects;
            case Part.LeftArm:
                return LeftArmRects;
            case Part.RightArm:
                return RightArmRects;
            case Part.LeftLeg:
                return LeftLegRects;
            case Part.RightLeg:
                return RightLegRects;
        }

        return new RectInt[0];
    }

    /// <summary>
    /// The torso rectangle (351, 7, 322, 482) starts at Unity row 1024 - 7 - 482 = 535.
    /// </summary>
    public static int ToUnityY(RectInt templateRect)
    {
        return CanvasSize - templateRect.y - templateRect.height;
    }
}
