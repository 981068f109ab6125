/*
 * Holds the mesh's base material (albedo, metallic, roughness, AO, height) beneath all layers,
 * with checks for the untouched default, copying between instances, and clamping into the 0..1
 * range. BaseMaterialPreset.Apply writes these fields and then calls Clamp.
 */
using System;
using UnityEngine;

#pragma warning disable 1591

namespace JalnoNor.PBR
{
    /// <summary>
    /// The mesh's own material underneath all layers - what it looks like with nothing painted,
    /// and what's left after the wear tools chip paint away.
    /// </summary>
    [Serializable]
    public class BaseMaterialValues
    {
        public Color albedo    = new Color(0.5f, 0.5f, 0.5f, 1f);
        public float metallic;
        public float rough     = 0.5f;
        public float ao        = 1f;
        public float height    = 0.5f; // neutral 0.5, not 0

        public bool IsDefault()
        {
            // These constants must match the field initializers above, or a freshly constructed
            // instance would not report itself as default.
            return ApproximatelyColor(albedo, new Color(0.5f, 0.5f, 0.5f, 1f))
                && Mathf.Approximately(metallic, 0f)
                && Mathf.Approximately(rough, 0.5f)
                && Mathf.Approximately(ao, 1f)
                && Mathf.Approximately(height, 0.5f);
        }

        public BaseMaterialValues Clone()
        {
            // Every field is a value type, so the clone shares no state with this instance.
            return new BaseMaterialValues
            {
                albedo   = albedo,
                metallic = metallic,
                rough    = rough,
                ao       = ao,
                height   = height,
            };
        }

        public void CopyFrom(BaseMaterialValues other)
        {
            // A null source leaves all current values unchanged.
            if (other == null) return;
            albedo   = other.albedo;
            metallic = other.metallic;
            rough    = other.rough;
            ao       = other.ao;
            height   = other.height;
        }

        public void Clamp()
        {
            metallic = Mathf.Clamp01(metallic);
            rough    = Mathf.Clamp01(rough);
            ao       = Mathf.Clamp01(ao);
            height   = Mathf.Clamp01(height);
            // Alpha is forced to 1, so (1.2, -0.1, 0.5, 0.3) becomes (1, 0, 0.5, 1).
            albedo   = new Color(Mathf.Clamp01(albedo.r), Mathf.Clamp01(albedo.g), Mathf.Clamp01(albedo.b), 1f);
        }

        static bool ApproximatelyColor(Color a, Color b)
        {
            // Alpha is not compared.
            return Mathf.Approximately(a.r, b.r)
                && Mathf.Approximately(a.g, b.g)
                && Mathf.Approximately(a.b, b.b);
        }
    }
}
