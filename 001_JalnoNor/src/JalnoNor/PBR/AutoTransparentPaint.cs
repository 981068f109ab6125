using UnityEngine;

namespace JalnoNor.PBR
{
    /// <summary>
    /// Switches an opaque piece to the transparent display when a stroke with partial opacity
    /// starts on it, so the paint's alpha is visible. A piece switched for a stroke stays
    /// transparent; the stroke window only guards against switching twice in one stroke.
    /// </summary>
    public class AutoTransparentPaint : MonoBehaviour
    {
        [Tooltip("Switches pieces between the opaque and transparent display.")]
        public ModelOpacityController modelOpacity;

        int strokePiece = -1;

        /// <summary>
        /// Makes piece <paramref name="submeshIndex"/> transparent for the stroke; false when it
        /// cannot be (no opacity controller or no such piece).
        /// </summary>
        public bool EnsureTransparentForStroke(int submeshIndex)
        {
            if (modelOpacity == null) modelOpacity = FindObjectOfType<ModelOpacityController>();
            if (modelOpacity == null || submeshIndex < 0) return false;
            if (strokePiece == submeshIndex || modelOpacity.IsSubmeshTransparent(submeshIndex)) return true;
            modelOpacity.SetSubmeshTransparent(submeshIndex, true);
            strokePiece = submeshIndex;
            Debug.Log("[AutoTransparentPaint] piece " + submeshIndex + " switched to transparent for a partial-opacity stroke.");
            return modelOpacity.IsSubmeshTransparent(submeshIndex);
        }

        /// <summary>Closes the stroke window.</summary>
        public void NotifyStrokeEnd()
        {
            strokePiece = -1;
        }
    }
}
