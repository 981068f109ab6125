using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using XDPaint;
using XDPaint.Core;

// Bakes dirt/grime into the active paint layer, driven by a per-texel
// hemisphere-traced occlusion bake (HemisphereTracer + MeshBakeRasterizer)
// against the posed mesh of each paint submesh. Coherent noise drives the
// grain; an optional fill stamp is projected triplanarly in world space.
public class DirtBaker : MonoBehaviour
{
	public int cavityResolution = 512;
	public int sampleCount = 64;
	// Max ray reach, as a fraction of the model's current world bounding-box
	// diagonal.
	public float reachFraction = 0.15f;
	public float normalBias = 0.01f;
	public float cavityFalloffPower = 1.5f;
	// Texels of border-bleed around the covered UV mask, for bilinear
	// filter/mipmap seam padding.
	public int seamPadPixels = 4;

	public bool stampFillOn;
	public Texture stampFillTexture;
	// Rotation of the fill stamp pattern, in degrees.
	public float stampFillAngle;
	// Convex edges bending past this angle are kept clean of dirt; the
	// deviation from flat (180) is what counts.
	public float convexAngleLimit = 185f;
	// Width of the protected band at each kept convex edge, in canvas pixels.
	public int convexBandPixels = 3;
	// When bands cover more than this fraction of the mapped area, the width
	// is halved until it fits; if even 1 px covers too much, no mask is used.
	public float convexBandMaxCoverage = 0.5f;
	// A band texel counts as covered past this ramp value.
	public float convexBandCoverageThreshold = 0.35f;

	public Color dirtColor = new Color(0.23f, 0.18f, 0.12f, 1f);

	public float amount = 0.8f;
	public float tightness = 1.6f;
	public float grunge = 0.5f;
	public float grainScale = 0.5f;

	public Color stampFillTint = Color.white;
	// World-space width of one tile of the fill stamp, sampled triplanarly
	// against the baked world position/normal.
	public float stampFillTileSize = 0.25f;
	// Offset of the 2D pattern within each of the three triplanar projections.
	public Vector2 stampFillOffset = Vector2.zero;
	public float triplanarBlendSharpness = 4f;

	bool collidersReady;
	// Readable copy of a non-readable stamp source, cached until the source
	// changes.
	Texture readableStampSource;
    Texture2D readableStampCopy;
    float tileRotSin;
	float tileRotCos = 1f;

	// The model diagonal is cached per model and lossy scale.
	float cachedDiagonal;
	GameObject cachedDiagonalModel;
	Vector3 cachedDiagonalScale;
	bool hasCachedDiagonal;

	public AppManager appManager;

	public PaintEngine paintEngine;
	public LayerManager layerManager;

	public MeshBakeRasterizer rasterizer;
	public AOSeamDilator seamDilator;
	public HemisphereTracer tracer;
	public HemisphereTraceCache traceCache;
	public ConvexEdgeCache convexEdgeCache;

	// The cavity is a static shape texture - it is baked once per trace and
	// shape signature; grain and stamp are applied at compose time.
	readonly Dictionary<PaintManager, CavityData> cache = new Dictionary<PaintManager, CavityData>();
	readonly List<MeshCollider> addedColliders = new List<MeshCollider>();

	class CavityData
	{
		public float[] cavity;
		public float[] convex;
		public Vector3[] worldPos;
		public Vector3[] worldNormal;
		public bool[] mapped;
		public Texture2D texture;
		public int resolution;
		public int traceSignature;
		public int shapeSignature;
		public bool failed;
	}

	void Start()
	{
		// Clearing the paint invalidates every cached cavity.
		if(paintEngine != null) paintEngine.OnPaintCleared += HandlePaintCleared;
	}

	void OnDestroy()
	{
		if(paintEngine != null) paintEngine.OnPaintCleared -= HandlePaintCleared;
		InvalidateCache();
		if(readableStampCopy != null) Destroy(readableStampCopy);
		readableStampSource = null;
	}

	void HandlePaintCleared()
	{
		InvalidateCache();
		InvalidateModelDiagonal();
		if(traceCache != null) traceCache.Clear();
	}

	// Drops every cached cavity and destroys its texture.
	public void InvalidateCache()
	{
		foreach(CavityData data in cache.Values) if(data != null && data.texture != null) Destroy(data.texture);
        cache.Clear();
    }

	public float TraceReach()
	{
		EnsureTraceCache();
		// The trace reaches at least as far as the trace cache's own fraction, so shortening
		// reachFraction below it keeps the same trace signature and only needs a remap. For
		// example, a diagonal of 2 and a fraction of 0.15 give a reach of 0.3.
		float frac = Mathf.Max(traceCache.traceReachFraction, Mathf.Max(0.01f, reachFraction));
		return ModelDiagonal() * frac;
    }

	// Ray count and reach are trace inputs; falloff/convex settings only
	// shape the cheap pass run over the cached histogram.
	public int TraceSignature()
	{
		// Only these four inputs decide whether cached rays can be reused. Anything that goes into
		// ShapeSignature alone can change without tracing again.
		return HemisphereTraceCache.TraceSignature(cavityResolution, sampleCount, TraceReach(), normalBias);
	}

	public int ShapeSignature()
	{
		// Each setting is scaled and rounded before it is hashed, so a change below the scaled
		// precision does not change the signature. For example, reachFraction 0.15 gives 1500, and
		// a change of less than 0.00005 is ignored.
		int hash = 17 * 31 + Mathf.RoundToInt(reachFraction * 10000f);
		hash = hash * 31 + Mathf.RoundToInt(cavityFalloffPower * 1000f);
		hash = hash * 31 + Mathf.RoundToInt(convexAngleLimit * 10f);
		hash = hash * 31 + convexBandPixels;
		hash = hash * 31 + Mathf.RoundToInt(convexBandMaxCoverage * 1000f);
		hash = hash * 31 + Mathf.RoundToInt(convexBandCoverageThreshold * 1000f);
		return hash;
	}

	public bool HasFreshCavity(PaintManager pm)
	{
		CavityData data;
		// A failed entry also counts as fresh while both signatures match, so a failed submesh is
		// not baked again until a setting changes.
		return pm != null && cache.TryGetValue(pm, out data) &&
			data != null && data.traceSignature == TraceSignature() && data.shapeSignature == ShapeSignature();
	}

	public bool HasFreshTrace(PaintManager pm)
	{
		if(pm == null) return false;
		CavityData failed;
		if(cache.TryGetValue(pm, out failed) && failed != null && failed.failed)
			return failed.traceSignature == TraceSignature();
		EnsureTraceCache();
		return traceCache.HasFresh(pm, cavityResolution, sampleCount, TraceReach(), normalBias);
	}

	// The finished cavity texture itself: R/B = cavity, G = convex band,
	// A = mapped.
	public Texture2D GetCavityTexture(PaintManager pm)
	{
		CavityData data;
		if(pm == null || !cache.TryGetValue(pm, out data) || data == null) return null;
		if(!HasFreshCavity(pm)) return null;
		return data.texture;
	}

	public float[] GetCavityValues(PaintManager pm)
	{
		CavityData data;
		if(pm == null || !cache.TryGetValue(pm, out data) || data == null) return null;
		if(!HasFreshCavity(pm)) return null;
		return data.cavity;
	}

	public int CavityResolution(PaintManager pm)
	{
		CavityData data;
		if(pm == null || !cache.TryGetValue(pm, out data) || data == null) return 0;
		if(!HasFreshCavity(pm)) return 0;
		return data.resolution;
	}

	// Visible submeshes whose cavity is not fresh.
	public int PendingCavityCount()
	{
		int pending = 0;
		if(paintEngine == null) return 0;
		for(int i = 0; i < paintEngine.activePaintManagers.Count; i++)
		{
			PaintManager pm = paintEngine.activePaintManagers[i];
			if(pm == null || !pm.Initialized) continue;
			// Visibility is looked up by the position in activePaintManagers, not by the
			// PaintManager itself.
			if(layerManager != null && layerManager.IsPositionalSubmeshHidden(i)) continue;
			if(!HasFreshCavity(pm)) pending++;
		}
		return pending;
	}

	// Visible submeshes that need a new ray trace, not just the cheap
	// rasterize+convex+remap pass.
	public int PendingTraceCount()
	{
		int pending = 0;
		if(paintEngine == null) return 0;
		for(int i = 0; i < paintEngine.activePaintManagers.Count; i++)
		{
			PaintManager pm = paintEngine.activePaintManagers[i];
			if(pm == null || !pm.Initialized) continue;
			if(layerManager != null && layerManager.IsPositionalSubmeshHidden(i)) continue;
			// A stale cavity with a fresh trace is left out here, because it only needs the cheap
			// remap.
			if(!HasFreshCavity(pm) && !HasFreshTrace(pm)) pending++;
		}
		return pending;
	}

	// Bakes the first visible submesh still missing a fresh cavity, one at a
	// time. Returns false once nothing is left to bake.
	public bool BakeNextPendingCavity()
	{
		if(paintEngine == null || rasterizer == null) return false;
		GameObject model = CurrentModel();
		if(model == null) return false;

		for(int i = 0; i < paintEngine.activePaintManagers.Count; i++)
		{
			PaintManager pm = paintEngine.activePaintManagers[i];
			if(pm == null || !pm.Initialized) continue;
			if(layerManager != null && layerManager.IsPositionalSubmeshHidden(i)) continue;
			// Colliders are built only when a new trace is needed; a remap alone does no ray
			// queries.
			if(!HasFreshCavity(pm)) { if(!HasFreshTrace(pm)) BeginCavityBatch(model); BuildCavity(pm, model); return true; }
		}
		return false;
	}

	// Same bake, with a coroutine trace. onRayProgress(fraction) streams
	// 0..1; when cancelled() turns true the routine stops without marking
	// the submesh failed or caching anything. `baked` reports whether a
	// submesh was pending.
	public IEnumerator BakeNextPendingCavityRoutine(Action<float> onRayProgress, Func<bool> cancelled, Action<bool> baked)
	{
		if(paintEngine == null || rasterizer == null) { if(baked != null) baked(false); yield break; }
		GameObject model = CurrentModel();
		if(model == null) { if(baked != null) baked(false); yield break; }

		for(int i = 0; i < paintEngine.activePaintManagers.Count; i++)
		{
			PaintManager pm = paintEngine.activePaintManagers[i];
			if(pm == null || !pm.Initialized) continue;
			if(layerManager != null && layerManager.IsPositionalSubmeshHidden(i)) continue;
			if(!HasFreshCavity(pm))
			{
				if(!HasFreshTrace(pm)) BeginCavityBatch(model);
				yield return BuildCavityRoutine(pm, onRayProgress, cancelled);
				if(baked != null) baked(true);
				yield break;
			}
		}
		if(baked != null) baked(false);
	}

	// Ends a batch: removes the temporary colliders and frees the tracer's
	// buffers.
	public void EndCavityBatch()
	{
		for(int i = 0; i < addedColliders.Count; i++)
			if(addedColliders[i] != null) Destroy(addedColliders[i]);
		addedColliders.Clear();
		collidersReady = false;
		if(tracer != null) tracer.DisposeBuffers();
	}

	public bool BakeDirtAll()
	{
		if(layerManager == null || !layerManager.HasLayers())
		{
			Debug.LogWarning("[DirtBaker] No paint layers available.");
			return false;
		}

		if(paintEngine == null || rasterizer == null)
		{
			Debug.LogWarning("[DirtBaker] Not wired (paintEngine/rasterizer).");
			return false;
		}

		// Only used to confirm a model is loaded at all.
		GameObject model = CurrentModel();
		if(model == null) return false;

		int activeLayerIndex = layerManager.GetActiveLayerIndex();
		if(activeLayerIndex < 0)
		{
			Debug.LogWarning("[DirtBaker] No active layer to bake into.");
			return false;
		}

		// Bake every pending cavity up front.
		while(BakeNextPendingCavity()) { }
		// The colliders are removed before compose, which only reads the cached data.
		EndCavityBatch();

		// Grain frequency scaled to the model's current size.
		float grainFreq = GrainFrequency();

		int baked = 0;
		for(int i = 0; i < paintEngine.activePaintManagers.Count; i++)
		{
			PaintManager pm = paintEngine.activePaintManagers[i];
			CavityData data;
			if(pm == null || !pm.Initialized || pm.LayersController == null || layerManager.IsPositionalSubmeshHidden(i)) continue;
			// Failed entries hold no cavity arrays, so they are skipped here.
			if(!cache.TryGetValue(pm, out data) || data == null || data.failed) continue;

			Texture2D baked_ = ComposeDirtTexture(data, grainFreq);
			layerManager.OverwriteLayerWithImage(activeLayerIndex, baked_, i);
			Destroy(baked_);
			baked++;
		}

		if(baked == 0)
		{
			Debug.LogWarning("[DirtBaker] No active submeshes to bake (all hidden?).");
			return false;
		}

		// Ensure the dirt is actually visible, not buried under whatever the
		// active layer happened to be beforehand.
		layerManager.SetLayerBlendingMode(activeLayerIndex, BlendingMode.Normal);
		layerManager.SetLayerVisible(activeLayerIndex, true);
		Debug.Log("[DirtBaker] Dirt baked into active layer '" + layerManager.GetLayerName(activeLayerIndex) + "' for " + baked + " active submesh(es).");
		return true;
	}

	Texture2D ComposeDirtTexture(CavityData data, float grainFreq)
	{
		int res = data.resolution;
		var tex = new Texture2D(res, res, TextureFormat.RGBA32, false);
		Color[] colors = new Color[res * res];

		Color stampRgb = dirtColor;
		Texture2D readableStamp = (stampFillOn && stampFillTexture != null) ? GetReadableStamp(stampFillTexture) : null;
		float invTileSize = 1f / Mathf.Max(0.0001f, stampFillTileSize);
		float tileRot = stampFillAngle * Mathf.Deg2Rad;
		// The rotation is stored in fields for SampleRotated and set again on every compose, so an
		// angle change applies without a new bake.
		tileRotSin = Mathf.Sin(tileRot);
		tileRotCos = Mathf.Cos(tileRot);

		for(int i = 0; i < colors.Length; i++)
		{
			if(!data.mapped[i])
			{
				// Transparent, but keeping the dirt colour's RGB so filtering
				// at the edges doesn't darken toward black.
				colors[i] = new Color(stampRgb.r, stampRgb.g, stampRgb.b, 0f);
				continue;
			}

			float convex = data.convex != null ? data.convex[i] : 0f;
			// Unmapped texels have already continued above, so worldPos and cavity are read only
			// where a trace produced them.
			float alpha = DirtAlpha(data.cavity[i], convex, data.worldPos[i], grainFreq);

			if(readableStamp != null)
			{
				// Triplanar world-space sample of the stamp, tinted, with its
				// alpha multiplied into the dirt alpha.
				Color s = TriplanarSample(readableStamp, data.worldPos[i] * invTileSize, data.worldNormal[i]);
				// The stamp colour, tinted, replaces dirtColor, and the stamp's alpha thins the
				// dirt.
				colors[i] = new Color(s.r * stampFillTint.r, s.g * stampFillTint.g, s.b * stampFillTint.b, alpha * s.a);
			}
			else
			{
				colors[i] = new Color(stampRgb.r, stampRgb.g, stampRgb.b, alpha);
			}
		}

		if(seamPadPixels > 0)
		{
			EnsureSeamDilator();
			// Dilate is given a copy, so whatever it does to the mask never reaches data.mapped,
			// which later composes still need as the real coverage.
			bool[] unitMask = (bool[])data.mapped.Clone();
			AOSeamDilator.Dilate(colors, unitMask, res, res, seamPadPixels, false);
		}

		tex.SetPixels(colors);
		tex.Apply();
		return tex;
	}

	// A stamp fill must be readable for GetPixelBilinear; a non-readable
	// source is blitted and read back once, cached until the source changes.
	Texture2D GetReadableStamp(Texture source)
	{
		if(source == null) return null;
		var asset = source as Texture2D;
		if(asset != null && asset.isReadable) return asset;

		// The copy is reused only while the same source texture is passed in; any other source
		// replaces it.
		if(readableStampSource == source && readableStampCopy != null) return readableStampCopy;
		if(readableStampCopy != null) Destroy(readableStampCopy);
		RenderTexture temp = RenderTexture.GetTemporary(source.width, source.height);
		Graphics.Blit(source, temp);
		// The active render target is saved and restored so the read-back does not leave the
		// temporary texture bound for other rendering.
		RenderTexture previous = RenderTexture.active;
		RenderTexture.active = temp;
		readableStampCopy = new Texture2D(source.width, source.height, TextureFormat.RGBA32, false);
		readableStampCopy.ReadPixels(new Rect(0, 0, source.width, source.height), 0, 0);
		readableStampCopy.Apply();
		RenderTexture.active = previous;
		RenderTexture.ReleaseTemporary(temp);
		readableStampSource = source;
		return readableStampCopy;
	}

	// Triplanar projection of the 2D stamp pattern through the baked world-
	// space position, weighted by how directly this texel faces each world
	// axis (sharpness controls how hard the blend snaps to one plane).
	Color TriplanarSample(Texture2D tex, Vector3 p, Vector3 n)
	{
		// A higher sharpness pushes the weights toward the dominant axis. With n = (0.6, 0.8, 0)
		// and sharpness 4, the weights are about 0.17 and 0.83.
		float wx = Mathf.Pow(Mathf.Abs(n.x), Mathf.Max(0.0001f, triplanarBlendSharpness));
		float wy = Mathf.Pow(Mathf.Abs(n.y), Mathf.Max(0.0001f, triplanarBlendSharpness));
		float wz = Mathf.Pow(Mathf.Abs(n.z), Mathf.Max(0.0001f, triplanarBlendSharpness));
		// The lower bound keeps a zero normal from dividing by zero; such a texel samples black
		// with zero alpha.
		float sum = Mathf.Max(0.00001f, wx + wy + wz);
		wx /= sum; wy /= sum; wz /= sum;

		// Each projection plane samples the stamp's own 2D space, rotated
		// before sampling.
		Color cx = SampleRotated(tex, p.y, p.z);
		Color cy = SampleRotated(tex, p.x, p.z);
		Color cz = SampleRotated(tex, p.x, p.y);
		return cx * wx + cy * wy + cz * wz;
	}

	Color SampleRotated(Texture2D tex, float u, float v)
	{
		float ru = u * tileRotCos - v * tileRotSin;
		float rv = u * tileRotSin + v * tileRotCos;
		return SampleWrapped(tex, ru + stampFillOffset.x, rv + stampFillOffset.y);
	}

	// Repeat wrap, independent of the texture's own wrap mode.
	static Color SampleWrapped(Texture2D tex, float u, float v)
	{
		// Taking the fractional part wraps negative coordinates too, so -0.25 becomes 0.75.
		u -= Mathf.Floor(u);
		v -= Mathf.Floor(v);
		return tex.GetPixelBilinear(u, v);
	}

	// Cavity shape (kept clean on convex bands) times a coherent-noise grain,
	// scaled by the amount.
	public float DirtAlpha(float cavity, float convex, Vector3 worldPos, float grainFreq)
	{
		float shape = Mathf.Pow(Mathf.Clamp01(cavity), Mathf.Max(0.01f, tightness)) * (1f - Mathf.Clamp01(convex));

		float n = GrungeNoise(worldPos * grainFreq);
		float noiseMask = Mathf.Lerp(1f, n, Mathf.Clamp01(grunge));

		return Mathf.Clamp01(shape * noiseMask * Mathf.Clamp01(amount));
	}

	public float GrainFrequency()
	{
		// 6-80 noise cells across the model.
		float freq = Mathf.Lerp(6f, 80f, Mathf.Clamp01(grainScale));

		// Scale by how big the model currently is in world space, so the
		// grain keeps the same look at any model size.
		float diag = Mathf.Max(0.001f, ModelDiagonal());
		return freq / diag;
	}

	public float ModelDiagonal()
	{
		GameObject model = CurrentModel();
		Vector3 scale = model != null ? model.transform.lossyScale : Vector3.one;
		// The cache is rebuilt when the model or its lossy scale changes. Bounds changed any other
		// way need InvalidateModelDiagonal.
		if(hasCachedDiagonal && cachedDiagonalModel == model && cachedDiagonalScale == scale) return cachedDiagonal;
		cachedDiagonal = ComputeModelDiagonal();
		cachedDiagonalModel = model;
		cachedDiagonalScale = scale;
		hasCachedDiagonal = true;
		return cachedDiagonal;
	}

	// For callers that change the model's renderer bounds without changing
	// the Transform's lossyScale - those callers are responsible for calling
	// this themselves.
	public void InvalidateModelDiagonal()
	{
		hasCachedDiagonal = false;
		cachedDiagonalModel = null;
	}

	float ComputeModelDiagonal()
	{
		GameObject model = CurrentModel();
		if(model == null) return 1f;

		// If there is no active renderer, the bounds stay zero-sized and this returns 0.
		// GrainFrequency clamps that to 0.001, but TraceReach would become 0.
		var bounds = new Bounds();
		bool first = true;
		foreach(Renderer renderer in model.GetComponentsInChildren<Renderer>(true))
		{
			// Inactive children are left out so hidden parts do not inflate the size.
			if(!renderer.gameObject.activeInHierarchy) continue;
			if(first) { bounds = renderer.bounds; first = false; }
			else bounds.Encapsulate(renderer.bounds);
		}
		return bounds.size.magnitude;
	}

	// Two octaves of 3D value noise, smoothstepped over the 0.3-0.75 window.
	public static float GrungeNoise(Vector3 p)
	{
		float n = ValueNoise(p) * 0.65f + ValueNoise(p * 2.13f) * 0.35f;
		// The two octaves' weights sum to 1. The blend is remapped so that 0.3 or less gives 0 and
		// 0.75 or more gives 1; for example, 0.525 gives 0.5.
		return SmoothStep01((n - 0.3f) / 0.45f);
	}

	static float SmoothStep01(float t)
	{
		t = Mathf.Clamp01(t);
		return t * t * (3f - 2f * t);
	}

	static float Hash(float ix, float iy, float iz)
	{
		float h = Mathf.Sin(ix * 127.1f + iy * 311.7f + iz * 74.7f) * 43758.5453f;
		// This keeps the fractional part, giving a repeatable pseudo-random value in [0, 1) for
		// each lattice corner.
		return h - Mathf.Floor(h);
	}

	static float ValueNoise(Vector3 p)
	{
		float ix = Mathf.Floor(p.x), iy = Mathf.Floor(p.y), iz = Mathf.Floor(p.z);
		float fx = p.x - ix, fy = p.y - iy, fz = p.z - iz;
		// The smoothstep fade makes the lattice cell borders smooth instead of creased.
		fx = fx * fx * (3f - 2f * fx);
		fy = fy * fy * (3f - 2f * fy);
		fz = fz * fz * (3f - 2f * fz);

		float n000 = Hash(ix, iy, iz), n100 = Hash(ix + 1, iy, iz);
		float n010 = Hash(ix, iy + 1, iz), n110 = Hash(ix + 1, iy + 1, iz);
		float n001 = Hash(ix, iy, iz + 1), n101 = Hash(ix + 1, iy, iz + 1);
		float n011 = Hash(ix, iy + 1, iz + 1), n111 = Hash(ix + 1, iy + 1, iz + 1);

		float nx00 = Mathf.Lerp(n000, n100, fx), nx10 = Mathf.Lerp(n010, n110, fx);
		float nx01 = Mathf.Lerp(n001, n101, fx), nx11 = Mathf.Lerp(n011, n111, fx);
		float nxy0 = Mathf.Lerp(nx00, nx10, fy), nxy1 = Mathf.Lerp(nx01, nx11, fy);
		return Mathf.Lerp(nxy0, nxy1, fz);
	}

	GameObject CurrentModel()
	{
		if(appManager == null || appManager.modelImporter == null) return null;
		return appManager.modelImporter.currentModel;
	}

	// Temporary mesh colliders for the trace's ray queries, on every active
	// child with triangles; skinned meshes get a collider at their posed
	// shape. Colliders added here are removed again in EndCavityBatch.
	void BeginCavityBatch(GameObject model)
	{
		// Colliders are set up once per batch; collidersReady is cleared only in EndCavityBatch.
		if(collidersReady) return;
		addedColliders.Clear();
		foreach(MeshFilter meshFilter in model.GetComponentsInChildren<MeshFilter>(true))
		{
			if(!meshFilter.gameObject.activeInHierarchy || !MeshBakeRasterizer.MeshHasTriangles(meshFilter.sharedMesh)) continue;
			var collider = meshFilter.GetComponent<MeshCollider>();
			// Only the colliders created here are recorded, so any existing MeshCollider is reused
			// and survives EndCavityBatch, although its sharedMesh is reassigned.
			if(collider == null) { collider = meshFilter.gameObject.AddComponent<MeshCollider>(); addedColliders.Add(collider); }
			collider.sharedMesh = meshFilter.sharedMesh;
		}
		foreach(SkinnedMeshRenderer skinned in model.GetComponentsInChildren<SkinnedMeshRenderer>(true))
		{
			if(!skinned.gameObject.activeInHierarchy || !MeshBakeRasterizer.MeshHasTriangles(skinned.sharedMesh)) continue;
			var collider = skinned.GetComponent<MeshCollider>();
			if(collider == null) { collider = skinned.gameObject.AddComponent<MeshCollider>(); addedColliders.Add(collider); }
			// Skinned meshes are hit at their current pose, matching the posed mesh that is
			// rasterized.
			SkinnedMeshSnapshot.PointColliderAtPosed(skinned, collider);
		}
		collidersReady = true;
	}

	// Synchronous bake; the coroutine twin below shares the prepare/finish
	// plumbing.
	void BuildCavity(PaintManager pm, GameObject model)
	{
		Mesh mesh; int submesh; float traceReach; int traceSig; HitDistanceHistogram hist;
		if(!PrepareCavity(pm, out mesh, out submesh, out traceReach, out traceSig, out hist)) return;
		bool remapOnly = hist != null;
		if(hist == null)
		{
			EnsureTracer();
			// The tracer is given copies of the rasterizer's arrays, so later rasterizing into the
			// same component does not change its input.
			hist = tracer.TraceHistogram(
				(Vector3[])rasterizer.texelWorldPos.Clone(),
				(Vector3[])rasterizer.texelWorldNormal.Clone(),
				(bool[])rasterizer.texelMapped.Clone(),
				cavityResolution, sampleCount, traceReach, normalBias, traceSig);
			// A null histogram marks the submesh as failed and caches no trace.
			if(hist == null) { MarkFailed(pm, "trace produced nothing"); return; }
			traceCache.Store(pm, hist);
		}
		FinishCavity(pm, mesh, submesh, hist, traceSig, remapOnly);
	}

	public IEnumerator BuildCavityRoutine(PaintManager pm, Action<float> onRayProgress, Func<bool> cancelled)
	{
		Mesh mesh; int submesh; float traceReach; int traceSig; HitDistanceHistogram hist;
		if(!PrepareCavity(pm, out mesh, out submesh, out traceReach, out traceSig, out hist)) yield break;
		bool remapOnly = hist != null;
		if(hist == null)
		{
			EnsureTracer();
			HitDistanceHistogram done = null;
			yield return tracer.TraceHistogramRoutine(
				(Vector3[])rasterizer.texelWorldPos.Clone(),
				(Vector3[])rasterizer.texelWorldNormal.Clone(),
				(bool[])rasterizer.texelMapped.Clone(),
				cavityResolution, sampleCount, traceReach, normalBias, traceSig,
				(f, cast, total) => { if(onRayProgress != null) onRayProgress(f); },
				cancelled,
				h => done = h);
			// A cancelled or empty trace ends the routine here, with no MarkFailed and nothing
			// stored.
			if(done == null) yield break;
			hist = done;
			traceCache.Store(pm, hist);
		}
		FinishCavity(pm, mesh, submesh, hist, traceSig, remapOnly);
	}

	// Returns false on a bail-out already reported via MarkFailed. On true,
	// hist holds a fresh cached trace, or is null and the rasterizer is
	// filled for a new trace.
	bool PrepareCavity(PaintManager pm, out Mesh mesh, out int submesh, out float traceReach, out int traceSig, out HitDistanceHistogram hist)
	{
		mesh = null; submesh = 0; traceReach = 0f; traceSig = 0; hist = null;
		mesh = PaintEngine.GetPaintManagerPosedMesh(pm);
		if(mesh == null) { MarkFailed(pm, "no posed mesh"); return false; }
		Transform meshTransform = pm.gameObject.transform;
		// The submesh index is clamped into the mesh's range, so an out-of-range SubMesh bakes the
		// nearest valid submesh.
		submesh = Mathf.Clamp(pm.SubMesh, 0, Mathf.Max(0, mesh.subMeshCount - 1));

		EnsureTraceCache();
		traceReach = TraceReach();
		traceSig = TraceSignature();
		hist = traceCache.GetFresh(pm, cavityResolution, sampleCount, traceReach, normalBias);
		if(hist != null) return true;

		// The resolution must be set before Rasterize, because the texel arrays passed to the
		// tracer are sized by it.
		rasterizer.resolution = cavityResolution;
		if(!rasterizer.Rasterize(mesh, meshTransform, submesh))
		{
			MarkFailed(pm, "UV rasterize failed (no UVs / zero UV area?) on submesh " + submesh);
			return false;
		}
		return true;
	}

	// Shape stage: histogram -> cavity, convex band mask, cavity texture,
	// cache. No rays - the cheap path when only shape settings changed.
	void FinishCavity(PaintManager pm, Mesh mesh, int submesh, HitDistanceHistogram hist, int traceSig, bool remapOnly)
	{
		int len = cavityResolution * cavityResolution;
		var data = new CavityData
		{
			resolution = cavityResolution,
			traceSignature = traceSig,
			shapeSignature = ShapeSignature(),
			cavity = new float[len],
			worldPos = hist.worldPos,
			worldNormal = hist.worldNormal,
			mapped = hist.mapped
		};
		// The falloff uses this component's own reachFraction, which may be shorter than the
		// traced reach. Hits beyond it are remapped without tracing again.
		hist.RemapFalloff(ModelDiagonal() * Mathf.Max(0.01f, reachFraction), cavityFalloffPower, data.cavity);

		BuildConvexMask(mesh, submesh, data);

		data.texture = BuildCavityTexture(data);

		CavityData previous;
		// The texture of the entry being replaced is destroyed, so only one cavity texture lives
		// per PaintManager.
		if(cache.TryGetValue(pm, out previous) && previous != null && previous.texture != null) Destroy(previous.texture);
		cache[pm] = data;

		Debug.Log(remapOnly
			? "[DirtBaker] Cavity REMAPPED (no rays) for '" + pm.gameObject.name + "' submesh " + submesh + " at Dist " + reachFraction.ToString("0.00") + "."
			: "[DirtBaker] Cavity baked for '" + pm.gameObject.name + "' submesh " + submesh + " at " + cavityResolution + "px.");
	}

	// All failures land here: the submesh is cached as failed (so it takes
	// no dirt until its signature changes), its stale texture is dropped
	// and its cached trace forgotten.
	void MarkFailed(PaintManager pm, string reason)
	{
		if(pm == null) return;
		CavityData previous;
		if(cache.TryGetValue(pm, out previous) && previous != null && previous.texture != null) Destroy(previous.texture);
		// The current signatures are recorded so the failure holds only until a setting changes.
		var data = new CavityData { failed = true, traceSignature = TraceSignature(), shapeSignature = ShapeSignature(), resolution = cavityResolution };
		cache[pm] = data;
		EnsureTraceCache();
		// The cached trace is dropped so a later attempt does not remap onto a stale histogram.
		traceCache.Forget(pm);
		Debug.LogWarning("[DirtBaker] Cavity bake skipped for '" + pm.gameObject.name + "': " + reason + ". This submesh takes no dirt.");
	}

	// Draws a band along every convex edge of this submesh that bends past
	// the limit. If the bands cover too much of the mapped area the width is
	// halved and redrawn; if even a 1-texel band covers too much, the mask
	// is dropped.
    void BuildConvexMask(Mesh mesh, int submesh, CavityData data)
    {
        int res = data.resolution;
        data.convex = new float[res * res];
        EnsureConvexEdgeCache();
        ConvexEdgeTable table = convexEdgeCache.GetTable(mesh);
        if(table == null || table.bands == null) return;
        // Only the bend past flat counts: a limit of 185 keeps edges deviating more than 5
        // degrees.
        float deviationLimit = Mathf.Max(0f, convexAngleLimit - 180f);

        int kept = 0;
        float coverage = 0f;
        bool reduced = false;
        float width = Mathf.Max(1f, convexBandPixels);
        while(true)
        {
            kept = DrawBandsAtWidth(table, submesh, deviationLimit, data, width);
            coverage = ConvexMaskCoverage.BandedFraction(data.convex, data.mapped, convexBandCoverageThreshold);
            // The loop stops when no band qualifies, because coverage would then be 0.
            if(kept == 0 || coverage <= convexBandMaxCoverage) break;
            if(width <= 1f)
            {
                Array.Clear(data.convex, 0, data.convex.Length);
                Debug.LogWarning("[DirtBaker] Convex mask DROPPED on submesh " + submesh + ": even a 1-texel band covered " + Mathf.RoundToInt(coverage * 100f) + "% of the mapped area (" + kept + " band(s)). The UV islands here are too small for a texel-width band - raise the canvas resolution or give this part more UV space if you want its hard edges protected. Painting it as if it had no convex edges.");
                coverage = 0f;
                break;
            }
            // The width halves and is floored, never going below 1. For example, 8 goes to 4, 2
            // and then 1, and 3 goes straight to 1.
            width = Mathf.Max(1f, Mathf.Floor(width * 0.5f));
            reduced = true;
        }

        string note = "";
        if(reduced && coverage > 0f) note = " Band narrowed to " + width.ToString("0.#") + " texel(s) from " + convexBandPixels + " - it was burying the islands.";
        Debug.Log("[DirtBaker] Convex mask: " + kept + " band(s) over " + (convexAngleLimit - 180f).ToString("0.#") + " deg of bend (submesh " + submesh + ", " + table.bands.Length + " cached), " + Mathf.RoundToInt(coverage * 100f) + "% of mapped area excluded." + note);
    }

	// Draws every qualifying band at one width; returns how many were drawn.
	int DrawBandsAtWidth(ConvexEdgeTable table, int submesh, float deviationLimit, CavityData data, float width)
	{
		// Each width is drawn fresh, because the max-combine below would otherwise keep wider
		// earlier bands.
		Array.Clear(data.convex, 0, data.convex.Length);
		int kept = 0;
		for(int i = 0; i < table.bands.Length; i++)
		{
			ConvexEdgeTable.Band band = table.bands[i];
			if(band.submesh != submesh || band.deviation <= deviationLimit) continue;
			DrawConvexBand(data, band.uvA, band.uvB, width);
			kept++;
		}
		return kept;
	}

	// Find-or-create on first use, same as EnsureTracer.
	void EnsureConvexEdgeCache()
	{
		if(convexEdgeCache != null) return;
		convexEdgeCache = GetComponent<ConvexEdgeCache>();
		if(convexEdgeCache == null) convexEdgeCache = FindObjectOfType<ConvexEdgeCache>();
		if(convexEdgeCache == null)
		{
			convexEdgeCache = gameObject.AddComponent<ConvexEdgeCache>();
			convexEdgeCache.paintEngine = paintEngine;
		}
	}

	// A line from uvA to uvB with a perpendicular ramp: full strength within
	// a pixel of the line, falling to 0 at the band's width.
	void DrawConvexBand(CavityData data, Vector2 uvA, Vector2 uvB, float bandPixels)
	{
		int res = data.resolution;
		Vector2 a = uvA * res, b = uvB * res;
		float band = Mathf.Max(1f, bandPixels);
		// The ramp reaches zero at a distance of 1 + band, so a square of ceil(band) + 1 around
		// each sample covers it.
		int reach = Mathf.CeilToInt(band) + 1;
		// There are two samples per pixel of line length, so neighbouring squares overlap with no
		// gaps; a line of zero length still draws one point.
		int steps = Mathf.Max(1, Mathf.CeilToInt(Vector2.Distance(a, b) * 2f));
		for(int k = 0; k <= steps; k++)
		{
			Vector2 p = Vector2.Lerp(a, b, k / (float)steps);
			// Texel centres sit at +0.5, so this picks the texel containing p.
			int cx = Mathf.RoundToInt(p.x - 0.5f), cy = Mathf.RoundToInt(p.y - 0.5f);
			for(int dy = -reach; dy <= reach; dy++)
			{
				int y = cy + dy;
				if(y < 0 || y >= res) continue;
				for(int dx = -reach; dx <= reach; dx++)
				{
					int x = cx + dx;
					if(x < 0 || x >= res) continue;
					float d = Vector2.Distance(new Vector2(x + 0.5f, y + 0.5f), p);
					// Strength is 1 up to a distance of 1 and 0 at 1 + band. With a band of 3, a
					// distance of 2.5 gives 0.5.
					float strength = Mathf.Clamp01(1f - (d - 1f) / band);
					int idx = y * res + x;
					// Overlapping bands keep the strongest value instead of adding up.
					if(strength > data.convex[idx]) data.convex[idx] = strength;
				}
			}
		}
	}
	Texture2D BuildCavityTexture(CavityData data)
	{
		int res = data.resolution;
		var tex = new Texture2D(res, res, TextureFormat.RGBA32, false);
		tex.wrapMode = TextureWrapMode.Repeat;
		Color[] colors = new Color[res * res];
		for(int i = 0; i < colors.Length; i++)
		{
			float cavityValue = data.cavity[i];
			// G = the convex band mask.
			float convex = data.convex != null ? data.convex[i] : 0f;
			// Unmapped texels are zero in every channel, so A doubles as the coverage mask for
			// readers of this texture.
			colors[i] = data.mapped[i] ? new Color(cavityValue, convex, cavityValue, 1f) : new Color(0f, 0f, 0f, 0f);
		}

		if(seamPadPixels > 0)
		{
			EnsureSeamDilator();
			bool[] maskCopy = (bool[])data.mapped.Clone();
			AOSeamDilator.Dilate(colors, maskCopy, res, res, seamPadPixels, true);
		}

		tex.SetPixels(colors);
		tex.Apply();
		return tex;
	}

	// Find-or-create on first use.
	void EnsureSeamDilator()
	{
		if(seamDilator != null) return;
		seamDilator = GetComponent<AOSeamDilator>();
		if(seamDilator == null) seamDilator = FindObjectOfType<AOSeamDilator>();
		if(seamDilator == null) seamDilator = gameObject.AddComponent<AOSeamDilator>();
	}

	// Find-or-create, same pattern as EnsureSeamDilator.
	void EnsureTracer()
	{
		if(tracer != null) return;
		tracer = GetComponent<HemisphereTracer>();
		if(tracer == null) tracer = FindObjectOfType<HemisphereTracer>();
		if(tracer == null) tracer = gameObject.AddComponent<HemisphereTracer>();
	}

	// Find-or-create on first use, same as EnsureTracer/EnsureSeamDilator.
	void EnsureTraceCache()
	{
		if(traceCache != null) return;
		traceCache = GetComponent<HemisphereTraceCache>();
		if(traceCache == null) traceCache = FindObjectOfType<HemisphereTraceCache>();
		if(traceCache == null)
		{
			traceCache = gameObject.AddComponent<HemisphereTraceCache>();
			traceCache.paintEngine = paintEngine;
		}
	}
}
