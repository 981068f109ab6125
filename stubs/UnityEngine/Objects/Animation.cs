// Stand-in for the Unity engine (AnimationClip, Animation, AnimationState, Animator, RuntimeAnimatorController, WrapMode):
// clips keep their curves and SampleAnimation poses transforms for real; players keep their values and run nothing.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>How time outside a clip's range is treated.</summary>
    public enum WrapMode
    {
        Default = 0,
        Once = 1,
        Clamp = 1,
        Loop = 2,
        PingPong = 4,
        ClampForever = 8
    }

    /// <summary>Curves keyed by (relative path, component type, property); sampling writes Transform curves to the hierarchy.</summary>
    public class AnimationClip : Object
    {
        /// <summary>One animated property.</summary>
        private sealed class Binding
        {
            public string path;
            public Type type;
            public string property;
            public AnimationCurve curve;
        }

        private readonly List<Binding> bindings = new List<Binding>();

        public float frameRate { get; set; } = 60f;

        public bool legacy { get; set; }

        public WrapMode wrapMode { get; set; }

        public bool empty => bindings.Count == 0;

        /// <summary>Time of the last key of any curve.</summary>
        public float length
        {
            get
            {
                float end = 0f;
                foreach (Binding b in bindings)
                {
                    if (b.curve.length > 0) end = Mathf.Max(end, b.curve[b.curve.length - 1].time);
                }
                return end;
            }
        }

        /// <summary>Sets (or with a null curve removes) the curve of a property such as "localPosition.x" on the object at <paramref name="relativePath"/>.</summary>
        public void SetCurve(string relativePath, Type type, string propertyName, AnimationCurve curve)
        {
            relativePath = relativePath ?? "";
            bindings.RemoveAll(b => b.path == relativePath && b.type == type && b.property == propertyName);
            // The curve is stored whatever `legacy` is set to, whereas Unity applies `SetCurve` at
            // runtime only to legacy clips.
            if (curve != null) bindings.Add(new Binding { path = relativePath, type = type, property = propertyName, curve = curve });
        }

        public void ClearCurves() => bindings.Clear();

        /// <summary>Flips the sign of rotation keys so each key is on the same hemisphere as the one before (shortest interpolation).</summary>
        public void EnsureQuaternionContinuity()
        {
            HashSet<string> paths = new HashSet<string>();
            foreach (Binding b in bindings) paths.Add(b.path);
            foreach (string path in paths)
            {
                AnimationCurve[] c = new AnimationCurve[4];
                for (int i = 0; i < 4; i++) c[i] = Find(path, RotationProperty(i));
                if (Array.Exists(c, x => x == null)) continue;
                Keyframe[][] k = Array.ConvertAll(c, x => x.keys);
                int n = k[0].Length;
                if (k[1].Length != n || k[2].Length != n || k[3].Length != n) continue;
                for (int j = 1; j < n; j++)
                {
                    float dot = k[0][j].value * k[0][j - 1].value + k[1][j].value * k[1][j - 1].value
                        + k[2][j].value * k[2][j - 1].value + k[3][j].value * k[3][j - 1].value;
                    if (dot >= 0f) continue;
                    for (int i = 0; i < 4; i++)
                    {
                        k[i][j].value = -k[i][j].value;
                        k[i][j].inTangent = -k[i][j].inTangent;
                        k[i][j].outTangent = -k[i][j].outTangent;
                    }
                }
                for (int i = 0; i < 4; i++) c[i].keys = k[i];
            }
        }

        private static string RotationProperty(int i) => "localRotation." + "xyzw"[i];

        private AnimationCurve Find(string path, string property)
        {
            foreach (Binding b in bindings)
            {
                if (b.path == path && typeof(Transform).IsAssignableFrom(b.type) && Channel(b.property) == property) return b.curve;
            }
            return null;
        }

        /// <summary>Normalises Unity's serialized names (m_LocalPosition.x, m_LocalRotation.x, m_LocalScale.x) to the property names.</summary>
        private static string Channel(string property)
        {
            if (property.StartsWith("m_LocalPosition", StringComparison.Ordinal)) return "localPosition" + property.Substring(15);
            if (property.StartsWith("m_LocalRotation", StringComparison.Ordinal)) return "localRotation" + property.Substring(15);
            if (property.StartsWith("m_LocalScale", StringComparison.Ordinal)) return "localScale" + property.Substring(12);
            if (property.StartsWith("localEulerAnglesRaw", StringComparison.Ordinal)) return "localEulerAngles" + property.Substring(19);
            return property;
        }

        /// <summary>Poses the hierarchy under <paramref name="go"/> at <paramref name="time"/> seconds from the Transform curves.</summary>
        public void SampleAnimation(GameObject go, float time)
        {
            if (go == null) return;
            Dictionary<Transform, (Vector3 pos, Quaternion rot, Vector3 scale, Vector3 euler, int mask)> poses =
                new Dictionary<Transform, (Vector3, Quaternion, Vector3, Vector3, int)>();
            foreach (Binding b in bindings)
            {
                // Curves bound to components other than Transform are skipped, so only position,
                // rotation, scale and Euler angles get posed; Unity's `SampleAnimation` also
                // writes the animated properties of other components.
                if (!typeof(Transform).IsAssignableFrom(b.type)) continue;
                Transform t = b.path.Length == 0 ? go.transform : go.transform.Find(b.path);
                if (t == null) continue;
                if (!poses.TryGetValue(t, out var pose)) pose = (t.localPosition, t.localRotation, t.localScale, t.localEulerAngles, 0);
                string channel = Channel(b.property);
                int dot = channel.LastIndexOf('.');
                if (dot < 0 || dot != channel.Length - 2) continue;
                string group = channel.Substring(0, dot);
                char axis = channel[dot + 1];
                float v = b.curve.Evaluate(time);
                switch (group)
                {
                    case "localPosition":
                        pose.pos = SetAxis(pose.pos, axis, v);
                        pose.mask |= 1;
                        break;
                    case "localRotation":
                        if (axis == 'w') pose.rot.w = v;
                        else if (axis == 'x') pose.rot.x = v;
                        else if (axis == 'y') pose.rot.y = v;
                        else if (axis == 'z') pose.rot.z = v;
                        pose.mask |= 2;
                        break;
                    case "localScale":
                        pose.scale = SetAxis(pose.scale, axis, v);
                        pose.mask |= 4;
                        break;
                    case "localEulerAngles":
                        pose.euler = SetAxis(pose.euler, axis, v);
                        pose.mask |= 8;
                        break;
                }
                poses[t] = pose;
            }
            foreach (KeyValuePair<Transform, (Vector3 pos, Quaternion rot, Vector3 scale, Vector3 euler, int mask)> e in poses)
            {
                var p = e.Value;
                if ((p.mask & 1) != 0) e.Key.localPosition = p.pos;
                if ((p.mask & 2) != 0) e.Key.localRotation = Normalize(p.rot);
                if ((p.mask & 8) != 0) e.Key.localEulerAngles = p.euler;
                if ((p.mask & 4) != 0) e.Key.localScale = p.scale;
            }
        }

        private static Vector3 SetAxis(Vector3 v, char axis, float value)
        {
            if (axis == 'x') v.x = value;
            else if (axis == 'y') v.y = value;
            else if (axis == 'z') v.z = value;
            return v;
        }

        private static Quaternion Normalize(Quaternion q)
        {
            float m = Mathf.Sqrt(q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w);
            return m < 1e-8f ? Quaternion.identity : new Quaternion(q.x / m, q.y / m, q.z / m, q.w / m);
        }
    }

    /// <summary>Playback state of one clip in an Animation component.</summary>
    public sealed class AnimationState
    {
        internal AnimationState(AnimationClip clip, string name)
        {
            this.clip = clip;
            this.name = name;
            wrapMode = clip.wrapMode;
        }

        public AnimationClip clip { get; }

        public string name { get; set; }

        public bool enabled { get; set; }

        public float time { get; set; }

        public float speed { get; set; } = 1f;

        public float weight { get; set; } = 1f;

        public WrapMode wrapMode { get; set; }

        public float length => clip.length;

        public float normalizedTime
        {
            get => length > 0f ? time / length : 0f;
            set => time = value * length;
        }
    }

    /// <summary>Legacy animation player: keeps its clips and play state; sampling is left to the caller.</summary>
    public class Animation : Behaviour, IEnumerable
    {
        private readonly List<AnimationState> states = new List<AnimationState>();

        public AnimationClip clip { get; set; }

        /// <summary>
        /// Only stored: nothing reads it, so enabling the component never starts `clip`, whereas
        /// Unity plays the default clip on its own when this is true.
        /// </summary>
        public bool playAutomatically { get; set; } = true;

        public WrapMode wrapMode { get; set; }

        public bool isPlaying => states.Exists(s => s.enabled);

        public AnimationState this[string name] => states.Find(s => s.name == name);

        public int GetClipCount() => states.Count;

        public void AddClip(AnimationClip clip, string newName)
        {
            if (clip == null) return;
            states.RemoveAll(s => s.name == newName);
            states.Add(new AnimationState(clip, newName));
        }

        public void RemoveClip(string clipName) => states.RemoveAll(s => s.name == clipName);

        public AnimationClip GetClip(string name) => this[name]?.clip;

        public bool IsPlaying(string name) => this[name]?.enabled ?? false;

        public bool Play() => clip != null && Play(StateFor(clip).name);

        /// <summary>Starts the named clip from the beginning and stops the others.</summary>
        public bool Play(string animation)
        {
            AnimationState state = this[animation];
            if (state == null) return false;
            foreach (AnimationState s in states) s.enabled = false;
            state.enabled = true;
            state.time = 0f;
            return true;
        }

        public void Stop()
        {
            foreach (AnimationState s in states)
            {
                s.enabled = false;
                s.time = 0f;
            }
        }

        public void Stop(string name)
        {
            AnimationState s = this[name];
            if (s == null) return;
            s.enabled = false;
            s.time = 0f;
        }

        /// <summary>Poses the object at the current time of every playing state.</summary>
        public void Sample()
        {
            foreach (AnimationState s in states)
            {
                // Weight, speed and wrap mode are not applied: each enabled state is sampled at
                // its raw time in list order, so a later state overwrites an earlier one on the
                // same properties, unlike Unity, which blends playing states by weight.
                if (s.enabled) s.clip.SampleAnimation(gameObject, s.time);
            }
        }

        private AnimationState StateFor(AnimationClip c)
        {
            AnimationState s = states.Find(x => x.clip == c);
            if (s != null) return s;
            AddClip(c, c.name);
            return this[c.name];
        }

        public IEnumerator GetEnumerator() => states.ToArray().GetEnumerator();
    }

    /// <summary>Animator controller asset: the clips it uses.</summary>
    public class RuntimeAnimatorController : Object
    {
        public AnimationClip[] animationClips { get; internal set; } = Array.Empty<AnimationClip>();
    }

    /// <summary>Mecanim animator: keeps its values; nothing is evaluated.</summary>
    public class Animator : Behaviour
    {
        public RuntimeAnimatorController runtimeAnimatorController { get; set; }

        public bool applyRootMotion { get; set; }

        public float speed { get; set; } = 1f;
    }
}
