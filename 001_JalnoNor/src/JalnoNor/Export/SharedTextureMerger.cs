using UnityEngine;

namespace JalnoNor.Export
{
    /// <summary>
    /// Decides whether the model's submeshes can share one texture set: that takes more than one
    /// paintable submesh.
    /// </summary>
    public class SharedTextureMerger : MonoBehaviour
    {
        [Tooltip("The paint engine whose submeshes would be merged.")]
        public PaintEngine paintEngine;

        public bool CanMerge()
        {
            if (paintEngine == null || !paintEngine.isPainting) return false;
            int paintable = 0;
            int count = paintEngine.GetSubmeshCount();
            for (int i = 0; i < count; i++)
            {
                var pm = paintEngine.GetPaintManagerByIndex(i);
                if (pm != null && pm.ObjectForPainting != null) paintable++;
            }
            return paintable > 1;
        }
    }
}
