using UnityEngine;

/// <summary>
/// Pure data: where each R6 part's six faces sit on Roblox's 585x559 Shirt/Pants template.
/// Rects are in template pixels with the origin at the top-left (y grows downward);
/// <see cref="RectToUnity"/> and <see cref="RectToUV"/> turn them into texture space.
/// </summary>
public static class RobloxTemplateMap
{
    public const int TemplateWidth = 585;
    public const int TemplateHeight = 559;

    /// <summary>The six R6 parts, plus None.</summary>
    public enum Part
    {
        None = 0,
        Head,
        Torso,
        LeftArm,
        RightArm,
        LeftLeg,
        RightLeg,
    }

    /// <summary>The two template sheets: the Shirt covers torso and arms, the Pants torso and legs.</summary>
    public enum Garment
    {
        Shirt,
        Pants,
    }

    /// <summary>A box face. Left/Right are the character's own left and right.</summary>
    public enum Face
    {
        Front = 0,
        Back,
        Left,
        Right,
        Up,
        Down,
    }

    /// <summary>All six faces in <see cref="FaceIndex"/> order.</summary>
    public static readonly Face[] AllFaces = new Face[] { Face.Front, Face.Back, Face.Left, Face.Right, Face.Up, Face.Down };

    /// <summary>The four faces that wrap around a part (no caps).</summary>
    public static readonly Face[] SideFaces = new Face[] { Face.Front, Face.Back, Face.Left, Face.Right };

    /// <summary>Template rows of the dashed R15 cut across the torso strip (UpperTorso above, LowerTorso below).</summary>
    public static readonly int[] TorsoDashRows = new int[] { 176 };

    /// <summary>Template rows of the dashed R15 cuts across every limb strip (upper, lower, hand/foot).</summary>
    public static readonly int[] LimbDashRows = new int[] { 411, 467 };

    // Torso: 128x128 front/back, 64x128 sides, 128x64 caps, across the top of the sheet.
    private static readonly RectInt[] torsoRects = new RectInt[]
    {
        new RectInt(231, 74, 128, 128),   // Front
        new RectInt(427, 74, 128, 128),   // Back
        new RectInt(361, 74, 64, 128),    // Left
        new RectInt(165, 74, 64, 128),    // Right
        new RectInt(231, 8, 128, 64),     // Up
        new RectInt(231, 204, 128, 64),   // Down
    };

    // Right arm / right leg: the bottom-left strip, unwrapped L B R F with the caps over/under F.
    private static readonly RectInt[] rightLimbRects = new RectInt[]
    {
        new RectInt(217, 355, 64, 128),   // Front
        new RectInt(85, 355, 64, 128),    // Back
        new RectInt(19, 355, 64, 128),    // Left
        new RectInt(151, 355, 64, 128),   // Right
        new RectInt(217, 289, 64, 64),    // Up
        new RectInt(217, 485, 64, 64),    // Down
    };

    // Left arm / left leg: the bottom-right strip, unwrapped F L B R with the caps over/under F.
    private static readonly RectInt[] leftLimbRects = new RectInt[]
    {
        new RectInt(308, 355, 64, 128),   // Front
        new RectInt(440, 355, 64, 128),   // Back
        new RectInt(374, 355, 64, 128),   // Left
        new RectInt(506, 355, 64, 128),   // Right
        new RectInt(308, 289, 64, 64),    // Up
        new RectInt(308, 485, 64, 64),    // Down
    };

    public static int FaceIndex(Face face)
    {
        return (int)face;
    }

    /// <summary>A part's face rect in template pixels; empty for the Head and None (not on the sheet).</summary>
    public static RectInt FaceRect(Part part, Face face)
    {
        RectInt[] rects = RectsFor(part);
        return rects == null ? new RectInt(0, 0, 0, 0) : rects[FaceIndex(face)];
    }

    private static RectInt[] RectsFor(Part part)
    {
        switch (part)
        {
            case Part.Torso: return torsoRects;
            case Part.RightArm:
            case Part.RightLeg: return rightLimbRects;
            case Part.LeftArm:
            case Part.LeftLeg: return leftLimbRects;
            default: return null;
        }
    }

    /// <summary>The dashed R15 cut rows printed across a part's strip; empty for the Head and None.</summary>
    public static int[] DashRowsForPart(Part part)
    {
        switch (part)
        {
            case Part.Torso: return TorsoDashRows;
            case Part.LeftArm:
            case Part.RightArm:
            case Part.LeftLeg:
            case Part.RightLeg: return LimbDashRows;
            default: return new int[0];
        }
    }

    /// <summary>The parts one garment sheet carries; a fresh array every call.</summary>
    public static Part[] PartsForGarment(Garment garment)
    {
        switch (garment)
        {
            case Garment.Shirt: return new Part[] { Part.Torso, Part.LeftArm, Part.RightArm };
            case Garment.Pants: return new Part[] { Part.Torso, Part.LeftLeg, Part.RightLeg };
            default: return new Part[] { Part.Torso };
        }
    }

    /// <summary>The rig object name of a part (Roblox's R6 names); "None" for None.</summary>
    public static string PartName(Part part)
    {
        switch (part)
        {
            case Part.Head: return "Head";
            case Part.Torso: return "Torso";
            case Part.LeftArm: return "Left Arm";
            case Part.RightArm: return "Right Arm";
            case Part.LeftLeg: return "Left Leg";
            case Part.RightLeg: return "Right Leg";
            default: return "None";
        }
    }

    /// <summary>
    /// Maps a submesh name to a part: lower-cases and strips spaces/underscores/dashes/dots, then
    /// matches by substring, limbs first ("Left Arm.001" -> LeftArm). Anything else is None.
    /// </summary>
    public static Part PartForSubmeshName(string name)
    {
        if (string.IsNullOrEmpty(name)) return Part.None;
        string key = name.ToLowerInvariant().Replace(" ", "").Replace("_", "").Replace("-", "").Replace(".", "");
        if (key.Contains("leftarm")) return Part.LeftArm;
        if (key.Contains("rightarm")) return Part.RightArm;
        if (key.Contains("leftleg")) return Part.LeftLeg;
        if (key.Contains("rightleg")) return Part.RightLeg;
        if (key.Contains("torso")) return Part.Torso;
        if (key.Contains("head")) return Part.Head;
        return Part.None;
    }

    /// <summary>
    /// A template rect (top-left origin, 585x559) scaled onto a width x height texture with Unity's
    /// bottom-left origin. Edges are rounded separately, so neighbouring rects stay neighbours.
    /// </summary>
    public static RectInt RectToUnity(RectInt rect, int width, int height)
    {
        float sx = width / (float)TemplateWidth;
        float sy = height / (float)TemplateHeight;
        int x0 = Mathf.RoundToInt(rect.x * sx);
        int x1 = Mathf.RoundToInt((rect.x + rect.width) * sx);
        int yTop = Mathf.RoundToInt(rect.y * sy);
        int yBottom = Mathf.RoundToInt((rect.y + rect.height) * sy);
        return new RectInt(x0, height - yBottom, x1 - x0, yBottom - yTop);
    }

    /// <summary>A template rect as a 0..1 UV rect (bottom-left origin).</summary>
    public static Rect RectToUV(RectInt rect)
    {
        return new Rect(rect.x / (float)TemplateWidth,
                        1f - (rect.y + rect.height) / (float)TemplateHeight,
                        rect.width / (float)TemplateWidth,
                        rect.height / (float)TemplateHeight);
    }
}
