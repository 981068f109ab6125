using UnityEngine;
using XDPaint;

namespace JalnoNor.PBR
{
	/// <summary>
	/// Resolves the effective per-pixel grayscale map for a PBR channel:
	/// painted strokes (their own PaintManager) lerped by stroke coverage over
	/// the base scalar. Covered pixels take the paint; uncovered pixels keep
	/// the base.
	/// </summary>
	public class PbrChannelComposite : MonoBehaviour
	{
		public ChannelLayerManager channelLayerManager;
		public SubmeshBaseMaterialController baseMaterial;

		public bool IsWired()
		{
			return channelLayerManager != null;
		}

		/// <summary>Base material values for a member (defaults when unset).</summary>
		public BaseMaterialValues BaseFor(int positional)
		{
			// PeekValues is used instead of creating values, so reading a member does not allocate
			// stored values for it.
			BaseMaterialValues v = baseMaterial != null ? baseMaterial.PeekValues(positional) : null;
			return v != null ? v : new BaseMaterialValues();
		}

		/// <summary>Base scalar for a channel: metallic/rough/ao/height
		/// (0..1). For any other channel returns 0.</summary>
		public float BaseScalar(int positional, PaintChannel ch)
		{
			BaseMaterialValues v = BaseFor(positional);
			switch (ch)
			{
				case PaintChannel.Metallic: return Mathf.Clamp01(v.metallic);
				case PaintChannel.Rough:    return Mathf.Clamp01(v.rough);
				case PaintChannel.AO:       return Mathf.Clamp01(v.ao);
				case PaintChannel.Height:   return Mathf.Clamp01(v.height);
				default:                    return 0f;
			}
		}

		/// <summary>Neutral value of a channel: Rough and Height 0.5, AO 1,
		/// everything else 0.</summary>
		public static float Neutral(PaintChannel ch)
		{
			switch (ch)
			{
				case PaintChannel.Rough:  return 0.5f;
				case PaintChannel.AO:     return 1f;
				case PaintChannel.Height: return 0.5f;
				default:                  return 0f;
			}
		}

		/// <summary>True when this member's channel has painted strokes.</summary>
		public bool HasStack(int positional, PaintChannel ch)
		{
			// A missing layer manager means no channel has strokes.
			return channelLayerManager != null && channelLayerManager.HasStack(positional, ch);
		}

		/// <summary>True when this member's stored base value for the channel
		/// differs from the default base value. Normal never has a base override.</summary>
		public bool HasBaseOverride(int positional, PaintChannel ch)
		{
			// Normal and None have no scalar base, so they can never count as overridden.
			if (ch == PaintChannel.Normal || ch == PaintChannel.None) return false;
			// Peek only (no create-on-read): a member without stored values
			// has no override.
			BaseMaterialValues cur = baseMaterial != null ? baseMaterial.PeekValues(positional) : null;
			if (cur == null) return false;
			// A fresh BaseMaterialValues serves as the default for comparison, so an override
			// means differing from the constructor defaults, not from Neutral.
			BaseMaterialValues neutral = new BaseMaterialValues();
			switch (ch)
			{
				case PaintChannel.Metallic: return !Mathf.Approximately(cur.metallic, neutral.metallic);
				case PaintChannel.Rough:    return !Mathf.Approximately(cur.rough, neutral.rough);
				case PaintChannel.AO:       return !Mathf.Approximately(cur.ao, neutral.ao);
				case PaintChannel.Height:   return !Mathf.Approximately(cur.height, neutral.height);
				default:                    return false;
			}
		}

		/// <summary>Any active layer for the channel: painted strokes OR a
		/// base value override.</summary>
		public bool HasPainted(int positional, PaintChannel ch)
		{
			return HasStack(positional, ch) || HasBaseOverride(positional, ch);
		}

		/// <summary>Effective grayscale/normal map: composite of the channel's
		/// paint over the base, a solid base map when only the base value is
		/// overridden, or null when neither applies.</summary>
		public Texture2D Composite(int positional, PaintChannel ch, int width, int height)
		{
			if (ch == PaintChannel.None) return null;
			// Sizes are raised to at least 1 so SolidGray and Resample never build empty textures.
			width = Mathf.Max(1, width);
			height = Mathf.Max(1, height);
			if (!HasStack(positional, ch))
			{
				if (!HasBaseOverride(positional, ch)) return null;
				// With no strokes, only an overridden base yields a map; without either, null
				// means nothing to apply.
				return PBRMapGen.SolidGray(width, height, BaseScalar(positional, ch));
			}
			XDPaint.PaintManager mgr = channelLayerManager.ManagerFor(positional, ch);
			// An uninitialised manager has no result to read, so it is treated the same as having
			// no paint.
			if (mgr == null || !mgr.Initialized) return null;
			Texture2D raw = mgr.GetResultTexture(true);
			if (raw == null) return null;

			Texture2D resolved;
			if (ch == PaintChannel.Normal)
			{
				resolved = ResolveNormal(raw);
			}
			else
			{
				// Strokes blend over the member's own base value, so uncovered pixels match the
				// solid map the no-stroke path would return.
				resolved = ResolveScalar(raw, BaseScalar(positional, ch));
			}
			// GetResultTexture(true) returns a texture owned here; it is destroyed once its pixels
			// have been copied.
			Object.Destroy(raw);

			if (resolved.width != width || resolved.height != height)
			{
				Texture2D rs = Resample(resolved, width, height);
				// The intermediate texture is destroyed after resampling so only the returned
				// texture is left for the caller to free.
				Object.Destroy(resolved);
				resolved = rs;
			}
			resolved.name = "PBR_" + ch.ToString();
			return resolved;
		}

		// ------------------------------------------------------------ scalar
		/// <summary>Grayscale overlay (R = stroke value) over a base:
		/// out.rgb = lerp(baseValue*255, paint.r, paint.a) per channel, alpha
		/// forced opaque. Unpainted pixels (A=0) return the base everywhere.</summary>
		private static Texture2D ResolveScalar(Texture2D raw, float baseValue)
		{
			Color32[] px = raw.GetPixels32();
			// The base is scaled to byte range so the lerp runs in the same units as paint.r.
			float baseV = Mathf.Clamp01(baseValue) * 255f;
			for (int i = 0; i < px.Length; i++)
			{
				float cov = px[i].a / 255f;
				// cov 0 keeps the base and cov 1 takes the stroke red; base 0.5 (127.5) with red
				// 255 at alpha 128 gives about 191.
				byte v = (byte)Mathf.RoundToInt(Mathf.Lerp(baseV, px[i].r, cov));
				px[i] = new Color32(v, v, v, 255);
			}
			// The linear flag stops sRGB conversion of data values on sampling.
			Texture2D o = new Texture2D(raw.width, raw.height, TextureFormat.RGBA32, false, true);
			o.SetPixels32(px);
			o.Apply(false);
			return o;
		}

		// ------------------------------------------------------------ normal
		/// <summary>Normal overlay over a flat +Z base normal:
		/// out = normalize(lerp(+Z, decoded paint, coverage)).</summary>
		private static Texture2D ResolveNormal(Texture2D raw)
		{
			Color32[] px = raw.GetPixels32();
			for (int i = 0; i < px.Length; i++)
			{
				float cov = px[i].a / 255f;
				Vector3 paint = new Vector3(px[i].r / 255f * 2f - 1f,
					px[i].g / 255f * 2f - 1f,
					px[i].b / 255f * 2f - 1f);
				// At partial coverage the lerp gives a vector shorter than unit length, so it is
				// normalized again below.
				Vector3 n = Vector3.Lerp(new Vector3(0f, 0f, 1f), paint, cov);
				// A painted vector that cancels +Z, such as (0,0,-1) at cov 1, gives near zero
				// length; it falls back to flat so Normalize has a direction.
				if (n.sqrMagnitude < 1e-8f) n = new Vector3(0f, 0f, 1f);
				n.Normalize();
				px[i] = new Color32(Enc(n.x), Enc(n.y), Enc(n.z), 255);
			}
			Texture2D o = new Texture2D(raw.width, raw.height, TextureFormat.RGBA32, false, true);
			o.SetPixels32(px);
			o.Apply(false);
			return o;
		}

		private static byte Enc(float v)
		{
			// Unlike PBRMapGen.Enc, the clamp is applied before scaling, which gives the same
			// 0..255 range.
			return (byte)Mathf.RoundToInt(Mathf.Clamp01(v * 0.5f + 0.5f) * 255f);
		}

		private static Texture2D Resample(Texture2D src, int w, int h)
		{
			Color32[] sp = src.GetPixels32();
			Color32[] dp = new Color32[w * h];
			for (int y = 0; y < h; y++)
			{
				// Nearest-neighbour indexing in integer math: for a source of 512 resized to 256,
				// output y 10 reads row 20. The clamp guards the last row.
				int sy = Mathf.Clamp(y * src.height / h, 0, src.height - 1);
				for (int x = 0; x < w; x++)
				{
					int sx = Mathf.Clamp(x * src.width / w, 0, src.width - 1);
					dp[y * w + x] = sp[sy * src.width + sx];
				}
			}
			Texture2D o = new Texture2D(w, h, TextureFormat.RGBA32, false, true);
			o.SetPixels32(dp);
			o.Apply(false);
			return o;
		}
	}
}
