// Stand-in for the Unity engine (UnityEngine.AnimationCurve / Keyframe): Hermite curves evaluated for real.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>One key of an animation curve.</summary>
    [Serializable]
    public struct Keyframe
    {
        public float time;
        public float value;
        public float inTangent;
        public float outTangent;

        public Keyframe(float time, float value)
        {
            this.time = time;
            this.value = value;
            inTangent = 0f;
            outTangent = 0f;
        }

        public Keyframe(float time, float value, float inTangent, float outTangent)
        {
            this.time = time;
            this.value = value;
            this.inTangent = inTangent;
            this.outTangent = outTangent;
        }
    }

    /// <summary>Curve of keys joined by cubic Hermite segments; clamped outside its keys.</summary>
    [Serializable]
    public class AnimationCurve
    {
        [SerializeField]
        private List<Keyframe> m_Keys = new List<Keyframe>();

        public AnimationCurve()
        {
        }

        public AnimationCurve(params Keyframe[] keys)
        {
            this.keys = keys;
        }

        /// <summary>Copy of the keys, sorted by time.</summary>
        public Keyframe[] keys
        {
            get => m_Keys.ToArray();
            set
            {
                m_Keys = new List<Keyframe>(value ?? Array.Empty<Keyframe>());
                m_Keys.Sort((a, b) => a.time.CompareTo(b.time));
            }
        }

        public int length => m_Keys.Count;

        public Keyframe this[int index] => m_Keys[index];

        public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd)
        {
            float slope = timeEnd == timeStart ? 0f : (valueEnd - valueStart) / (timeEnd - timeStart);
            return new AnimationCurve(new Keyframe(timeStart, valueStart, 0f, slope), new Keyframe(timeEnd, valueEnd, slope, 0f));
        }

        public static AnimationCurve Constant(float timeStart, float timeEnd, float value)
        {
            return new AnimationCurve(new Keyframe(timeStart, value), new Keyframe(timeEnd, value));
        }

        /// <summary>Inserts a key, keeping time order; returns its index.</summary>
        public int AddKey(Keyframe key)
        {
            int i = 0;
            while (i < m_Keys.Count && m_Keys[i].time < key.time)
            {
                i++;
            }
            if (i < m_Keys.Count && m_Keys[i].time == key.time)
            {
                return -1;
            }
            m_Keys.Insert(i, key);
            return i;
        }

        public int AddKey(float time, float value) => AddKey(new Keyframe(time, value));

        public int MoveKey(int index, Keyframe key)
        {
            m_Keys.RemoveAt(index);
            return AddKey(key);
        }

        public void RemoveKey(int index) => m_Keys.RemoveAt(index);

        /// <summary>
        /// Sets the key's in and out tangents to one slope: weight 0 averages the slopes to the neighbouring keys,
        /// -1 takes the slope from the previous key and 1 the slope to the next one.
        /// </summary>
        public void SmoothTangents(int index, float weight)
        {
            if (index < 0 || index >= m_Keys.Count)
            {
                return;
            }
            Keyframe k = m_Keys[index];
            float prev = float.NaN;
            float next = float.NaN;
            if (index > 0)
            {
                Keyframe p = m_Keys[index - 1];
                prev = k.time > p.time ? (k.value - p.value) / (k.time - p.time) : 0f;
            }
            if (index < m_Keys.Count - 1)
            {
                Keyframe n = m_Keys[index + 1];
                next = n.time > k.time ? (n.value - k.value) / (n.time - k.time) : 0f;
            }
            float slope;
            if (float.IsNaN(prev) && float.IsNaN(next))
            {
                slope = 0f;
            }
            else if (float.IsNaN(prev))
            {
                slope = next;
            }
            else if (float.IsNaN(next))
            {
                slope = prev;
            }
            else
            {
                slope = Mathf.LerpUnclamped(prev, next, 0.5f + 0.5f * Mathf.Clamp(weight, -1f, 1f));
            }
            k.inTangent = slope;
            k.outTangent = slope;
            m_Keys[index] = k;
        }

        /// <summary>Value at <paramref name="time"/>; infinite tangents make a step.</summary>
        public float Evaluate(float time)
        {
            int count = m_Keys.Count;
            if (count == 0)
            {
                return 0f;
            }
            // Outside its keys the curve always holds the end value here. Unity's curve also has
            // preWrapMode and postWrapMode, so it can loop or ping-pong instead; this stub has
            // neither.
            if (count == 1 || time <= m_Keys[0].time)
            {
                return m_Keys[0].value;
            }
            if (time >= m_Keys[count - 1].time)
            {
                return m_Keys[count - 1].value;
            }
            int i = 0;
            while (i < count - 2 && time >= m_Keys[i + 1].time)
            {
                i++;
            }
            Keyframe a = m_Keys[i];
            Keyframe b = m_Keys[i + 1];
            float dt = b.time - a.time;
            if (dt <= 0f)
            {
                return b.value;
            }
            if (float.IsInfinity(a.outTangent) || float.IsInfinity(b.inTangent))
            {
                return a.value;
            }
            float t = (time - a.time) / dt;
            float t2 = t * t;
            float t3 = t2 * t;
            float h00 = 2f * t3 - 3f * t2 + 1f;
            float h10 = t3 - 2f * t2 + t;
            float h01 = -2f * t3 + 3f * t2;
            float h11 = t3 - t2;
            // This is plain cubic Hermite, built from the values and tangents scaled by the
            // segment length. Unity also applies key weights when weighted tangents are set, but
            // keys in this stub carry no weights.
            return h00 * a.value + h10 * dt * a.outTangent + h01 * b.value + h11 * dt * b.inTangent;
        }
    }
}
