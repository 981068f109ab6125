using System.Collections;
using System.Collections.Generic;
using JalnoNor.PBR;
using UnityEngine;
using XDPaint;
using XDPaint.Core;

/// <summary>
/// Paints wetness onto the model with the existing PAINT pipeline, as an
/// ordinary undoable paint layer in the usual stack.
///
/// === WHAT IT DOES ===
/// Water makes a surface DARKER, and a rough surface shows it more than a
/// smooth one. For every visible, unlocked part this builds a grey map from
/// the part's roughness - its painted Rough channel where there is one,
/// otherwise the material's base roughness - and adds it as a single
/// MULTIPLY layer. White leaves the colour untouched; darker grey darkens it.
/// Dragging the layer's opacity dials the water up and down afterwards.
///
/// The layer holds one image per part, because the parts' canvases can be
/// different sizes.
/// </summary>
public class MoistureDarkener : MonoBehaviour
{
    // ------------------------------------------------------------------
    // SETTINGS
    // ------------------------------------------------------------------
    public PaintEngine paintEngine;
    public LayerManager layerManager;
    public SubmeshVisibilityController submeshVisibility;

    /// <summary>How strongly the water darkens: 0 lets the colour pass, 1
    /// takes it all the way to black wherever the surface is fully exposed.</summary>
    public float wetness = 0.35f;

    /// <summary>
    /// The roughness cutoff. Texels at or below it stay dry; above it the
    /// darkening ramps up to full strength at roughness 1.
    /// </summary>
    public float beadingPoint = 0.25f;

    /// <summary>The name of the layer. Fixed, so a second run repaints the
    /// same layer instead of stacking a second copy.</summary>
    public string layerName = "Moisture";

    // ------------------------------------------------------------------
    // STATE
    // ------------------------------------------------------------------
    public bool running;

    /// <summary>The last failure, shown to the artist. Cleared on success.</summary>
    public string lastFailure = "";

    /// <summary>A plain-English account of the last run.</summary>
    public string lastReport = "";

    /// <summary>Which parts were driven by their own painted Rough channel
    /// rather than the material's base roughness.</summary>
    public int lastPartsFromChannel;
    public int lastPartsFromBase;

    /// <summary>The index the layer was written at by the last run. A re-run
    /// only reuses a layer found by name at exactly this index. -1 until the
    /// first successful run.</summary>
    public int lastLayerIndex = -1;

    // ------------------------------------------------------------------
    // QUERIES
    // ------------------------------------------------------------------
    public bool CanRun(out string why)
    {
        why = "";
        if (paintEngine == null || layerManager == null)
        {
            why = "The painter is not ready yet.";
            return false;
        }
        if (paintEngine.activePaintManagers == null ||
            paintEngine.activePaintManagers.Count == 0)
        {
            why = "Open a model first.";
            return false;
        }
        if (!layerManager.HasLayers())
        {
            why = "That model has no paint layers yet. Try again in a moment.";
            return false;
        }
        if (ResolveParts().Count == 0)
        {
            why = "Every part is hidden or locked. Show one in the Meshes list first.";
            return false;
        }
        return true;
    }

    // ------------------------------------------------------------------
    // ENTRY VALUES
    // ------------------------------------------------------------------
    public const float DefaultBaseRoughness = 0.5f;

    Coroutine runner;
    System.Action<bool> pendingDone;

    /// <summary>Starts a run and reports back through the callbacks. The
    /// work is spread over several frames; nothing here blocks.</summary>
    public bool Run(System.Action<float, string> onProgress, System.Action<bool> onDone)
    {
        if (running)
        {
            lastFailure = "Already wetting the model. Wait for it to finish.";
            return false;
        }
        string why;
        if (!CanRun(out why))
        {
            lastFailure = why;
            return false;
        }

        lastFailure = "";
        // Kept so OnDisable can still report failure to the caller if the run is stopped before
        // Finish.
        pendingDone = onDone;
        runner = StartCoroutine(RunRoutine(onProgress, onDone));
        return true;
    }

    IEnumerator RunRoutine(System.Action<float, string> onProgress,
                           System.Action<bool> onDone)
    {
        // Set only once the coroutine starts; Run's own running check covers the gap because
        // StartCoroutine runs this body up to its first yield at once.
        running = true;

        List<int> parts = ResolveParts();
        // Sized by every paint manager, not by the resolved parts, so index p lines up with
        // submesh p; skipped parts stay null in the array.
        int count = paintEngine.activePaintManagers.Count;
        Texture[] perSubmesh = new Texture[count];
        List<Texture2D> owned = new List<Texture2D>();
        int fromChannel = 0;
        int fromBase = 0;

        // One part per FRAME: each one reads a canvas back, and the readback
        // and the per-texel math are heavy enough to stutter the app if they
        // all ran in one frame on a large model.
        for (int i = 0; i < parts.Count; i++)
        {
            int p = parts[i];
            if (onProgress != null)
                onProgress((float)i / parts.Count,
                    "Wetting part " + (i + 1) + " of " + parts.Count);

            // Yields before the work, so the progress text for this part is shown for a frame
            // before the heavy readback runs.
            yield return null;

            bool usedChannel;
            Texture2D map = BuildFactorMap(p, out usedChannel);
            // A part that fails here is counted neither as channel nor as base, so the two counts
            // can total fewer than parts.Count.
            if (map == null) continue;      // nothing paintable on this part

            if (usedChannel) fromChannel++; else fromBase++;

            perSubmesh[p] = map;
            owned.Add(map);
        }

        if (onProgress != null) onProgress(1f, "Writing the layer");

        if (owned.Count == 0)
        {
            lastFailure = "Nothing to wet - no part had a paintable canvas ready.";
            lastReport = "";
            Finish(onDone, false);
            yield break;
        }

        // Commit runs before the maps are destroyed because the layer copies from them; destroying
        // first would hand it dead textures.
        int index = Commit(perSubmesh);

        // The map textures are no longer needed once the layer holds their
        // content; without this a repeated run leaks a full-size texture.
        for (int i = 0; i < owned.Count; i++) Destroy(owned[i]);

        // The maps are already destroyed on this path too, so a failed commit leaves no textures
        // behind.
        if (index < 0)
        {
            lastFailure = "JalnoNor could not add the moisture layer.";
            lastReport = "";
            Finish(onDone, false);
            yield break;
        }

        // Recorded so a re-run can find its own layer - see FindOurLayer.
        lastLayerIndex = index;

        lastPartsFromChannel = fromChannel;
        lastPartsFromBase = fromBase;
        // Set only on success; an empty or failed run leaves hasRun and the last counts from the
        // previous success.
        hasRun = true;
        lastFailure = "";
        lastReport = BuildReport(fromChannel, fromBase);
        Finish(onDone, true);
    }

    void Finish(System.Action<bool> onDone, bool ok)
    {
        // Cleared before the callback so a caller that starts a new run from inside onDone is not
        // turned away as already running.
        running = false;
        runner = null;
        pendingDone = null;
        if (onDone != null) onDone(ok);
    }

    /// <summary>True once the model has been wetted at least once.</summary>
    public bool hasRun;

    // ------------------------------------------------------------------
    // THE MAP
    // ------------------------------------------------------------------
    /// <summary>
    /// Builds one part's darkening map: a grey factor per texel, white where
    /// the surface stays dry and darker the rougher it is. Alpha is full
    /// everywhere, so the layer's opacity slider is free to scale it.
    ///
    /// `usedChannel` reports whether the roughness came from the part's
    /// painted Rough channel rather than the material's base value.
    /// </summary>
    public Texture2D BuildFactorMap(int positional, out bool usedChannel)
    {
        usedChannel = false;

        PaintManager albedoPm = paintEngine.activePaintManagers[positional];
        // Null means this part is skipped; RunRoutine treats it as having no paintable canvas.
        if (albedoPm == null || !albedoPm.Initialized) return null;

        Vector2Int size = paintEngine.GetChannelCanvasSize(albedoPm);
        // The map is sized to the colour canvas, not the Rough canvas, so it matches the layer it
        // joins.
        if (size.x <= 0 || size.y <= 0) return null;

        float baseRoughness = ReadBaseRoughness(albedoPm);

        // The part's own Rough canvas is read in preference, so a rough
        // patch can darken while a smooth one stays dry. A part with no
        // readable Rough canvas falls back to the material's base value.
        PaintManager roughPm = paintEngine.ChannelManagerFor(albedoPm, PaintChannel.Rough);
        Color32[] roughPixels = null;
        if (roughPm != null && roughPm.Initialized)
        {
            roughPixels = ReadChannel(roughPm, size);
            // A Rough canvas with no readable result still counts as base roughness, not as
            // channel.
            usedChannel = roughPixels != null;
        }

        Texture2D map = new Texture2D(size.x, size.y, TextureFormat.RGBA32, false, false);
        map.name = "Moisture_" + positional;

        int n = size.x * size.y;
        Color32[] pixels = new Color32[n];

        // Clamped so a setting outside 0 to 1 cannot push exposure outside its ramp.
        float beading = Mathf.Clamp01(beadingPoint);
        // Floor keeps the division finite when beadingPoint is 1; every texel then stays dry
        // except roughness exactly 1.
        float dry = Mathf.Max(0.0001f, 1f - beading);
        float wet = Mathf.Clamp01(wetness);

        for (int k = 0; k < n; k++)
        {
            float rough = baseRoughness;
            if (roughPixels != null)
            {
                Color32 r = roughPixels[k];
                // Alpha is the painted coverage: at 0 the base roughness is used as is, at 255 the
                // painted level replaces it.
                float paintedAmount = r.a / 255f;     // how much of this texel is painted

                // The painted level pulls the base roughness toward it by the
                // painted amount. In a linear project the stored value is
                // gamma-encoded, so it is decoded first.
                float painted = QualitySettings.activeColorSpace == ColorSpace.Linear
                    ? Mathf.GammaToLinearSpace(r.r / 255f)
                    : r.r / 255f;
                // Example: base 0.5, painted 0.9 at half coverage gives roughness 0.7.
                rough = Mathf.Lerp(baseRoughness, painted, paintedAmount);
            }

            // Example with defaults: roughness 0.7 and beading 0.25 give exposure 0.45 / 0.75 =
            // 0.6.
            float exposure = Mathf.Clamp01((rough - beading) / dry);
            // Continuing: 1 - 0.35 * 0.6 = 0.79, so that texel keeps 79% of its colour; roughness
            // 1 gives 0.65.
            float factor = Mathf.Clamp01(1f - wet * exposure);

            // Written gamma-encoded in a linear project, so the colour the
            // Multiply layer applies is the factor itself.
            float encoded = QualitySettings.activeColorSpace == ColorSpace.Linear
                ? Mathf.LinearToGammaSpace(factor)
                : factor;
            // Alpha is always 255 so the layer's opacity is the only thing that thins the
            // darkening.
            byte d = (byte)Mathf.RoundToInt(Mathf.Clamp01(encoded) * 255f);
            pixels[k] = new Color32(d, d, d, 255);
        }

        map.SetPixels32(pixels);
        map.Apply(false);
        return map;
    }

    /// <summary>
    /// The base roughness the material uses when no roughness is painted.
    /// Read from the display material's own shader property, so it always
    /// matches what the part shows. The neutral 0.5 is only a last resort
    /// for a material that does not expose one.
    /// </summary>
    public float ReadBaseRoughness(PaintManager albedoPm)
    {
        Material m = paintEngine.GetDisplayMaterial(albedoPm);
        if (m != null && m.HasProperty("_RoughBase"))
            return Mathf.Clamp01(m.GetFloat("_RoughBase"));
        return DefaultBaseRoughness;
    }

    /// <summary>
    /// Reads one part's painted ROUGHNESS result back to the CPU at the
    /// given size. Returns null when there is no result to read.
    /// </summary>
    Color32[] ReadChannel(PaintManager channelPm, Vector2Int size)
    {
        RenderTexture rt = channelPm.GetResultRenderTexture();
        if (rt == null) return null;

        // Blitted into a temporary of the requested size, so a result of a
        // different size is scaled to match the map.
        RenderTexture tmp = RenderTexture.GetTemporary(size.x, size.y, 0, RenderTextureFormat.ARGB32);
        // The blit scales the result to the map size, so pixel k here is texel k of the map.
        Graphics.Blit(rt, tmp);

        RenderTexture prev = RenderTexture.active;
        // ReadPixels reads from the active render texture, so tmp must be active for the copy.
        RenderTexture.active = tmp;
        Texture2D readable = new Texture2D(size.x, size.y, TextureFormat.RGBA32, false);
        readable.ReadPixels(new Rect(0, 0, size.x, size.y), 0, 0);
        readable.Apply(false);
        // The previous target is restored so later rendering in the frame is not sent to the
        // temporary.
        RenderTexture.active = prev;
        RenderTexture.ReleaseTemporary(tmp);

        Color32[] pixels = readable.GetPixels32();
        // Only the pixel array is kept; the CPU copy is destroyed here so each part does not leak
        // one.
        Destroy(readable);
        return pixels;
    }

    // ------------------------------------------------------------------
    // THE LAYER
    // ------------------------------------------------------------------
    /// <summary>
    /// Adds the moisture as its own LAYER rather than baking it into the
    /// source, so deleting the layer restores the model. A layer written by
    /// an earlier run is overwritten in place.
    ///
    /// A per-submesh layer is required, not a nicety: the parts are
    /// different sizes.
    /// </summary>
    int Commit(Texture[] perSubmesh)
    {
        int existing = FindOurLayer();
        if (existing >= 0)
        {
            for (int s = 0; s < perSubmesh.Length; s++)
            {
                // A part skipped this run keeps whatever the earlier run wrote on that submesh.
                if (perSubmesh[s] == null) continue;
                layerManager.OverwriteLayerWithImage(existing, perSubmesh[s], s);
            }
            // The blend mode is not set again here; an overwritten layer keeps the mode it already
            // has.
            return existing;
        }

        int added = layerManager.AddImageLayerUndoablePerSubmesh(layerName,
            new List<Texture>(perSubmesh));
        // The blend mode is only set on a layer that was really added.
        if (added < 0) return -1;
        // Multiply: white leaves the colour as it is, grey darkens it.
        layerManager.SetLayerBlendingMode(added, BlendingMode.Multiply);
        return added;
    }

    /// <summary>The layer the last run wrote, if any: a layer carrying the
    /// name that also sits at the recorded index. Anything else is left
    /// alone.</summary>
    public int FindOurLayer()
    {
        if (lastLayerIndex < 0) return -1;
        int index = layerManager.FindLayerByName(layerName);
        // A layer with the same name found at another index, for example after layers were
        // reordered, is treated as not ours and a new one is added.
        if (index != lastLayerIndex) return -1;
        return index;
    }

    // ------------------------------------------------------------------
    // PARTS
    // ------------------------------------------------------------------
    /// <summary>
    /// The parts this run edits: every submesh with a paintable canvas,
    /// minus the hidden and the locked ones, as reported by the same
    /// visibility controller everything else uses.
    /// </summary>
    public List<int> ResolveParts()
    {
        List<int> parts = new List<int>();
        // Returns an empty list rather than null, so CanRun's Count check needs no null guard.
        if (paintEngine == null || paintEngine.activePaintManagers == null) return parts;

        for (int i = 0; i < paintEngine.activePaintManagers.Count; i++)
        {
            PaintManager pm = paintEngine.activePaintManagers[i];
            if (pm == null || !pm.Initialized) continue;

            // Without a visibility controller every initialised part is counted as visible and
            // unlocked.
            if (submeshVisibility != null &&
                (submeshVisibility.IsSubmeshHidden(i) || submeshVisibility.IsSubmeshLocked(i)))
                continue;

            parts.Add(i);
        }
        return parts;
    }

    string BuildReport(int fromChannel, int fromBase)
    {
        string done = "Wet. " + layerName +
                      " is a Multiply layer on top - drag its opacity to dial the water up or down.";
        if (fromBase == 0)
            return done;

        if (fromChannel == 0)
            return done +
                   " Nothing on this model has painted Roughness yet, so it wet evenly. " +
                   "Paint some Roughness and run it again to get the rough patches darker than the smooth ones.";

        return done + " " + fromBase + (fromBase == 1 ? " part has" : " parts have") +
               " no painted Roughness, so " + (fromBase == 1 ? "it wet" : "they wet") + " evenly.";
    }

    // ------------------------------------------------------------------
    // LIFECYCLE
    // ------------------------------------------------------------------
    void OnDisable()
    {
        // Stop cleanly if the app tears down mid-run.
        if (runner != null) StopCoroutine(runner);
        runner = null;
        running = false;
        // Taken and cleared before the call, so the callback fires at most once even if it
        // disables this object again.
        var done = pendingDone;
        pendingDone = null;
        if (done != null) { lastFailure = "The moisture run was interrupted. Nothing was written."; done(false); }
    }
}
