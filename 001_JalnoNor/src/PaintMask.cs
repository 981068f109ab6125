using System.Collections.Generic;
using UnityEngine;
using XDPaint;

/// <summary>
/// The paint mask ("tape"): one coverage texture per submesh canvas (alpha 1 = taped, protected
/// from paint). In mask edit mode the tools author the tape instead of paint. Tape edits have
/// their own undo history, and masks can be stored in slots and brought back.
/// </summary>
public class PaintMask : MonoBehaviour
{
    [Tooltip("The canvases the masks follow (one mask per submesh, at its canvas size).")]
    public PaintEngine paintEngine;

    [Tooltip("Tape edits kept for undo.")]
    public int historyLimit = 32;

    public bool maskEditMode { get; private set; }
    /// <summary>Rises with every tape change (for save-dirty tracking).</summary>
    public int tapeVersion { get; private set; }
    public int MaskSlotCount => slots.Count;

    private readonly List<RenderTexture> masks = new List<RenderTexture>();
    private readonly List<Color[][]> slots = new List<Color[][]>();
    private readonly List<Color[][]> history = new List<Color[][]>();
    private int historyPos = -1;
    private bool tapeKnown;
    private bool tape;

    /// <summary>True when any texel of any mask is taped.</summary>
    public bool hasTape
    {
        get
        {
            if (!tapeKnown)
            {
                tape = false;
                foreach (RenderTexture rt in masks)
                {
                    if (rt == null) continue;
                    foreach (Color c in Read(rt))
                        if (c.a > 0.001f) { tape = true; break; }
                    if (tape) break;
                }
                tapeKnown = true;
            }
            return tape;
        }
    }

    private void Start()
    {
        if (paintEngine != null) paintEngine.OnPaintCleared += DropMasks;
    }

    private void OnDestroy()
    {
        if (paintEngine != null) paintEngine.OnPaintCleared -= DropMasks;
        DropMasks();
    }

    private void DropMasks()
    {
        foreach (RenderTexture rt in masks)
            if (rt != null) { rt.Release(); Destroy(rt); }
        masks.Clear();
        history.Clear();
        historyPos = -1;
        tapeKnown = false;
    }

    private static Color[] Read(RenderTexture rt)
    {
        RenderTexture prev = RenderTexture.active;
        RenderTexture.active = rt;
        Texture2D tex = new Texture2D(rt.width, rt.height, TextureFormat.RGBAFloat, false);
        tex.ReadPixels(new Rect(0, 0, rt.width, rt.height), 0, 0);
        RenderTexture.active = prev;
        Color[] px = tex.GetPixels();
        DestroyImmediate(tex);
        return px;
    }

    private static void Write(RenderTexture rt, Color[] px)
    {
        Texture2D tex = new Texture2D(rt.width, rt.height, TextureFormat.RGBAFloat, false);
        tex.SetPixels(px);
        tex.Apply(false);
        Graphics.Blit(tex, rt);
        DestroyImmediate(tex);
    }

    /// <summary>Makes (untaped) masks for canvases that have none or whose size changed.</summary>
    public void EnsureMasks()
    {
        if (paintEngine == null) return;
        int count = paintEngine.GetSubmeshCount();
        while (masks.Count > count)
        {
            RenderTexture last = masks[masks.Count - 1];
            if (last != null) { last.Release(); Destroy(last); }
            masks.RemoveAt(masks.Count - 1);
        }
        for (int i = 0; i < count; i++)
        {
            Vector2Int size = paintEngine.GetSubmeshResolution(i);
            if (size.x <= 0 || size.y <= 0) size = new Vector2Int(1, 1);
            RenderTexture rt = i < masks.Count ? masks[i] : null;
            if (rt != null && rt.width == size.x && rt.height == size.y) continue;
            if (rt != null) { rt.Release(); Destroy(rt); }
            rt = new RenderTexture(size.x, size.y, 0, RenderTextureFormat.ARGB32) { name = "PaintMask " + i };
            rt.Create();
            Write(rt, new Color[size.x * size.y]);
            if (i < masks.Count) masks[i] = rt;
            else masks.Add(rt);
        }
        if (history.Count == 0) PushTapeHistory();
    }

    public RenderTexture GetMaskRTByIndex(int positional)
    {
        EnsureMasks();
        return positional >= 0 && positional < masks.Count ? masks[positional] : null;
    }

    public void SetMaskEditMode(bool on)
    {
        maskEditMode = on;
        if (on) EnsureMasks();
    }

    /// <summary>Notes that the tape changed (re-reads hasTape, bumps tapeVersion).</summary>
    public void MarkTapeChanged()
    {
        tapeKnown = false;
        tapeVersion++;
    }

    /// <summary>Ends one tape edit: marks it changed and records it for undo.</summary>
    public void CommitTapeEdit()
    {
        MarkTapeChanged();
        PushTapeHistory();
    }

    private Color[][] Capture()
    {
        Color[][] all = new Color[masks.Count][];
        for (int i = 0; i < masks.Count; i++) all[i] = masks[i] != null ? Read(masks[i]) : null;
        return all;
    }

    private void Restore(Color[][] all)
    {
        for (int i = 0; i < all.Length && i < masks.Count; i++)
            if (all[i] != null && masks[i] != null && all[i].Length == masks[i].width * masks[i].height) Write(masks[i], all[i]);
        MarkTapeChanged();
    }

    /// <summary>Records the current tape as a history state (dropping any redo states).</summary>
    public void PushTapeHistory()
    {
        if (history.Count > historyPos + 1) history.RemoveRange(historyPos + 1, history.Count - historyPos - 1);
        history.Add(Capture());
        if (history.Count > historyLimit) history.RemoveAt(0);
        historyPos = history.Count - 1;
    }

    /// <summary>Steps the tape back while in mask edit mode; false when it did nothing (so paint undo runs).</summary>
    public bool TryUndo()
    {
        if (!maskEditMode || historyPos <= 0) return false;
        historyPos--;
        Restore(history[historyPos]);
        return true;
    }

    public bool TryRedo()
    {
        if (!maskEditMode || historyPos >= history.Count - 1) return false;
        historyPos++;
        Restore(history[historyPos]);
        return true;
    }

    public void ClearAllTape()
    {
        EnsureMasks();
        foreach (RenderTexture rt in masks) Write(rt, new Color[rt.width * rt.height]);
        MarkTapeChanged();
    }

    public void InvertTape()
    {
        EnsureMasks();
        foreach (RenderTexture rt in masks)
        {
            Color[] px = Read(rt);
            for (int i = 0; i < px.Length; i++)
            {
                float a = 1f - px[i].a;
                px[i] = new Color(a, a, a, a);
            }
            Write(rt, px);
        }
        MarkTapeChanged();
    }

    /// <summary>Stores the current tape in a new slot; returns its index.</summary>
    public int StoreMask()
    {
        EnsureMasks();
        slots.Add(Capture());
        return slots.Count - 1;
    }

    public void RestoreSlot(int slot)
    {
        if (slot < 0 || slot >= slots.Count) return;
        EnsureMasks();
        Restore(slots[slot]);
    }

    public void DeleteSlot(int slot)
    {
        if (slot >= 0 && slot < slots.Count) slots.RemoveAt(slot);
    }

    /// <summary>One submesh's tape as a readable texture (alpha = taped): the live tape, or with
    /// <paramref name="slot"/> that stored slot's. Null when there is none.</summary>
    public Texture2D ReadMaskTexture(int positional, int slot = -1)
    {
        RenderTexture rt = GetMaskRTByIndex(positional);
        if (rt == null || slot >= slots.Count) return null;
        Color[] px = slot < 0 ? Read(rt) : positional < slots[slot].Length ? slots[slot][positional] : null;
        if (px == null || px.Length != rt.width * rt.height) return null;
        Texture2D tex = new Texture2D(rt.width, rt.height, TextureFormat.RGBA32, false);
        tex.SetPixels(px);
        tex.Apply(false);
        return tex;
    }

    /// <summary>Puts saved tape back: the live tape and the stored slots, each one texture per
    /// submesh (a missing or wrong-size one leaves that submesh untaped). The tape history starts
    /// again from here.</summary>
    public void RestoreSaved(Texture2D[] live, List<Texture2D[]> stored)
    {
        EnsureMasks();
        slots.Clear();
        foreach (Texture2D[] slot in stored) slots.Add(PixelsOf(slot));
        Restore(PixelsOf(live));
        history.Clear();
        historyPos = -1;
        PushTapeHistory();
    }

    private Color[][] PixelsOf(Texture2D[] textures)
    {
        Color[][] all = new Color[masks.Count][];
        for (int i = 0; i < masks.Count; i++)
        {
            Texture2D t = i < textures.Length ? textures[i] : null;
            bool fits = t != null && t.width == masks[i].width && t.height == masks[i].height;
            all[i] = fits ? t.GetPixels() : new Color[masks[i].width * masks[i].height];
        }
        return all;
    }

    /// <summary>Puts the taped texels of <paramref name="target"/> back from <paramref name="snapshot"/>.</summary>
    public void RestoreMasked(PaintManager pm, RenderTexture snapshot, RenderTexture target)
    {
        if (pm == null || snapshot == null || target == null || paintEngine == null || !hasTape) return;
        RenderTexture mask = GetMaskRTByIndex(paintEngine.activePaintManagers.IndexOf(pm));
        if (mask == null) mask = MaskSharingObject(pm);
        if (mask == null) return;
        Color[] m = Read(mask), before = Read(snapshot), after = Read(target);
        int w = target.width, h = target.height;
        if (before.Length != after.Length) return;
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                float t = m[Mathf.Min(mask.height - 1, y * mask.height / h) * mask.width + Mathf.Min(mask.width - 1, x * mask.width / w)].a;
                int i = y * w + x;
                if (t > 0f) after[i] = Color.Lerp(after[i], before[i], t);
            }
        Write(target, after);
    }

    /// <summary>Same as RestoreMasked, for a layer texture edited outside a stroke.</summary>
    public void RestoreMaskedLayer(PaintManager pm, RenderTexture snapshot, RenderTexture layer)
    {
        RestoreMasked(pm, snapshot, layer);
    }

    /// <summary>The mask of the albedo canvas a channel canvas belongs to.</summary>
    private RenderTexture MaskSharingObject(PaintManager pm)
    {
        for (int i = 0; i < paintEngine.activePaintManagers.Count; i++)
        {
            PaintManager a = paintEngine.activePaintManagers[i];
            if (a != null && a.ObjectForPainting == pm.ObjectForPainting && a.SubMesh == pm.SubMesh) return GetMaskRTByIndex(i);
        }
        return null;
    }
}
