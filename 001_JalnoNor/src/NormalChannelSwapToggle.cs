using UnityEngine;

/// <summary>
/// Exposes <see cref="PbrMapRepacker.SwapNormalRedBlue"/> in the Inspector so the two
/// normal-map settings can be compared on the SAME loaded model by flipping a bool.
///
/// Add it to any always-present GameObject and leave it on.
/// The toggle is applied on Awake and again whenever the field changes, so it does not matter
/// whether it is flipped before or after a model is imported.
/// </summary>
public class NormalChannelSwapToggle : MonoBehaviour
{
    public bool swapNormalRedBlue = true;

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
        if(swapNormalRedBlue == lastApplied)
        {
            return;
        }

        Apply();
    }

    public void Apply()
    {
        // A static shared with NormalProbeRunner; whichever writes last wins. Only imports made
        // after this are affected.
        PbrMapRepacker.SwapNormalRedBlue = swapNormalRedBlue;
        lastApplied = swapNormalRedBlue;

        if(logChanges)
        {
            Debug.Log("[NormalChannelSwapToggle] imported normal map red/blue swap is " +
                      (swapNormalRedBlue ? "ON" : "OFF") + " - re-import the model to see the difference.");
        }
    }

    /// <summary>Bind to a UI button or a keyboard handler to flip it without the Inspector.</summary>
    public void Toggle()
    {
        swapNormalRedBlue = !swapNormalRedBlue;
        Apply();
    }
}
