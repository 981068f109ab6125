using System.Text;
using UnityEngine;

/// <summary>
/// Procedurally builds legacy animation clips for a converted R15 rig.
///
/// The joint positions are not guessed offsets. They are derived from RobloxR15Map's part
/// centers and sizes, the same geometry the converter baked. Rotating a child bone about a
/// point derived from that data keeps it on the same seam for every converted rig.
///
/// Joint pivots:
///   Waist    = UpperTorso bottom    Wrist   = RightHand top
///   Neck     = UpperTorso top       Hip     = RightUpperLeg top
///   Shoulder = RightUpperArm top    Knee    = RightLowerLeg top
///   Elbow    = RightLowerArm top    Ankle   = RightFoot top
///
/// The motion itself is a handful of hinge angles that are plain functions of time.
///
/// Attach this script to the same GameObject as the Animation component:
///   var f = go.GetComponent<RobloxR15AnimationBuilder>();
///   f.AddAnimations(go);   // adds "Walk", "Wave", and "Joint Test" clips
/// </summary>
public class RobloxR15AnimationBuilder : MonoBehaviour
{
    /// <summary>One-hinge descriptor used internally to compose a chain's motion.</summary>
    public struct Hinge
    {
        public Vector3 pivot;      // rig-local studs, the joint about which this bone turns
        public Vector3 axis;       // rotation axis in that bone's own space
        public System.Func<float, float> angleAt; // degrees this hinge holds at time t

        public Hinge(Vector3 pivot, Vector3 axis, System.Func<float, float> angleAt)
        {
            this.pivot = pivot;
            this.axis = axis;
            this.angleAt = angleAt;
        }
    }

    // ---- tunable amplitudes ----
    public float walkCycleSeconds = 1.0f;
    public float walkArmSwingDegrees = 32f;
    public float walkElbowBendDegrees = 26f;
    public float walkLegSwingDegrees = 30f;
    public float walkKneeBendDegrees = 34f;
    public float walkAnkleCounterFraction = 0.35f; // foot held near-level vs. the lower leg
    public float walkTorsoTwistDegrees = 6f;

    public float waveSeconds = 2.4f;
    public float waveRaiseDegrees = 150f;
    public float waveElbowDegrees = 25f;
    public float waveWiggleDegrees = 16f;
    public float waveWiggleHz = 3f;
    public float waveRampFraction = 0.2f;   // up/hold/down windows as a fraction of the clip

    public float jointTestSlotSeconds = 1.1f;
    public float jointTestDegrees = 40f;

    public int samplesPerSecond = 30;       // authored pose rate; Unity interpolates between

    // ------------------------------------------------------------------ entry points

    /// <summary>Add the three procedural clips to rigRoot's Animation component. Never
    /// autoplays, so callers keep control of which clip is active; "Walk" is still selected
    /// so a caller that forgets to choose gets something sensible.</summary>
    public void AddAnimations(GameObject rigRoot)
    {
        AddAnimations(rigRoot, DefaultPathFor);
    }

    /// <summary>
    /// Each part is assumed to be a direct child of the rig root, named by PartName. Pass a
    /// different mapping to AddAnimations for other hierarchies.
    /// </summary>
    public string DefaultPathFor(RobloxR15Map.Part part)
    {
        return RobloxR15Map.PartName(part);
    }

    public void AddAnimations(GameObject rigRoot, System.Func<RobloxR15Map.Part, string> pathFor)
    {
        if (rigRoot == null || pathFor == null) return;
        // An existing Animation component is reused. Clips added under the same names replace
        // earlier ones, so calling this again does not duplicate them.
        Animation anim = rigRoot.GetComponent<Animation>();
        if (anim == null) anim = rigRoot.AddComponent<Animation>();
        anim.playAutomatically = false;

        AnimationClip walk = BuildWalkClip(pathFor);
        AnimationClip wave = BuildWaveClip(pathFor);
        AnimationClip test = BuildJointTestClip(pathFor);

        anim.AddClip(walk, walk.name);
        anim.AddClip(wave, wave.name);
        anim.AddClip(test, test.name);
        // The component is left stopped and disabled. A caller must enable it and call Play before
        // anything moves.
        anim.clip = walk;
        anim.Stop();
        anim.enabled = false;
    }

    // ------------------------------------------------------------------ skeleton

    public Vector3 TopOf(RobloxR15Map.Part part)
    {
        // Only the y extent is used. Each pivot sits on the part's vertical centre line at its top
        // face, in the same rig-local studs as PartCenter.
        Vector3 c = RobloxR15Map.PartCenter(part);
        Vector3 s = RobloxR15Map.PartSize(part);
        return new Vector3(c.x, c.y + s.y * 0.5f, c.z);
    }

    public Vector3 BottomOf(RobloxR15Map.Part part)
    {
        Vector3 c = RobloxR15Map.PartCenter(part);
        Vector3 s = RobloxR15Map.PartSize(part);
        return new Vector3(c.x, c.y - s.y * 0.5f, c.z);
    }

    public Vector3 WaistPivot() { return BottomOf(RobloxR15Map.Part.UpperTorso); }
    public Vector3 NeckPivot()  { return TopOf(RobloxR15Map.Part.UpperTorso); }

    // ------------------------------------------------------------------ clips

    /// <summary>Walk: a small torso twist with opposite-phase arm and leg swings. The twist
    /// hinges at the waist pivot and is part of each arm's chain, so the arms turn with the
    /// torso.</summary>
    public AnimationClip BuildWalkClip()
    {
        return BuildWalkClip(DefaultPathFor);
    }

    public AnimationClip BuildWalkClip(System.Func<RobloxR15Map.Part, string> pathFor)
    {
        if (pathFor == null)
            pathFor = DefaultPathFor;
        AnimationClip clip = NewClip("Walk");
        // This is an angular rate in radians per second. For example, a 1 s cycle gives 2*pi, so S
        // completes one period per clip. The 0.01 floor only guards the division.
        float hz = (2f * Mathf.PI) / Mathf.Max(0.01f, walkCycleSeconds); // one full stride/cycle
        float dur = walkCycleSeconds;

        // Sine of phase: +grows, -shrinks, 0 at mid-swing. Shared by legs+arms so they
        // always move in lockstep (cross-body pairs are the ones that are in phase).
        System.Func<float, float> S = (t) => Mathf.Sin(hz * t);

        // Torso: a small yaw about the waist pivot, and the opposite angle on the neck.
        Hinge waistTwist = new Hinge(WaistPivot(), Vector3.up,
            (t) => -walkTorsoTwistDegrees * S(t));
        // The waist and neck pivots share UpperTorso's x and z and both turn about up. The equal
        // and opposite yaw therefore cancels exactly in the head chain, and the head keeps facing
        // forward with no offset.
        Hinge neckTurn = new Hinge(NeckPivot(), Vector3.up,
            (t) => walkTorsoTwistDegrees * S(t));

        BakeChain(clip, pathFor(RobloxR15Map.Part.UpperTorso), dur, waistTwist);
        // The legs are baked without waistTwist, so the lower body does not yaw with the torso.
        BakeChain(clip, pathFor(RobloxR15Map.Part.Head), dur, waistTwist, neckTurn);

        // Right arm swings while the right leg swings the other way, and vice versa.
        BakeArm(clip, pathFor, RobloxR15Map.Part.RightUpperArm, RobloxR15Map.Part.RightLowerArm, RobloxR15Map.Part.RightHand,
            waistTwist, dur,
            (t) => walkArmSwingDegrees * S(t),
            (t) => -walkElbowBendDegrees * 0.5f * (1f - S(t)));
        BakeArm(clip, pathFor, RobloxR15Map.Part.LeftUpperArm, RobloxR15Map.Part.LeftLowerArm, RobloxR15Map.Part.LeftHand,
            waistTwist, dur,
            (t) => -walkArmSwingDegrees * S(t),
            (t) => -walkElbowBendDegrees * 0.5f * (1f + S(t)));

        // Right leg swings forward when S(t) > 0; the LEFT leg is the same motion one
        // half-cycle later so the pair stays in opposite phase through the whole cycle.
        BakeLeg(clip, pathFor, RobloxR15Map.Part.RightUpperLeg, RobloxR15Map.Part.RightLowerLeg, RobloxR15Map.Part.RightFoot,
            dur,
            (t) => -walkLegSwingDegrees * S(t),
            (t) => walkKneeBendDegrees * 0.5f * (1f + S(t)));
        BakeLeg(clip, pathFor, RobloxR15Map.Part.LeftUpperLeg, RobloxR15Map.Part.LeftLowerLeg, RobloxR15Map.Part.LeftFoot,
            dur,
            (t) => walkLegSwingDegrees * S(t),
            (t) => walkKneeBendDegrees * 0.5f * (1f - S(t)));

        clip.EnsureQuaternionContinuity();
        return clip;
    }

    private void BakeArm(AnimationClip clip, System.Func<RobloxR15Map.Part, string> pathFor, RobloxR15Map.Part upper, RobloxR15Map.Part lower, RobloxR15Map.Part hand,
        Hinge spine, float dur,
        System.Func<float, float> shoulderAngle,
        System.Func<float, float> elbowAngle)
    {
        // Shoulder hinges about the rig's lateral (X) axis so the arm drives FORWARD/BACK
        // instead of out to the side; the elbow and wrist follow their own seams.
        Hinge shoulder = new Hinge(TopOf(upper), Vector3.right, shoulderAngle);
        // The wrist is in the chain with a constant 0 angle. It is included so the hand chain has
        // the same shape as the joint-test chain.
        Hinge elbow = new Hinge(TopOf(lower), Vector3.right, elbowAngle);
        Hinge wrist = new Hinge(TopOf(hand), Vector3.right, Zero);

        BakeChain(clip, pathFor(upper), dur, spine, shoulder);
        BakeChain(clip, pathFor(lower), dur, spine, shoulder, elbow);
        BakeChain(clip, pathFor(hand), dur, spine, shoulder, elbow, wrist);
    }

    private void BakeLeg(AnimationClip clip, System.Func<RobloxR15Map.Part, string> pathFor, RobloxR15Map.Part upper, RobloxR15Map.Part lower, RobloxR15Map.Part foot,
        float dur,
        System.Func<float, float> hipAngle,
        System.Func<float, float> kneeAngle)
    {
        float counter = walkAnkleCounterFraction;

        // Hip and knee hinge about the lateral axis, same as the arms: this is what makes
        // the legs SWING instead of spreading apart.
        Hinge hip = new Hinge(TopOf(upper), Vector3.right, hipAngle);
        Hinge knee = new Hinge(TopOf(lower), Vector3.right, kneeAngle);
        // The ankle holds the foot mostly level through the stride by counter-rotating a
        // fraction of the hip-knee sum.
        Hinge ankle = new Hinge(TopOf(foot), Vector3.right,
            (t) => -(hipAngle(t) + kneeAngle(t)) * counter);

        BakeChain(clip, pathFor(upper), dur, hip);
        BakeChain(clip, pathFor(lower), dur, hip, knee);
        BakeChain(clip, pathFor(foot), dur, hip, knee, ankle);
    }

    /// <summary>Wave: the right arm chain raised and a small hand wiggle while it is up.
    /// Ramped up, held, and ramped down over the clip.</summary>
    public AnimationClip BuildWaveClip()
    {
        return BuildWaveClip(DefaultPathFor);
    }

    public AnimationClip BuildWaveClip(System.Func<RobloxR15Map.Part, string> pathFor)
    {
        if (pathFor == null)
            pathFor = DefaultPathFor;
        AnimationClip clip = NewClip("Wave");
        float dur = waveSeconds;

        // All three hinges turn about the forward (Z) axis. The envelope runs 0 -> 1 -> 0 so
        // the arm lifts, holds, and comes back down rather than snapping between two poses.
        Hinge raise = new Hinge(TopOf(RobloxR15Map.Part.RightUpperArm), Vector3.forward,
            (t) => WaveRaiseAngle(t));
        Hinge bend = new Hinge(TopOf(RobloxR15Map.Part.RightLowerArm), Vector3.forward,
            (t) => waveElbowDegrees * Envelope(t));
        Hinge wiggle = new Hinge(TopOf(RobloxR15Map.Part.RightHand), Vector3.forward,
            (t) => waveWiggleDegrees * Envelope(t) * Mathf.Sin(6.2831853f * waveWiggleHz * t));

        BakeChain(clip, pathFor(RobloxR15Map.Part.RightUpperArm), dur, raise);
        BakeChain(clip, pathFor(RobloxR15Map.Part.RightLowerArm), dur, raise, bend);
        BakeChain(clip, pathFor(RobloxR15Map.Part.RightHand), dur, raise, bend, wiggle);

        clip.EnsureQuaternionContinuity();
        return clip;
    }

    /// <summary>Raise angle in degrees at time t: 0 at rest, waveRaiseDegrees at full
    /// raise, eased.</summary>
    public float WaveRaiseAngle(float t)
    {
        return waveRaiseDegrees * Envelope(t);
    }

    public float Envelope(float t)
    {
        // With the defaults (2.4 s, ramp 0.2), the arm eases up over 0 to 0.48 s, holds from 0.48
        // to 1.92 s and eases down to 0 at 2.4 s. Capping the ramp at 0.45 keeps the up and down
        // windows from overlapping.
        float total = Mathf.Max(0.01f, waveSeconds);
        float ramp = Mathf.Clamp(waveRampFraction, 0.01f, 0.45f);
        // Times outside [0, total] clamp to the ends, where the envelope is 0.
        float u = Mathf.Clamp01(t / total);
        if (u < ramp) return Mathf.SmoothStep(0f, 1f, u / ramp);
        if (u > 1f - ramp) return Mathf.SmoothStep(0f, 1f, (1f - u) / ramp);
        return 1f;
    }

    /// <summary>Slow joint-inspection clip: eight equal slots, each moving one joint
    /// (waist, neck, shoulders, elbows, wrists, hips, knees, ankles) while the others stay
    /// at rest.</summary>
    public AnimationClip BuildJointTestClip()
    {
        return BuildJointTestClip(DefaultPathFor);
    }

    public AnimationClip BuildJointTestClip(System.Func<RobloxR15Map.Part, string> pathFor)
    {
        if (pathFor == null)
            pathFor = DefaultPathFor;
        AnimationClip clip = NewClip("Joint Test");
        float slot = Mathf.Max(0.2f, jointTestSlotSeconds); // dwell per joint
        int cardinals = 8;                                  // one slot per joint
        // The default 1.1 s slot gives 8.8 s in total. The 0.2 s floor keeps each bump from
        // becoming too short to see.
        float dur = slot * cardinals;
        float a = jointTestDegrees;

        // One "active limb" per slot; value is a 0..1 bump that is non-zero only inside
        // its own slot, so the other limbs stay at rest. This isolates each joint so a
        // clear hinge geometry shows cleanly instead of everything going at once.
        System.Func<float, float>[] bump = new System.Func<float, float>[cardinals];
        for (int k = 0; k < cardinals; k++)
        {
            // start is declared inside the loop, so each lambda captures its own slot start.
            // Capturing k instead would leave every bump reading the final value.
            float start = k * slot;
            bump[k] = (t) => Bump(t, start, slot);
        }

        // The waist hinge is also passed into both arm chains, so the arms ride the torso bend in
        // slot 0.
        Hinge waistTest = new Hinge(WaistPivot(), Vector3.right, (t) => a * 0.6f * bump[0](t));
        Hinge neckTest = new Hinge(NeckPivot(), Vector3.up, (t) => a * 1.5f * bump[1](t));

        BakeChain(clip, pathFor(RobloxR15Map.Part.UpperTorso), dur, waistTest);
        BakeChain(clip, pathFor(RobloxR15Map.Part.Head), dur, waistTest, neckTest);

        BakeTestArm(clip, pathFor, RobloxR15Map.Part.RightUpperArm, RobloxR15Map.Part.RightLowerArm, RobloxR15Map.Part.RightHand,
            waistTest, dur,
            (t) => a * 1.6f * bump[2](t),
            (t) => -a * 2.0f * bump[3](t),
            (t) => a * bump[4](t));
        BakeTestArm(clip, pathFor, RobloxR15Map.Part.LeftUpperArm, RobloxR15Map.Part.LeftLowerArm, RobloxR15Map.Part.LeftHand,
            waistTest, dur,
            (t) => -a * 1.6f * bump[2](t),
            (t) => -a * 2.0f * bump[3](t),
            (t) => a * bump[4](t));

        BakeTestLeg(clip, pathFor, RobloxR15Map.Part.RightUpperLeg, RobloxR15Map.Part.RightLowerLeg, RobloxR15Map.Part.RightFoot,
            dur,
            (t) => -a * bump[5](t),
            (t) => a * 2.0f * bump[6](t),
            (t) => -a * 0.8f * bump[7](t));
        BakeTestLeg(clip, pathFor, RobloxR15Map.Part.LeftUpperLeg, RobloxR15Map.Part.LeftLowerLeg, RobloxR15Map.Part.LeftFoot,
            dur,
            (t) => -a * bump[5](t),
            (t) => a * 2.0f * bump[6](t),
            (t) => -a * 0.8f * bump[7](t));

        clip.EnsureQuaternionContinuity();
        return clip;
    }

    private void BakeTestArm(AnimationClip clip, System.Func<RobloxR15Map.Part, string> pathFor, RobloxR15Map.Part upper, RobloxR15Map.Part lower, RobloxR15Map.Part hand,
        Hinge spine, float dur,
        System.Func<float, float> shoulderA,
        System.Func<float, float> elbowA,
        System.Func<float, float> wristA)
    {
        // The shoulder turns about the forward axis (raising the arm out to the side); the
        // elbow and wrist bend about the lateral axis.
        Hinge shoulder = new Hinge(TopOf(upper), Vector3.forward, shoulderA);
        Hinge elbow = new Hinge(TopOf(lower), Vector3.right, elbowA);
        Hinge wrist = new Hinge(TopOf(hand), Vector3.right, wristA);

        BakeChain(clip, pathFor(upper), dur, spine, shoulder);
        BakeChain(clip, pathFor(lower), dur, spine, shoulder, elbow);
        BakeChain(clip, pathFor(hand), dur, spine, shoulder, elbow, wrist);
    }

    private void BakeTestLeg(AnimationClip clip, System.Func<RobloxR15Map.Part, string> pathFor, RobloxR15Map.Part upper, RobloxR15Map.Part lower, RobloxR15Map.Part foot,
        float dur,
        System.Func<float, float> hipA,
        System.Func<float, float> kneeA,
        System.Func<float, float> ankleA)
    {
        Hinge hip = new Hinge(TopOf(upper), Vector3.right, hipA);
        Hinge knee = new Hinge(TopOf(lower), Vector3.right, kneeA);
        Hinge ankle = new Hinge(TopOf(foot), Vector3.right, ankleA);

        BakeChain(clip, pathFor(upper), dur, hip);
        BakeChain(clip, pathFor(lower), dur, hip, knee);
        BakeChain(clip, pathFor(foot), dur, hip, knee, ankle);
    }

    /// <summary>Smooth 0..1..0 bump over [start, start+length]; 0 outside that window.</summary>
    public float Bump(float t, float start, float length)
    {
        // A slot with zero or negative length never moves its joint.
        if (length <= 0f) return 0f;
        float u = (t - start) / length;
        // Both ends return 0, so slot k and slot k+1 never drive their joints at the same instant.
        if (u <= 0f || u >= 1f) return 0f;
        // up then back down: velocity is ~0 at both ends, so neighbouring slots blend in
        // without a snap.
        return u < 0.5f
            ? Mathf.SmoothStep(0f, 1f, u * 2f)
            : Mathf.SmoothStep(0f, 1f, (1f - u) * 2f);
    }

    // ------------------------------------------------------------------ the chain engine
    //
    // One transform is written for the whole chain instead of one per bone: the hinges are
    // composed root-first, each rotating about its own pivot in the space left by the hinges
    // before it, and the result is baked as the bone's local position and rotation.
    public void BakeChain(AnimationClip clip, string path, float duration, params Hinge[] chain)
    {
        if (clip == null || string.IsNullOrEmpty(path) || chain == null || chain.Length == 0) return;

        // At least 2 steps, so even a zero or negative duration writes three keys. For example, 1
        // s at 30 samples per second gives 30 steps and 31 keys, because the loop includes t =
        // duration.
        int steps = Mathf.Max(2, Mathf.CeilToInt(duration * Mathf.Max(1, samplesPerSecond)));
        Keyframe[] px = new Keyframe[steps + 1], py = new Keyframe[steps + 1], pz = new Keyframe[steps + 1];
        Keyframe[] qx = new Keyframe[steps + 1], qy = new Keyframe[steps + 1], qz = new Keyframe[steps + 1], qw = new Keyframe[steps + 1];

        Quaternion prev = Quaternion.identity; // for sign continuity across samples
        for (int i = 0; i <= steps; i++)
        {
            // The last sample lands exactly on duration, so a periodic angle closes the loop on
            // the same pose as t = 0.
            float t = duration * i / steps;

            Quaternion q = Quaternion.identity;   // whole-chain rotation, root-first
            Vector3 p = Vector3.zero;             // whole-chain translation, root-first
            for (int h = 0; h < chain.Length; h++)
            {
                Hinge hinge = chain[h];
                // A null angle function counts as 0 degrees, so that hinge contributes no rotation
                // and no offset.
                float a = (hinge.angleAt != null) ? hinge.angleAt(t) : 0f;
                Quaternion axial = Quaternion.AngleAxis(a, hinge.axis);
                // Rotating about `pivot` contributes the offset pivot - axial * pivot,
                // expressed in the space of the hinges before it.
                p += q * (hinge.pivot - axial * hinge.pivot);
                // Right-multiplying keeps the order root-first: later hinges turn inside the frame
                // the earlier ones already rotated.
                q = q * axial;
            }

            // Never let a quaternion flip sign between adjacent samples, or interpolation
            // takes the long way around.
            if (Quaternion.Dot(q, prev) < 0f)
                q = new Quaternion(-q.x, -q.y, -q.z, -q.w);
            prev = q;

            px[i] = new Keyframe(t, p.x);
            py[i] = new Keyframe(t, p.y);
            pz[i] = new Keyframe(t, p.z);
            qx[i] = new Keyframe(t, q.x);
            qy[i] = new Keyframe(t, q.y);
            qz[i] = new Keyframe(t, q.z);
            qw[i] = new Keyframe(t, q.w);
        }

        clip.SetCurve(path, typeof(Transform), "localPosition.x", Smooth(px));
        clip.SetCurve(path, typeof(Transform), "localPosition.y", Smooth(py));
        clip.SetCurve(path, typeof(Transform), "localPosition.z", Smooth(pz));
        clip.SetCurve(path, typeof(Transform), "localRotation.x", Smooth(qx));
        clip.SetCurve(path, typeof(Transform), "localRotation.y", Smooth(qy));
        clip.SetCurve(path, typeof(Transform), "localRotation.z", Smooth(qz));
        clip.SetCurve(path, typeof(Transform), "localRotation.w", Smooth(qw));
    }

    // ------------------------------------------------------------------ diagnostics

    /// <summary>Human-readable pivot table: the joint positions this builder rotates
    /// about.</summary>
    public string DescribeJoints()
    {
        StringBuilder sb = new StringBuilder();
        // The positions are the unrotated rest pivots. Right-side parts stand for both sides.
        sb.Append("R15 joints (rig-local studs; these are the seam rows):\n");
        sb.Append("  Waist    ").Append(WaistPivot()).Append('\n');
        sb.Append("  Neck     ").Append(NeckPivot()).Append('\n');
        AppendJoint(sb, "Shoulder", RobloxR15Map.Part.RightUpperArm);
        AppendJoint(sb, "Elbow   ", RobloxR15Map.Part.RightLowerArm);
        AppendJoint(sb, "Wrist   ", RobloxR15Map.Part.RightHand);
        AppendJoint(sb, "Hip     ", RobloxR15Map.Part.RightUpperLeg);
        AppendJoint(sb, "Knee    ", RobloxR15Map.Part.RightLowerLeg);
        AppendJoint(sb, "Ankle   ", RobloxR15Map.Part.RightFoot);
        return sb.ToString();
    }

    private void AppendJoint(StringBuilder sb, string label, RobloxR15Map.Part part)
    {
        sb.Append("  ").Append(label).Append(' ').Append(TopOf(part)).Append('\n');
    }

    // ------------------------------------------------------------------ helpers

    private static float Zero(float t) { return 0f; }

    private AnimationClip NewClip(string name)
    {
        // The clip loops, so a clip whose last key does not match its first will jump at the wrap
        // point.
        return new AnimationClip
        {
            name = name,
            // Legacy so the clip can be played by the Animation component.
            legacy = true,
            wrapMode = WrapMode.Loop
        };
    }

    // Used on every curve this builder writes: smoothed tangents instead of a staircase.
    private static AnimationCurve Smooth(Keyframe[] keys)
    {
        // A weight of 0 gives each key an averaged slope, so curves pass through every sample
        // without flat steps. The quaternion components are smoothed one by one, so they are not
        // kept exactly unit length between keys.
        AnimationCurve c = new AnimationCurve(keys);
        for (int i = 0; i < keys.Length; i++)
            c.SmoothTangents(i, 0f);
        return c;
    }
}
