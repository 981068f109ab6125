using System.Collections.Generic;
using UnityEngine;

namespace JalnoNor.PBR
{
    /// <summary>
    /// The studio lighting rig PBR materials are judged in: a key and a fill softbox light that
    /// stay on while anyone holds the rig (the verify chart) or while the PBR display is on.
    /// </summary>
    public class PbrStudioEnvironment : MonoBehaviour
    {
        [Tooltip("The engine whose PBR display switches the rig on.")]
        public PaintEngine paintEngine;
        [Tooltip("Intensity of the key softbox.")]
        public float keyIntensity = 1.2f;
        [Tooltip("Intensity of the fill softbox, opposite the key.")]
        public float fillIntensity = 0.5f;

        int holds;
        readonly List<Light> lights = new List<Light>();

        public void AddHold()
        {
            holds++;
            Evaluate();
        }

        public void ReleaseHold()
        {
            holds = Mathf.Max(0, holds - 1);
            Evaluate();
        }

        /// <summary>Switches the rig on while held or while any submesh shows the PBR display.</summary>
        public void Evaluate()
        {
            bool on = holds > 0 || PbrDisplayActive();
            if (on && lights.Count == 0)
            {
                lights.Add(MakeLight("Studio Key", new Vector3(40f, -30f, 0f), keyIntensity));
                lights.Add(MakeLight("Studio Fill", new Vector3(20f, 150f, 0f), fillIntensity));
            }
            foreach (Light l in lights) if (l != null) l.enabled = on;
        }

        /// <summary>Names what the scene is lit by, for the verify chart's log.</summary>
        public string DescribeRoom()
        {
            int on = 0;
            foreach (Light l in lights) if (l != null && l.enabled) on++;
            return on > 0
                ? "the studio rig (" + on + " softbox light" + (on == 1 ? "" : "s") + ", " + holds + " hold(s))"
                : "the scene lights only (studio rig off)";
        }

        bool PbrDisplayActive()
        {
            if (paintEngine == null) return false;
            for (int i = 0; i < paintEngine.GetSubmeshCount(); i++)
                if (paintEngine.HasSmpPbrRestoreRecord(paintEngine.GetPaintManagerByIndex(i))) return true;
            return false;
        }

        Light MakeLight(string name, Vector3 euler, float intensity)
        {
            var go = new GameObject(name);
            go.transform.SetParent(transform, false);
            go.transform.rotation = Quaternion.Euler(euler);
            var l = go.AddComponent<Light>();
            l.type = LightType.Directional;
            l.intensity = intensity;
            return l;
        }
    }
}
