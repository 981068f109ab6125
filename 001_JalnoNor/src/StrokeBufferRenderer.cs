/*
 * Collects stroke segments per PaintManager and, on Flush, draws them into a per-manager temporary
 * render target that starts cleared to transparent black. QueueSegment creates that target from
 * the layer's descriptor on first use and returns it to the caller. Flush sets the shared shader
 * parameters once and makes sure the occluder gate has run for this frame. It then packs each
 * queue's segments into fixed 64-entry Vector4 arrays and issues one DrawMeshNow per chunk. Flush
 * empties the segment lists but keeps the targets; only ReleaseAll or OnDestroy frees them.
 */
using System.Collections.Generic;
using UnityEngine;
using XDPaint;

/// <summary>
/// Renders recorded stroke segments per paint manager. Each segment is drawn as a
/// closed-form pill (distance to the segment itself, not to a strip of stamps) into a
/// per-manager render target created from the layer's descriptor, so there are no gaps
/// or corners between stamps.
/// </summary>
public class StrokeBufferRenderer : MonoBehaviour
{
    /// <summary>
    /// One queued segment: Px fields are screen-pixel radii, W fields are world radii, and both
    /// alphas are clamped to 0..1 when queued.
    /// </summary>
    struct Seg
    {
        public Vector2 screenA;
        public Vector2 screenB;
        public float radAPx;
        public float radBPx;
        public float radAW;
        public float radBW;
        public float alphaA;
        public float alphaB;
        public Vector3 worldA;
        public Vector3 worldB;
        public Color color;
        /// <summary>Brush-local deposit forward direction.</summary>
        public Vector3 forward;
    }

    /// <summary>
    /// mesh, matrix and submesh are overwritten by every QueueSegment call for this manager, so all
    /// of its pending segments are drawn with the most recently queued values.
    /// </summary>
    class PmQueue
    {
        public RenderTexture buffer;
        public Mesh mesh;
        public Matrix4x4 matrix;
        public int submesh;
        public readonly List<Seg> segs = new List<Seg>(128);
    }

    public Shader segmentShader;
    /// <summary>
    /// Clamped to 1..64 in Flush because the arrays built in EnsureArrays hold 64 entries.
    /// </summary>
    public int maxSegmentsPerDraw = 64;
    public float edgeAAPixels = 1.5f;
    public PaintOccluderGate occluderGate;
    /// <summary>Draws issued by the last Flush.</summary>
    public int lastFlushDrawCount;

    Material material;
    readonly Dictionary<PaintManager, PmQueue> queues = new Dictionary<PaintManager, PmQueue>();
    /// <summary>
    /// Reused for every chunk; only the first _SegCount entries are written per draw.
    /// </summary>
    Vector4[] segScreen, segRad, segRadW, segBound, segWorldA, segWorldB, segColor, segFwd;

    /// <summary>Gradient settings passed to the segment shader (mode flag and end colours).</summary>
    public bool gradientRadial = false;
    public Color gradientStart = Color.white;
    public Color gradientEnd = Color.black;

    static readonly int CamVPId = Shader.PropertyToID("_CamVP");
    static readonly int ViewportRectId = Shader.PropertyToID("_ViewportRect");
    static readonly int HardnessId = Shader.PropertyToID("_Hardness");
    static readonly int FalloffGammaId = Shader.PropertyToID("_FalloffGamma");
    static readonly int AAPxId = Shader.PropertyToID("_AAPx");
    static readonly int FacingCosId = Shader.PropertyToID("_FacingCos");
    static readonly int FacingFadeId = Shader.PropertyToID("_FacingFade");
    static readonly int WorldGateId = Shader.PropertyToID("_WorldGate");
    static readonly int SegCountId = Shader.PropertyToID("_SegCount");
    static readonly int SegScreenId = Shader.PropertyToID("_SegScreen");
    static readonly int SegRadId = Shader.PropertyToID("_SegRad");
    static readonly int SegBoundId = Shader.PropertyToID("_SegBound");
    static readonly int SegWorldAId = Shader.PropertyToID("_SegWorldA");
    static readonly int SegWorldBId = Shader.PropertyToID("_SegWorldB");
    static readonly int SegColorId = Shader.PropertyToID("_SegColor");
    static readonly int SegFwdId = Shader.PropertyToID("_SegFwd");
    // Per-segment world radii.
    static readonly int SegRadWId = Shader.PropertyToID("_SegRadW");
    // Surface mode flag (0 = Normal, 1 = Surface).
    static readonly int SurfaceModeId = Shader.PropertyToID("_SurfaceMode");
    static readonly int GradModeId = Shader.PropertyToID("_GradMode");
    static readonly int GradAId = Shader.PropertyToID("_GradA");
    static readonly int GradBId = Shader.PropertyToID("_GradB");

    /// <summary>
    /// Creates the material lazily, falling back to Shader.Find when no shader is assigned; returns
    /// false and logs an error if the shader can't be found. HideAndDontSave keeps it out of the
    /// scene, so OnDestroy destroys it explicitly.
    /// </summary>
    public bool EnsureMaterial()
    {
        if (material != null)
        {
            return true;
        }
        if (segmentShader == null)
        {
            segmentShader = Shader.Find("Hidden/SMP/StrokeSegment");
        }
        if (segmentShader == null)
        {
            Debug.LogError("[StrokeBufferRenderer] Shader 'Hidden/SMP/StrokeSegment' not found. Ensure Assets/Shaders/StrokeSegment.shader exists and is in Always Included Shaders.");
            return false;
        }
        material = new Material(segmentShader);
        material.hideFlags = HideFlags.HideAndDontSave;
        return true;
    }

    /// <summary>True when any manager queue holds buffered segment primitives (apply pending).</summary>
    public bool HasQueued()
    {
        foreach (KeyValuePair<PaintManager, PmQueue> kv in queues)
        {
            if (kv.Value != null && kv.Value.segs.Count > 0)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Returns null without queuing when pm, layerRT or mesh is null; otherwise returns the
    /// manager's buffer.
    /// </summary>
    public RenderTexture QueueSegment(PaintManager pm, RenderTexture layerRT, Mesh mesh, Matrix4x4 matrix, int submesh, Vector2 screenA, Vector2 screenB, float radAPx, float radBPx, float radAW, float radBW, float alphaA, float alphaB, Vector3 worldA, Vector3 worldB, Color color, Vector3 forward)
    {
        if (pm == null || layerRT == null || mesh == null)
        {
            return null;
        }
        PmQueue queue;
        // A new queue is also made when the stored one lost its buffer. The buffer copies
        // layerRT's descriptor only at creation, so a later resize of the layer is not picked up
        // until ReleaseAll.
        if (!queues.TryGetValue(pm, out queue) || queue == null || queue.buffer == null)
        {
            queue = new PmQueue();
            queue.buffer = RenderTexture.GetTemporary(layerRT.descriptor);
            ClearBuffer(queue.buffer);
            queues[pm] = queue;
        }
        queue.mesh = mesh;
        queue.matrix = matrix;
        queue.submesh = submesh;
        Seg seg = new Seg();
        seg.screenA = screenA;
        seg.screenB = screenB;
        seg.radAPx = radAPx;
        seg.radBPx = radBPx;
        seg.radAW = radAW;
        seg.radBW = radBW;
        seg.alphaA = Mathf.Clamp01(alphaA);
        seg.alphaB = Mathf.Clamp01(alphaB);
        seg.worldA = worldA;
        seg.worldB = worldB;
        seg.color = color;
        seg.forward = forward;
        queue.segs.Add(seg);
        return queue.buffer;
    }

    public void Flush(Matrix4x4 camVP, Rect viewportRect, float hardness, float falloffGamma, float facingCos, float facingFade, float worldGateStart, float worldGateEnd, bool surfaceMode)
    {
        lastFlushDrawCount = 0;
        // Without a material the pending segments are dropped, so they don't build up across
        // frames.
        if (!EnsureMaterial())
        {
            ClearQueues();
            return;
        }
        int cap = Mathf.Clamp(maxSegmentsPerDraw, 1, 64);
        EnsureArrays();
        // The gate is resolved once and then kept; EnsureForFrame builds at most once per frame
        // and either pushes the occlusion globals or switches them off.
        if (occluderGate == null)
        {
            occluderGate = PaintOccluderGate.Resolve(this);
        }
        if (occluderGate != null)
        {
            occluderGate.EnsureForFrame();
        }

        material.SetMatrix(CamVPId, camVP);
        material.SetVector(ViewportRectId, new Vector4(viewportRect.x, viewportRect.y, viewportRect.width, viewportRect.height));
        // Hardness stays below 1, gamma is at least 0.05 and AA width at least 0.5 pixel, keeping
        // the shader's falloff away from degenerate values.
        material.SetFloat(HardnessId, Mathf.Clamp(hardness, 0f, 0.999f));
        material.SetFloat(FalloffGammaId, Mathf.Max(0.05f, falloffGamma));
        material.SetFloat(AAPxId, Mathf.Max(0.5f, edgeAAPixels));
        material.SetFloat(FacingCosId, Mathf.Clamp(facingCos, -1f, 1f));
        material.SetFloat(FacingFadeId, Mathf.Max(0.0001f, facingFade));
        // The end is kept at least 0.0001 above the start, e.g. start 0.2 and end 0.2 become (0.2,
        // 0.2001), so the gate range never has zero width.
        material.SetVector(WorldGateId, new Vector4(Mathf.Max(0f, worldGateStart), Mathf.Max(worldGateStart + 0.0001f, worldGateEnd), 0f, 0f));
        material.SetFloat(SurfaceModeId, surfaceMode ? 1f : 0f);
        material.SetFloat(GradModeId, gradientRadial ? 1f : 0f);
        material.SetVector(GradAId, new Vector4(gradientStart.r, gradientStart.g, gradientStart.b, gradientStart.a));
        material.SetVector(GradBId, new Vector4(gradientEnd.r, gradientEnd.g, gradientEnd.b, gradientEnd.a));

        foreach (KeyValuePair<PaintManager, PmQueue> kv in queues)
        {
            PmQueue queue = kv.Value;
            if (queue == null || queue.buffer == null || queue.mesh == null || queue.segs.Count == 0)
            {
                continue;
            }
            int index = 0;
            while (index < queue.segs.Count)
            {
                // E.g. 150 queued segments with cap 64 give chunks of 64, 64 and 22, so three
                // draws and lastFlushDrawCount rises by 3.
                int chunk = Mathf.Min(cap, queue.segs.Count - index);
                for (int i = 0; i < chunk; i++)
                {
                    Seg seg = queue.segs[index + i];
                    segScreen[i] = new Vector4(seg.screenA.x, seg.screenA.y, seg.screenB.x, seg.screenB.y);
                    segRad[i] = new Vector4(seg.radAPx, seg.radBPx, seg.alphaA, seg.alphaB);
                    segRadW[i] = new Vector4(seg.radAW, seg.radBW, 0f, 0f);
                    Vector2 centre = (seg.screenA + seg.screenB) * 0.5f;
                    // Scissor bound: half the segment length plus the larger rim and the AA
                    // margin, widened in Surface mode.
                    float halfLen = Vector2.Distance(seg.screenA, seg.screenB) * 0.5f;
                    // E.g. A(0,0), B(20,0), radii 4 and 6, edgeAAPixels 1.5: halfLen 10, bap 6 +
                    // 2.5 = 8.5, rad 18.5, stored squared as 342.25; in Surface mode rad is
                    // 32.375, squared about 1048.1.
                    float bap = Mathf.Max(seg.radAPx, seg.radBPx) + Mathf.Max(2f, edgeAAPixels + 1f);
                    float rad = halfLen + bap;
                    if (surfaceMode)
                    {
                        rad *= 1.75f;
                    }
                    segBound[i] = new Vector4(centre.x, centre.y, rad * rad, 0f);
                    segWorldA[i] = new Vector4(seg.worldA.x, seg.worldA.y, seg.worldA.z, 0f);
                    segWorldB[i] = new Vector4(seg.worldB.x, seg.worldB.y, seg.worldB.z, 0f);
                    // Colour goes to the shader in linear space with alpha fixed at 1; per-end
                    // opacity travels in segRad's z and w instead.
                    Color cl = seg.color.linear;
                    segColor[i] = new Vector4(cl.r, cl.g, cl.b, 1f);
                    segFwd[i] = new Vector4(seg.forward.x, seg.forward.y, seg.forward.z, 0f);
                }
                material.SetInt(SegCountId, chunk);
                material.SetVectorArray(SegScreenId, segScreen);
                material.SetVectorArray(SegRadId, segRad);
                material.SetVectorArray(SegRadWId, segRadW);
                material.SetVectorArray(SegBoundId, segBound);
                material.SetVectorArray(SegWorldAId, segWorldA);
                material.SetVectorArray(SegWorldBId, segWorldB);
                material.SetVectorArray(SegColorId, segColor);
                material.SetVectorArray(SegFwdId, segFwd);
                // The active target is saved and restored around each draw so the caller's render
                // target is left as it was.
                RenderTexture prevActive = RenderTexture.active;
                RenderTexture.active = queue.buffer;
                material.SetPass(0);
                Graphics.DrawMeshNow(queue.mesh, queue.matrix, queue.submesh);
                RenderTexture.active = prevActive;
                lastFlushDrawCount++;
                index += chunk;
            }
            // Only the list is cleared; the buffer keeps what was drawn and is reused by the next
            // QueueSegment for this manager.
            queue.segs.Clear();
        }
    }

    /// <summary>
    /// Returns every buffer to the temporary pool and forgets all queues, so the next QueueSegment
    /// starts with a fresh cleared buffer.
    /// </summary>
    public void ReleaseAll()
    {
        foreach (KeyValuePair<PaintManager, PmQueue> kv in queues)
        {
            PmQueue queue = kv.Value;
            if (queue != null && queue.buffer != null)
            {
                RenderTexture.ReleaseTemporary(queue.buffer);
            }
        }
        queues.Clear();
    }

    void ClearQueues()
    {
        foreach (KeyValuePair<PaintManager, PmQueue> kv in queues)
        {
            if (kv.Value != null)
            {
                kv.Value.segs.Clear();
            }
        }
    }

    /// <summary>
    /// Allocated once; segScreen stands for all eight arrays since they are always created
    /// together.
    /// </summary>
    void EnsureArrays()
    {
        if (segScreen != null)
        {
            return;
        }
        segScreen = new Vector4[64];
        segRad = new Vector4[64];
        segRadW = new Vector4[64];
        segBound = new Vector4[64];
        segWorldA = new Vector4[64];
        segWorldB = new Vector4[64];
        segColor = new Vector4[64];
        segFwd = new Vector4[64];
    }

    /// <summary>
    /// Clears colour to transparent black and leaves depth alone, then restores the previously
    /// active target.
    /// </summary>
    void ClearBuffer(RenderTexture rt)
    {
        RenderTexture prev = RenderTexture.active;
        RenderTexture.active = rt;
        GL.Clear(false, true, new Color(0f, 0f, 0f, 0f));
        RenderTexture.active = prev;
    }

    void OnDestroy()
    {
        ReleaseAll();
        if (material != null)
        {
            Destroy(material);
        }
    }
}
