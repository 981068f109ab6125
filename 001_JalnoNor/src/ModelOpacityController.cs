using System;
using System.Collections.Generic;
using UnityEngine;
using XDPaint;

/// <summary>
/// Marks model submeshes TRANSPARENT or OPAQUE by switching the surface type and blending mode
/// of the material each paint target renders with.
///
/// The transparent set is session state only. It is cleared when a new model is loaded. It is
/// reapplied when the app returns to Painting or Viewing, and when the PBR display changes, so
/// that materials replaced by other systems get the cut back.
/// </summary>
public class ModelOpacityController : MonoBehaviour
{
    public ModelImporter modelImporter;
    public AppManager appManager;
    public PaintEngine paintEngine;
    public StatusBarController statusBar;

    private static readonly int SurfaceId = Shader.PropertyToID("_Surface");
    private static readonly int BlendId = Shader.PropertyToID("_Blend");
    private static readonly int SrcBlendId = Shader.PropertyToID("_SrcBlend");
    private static readonly int DstBlendId = Shader.PropertyToID("_DstBlend");
    private static readonly int ZWriteId = Shader.PropertyToID("_ZWrite");
    private static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");
    private static readonly int ColorId = Shader.PropertyToID("_Color");

    /// <summary>
    /// Submesh indices here are paint-manager positions, not renderer-local slots; a set keeps
    /// duplicates out, so toggling twice returns to the start state.
    /// </summary>
    private readonly HashSet<int> transparentSubmeshes = new HashSet<int>();

    /// <summary>Fires on every change so the UI showing the Opaque/Transparent state stays in step.</summary>
    public event Action OnChanged;

    private void RaiseChanged()
    {
        if (OnChanged != null) OnChanged();
    }

    public void Initialize()
    {
        if (modelImporter != null) modelImporter.OnModelLoaded += OnModelLoaded;
        if (appManager != null) appManager.OnStateChanged += OnAppStateChanged;
        // Each subscription is undone in OnDestroy; calling Initialize twice would subscribe twice
        // and reapply or clear twice per event.
        if (paintEngine != null) paintEngine.OnSmpPbrDisplayChanged += ReapplyAll;
    }

    private void OnDestroy()
    {
        if (modelImporter != null) modelImporter.OnModelLoaded -= OnModelLoaded;
        if (appManager != null) appManager.OnStateChanged -= OnAppStateChanged;
        if (paintEngine != null) paintEngine.OnSmpPbrDisplayChanged -= ReapplyAll;
    }

    private void OnModelLoaded(GameObject model)
    {
        // Indices from the previous model would point at unrelated meshes of the new one, so the
        // set is dropped without touching any material.
        transparentSubmeshes.Clear();
        RaiseChanged();
    }

    /// <summary>
    /// Holds the transparent cut against other systems that overwrite materials: the whole set
    /// is reapplied whenever the app enters Painting or Viewing.
    /// </summary>
    private void OnAppStateChanged(AppManager.AppState state)
    {
        // Nothing to hold when no submesh is cut, so state changes cost nothing in the common
        // case.
        if (transparentSubmeshes.Count == 0) return;
        if (state == AppManager.AppState.Painting || state == AppManager.AppState.Viewing)
            ReapplyAll();
    }

    public bool IsSubmeshTransparent(int submeshIndex)
    {
        return transparentSubmeshes.Contains(submeshIndex);
    }

    public void ToggleSubmesh(int submeshIndex)
    {
        SetSubmeshTransparent(submeshIndex, !IsSubmeshTransparent(submeshIndex));
    }

    /// <summary>The current set, as a list of indices for undo to hold.</summary>
    public List<int> TransparentIndices()
    {
        return new List<int>(transparentSubmeshes);
    }

    /// <summary>
    /// Replaces the whole set with a captured one. Only the entries that change are applied:
    /// the ones that become opaque first, then the ones that become transparent.
    /// </summary>
    public void RestoreTransparentSet(List<int> indices)
    {
        if (indices == null) return;
        HashSet<int> want = new HashSet<int>(indices);
        List<int>
            removed = new List<int>(),
            cut = new List<int>();
        // Diff against the current set: for current {1,2} and wanted {2,3}, removed is [1] and cut
        // is [3], and mesh 2 is left alone.
        foreach (int i in transparentSubmeshes)
            if (!want.Contains(i)) removed.Add(i);
        foreach (int i in want)
            if (!transparentSubmeshes.Contains(i)) cut.Add(i);
        // An identical set applies nothing and raises no event, so an undo to the same state does
        // not redraw the UI.
        if (removed.Count + cut.Count == 0) return;
        // The set is replaced before applying so that listeners raised afterwards see the final
        // state.
        transparentSubmeshes.Clear();
        foreach (int i in want) transparentSubmeshes.Add(i);
        // Opaque first, then transparent, so a material shared by a removed and a cut entry ends
        // up transparent.
        for (int k = 0; k < removed.Count; k++) ApplyToSubmesh(removed[k], false);
        for (int k = 0; k < cut.Count; k++) ApplyToSubmesh(cut[k], true);
        RaiseChanged();
    }

    /// <summary>Sets one mesh's surface without a status message; does nothing if it is already in that state.</summary>
    public void SetSubmeshTransparentQuiet(int submeshIndex, bool transparent)
    {
        if (IsSubmeshTransparent(submeshIndex) == transparent) return;
        if (transparent) transparentSubmeshes.Add(submeshIndex);
        else transparentSubmeshes.Remove(submeshIndex);
        ApplyToSubmesh(submeshIndex, transparent);
        RaiseChanged();
    }

    public void SetSubmeshTransparent(int submeshIndex, bool transparent)
    {
        // Unlike the quiet variant this always reapplies and reports, even when the state does not
        // change.
        if (transparent) transparentSubmeshes.Add(submeshIndex);
        else transparentSubmeshes.Remove(submeshIndex);
        ApplyToSubmesh(submeshIndex, transparent);
        if (statusBar != null)
        {
            statusBar.SetStatus(transparent
                ? "Mesh " + (submeshIndex + 1) + " set to Transparent - paint decals on the glass."
                : "Mesh " + (submeshIndex + 1) + " set to Opaque.");
        }
        RaiseChanged();
    }

    public void ReapplyAll()
    {
        // Only transparent entries are reapplied; opaque ones are left as whatever the other
        // system set.
        foreach (int submeshIndex in transparentSubmeshes)
            ApplyToSubmesh(submeshIndex, true);
    }

    /// <summary>Applies onto the SHARED material instance of the paint target's renderer slot.</summary>
    public void ApplyToSubmesh(int submeshIndex, bool transparent)
    {
        // Edits reach every renderer that shares this material, not only this paint target.
        Material mat = GetSubmeshMaterial(submeshIndex);
        if (mat != null) SetMaterialSurface(mat, transparent);
    }

    private Material GetSubmeshMaterial(int submeshIndex)
    {
        if (paintEngine == null) return null;
        XDPaint.PaintManager pm = paintEngine.GetPaintManagerByIndex(submeshIndex);
        if (pm == null || pm.ObjectForPainting == null) return null;
        Renderer ren = pm.ObjectForPainting.GetComponent<Renderer>();
        if (ren == null) return null;
        Material[] mats = ren.sharedMaterials;
        int slot = pm.SubMesh;
        // A SubMesh beyond the material array has no material to change, so the call does nothing.
        if (slot < 0 || slot >= mats.Length) return null;
        return mats[slot];
    }

    private void SetMaterialSurface(Material mat, bool transparent)
    {
        if (transparent)
        {
            mat.SetOverrideTag("RenderType", "Transparent");
            // Each property is checked first so a shader lacking it is skipped instead of raising
            // warnings.
            if (mat.HasProperty(SurfaceId)) mat.SetFloat(SurfaceId, 1f);
            if (mat.HasProperty(BlendId)) mat.SetFloat(BlendId, 0f);   // Alpha
            if (mat.HasProperty(SrcBlendId)) mat.SetFloat(SrcBlendId, (float)UnityEngine.Rendering.BlendMode.SrcAlpha);
            if (mat.HasProperty(DstBlendId)) mat.SetFloat(DstBlendId, (float)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
            // Depth write off is what lets things BEHIND read as seen through it; with it on
            // the glass occludes the interior and nothing changes.
            if (mat.HasProperty(ZWriteId)) mat.SetFloat(ZWriteId, 0f);
            // Alpha test and premultiply are turned off so the plain SrcAlpha/OneMinusSrcAlpha
            // blend above is the one in use.
            mat.DisableKeyword("_ALPHATEST_ON");
            mat.DisableKeyword("_ALPHAPREMULTIPLY_ON");
            mat.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
            // The transparent queue draws after opaque geometry, so the interior is already there
            // to blend over.
            mat.renderQueue = (int)UnityEngine.Rendering.RenderQueue.Transparent;
            // Alpha is pinned to 1; how see-through the surface looks is then left to what is
            // painted.
            SetBaseAlpha(mat, 1f);
        }
        else
        {
            mat.SetOverrideTag("RenderType", "Opaque");
            if (mat.HasProperty(SurfaceId)) mat.SetFloat(SurfaceId, 0f);
            if (mat.HasProperty(SrcBlendId)) mat.SetFloat(SrcBlendId, (float)UnityEngine.Rendering.BlendMode.One);
            if (mat.HasProperty(DstBlendId)) mat.SetFloat(DstBlendId, (float)UnityEngine.Rendering.BlendMode.Zero);
            if (mat.HasProperty(ZWriteId)) mat.SetFloat(ZWriteId, 1f);
            mat.DisableKeyword("_SURFACE_TYPE_TRANSPARENT");
            // Minus one hands the queue back to the shader's own default.
            mat.renderQueue = -1;
            SetBaseAlpha(mat, 1f);
        }
    }

    private void SetBaseAlpha(Material mat, float alpha)
    {
        if (mat.HasProperty(BaseColorId))
        {
            Color c = mat.GetColor(BaseColorId);
            c.a = alpha;
            mat.SetColor(BaseColorId, c);
        }
        // Built-in Standard drives translucency from _Color.a as well.
        if (mat.HasProperty(ColorId))
        {
            Color c = mat.GetColor(ColorId);
            c.a = alpha;
            mat.SetColor(ColorId, c);
        }
    }
}
