/*
 * Changes the painted model's submesh canvases to one square edge by snapshotting every layer,
 * rebuilding the canvases and putting the layers back. Callers can check RefusalReason and the
 * size queries before calling BeginResize, which clamps the edge and starts the Resize coroutine.
 * The outcome, including a refusal, is reported only through OnResizeFinished. The busy flag stays
 * set for the whole coroutine, so a second request is refused until the first has ended.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using XDPaint.Core;

/// <summary>
/// Changes every submesh canvas to a new square size: the layer stack (pixels per submesh, names,
/// visibility, opacity, blend modes) is read, the canvases are rebuilt at the new size and the
/// layers are put back resampled. Undo history does not survive a resize; channel stacks are rebuilt
/// from their neutral values.
/// </summary>
public class CanvasResizer : MonoBehaviour
{
    public PaintEngine paintEngine;
    public LayerManager layerManager;

    [Tooltip("Smallest and largest canvas edge.")]
    public int minEdge = 64;
    public int maxEdge = 8192;

    /// <summary>Raised when a resize ends: success and a message for the user.</summary>
    public event Action<bool, string> OnResizeFinished;

    private bool busy;

    /// <summary>
    /// Snapshot of one layer; perSubmesh holds one texture per submesh in submesh order, and Resize
    /// destroys them once the layers are restored or the resize fails.
    /// </summary>
    private struct SavedLayer
    {
        public string name;
        public bool visible;
        public float opacity;
        public BlendingMode mode;
        public List<Texture> perSubmesh;
    }

    /// <summary>Why a resize cannot start now, or null when it can.</summary>
    public string RefusalReason()
    {
        if (paintEngine == null || layerManager == null) return "Canvas resizing is not wired up.";
        if (busy) return "A resize is already running.";
        if (!paintEngine.isPainting || paintEngine.paintedModel == null) return "No model is being painted.";
        if (!layerManager.HasLayers()) return "The canvases have no layers yet.";
        return null;
    }

    public List<Vector2Int> GetCurrentSizes()
    {
        List<Vector2Int> sizes = new List<Vector2Int>();
        if (paintEngine == null) return sizes;
        for (int i = 0; i < paintEngine.GetSubmeshCount(); i++) sizes.Add(paintEngine.GetSubmeshResolution(i));
        return sizes;
    }

    /// <summary>True when every canvas has the same size.</summary>
    public bool IsUniform()
    {
        List<Vector2Int> sizes = GetCurrentSizes();
        // Each size is compared with the first, so an empty or one-item list counts as uniform.
        for (int i = 1; i < sizes.Count; i++)
            if (sizes[i] != sizes[0]) return false;
        return true;
    }

    public int GetCurrentLongEdge()
    {
        int edge = 0;
        // Largest width or height over all canvases, or 0 when there are none.
        foreach (Vector2Int s in GetCurrentSizes()) edge = Mathf.Max(edge, Mathf.Max(s.x, s.y));
        return edge;
    }

    public bool WouldChangeNothing(int longEdge)
    {
        List<Vector2Int> sizes = GetCurrentSizes();
        foreach (Vector2Int s in sizes)
            if (s.x != longEdge || s.y != longEdge) return false;
        // With no canvases this returns false, so an empty model is not reported as already at the
        // requested size.
        return sizes.Count > 0;
    }

    /// <summary>True when some canvas would shrink.</summary>
    public bool WouldLoseDetail(int longEdge)
    {
        // A 1024x512 canvas with longEdge 512 returns true, because its width would shrink.
        foreach (Vector2Int s in GetCurrentSizes())
            if (s.x > longEdge || s.y > longEdge) return true;
        return false;
    }

    /// <summary>Starts resizing every canvas to <paramref name="longEdge"/> square; ends with OnResizeFinished.</summary>
    public void BeginResize(int longEdge)
    {
        string refusal = RefusalReason();
        if (refusal != null)
        {
            OnResizeFinished?.Invoke(false, refusal);
            return;
        }
        // Out-of-range requests are clamped, e.g. 10000 becomes 8192 and 16 becomes 64.
        StartCoroutine(Resize(Mathf.Clamp(longEdge, minEdge, maxEdge)));
    }

    private IEnumerator Resize(int edge)
    {
        busy = true;
        // Work starts on the next frame, after BeginResize has returned.
        yield return null;
        bool ok = false;
        string message;
        List<SavedLayer> saved = new List<SavedLayer>();
        try
        {
            int submeshes = paintEngine.GetSubmeshCount();
            for (int l = 0; l < layerManager.GetLayerCount(); l++)
            {
                SavedLayer s = new SavedLayer
                {
                    name = layerManager.GetLayerName(l),
                    visible = layerManager.IsLayerVisible(l),
                    opacity = layerManager.GetLayerOpacity(l),
                    mode = layerManager.GetLayerBlendingMode(l),
                    perSubmesh = new List<Texture>(),
                };
                // Each layer is read with the target edge passed in, before the canvases are
                // rebuilt.
                for (int i = 0; i < submeshes; i++) s.perSubmesh.Add(layerManager.ReadLayerTexture(l, i, edge, edge));
                saved.Add(s);
            }
            int active = layerManager.GetActiveLayerIndex();
            // The override must be set before AttachToModel so the rebuilt canvases take the new
            // edge.
            paintEngine.paintResolutionOverride = edge;
            paintEngine.AttachToModel(paintEngine.paintedModel);
            // Recording is off while layers are restored so no undo steps are made; the history is
            // then cleared because it refers to the old canvases.
            paintEngine.SetUndoRecordingEnabled(false);
            for (int l = 0; l < saved.Count; l++)
            {
                // Layer 0 is written into the rebuilt canvas's existing first layer; every later
                // layer is added, and its index comes from the add call.
                int index = l == 0 ? 0 : layerManager.AddImageLayerUndoablePerSubmesh(saved[l].name, saved[l].perSubmesh);
                if (l == 0) layerManager.SetLayerTexturePerSubmesh(0, saved[0].perSubmesh);
                layerManager.RenameLayer(index, saved[l].name);
                layerManager.SetLayerOpacity(index, saved[l].opacity);
                layerManager.SetLayerBlendingMode(index, saved[l].mode);
                layerManager.SetLayerVisible(index, saved[l].visible);
            }
            // The previously active layer is clamped into the restored range.
            layerManager.SetActiveLayer(Mathf.Clamp(active, 0, saved.Count - 1));
            paintEngine.SetUndoRecordingEnabled(true);
            paintEngine.ClearUndoHistory();
            ok = true;
            message = "Canvases resized to " + edge + " x " + edge + ".";
        }
        catch (Exception e)
        {
            // On failure, recording is switched back on, but the history is not cleared.
            paintEngine.SetUndoRecordingEnabled(true);
            message = "Resize failed: " + e.Message;
            Debug.LogError("[CanvasResizer] " + e);
        }
        // The snapshots are destroyed on both success and failure.
        foreach (SavedLayer s in saved)
            foreach (Texture t in s.perSubmesh)
                if (t != null) Destroy(t);
        busy = false;
        Debug.Log("[CanvasResizer] " + message);
        OnResizeFinished?.Invoke(ok, message);
    }
}
