/*
 * Reads one pixel of a render texture at a UV coordinate and returns its colour divided by alpha,
 * with alpha forced to 1. The pixel is copied into a reused 1x1 float texture. The method fails on
 * a null texture, a UV outside 0..1, or alpha at or below the threshold. Two counters record how
 * many pixels were read and how many passed.
 */
using UnityEngine;

public class StreakColorProbe : MonoBehaviour {

	public float minAlpha = 0.02f;
	public Texture2D probeTexture;
	public int reads;
	public int hits;

	public bool TryReadLayerPixel(RenderTexture rt, Vector2 uv, out Color color) {
		color = Color.clear;
		if (rt == null) {
			return false;
		}

		if (uv.x < 0f || uv.x > 1f || uv.y < 0f || uv.y > 1f) {
			return false;
		}

		// UV 1.0 would give index width (256 on a 256-wide target), so the clamp pulls it back to
		// 255.
		int px = Mathf.Clamp(Mathf.FloorToInt(uv.x * rt.width), 0, rt.width - 1);
		int py = Mathf.Clamp(Mathf.FloorToInt(uv.y * rt.height), 0, rt.height - 1);
		if (probeTexture == null) {
			probeTexture = new Texture2D(1, 1, TextureFormat.RGBAFloat, false, true);
			probeTexture.hideFlags = HideFlags.HideAndDontSave;
		}

		// ReadPixels reads from the active render texture, so the previous one is restored
		// afterwards.
		RenderTexture previous = RenderTexture.active;
		RenderTexture.active = rt;
		probeTexture.ReadPixels(new Rect(px, py, 1f, 1f), 0, 0, false);
		probeTexture.Apply(false);
		RenderTexture.active = previous;
		reads++;

		Color rgba = probeTexture.GetPixel(0, 0);
		// The floor of 0.0001 keeps the division below finite even when minAlpha is zero or
		// negative.
		if (rgba.a <= Mathf.Max(0.0001f, minAlpha)) {
			return false;
		}

		float invAlpha = 1f / rgba.a;
		color = new Color(
			Mathf.Clamp01(rgba.r * invAlpha),
			Mathf.Clamp01(rgba.g * invAlpha),
			Mathf.Clamp01(rgba.b * invAlpha),
			1f);
		hits++;
		return true;
	}

	public void ResetCounters() {
		reads = 0;
		hits = 0;
	}

	void OnDestroy() {
		if (probeTexture != null) {
			Destroy(probeTexture);
		}
		probeTexture = null;
	}
}
