using UnityEngine;
using System.Collections.Generic;

/// <summary>
/// For the Animation Preview. Strips a bone's travel out of the preview pose so a
/// walk or run clip stays planted at its own origin.
///
/// The node to pin is not picked by name. The clip is sampled across its length and
/// every transform's local position is recorded. The shallowest node whose local
/// position spans real distance across the clip is taken as the one carrying the travel.
/// Ties in depth go to the node that travels further.
///
/// Attached to the preview instance only.
/// </summary>
public class AnimationRootMotionLock : MonoBehaviour
{
    /// <summary>Pin the resolved node.</summary>
    public bool enabledLock = true;

    /// <summary>Horizontal travel: the forward/back/side step.</summary>
    public bool lockHorizontal = true;

    /// <summary>
    /// Vertical travel: the body drifting up or down across the clip. Off by default.
    /// </summary>
    public bool lockVertical = false;

    /// <summary>
    /// Hold the resolved node at the rotation it has on the clip's first frame.
    /// </summary>
    public bool lockRotation = false;

    /// <summary>
    /// The solved node, for the panel to read back.
    /// </summary>
    public Transform motionRoot;

    /// <summary>Display only; the resolved object itself is the read.</summary>
    public string motionRootName = "";

    /// <summary>The clip index this node was resolved for.</summary>
    public int resolvedClipIndex = -1;

    /// <summary>Travel the winning node covers across the clip, as measured. Display.</summary>
    public float measuredTravel;

    /// <summary>True once a node has been resolved for the current clip.</summary>
    public bool resolved;

    private Vector3 basePos;
    private Quaternion baseRot;
    private bool hasBase;

    /// <summary>
    /// How a node is found. The clip is sampled at twelve evenly spaced times through its length.
    /// </summary>
    private const int ProbeSamples = 12;

    /// <summary>
    /// Apply the lock AFTER the clip has written the frame and BEFORE the model is drawn.
    /// The caller drives ordering; this class owns neither the clip nor the graph.
    /// </summary>
    public void ApplyAfterSample(AnimationClip clip, GameObject sampleRoot, int clipIndex, float currentTime)
    {
        if (!enabledLock) return;
        if (clip == null || sampleRoot == null) return;
        // Resolving samples the clip many times, so it runs once per clip index, not every frame.
        if (!resolved || clipIndex != resolvedClipIndex)
            Resolve(clip, sampleRoot, clipIndex, currentTime);
        if (motionRoot == null || !hasBase) return;

        // Contain the travel. Each locked axis is held at the node's first-frame position.
        if (lockHorizontal || lockVertical)
        {
            Vector3 p = motionRoot.localPosition;
            // Only the axes that are locked are overwritten; the clip's own value stays on the
            // others, such as the vertical bob when lockVertical is off.
            if (lockHorizontal) { p.x = basePos.x; p.z = basePos.z; }
            if (lockVertical) { p.y = basePos.y; }
            motionRoot.localPosition = p;
        }

        if (lockRotation)
            motionRoot.localRotation = baseRot;
    }

    /// <summary>Forget the solved node.</summary>
    public void ClearResolution()
    {
        motionRoot = null;
        motionRootName = "";
        measuredTravel = 0f;
        resolvedClipIndex = -1;
        resolved = false;
        hasBase = false;
    }

    /// <summary>
    /// How the node is found. No names are consulted for the travel.
    ///
    /// The clip is sampled and every descendant transform's local position recorded at a
    /// spread of times. The traveller is the shallowest node whose local position spans
    /// more than a small fraction of the model's size across the clip; on equal depth the
    /// node with the larger span wins.
    /// </summary>
    public void Resolve(AnimationClip clip, GameObject sampleRoot, int clipIndex, float currentTime)
    {
        ClearResolution();
        resolvedClipIndex = clipIndex;
        // Marked resolved before the search, so a clip with no travel is not searched again each
        // frame until the clip index changes.
        resolved = true;

        Transform[] all = sampleRoot.GetComponentsInChildren<Transform>(true);
        if (all.Length == 0) return;
        int count = all.Length;

        // First-frame position and min/max of every node's local position across every probe.
        List<Vector3> positions = new List<Vector3>(count);
        Vector3[] mn = new Vector3[count];
        Vector3[] mx = new Vector3[count];
        float duration = clip.length;
        if (duration <= 0f)
        {
            // Zero-length clip: every probe evaluates the same first frame, so nothing can move.
            RestoreSample(clip, sampleRoot, currentTime);
            return;
        }
        for (int probe = 0; probe < ProbeSamples; probe++)
        {
            // Probe times run from 0 to the full length inclusive, since the divisor is
            // ProbeSamples - 1. With 12 probes and a 2 s clip, the step is 2/11 ≈ 0.18 s.
            float t = duration * (probe / (float)(ProbeSamples - 1));
            // Sampling writes the pose into the live model, so the pose at currentTime has to be
            // put back once probing ends.
            clip.SampleAnimation(sampleRoot, t);
            for (int i = 0; i < count; i++)
            {
                // A destroyed transform records zero here and is skipped again in the selection
                // loop, so its entry only keeps the indices aligned.
                Vector3 p = all[i] != null ? all[i].localPosition : Vector3.zero;
                if (probe == 0)
                {
                    // Only probe 0 adds entries, so positions[i] always matches all[i] and gives
                    // the first-frame base for each node.
                    positions.Add(p);
                    mn[i] = p;
                    mx[i] = p;
                }
                else
                {
                    mn[i] = Vector3.Min(mn[i], p);
                    mx[i] = Vector3.Max(mx[i], p);
                }
            }
        }
        // The stillness threshold is 2% of the model's bounds diagonal, with a floor of 1e-5. A
        // 2-unit diagonal gives 0.04 units; a node spanning less than that is counted as still.
        float epsilon = Mathf.Max(ModelScaleReference(sampleRoot) * 0.02f, 1e-5f);
        int bestRecord = -1;
        int bestDepth = int.MaxValue;
        float bestSpan = 0f;
        for (int i = 0; i < count; i++)
        {
            if (all[i] == null) continue;
            // Span is the diagonal of the per-axis min/max box, not the path length, so a node
            // that goes out and returns to the same spot still shows its reach.
            float span = (mx[i] - mn[i]).magnitude;
            if (span < epsilon) continue;
            // The preview root is depth 0. It can win only if its own local position moves across
            // the clip.
            int depth = DepthUnder(all[i], sampleRoot.transform);
            if (depth < 0) continue;
            // Shallowest moving node wins; on equal depth, the one that travels further.
            if (depth < bestDepth || (depth == bestDepth && span > bestSpan))
            {
                bestDepth = depth;
                bestSpan = span;
                bestRecord = i;
            }
        }

        if (bestRecord >= 0)
        {
            motionRoot = all[bestRecord];
            motionRootName = motionRoot.name;
            measuredTravel = bestSpan;
            // The base is the first-frame position, not the position at currentTime, so the locked
            // axes snap to where the clip begins.
            basePos = positions[bestRecord];
            hasBase = true;
        }

        if (motionRoot != null)
        {
            // The rotation the node holds on this clip's first frame.
            clip.SampleAnimation(sampleRoot, 0f);
            baseRot = motionRoot.localRotation;
        }
        // This runs on every path through the probe loop, so the caller's frame is back in place
        // before ApplyAfterSample applies the lock.
        RestoreSample(clip, sampleRoot, currentTime);

        if (motionRoot != null)
            Debug.Log("[RootMotionLock] '" + clip.name + "' travels on '" + motionRootName + "' (" + measuredTravel.ToString("0.###") + " units). Pinned.");
        else
            Debug.Log("[RootMotionLock] '" + clip.name + "' has no root travel to cancel.");
    }

    /// <summary>
    /// Puts the model back in the pose of the clip at time t after probing.
    /// </summary>
    private void RestoreSample(AnimationClip clip, GameObject sampleRoot, float t)
    {
        clip.SampleAnimation(sampleRoot, t);
    }

    /// <summary>Levels from the node up to the GameObject being previewed; -1 if it is not under it.</summary>
    private int DepthUnder(Transform t, Transform root)
    {
        int d = 0;
        while (t != null)
        {
            if (t == root) return d;
            t = t.parent;
            d++;
            // The cap bounds the walk to 512 levels; a deeper chain is treated as not under the
            // root.
            if (d > 512) break;
        }
        return -1;
    }

    /// <summary>Diagonal of the model's combined bounds - the scale the stillness epsilon is taken against.</summary>
    private float ModelScaleReference(GameObject root)
    {
        Renderer[] rs = root.GetComponentsInChildren<Renderer>(true);
        bool any = false;
        Bounds b = new Bounds();
        for (int i = 0; i < rs.Length; i++)
        {
            if (rs[i] == null) continue;
            if (!any) { b = rs[i].bounds; any = true; }
            else b.Encapsulate(rs[i].bounds);
        }
        // With no renderers the scale falls back to 1, so epsilon becomes 0.02 units.
        if (!any) return 1f;
        float m = b.size.magnitude;
        return m > 1e-5f ? m : 1f;
    }
}
