/*
 * Builds a square, seamless-pattern pixel buffer from a stack of image layers, or from the
 * procedural maker alone, and optionally tints the result. Per-layer settings live in parallel
 * lists that share one index, bottom layer first, and AddLayer, RemoveLayer, MoveLayer and
 * ClearLayers change every list together so the indices stay aligned. GenerateBuffer clears stale
 * source caches, then either generates procedurally or composes the layers and passes the result
 * to the selected seam maker, and finally applies the colour blend. Generate and
 * GeneratePreviewTexture both wrap that buffer in a texture: Generate keeps its texture in result
 * and raises OnPatternGenerated, while the preview texture belongs to the caller.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace JalnoNor.PatternMaker
{
    /// <summary>
    /// The maker components are looked up on this same GameObject, so the ones the chosen method
    /// uses are expected to sit beside this component.
    /// </summary>
    public class PatternMakerManager : MonoBehaviour
    {
        // ---- rétegverem (párhuzamos listák, bottom→top) --------------------
        public List<UnityEngine.Texture2D> layerTextures = new List<UnityEngine.Texture2D>();
        public List<string> layerNames = new List<string>();
        public List<PatternBlendMode> layerModes = new List<PatternBlendMode>();
        public List<float> layerOpacities = new List<float>();
        public List<bool> layerEnabled = new List<bool>();
        public List<float> layerRotation = new List<float>();
        public List<float> layerOffsetX = new List<float>();
        public List<float> layerOffsetY = new List<float>();
        public List<bool> layerFlipH = new List<bool>();
        public List<bool> layerFlipV = new List<bool>();
        public List<float> layerInset = new List<float>();
        public List<float> layerBlur = new List<float>();
        public List<float> layerEdgeFade = new List<float>();
        public List<float> layerFadeDetail = new List<float>();
        public List<float> layerMaskAmount = new List<float>();
        public List<bool> layerMaskInvert = new List<bool>();
        public List<float> layerPostOffsetX = new List<float>();
        public List<float> layerPostOffsetY = new List<float>();
        /// <summary>
        /// layerCacheSize records the size each cached buffer was read at, with -1 meaning nothing
        /// is cached; the cache key is the size alone.
        /// </summary>
        private List<Color32[]> layerCache = new List<Color32[]>();   // csak a mintakép-rétegek (textúrából)
        private List<int> layerCacheSize = new List<int>();
        /// <summary>
        /// Starting at -1 makes the first GenerateBuffer call record the current source insets.
        /// </summary>
        private float cachedInsetH = -1f, cachedInsetV = -1f;

        public PatternMethod method;
        public OffsetHealSeamMaker offsetHeal;
        public MirrorTileMaker mirrorTile;
        public PatchSynthSeamMaker patchSynth;
        public ProceduralPatternMaker procedural;
        public float sourceInsetH, sourceInsetV;
        public PatternBlendMode colorBlendMode;
        public float colorBlendAmount;
        public Color blendColor = Color.white;
        public UnityEngine.Texture2D result;
        public int outputSize = 512;
        public event Action<UnityEngine.Texture2D> OnPatternGenerated;
        /// <summary>
        /// The procedural mask is cached once for all layers and rebuilt only when the size or
        /// maskCacheSig changes.
        /// </summary>
        private float[] maskCache;
        private int maskCacheSize = -1;
        private string maskCacheSig;

        private void Awake() { EnsureMakers(); }

        /// <summary>
        /// Only empty references are filled, so makers assigned by hand are kept; GenerateBuffer
        /// calls this again before each run.
        /// </summary>
        public void EnsureMakers()
        {
            if (offsetHeal == null) offsetHeal = GetComponent<OffsetHealSeamMaker>();
            if (mirrorTile == null) mirrorTile = GetComponent<MirrorTileMaker>();
            if (patchSynth == null) patchSynth = GetComponent<PatchSynthSeamMaker>();
            if (procedural == null) procedural = GetComponent<ProceduralPatternMaker>();
        }

        // ---------------------------------------------------------------- rétegek
        public int LayerCount { get { return layerTextures.Count; } }

        /// <summary>
        /// Returns the new layer's index, or -1 for a null texture with no list changed; an empty
        /// name becomes a 1-based label, so the third layer gets "Image 3".
        /// </summary>
        public int AddLayer(Texture2D tex, string name)
        {
            if (tex == null) return -1;
            layerTextures.Add(tex);
            layerNames.Add(string.IsNullOrEmpty(name) ? "Image " + (layerTextures.Count) : name);
            layerModes.Add(PatternBlendMode.Normal);
            layerOpacities.Add(1f);
            layerEnabled.Add(true);
            layerRotation.Add(0f); layerOffsetX.Add(0f); layerOffsetY.Add(0f);
            layerFlipH.Add(false); layerFlipV.Add(false); layerInset.Add(0f);
            layerBlur.Add(0f); layerEdgeFade.Add(0f); layerFadeDetail.Add(0f);
            layerMaskAmount.Add(0f); layerMaskInvert.Add(false);
            layerPostOffsetX.Add(0f); layerPostOffsetY.Add(0f);
            layerCache.Add(null); layerCacheSize.Add(-1);
            return layerTextures.Count - 1;
        }

        /// <summary>
        /// Out-of-range indices are ignored, and the cached pixels are removed with the layer so
        /// later cache entries stay aligned.
        /// </summary>
        public void RemoveLayer(int i)
        {
            if (!ValidLayer(i)) return;
            layerTextures.RemoveAt(i); layerNames.RemoveAt(i); layerModes.RemoveAt(i);
            layerOpacities.RemoveAt(i); layerEnabled.RemoveAt(i);
            layerRotation.RemoveAt(i); layerOffsetX.RemoveAt(i); layerOffsetY.RemoveAt(i);
            layerFlipH.RemoveAt(i); layerFlipV.RemoveAt(i); layerInset.RemoveAt(i);
            layerBlur.RemoveAt(i); layerEdgeFade.RemoveAt(i); layerFadeDetail.RemoveAt(i);
            layerMaskAmount.RemoveAt(i); layerMaskInvert.RemoveAt(i);
            layerPostOffsetX.RemoveAt(i); layerPostOffsetY.RemoveAt(i);
            layerCache.RemoveAt(i); layerCacheSize.RemoveAt(i);
        }

        /// <summary>
        /// Move removes and then inserts, so to is the index in the final order: moving 0 to 2 in
        /// [A,B,C] gives [B,C,A]; cached pixels move along, so nothing is read again.
        /// </summary>
        public void MoveLayer(int from, int to)
        {
            if (!ValidLayer(from) || !ValidLayer(to) || from == to) return;
            Move(layerTextures, from, to); Move(layerNames, from, to);
            Move(layerModes, from, to); Move(layerOpacities, from, to);
            Move(layerEnabled, from, to);
            Move(layerRotation, from, to); Move(layerOffsetX, from, to);
            Move(layerOffsetY, from, to); Move(layerFlipH, from, to);
            Move(layerFlipV, from, to); Move(layerInset, from, to);
            Move(layerBlur, from, to); Move(layerEdgeFade, from, to);
            Move(layerFadeDetail, from, to); Move(layerMaskAmount, from, to);
            Move(layerMaskInvert, from, to);
            Move(layerPostOffsetX, from, to); Move(layerPostOffsetY, from, to);
            Move(layerCache, from, to); Move(layerCacheSize, from, to);
        }

        public void ClearLayers()
        {
            layerTextures.Clear(); layerNames.Clear(); layerModes.Clear();
            layerOpacities.Clear(); layerEnabled.Clear();
            layerRotation.Clear(); layerOffsetX.Clear(); layerOffsetY.Clear();
            layerFlipH.Clear(); layerFlipV.Clear(); layerInset.Clear();
            layerBlur.Clear(); layerEdgeFade.Clear(); layerFadeDetail.Clear();
            layerMaskAmount.Clear(); layerMaskInvert.Clear();
            layerPostOffsetX.Clear(); layerPostOffsetY.Clear();
            layerCache.Clear(); layerCacheSize.Clear();
        }

        /// <summary>
        /// Call this after changing layerInset[i] or the texture's contents, because the cache only
        /// checks the size.
        /// </summary>
        public void InvalidateLayer(int i)
        {
            if (!ValidLayer(i)) return;
            layerCache[i] = null; layerCacheSize[i] = -1;   // inset (textúra) változott
        }

        private bool ValidLayer(int i) { return i >= 0 && i < layerTextures.Count; }

        private static void Move<T>(List<T> list, int from, int to)
        {
            T v = list[from];
            list.RemoveAt(from);
            list.Insert(to, v);
        }

        // ---------------------------------------------------------------- generálás
        public bool MethodNeedsSource(PatternMethod m) { return m != PatternMethod.Procedural; }

        /// <summary>
        /// Counts the layers that Compose actually draws: enabled ones that have a texture.
        /// </summary>
        public int EnabledLayerCount()
        {
            int n = 0;
            for (int i = 0; i < layerTextures.Count; i++)
            {
                if (layerEnabled[i] && layerTextures[i] != null) n++;
            }
            return n;
        }

        public bool CanGenerate()
        {
            return !MethodNeedsSource(method) || EnabledLayerCount() > 0;
        }

        /// <summary>
        /// The previous result texture is destroyed before it is replaced, so any texture reference
        /// taken from an earlier call stops being usable.
        /// </summary>
        public Texture2D Generate(int size = 0)
        {
            if (size <= 0) size = outputSize;
            size = Mathf.Clamp(size, 8, 4096);
            Color32[] pixels = GenerateBuffer(size);
            if (pixels == null) return null;
            if (result != null) Destroy(result);
            result = PatternPixels.ToTexture(pixels, size, size, "PatternMaker_Tile");
            if (OnPatternGenerated != null) OnPatternGenerated(result);
            return result;
        }

        // pixelpuffer textúra és OnPatternGenerated esemény nélkül
        public Color32[] GenerateBuffer(int size)
        {
            if (size <= 0) size = outputSize;
            size = Mathf.Clamp(size, 8, 4096);
            // If the source insets differ from the ones last used, every cached layer buffer was
            // resampled with old insets, so all of them are dropped.
            EnsureMakers();
            // inset-érték-változásra a layerCache (textúrából olvasott) invalidálódik
            if (!Mathf.Approximately(cachedInsetH, sourceInsetH) ||
                !Mathf.Approximately(cachedInsetV, sourceInsetV))
            {
                for (int i = 0; i < layerCache.Count; i++) { layerCache[i] = null; layerCacheSize[i] = -1; }
                cachedInsetH = sourceInsetH; cachedInsetV = sourceInsetV;
            }
            Color32[] pixels;
            // The procedural path ignores the layer stack entirely, which matches
            // MethodNeedsSource returning false only for Procedural.
            if (method == PatternMethod.Procedural)
                pixels = procedural.Generate(size);
            else
            {
                Color32[] composed = Compose(size);
                // Compose returns null only when no layer is enabled and has a texture.
                if (composed == null) return null;            // nincs bemenet
                switch (method)
                {
                    case PatternMethod.OffsetHeal: pixels = offsetHeal.Generate(composed, size); break;
                    case PatternMethod.MirrorTile: pixels = mirrorTile.Generate(composed, size); break;
                    case PatternMethod.PatchSynth: pixels = patchSynth.Generate(composed, size); break;
                    // Any other method value uses the composed layers unchanged.
                    default: pixels = composed; break;
                }
            }
            // színkeverés a kimeneten, az alfa érintetlen marad
            if (colorBlendAmount > 0f)
            {
                // Each pixel is blended with blendColor and then given back its own alpha, so the
                // tint never changes transparency.
                for (int i = 0; i < pixels.Length; i++)
                {
                    Color b = PatternBlend.BlendColor(pixels[i], blendColor, colorBlendMode, colorBlendAmount);
                    b.a = pixels[i].a / 255f;
                    pixels[i] = b;
                }
            }
            return pixels;
        }

        // a képet a hívó birtokolja (Destroy)
        public UnityEngine.Texture2D GeneratePreviewTexture(int size)
        {
            // Unlike Generate, this leaves result alone and raises no event.
            if (size <= 0) size = outputSize;
            size = Mathf.Clamp(size, 8, 4096);
            Color32[] pixels = GenerateBuffer(size);
            if (pixels == null) return null;
            return PatternPixels.ToTexture(pixels, size, size, "PatternMaker_Var");
        }

        /// <summary>
        /// Each layer goes through these steps in order: blur, rotate, offset and flip, edge fade,
        /// post-offset, and procedural mask; then it is composited over the layers below it.
        /// </summary>
        private Color32[] Compose(int size)
        {
            Color32[] composed = null;
            for (int i = 0; i < layerTextures.Count; i++)
            {
                if (!layerEnabled[i] || layerTextures[i] == null) continue;
                Color32[] pixels = GetLayerPixels(i, size);
                // Blur scales with output size: a value of 0.5 at 512 px gives round(15.36) = 15
                // px, and any value below 1 px is skipped.
                int pxBlur = Mathf.RoundToInt(layerBlur[i] * size * 0.06f);
                Color32[] adj = pxBlur >= 1 ? PatternPixels.BlurWrap(pixels, size, pxBlur, 2) : pixels;
                Color32[] layer = PatternPixels.TransformLayer(adj, size,
                    layerRotation[i], layerOffsetX[i], layerOffsetY[i], layerFlipH[i], layerFlipV[i]);
                if (layerEdgeFade[i] > 0f) layer = PatternPixels.EdgeFade(layer, size, layerEdgeFade[i], layerFadeDetail[i]);
                // post-offset: a transzformált réteg UTÁN
                if (layerPostOffsetX[i] != 0f || layerPostOffsetY[i] != 0f)
                    layer = PatternPixels.TransformLayer(layer, size, 0f, layerPostOffsetX[i], layerPostOffsetY[i], false, false);
                // Masking needs a procedural maker to supply the mask; without one the mask amount
                // has no effect.
                if (layerMaskAmount[i] > 0f && procedural != null)
                    layer = PatternPixels.MaskAlpha(layer, GetProceduralMask(size), layerMaskAmount[i], layerMaskInvert[i]);
                if (composed == null)
                {
                    // The first drawn layer becomes the base as it is, so its blend mode and
                    // opacity are never used; the clone lets the blending below write into its own
                    // copy instead of into the array the layer steps returned.
                    composed = (Color32[])layer.Clone();
                    continue;
                }
                PatternBlendMode mode = layerModes[i];
                float opacity = layerOpacities[i];
                // Compositing walks both buffers by index, so every layer is expected to hold
                // size*size pixels.
                for (int k = 0; k < composed.Length; k++)
                    composed[k] = PatternBlend.Composite(composed[k], layer[k], mode, opacity);
            }
            return composed;
        }

        private float[] GetProceduralMask(int size)
        {
            // The signature joins the generator settings that the mask is expected to depend on;
            // changing any of them forces a new mask on the next call.
            string sig = procedural.type + "|" + procedural.seed + "|" + procedural.periods + "|" +
                procedural.octaves + "|" + procedural.jitter + "|" + procedural.thickness + "|" + procedural.contrast;
            if (maskCache == null || maskCacheSize != size || maskCacheSig != sig)
            {
                maskCache = procedural.GenerateMask(size);
                maskCacheSize = size;
                maskCacheSig = sig;
            }
            return maskCache;
        }

        private Color32[] GetLayerPixels(int i, int size)
        {
            // Pads the cache lists when layers were added straight to the public lists instead of
            // through AddLayer, so indexing below stays in range.
            while (layerCache.Count < layerTextures.Count) { layerCache.Add(null); layerCacheSize.Add(-1); }
            if (layerCache[i] != null && layerCacheSize[i] == size) return layerCache[i];
            int usedSize;
            // The global inset and the layer inset are summed and clamped to 0..0.4: 0.3 + 0.2
            // gives 0.4, and a negative layer inset can cancel the global one down to 0.
            float insetH = Mathf.Clamp(sourceInsetH + layerInset[i], 0f, 0.4f);
            float insetV = Mathf.Clamp(sourceInsetV + layerInset[i], 0f, 0.4f);
            // The size actually used by the resampler is returned through usedSize but is not used
            // here.
            Color32[] pixels = PatternPixels.ReadResampledInset(layerTextures[i], size, insetH, insetV, out usedSize);
            layerCache[i] = pixels;
            layerCacheSize[i] = size;
            return pixels;
        }

        private void OnDestroy()
        {
            // Only the texture this component owns is destroyed; preview textures are left for
            // their callers.
            if (result != null) Destroy(result);
        }
    }
}
