using System;
using UnityEngine;

/// <summary>
/// Bakes the walk and wave animations onto the rebuilt rig and registers them as legacy clips on
/// the rig root, so the viewport's model-animation controls can drive them like any other clip.
///
/// Both animations are purely transformational and ride on the modular rig via
/// <see cref="RobloxRigBuilder"/>'s part names.
/// </summary>
public class RobloxAnimationBuilder : MonoBehaviour
{
    public float walkCycleSeconds = 1f;
    public float walkArmSwingDegrees = 40f;
    public float walkLegSwingDegrees = 35f;

    public float waveSeconds = 2.4f;
    public float waveRaiseDegrees = 160f;
    public float waveWiggleDegrees = 12f;
    public float waveWiggleHz = 3f;
    public float waveRampFraction = 0.2f;

    /// <summary>Height above the part's pivot at which an arm swings: the upper arm's top, so
    /// raising it lifts the whole arm the way a shoulder does.</summary>
    public float armPivotY = 0.5f;
    /// <summary>Height above the part's pivot of a leg joint: the top of that leg, its hip.</summary>
    public float legPivotY = 1f;

    /// <summary>Keys per second of clip.</summary>
    public int samplesPerSecond = 30;

    /// <summary>
    /// Registers the clips on <paramref name="rigRoot"/>'s Animation component (creating one if
    /// needed), addressing each body part by its default part name.
    /// </summary>
    public void AddAnimations(GameObject rigRoot, RobloxRigBuilder rig)
    {
        AddAnimations(rigRoot, rig, DefaultPathFor);
    }

    public string DefaultPathFor(RobloxTemplateMap.Part part)
    {
        return RobloxTemplateMap.PartName(part);
    }

    /// <summary>
    /// Registers the clips on <paramref name="rigRoot"/>'s Animation component (creating one if
    /// needed). <paramref name="pathFor"/> maps each body part to the child path the animation
    /// should address; nothing is added when it is null.
    /// </summary>
    public void AddAnimations(GameObject rigRoot, RobloxRigBuilder rig,
        Func<RobloxTemplateMap.Part, string> pathFor)
    {
        if (rigRoot == null || rig == null || pathFor == null)
        {
            return;
        }

        Animation anim = rigRoot.GetComponent<Animation>();
        if (anim == null)
        {
            anim = rigRoot.AddComponent<Animation>();
        }
        // Clips are loaded but not played, so the rig keeps its bind pose until a control starts
        // one.
        anim.playAutomatically = false;

        AnimationClip walk = BuildWalkClip(rig, pathFor);
        AnimationClip wave = BuildWaveClip(rig, pathFor);

        anim.AddClip(walk, walk.name);
        anim.AddClip(wave, wave.name);
        // Walk is the default clip.
        anim.clip = walk;

        // Leave the rig posed at bind time until something explicitly plays a clip - otherwise a
        // baked clip can start moving the limbs at scene load.
        anim.Stop();
        anim.enabled = false;
    }

    /// <summary>Builds the walk clip against the default part names.</summary>
    public AnimationClip BuildWalkClip(RobloxRigBuilder rig)
    {
        return BuildWalkClip(rig, DefaultPathFor);
    }

    public AnimationClip BuildWalkClip(RobloxRigBuilder rig,
        Func<RobloxTemplateMap.Part, string> pathFor)
    {
        AnimationClip clip = NewClip("Walk");
        // The 0.01 floor keeps a zero or negative cycle length from dividing by zero; a 1 s cycle
        // gives omega = 2π, one full swing per second.
        float omega = 2f * Mathf.PI / Mathf.Max(0.01f, walkCycleSeconds);

        // Opposite arms and legs swing out of phase, the standard in-place walk cycle.
        BakeJointSwing(clip, rig, RobloxTemplateMap.Part.RightArm, armPivotY, Vector3.right,
            t => walkArmSwingDegrees * Mathf.Sin(omega * t), walkCycleSeconds, pathFor);
        BakeJointSwing(clip, rig, RobloxTemplateMap.Part.LeftArm, armPivotY, Vector3.right,
            t => -walkArmSwingDegrees * Mathf.Sin(omega * t), walkCycleSeconds, pathFor);
        BakeJointSwing(clip, rig, RobloxTemplateMap.Part.RightLeg, legPivotY, Vector3.right,
            t => -walkLegSwingDegrees * Mathf.Sin(omega * t), walkCycleSeconds, pathFor);
        BakeJointSwing(clip, rig, RobloxTemplateMap.Part.LeftLeg, legPivotY, Vector3.right,
            t => walkLegSwingDegrees * Mathf.Sin(omega * t), walkCycleSeconds, pathFor);
        // Run after all curves are set, since it works across the finished rotation curves.
        clip.EnsureQuaternionContinuity();
        return clip;
    }

    public AnimationClip BuildWaveClip(RobloxRigBuilder rig)
    {
        return BuildWaveClip(rig, DefaultPathFor);
    }

    public AnimationClip BuildWaveClip(RobloxRigBuilder rig,
        Func<RobloxTemplateMap.Part, string> pathFor)
    {
        AnimationClip clip = NewClip("Wave");
        BakeJointSwing(clip, rig, RobloxTemplateMap.Part.RightArm, armPivotY, Vector3.forward,
            WaveAngle, waveSeconds, pathFor);
        clip.EnsureQuaternionContinuity();
        return clip;
    }

    /// <summary>
    /// Raise, wiggle, lower - with smooth easing over the raise and lower.
    /// </summary>
    public float WaveAngle(float t)
    {
        float total = Mathf.Max(0.01f, waveSeconds);
        // The ramp is capped below 0.5 so the raise and the lower cannot overlap and the middle
        // section's divisor 1 - 2*ramp stays positive.
        float ramp = Mathf.Clamp(waveRampFraction, 0.01f, 0.45f);
        float u = Mathf.Clamp01(t / total);

        if (u < ramp)
        {
            return waveRaiseDegrees * Mathf.SmoothStep(0f, 1f, u / ramp);
        }
        // The lower mirrors the raise: at u = 1 the angle is back at zero, so the looping clip has
        // no jump.
        if (u > 1f - ramp)
        {
            return waveRaiseDegrees * Mathf.SmoothStep(0f, 1f, (1f - u) / ramp);
        }

        // Wiggle time is measured from the end of the raise so its phase starts at zero there;
        // with 2.4 s and ramp 0.2 it starts at 0.48 s.
        float wiggleElapsed = t - ramp * total;
        // The envelope is a half sine over the middle section, so the wiggle starts and ends at
        // zero amplitude and joins the ramps without a jump.
        float envelope = Mathf.Sin(Mathf.PI * (u - ramp) / (1f - (2f * ramp)));
        return waveRaiseDegrees
               + (envelope * waveWiggleDegrees * Mathf.Sin(2f * Mathf.PI * waveWiggleHz * wiggleElapsed));
    }

    ///<summary>The point a joint rotates about: the part's centre raised by the shoulder or hip
    /// height.</summary>
    public Vector3 JointFor(RobloxRigBuilder rig, RobloxTemplateMap.Part part, float pivotY)
    {
        // Arms use 0.5 and legs 1 by default, so arms turn at their top and legs at their hip.
        return rig.PartCenter(part) + new Vector3(0f, pivotY, 0f);
    }

    /// <summary>
    /// Rotates the part by <paramref name="angleAt"/> about its joint and bakes the result as
    /// three position and four rotation curves. A rotation R about the joint J is the rotation R
    /// plus the offset J - R * J.
    /// </summary>
    public void BakeJointSwing(AnimationClip clip, RobloxRigBuilder rig, RobloxTemplateMap.Part part,
        float pivotY, Vector3 axis, Func<float, float> angleAt, float duration,
        Func<RobloxTemplateMap.Part, string> pathFor)
    {
        // A null or empty path means this part is not addressed and gets no curves.
        string path = pathFor != null ? pathFor(part) : null;
        if (string.IsNullOrEmpty(path))
        {
            return;
        }

        Vector3 joint = JointFor(rig, part, pivotY);
        // At least two intervals so the curve has a start and an end; 1 s at 30 per second gives
        // 30 intervals and 31 keys.
        int samples = Mathf.Max(2, Mathf.CeilToInt(duration * Mathf.Max(1, samplesPerSecond)));
        // One key per sample plus the end key, for each of the three position and four rotation
        // components.
        Keyframe[] kx = new Keyframe[samples + 1], ky = new Keyframe[samples + 1], kz = new Keyframe[samples + 1];
        Keyframe[] rx = new Keyframe[samples + 1], ry = new Keyframe[samples + 1];
        Keyframe[] rz = new Keyframe[samples + 1], rw = new Keyframe[samples + 1];

        // Identity as the starting reference means the first key takes the sign with a positive
        // w-side dot product.
        Quaternion previous = Quaternion.identity;

        for (int i = 0; i <= samples; i++)
        {
            // The last key lands exactly on the duration, so the loop closes on the same pose it
            // opened with.
            float t = duration * i / samples;
            Quaternion rotation = Quaternion.AngleAxis(angleAt(t), axis);
            if (Quaternion.Dot(rotation, previous) < 0f)
            {
                // q and -q are the same rotation, but interpolating between opposite signs goes
                // the long way round, so each key keeps the sign of the one before it.
                rotation = new Quaternion(-rotation.x, -rotation.y, -rotation.z, -rotation.w);
            }
            previous = rotation;

            // Rotating about the joint instead of the pivot needs this offset; at zero angle it is
            // zero, so the part stays at its bind position.
            Vector3 position = joint - (rotation * joint);
            kx[i] = new Keyframe(t, position.x);
            ky[i] = new Keyframe(t, position.y);
            kz[i] = new Keyframe(t, position.z);
            rx[i] = new Keyframe(t, rotation.x);
            ry[i] = new Keyframe(t, rotation.y);
            rz[i] = new Keyframe(t, rotation.z);
            rw[i] = new Keyframe(t, rotation.w);
        }

        clip.SetCurve(path, typeof(Transform), "localPosition.x", Smooth(kx));
        clip.SetCurve(path, typeof(Transform), "localPosition.y", Smooth(ky));
        clip.SetCurve(path, typeof(Transform), "localPosition.z", Smooth(kz));
        clip.SetCurve(path, typeof(Transform), "localRotation.x", Smooth(rx));
        clip.SetCurve(path, typeof(Transform), "localRotation.y", Smooth(ry));
        clip.SetCurve(path, typeof(Transform), "localRotation.z", Smooth(rz));
        clip.SetCurve(path, typeof(Transform), "localRotation.w", Smooth(rw));
    }

    private AnimationClip NewClip(string name)
    {
        AnimationClip clip = new AnimationClip();
        clip.name = name;
        // Legacy clips are required by the Animation component these are added to.
        clip.legacy = true;
        clip.wrapMode = WrapMode.Loop;
        return clip;
    }

    /// <summary>Auto (smooth) tangents, forced rather than trusting the curve default.</summary>
    private static AnimationCurve Smooth(Keyframe[] keys)
    {
        AnimationCurve curve = new AnimationCurve(keys);

        for (int i = 0; i < keys.Length; i++)
        {
            // Weight 0 gives the auto tangent at each key, so the sampled sine stays smooth
            // between keys.
            curve.SmoothTangents(i, 0f);
        }

        return curve;
    }
}
