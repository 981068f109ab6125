using UnityEngine;

namespace JalnoNor.AssetForge
{
    /// <summary>
    /// The twelve edges of the sky cube, each naming the two faces that share it, the side of
    /// each face it runs along, and whether the two faces walk it in opposite directions.
    /// </summary>
    public static class CubeEdges
    {
        /// <summary>Face sides: 0 bottom (v = 0), 1 right (u = 1), 2 top (v = 1), 3 left (u = 0).</summary>
        private const int Bottom = 0, Right = 1, Top = 2, Left = 3;

        /// <summary>One shared edge: face A's side, face B's side, and whether B runs it backwards.</summary>
        private struct Edge
        {
            public CubeFace faceA;
            public int sideA;
            public CubeFace faceB;
            public int sideB;
            public bool reversed;

            public Edge(CubeFace a, int sa, CubeFace b, int sb, bool rev)
            {
                faceA = a; sideA = sa; faceB = b; sideB = sb; reversed = rev;
            }
        }

        /// <summary>The twelve edges, worked out from <see cref="MeshBuild.FaceBasis"/>.</summary>
        private static readonly Edge[] Table =
        {
            new Edge(CubeFace.Up, Bottom, CubeFace.Front, Top, true),
            new Edge(CubeFace.Up, Right, CubeFace.Right, Top, true),
            new Edge(CubeFace.Up, Top, CubeFace.Back, Top, false),
            new Edge(CubeFace.Up, Left, CubeFace.Left, Top, false),
            new Edge(CubeFace.Down, Bottom, CubeFace.Back, Bottom, false),
            new Edge(CubeFace.Down, Right, CubeFace.Right, Bottom, false),
            new Edge(CubeFace.Down, Top, CubeFace.Front, Bottom, true),
            new Edge(CubeFace.Down, Left, CubeFace.Left, Bottom, true),
            new Edge(CubeFace.Front, Right, CubeFace.Left, Left, false),
            new Edge(CubeFace.Front, Left, CubeFace.Right, Right, false),
            new Edge(CubeFace.Back, Right, CubeFace.Right, Left, false),
            new Edge(CubeFace.Back, Left, CubeFace.Left, Right, false),
        };

        /// <summary>The two ends of one side of a face on a cube of the given size.</summary>
        private static void SideEnds(CubeFace face, int side, float size, out Vector3 start, out Vector3 end)
        {
            float u0 = side == Right ? 1f : 0f, v0 = side == Top ? 1f : 0f;
            float u1 = side == Left ? 0f : 1f, v1 = side == Bottom ? 0f : 1f;
            start = MeshBuild.CubeFaceCorner(face, u0, v0, size);
            end = MeshBuild.CubeFaceCorner(face, u1, v1, size);
        }

        /// <summary>
        /// Checks that every face side is in the table exactly once and that both faces of each
        /// edge put it at the same place on a cube of the given size.
        /// </summary>
        public static bool VerifyTable(float size, out string error)
        {
            error = "";
            int[] seen = new int[24];
            float eps = size * 1e-4f + 1e-4f;
            for (int i = 0; i < Table.Length; i++)
            {
                Edge e = Table[i];
                seen[(int)e.faceA * 4 + e.sideA]++;
                seen[(int)e.faceB * 4 + e.sideB]++;
                SideEnds(e.faceA, e.sideA, size, out Vector3 a0, out Vector3 a1);
                SideEnds(e.faceB, e.sideB, size, out Vector3 b0, out Vector3 b1);
                if (e.reversed) { Vector3 t = b0; b0 = b1; b1 = t; }
                if ((a0 - b0).magnitude > eps || (a1 - b1).magnitude > eps)
                {
                    error = "edge " + i + " (" + e.faceA + "/" + e.faceB + ") does not meet";
                    return false;
                }
            }
            for (int k = 0; k < 24; k++)
            {
                if (seen[k] != 1)
                {
                    error = (CubeFace)(k / 4) + " side " + (k % 4) + " listed " + seen[k] + " times";
                    return false;
                }
            }
            return true;
        }
    }
}
