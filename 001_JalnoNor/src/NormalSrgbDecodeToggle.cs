using UnityEngine;

/// <summary>
/// Exposes <see cref="PbrMapRepacker.DecodeNormalAsSrgb"/> for runtime A/B comparison.
///
/// Add it to any always-present GameObject and leave it on.
/// The toggle is applied on Awake and again whenever the field changes, so it does not matter
/// whether it is flipped before or after a model is imported.
/// </summary>
public class NormalSrgbDecodeToggle : MonoBehaviour
{
    public bool decodeNormalAsSrgb = true;

    public bool logChanges = true;

    /// <summary>
    /// Starts false, but Awake applies unconditionally, so the default true is still written.
    /// </summary>
    private bool lastApplied;

    private void Awake()
    {
        Apply();
    }

    private void Update()
    {
        // Polled every frame so Inspector edits take effect without any other hook.
        if(decodeNormalAsSrgb == lastApplied)
        {
            return;
        }

        Apply();
    }

    public void Apply()
    {
        // A static shared with NormalProbeRunner; whichever writes last wins. Only imports made
        // after this are affected.
        PbrMapRepacker.DecodeNormalAsSrgb = decodeNormalAsSrgb;
        lastApplied = decodeNormalAsSrgb;

        if(logChanges)
        {
            Debug.Log("[NormalSrgbDecodeToggle] imported normal map sRGB undo is " +
                      (decodeNormalAsSrgb ? "ON (correct)" : "OFF (the 08-23 mistake: tilted, over-strong normal)") +
                      " - re-import the model to see the difference.");
        }
    }

    /// <summary>Bind to a UI button or a keyboard handler to flip it without the Inspector.</summary>
    public void Toggle()
    {
        decodeNormalAsSrgb = !decodeNormalAsSrgb;
        Apply();
    }
}
