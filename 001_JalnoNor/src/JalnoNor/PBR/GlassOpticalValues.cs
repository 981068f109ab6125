using System;

namespace JalnoNor.PBR
{
    /// <summary>
    /// The see-through part of a glass material: how much light passes (transmission, 0 opaque to
    /// 1 fully clear), its index of refraction and a frosting amount.
    /// </summary>
    [Serializable]
    public class GlassOpticalValues
    {
        public float transmission;
        public float ior = 1.5f;
        public float frost;
    }
}
