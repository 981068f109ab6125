/*
 * Writes the transparency mask into each paint manager's result texture whenever that manager
 * re-renders. Resubscribe attaches HandleRendered to every non-null active manager and records
 * each one in the subscribed list, and UnsubscribeAll detaches them again. HandleRendered works
 * through a chain of guards before calling Apply. Apply copies the result into a temporary
 * texture, then blits it back through the mask material, overwriting the texture in place. The
 * material is created lazily on first use and destroyed in OnDisable.
 */
using System.Collections.Generic;
using UnityEngine;
using XDPaint;

/// <summary>
/// Composes the shared TransparencyMask result onto each underlying paint manager's combined RT.
/// Subscribes to PaintEngine.OnPaintReady to resubscribe to manager OnRendered events when paint is
/// rebuilt (e.g., on UV mode switch). When a manager renders, if TransparencyMask has transparency
/// for it, we get the manager's current combined RT, apply the mask via a small shader, and write
/// the result back. This produces a guaranteed-one-apply-per-dirty-state path because XDPaint only
/// re-renders on real changes.
/// </summary>
public class TransparencyMaskApplier : MonoBehaviour
{
    public PaintEngine paintEngine;
    public TransparencyMask transparencyMask;
    public Shader applyShader;                 // Hidden/SMP/TransMaskApply
    private Material applyMaterial;
    private static readonly int TransMaskId = Shader.PropertyToID("_TransMask");
    /// <summary>
    /// Holds exactly the managers that currently carry HandleRendered, so UnsubscribeAll can detach
    /// from every one of them later.
    /// </summary>
    public List<PaintManager> subscribed = new List<PaintManager>();

    void OnEnable()
    {
        if (paintEngine != null)
        {
            paintEngine.OnPaintReady += HandlePaintReady;
            paintEngine.OnPaintCleared += HandlePaintCleared;
        }
        // Runs even when paintEngine is null, in which case it only empties the subscribed list.
        Resubscribe();
    }

    void OnDisable()
    {
        if (paintEngine != null)
        {
            paintEngine.OnPaintReady -= HandlePaintReady;
            paintEngine.OnPaintCleared -= HandlePaintCleared;
        }
        UnsubscribeAll();
        if (applyMaterial != null)
        {
            Destroy(applyMaterial);
            applyMaterial = null;
        }
    }

    public void Initialize(PaintEngine engine, TransparencyMask mask)
    {
        // Detaching from the previous engine first stops its events from still reaching this
        // component, and stops a repeat call with the same engine from adding a second handler.
        if (paintEngine != null)
        {
            paintEngine.OnPaintReady -= HandlePaintReady;
            paintEngine.OnPaintCleared -= HandlePaintCleared;
        }
        paintEngine = engine;
        transparencyMask = mask;
        if (paintEngine != null)
        {
            paintEngine.OnPaintReady += HandlePaintReady;
            paintEngine.OnPaintCleared += HandlePaintCleared;
        }
        Resubscribe();
    }

    private void HandlePaintReady()
    {
        Resubscribe();
    }

    private void HandlePaintCleared()
    {
        UnsubscribeAll();
    }

    public void Resubscribe()
    {
        // Clearing first means repeated ready events never stack handlers: with two managers,
        // three calls in a row still leave one handler on each.
        UnsubscribeAll();
        if (paintEngine == null) return;
        for (int i = 0; i < paintEngine.activePaintManagers.Count; i++)
        {
            PaintManager pm = paintEngine.activePaintManagers[i];
            if (pm == null) continue;
            pm.OnRendered += HandleRendered;
            subscribed.Add(pm);
        }
    }

    public void UnsubscribeAll()
    {
        for (int i = 0; i < subscribed.Count; i++)
        {
            // Skips managers whose objects have already been destroyed.
            if (subscribed[i] != null) subscribed[i].OnRendered -= HandleRendered;
        }
        subscribed.Clear();
    }

    private void HandleRendered(PaintManager pm)
    {
        if (pm == null || transparencyMask == null) return;
        if (!transparencyMask.hasTransparency) return;

        int idx = transparencyMask.IndexOfManager(pm);
        if (idx < 0) return;
        // Any failed check returns early and leaves the manager's result texture untouched.
        if (!transparencyMask.ShouldApply(idx)) return;

        RenderTexture maskRT = transparencyMask.GetMaskRTByIndex(idx);
        if (maskRT == null) return;

        RenderTexture combined = pm.GetResultRenderTexture();
        if (combined == null) return;

        Apply(combined, maskRT);
    }

    public void Apply(RenderTexture combined, RenderTexture mask)
    {
        if (combined == null || mask == null) return;
        if (!EnsureMaterial()) return;

        // A copy with the same descriptor gives the shader a separate source, so the final blit
        // never reads from the texture it is writing.
        RenderTexture tmp = RenderTexture.GetTemporary(combined.descriptor);
        Graphics.Blit(combined, tmp);

        applyMaterial.SetTexture(TransMaskId, mask);
        Graphics.Blit(tmp, combined, applyMaterial);

        RenderTexture.ReleaseTemporary(tmp);

        // The blit writes only the base level, so the smaller mip levels are rebuilt to match it.
        if (combined.useMipMap) combined.GenerateMips();
    }

    public bool EnsureMaterial()
    {
        if (applyMaterial != null) return true;

        if (applyShader == null)
        {
            applyShader = Shader.Find("Hidden/SMP/TransMaskApply");
        }
        if (applyShader == null)
        {
            Debug.LogError("[TransparencyMaskApplier] Shader 'Hidden/SMP/TransMaskApply' not found. Ensure Assets/Resources/Shaders/TransMaskApply.shader exists and is in Always Included Shaders.");
            return false;
        }
        applyMaterial = new Material(applyShader);
        // Keeps the runtime material out of the hierarchy and out of scene saves; OnDisable
        // destroys it explicitly.
        applyMaterial.hideFlags = HideFlags.HideAndDontSave;
        return true;
    }
}
