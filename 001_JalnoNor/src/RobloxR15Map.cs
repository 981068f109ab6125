using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Pure data: how the template's torso/arm/leg strips (see RobloxTemplateMap) are cut into
/// segments and mapped onto a box-per-part R15 rig, plus each part's centre and size in studs.
/// </summary>
public static class RobloxR15Map
{
    /// <summary>Torso/limb widths and depths in studs.</summary>
    public const float TorsoWidth = 2f;
    /// <summary>
    /// Depth in studs along Z for torso parts; limb parts use LimbDepth.
    /// </summary>
    public const float TorsoDepth = 1f;
    public const float LimbWidth = 1f;
    public const float LimbDepth = 1f;

    /// <summary>Arm/leg center X relative to the torso centerline:
    /// left arm -1.5, left leg -0.5, right arm 1.5, right leg 0.5 studs.</summary>
    public const float ArmX = 1.5f;
    /// <summary>
    /// Sign comes from the group in Register: Left groups use the negative value.
    /// </summary>
    public const float LegX = 0.5f;

    /// <summary>Top edge Y, in studs, of each group's stack of segments.</summary>
    public const float TorsoTopY = 1f;
    public const float ArmTopY = 1f;
    /// <summary>
    /// The leg stack starts below the torso, so each segment's centre works out to LegTopY minus
    /// the segments above it minus half its own height.
    /// </summary>
    public const float LegTopY = -1f;

    /// <summary>The fifteen R15 parts, plus None.</summary>
    public enum Part
    {
        None = 0,
        Head,
        UpperTorso,
        LowerTorso,
        LeftUpperArm,
        LeftLowerArm,
        LeftHand,
        RightUpperArm,
        RightLowerArm,
        RightHand,
        LeftUpperLeg,
        LeftLowerLeg,
        LeftFoot,
        RightUpperLeg,
        RightLowerLeg,
        RightFoot,
    }

    /// <summary>All fifteen parts, Head first.</summary>
    public static readonly Part[] AllParts = new Part[]
    {
        Part.Head,
        Part.UpperTorso, Part.LowerTorso,
        Part.LeftUpperArm, Part.LeftLowerArm, Part.LeftHand,
        Part.RightUpperArm, Part.RightLowerArm, Part.RightHand,
        Part.LeftUpperLeg, Part.LeftLowerLeg, Part.LeftFoot,
        Part.RightUpperLeg, Part.RightLowerLeg, Part.RightFoot,
    };

    /// <summary>
    /// The parts a garment covers: torso and arms for Shirt, torso and legs for Pants,
    /// only the UpperTorso otherwise.
    /// </summary>
    public static Part[] PartsForGarment(RobloxTemplateMap.Garment garment)
    {
        switch (garment)
        {
            case RobloxTemplateMap.Garment.Shirt:
                return new Part[]
                {
                    Part.UpperTorso,
                    Part.LowerTorso,
                    Part.LeftUpperArm, Part.LeftLowerArm, Part.LeftHand,
                    Part.RightUpperArm, Part.RightLowerArm, Part.RightHand,
                };

            case RobloxTemplateMap.Garment.Pants:
                return new Part[]
                {
                    Part.UpperTorso,
                    Part.LowerTorso,
                    Part.LeftUpperLeg, Part.LeftLowerLeg, Part.LeftFoot,
                    Part.RightUpperLeg, Part.RightLowerLeg, Part.RightFoot,
                };

            default:
                // Every call returns a fresh array, so callers may change it without affecting
                // later calls.
                return new Part[] { Part.UpperTorso };
        }
    }

    private static readonly Dictionary<Part, RobloxTemplateMap.Part> groupOf = new Dictionary<Part, RobloxTemplateMap.Part>();
    private static readonly Dictionary<Part, int> segmentOf = new Dictionary<Part, int>();
    private static readonly Dictionary<Part, RectInt[]> faceRects = new Dictionary<Part, RectInt[]>();
    private static readonly Dictionary<Part, bool[]> faceExported = new Dictionary<Part, bool[]>();
    private static readonly Dictionary<Part, Vector3> partCenter = new Dictionary<Part, Vector3>();
    private static readonly Dictionary<Part, Vector3> partSize = new Dictionary<Part, Vector3>();

    static RobloxR15Map()
    {
        // Must run before any Register call, because Register reads these arrays; field
        // initializers such as InternalUpCapRect run earlier still, before this body.
        TorsoSegmentPixels = SegmentPixelsFrom(RobloxTemplateMap.FaceRect(RobloxTemplateMap.Part.Torso, RobloxTemplateMap.Face.Front), RobloxTemplateMap.TorsoDashRows);
        // Every limb group (both arms and both legs) is cut with the RightArm front rect, so they
        // all share one set of segment heights.
        LimbSegmentPixels = SegmentPixelsFrom(RobloxTemplateMap.FaceRect(RobloxTemplateMap.Part.RightArm, RobloxTemplateMap.Face.Front), RobloxTemplateMap.LimbDashRows);

        Register(Part.UpperTorso, RobloxTemplateMap.Part.Torso, 0);
        Register(Part.LowerTorso, RobloxTemplateMap.Part.Torso, 1);
        // Segment indices 0 to 2 must exist in LimbSegmentPixels; fewer cuts would throw from this
        // static constructor and leave the whole class unusable.
        Register(Part.LeftUpperArm, RobloxTemplateMap.Part.LeftArm, 0);
        Register(Part.LeftLowerArm, RobloxTemplateMap.Part.LeftArm, 1);
        Register(Part.LeftHand, RobloxTemplateMap.Part.LeftArm, 2);
        Register(Part.RightUpperArm, RobloxTemplateMap.Part.RightArm, 0);
        Register(Part.RightLowerArm, RobloxTemplateMap.Part.RightArm, 1);
        Register(Part.RightHand, RobloxTemplateMap.Part.RightArm, 2);
        Register(Part.LeftUpperLeg, RobloxTemplateMap.Part.LeftLeg, 0);
        Register(Part.LeftLowerLeg, RobloxTemplateMap.Part.LeftLeg, 1);
        Register(Part.LeftFoot, RobloxTemplateMap.Part.LeftLeg, 2);
        Register(Part.RightUpperLeg, RobloxTemplateMap.Part.RightLeg, 0);
        Register(Part.RightLowerLeg, RobloxTemplateMap.Part.RightLeg, 1);
        Register(Part.RightFoot, RobloxTemplateMap.Part.RightLeg, 2);
    }

    /// <summary>Segment heights, in pixels, of each limb strip, top to bottom.</summary>
    public static readonly int[] LimbSegmentPixels;

    /// <summary>Same, for the Torso strip.</summary>
    public static readonly int[] TorsoSegmentPixels;

    /// <summary>Cuts a strip at every dash row that lies strictly inside it (and below the
    /// previous cut) and returns the heights of the resulting segments, top to bottom.</summary>
    private static int[] SegmentPixelsFrom(RectInt frontRect, int[] dashRows)
    {
        // Strip coordinates are in template pixels; the rect's y is its top edge and y grows
        // downward.
        int top = frontRect.y;
        int bottom = frontRect.y + frontRect.height;
        List<int> boundaries = new List<int>();
        int previous = top;
        for (int i = 0; i < dashRows.Length; i++)
        {
            int row = dashRows[i];
            // Rows out of order, duplicated, or lying on or outside the strip edges are ignored
            // instead of producing zero or negative heights. Top 10, height 64 with rows {30, 50}
            // gives 20, 20, 24.
            if (row <= previous || row >= bottom) continue;   // (outside the rest of this strip)
            boundaries.Add(row - previous);
            previous = row;
        }
        // This always adds one last segment, so with no usable dash rows the result is the whole
        // strip height as a single segment.
        boundaries.Add(bottom - previous);               // the final bottom edge

        int[] result = new int[boundaries.Count];
        for (int i = 0; i < boundaries.Count; i++) result[i] = boundaries[i];
        return result;
    }

    private static void Register(Part part, RobloxTemplateMap.Part group, int segment)
    {
        groupOf[part] = group;
        segmentOf[part] = segment;

        int[] segments = SegmentPixelsForGroup(group);
        int segmentCount = segments.Length;
        RectInt[] allFaceRects = new RectInt[RobloxTemplateMap.AllFaces.Length];
        bool[] allExported = new bool[RobloxTemplateMap.AllFaces.Length];

        int localTop = 0;
        // Pixel offset of this segment within the strip: with segments {20, 20, 24}, segment 2
        // starts at 40.
        for (int i = 0; i < segment; i++) localTop += segments[i];
        int localH = segments[segment];

        for (int i = 0; i < RobloxTemplateMap.AllFaces.Length; i++)
        {
            RobloxTemplateMap.Face face = RobloxTemplateMap.AllFaces[i];
            RectInt parent = RobloxTemplateMap.FaceRect(group, face);

            if (face == RobloxTemplateMap.Face.Up)
            {
                // Only the top segment owns the group's top cap; every other segment's
                // Up face is mapped onto InternalUpCapRect.
                if (segment == 0)
                {
                    allFaceRects[i] = parent;
                    allExported[i] = true;
                }
                else
                {
                    // Internal caps all share one parking rect, so every one of these faces
                    // samples the same pixels.
                    allFaceRects[i] = InternalUpCapRect;
                    allExported[i] = false;
                }
                continue;
            }

            if (face == RobloxTemplateMap.Face.Down)
            {
                // The bottom cap belongs to the last segment, so which part owns it depends on how
                // many segments the dash rows produced.
                if (segment == segmentCount - 1)
                {
                    allFaceRects[i] = parent;
                    allExported[i] = true;
                }
                else
                {
                    allFaceRects[i] = InternalDownCapRect;
                    allExported[i] = false;
                }
                continue;
            }

            // A side face every segment of this group shares: the parent's own x/width,
            // this segment's own y/height.
            allFaceRects[i] = new RectInt(parent.x, parent.y + localTop, parent.width, localH);
            allExported[i] = true;
        }

        faceRects[part] = allFaceRects;
        faceExported[part] = allExported;

        // 64 pixels per stud: a 20-px segment is 0.3125 studs tall.
        const float pixelSize = 1f / 64f;
        float height = localH * pixelSize;
        float widthZ, depthX, baseEdge;
        switch (group)
        {
            case RobloxTemplateMap.Part.Torso:
                baseEdge = TorsoTopY; depthX = 0f; widthZ = TorsoWidth; break;
            case RobloxTemplateMap.Part.LeftArm:
                baseEdge = ArmTopY; depthX = -ArmX; widthZ = LimbWidth; break;
            case RobloxTemplateMap.Part.RightArm:
                baseEdge = ArmTopY; depthX = ArmX; widthZ = LimbWidth; break;
            case RobloxTemplateMap.Part.LeftLeg:
                baseEdge = LegTopY; depthX = -LegX; widthZ = LimbWidth; break;
            default:
                baseEdge = LegTopY; depthX = LegX; widthZ = LimbWidth; break;
        }

        float offsetFromBase = 0f;
        for (int i = 0; i < segment; i++) offsetFromBase += segments[i] * pixelSize;
        // Stacks downward from the group's top edge. With arm segments {20, 20, 24}, segment 1 has
        // offset 0.3125 and height 0.3125, so centerY = 1 - 0.3125 - 0.15625 = 0.53125.
        float centerY = baseEdge - offsetFromBase - height * 0.5f;

        partCenter[part] = new Vector3(depthX, centerY, 0f);
        // Height comes from template pixels; the other two dimensions are fixed per group.
        partSize[part] = new Vector3(widthZ, height, (group == RobloxTemplateMap.Part.Torso) ? TorsoDepth : LimbDepth);
    }

    /// <summary>Segment-height array for a group: TorsoSegmentPixels for the Torso, LimbSegmentPixels otherwise.</summary>
    public static int[] SegmentPixelsForGroup(RobloxTemplateMap.Part group)
    {
        switch (group)
        {
            case RobloxTemplateMap.Part.Torso: return TorsoSegmentPixels;
            // Anything that is not Torso, including None, gets the limb heights.
            default: return LimbSegmentPixels;
        }
    }

    public static RobloxTemplateMap.Part GroupForPart(Part part)
    {
        // Unregistered parts (Head, None) report group None, which SegmentCount turns into 0.
        return groupOf.TryGetValue(part, out RobloxTemplateMap.Part group) ? group : RobloxTemplateMap.Part.None;
    }

    /// <summary>0 = top segment, SegmentCount-1 = bottom segment; -1 for unregistered parts.</summary>
    public static int SegmentIndex(Part part)
    {
        return segmentOf.TryGetValue(part, out int index) ? index : -1;
    }

    public static int SegmentCount(Part part)
    {
        RobloxTemplateMap.Part group = GroupForPart(part);
        return group == RobloxTemplateMap.Part.None ? 0 : SegmentPixelsForGroup(group).Length;
    }

    /// <summary>This part's template rect for a face; an empty rect for unregistered parts.</summary>
    public static RectInt FaceRect(Part part, RobloxTemplateMap.Face face)
    {
        if (!faceRects.TryGetValue(part, out RectInt[] rects)) return new RectInt(0, 0, 0, 0);
        // Indexed by FaceIndex, so face order here has to match how Register filled the array from
        // AllFaces.
        return rects[RobloxTemplateMap.FaceIndex(face)];
    }

    /// <summary>Whether this face maps onto the real template for this part. Side faces always
    /// do; the Up cap only for the group's top segment and the Down cap only for its bottom
    /// segment - other segments' caps map onto InternalUpCapRect/InternalDownCapRect.</summary>
    public static bool IsExportedFace(Part part, RobloxTemplateMap.Face face)
    {
        // False for unregistered parts, so the Head never counts as exporting a face.
        return faceExported.TryGetValue(part, out bool[] exported) && exported[RobloxTemplateMap.FaceIndex(face)];
    }

    /// <summary>64-px square used for every non-top segment's Up face.</summary>
    public static readonly RectInt InternalUpCapRect = new RectInt(8, 8, 64, 64);

    /// <summary>64-px square used for every non-bottom segment's Down face.</summary>
    public static readonly RectInt InternalDownCapRect = new RectInt(8, 80, 64, 64);

    /// <summary>Studs-space center of this part's block; zero for unregistered parts.</summary>
    public static Vector3 PartCenter(Part part)
    {
        return partCenter.TryGetValue(part, out Vector3 center) ? center : Vector3.zero;
    }

    /// <summary>Studs-space width (X), height (Y), and depth (Z) of this part's own block -
    /// see PartCenter.</summary>
    public static Vector3 PartSize(Part part)
    {
        return partSize.TryGetValue(part, out Vector3 size) ? size : Vector3.zero;
    }

    /// <summary>Human-readable part name; "None" for Part.None.</summary>
    public static string PartName(Part part)
    {
        switch (part)
        {
            case Part.Head: return "Head";
            case Part.UpperTorso: return "UpperTorso";
            case Part.LowerTorso: return "LowerTorso";
            case Part.LeftUpperArm: return "LeftUpperArm";
            case Part.LeftLowerArm: return "LeftLowerArm";
            case Part.LeftHand: return "LeftHand";
            case Part.RightUpperArm: return "RightUpperArm";
            case Part.RightLowerArm: return "RightLowerArm";
            case Part.RightHand: return "RightHand";
            case Part.LeftUpperLeg: return "LeftUpperLeg";
            case Part.LeftLowerLeg: return "LeftLowerLeg";
            case Part.LeftFoot: return "LeftFoot";
            case Part.RightUpperLeg: return "RightUpperLeg";
            case Part.RightLowerLeg: return "RightLowerLeg";
            case Part.RightFoot: return "RightFoot";
            default: return "None";
        }
    }

    /// <summary>The exported object name for this part - PartName plus "_Geo".
    /// "None" when the part itself is None.</summary>
    public static string GeoName(Part part)
    {
        return part == Part.None ? "None" : PartName(part) + "_Geo";
    }

    /// <summary>
    /// Maps a submesh name to a part: lower-cases, strips spaces/underscores/dashes/dots, then
    /// checks the part names by substring in a fixed order (first match wins) - e.g.
    /// "LeftHand.002" -> LeftHand, "UpperTorso_Shadow" -> UpperTorso. Anything else returns None.
    /// </summary>
    public static Part PartForSubmeshName(string name)
    {
        if (string.IsNullOrEmpty(name)) return Part.None;

        // Separators are removed before matching, so "Left_Upper-Arm" and "left upper arm" both
        // reduce to "leftupperarm".
        string key = name.ToLowerInvariant().Replace(" ", "").Replace("_", "").Replace("-", "").Replace(".", "");
        if (key.Contains("leftupperarm")) return Part.LeftUpperArm;
        if (key.Contains("leftlowerarm")) return Part.LeftLowerArm;
        if (key.Contains("lefthand")) return Part.LeftHand;
        if (key.Contains("rightupperarm")) return Part.RightUpperArm;
        if (key.Contains("rightlowerarm")) return Part.RightLowerArm;
        if (key.Contains("righthand")) return Part.RightHand;
        if (key.Contains("leftupperleg")) return Part.LeftUpperLeg;
        if (key.Contains("leftlowerleg")) return Part.LeftLowerLeg;
        if (key.Contains("leftfoot")) return Part.LeftFoot;
        if (key.Contains("rightupperleg")) return Part.RightUpperLeg;
        if (key.Contains("rightlowerleg")) return Part.RightLowerLeg;
        if (key.Contains("rightfoot")) return Part.RightFoot;
        if (key.Contains("uppertorso")) return Part.UpperTorso;
        if (key.Contains("lowertorso")) return Part.LowerTorso;
        // Checked last so a name containing another part's name maps to that part first; any other
        // name containing "head" still maps to Head.
        if (key.Contains("head")) return Part.Head;
        return Part.None;
    }

    /// <summary>
    /// Sanity check. Returns true when every strip's segments sum to that strip's front-face
    /// height, the parts of each group tile the group's side-face rects with no gap or overlap,
    /// exactly one part per group exports each cap, and every exported rect stays inside the
    /// 585x559 canvas without touching the internal-cap rects. Logs one Debug.LogWarning per
    /// problem (never throws).
    /// </summary>
    public static bool Validate()
    {
        const float pixelSize = 1f / 64f;
        const float tolerance = 1e-4f;
        bool ok = true;

        RobloxTemplateMap.Part[] checkedGroups = new RobloxTemplateMap.Part[]
        {
            RobloxTemplateMap.Part.Torso, RobloxTemplateMap.Part.LeftArm, RobloxTemplateMap.Part.RightArm,
            RobloxTemplateMap.Part.LeftLeg, RobloxTemplateMap.Part.RightLeg,
        };
        foreach (RobloxTemplateMap.Part group in checkedGroups)
        {
            int[] segments = SegmentPixelsForGroup(group);
            RectInt parentRect = RobloxTemplateMap.FaceRect(group, RobloxTemplateMap.Face.Front);

            int sum = 0;
            foreach (int px in segments) sum += px;
            // Compares pixels only; dash rows dropped by SegmentPixelsFrom can never make this
            // fail, because the last segment absorbs the remainder.
            if (sum != parentRect.height)
            {
                Debug.LogWarning("[RobloxR15Map] " + group + " segments sum to " + sum + " px, expected " + parentRect.height + ".");
                ok = false;
            }

            // Every part in this group, segment order (top to bottom)
            List<Part> members = new List<Part>();
            foreach (Part part in AllParts)
                if (GroupForPart(part) == group) members.Add(part);
            members.Sort((a, b) => SegmentIndex(a).CompareTo(SegmentIndex(b)));

            if (members.Count != segments.Length)
            {
                Debug.LogWarning("[RobloxR15Map] " + group + " has " + members.Count + " parts for " + segments.Length + " segments.");
                ok = false;
                // Skips the remaining checks for this group, because the per-segment comparisons
                // below would pair parts with the wrong segments.
                continue;
            }

            float heightSum = 0f;
            foreach (Part part in members) heightSum += PartSize(part).y;
            float expectedHeight = parentRect.height * pixelSize;
            // A float tolerance is used because the heights are sums of pixel counts times 1/64.
            if (Mathf.Abs(heightSum - expectedHeight) > tolerance)
            {
                Debug.LogWarning("[RobloxR15Map] " + group + " stud heights sum to " + heightSum + ", expected " + expectedHeight + ".");
                ok = false;
            }

            foreach (RobloxTemplateMap.Face face in RobloxTemplateMap.SideFaces)
            {
                RectInt parent = RobloxTemplateMap.FaceRect(group, face);
                // Walks the parts top to bottom; each part's rect must start exactly where the
                // previous one ended.
                int expectedY = parent.y;
                foreach (Part part in members)
                {
                    RectInt rect = FaceRect(part, face);
                    if (rect.x != parent.x || rect.width != parent.width)
                    {
                        Debug.LogWarning("[RobloxR15Map] " + part + " " + face + " x/width does not match its parent rect.");
                        ok = false;
                    }
                    if (rect.y != expectedY)
                    {
                        Debug.LogWarning("[RobloxR15Map] " + part + " " + face + " starts at y=" + rect.y + ", expected " + expectedY + " (gap or overlap).");
                        ok = false;
                    }
                    expectedY = rect.y + rect.height;
                }
                if (expectedY != parent.y + parent.height)
                {
                    Debug.LogWarning("[RobloxR15Map] " + group + " " + face + " bands end at y=" + expectedY + ", expected " + (parent.y + parent.height) + ".");
                    ok = false;
                }
            }

            int topCapCount = 0, bottomCapCount = 0;
            foreach (Part part in members)
            {
                if (IsExportedFace(part, RobloxTemplateMap.Face.Up)) topCapCount++;
                if (IsExportedFace(part, RobloxTemplateMap.Face.Down)) bottomCapCount++;
            }
            if (topCapCount != 1 || bottomCapCount != 1)
            {
                Debug.LogWarning("[RobloxR15Map] " + group + " exports " + topCapCount + " top cap(s) and " + bottomCapCount + " bottom cap(s); expected 1 and 1.");
                ok = false;
            }
        }

        // Only exported faces are checked: internal caps sit on the parking rects on purpose and
        // would always fail the overlap test.
        foreach (Part part in ClothingParts)
        {
            foreach (RobloxTemplateMap.Face face in RobloxTemplateMap.AllFaces)
            {
                if (!IsExportedFace(part, face)) continue;
                RectInt rect = FaceRect(part, face);
                // Width and height must be positive, and the far edges may reach 585 and 559 but
                // not go past them.
                if (rect.width <= 0 || rect.height <= 0 || rect.x < 0 || rect.y < 0 || rect.x + rect.width > 585 || rect.y + rect.height > 559)
                {
                    Debug.LogWarning("[RobloxR15Map] " + part + " " + face + " rect " + rect + " is out of the 585x559 canvas.");
                    ok = false;
                }
                if (Overlaps(rect, InternalUpCapRect) || Overlaps(rect, InternalDownCapRect))
                {
                    Debug.LogWarning("[RobloxR15Map] " + part + " " + face + " rect " + rect + " overlaps an internal-cap parking rect.");
                    ok = false;
                }
            }
        }
        return ok;
    }

    private static bool Overlaps(RectInt a, RectInt b)
    {
        // Uses half-open bounds, so rects that only share an edge do not count as overlapping.
        return a.x < b.x + b.width && b.x < a.x + a.width && a.y < b.y + b.height && b.y < a.y + a.height;
    }

    /// <summary>The fourteen body parts (every part except the Head) that clothing covers.</summary>
    public static readonly Part[] ClothingParts = new Part[]
    {
        Part.UpperTorso, Part.LowerTorso,
        Part.LeftUpperArm, Part.LeftLowerArm, Part.LeftHand,
        Part.RightUpperArm, Part.RightLowerArm, Part.RightHand,
        Part.LeftUpperLeg, Part.LeftLowerLeg, Part.LeftFoot,
        Part.RightUpperLeg, Part.RightLowerLeg, Part.RightFoot,
    };
}
