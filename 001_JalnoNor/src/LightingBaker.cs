/*
 * StartBake checks its preconditions and runs BakeRoutine as a coroutine, which walks the paint
 * managers in order. For each visible sub-mesh the rasterizer maps layer texels to world positions
 * and normals, and LightAt and Visibility turn those into per-texel light. The routine then
 * optionally averages that light down, multiplies the sub-mesh's result texture by it and
 * overwrites that sub-mesh's part of the active layer. Temporary mesh colliders are put on the
 * model first so shadow raycasts can hit it, and are removed at the end. Because the routine
 * yields across frames, isBaking, cancelRequested and progress are shared between it and its
 * callers.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using XDPaint;

/// <summary>
/// Bakes the scene lighting into the active layer ("Bake Max Quality"): per texel the ambient light plus
/// every enabled light (Lambert, with soft ray-traced shadows against the model's colliders) multiplies the
/// composite of the visible layers, which replaces the active layer. Supersampling traces at a multiple of the
/// layer size and averages down; colour math runs in linear or gamma space as chosen.
/// </summary>
public class LightingBaker : MonoBehaviour
{
    public AppManager appManager;
    public PaintEngine paintEngine;
    public LayerManager layerManager;
    public MeshBakeRasterizer rasterizer;

    [Tooltip("Trace at this multiple of the layer size and average down (1, 2 or 4).")]
    public int supersample = 1;

    [Tooltip("How dark shadows get (0 = no shadows).")]
    [Range(0f, 1f)] public float shadowStrength = 1f;

    [Tooltip("Shadow rays per light and texel.")]
    public int shadowSamples = 4;

    [Tooltip("Angular radius of the lights, in degrees: the softness of shadow edges.")]
    public float shadowSoftnessDegrees = 1.2f;

    [Tooltip("Pick linear or gamma from the project's colour space.")]
    public bool autoDetectColorSpace = true;

    [Tooltip("Multiply the lighting in linear space (used when autoDetectColorSpace is off).")]
    public bool workInLinear = true;

    [Tooltip("Start offset along the normal for shadow rays.")]
    public float normalBias = 0.002f;

    /// <summary>
    /// Tracing time allowed per frame before yielding. The clock is read only every 1024 texels, so
    /// a frame can run over by that many LightAt calls.
    /// </summary>
    public float frameBudgetMs = 20f;
    public bool isBaking;
    public bool lastBakeCancelled;
    public float progress;

    bool cancelRequested;
    readonly List<MeshCollider> addedColliders = new List<MeshCollider>();

    public void RequestCancel()
    {
        // A request is only recorded while a bake runs, and BakeRoutine clears the flag again when
        // it starts.
        if (isBaking) cancelRequested = true;
    }

    /// <summary>Bakes into the active layer; progress 0..1, then done(true) when a sub-mesh was lit.</summary>
    public void StartBake(Action<float> onProgress, Action<bool> onDone)
    {
        // A rejected start still reports done(false) at once, so the caller is not left waiting.
        if (isBaking || paintEngine == null || layerManager == null || !layerManager.HasLayers() || layerManager.GetActiveLayerIndex() < 0)
        {
            if (onDone != null) onDone(false);
            return;
        }
        StartCoroutine(BakeRoutine(onProgress, onDone));
    }

    IEnumerator BakeRoutine(Action<float> onProgress, Action<bool> onDone)
    {
        isBaking = true;
        cancelRequested = false;
        progress = 0f;
        int layerIndex = layerManager.GetActiveLayerIndex();
        // This choice holds for the whole bake: ambient, light colours and layer pixels are all
        // converted the same way.
        bool linear = autoDetectColorSpace ? QualitySettings.activeColorSpace == ColorSpace.Linear : workInLinear;
        // For example, supersample 2 on a 1024 layer traces a 2048 by 2048 grid, which is
        // 4,194,304 texels.
        int ss = Mathf.Clamp(supersample, 1, 4);
        if (rasterizer == null) rasterizer = FindObjectOfType<MeshBakeRasterizer>();
        if (rasterizer == null) rasterizer = gameObject.AddComponent<MeshBakeRasterizer>();
        // Without a current model no colliders are added, so shadow rays only test colliders
        // already in the scene.
        GameObject model = appManager != null && appManager.modelImporter != null ? appManager.modelImporter.currentModel : null;
        if (model != null) SetupColliders(model);
        Light[] lights = FindObjectsOfType<Light>();

        int baked = 0;
        int count = paintEngine.activePaintManagers.Count;
        System.Diagnostics.Stopwatch sw = System.Diagnostics.Stopwatch.StartNew();
        for (int i = 0; i < count && !cancelRequested; i++)
        {
            PaintManager pm = paintEngine.activePaintManagers[i];
            // i indexes both the paint managers and the layer manager's positional sub-mesh
            // visibility, so the two must stay in the same order.
            if (pm == null || !pm.Initialized || pm.LayersController == null || layerManager.IsPositionalSubmeshHidden(i)) continue;
            Mesh mesh = PaintEngine.GetPaintManagerPosedMesh(pm);
            if (mesh == null || pm.ObjectForPainting == null) continue;
            var layers = pm.LayersController.Layers;
            // The layer is treated as square, res by res, and 1024 is used when the active layer
            // has no render texture.
            int res = layers != null && layerIndex < layers.Count && layers[layerIndex].RenderTexture != null ? layers[layerIndex].RenderTexture.width : 1024;
            int big = res * ss;
            rasterizer.resolution = big;
            // A sub-mesh that fails to rasterize is skipped and not counted as baked.
            if (!rasterizer.Rasterize(mesh, pm.ObjectForPainting.transform, Mathf.Clamp(pm.SubMesh, 0, Mathf.Max(0, mesh.subMeshCount - 1)))) continue;

            Vector3[] pos = rasterizer.texelWorldPos;
            Vector3[] nrm = rasterizer.texelWorldNormal;
            bool[] mapped = rasterizer.texelMapped;
            // There is one plane per colour channel, and unmapped texels stay at zero.
            float[][] light = { new float[big * big], new float[big * big], new float[big * big] };
            for (int t = 0; t < big * big; t++)
            {
                if (!mapped[t]) continue;
                Color l = LightAt(pos[t], nrm[t], lights, linear);
                light[0][t] = l.r; light[1][t] = l.g; light[2][t] = l.b;
                if ((t & 1023) == 0 && sw.Elapsed.TotalMilliseconds >= frameBudgetMs)
                {
                    // For example, halfway through manager 1 of 4, progress is (1 + 0.5) / 4 =
                    // 0.375.
                    progress = (i + (float)t / (big * big)) / count;
                    if (onProgress != null) onProgress(progress);
                    yield return null;
                    sw.Restart();
                    if (cancelRequested) break;
                }
            }
            // A sub-mesh cancelled midway is left untouched, but sub-meshes already written stay
            // written.
            if (cancelRequested) break;

            bool[] small = mapped;
            if (ss > 1)
            {
                float[][] reduced = { new float[res * res], new float[res * res], new float[res * res] };
                small = new bool[res * res];
                // Each channel call writes the same small coverage mask.
                for (int c = 0; c < 3; c++) AOSupersampleDownsample.Reduce(light[c], mapped, big, reduced[c], small, res, ss);
                light = reduced;
            }

            Texture2D existing = pm.GetResultTexture(true);
            // With no result texture the base colour is white, so the layer becomes the lighting
            // alone.
            Color[] px = existing != null ? existing.GetPixels() : new Color[res * res];
            if (existing != null) Destroy(existing);
            for (int t = 0; t < res * res; t++)
            {
                if (!small[t]) continue;
                Color a = existing != null ? px[t] : Color.white;
                // The base colour is converted to linear, multiplied by the light and converted
                // back to gamma. Alpha is restored afterwards, and unmapped texels keep their old
                // colour.
                if (linear) a = a.linear;
                Color lit = new Color(a.r * light[0][t], a.g * light[1][t], a.b * light[2][t], a.a);
                px[t] = linear ? lit.gamma : lit;
                px[t].a = a.a;
            }
            Texture2D tex = new Texture2D(res, res, TextureFormat.RGBA32, false);
            tex.SetPixels(px);
            tex.Apply(false);
            layerManager.OverwriteLayerWithImage(layerIndex, tex, i);
            Destroy(tex);
            baked++;
        }

        CleanupColliders();
        // The layers are re-rendered only when something was written.
        if (baked > 0) layerManager.RenderAll();
        lastBakeCancelled = cancelRequested;
        isBaking = false;
        progress = 1f;
        if (onProgress != null) onProgress(1f);
        Debug.Log("[LightingBaker] Lit " + baked + " submesh(es)" + (lastBakeCancelled ? " (CANCELLED)." : "."));
        // Reports success only when at least one sub-mesh was lit and the bake was not cancelled.
        if (onDone != null) onDone(baked > 0 && !lastBakeCancelled);
    }

    /// <summary>Incoming light at a surface point: ambient plus each light's Lambert term times its shadow.</summary>
    Color LightAt(Vector3 p, Vector3 n, Light[] lights, bool linear)
    {
        // Ambient light is the floor that fully shadowed texels keep. The sum is not clamped, so
        // bright light can push colours above their base.
        Color amb = RenderSettings.ambientLight * RenderSettings.ambientIntensity;
        Color sum = linear ? amb.linear : amb;
        foreach (Light l in lights)
        {
            if (l == null || !l.isActiveAndEnabled || l.intensity <= 0f) continue;
            Vector3 toLight;
            float dist, atten = 1f;
            if (l.type == LightType.Directional)
            {
                toLight = -l.transform.forward;
                // A directional light uses a fixed ray length and has no falloff.
                dist = 1e4f;
            }
            else
            {
                toLight = l.transform.position - p;
                dist = toLight.magnitude;
                // Points beyond the light's range are skipped, as are points at the light itself,
                // which would otherwise divide by zero.
                if (dist > l.range || dist < 1e-6f) continue;
                toLight /= dist;
                float f = 1f - dist / l.range;
                // The falloff is quadratic: at half the range f is 0.5 and atten is 0.25.
                atten = f * f;
            }
            float ndl = Vector3.Dot(n, toLight);
            if (ndl <= 0f) continue;
            // The ray start is pushed out along the normal so shadow rays do not hit their own
            // surface.
            float vis = Visibility(p + n * normalBias, toLight, dist);
            Color c = linear ? l.color.linear : l.color;
            sum += c * (l.intensity * ndl * atten * vis);
        }
        sum.a = 1f;
        return sum;
    }

    /// <summary>Fraction of shadow rays (in a cone of the light's angular radius) that reach the light.</summary>
    float Visibility(Vector3 origin, Vector3 dir, float dist)
    {
        if (shadowStrength <= 0f) return 1f;
        int n = Mathf.Clamp(shadowSamples, 1, 64);
        // This rotation turns +Y onto the light direction, so the sample offsets in the XZ plane
        // tilt the rays around it.
        Quaternion frame = Quaternion.FromToRotation(Vector3.up, dir);
        // This is the cone's radius at unit height; 1.2 degrees gives about 0.021.
        float spread = Mathf.Tan(Mathf.Clamp(shadowSoftnessDegrees, 0f, 45f) * Mathf.Deg2Rad);
        float golden = Mathf.PI * (3f - Mathf.Sqrt(5f));
        int open = 0;
        for (int s = 0; s < n; s++)
        {
            // A square-root radius stepped by the golden angle spreads the samples evenly over the
            // disc; with a single sample the ray aims straight at the light.
            float r = n == 1 ? 0f : spread * Mathf.Sqrt((s + 0.5f) / n);
            Vector3 d = frame * new Vector3(r * Mathf.Cos(golden * s), 1f, r * Mathf.Sin(golden * s));
            if (!Physics.Raycast(origin, d.normalized, dist)) open++;
        }
        // For example, 1 of 4 rays open gives 0.25 at strength 1 and Lerp(1, 0.25, 0.5) = 0.625 at
        // strength 0.5.
        return Mathf.Lerp(1f, (float)open / n, shadowStrength);
    }

    void SetupColliders(GameObject model)
    {
        addedColliders.Clear();
        foreach (MeshFilter mf in model.GetComponentsInChildren<MeshFilter>(true))
        {
            // Objects that already have a collider are skipped, so CleanupColliders only destroys
            // colliders added here.
            if (!mf.gameObject.activeInHierarchy || !MeshBakeRasterizer.MeshHasTriangles(mf.sharedMesh) || mf.GetComponent<MeshCollider>() != null) continue;
            MeshCollider col = mf.gameObject.AddComponent<MeshCollider>();
            col.sharedMesh = mf.sharedMesh;
            addedColliders.Add(col);
        }
    }

    void CleanupColliders()
    {
        // Unity carries out Destroy at the end of the frame, and the list is cleared at once so
        // the next bake starts empty.
        foreach (MeshCollider c in addedColliders) if (c != null) Destroy(c);
        addedColliders.Clear();
    }
}
