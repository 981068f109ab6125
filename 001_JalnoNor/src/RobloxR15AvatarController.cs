/*
 * Builds an R15 avatar rig, has the app load it, and finishes setup once the paint engine reports
 * it is ready. OpenAvatar checks wiring and the template map, builds the rig, optionally adds
 * animations, sets pendingSetup and a resolution override, then loads the model. HandlePaintReady
 * consumes pendingSetup and defers RunSetupNextFrame by one frame. That step checks which parts
 * were recognized, sets avatarLoaded, optionally locks the head, and adds the guide, face-guide
 * and blank paint layers. Parts are found by mapping submesh display names through RobloxR15Map,
 * so every part lookup is a linear scan of the submeshes. RestoreFromProject rebuilds the loaded
 * state for a model opened from a project, where no build took place.
 */
using TriLibCore;
using UnityEngine;
using XDPaint;
using XDPaint.Tools;
using XDPaint.Core.Layers;

public class RobloxR15AvatarController : MonoBehaviour
{
    [Header("Scene references")]
    public AppManager appManager;
    public PaintEngine paintEngine;
    public LayerManager layerManager;
    public SubmeshVisibilityController submeshVisibility;
    public StatusBarController statusBar;
    public RobloxR15RigBuilder rigBuilder;

    public RobloxR15Guide r15Guide;

    public bool lockHead;

    public bool addAnimations = true;

    public RobloxR15AnimationBuilder animationBuilder;

    public bool addGuideLayer = true;

    public string guideLayerName = "Template Guide";

    public string faceGuideLayerName = "Face Guide";

    public bool addFaceGuideToHead = true;

    public RobloxDynamicHeadController dynamicHead;

    public bool validateOnBuild = true;

    public string paintLayerName = "Paint";

    public int forcedResolution = 1024;

    public bool avatarLoaded;

    /// <summary>
    /// Set only by OpenAvatar and cleared by the next paint-ready event, so setup runs once per
    /// build and not for other models that become paintable.
    /// </summary>
    bool pendingSetup;

    void Start()
    {
        if (paintEngine != null)
        {
            // These subscriptions are paired with the removals in OnDestroy, so the engine keeps
            // no handlers on a destroyed controller.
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

    public void OpenAvatar()
    {
        if (appManager == null || paintEngine == null || rigBuilder == null)
        {
            Report("Roblox R15: not wired up (needs AppManager, PaintEngine and RobloxR15RigBuilder).", isError: true);
            return;
        }

        if (validateOnBuild)
        {
            // A guide component, when set, validates in place of the static map; either one
            // failing stops the build before any rig is made.
            bool valid = r15Guide != null ? r15Guide.Validate() : RobloxR15Map.Validate();
            if (!valid)
            {
                Report("The Roblox R15 template map failed validation - see the console. Avatar not built.", isError: true);
                return;
            }
        }

        GameObject rig = rigBuilder.BuildRig();
        if (rig == null)
        {
            Report("Roblox R15: the rig builder returned nothing.", isError: true);
            return;
        }

        // A missing head is reported but not fatal; the body still loads, and the later setup sees
        // a head index of -1.
        if (rigBuilder.lastBuildMissedHead)
        {
            Report("Roblox R15: the head could not be built (no head builder wired) - the body loaded without it.", isError: true);
        }

        if (addAnimations && animationBuilder != null)
        {
            animationBuilder.AddAnimations(rig);
        }

        // The flag must be set before LoadRebuiltModel so HandlePaintReady recognizes this load;
        // avatarLoaded stays false until the deferred setup has checked the parts.
        pendingSetup = true;
        avatarLoaded = false;
        // The same forcedResolution value also sizes the guide texture in BuildGuideTexture.
        paintEngine.paintResolutionOverride = forcedResolution;
        appManager.LoadRebuiltModel(rig, "");
    }

    /// <summary>
    /// Returns the positional index of the first submesh whose display name maps to part, or -1 if
    /// none does or there is no paint engine; for example, if only submesh 3 maps to UpperTorso,
    /// asking for UpperTorso returns 3.
    /// </summary>
    public int GetPartSubmeshIndex(RobloxR15Map.Part part)
    {
        if (paintEngine == null)
        {
            return -1;
        }

        int count = paintEngine.GetSubmeshCount();
        for (int i = 0; i < count; i++)
        {
            if (RobloxR15Map.PartForSubmeshName(paintEngine.GetSubmeshDisplayName(i)) == part)
            {
                return i;
            }
        }

        return -1;
    }


    public bool IsR15AvatarLoaded()
    {
        return avatarLoaded;
    }

    /// <summary>
    /// Resolves a part through its submesh index and paint manager to the painted object's
    /// transform, returning null at any missing link.
    /// </summary>
    public Transform PartTransform(RobloxR15Map.Part part)
    {
        int idx = GetPartSubmeshIndex(part);
        if (idx < 0)
        {
            return null;
        }

        PaintManager pm = paintEngine.GetPaintManagerByIndex(idx);
        if (pm == null || pm.ObjectForPainting == null)
        {
            return null;
        }

        return pm.ObjectForPainting.transform;
    }

    public Mesh PartMesh(RobloxR15Map.Part part)
    {
        Transform tr = PartTransform(part);
        if (tr == null)
        {
            return null;
        }

        MeshFilter mf = tr.GetComponent<MeshFilter>();
        // sharedMesh is the asset itself, so editing the returned mesh affects every renderer that
        // shares it.
        return mf != null ? mf.sharedMesh : null;
    }

    /// <summary>
    /// Formats the submeshes as index:name pairs separated by commas, such as "0:X, 1:Y", for use
    /// in error messages.
    /// </summary>
    public string DescribeSubmeshes()
    {
        if (paintEngine == null)
        {
            return "(no PaintEngine)";
        }

        int count = paintEngine.GetSubmeshCount();
        if (count == 0)
        {
            return "(none)";
        }

        System.Text.StringBuilder sb = new System.Text.StringBuilder();
        for (int i = 0; i < count; i++)
        {
            if (i > 0)
            {
                sb.Append(", ");
            }

            sb.Append(i).Append(":").Append(paintEngine.GetSubmeshDisplayName(i));
        }

        return sb.ToString();
    }

    /// <summary>
    /// Unlike the build path, this requires every part in AllParts: a single missing part returns
    /// false and leaves avatarLoaded false.
    /// </summary>
    public bool RestoreFromProject()
    {
        avatarLoaded = false;
        if (paintEngine == null)
        {
            return false;
        }

        foreach (RobloxR15Map.Part part in RobloxR15Map.AllParts)
        {
            if (GetPartSubmeshIndex(part) < 0)
            {
                return false;
            }
        }


        avatarLoaded = true;

        if (addAnimations && animationBuilder != null)
        {
            AttachAnimationsToRestoredRig();
        }

        return true;
    }

    /// <summary>
    /// Treats UpperTorso's parent as the rig root and gives the animation builder a resolver. The
    /// resolver returns a part's object name only when that object is a direct child of the root,
    /// and null otherwise.
    /// </summary>
    public void AttachAnimationsToRestoredRig()
    {
        if (animationBuilder == null || paintEngine == null)
        {
            return;
        }

        Transform upperTorso = PartTransform(RobloxR15Map.Part.UpperTorso);
        if (upperTorso == null || upperTorso.parent == null)
        {
            return;
        }

        GameObject root = upperTorso.parent.gameObject;
        animationBuilder.AddAnimations(root, (RobloxR15Map.Part part) =>
        {
            Transform tr = PartTransform(part);
            if (tr == null || tr.parent != root.transform)
            {
                return null;
            }

            return tr.name;
        });

        // Binding lets the app's animation component drive the new root; it is skipped when no
        // animation component is wired.
        if (appManager != null && appManager.modelAnimation != null)
        {
            appManager.modelAnimation.Bind(root);
        }
    }

    void HandlePaintReady()
    {
        // A paint-ready event with no pending build means some other model was loaded, so the R15
        // loaded state is dropped.
        if (!pendingSetup)
        {
            avatarLoaded = false;
            return;
        }

        pendingSetup = false;
        StartCoroutine(RunSetupNextFrame());
    }

    System.Collections.IEnumerator RunSetupNextFrame()
    {

        // Yielding null resumes on the next frame, after the current paint-ready handling has
        // finished.
        yield return null;

        int headIndex = GetPartSubmeshIndex(RobloxR15Map.Part.Head);

        // UpperTorso is the one required part: without it setup stops with avatarLoaded still
        // false, whereas other missing parts only produce a warning at the end.
        if (GetPartSubmeshIndex(RobloxR15Map.Part.UpperTorso) < 0)
        {
            Report("Roblox R15 avatar loaded but no UpperTorso submesh was recognized - R15 export disabled. Submeshes seen: " + DescribeSubmeshes(), isError: true);
            yield break;
        }

        System.Collections.Generic.List<string> missing = new System.Collections.Generic.List<string>();
        foreach (RobloxR15Map.Part part in RobloxR15Map.AllParts)
        {
            if (GetPartSubmeshIndex(part) < 0)
            {
                missing.Add(RobloxR15Map.PartName(part));
            }
        }

        avatarLoaded = true;

        if (lockHead && headIndex >= 0 && submeshVisibility != null)
        {
            submeshVisibility.SetLocked(headIndex, true);
        }


        if (addGuideLayer && layerManager != null)
        {
            // Undo recording is off while the layers are added and the history is cleared
            // afterward, so undo cannot remove the guide and paint layers.
            paintEngine.SetUndoRecordingEnabled(false);
            AddGuideAndPaintLayers(headIndex);
            paintEngine.SetUndoRecordingEnabled(true);
            paintEngine.ClearUndoHistory();
        }

        if (missing.Count > 0)
        {
            Report("Roblox R15 avatar ready, but " + missing.Count + " part(s) were not recognized: " + string.Join(", ", missing.ToArray()) + ". Those areas will be blank in an export.", isError: true);
        }
        else
        {
            Report("Roblox R15 avatar ready - paint clothing on the body and a face on the head. Export with Roblox R15... next to Save.", isError: false);
        }
    }

    void HandlePaintCleared()
    {
        avatarLoaded = false;
    }

    /// <summary>
    /// Adds up to three layers in this order: the body guide, cleared on the head submesh; the face
    /// guide, cleared on every submesh except the head; and a blank paint layer last. Each source
    /// texture is destroyed once it has been added.
    /// </summary>
    void AddGuideAndPaintLayers(int headIndex)
    {
        Texture2D guide = BuildGuideTexture();
        if (guide != null)
        {
            int idx = layerManager.AddLayerWithTexture(guideLayerName, guide, false);
            if (idx < 0)
            {
                Report("The R15 template guide could not be added as a layer (the paint layers were not ready). The avatar is paintable but has no guide.", isError: true);
            }
            else if (headIndex >= 0)
            {
                ClearLayerOnSubmesh(headIndex, guideLayerName);
            }

            Object.Destroy(guide);
        }
        else
        {
            Report("The R15 template guide could not be generated - painting without a guide.", isError: true);
        }


        if (addFaceGuideToHead && headIndex >= 0 && dynamicHead != null)
        {
            Texture2D faceGuide = dynamicHead.BuildFaceGuideTexture();
            if (faceGuide != null)
            {
                int idx = layerManager.AddLayerWithTexture(faceGuideLayerName, faceGuide, false);
                if (idx >= 0)
                {
                    int count = paintEngine.GetSubmeshCount();
                    for (int i = 0; i < count; i++)
                    {
                        if (i != headIndex)
                        {
                            ClearLayerOnSubmesh(i, faceGuideLayerName);
                        }
                    }
                }

                Object.Destroy(faceGuide);
            }
        }

        Texture2D paintLayer = new Texture2D(4, 4, TextureFormat.RGBA32, false);
        // A new Color32 array is all zero, so all 16 pixels are fully transparent.
        paintLayer.SetPixels32(new Color32[16]);
        paintLayer.Apply();
        layerManager.AddLayerWithTexture(paintLayerName, paintLayer, false);
        Object.Destroy(paintLayer);
    }

    /// <summary>
    /// The size falls back to 1024 when forcedResolution is zero or negative. Without a guide
    /// component this returns null, which the caller reports.
    /// </summary>
    public Texture2D BuildGuideTexture()
    {
        int size = forcedResolution > 0 ? forcedResolution : 1024;
        if (r15Guide != null)
        {
            return r15Guide.BuildGuideTexture(size);
        }

        return null;
    }

    /// <summary>
    /// Clears the first layer named layerName on one submesh to transparent, restores the
    /// previously active render target, then re-renders that paint manager. A layer with no render
    /// texture ends the search without clearing, but Render still runs.
    /// </summary>
    void ClearLayerOnSubmesh(int positionalIndex, string layerName)
    {
        PaintManager pm = paintEngine.GetPaintManagerByIndex(positionalIndex);
        if (pm == null || pm.LayersController == null)
        {
            return;
        }

        var layers = pm.LayersController.Layers;
        for (int i = 0; i < layers.Count; i++)
        {
            ILayer layer = layers[i];
            if (layer == null || layer.Name != layerName)
            {
                continue;
            }

            RenderTexture rt = layer.RenderTexture;
            if (rt == null)
            {
                break;
            }

            RenderTexture previous = RenderTexture.active;
            RenderTexture.active = rt;
            GL.Clear(false, true, Color.clear);
            RenderTexture.active = previous;
            break;
        }

        pm.Render();
    }

    /// <summary>
    /// Errors are logged as warnings rather than errors, and every message also replaces the status
    /// bar text.
    /// </summary>
    void Report(string message, bool isError)
    {
        if (isError)
        {
            Debug.LogWarning("[RobloxR15] " + message);
        }
        else
        {
            Debug.Log("[RobloxR15] " + message);
        }

        if (statusBar != null)
        {
            statusBar.SetStatus(message);
        }
    }
}
