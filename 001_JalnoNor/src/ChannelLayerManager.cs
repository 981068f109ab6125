/*
 * Gives callers access to each material channel's layer stack by (positional, channel, index)
 * without holding controllers. Every call re-resolves the controller through ManagerFor, which
 * goes from positional to the Albedo paint manager to that channel's paint manager. It returns a
 * neutral value (null, -1, 0, false or a default) whenever a link is missing or uninitialised.
 * Most mutations call Recomposite, which re-renders the channel manager and rebinds its texture on
 * the Albedo manager, then raise OnChannelLayersChanged. Rename and active-layer changes only
 * raise the event, and opacity and texture sets only recomposite. Layer 0 named "Imported" counts
 * as a base layer that can be protected from removal.
 */
using System;
using JalnoNor.PBR;
using UnityEngine;
using XDPaint;
using XDPaint.Core.Layers;

/// <summary>
/// Per-channel stack manager for the material channels (Normal/Metallic/Rough/AO/
/// Height) of a submesh, mirroring <see cref="LayerManager"/> for Albedo.
/// </summary>
public class ChannelLayerManager : UnityEngine.MonoBehaviour
{
    /// <summary>Fired with (positional, channel) whenever that channel's stack is edited.</summary>
    public event Action<int, PaintChannel> OnChannelLayersChanged;

    // Channels that own a stack (Albedo uses LayerManager).
    public static readonly PaintChannel[] AllChannels = new PaintChannel[]
    {
        PaintChannel.Normal, PaintChannel.Metallic, PaintChannel.Rough,
        PaintChannel.AO, PaintChannel.Height,
    };

    public PaintEngine paintEngine;
    /// <summary>
    /// When true, CanRemoveLayer refuses index 0 if that layer is named ImportedLayerName.
    /// </summary>
    public bool protectImportedBaseLayer = true;

    /// <summary>
    /// Base-layer marker name; ChannelLayerMigration renames base layers still called "Paint" to
    /// this value.
    /// </summary>
    public const string ImportedLayerName = "Imported";

    // ------------------------------------------------------------------
    // Stack resolution.
    // ------------------------------------------------------------------

    public PaintManager AlbedoManagerFor(int positional)
    {
        // A negative positional returns null without asking the engine.
        if (paintEngine == null || positional < 0) return null;
        return paintEngine.GetPaintManagerByIndex(positional);
    }

    /// <summary>The manager owning the given stack (Albedo = base, else the channel's own PM).</summary>
    public PaintManager ManagerFor(int positional, PaintChannel ch)
    {
        PaintManager albedo = AlbedoManagerFor(positional);
        // An uninitialised Albedo manager yields null, so no channel manager is looked up from it.
        if (albedo == null || !albedo.Initialized) return null;
        if (ch == PaintChannel.Albedo) return albedo;
        return paintEngine.ChannelManagerFor(albedo, ch);
    }

    private ILayersController ControllerFor(int positional, PaintChannel ch)
    {
        PaintManager pm = ManagerFor(positional, ch);
        if (pm == null || !pm.Initialized) return null;
        return pm.LayersController;
    }

    public bool HasStack(int positional, PaintChannel ch)
    {
        ILayersController ctrl = ControllerFor(positional, ch);
        // A stack counts only when the controller holds at least one layer; an empty list means no
        // stack.
        return ctrl != null && ctrl.Layers != null && ctrl.Layers.Count > 0;
    }

    // ------------------------------------------------------------------
    // Queries.
    // ------------------------------------------------------------------

    public int GetLayerCount(int positional, PaintChannel ch)
    {
        ILayersController ctrl = ControllerFor(positional, ch);
        // A missing stack reports 0, which CreateMember treats as failure.
        return ctrl != null && ctrl.Layers != null ? ctrl.Layers.Count : 0;
    }

    public int GetActiveLayerIndex(int positional, PaintChannel ch)
    {
        ILayersController ctrl = ControllerFor(positional, ch);
        return ctrl != null ? ctrl.ActiveLayerIndex : -1;
    }

    public string GetLayerName(int positional, PaintChannel ch, int index)
    {
        // Each getter validates first and falls back to a neutral default: empty name, not
        // visible, or full opacity 1.
        if (!IsValidIndex(positional, ch, index)) return "";
        return ControllerFor(positional, ch).Layers[index].Name;
    }

    public bool IsLayerVisible(int positional, PaintChannel ch, int index)
    {
        if (!IsValidIndex(positional, ch, index)) return false;
        return ControllerFor(positional, ch).Layers[index].Enabled;
    }

    public float GetLayerOpacity(int positional, PaintChannel ch, int index)
    {
        if (!IsValidIndex(positional, ch, index)) return 1f;
        return ControllerFor(positional, ch).Layers[index].Opacity;
    }

    public bool IsImportedBaseLayer(int positional, PaintChannel ch, int index)
    {
        // Only index 0 can be the imported base, and only on an exact name match.
        if (index != 0 || !IsValidIndex(positional, ch, index)) return false;
        return ControllerFor(positional, ch).Layers[0].Name == ImportedLayerName;
    }

    public bool CanRemoveLayer(int positional, PaintChannel ch, int index)
    {
        if (!IsValidIndex(positional, ch, index)) return false;
        // The controller's own removal rule is checked before the imported-base protection.
        if (!ControllerFor(positional, ch).CanRemoveLayer) return false;
        if (protectImportedBaseLayer && IsImportedBaseLayer(positional, ch, index)) return false;
        return true;
    }

    /// <summary>Backing handle used as the stable per-channel layer identity.</summary>
    public object GetLayerHandle(int positional, PaintChannel ch, int index)
    {
        if (!IsValidIndex(positional, ch, index)) return null;
        // The ILayer object is the handle. IndexOfLayer finds it again by reference, so it
        // survives reordering but not removal.
        return ControllerFor(positional, ch).Layers[index];
    }

    public int IndexOfLayer(int positional, PaintChannel ch, object handle)
    {
        ILayersController ctrl = ControllerFor(positional, ch);
        if (handle == null || ctrl == null || ctrl.Layers == null) return -1;
        for (int i = 0; i < ctrl.Layers.Count; i++)
            if ((object)ctrl.Layers[i] == handle) return i;
        return -1;
    }

    public bool IsValidIndex(int positional, PaintChannel ch, int index)
    {
        ILayersController ctrl = ControllerFor(positional, ch);
        // Valid indices are 0 to Count - 1.
        return ctrl != null && ctrl.Layers != null && index >= 0 && index < ctrl.Layers.Count;
    }

    // ------------------------------------------------------------------
    // Mutations (each recomposites the channel PM and fires the event).
    // ------------------------------------------------------------------

    public int AddLayer(int positional, PaintChannel ch)
    {
        ILayersController ctrl = ControllerFor(positional, ch);
        if (ctrl == null || ctrl.Layers == null) return -1;
        // The default name uses the count before adding, so a Metallic stack with 2 layers gets
        // "Metallic 2".
        ctrl.AddNewLayer(DisplayName(ch) + " " + ctrl.Layers.Count);
        Recomposite(positional, ch);
        Raise(positional, ch);
        // The index returned is the controller's active index after the add, which callers take as
        // the new layer's index.
        return ctrl.ActiveLayerIndex;
    }

    public int AddImageLayerUndoable(int positional, PaintChannel ch, string name, Texture texture)
    {
        if (texture == null) return -1;
        ILayersController ctrl = ControllerFor(positional, ch);
        if (ctrl == null || ctrl.Layers == null) return -1;

        PaintManager pm = ManagerFor(positional, ch);
        // The add and the reorder run between EnableGrouping and DisableGrouping on the manager's
        // states controller; both calls are skipped when there is no states controller.
        if (pm != null && pm.StatesController != null) pm.StatesController.EnableGrouping(true);

        ILayer layer = ctrl.AddNewLayer(name, texture);
        // The new layer is moved to Count - 1, the end of the list.
        if (layer != null) ctrl.SetLayerOrder(layer, ctrl.Layers.Count - 1);

        if (pm != null && pm.StatesController != null) pm.StatesController.DisableGrouping(true);

        Recomposite(positional, ch);
        Raise(positional, ch);
        // The index is found again after the reorder rather than assumed; the result is -1 when no
        // layer was created.
        return layer == null ? -1 : IndexOfLayer(positional, ch, layer);
    }

    public bool RemoveLayer(int positional, PaintChannel ch, int index)
    {
        if (!CanRemoveLayer(positional, ch, index)) return false;
        ControllerFor(positional, ch).RemoveLayer(index);
        Recomposite(positional, ch);
        Raise(positional, ch);
        return true;
    }

    public void SetActiveLayer(int positional, PaintChannel ch, int index)
    {
        // Changing the active layer alters no pixels, so only the event is raised and nothing is
        // re-rendered.
        if (!IsValidIndex(positional, ch, index)) return;
        ControllerFor(positional, ch).SetActiveLayer(index);
        Raise(positional, ch);
    }

    public void ToggleVisibility(int positional, PaintChannel ch, int index)
    {
        if (!IsValidIndex(positional, ch, index)) return;
        ILayersController ctrl = ControllerFor(positional, ch);
        ILayer layer = ctrl.Layers[index];
        // A visible layer stays on when the controller forbids disabling; turning a hidden layer
        // on is always allowed.
        if (layer.Enabled && !ctrl.CanDisableLayer) return;
        layer.Enabled = !layer.Enabled;
        Recomposite(positional, ch);
        Raise(positional, ch);
    }

    public void RenameLayer(int positional, PaintChannel ch, int index, string newName)
    {
        if (!IsValidIndex(positional, ch, index)) return;
        // Empty names are ignored. A name change does not affect pixels, so nothing is
        // re-rendered.
        if (string.IsNullOrEmpty(newName)) return;
        ControllerFor(positional, ch).Layers[index].Name = newName;
        Raise(positional, ch);
    }

    public void MoveLayer(int positional, PaintChannel ch, int fromIndex, int toIndex)
    {
        if (!IsValidIndex(positional, ch, fromIndex)) return;
        if (!IsValidIndex(positional, ch, toIndex)) return;
        if (fromIndex == toIndex) return;
        ILayersController ctrl = ControllerFor(positional, ch);
        ctrl.SetLayerOrder(ctrl.Layers[fromIndex], toIndex);
        Recomposite(positional, ch);
        Raise(positional, ch);
    }

    /// <summary>
    /// Up means a higher index. MoveUp on the last layer or MoveDown on index 0 gives an invalid
    /// target, so MoveLayer does nothing.
    /// </summary>
    public void MoveUp(int positional, PaintChannel ch, int index)   { MoveLayer(positional, ch, index, index + 1); }
    public void MoveDown(int positional, PaintChannel ch, int index) { MoveLayer(positional, ch, index, index - 1); }

    public void SetLayerOpacity(int positional, PaintChannel ch, int index, float value)
    {
        if (!IsValidIndex(positional, ch, index)) return;
        // The value is clamped to 0..1, e.g. 1.4 becomes 1. Unlike most mutations, no event is
        // raised here.
        ControllerFor(positional, ch).Layers[index].Opacity = Mathf.Clamp01(value);
        Recomposite(positional, ch);
    }

    public void BeginOpacityDrag()
    {
        if (paintEngine == null) return;
        // Any open undo group is ended before a new one begins for the drag; EndOpacityDrag closes
        // that group.
        paintEngine.EndUndoGroup(false);
        paintEngine.BeginUndoGroup(false);
    }

    public void EndOpacityDrag()
    {
        if (paintEngine == null) return;
        paintEngine.EndUndoGroup(false);
    }

    public bool ClearLayer(int positional, PaintChannel ch, int index)
    {
        if (!IsValidIndex(positional, ch, index)) return false;
        RenderTexture rt = ControllerFor(positional, ch).Layers[index].RenderTexture;
        if (rt == null) return false;
        // The previously active render texture is saved and restored around the clear so the bound
        // target is left as it was.
        RenderTexture prev = RenderTexture.active;
        RenderTexture.active = rt;
        // Clears colour only, not depth, to the channel's blank colour from PaintEngine.
        GL.Clear(false, true, PaintEngine.GetChannelBlankColor(ch));
        RenderTexture.active = prev;
        Recomposite(positional, ch);
        Raise(positional, ch);
        return true;
    }

    public RenderTexture GetLayerRenderTexture(int positional, PaintChannel ch, int index)
    {
        if (!IsValidIndex(positional, ch, index)) return null;
        return ControllerFor(positional, ch).Layers[index].RenderTexture;
    }

    public bool SetLayerTexture(int positional, PaintChannel ch, int index, Texture texture)
    {
        if (texture == null || !IsValidIndex(positional, ch, index)) return false;
        // The texture change is re-rendered, but no event is raised.
        ControllerFor(positional, ch).SetLayerTexture(index, texture);
        Recomposite(positional, ch);
        return true;
    }

    // ------------------------------------------------------------------
    // Undo helpers.
    // ------------------------------------------------------------------

    public int FindLayerByName(int positional, PaintChannel ch, string name)
    {
        // Returns the first layer whose name matches exactly, skipping null entries; an empty or
        // null name returns -1.
        if (string.IsNullOrEmpty(name)) return -1;
        ILayersController ctrl = ControllerFor(positional, ch);
        if (ctrl == null || ctrl.Layers == null) return -1;
        for (int i = 0; i < ctrl.Layers.Count; i++)
            if (ctrl.Layers[i] != null && ctrl.Layers[i].Name == name) return i;
        return -1;
    }

    public bool OverwriteLayerUndoable(int positional, PaintChannel ch, int index, Texture texture)
    {
        if (texture == null || !IsValidIndex(positional, ch, index)) return false;
        ILayer layer = ControllerFor(positional, ch).Layers[index];
        if (layer == null || layer.RenderTexture == null) return false;
        // The texture is blitted into the layer's render texture before SaveState is called on the
        // layer, so that call sees the new pixels.
        Graphics.Blit(texture, layer.RenderTexture);
        layer.SaveState();
        Recomposite(positional, ch);
        Raise(positional, ch);
        return true;
    }

    public bool EnsureStackDepth(int positional, PaintChannel ch, int depth)
    {
        ILayersController ctrl = ControllerFor(positional, ch);
        if (ctrl == null || ctrl.Layers == null) return false;
        // The guard caps the loop at 256 additions, so a controller that never grows cannot loop
        // forever; the return value then says whether the depth was reached.
        int guard = 0;
        while (ctrl.Layers.Count < depth && guard++ < 256)
            ctrl.AddNewLayer(DisplayName(ch) + " " + ctrl.Layers.Count);
        return ctrl.Layers.Count >= depth;
    }

    // ------------------------------------------------------------------
    // Recomposite / events / token parsing.
    // ------------------------------------------------------------------

    public void Recomposite(int positional, PaintChannel ch)
    {
        PaintManager targetPm = ManagerFor(positional, ch);
        if (targetPm == null || !targetPm.Initialized) return;
        // Render composites the stack on the channel's own manager.
        targetPm.Render();

        if (ch == PaintChannel.Albedo) return;   // base paint manager displays its own result

        PaintManager albedo = AlbedoManagerFor(positional);
        // After the channel result is re-rendered, it is bound again on the Albedo manager.
        if (albedo != null) paintEngine.BindChannelTexture(albedo, ch);
    }

    public void RecompositeAll(int positional)
    {
        // Albedo is not in AllChannels, so the Albedo stack is not re-rendered here.
        foreach (PaintChannel ch in AllChannels)
            Recomposite(positional, ch);
    }

    private void Raise(int positional, PaintChannel ch)
    {
        if (OnChannelLayersChanged != null) OnChannelLayersChanged(positional, ch);
    }

    /// <summary>Stable lowercase token for a channel.</summary>
    public static string ChannelToken(PaintChannel ch)
    {
        switch (ch)
        {
            case PaintChannel.Albedo:   return "albedo";
            case PaintChannel.Normal:   return "normal";
            case PaintChannel.Metallic: return "metallic";
            case PaintChannel.Rough:    return "rough";
            case PaintChannel.AO:       return "ao";
            case PaintChannel.Height:   return "height";
            default:                    return "unknown";
        }
    }

    public static bool TryParseChannelToken(string token, out PaintChannel ch)
    {
        // Only the five channel tokens are searched. "albedo" is handled after the loop, and any
        // other token returns false with ch set to Albedo.
        foreach (PaintChannel c in AllChannels)
        {
            if (ChannelToken(c) == token) { ch = c; return true; }
        }
        ch = PaintChannel.Albedo;
        return token == "albedo";
    }

    public static string DisplayName(PaintChannel ch)
    {
        switch (ch)
        {
            case PaintChannel.Albedo:   return "Albedo";
            case PaintChannel.Normal:   return "Normal";
            case PaintChannel.Metallic: return "Metallic";
            // Rough is the one channel whose display name differs from its enum name; this name
            // also prefixes the default layer names.
            case PaintChannel.Rough:    return "Roughness";
            case PaintChannel.AO:       return "AO";
            case PaintChannel.Height:   return "Height";
            default:                    return ch.ToString();
        }
    }
}
