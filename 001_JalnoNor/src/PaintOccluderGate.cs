using UnityEngine;

/// <summary>
/// Small per-frame owner of the map-depth occlusion occluder.
///
/// Builds the occluder depth map at most once per frame (<see cref="EnsureForFrame"/>) and
/// pushes the exclusion globals (_SmpOccDepth / _SmpOccVP / _SmpOccCamV / _SmpOccOn /
/// _SmpOccFlipY / _SmpOccBias / _SmpOccSlopeBias) that the paint shaders read. When the gate
/// is off or the build fails, <see cref="PushDisabled"/> clears the on-flag and paint
/// proceeds untouched.
/// </summary>
public class PaintOccluderGate : MonoBehaviour
{
    public MultiverseOccluderDepth occluder;
    public Camera viewCamera;
    /// <summary>Extra normalised depth margin on top of the occluder's default bias.</summary>
    public float extraBias = 0f;
    /// <summary>Master switch - false disables the exclusion wholesale.</summary>
    public bool gateEnabled = true;

    public int lastBuildFrame;
    public bool lastBuildOk;
    public string lastBuildNote = "never run";
    public int lastOccluderCount;

    static readonly int OccDepthId = Shader.PropertyToID("_SmpOccDepth");
    static readonly int OccVPId = Shader.PropertyToID("_SmpOccVP");
    static readonly int OccCamVId = Shader.PropertyToID("_SmpOccCamV");
    static readonly int OccOnId = Shader.PropertyToID("_SmpOccOn");
    static readonly int OccFlipYId = Shader.PropertyToID("_SmpOccFlipY");
    static readonly int OccBiasId = Shader.PropertyToID("_SmpOccBias");
    static readonly int OccSlopeBiasId = Shader.PropertyToID("_SmpOccSlopeBias");

    /// <summary>Builds the map occlusion once per frame and refreshes the injection gates.</summary>
    public bool EnsureForFrame()
    {
        // Repeat calls in the same frame reuse the result without rebuilding or pushing again.
        if (lastBuildFrame == Time.frameCount)
        {
            return lastBuildOk;
        }
        lastBuildFrame = Time.frameCount;
        // This is pessimistic until the build succeeds, so an early return leaves the cached
        // result false for the rest of the frame.
        lastBuildOk = false;

        if (!gateEnabled)
        {
            lastBuildNote = "off (gateEnabled false)";
            PushDisabled();
            return false;
        }
        if (!EnsureOccluder())
        {
            lastBuildNote = "no occluder component / no PaintEngine - gate OFF";
            PushDisabled();
            return false;
        }
        if (!occluder.Build())
        {
            lastOccluderCount = occluder.lastOccluderCount;
            lastBuildNote = "map build produced nothing (occluders " + lastOccluderCount + ") - gate OFF, paint-through is back";
            PushDisabled();
            return false;
        }
        lastOccluderCount = occluder.lastOccluderCount;
        PushGlobals();
        lastBuildOk = true;
        lastBuildNote = "live (occluders " + lastOccluderCount + ", " + (occluder.flipCalibrated ? occluder.flipCalibrationNote : "flip not yet calibrated") + ")";
        return true;
    }

    public void PushGlobals()
    {
        if (occluder == null || occluder.depthMap == null)
        {
            PushDisabled();
            return;
        }
        Camera cam = ResolveCamera();
        if (cam == null)
        {
            PushDisabled();
            return;
        }
        Matrix4x4 v = cam.worldToCameraMatrix;
        Shader.SetGlobalTexture(OccDepthId, occluder.depthMap);
        // Projection times view gives the world-to-clip matrix that the shader uses to look up
        // occluder depth.
        Shader.SetGlobalMatrix(OccVPId, cam.projectionMatrix * v);
        Shader.SetGlobalMatrix(OccCamVId, v);
        Shader.SetGlobalFloat(OccFlipYId, occluder.ShaderFlipValue());
        // Both biases are clamped to be non-negative, so a negative extraBias can reduce the
        // margin but never make it negative.
        Shader.SetGlobalFloat(OccBiasId, Mathf.Max(0f, occluder.depthBias + extraBias));
        Shader.SetGlobalFloat(OccSlopeBiasId, Mathf.Max(0f, occluder.slopeBias));
        // The on-flag is set last, after every other global has been pushed.
        Shader.SetGlobalFloat(OccOnId, 1f);
    }

    public void PushDisabled()
    {
        Shader.SetGlobalFloat(OccOnId, 0f);
    }

    /// <summary>Force a rebuild on the next EnsureForFrame call (topology / world-space change).</summary>
    public void Invalidate()
    {
        // Frame 0 is used as the stale marker because a running frame count is expected to differ
        // from it, forcing a rebuild on the next EnsureForFrame call.
        lastBuildFrame = 0;
    }

    bool EnsureOccluder()
    {
        if (occluder == null)
        {
            occluder = FindObjectOfType<MultiverseOccluderDepth>();
        }
        if (occluder == null)
        {
            // If the scene has no occluder, one is created on this object so the gate can still
            // try to build.
            occluder = gameObject.AddComponent<MultiverseOccluderDepth>();
        }
        if (occluder == null)
        {
            return false;
        }
        if (occluder.viewCamera == null)
        {
            occluder.viewCamera = ResolveCamera();
        }
        if (occluder.paintEngine == null)
        {
            occluder.paintEngine = FindObjectOfType<PaintEngine>();
        }
        // Both the camera and the paint engine are required; without them the gate stays off.
        return occluder.viewCamera != null && occluder.paintEngine != null;
    }

    Camera ResolveCamera()
    {
        if (viewCamera != null)
        {
            return viewCamera;
        }
        if (occluder != null && occluder.viewCamera != null)
        {
            // An occluder's camera is cached into viewCamera so later lookups skip the search.
            viewCamera = occluder.viewCamera;
        }
        if (viewCamera == null)
        {
            viewCamera = Camera.main;
        }
        return viewCamera;
    }

    void OnDisable()
    {
        // This clears the on-flag so shaders stop excluding paint while the gate is inactive.
        PushDisabled();
    }

    /// <summary>
    /// Returns the scene's gate; when none exists one is added to the host so every caller
    /// shares a single gate.
    /// </summary>
    public static PaintOccluderGate Resolve(Component host)
    {
        // Any existing gate in the scene wins over the host, so all callers share one gate.
        PaintOccluderGate gate = FindObjectOfType<PaintOccluderGate>();
        if (gate != null)
        {
            return gate;
        }
        if (host == null)
        {
            return null;
        }
        return host.gameObject.AddComponent<PaintOccluderGate>();
    }
}
