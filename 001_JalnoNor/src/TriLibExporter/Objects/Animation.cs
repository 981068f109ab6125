/*
 * Holds one exported animation clip: its length and framerate, plus an AnimationBinding of sampled
 * keys for each animated model, which callers fill in. The clip constructor copies the Unity
 * clip's name, length and frame rate.
 */
using System.Collections.Generic;

namespace TriLibExporter.Objects
{
    /// <summary>Represents an animation: the sampled keys of each animated model.</summary>
    public class Animation : ObjectBase
    {
        /// <summary>
        /// Keyed by model, so a model has at most one binding per animation.
        /// </summary>
        public readonly Dictionary<Model, AnimationBinding> AnimationBindings = new Dictionary<Model, AnimationBinding>();
        public readonly float Length;
        public readonly float Framerate;

        public Animation(AssetWriterContext assetWriterContext, string name, float length, float framerate) : base(assetWriterContext, name)
        {
            Length = length;
            Framerate = framerate;
        }

        public Animation(AssetWriterContext assetWriterContext, UnityEngine.AnimationClip clip) : this(assetWriterContext, clip.name, clip.length, clip.frameRate)
        {
        }
    }
}
