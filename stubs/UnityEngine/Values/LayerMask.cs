// Stand-in for the Unity engine (UnityEngine.LayerMask): layer names of the engine and of the project's tag manager.
using System;

namespace UnityEngine
{
    /// <summary>Bit mask of layers, with name lookups.</summary>
    [Serializable]
    public struct LayerMask
    {
        /// <summary>Built-in layers, plus the user layer the project declares (ReferenceMesh).</summary>
        private static readonly string[] Names = BuildNames();

        [SerializeField]
        private int m_Mask;

        public int value { get => m_Mask; set => m_Mask = value; }

        private static string[] BuildNames()
        {
            var names = new string[32];
            names[0] = "Default";
            names[1] = "TransparentFX";
            names[2] = "Ignore Raycast";
            names[4] = "Water";
            names[5] = "UI";
            names[8] = "ReferenceMesh";
            return names;
        }

        /// <summary>Layer index for a name, or -1.</summary>
        public static int NameToLayer(string layerName)
        {
            for (int i = 0; i < Names.Length; i++)
            {
                if (Names[i] != null && Names[i] == layerName)
                {
                    return i;
                }
            }
            return -1;
        }

        public static string LayerToName(int layer) => layer >= 0 && layer < 32 ? Names[layer] ?? string.Empty : string.Empty;

        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (string n in layerNames)
            {
                int layer = NameToLayer(n);
                if (layer >= 0)
                {
                    mask |= 1 << layer;
                }
            }
            return mask;
        }

        public static implicit operator int(LayerMask mask) => mask.m_Mask;

        public static implicit operator LayerMask(int intVal)
        {
            LayerMask mask;
            mask.m_Mask = intVal;
            return mask;
        }
    }
}
