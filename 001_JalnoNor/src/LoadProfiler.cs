using System.Diagnostics;
using UnityEngine;

/// <summary>
/// Times one model load from the start of the import to the end of the paint setup and logs a
/// one-line breakdown. The importers, AppManager and the collider bake dialog fill in their parts
/// while a profile <see cref="IsActive"/>.
/// </summary>
public class LoadProfiler : MonoBehaviour
{
    public static LoadProfiler Instance;

    [Tooltip("File format of the model being loaded; importers append their backend.")]
    public string format = "";
    public string modelName = "";
    public int polyCount;
    public long importMs;
    public long importParseMs;
    public long importSceneMs;
    public long colliderBakeMs;
    public long paintSetupMs;
    /// <summary>Milliseconds from the start to the end of the paint setup; 0 until then.</summary>
    public long pipelineMs;

    public bool IsActive { get; private set; }

    private readonly Stopwatch clock = new Stopwatch();

    void Awake()
    {
        if (Instance == null) Instance = this;
    }

    void OnDestroy()
    {
        if (Instance == this) Instance = null;
    }

    /// <summary>Starts a new profile for a model file; earlier figures are dropped.</summary>
    public void Begin(string modelPath)
    {
        format = string.IsNullOrEmpty(modelPath) ? "" : System.IO.Path.GetExtension(modelPath).TrimStart('.').ToLowerInvariant();
        modelName = "";
        polyCount = 0;
        importMs = importParseMs = importSceneMs = colliderBakeMs = paintSetupMs = pipelineMs = 0;
        clock.Restart();
        IsActive = true;
    }

    /// <summary>Milliseconds since <see cref="Begin"/>.</summary>
    public long ElapsedMs()
    {
        return clock.ElapsedMilliseconds;
    }

    /// <summary>Called once the paint surface is built.</summary>
    public void MarkPipelineDone()
    {
        if (IsActive) pipelineMs = clock.ElapsedMilliseconds;
    }

    /// <summary>Ends the profile and logs it. Does nothing when no profile is running.</summary>
    public void Finish()
    {
        if (!IsActive) return;
        IsActive = false;
        clock.Stop();
        UnityEngine.Debug.Log("[LoadProfiler] " + modelName + " (" + format + ", " + polyCount + " tris): import " + importMs
            + " ms (parse " + importParseMs + ", scene " + importSceneMs + "), colliders " + colliderBakeMs
            + " ms, paint setup " + paintSetupMs + " ms, ready at " + pipelineMs + " ms, total " + clock.ElapsedMilliseconds + " ms.");
    }
}
