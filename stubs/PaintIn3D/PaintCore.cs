// Stand-in for the PaintCore part of the Paint in 3D asset (CwBlendMode, CwSlot, CwChannel): values kept.
using UnityEngine;

namespace PaintCore
{
    /// <summary>A texture channel.</summary>
    public enum CwChannel
    {
        Red,
        Green,
        Blue,
        Alpha
    }

    /// <summary>How painted colour combines with the texture, and on which channels.</summary>
    public struct CwBlendMode
    {
        public const int ALPHA_BLEND = 0;
        public const int MAXIMUM = 1;

        /// <summary>Which blend this is (ALPHA_BLEND, MAXIMUM).</summary>
        public int Index;

        /// <summary>Per-channel weights (1 = the channel is written).</summary>
        public Vector4 Channels;

        public static CwBlendMode AlphaBlend(Vector4 channels) => new CwBlendMode { Index = ALPHA_BLEND, Channels = channels };

        public static CwBlendMode Max(Vector4 channels) => new CwBlendMode { Index = MAXIMUM, Channels = channels };
    }

    /// <summary>A material slot: the submesh's material index and the texture property painted.</summary>
    public class CwSlot
    {
        public int Index;
        public string Name;

        public CwSlot(int index, string name)
        {
            Index = index;
            Name = name;
        }
    }
}
