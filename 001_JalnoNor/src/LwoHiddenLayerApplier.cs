/*
 * Hides the submeshes whose painted object sits under a LwoLayerMarker flagged lightwaveHidden.
 * Initialize must be called to hook OnPaintReady, and OnDestroy unhooks it.
 */
using System.Collections.Generic;
using UnityEngine;
using XDPaint;

/// <summary>
/// LwoHiddenLayerApplier: starts every hidden LightWave layer hidden. The hide is applied
/// from the paint engine's paint-ready event, once per layer marker.
/// </summary>
public class LwoHiddenLayerApplier : MonoBehaviour {
	public PaintEngine paintEngine;
	public SubmeshVisibilityController submeshVisibility;

	public void Initialize() {
		if (paintEngine != null) {
			paintEngine.OnPaintReady += ApplyHiddenLayers;
		}
	}

	private void OnDestroy() {
		if (paintEngine != null) {
			paintEngine.OnPaintReady -= ApplyHiddenLayers;
		}
	}

	public void ApplyHiddenLayers() {
		if (paintEngine == null || submeshVisibility == null) {
			return;
		}

		var applied = new List<LwoLayerMarker>();
		int count = paintEngine.GetSubmeshCount();
		for (int i = 0; i < count; i++) {
			PaintManager manager = paintEngine.GetPaintManagerByIndex(i);
			if (manager == null || manager.ObjectForPainting == null) {
				continue;
			}

			var marker = manager.ObjectForPainting.GetComponentInParent<LwoLayerMarker>();
			// Markers already applied are skipped, so repeated paint-ready events hide each layer
			// only the first time.
			if (marker == null || !marker.lightwaveHidden || marker.startHiddenApplied) {
				continue;
			}

			submeshVisibility.SetHidden(i, true);
			if (!applied.Contains(marker)) {
				applied.Add(marker);
			}
		}

		// Flags are set after the loop so every submesh of one marker is hidden in this pass;
		// setting them inside would skip that marker's later submeshes.
		for (int i = 0; i < applied.Count; i++) {
			applied[i].startHiddenApplied = true;
		}
	}
}
