using UnityEngine;

namespace JalnoNor.PBR
{
    public static class PhotoMeshStretchCut
    {
        public const float DefaultSlope = 4f;
        public const float MinSlope = 0.25f;
        public const float MaxSlope = 64f;

        // An edge counts as stretched when its depth drop, scaled by
        // referenceHeight, exceeds maxSlope times its run in the image plane.
        public static bool EdgeIsStretched(float zA, float zB, float runXY,
            float referenceHeight, float maxSlope)
        {
            // A zero or negative run, height or slope never counts as stretched, which also avoids
            // dividing by zero.
            if (runXY <= 0f) return false;
            if (referenceHeight <= 0f) return false;
            if (maxSlope <= 0f) return false;
            // A cross-multiplied form with no division. With drop 0.1, height 100 and run 1, 10 >
            // 4 × 1, so the edge is stretched at the default slope.
            return Mathf.Abs(zA - zB) * referenceHeight > maxSlope * runXY;
        }

        // One stretched edge marks the whole triangle as stretched.
        public static bool TriangleIsStretched(float z0, float z1, float z2,
            float run01, float run12, float run20, float referenceHeight, float maxSlope)
        {
            return EdgeIsStretched(z0, z1, run01, referenceHeight, maxSlope)
                || EdgeIsStretched(z1, z2, run12, referenceHeight, maxSlope)
                || EdgeIsStretched(z2, z0, run20, referenceHeight, maxSlope);
        }
    }
}
