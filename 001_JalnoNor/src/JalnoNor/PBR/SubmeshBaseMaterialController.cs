/*
 * Stores per-submesh base material values in a dictionary keyed by submesh index and pushes them
 * onto the renderer materials. GetValues creates an entry on first use. Each setter clamps, writes
 * through ApplyToSubmesh and raises OnChanged. GetSubmeshMaterial resolves a submesh's material
 * through the paint engine's PaintManager and caches it. After Initialize subscribes to events, a
 * model load clears values and cache, a paint-ready event clears the cache and reapplies, and
 * entering Painting or Viewing reapplies every tracked entry.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using XDPaint;

namespace JalnoNor.PBR
{
    // Owns one BaseMaterialValues per submesh and keeps the live material's
    // _Base* properties in sync with it.
    public class SubmeshBaseMaterialController : MonoBehaviour
    {
        public PaintEngine paintEngine;
        public ModelImporter modelImporter;
        public AppManager appManager;
        public StatusBarController statusBar;

        public event Action OnChanged;

        // Lets a caller outside this class force OnChanged.
        public void RaiseChanged()
        {
            if (OnChanged != null) OnChanged();
        }

        /// <summary>
        /// Holds only indices something has read or written through GetValues; PeekValues never
        /// adds to it.
        /// </summary>
        private readonly Dictionary<int, BaseMaterialValues> values =
            new Dictionary<int, BaseMaterialValues>();
        /// <summary>
        /// Material per submesh index; entries whose material was destroyed are dropped on lookup.
        /// </summary>
        private readonly Dictionary<int, Material> materialCache =
            new Dictionary<int, Material>();

        private static readonly int AlbedoBaseId = Shader.PropertyToID("_AlbedoBase");
        private static readonly int MetallicBaseId = Shader.PropertyToID("_MetallicBase");
        private static readonly int RoughBaseId = Shader.PropertyToID("_RoughBase");
        private static readonly int AoBaseId = Shader.PropertyToID("_AOBase");
        private static readonly int HeightBaseId = Shader.PropertyToID("_HeightBase");
        private static readonly int MetallicId = Shader.PropertyToID("_Metallic");
        private static readonly int SmoothnessId = Shader.PropertyToID("_Smoothness");
        private static readonly int GlossinessId = Shader.PropertyToID("_Glossiness");

        /// <summary>
        /// Each call adds one more subscription to each event; OnDestroy removes one.
        /// </summary>
        public void Initialize()
        {
            if (modelImporter != null) modelImporter.OnModelLoaded += OnModelLoaded;
            if (appManager != null) appManager.OnStateChanged += OnAppStateChanged;
            if (paintEngine != null) paintEngine.OnPaintReady += OnPaintReady;
        }

        private void OnPaintReady()
        {
            // Drop whatever was cached and reapply against the settled paint
            // managers.
            InvalidateMaterialCache();
            ReapplyAll();
        }

        private void OnDestroy()
        {
            if (modelImporter != null) modelImporter.OnModelLoaded -= OnModelLoaded;
            if (appManager != null) appManager.OnStateChanged -= OnAppStateChanged;
            if (paintEngine != null) paintEngine.OnPaintReady -= OnPaintReady;
        }

        // A new model drops all tracked values and cached materials.
        private void OnModelLoaded(GameObject model)
        {
            // Values are dropped without resetting any material, since the old model's materials
            // are gone with it.
            values.Clear();
            InvalidateMaterialCache();
            RaiseChanged();
        }

        private void OnAppStateChanged(AppManager.AppState state)
        {
            // Nothing tracked, nothing to re-assert.
            if (values.Count == 0) return;
            // Other states leave materials as they are.
            if (state == AppManager.AppState.Painting || state == AppManager.AppState.Viewing)
            {
                ReapplyAll();
            }
        }

        public BaseMaterialValues GetValues(int submeshIndex)
        {
            BaseMaterialValues v;
            // A read creates a default entry, which then appears in TrackedIndices and ReapplyAll.
            if (!values.TryGetValue(submeshIndex, out v))
            {
                v = new BaseMaterialValues();
                values[submeshIndex] = v;
            }
            return v;
        }

        // A read-only lookup that does not insert a default entry. Returns
        // null when nothing has ever been set for that index.
        public BaseMaterialValues PeekValues(int submeshIndex)
        {
            BaseMaterialValues v;
            return values.TryGetValue(submeshIndex, out v) ? v : null;
        }

        public bool HasAnyNonDefault()
        {
            foreach (KeyValuePair<int, BaseMaterialValues> kv in values)
            {
                // Null entries are skipped, so a dictionary holding only defaults or nulls reports
                // false.
                if (kv.Value != null && !kv.Value.IsDefault()) return true;
            }
            return false;
        }

        public List<int> TrackedIndices()
        {
            // Returns a copy, so callers can change values while iterating it.
            return new List<int>(values.Keys);
        }

        // Every setter below applies the change and then raises OnChanged.
        public void SetMetallic(int submeshIndex, float metallic)
        {
            // Out-of-range input is clamped, for example 1.3 is stored as 1.
            GetValues(submeshIndex).metallic = Mathf.Clamp01(metallic);
            ApplyToSubmesh(submeshIndex);
            RaiseChanged();
        }

        public void SetRough(int submeshIndex, float rough)
        {
            GetValues(submeshIndex).rough = Mathf.Clamp01(rough);
            ApplyToSubmesh(submeshIndex);
            RaiseChanged();
        }

        public void SetAO(int submeshIndex, float ao)
        {
            GetValues(submeshIndex).ao = Mathf.Clamp01(ao);
            ApplyToSubmesh(submeshIndex);
            RaiseChanged();
        }

        public void SetHeight(int submeshIndex, float height)
        {
            GetValues(submeshIndex).height = Mathf.Clamp01(height);
            ApplyToSubmesh(submeshIndex);
            RaiseChanged();
        }

        // The tint is always stored opaque; the incoming alpha is discarded.
        public void SetAlbedoTint(int submeshIndex, Color tint)
        {
            BaseMaterialValues v = GetValues(submeshIndex);
            // Only the colour's alpha is forced to 1; Clamp then runs over the whole entry.
            v.albedo = new Color(tint.r, tint.g, tint.b, 1f);
            v.Clamp();
            ApplyToSubmesh(submeshIndex);
            RaiseChanged();
        }

        // Copies every field from one BaseMaterialValues bag at once.
        public void SetValues(int submeshIndex, BaseMaterialValues source)
        {
            if (source == null) return;
            BaseMaterialValues v = GetValues(submeshIndex);
            v.CopyFrom(source);
            v.Clamp();
            ApplyToSubmesh(submeshIndex);
            RaiseChanged();
        }

        public void ApplyPreset(int submeshIndex, BaseMaterialPreset.Kind kind)
        {
            BaseMaterialPreset.Apply(GetValues(submeshIndex), kind);
            ApplyToSubmesh(submeshIndex);
            if (statusBar != null)
            {
                // The status shows a one-based number, so index 0 reads "Mesh 1".
                statusBar.SetStatus("Mesh " + (submeshIndex + 1) + " base material set to "
                    + BaseMaterialPreset.DisplayName(kind) + ".");
            }
            RaiseChanged();
        }

        public void ApplyPresetToAll(BaseMaterialPreset.Kind kind)
        {
            if (paintEngine == null) return;
            // Every index from 0 up to the paint engine's submesh count gets an entry, even one
            // never touched before.
            int count = paintEngine.GetSubmeshCount();
            for (int i = 0; i < count; i++)
            {
                BaseMaterialPreset.Apply(GetValues(i), kind);
                ApplyToSubmesh(i);
            }
            if (statusBar != null)
            {
                statusBar.SetStatus("Whole model set to "
                    + BaseMaterialPreset.DisplayName(kind) + " (" + count + " meshes).");
            }
            RaiseChanged();
        }

        public void ResetSubmesh(int submeshIndex)
        {
            BaseMaterialValues v = GetValues(submeshIndex);
            // Copies from a fresh instance so that this entry, and any reference to it held
            // elsewhere, keep the same object.
            v.CopyFrom(new BaseMaterialValues()); // back to BaseMaterialValues' own defaults
            ApplyToSubmesh(submeshIndex);
            RaiseChanged();
        }

        public void ReapplyAll()
        {
            // Only tracked indices are reapplied; submeshes never touched keep their material's
            // values.
            foreach (KeyValuePair<int, BaseMaterialValues> kv in values)
                ApplyToSubmesh(kv.Key);
        }

        public void ApplyToSubmesh(int submeshIndex)
        {
            Material mat = GetSubmeshMaterial(submeshIndex);
            if (mat == null) return;
            // PeekValues is used so that applying never creates an entry.
            BaseMaterialValues v = PeekValues(submeshIndex);
            if (v == null) return;
            ApplyToMaterial(mat, v);
        }

        // Each _Base* property present on the material is set. A material
        // with _MetallicBase stops there; others get the live per-channel
        // values instead.
        public void ApplyToMaterial(Material mat, BaseMaterialValues v)
        {
            if (mat == null || v == null) return;

            bool hasBaseSet = false;

            // Whether the live per-channel values are skipped depends only on _MetallicBase; the
            // other _Base* properties do not decide it.
            if (mat.HasProperty(MetallicBaseId))
            {
                mat.SetFloat(MetallicBaseId, v.metallic);
                hasBaseSet = true;
            }
            if (mat.HasProperty(RoughBaseId)) mat.SetFloat(RoughBaseId, v.rough);
            if (mat.HasProperty(AoBaseId)) mat.SetFloat(AoBaseId, v.ao);
            if (mat.HasProperty(HeightBaseId)) mat.SetFloat(HeightBaseId, v.height);
            if (mat.HasProperty(AlbedoBaseId)) mat.SetColor(AlbedoBaseId, v.albedo);

            if (hasBaseSet)
            {
                return;
            }

            // Compatibility for materials that only expose the live
            // per-channel values.
            if (mat.HasProperty(MetallicId))
            {
                mat.SetFloat(MetallicId, v.metallic);
            }

            // smoothness = (1 - rough)
            float smoothness = Mathf.Clamp01(1f - v.rough);
            if (mat.HasProperty(SmoothnessId)) mat.SetFloat(SmoothnessId, smoothness);
            if (mat.HasProperty(GlossinessId)) mat.SetFloat(GlossinessId, smoothness);
        }

        // A material without _AlbedoBase cannot take a tint.
        public bool TintIsSupported(int submeshIndex)
        {
            Material mat = GetSubmeshMaterial(submeshIndex);
            return mat != null && mat.HasProperty(AlbedoBaseId);
        }

        public void InvalidateMaterialCache()
        {
            materialCache.Clear();
        }

        public Material GetSubmeshMaterial(int submeshIndex)
        {
            Material cached;
            if (materialCache.TryGetValue(submeshIndex, out cached))
            {
                if (cached != null) return cached;
                // Unity's null check is true for a destroyed material, so the stale entry is
                // removed and the lookup runs again.
                materialCache.Remove(submeshIndex); // destroyed old material - re-resolve below
            }

            if (paintEngine == null) return null;

            PaintManager pm = paintEngine.GetPaintManagerByIndex(submeshIndex);
            if (pm == null || pm.ObjectForPainting == null) return null;
            Renderer rend = pm.ObjectForPainting.GetComponent<Renderer>();
            if (rend == null) return null;

            // Renderer.materials gives that renderer its own material instances, and caching the
            // result keeps later calls on the same instance.
            Material[] mats = rend.materials;
            int subMesh = pm.SubMesh;
            // A PaintManager whose SubMesh falls outside the renderer's material array gives null.
            if (subMesh < 0 || subMesh >= mats.Length) return null;

            Material result = mats[subMesh];
            // A null slot is not cached, so the next call tries again.
            if (result != null) materialCache[submeshIndex] = result;
            return result;
        }
    }
}
