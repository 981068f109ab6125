using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Plays the loaded model's animation clips in the viewport. Bind collects the clips of the
/// model's Animation/Animator components (the importer leaves those disabled) and records the
/// rest pose; the controller then samples the selected clip itself each frame while playing, or
/// at the time the scrubber sets. StopAndRest puts every transform back to the rest pose.
/// </summary>
public class ModelAnimationController : MonoBehaviour
{
    [Tooltip("Playback speed multiplier.")]
    public float speed = 1f;
    [Tooltip("Restart the clip at its end instead of stopping.")]
    public bool loop = true;

    /// <summary>The bound model (null when nothing is bound).</summary>
    public GameObject targetModel;
    public int currentClipIndex;
    public bool isPlaying;
    /// <summary>Seconds into the current clip.</summary>
    public float time;

    /// <summary>One playable clip and the object its curve paths are relative to.</summary>
    private class Entry
    {
        public AnimationClip clip;
        public GameObject root;
        public string name;
    }

    private readonly List<Entry> clips = new List<Entry>();
    private readonly List<Transform> restTransforms = new List<Transform>();
    private readonly List<Vector3> restPositions = new List<Vector3>();
    private readonly List<Quaternion> restRotations = new List<Quaternion>();
    private readonly List<Vector3> restScales = new List<Vector3>();

    public bool hasAnimation
    {
        get { return clips.Count > 0; }
    }

    /// <summary>True when the model has a skeleton that clips from an animation file can drive.</summary>
    public bool hasRig
    {
        get
        {
            if (targetModel == null) return false;
            foreach (SkinnedMeshRenderer skin in targetModel.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                if (skin != null && skin.bones != null && skin.bones.Length > 0) return true;
            return false;
        }
    }

    /// <summary>Binds to a freshly loaded model: rest pose recorded, its own clips collected, first clip selected.</summary>
    public void Bind(GameObject model)
    {
        ClearBinding();
        if (model == null) return;
        targetModel = model;
        foreach (Transform t in model.GetComponentsInChildren<Transform>(true))
        {
            restTransforms.Add(t);
            restPositions.Add(t.localPosition);
            restRotations.Add(t.localRotation);
            restScales.Add(t.localScale);
        }

        foreach (Animation anim in model.GetComponentsInChildren<Animation>(true))
        {
            foreach (AnimationState state in anim)
                AddEntry(state.clip, anim.gameObject, state.name);
            if (anim.clip != null) AddEntry(anim.clip, anim.gameObject, anim.clip.name);
        }
        foreach (Animator animator in model.GetComponentsInChildren<Animator>(true))
        {
            if (animator.runtimeAnimatorController == null) continue;
            foreach (AnimationClip clip in animator.runtimeAnimatorController.animationClips)
                AddEntry(clip, animator.gameObject, clip != null ? clip.name : null);
        }
        if (clips.Count > 0) Debug.Log("[ModelAnimation] Bound " + model.name + " with " + clips.Count + " clip(s).");
    }

    /// <summary>Puts the rest pose back and forgets the model and its clips.</summary>
    public void ClearBinding()
    {
        if (targetModel != null) RestorePose();
        targetModel = null;
        clips.Clear();
        restTransforms.Clear();
        restPositions.Clear();
        restRotations.Clear();
        restScales.Clear();
        currentClipIndex = 0;
        isPlaying = false;
        time = 0f;
    }

    /// <summary>
    /// Adds clips loaded from a file, sampled on <paramref name="sampleRoot"/> (the bound model
    /// when null). Returns how many were new: a clip already added from the same file is skipped.
    /// </summary>
    public int AddClips(List<AnimationClip> newClips, GameObject sampleRoot, string sourceName)
    {
        if (newClips == null || targetModel == null) return 0;
        GameObject root = sampleRoot != null ? sampleRoot : targetModel;
        int added = 0;
        foreach (AnimationClip clip in newClips)
        {
            if (clip == null) continue;
            string name = string.IsNullOrEmpty(sourceName) ? clip.name : sourceName + " - " + clip.name;
            if (AddEntry(clip, root, name)) added++;
        }
        if (added > 0 && !isPlaying) SelectClip(clips.Count - added);
        return added;
    }

    private bool AddEntry(AnimationClip clip, GameObject root, string name)
    {
        if (clip == null) return false;
        if (string.IsNullOrEmpty(name)) name = "Clip " + (clips.Count + 1);
        foreach (Entry e in clips)
            if (e.clip == clip || (e.name == name && e.root == root)) return false;
        clips.Add(new Entry { clip = clip, root = root, name = name });
        return true;
    }

    public int ClipCount()
    {
        return clips.Count;
    }

    public string ClipName(int index)
    {
        return index >= 0 && index < clips.Count ? clips[index].name : "";
    }

    /// <summary>Length in seconds of the current clip.</summary>
    public float Duration()
    {
        Entry e = Current();
        return e != null ? e.clip.length : 0f;
    }

    public float NormalizedTime()
    {
        float d = Duration();
        return d > 0f ? Mathf.Clamp01(time / d) : 0f;
    }

    /// <summary>Moves to a point of the current clip (0..1) and poses the model there.</summary>
    public void SetNormalizedTime(float t)
    {
        time = Mathf.Clamp01(t) * Duration();
        Sample();
    }

    /// <summary>Makes another clip current, from its start, keeping the play state.</summary>
    public void SelectClip(int index)
    {
        if (index < 0 || index >= clips.Count) return;
        RestorePose();
        currentClipIndex = index;
        time = 0f;
        Sample();
    }

    public void TogglePlay()
    {
        if (isPlaying)
        {
            Pause();
            return;
        }
        if (Current() == null) return;
        if (!loop && time >= Duration()) time = 0f;
        isPlaying = true;
    }

    public void Pause()
    {
        isPlaying = false;
    }

    /// <summary>Stops playback, rewinds and returns the model to its rest pose.</summary>
    public void StopAndRest()
    {
        isPlaying = false;
        time = 0f;
        RestorePose();
    }

    private void Update()
    {
        if (!isPlaying) return;
        Entry e = Current();
        if (e == null || targetModel == null)
        {
            isPlaying = false;
            return;
        }
        float d = e.clip.length;
        time += Time.deltaTime * speed;
        if (time >= d)
        {
            if (loop && d > 0f)
            {
                time %= d;
            }
            else
            {
                time = d;
                isPlaying = false;
            }
        }
        Sample();
    }

    private Entry Current()
    {
        return currentClipIndex >= 0 && currentClipIndex < clips.Count ? clips[currentClipIndex] : null;
    }

    private void Sample()
    {
        Entry e = Current();
        if (e == null || e.root == null) return;
        e.clip.SampleAnimation(e.root, time);
    }

    private void RestorePose()
    {
        for (int i = 0; i < restTransforms.Count; i++)
        {
            Transform t = restTransforms[i];
            if (t == null) continue;
            t.localPosition = restPositions[i];
            t.localRotation = restRotations[i];
            t.localScale = restScales[i];
        }
    }
}
