using UnityEngine;

/// <summary>
/// Makes the PBR display the DEFAULT presentation for a model - but only
/// once that model has something for it to show.
///
/// A model counts as having something to show when one of its submeshes has
/// a source texture, or when any submesh holds a PBR channel stack. Until
/// then the display stays classic and the decision stays open, so a later
/// layer change can still turn it on.
///
/// The decision is made once per model. Once it is made - by this component,
/// or by anything else switching the display - it is not revisited until a
/// new model arrives. It never turns the display off.
/// </summary>
public class PbrDisplayDefault : MonoBehaviour
{
    // ------------------------------------------------------------------
    // WIRING
    // ------------------------------------------------------------------
    public AppManager appManager;
    public PaintEngine paintEngine;
    public PbrViewCascade cascade;
    public LayerManager layerManager;
    public ChannelLayerManager channelLayers;
    public JalnoNor.PBR.SubmeshBaseMaterialController baseMaterial;

    /// <summary>
    /// The master switch. On by default; switching it off leaves every
    /// model's display as it is.
    /// </summary>
    public bool enableByDefault = true;

    /// <summary>
    /// Set once this model's display has been decided, so the check is not
    /// re-evaluated on every layer change - the artist flipping the checkbox
    /// afterwards must win and stay won.
    /// </summary>
    public bool decidedForThisModel;

    /// <summary>A note about the last decision, for the debug readout.</summary>
    public string lastNote = "";

    bool subscribed;
    GameObject lastSeenModel;
    bool repairedThisModel;

    // ------------------------------------------------------------------
    // EVENTS
    // ------------------------------------------------------------------
    public void Initialize()
    {
        // Guarded so a repeated Initialize does not subscribe each handler twice.
        if (subscribed) return;
        subscribed = true;

        if (paintEngine != null)
        {
            paintEngine.OnPaintReady += HandlePaintReady;
            paintEngine.OnPaintCleared += HandleModelGone;
            paintEngine.OnSmpPbrDisplayChanged += HandleDisplayChanged;
        }

        if (layerManager != null)
            layerManager.OnLayersChanged += HandleLayersChanged;
    }

    void OnDestroy()
    {
        if (paintEngine != null)
        {
            paintEngine.OnPaintReady -= HandlePaintReady;
            paintEngine.OnPaintCleared -= HandleModelGone;
            paintEngine.OnSmpPbrDisplayChanged -= HandleDisplayChanged;
        }

        if (layerManager != null)
            layerManager.OnLayersChanged -= HandleLayersChanged;
    }

    void HandlePaintReady()
    {
        // A fresh model: the earlier model's decision must not leak into
        // this one, and its note with it.
        GameObject model = CurrentModel();
        // A reload of the same model object keeps its decision; only a different object resets it.
        if (model != lastSeenModel)
        {
            lastSeenModel = model;
            decidedForThisModel = false;
            lastNote = "";
            repairedThisModel = false;
        }

        // Repair ONCE per model, not on every paint-ready event.
        if (!repairedThisModel)
        {
            repairedThisModel = true;
            RepairTangents();
        }

        // Decide NEXT FRAME, once, however many events arrive in between.
        if (!decidePending && isActiveAndEnabled)
        {
            decidePending = true;
            StartCoroutine(DecideNextFrame());
        }
    }

    bool decidePending;

    System.Collections.IEnumerator DecideNextFrame()
    {
        yield return null;
        // Cleared before Evaluate so an event raised during it can schedule a new pass.
        decidePending = false;
        Evaluate();
    }

    void HandleModelGone()
    {
        lastSeenModel = null;
        decidedForThisModel = false;
        repairedThisModel = false;
        lastNote = "";
    }

    GameObject CurrentModel()
    {
        if (appManager == null || appManager.modelImporter == null) return null;
        return appManager.modelImporter.currentModel;
    }

    void HandleDisplayChanged()
    {
        // Whatever switched the display, that is now the decision for this
        // model, and it must not be re-decided on the next layer change.
        decidedForThisModel = true;
    }

    void HandleLayersChanged()
    {
        // A channel stack appearing may be what makes the model's PBR
        // display worth turning on. While a new model's decision is pending
        // it is left to that decision, next frame.
        if (decidePending) return;
        Evaluate();
    }

    // ------------------------------------------------------------------
    // EVALUATION
    // ------------------------------------------------------------------
    public void Evaluate()
    {
        if (!enableByDefault) return;
        if (decidedForThisModel) return;
        if (cascade == null || paintEngine == null) return;

        // Nothing is decided while there is no model to decide for.
        if (!HasModel()) return;

        // The display is already on: that is the decision.
        if (paintEngine.useSmpPbrDisplay) { decidedForThisModel = true; return; }

        // Nothing to show yet: stay classic and undecided.
        if (!HasSomethingToShow()) return;

        // Set before Run, so a display-changed or layer-changed event raised from inside the
        // cascade sees the model as decided.
        decidedForThisModel = true;
        lastNote = cascade.Run();

        if (baseMaterial != null)
            baseMaterial.RaiseChanged();
    }

    /// <summary>
    /// Whether a model is loaded and the app is viewing or painting it.
    /// </summary>
    bool HasModel()
    {
        return appManager != null
            && appManager.modelImporter != null
            && appManager.modelImporter.currentModel != null
            && (appManager.currentState == AppManager.AppState.Viewing
                || appManager.currentState == AppManager.AppState.Painting);
    }

    // ------------------------------------------------------------------
    // SIGNALS
    // ------------------------------------------------------------------
    bool HasSomethingToShow()
    {
        System.Collections.Generic.List<XDPaint.PaintManager> paintManagers =
            paintEngine.activePaintManagers;

        if (paintManagers == null || paintManagers.Count == 0) return false;

        for (int i = 0; i < paintManagers.Count; i++)
        {
            XDPaint.PaintManager p = paintManagers[i];
            if (p == null) continue;

            // A submesh with its own source texture has something to light.
            if (!paintEngine.HasNoSourceTexture(p)) return true;
        }

        // Paint that lives only in PBR channel stacks counts as well.
        return HasPaintedPbrChannels(paintManagers.Count);
    }

    /// <summary>
    /// Whether any submesh holds a stack for any of the PBR channels.
    /// </summary>
    bool HasPaintedPbrChannels(int submeshCount)
    {
        if (channelLayers == null) return false;

        for (int s = 0; s < submeshCount; s++)
        {
            for (int c = 0; c < PbrChannels.Length; c++)
            {
                // Albedo is not in PbrChannels, so colour paint alone does not make the model
                // count.
                if (channelLayers.HasStack(s, PbrChannels[c])) return true;
            }
        }
        return false;
    }

    static readonly JalnoNor.PBR.PaintChannel[] PbrChannels =
    {
        JalnoNor.PBR.PaintChannel.Normal,
        JalnoNor.PBR.PaintChannel.Metallic,
        JalnoNor.PBR.PaintChannel.Rough,
        JalnoNor.PBR.PaintChannel.AO,
        JalnoNor.PBR.PaintChannel.Height
    };

    void RepairTangents()
    {
        if (appManager == null || appManager.modelImporter == null) return;
        GameObject go = appManager.modelImporter.currentModel;
        if (go == null) return;

        int n = ImportedMeshTangentRepair.RepairModel(go);
        if (n > 0)
            Debug.Log("[PbrDisplayDefault] Repaired " + n +
                      " damaged vertex tangents on the imported model. They would have " +
                      "shaded wrongly under the PBR display and correctly with it off.");
    }
}
