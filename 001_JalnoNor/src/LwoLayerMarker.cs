using UnityEngine;

/// <summary>
/// LwoLayerMarker: names a LightWave layer's GameObject and carries its hidden flag.
/// </summary>
public class LwoLayerMarker : MonoBehaviour {
	public int layerNumber;
	public string layerName = "";
	/// <summary>
	/// Set from the layer's hidden flag at import; startHiddenApplied becomes true once the hide
	/// has been applied.
	/// </summary>
	public bool lightwaveHidden;
	public bool startHiddenApplied;
}
