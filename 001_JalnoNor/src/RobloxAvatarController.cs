using System.Collections;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using XDPaint;

/// <summary>
/// Orchestrates the avatar workflow: build the rig, hand it to the existing loader, then - once
/// PaintEngine reports the submeshes ready - lock the head and attach the template-guide layer
/// and an empty paint layer.
/// </summary>
public class RobloxAvatarController : MonoBehaviour
{
    public AppManager appManager;
    public PaintEngine paintEngine;
    public LayerManager layerManager;
    public SubmeshVisibilityController submeshVisibility;
    public StatusBarController statusBar;

    public RobloxRigBuilder rigBuilder;
    public RobloxTemplateGuide templateGuide;
    public RobloxAnimationBuilder animationBuilder;

    public bool lockHead = true;
    public bool addAnimations = true;
    public bool addGuideLayer = true;
    public bool validateTemplateOnBuild = true;

    /// <summary>Name of the guide layer.</summary>
    public string guideLayerName = "Template Guide";
    public string paintLayerName = "Paint";

    public int forcedResolution = 1024;

    /// <summary>True once the Torso submesh has been found after a load - the
    /// "user has a Roblox avatar loaded" signal the exporter gates on.</summary>
    public bool avatarLoaded;

    private bool pendingSetup;

    private void Start()
    {
        if (paintEngine != null)
        {
            paintEngine.OnPaintReady += HandlePaintReady;
            paintEngine.OnPaintCleared += HandlePaintCleared;
        }
    }

    private void OnDestroy()
    {
        if (paintEngine != null)
        {
            paintEngine.OnPaintReady -= HandlePaintReady;
            paintEngine.OnPaintCleared -= HandlePaintCleared;
        }
    }

    #region Build and load

    /// <summary>Button entry point: build a fresh rig and load it.</summary>
    public void OpenAvatar()
    {
        if (appManager == null || paintEngine == null || rigBuilder == null)
        {
            Report("Roblox avatar: not wired up (needs AppManager, PaintEngine and RobloxRigBuilder).", true);
            return;
        }

        if (validateTemplateOnBuild && templateGuide != null && !templateGuide.Validate())
        {
            Report("Roblox template map failed validation - see the console. Avatar not built.", true);
            return;
        }

        GameObject rig = rigBuilder.BuildRig();
        if (rig == null)
        {
            Report("Roblox avatar: the rig builder returned nothing.", true);
            return;
        }

        // The clips are registered on the rig root before it is handed to the loader.
        if (addAnimations && animationBuilder != null)
        {
            animationBuilder.AddAnimations(rig, rigBuilder);
        }

        // Marks that the next paint-ready event belongs to this load, so the head lock and layers
        // are added only then.
        pendingSetup = true;
        // Cleared until setup finds the Torso, so the exporter stays blocked during the load.
        avatarLoaded = false;

        // Set before loading so the loader paints at the forced resolution.
        paintEngine.paintResolutionOverride = forcedResolution;

        appManager.LoadRebuiltModel(rig, "");
    }

    #endregion

    #region Submesh lookup

    /// <summary>
    /// Positional index of the submesh rendering <paramref name="part"/>, or -1 if the loaded
    /// model does not contain one.
    /// </summary>
    public int GetPartSubmeshIndex(RobloxTemplateMap.Part part)
    {
        if (paintEngine == null)
        {
            return -1;
        }

        int count = paintEngine.GetSubmeshCount();
        for (int i = 0; i < count; i++)
        {
            // The first submesh whose display name maps to the part wins; later matches are
            // ignored.
            if (RobloxTemplateMap.PartForSubmeshName(paintEngine.GetSubmeshDisplayName(i)) == part)
            {
                return i;
            }
        }

        return -1;
    }

    public bool IsRobloxAvatarLoaded()
    {
        return avatarLoaded;
    }

    #endregion

    #region Project round-trip

    /// <summary>
    /// Regenerates the animation binding that lives outside the project file from the submeshes
    /// the project has just restored. Returns false when the restored model is not an avatar of
    /// this kind, so ordinary character models keep the generic load path untouched.
    /// </summary>
    public bool RestoreFromProject()
    {
        avatarLoaded = false;

        if (paintEngine == null)
        {
            return false;
        }

        // Each missing part returns false and leaves avatarLoaded false, set at the top.
        if (GetPartSubmeshIndex(RobloxTemplateMap.Part.Head) < 0)
        {
            return false;
        }

        if (GetPartSubmeshIndex(RobloxTemplateMap.Part.Torso) < 0)
        {
            return false;
        }

        // All six parts must be present to tell this rig apart from some character that merely
        // has a Torso submesh.
        if (GetPartSubmeshIndex(RobloxTemplateMap.Part.LeftArm) < 0)
        {
            return false;
        }
        if (GetPartSubmeshIndex(RobloxTemplateMap.Part.RightArm) < 0)
        {
            return false;
        }
        if (GetPartSubmeshIndex(RobloxTemplateMap.Part.LeftLeg) < 0)
        {
            return false;
        }
        if (GetPartSubmeshIndex(RobloxTemplateMap.Part.RightLeg) < 0)
        {
            return false;
        }

        // Set before attaching animations, so the exporter is enabled even if the rig root cannot
        // be found.
        avatarLoaded = true;

        // The guide layer lives in the project already, so it is not added again here.
        if (addAnimations && animationBuilder != null)
        {
            AttachAnimationsToRestoredRig();
        }

        return true;
    }

    /// <summary>
    /// Rebuilds the rig's animation clips and binds them to the rig root the project handed back.
    /// The clips are not part of the project file, so the same build step that runs on a fresh
    /// avatar is repeated here, pointed at the restored hierarchy's root.
    /// </summary>
    public void AttachAnimationsToRestoredRig()
    {
        if (animationBuilder == null || rigBuilder == null || paintEngine == null)
        {
            return;
        }

        // The torso's parent is the rig root.
        Transform torso = PartTransform(RobloxTemplateMap.Part.Torso);
        if (torso == null || torso.parent == null)
        {
            return;
        }

        // Clips go on this object, and child paths below are relative to it.
        GameObject root = torso.parent.gameObject;

        // Only direct children of the animated root are addressed; any other part gets no curves.
        animationBuilder.AddAnimations(root, rigBuilder, delegate(RobloxTemplateMap.Part part)
        {
            Transform child = PartTransform(part);
            // Returning null for a part not parented directly under the root makes the builder
            // skip it.
            return (child != null && child.parent == root.transform) ? child.name : null;
        });

        if (appManager != null && appManager.modelAnimation != null)
        {
            // Binding after the clips are added lets the viewport controls see them.
            appManager.modelAnimation.Bind(root);
        }
    }

    #endregion

    #region Part transforms

    /// <summary>
    /// The live transform of the object painted for <paramref name="part"/>, or null if there
    /// is none.
    /// </summary>
    public Transform PartTransform(RobloxTemplateMap.Part part)
    {
        int index = GetPartSubmeshIndex(part);
        if (index < 0)
        {
            return null;
        }

        PaintManager paintManager = paintEngine.GetPaintManagerByIndex(index);
        if (paintManager == null || paintManager.ObjectForPainting == null)
        {
            return null;
        }

        return paintManager.ObjectForPainting.transform;
    }

    #endregion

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

        StringBuilder sb = new StringBuilder();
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

    #region Paint-ready wiring

    private void HandlePaintReady()
    {
        // Any paint-ready event not preceded by OpenAvatar clears the loaded flag.
        if (!pendingSetup)
        {
            // A different model (or a cleared one) became ready; nothing of ours is in play.
            avatarLoaded = false;
            return;
        }

        // Cleared first so a second ready event during the frame's wait does not start setup
        // twice.
        pendingSetup = false;

        // Setup runs a frame later, once the loaded submeshes have settled.
        StartCoroutine(RunSetupNextFrame());
    }

    private IEnumerator RunSetupNextFrame()
    {
        // Waits one frame before looking up submeshes.
        yield return null;

        // The head may be missing; it is then neither locked nor cleared, and setup still goes on.
        int head = GetPartSubmeshIndex(RobloxTemplateMap.Part.Head);

        if (GetPartSubmeshIndex(RobloxTemplateMap.Part.Torso) < 0)
        {
            Report("Roblox avatar loaded but no Torso submesh was recognized - clothing export "
                 + "disabled. Submeshes seen: " + DescribeSubmeshes(), true);
            yield break;
        }

        avatarLoaded = true;

        // Locking uses the positional submesh index found above.
        if (lockHead && head >= 0 && submeshVisibility != null)
        {
            submeshVisibility.SetLocked(head, true);
        }

        if (addGuideLayer && layerManager != null)
        {
            // These layers are the whole canvas, not a paint action: keeping them in the undo
            // history would make Ctrl+Z peel back the guide instead of the first brushstroke.
            paintEngine.SetUndoRecordingEnabled(false);
            AddGuideAndPaintLayers(head);
            paintEngine.SetUndoRecordingEnabled(true);
            paintEngine.ClearUndoHistory();
        }

        Report("Roblox avatar ready - paint the body; the head is locked. Export with "
             + "Roblox... next to Save.", false);
    }

    private void HandlePaintCleared()
    {
        avatarLoaded = false;
    }

    /// <summary>Guide layer first, then one empty paint layer - a fresh drawing area.</summary>
    private void AddGuideAndPaintLayers(int headIndex)
    {
        Texture2D guide = BuildGuideTexture();
        if (guide != null)
        {
            // AddLayerWithTexture returns -1 when the layer cannot be added right now.
            int index = layerManager.AddLayerWithTexture(guideLayerName, guide, false);
            if (index < 0)
            {
                Report("Roblox template guide could not be added as a layer (the paint layers were "
                     + "not ready). The avatar is paintable but has no guide.", true);
            }
            else if (headIndex >= 0)
            {
                // The head is locked, so its copy of the guide layer is cleared to transparent.
                ClearLayerOnSubmesh(headIndex, guideLayerName);
            }
            // The layer is added with the texture, then the local texture is destroyed, whether or
            // not adding succeeded.
            Destroy(guide);
        }
        else
        {
            Report("Roblox template guide could not be generated - painting without a guide.", true);
        }

        // A 4x4 fully transparent texture; a zeroed Color32 array is clear black with alpha 0.
        Texture2D blank = new Texture2D(4, 4, TextureFormat.RGBA32, false);
        Color32[] clear = new Color32[16];
        blank.SetPixels32(clear);
        blank.Apply();

        // Its result is not checked, so a failed paint layer is not reported.
        layerManager.AddLayerWithTexture(paintLayerName, blank, false);
        Destroy(blank);
    }

    #endregion

    #region Guide generation and layer helpers

    public Texture2D BuildGuideTexture()
    {
        if (templateGuide == null)
        {
            return null;
        }

        // The guide is built at the forced paint resolution, or 1024 if none is set.
        int size = forcedResolution > 0 ? forcedResolution : 1024;
        return templateGuide.BuildGuideTexture(size);
    }

    /// <summary>Clears the named layer on one submesh to transparent and re-renders it. Used only
    /// for the locked head's submesh.</summary>
    private void ClearLayerOnSubmesh(int positionalIndex, string layerName)
    {
        PaintManager manager = paintEngine.GetPaintManagerByIndex(positionalIndex);
        if (manager == null || manager.LayersController == null)
        {
            return;
        }

        IList<XDPaint.Core.Layers.ILayer> layers = manager.LayersController.Layers;
        for (int i = 0; i < layers.Count; i++)
        {
            if (layers[i] == null || layers[i].Name != layerName)
            {
                continue;
            }

            RenderTexture target = layers[i].RenderTexture;
            if (target == null)
            {
                // Only the first layer with the name is considered; if it has no texture nothing
                // is cleared.
                break;
            }

            // The active render target is saved and put back so the clear touches only this layer.
            RenderTexture previous = RenderTexture.active;
            RenderTexture.active = target;
            GL.Clear(false, true, Color.clear);
            RenderTexture.active = previous;
            break;
        }

        // Runs even when no matching layer was found.
        manager.Render();
    }

    #endregion

    #region Reporting

    private void Report(string message, bool isError)
    {
        if (isError)
        {
            Debug.LogWarning("[RobloxAvatar] " + message);
        }
        else
        {
            Debug.Log("[RobloxAvatar] " + message);
        }

        if (statusBar != null)
        {
            statusBar.SetStatus(message);
        }
    }

    #endregion
}
