/*
 * Loads a fixed avatar model from StreamingAssets and prepares it for painting. OpenAvatar raises
 * pendingSetup, forces the paint resolution and asks AppManager to load the model. The paint
 * engine's ready event then consumes that flag and runs the setup one frame later: it locks the
 * head, adds a template guide layer and an empty paint layer, and clears undo history.
 * avatarLoaded is the shared state other scripts read: it is set only after a recognised Torso, or
 * after RestoreFromProject finds all body parts, and it is cleared on any other paint-ready event
 * or on clear.
 */
using System.Collections;
using System.IO;
using UnityEngine;
using XDPaint;

public class PolytoriaAvatarController : MonoBehaviour
{
    public string assetSubFolder = "Polytoria";
    public string avatarFileName = "Pauly-DS-yCzTt.glb";
    public string templateFileName = "template.png";

    public bool lockHead = true;
    public bool addGuideLayer = true;
    public string guideLayerName = "Template Guide";
    public string paintLayerName = "Paint";
    public int forcedResolution = 1024;

    public AppManager appManager;
    public PaintEngine paintEngine;
    public LayerManager layerManager;
    public SubmeshVisibilityController submeshVisibility;
    public StatusBarController statusBar;

    public bool avatarLoaded;
    bool pendingSetup;

    /// <summary>
    /// The handlers are attached only if paintEngine is already set when Start runs; OnDestroy
    /// detaches the same pair.
    /// </summary>
    void Start()
    {
        if (paintEngine != null)
        {
            paintEngine.OnPaintReady += HandlePaintReady;
            paintEngine.OnPaintCleared += HandlePaintCleared;
        }
    }

    void OnDestroy()
    {
        if (paintEngine != null)
        {
            paintEngine.OnPaintReady -= HandlePaintReady;
            paintEngine.OnPaintCleared -= HandlePaintCleared;
        }
    }

    /// <summary>
    /// Returns silently when references are missing; a missing model file is reported to the log
    /// and the status bar.
    /// </summary>
    public void OpenAvatar()
    {
        if (appManager == null || paintEngine == null)
        {
            return;
        }

        string path = AvatarPath();
        if (!File.Exists(path))
        {
            Report("Polytoria avatar not found: " + path, true);
            return;
        }

        // Raised before the load call so that the next ready event is treated as this avatar's and
        // runs the setup.
        pendingSetup = true;
        avatarLoaded = false;
        paintEngine.paintResolutionOverride = forcedResolution;
        appManager.LoadModelFromPath(path);
    }

    /// <summary>
    /// Scans submeshes in order and returns the first whose display name maps to the part, or -1.
    /// For example, "Left_Arm" normalises to "leftarm" and matches LeftArm.
    /// </summary>
    public int GetPartSubmeshIndex(PolytoriaTemplateMap.Part part)
    {
        if (paintEngine == null)
        {
            return -1;
        }

        int count = paintEngine.GetSubmeshCount();
        for (int i = 0; i < count; i++)
        {
            if (PolytoriaTemplateMap.PartForSubmeshName(paintEngine.GetSubmeshDisplayName(i)) == part)
            {
                return i;
            }
        }

        return -1;
    }

    public bool IsPolytoriaAvatarLoaded()
    {
        return avatarLoaded;
    }

    /// <summary>
    /// Re-detects an already loaded avatar without adding layers or locking the head. It needs
    /// Torso and all four limbs but not Head, and it clears the flag first, so any failed check
    /// leaves it false.
    /// </summary>
    public bool RestoreFromProject()
    {
        avatarLoaded = false;

        if (paintEngine == null)
        {
            return false;
        }

        if (GetPartSubmeshIndex(PolytoriaTemplateMap.Part.Torso) < 0)
        {
            return false;
        }

        if (GetPartSubmeshIndex(PolytoriaTemplateMap.Part.LeftArm) < 0)
        {
            return false;
        }

        if (GetPartSubmeshIndex(PolytoriaTemplateMap.Part.RightArm) < 0)
        {
            return false;
        }

        if (GetPartSubmeshIndex(PolytoriaTemplateMap.Part.LeftLeg) < 0)
        {
            return false;
        }

        if (GetPartSubmeshIndex(PolytoriaTemplateMap.Part.RightLeg) < 0)
        {
            return false;
        }

        avatarLoaded = true;
        return true;
    }

    /// <summary>
    /// A ready event without a pending open means a different model was loaded, so the avatar state
    /// is dropped. The flag is cleared here, so each OpenAvatar triggers at most one setup.
    /// </summary>
    void HandlePaintReady()
    {
        if (!pendingSetup)
        {
            avatarLoaded = false;
            return;
        }

        pendingSetup = false;
        StartCoroutine(RunSetupNextFrame());
    }

    IEnumerator RunSetupNextFrame()
    {
        // The setup is deferred by one frame after the ready event.
        yield return null;

        int headIndex = GetPartSubmeshIndex(PolytoriaTemplateMap.Part.Head);

        // Torso is the only part required here; a missing head only skips locking and guide
        // clearing.
        if (GetPartSubmeshIndex(PolytoriaTemplateMap.Part.Torso) < 0)
        {
            Report("Polytoria avatar loaded but no Torso submesh was recognized - clothing export disabled.", true);
            yield break;
        }

        avatarLoaded = true;

        if (lockHead && headIndex >= 0 && submeshVisibility != null)
        {
            submeshVisibility.SetLocked(headIndex, true);
        }

        if (addGuideLayer && layerManager != null)
        {
            // Undo is off while the starter layers are added, and the history is then cleared, so
            // neither the layers nor anything earlier can be undone.
            paintEngine.SetUndoRecordingEnabled(false);
            AddGuideAndPaintLayers(headIndex);
            paintEngine.SetUndoRecordingEnabled(true);
            paintEngine.ClearUndoHistory();
        }

        Report("Polytoria avatar ready. Paint the body (head is locked), then use Polytoria... next to Save.", false);
    }

    void HandlePaintCleared()
    {
        avatarLoaded = false;
    }

    /// <summary>
    /// The guide layer is built from the template image and then wiped on the head submesh. A
    /// missing template is reported, but the paint layer is still added. The 4x4 fill uses default
    /// Color32 values, which are transparent black.
    /// </summary>
    void AddGuideAndPaintLayers(int headIndex)
    {
        Texture2D template = LoadTemplateTexture();

        if (template != null)
        {
            int guideIndex = layerManager.AddLayerWithTexture(guideLayerName, template, false);
            if (guideIndex >= 0 && headIndex >= 0)
            {
                ClearLayerOnSubmesh(headIndex, guideLayerName);
            }
        }
        else
        {
            Report("Polytoria template image not found: " + TemplatePath(), true);
        }

        Texture2D blank = new Texture2D(4, 4, TextureFormat.RGBA32, false);
        Color32[] pixels = new Color32[16];
        blank.SetPixels32(pixels);
        blank.Apply();
        layerManager.AddLayerWithTexture(paintLayerName, blank, false);
        Destroy(blank);
    }

    /// <summary>
    /// Clears the first layer with this name on the given submesh to transparent. The active render
    /// target is swapped for GL.Clear and then put back. Render runs even when no layer matched.
    /// </summary>
    void ClearLayerOnSubmesh(int positionalIndex, string layerName)
    {
        PaintManager paintManager = paintEngine.GetPaintManagerByIndex(positionalIndex);
        if (paintManager == null || paintManager.LayersController == null)
        {
            return;
        }

        var layers = paintManager.LayersController.Layers;
        for (int i = 0; i < layers.Count; i++)
        {
            if (layers[i] == null || layers[i].Name != layerName)
            {
                continue;
            }

            RenderTexture target = layers[i].RenderTexture;
            if (target == null)
            {
                break;
            }

            // Restoring the previous target keeps later rendering from drawing into the cleared
            // layer.
            RenderTexture previous = RenderTexture.active;
            RenderTexture.active = target;
            GL.Clear(false, true, Color.clear);
            RenderTexture.active = previous;
            break;
        }

        paintManager.Render();
    }

    Texture2D LoadTemplateTexture()
    {
        string path = TemplatePath();
        if (!File.Exists(path))
        {
            return null;
        }

        return ImageFileLoader.Load(path);
    }

    /// <summary>
    /// Both assets live in StreamingAssets under assetSubFolder.
    /// </summary>
    string AvatarPath()
    {
        return Path.Combine(Path.Combine(Application.streamingAssetsPath, assetSubFolder), avatarFileName);
    }

    string TemplatePath()
    {
        return Path.Combine(Path.Combine(Application.streamingAssetsPath, assetSubFolder), templateFileName);
    }

    /// <summary>
    /// Errors go to the log as warnings; every message also goes to the status bar when one is set.
    /// </summary>
    void Report(string message, bool isError)
    {
        if (isError)
        {
            Debug.LogWarning("[PolytoriaAvatar] " + message);
        }
        else
        {
            Debug.Log("[PolytoriaAvatar] " + message);
        }

        if (statusBar != null)
        {
            statusBar.SetStatus(message);
        }
    }
}
