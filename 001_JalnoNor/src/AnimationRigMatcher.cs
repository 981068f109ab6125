using System.Collections.Generic;
using System.Text;
using UnityEngine;

/// <summary>
/// Maps a file's clips onto the model already in the scene.
///
/// Nothing is invented by this and nothing is taken from the file's own skeleton.
/// An animation built for a different rig resolves few or none of its bone paths
/// against this model, and that is reported rather than papered over.
/// </summary>
public class AnimationRigMatcher : MonoBehaviour
{
    // Upper bound on the model-side roots tried when matching bone paths.
    public int maxCandidateRoots = 64;

    // Changes smaller than these are not counted as motion.
    public float moveEpsilon = 0.0001f;
    public float rotationEpsilon = 1e-6f;

    // A handful of example bone names is enough for the message to say what
    // was expected without listing a skeleton's worth of bones.
    public int maxReportedNames = 4;

    public AnimationLoadReport lastReport;
    public int lastCandidateCount;

    // Works out which part of the loaded model an animation file's skeleton has
    // to be read against, and how much of that skeleton the model has.
    //
    // Bone paths are compared relative to the root they hang off, so a file and a
    // model that wrap the same rig differently can still match. The model-side
    // root is the candidate whose paths match the most of the file's.
    public AnimationLoadReport Evaluate(GameObject model, GameObject fileAnimationRoot, List<AnimationClip> clips)
    {
        AnimationLoadReport report = new AnimationLoadReport();
        lastReport = report;
        lastCandidateCount = 0;

        if (model == null || clips == null || clips.Count == 0) return report;

        report.clipsFound = clips.Count;

        HashSet<string> fileBones = fileAnimationRoot != null
            ? CollectRelativePaths(fileAnimationRoot.transform)
            : new HashSet<string>();

        report.bonesInFile = fileBones.Count;

        GameObject best = model;
        // Starts at -1 so the first candidate, the model itself, is always taken even with a score
        // of zero.
        int bestScore = -1;

        List<Transform> candidates = CollectCandidateRoots(model, fileAnimationRoot);
        lastCandidateCount = candidates.Count;

        for (int i = 0; i < candidates.Count; i++)
        {
            HashSet<string> candidateBones = CollectRelativePaths(candidates[i]);
            int score = CountIntersection(fileBones, candidateBones);

            // The earlier candidate keeps a tie, so the model's own root wins
            // over an equally scoring part of it.
            if (score > bestScore)
            {
                bestScore = score;
                best = candidates[i].gameObject;
            }
        }

        report.sampleRoot = best;
        report.bonesMatched = Mathf.Max(0, bestScore);

        // Only worth listing names when some file bones went unmatched; the list stops at
        // maxReportedNames.
        if (report.bonesMatched < report.bonesInFile)
        {
            HashSet<string> matchedBones = CollectRelativePaths(best.transform);

            foreach (string name in fileBones)
            {
                if (report.sampleUnmatchedNames.Count >= maxReportedNames) break;
                // Only leaf names are reported, so the message reads as bone names rather than
                // full paths.
                if (!matchedBones.Contains(name)) report.sampleUnmatchedNames.Add(LeafName(name));
            }
        }

        // Counted on the chosen root, since that is where the clips will be sampled.
        report.bonesDriven = CountDrivenTransforms(best, clips);

        return report;
    }

    // How many distinct transforms under the model an animation would actually
    // write, sampled at the start and the middle of each clip; the largest count
    // of any clip is returned.
    //
    // The poses are restored before return, so the model is left where it was.
    public int CountDrivenTransforms(GameObject root, List<AnimationClip> clips)
    {
        if (root == null || clips == null || clips.Count == 0) return 0;

        Transform[] all = root.GetComponentsInChildren<Transform>(true);
        if (all.Length == 0) return 0;

        Vector3[] startPos = new Vector3[all.Length];
        Quaternion[] startRot = new Quaternion[all.Length];
        Vector3[] startScale = new Vector3[all.Length];

        for (int i = 0; i < all.Length; i++)
        {
            startPos[i] = all[i].localPosition;
            startRot[i] = all[i].localRotation;
            startScale[i] = all[i].localScale;
        }

        int driven = 0;

        try
        {
            for (int i = 0; i < clips.Count; i++)
            {
                AnimationClip clip = clips[i];
                if (clip == null) continue;

                // Reset for each clip, so the result is the count from the single clip moving the
                // most, not a union of all clips.
                bool[] moved = new bool[all.Length];

                ProbeAt(clip, root, 0f, all, startPos, startRot, startScale, moved);

                // A clip that holds still at its start is also probed mid-clip.
                if (clip.length > 0f)
                    ProbeAt(clip, root, clip.length * 0.5f, all, startPos, startRot, startScale, moved);

                int movedCount = 0;
                for (int m = 0; m < moved.Length; m++) { if (moved[m]) movedCount++; }
                if (movedCount > driven) driven = movedCount;
            }
        }
        finally
        {
            // The model goes back to the pose it had before sampling.
            for (int i = 0; i < all.Length; i++)
            {
                if (all[i] == null) continue;

                all[i].localPosition = startPos[i];
                all[i].localRotation = startRot[i];
                all[i].localScale = startScale[i];
            }
        }

        return driven;
    }

    private void ProbeAt(AnimationClip clip, GameObject root, float time,
                         Transform[] all, Vector3[] pos, Quaternion[] rot, Vector3[] scale, bool[] moved)
    {
        clip.SampleAnimation(root, time);

        for (int i = 0; i < all.Length; i++)
        {
            // A transform already marked moved is not checked again, and destroyed transforms are
            // skipped.
            if (moved[i] || all[i] == null) continue;

            bool posMoved = (all[i].localPosition - pos[i]).sqrMagnitude > moveEpsilon * moveEpsilon;
            bool scaleMoved = (all[i].localScale - scale[i]).sqrMagnitude > moveEpsilon * moveEpsilon;
            // Uses |dot| because q and -q describe the same rotation; a dot of ±1 means no change.
            bool rotMoved = Mathf.Abs(1f - Mathf.Abs(Quaternion.Dot(all[i].localRotation, rot[i]))) > rotationEpsilon;

            if (posMoved || scaleMoved || rotMoved) moved[i] = true;
        }
    }

    // Roots the file's skeleton might map to: the model itself plus any transform
    // with a child named like one of the file root's children. Bounded by
    // maxCandidateRoots.
    public List<Transform> CollectCandidateRoots(GameObject model, GameObject fileAnimationRoot)
    {
        List<Transform> result = new List<Transform>();
        if (model == null) return result;

        result.Add(model.transform);

        if (fileAnimationRoot == null) return result;

        HashSet<string> fileLeafNames = new HashSet<string>();
        Transform fileRoot = fileAnimationRoot.transform;
        for (int i = 0; i < fileRoot.childCount; i++)
            fileLeafNames.Add(fileRoot.GetChild(i).name);

        // A file root with no children offers nothing to compare, so only the model itself is a
        // candidate.
        if (fileLeafNames.Count == 0) return result;

        Transform[] modelTransforms = model.GetComponentsInChildren<Transform>(true);
        for (int i = 0; i < modelTransforms.Length; i++)
        {
            // The model's own root is included in the count, so at most maxCandidateRoots - 1
            // other roots are added.
            if (result.Count >= maxCandidateRoots) break;

            Transform t = modelTransforms[i];
            if (t == model.transform) continue;

            for (int c = 0; c < t.childCount; c++)
            {
                if (fileLeafNames.Contains(t.GetChild(c).name))
                {
                    result.Add(t);
                    break;
                }
            }
        }

        return result;
    }

    // Every descendant's path relative to root, as "Parent/Child".
    public HashSet<string> CollectRelativePaths(Transform root)
    {
        HashSet<string> result = new HashSet<string>();
        if (root == null) return result;

        Transform[] all = root.GetComponentsInChildren<Transform>(true);
        StringBuilder sb = new StringBuilder(64);

        for (int i = 0; i < all.Length; i++)
        {
            Transform t = all[i];
            if (t == root) continue;

            sb.Length = 0;
            Transform cursor = t;
            while (cursor != null && cursor != root)
            {
                if (sb.Length > 0) sb.Insert(0, '/');
                sb.Insert(0, cursor.name);
                cursor = cursor.parent;
            }

            // A transform that is no longer under root, where the walk ran to null, is left out.
            if (cursor == root && sb.Length > 0) result.Add(sb.ToString());
        }

        return result;
    }

    // The count of paths present in both sets, iterating whichever set is smaller.
    private int CountIntersection(HashSet<string> a, HashSet<string> b)
    {
        if (a == null || b == null) return 0;

        // Looping over the smaller set means the lookup count follows the shorter list, which
        // gives the same total.
        HashSet<string> smaller = a.Count <= b.Count ? a : b;
        HashSet<string> larger = a.Count <= b.Count ? b : a;

        int count = 0;
        foreach (string name in smaller)
            if (larger.Contains(name)) count++;

        return count;
    }

    private string LeafName(string path)
    {
        if (string.IsNullOrEmpty(path)) return path;

        int slash = path.LastIndexOf('/');
        return slash < 0 ? path : path.Substring(slash + 1);
    }
}
