using System;
using System.Collections.Generic;
using UnityEngine;

namespace JalnoNor.PBR
{
    /// <summary>
    /// Which PBR channel rows of the channels panel are open to show their inline content
    /// (layer stack, value slider). Several may be open at once.
    /// </summary>
    public class PbrChannelExpansion : MonoBehaviour
    {
        readonly HashSet<PaintChannel> expanded = new HashSet<PaintChannel>();

        /// <summary>Raised after any row opens or closes.</summary>
        public event Action OnExpansionChanged;

        public bool IsExpanded(PaintChannel ch)
        {
            return expanded.Contains(ch);
        }

        public void Expand(PaintChannel ch)
        {
            if (expanded.Add(ch)) OnExpansionChanged?.Invoke();
        }

        public void Toggle(PaintChannel ch)
        {
            if (!expanded.Remove(ch)) expanded.Add(ch);
            OnExpansionChanged?.Invoke();
        }

        public void CollapseAll()
        {
            if (expanded.Count == 0) return;
            expanded.Clear();
            OnExpansionChanged?.Invoke();
        }
    }
}
