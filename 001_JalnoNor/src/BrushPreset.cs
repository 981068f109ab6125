using UnityEngine;

/// <summary>
/// A named bundle of pencil settings that can be swapped in with one click:
/// the <b>brush shape</b> (hardness + falloff gamma) and the <b>paint behavior</b>
/// (engine, opacity, flow, dab spacing, pressure response).
/// </summary>
public class BrushPreset : MonoBehaviour
{
    // -- brush engine (what a dab *does*) ------------------------------

    // Which kernel this preset runs, stored as an int.
    public const int EnginePaint = 0;
    public const int EngineErase = 1;
    public const int EngineBlur = 2;
    public const int EngineSmudge = 3;
    public const int EngineWet = 4;

    /// <summary>
    /// Set to one of the Engine constants; every preset built here uses EnginePaint.
    /// </summary>
    public int engine;

    // When enabled, harder pen pressure also darkens each dab. minOpacityFactor
    // is the weakest opacity multiplier reached at the lightest pressure.
    public bool opacityByPressure;
    /// <summary>
    /// The factor is on a 0..1 scale; the built-in Feather uses 0.15.
    /// </summary>
    public float minOpacityFactor;

    // -- brush tip shape + dynamics (what a dab *looks like*) ---------

    public string presetName = "Preset";

    // 0..1 hardness: 1 = crisp edge, toward 0 = feathered edge.
    public float hardness = 0.9f;

    // Exponent applied to the falloff coverage: 1 = linear falloff, >1
    // concentrates weight at the center.
    public float falloffGamma = 1f;

    // Stroke opacity/flow are per-brush too.
    public float opacity = 1f;
    public float flow = 1f;

    // How often, as a fraction of the brush DIAMETER (so it scales with the brush),
    // a dab lands along a stroke. Small = overlapping continuous stroke; larger =
    // separated, chunkier dabs.
    public float spacingFraction = 0.35f;

    public bool sizeByPressure = true;
    /// <summary>
    /// -1 is given for every preset built in this code.
    /// </summary>
    public float minSizeFactor = -1;
}
