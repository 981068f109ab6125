using System.Collections.Generic;
using UnityEngine;

namespace TriLibExporter.Objects
{
    /// <summary>The sampled keys of one model in one animation: its local transform and its blend shape weights over time.</summary>
    public class AnimationBinding
    {
        /// <summary>One sampled local transform.</summary>
        public struct TransformFrame
        {
            public float Time;
            public Vector3 LocalPosition;
            public Quaternion LocalRotation;
            public Vector3 LocalScale;
        }

        /// <summary>One sampled blend shape weight (0..100, as the renderer reports it).</summary>
        public struct BlendShapeFrame
        {
            public float Time;
            public float Weight;
        }

        public readonly List<TransformFrame> TransformFrames = new List<TransformFrame>();
        public readonly Dictionary<string, List<BlendShapeFrame>> BlendShapeFrames = new Dictionary<string, List<BlendShapeFrame>>();

        /// <summary>Records the model's current local transform at <paramref name="time"/>.</summary>
        public void AddTransformFrames(Model model, float time)
        {
            Transform t = model.GameObject.transform;
            TransformFrames.Add(new TransformFrame
            {
                Time = time,
                LocalPosition = t.localPosition,
                LocalRotation = t.localRotation,
                LocalScale = t.localScale,
            });
        }

        /// <summary>Records one blend shape's weight at <paramref name="time"/>.</summary>
        public void AddBlendShapeFrame(string blendShape, float weight, float time)
        {
            if (!BlendShapeFrames.TryGetValue(blendShape, out List<BlendShapeFrame> frames))
            {
                frames = new List<BlendShapeFrame>();
                BlendShapeFrames.Add(blendShape, frames);
            }
            frames.Add(new BlendShapeFrame { Time = time, Weight = weight });
        }
    }
}
