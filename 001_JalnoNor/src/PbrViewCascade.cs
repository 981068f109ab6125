using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;
using JalnoNor.PBR;

/// <summary>
/// Turns on whatever the PBR lighting needs, and tells the person about it.
///
/// Switches on the PBR display and raises normal strength, reflections and relief to their
/// thresholds where they are below them. Then it notes anything else that hides the material,
/// and returns a banner text saying what it turned on and what it noticed.
/// </summary>
public class PbrViewCascade : MonoBehaviour
{
    [Header("References (scene - inject in Inspector)")]
    public PaintEngine paintEngine;
    public ClayPreviewController clayPreview;
    public PbrStudioEnvironment studioEnvironment;
    public SkyboxBackgroundController skyboxBackground;
    public SubmeshBaseMaterialController baseMaterial;
    public ModelOpacityController modelOpacity;
    public SubmeshVisibilityController submeshVisibility;
    public MeshGhoster meshGhoster;
    public LayerManager layerManager;

    [Header("Thresholds")]
    public float minimumReflections = 0.3f;
    public float minimumNormalStrength = 1f;
    public float minimumBumpStrength = 1f;

    private const string BumpReliefKey = "smp.bump.relief";

    public List<string> lastChanged = new List<string>();
    public List<string> lastNoticed = new List<string>();

    /// <summary>
    /// Run for the parts the apply targets, or for every part when null.
    /// Returns the banner text, which is empty when there is nothing to say.
    /// </summary>
    public string Run(IList<int> targetSubmeshes)
    {
        // Both lists are cleared at the start even when the engine is missing, so a caller reading
        // them after an early return never sees a previous run's report.
        lastChanged.Clear();
        lastNoticed.Clear();

        // Without an engine nothing is changed or noticed, and the banner is empty.
        if (paintEngine == null) return "";

        // Clay preview covers the material, so it is suspended before anything else.
        if (clayPreview != null && clayPreview.mode != ClayPreviewController.Mode.ForcedOff)
        {
            // Read before SuspendForPbr so the report reflects the state before suspension; a
            // preview that was already idle adds no banner line.
            bool wasActive = clayPreview.active;
            // A ForcedOn preview is still suspended, but it is reported as a note rather than a
            // change, since its pinned mode keeps it covering the material.
            bool forced = clayPreview.mode == ClayPreviewController.Mode.ForcedOn;
            clayPreview.SuspendForPbr();
            if (forced)
                lastNoticed.Add("Clay Preview is pinned on and is covering the material - set it to Auto or Off to see it");
            else if (wasActive)
                lastChanged.Add("Clay Preview off");
        }

        // The numbers below are meaningless without the PBR display.
        if (!paintEngine.useSmpPbrDisplay)
        {
            // Only a positive return counts as success; zero or a negative value turns into a note
            // instead of a change.
            bool applied = paintEngine.SetSmpPbrDisplay(true) > 0;
            if (applied) lastChanged.Add("PBR Display on");
            else lastNoticed.Add("JalnoNor could not switch on the PBR display, so the material's roughness and metalness will not show");
        }

        if (baseMaterial != null)
        {
            // The cache is invalidated before ReapplyAll so the base materials are rebuilt for the
            // PBR display that may just have been switched on.
            baseMaterial.InvalidateMaterialCache();
            baseMaterial.ReapplyAll();
        }

        // Normal carving.
        if (paintEngine.normalStrength < minimumNormalStrength)
        {
            paintEngine.SetNormalStrength(minimumNormalStrength);
            lastChanged.Add("Normal Strength to " + Fmt(minimumNormalStrength));
        }

        // Reflections. Metallic parts read as diffuse without this.
        if (paintEngine.envReflections < minimumReflections)
        {
            paintEngine.SetEnvReflections(minimumReflections);
            lastChanged.Add("Reflections to " + Fmt(minimumReflections));
        }

        // The relief amount.
        if (PlayerPrefs.GetFloat(BumpReliefKey, minimumBumpStrength) < minimumBumpStrength)
        {
            paintEngine.SetBumpStrength(minimumBumpStrength);
            lastChanged.Add("Relief to " + Fmt(minimumBumpStrength));
        }

        // Lighting changes composition, so recompose now.
        if (studioEnvironment != null) studioEnvironment.Evaluate();

        // Notice runs after every change so its notes describe the final state, and they follow
        // the "changed" part in the banner.
        Notice(targetSubmeshes);
        return Compose();
    }

    public string Run() => Run(null);

    private void Notice(IList<int> targets)
    {
        if (skyboxBackground != null && skyboxBackground.active)
            lastNoticed.Add("your own sky is lighting the model, so JalnoNor left it alone");

        // These hide model parts, which reads as lighting being missing.
        if (submeshVisibility != null && submeshVisibility.HasHidden)
            lastNoticed.Add("some parts are hidden");
        if (meshGhoster != null && meshGhoster.HasHidden)
            lastNoticed.Add("some geometry is ghosted");

        // Null targets means every part, but this check and the tangent check below only look at
        // explicit targets. At most one note is added, however many parts match.
        if (targets != null && modelOpacity != null)
        {
            for (int i = 0; i < targets.Count; i++)
            {
                if (modelOpacity.IsSubmeshTransparent(targets[i]))
                {
                    lastNoticed.Add("that part is set transparent");
                    break;
                }
            }
        }

        // Damaged tangents show as dark streaks under PBR display, so name the cause.
        if (targets != null && paintEngine != null)
        {
            for (int i = 0; i < targets.Count; i++)
            {
                int s = targets[i];
                // Indices outside the active managers are skipped silently, so a stale submesh
                // index adds no note and throws nothing.
                if (s < 0 || s >= paintEngine.activePaintManagers.Count) continue;
                var pm = paintEngine.activePaintManagers[s];
                if (pm == null) continue;
                var mesh = PaintEngine.GetPaintManagerMesh(pm);
                if (mesh == null) continue;
                // This scans the mesh on every run, so the cost grows with target count and mesh
                // size. The loop stops at the first damaged part.
                if (MeshTangentSanitizer.CountBadTangents(mesh) > 0)
                {
                    lastNoticed.Add("that part's tangents are damaged, which shows as black under PBR display and is a fault in the model, not in the material");
                    break;
                }
            }
        }
    }

    private string Compose()
    {
        var sb = new StringBuilder(160);
        if (lastChanged.Count > 0)
        {
            sb.Append("Turned on for you: ");
            sb.Append(Join(lastChanged));
            sb.Append(".");
        }
        if (lastNoticed.Count > 0)
        {
            // The space separates the "Note:" sentence from the change sentence only when both are
            // present. With two empty lists the result is "".
            if (sb.Length > 0) sb.Append(" ");
            sb.Append("Note: ");
            sb.Append(Join(lastNoticed));
            sb.Append(".");
        }
        return sb.ToString();
    }

    private static string Join(List<string> items)
    {
        if (items.Count == 0) return "";
        if (items.Count == 1) return items[0];
        var sb = new StringBuilder(120);
        for (int i = 0; i < items.Count; i++)
        {
            // The last pair is joined with " and ", the rest with ", ": three items give "a, b and
            // c", two give "a and b".
            if (i > 0) sb.Append(i == items.Count - 1 ? " and " : ", ");
            sb.Append(items[i]);
        }
        return sb.ToString();
    }

    /// <summary>
    /// Invariant culture with at most two decimals, so 0.3 shows as "0.3" and 1 as "1", whatever
    /// the locale.
    /// </summary>
    private static string Fmt(float v) => v.ToString("0.##", CultureInfo.InvariantCulture);
}
