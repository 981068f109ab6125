using UnityEngine;

namespace JalnoNor.PBR
{
	/// <summary>
	/// Procedural PBR map generation from an albedo texture.
	///   * Normal    = Sobel of luminance (tangent-space, OpenGL +Y up).
	///   * Roughness = luminance offset around a base roughness, scaled by detail.
	///   * AO        = solid white on the fast path, computed from height on the
	///                 quality path.
	/// The source texture is only read, never modified. Output textures are RGBA32.
	/// </summary>
	public static class PBRMapGen
	{
		/// <summary>When true, generation runs through the JalnoNor.PBR.Photo
		/// core instead of the fast Sobel/luminance path.</summary>
		public static bool useQualityPath = false;

		// ------------------------------------------------------------ normal
		/// <summary>Tangent-space normal map from a Sobel of the albedo's luminance.
		/// flipGreen flips the Y channel for DirectX-convention engines.</summary>
		public static Texture2D NormalFromAlbedo(Texture2D src, float strength, bool flipGreen)
		{
			// A null source yields null on both paths, so callers must handle a missing albedo.
			if (src == null) return null;
			if (useQualityPath) return QualityNormal(src, strength, flipGreen);
			int w = src.width, h = src.height;
			// GetPixels32 needs a readable texture; pixels come back row by row from the bottom,
			// so index y*w+x matches the loop below.
			Color32[] pix = src.GetPixels32();
			float[] lum = new float[w * h];
			for (int i = 0; i < pix.Length; i++) lum[i] = Luminance(pix[i]);

			Color32[] outp = new Color32[w * h];
			for (int y = 0; y < h; y++)
			{
				for (int x = 0; x < w; x++)
				{
					// 3x3 neighbourhood
					float tl = H(lum, w, h, x - 1, y + 1);
					float t  = H(lum, w, h, x,     y + 1);
					float tr = H(lum, w, h, x + 1, y + 1);
					float l  = H(lum, w, h, x - 1, y);
					float r  = H(lum, w, h, x + 1, y);
					float bl = H(lum, w, h, x - 1, y - 1);
					float b  = H(lum, w, h, x,     y - 1);
					float br = H(lum, w, h, x + 1, y - 1);

					// Sobel weights 1-2-1: gx is right column minus left column, gy is top row
					// minus bottom row. A flat area gives 0 and 0.
					float gx = (tr + 2f * r + br) - (tl + 2f * l + bl);
					float gy = (tl + 2f * t + tr) - (bl + 2f * b + br);

					// Negating the slope tilts the normal away from rising luminance; with
					// strength 0 every pixel is (0,0,1), encoded as (128,128,255).
					Vector3 n = new Vector3(-gx * strength, -gy * strength, 1f).normalized;
					// Flipping only the stored green keeps n itself unit length, so blue is the
					// same either way.
					float gOut = flipGreen ? -n.y : n.y;

					byte rr = Enc(n.x);
					byte rg = Enc(gOut);
					byte rb = Enc(n.z);
					outp[y * w + x] = new Color32(rr, rg, rb, 255);
				}
			}
			Texture2D tex = new Texture2D(w, h, TextureFormat.RGBA32, false, true) { name = "PBR_Normal" };
			tex.SetPixels32(outp);
			tex.Apply(false);
			return tex;
		}

		// --------------------------------------------------------- roughness
		/// <summary>Roughness map: base roughness +/- luminance offset scaled by detail.
		/// Dark pixels read rougher, bright pixels smoother. asSmoothness gives a smoothness
		/// map (1 - roughness) instead, with baseValue then taken as the base smoothness.</summary>
		public static Texture2D RoughnessFromAlbedo(Texture2D src, float baseValue, float detail, bool asSmoothness)
		{
			if (src == null) return null;
			if (useQualityPath) return QualityRoughness(src, baseValue, detail, asSmoothness);
			int w = src.width, h = src.height;
			Color32[] pix = src.GetPixels32();
			Color32[] outp = new Color32[w * h];
			for (int i = 0; i < pix.Length; i++)
			{
				float lum  = Luminance(pix[i]);
				// Luminance 0.5 leaves the base unchanged; with base 0.5 and detail 0.4, black
				// gives 0.7 and white gives 0.3.
				float rough = (asSmoothness ? 1f - baseValue : baseValue) + (0.5f - lum) * detail;
				// Clamping before encoding keeps large detail values from wrapping past 0 or 255.
				float v = Mathf.Clamp01(rough);
				byte g = Enc01(asSmoothness ? 1f - v : v);
				outp[i] = new Color32(g, g, g, 255);
			}
			Texture2D tex = new Texture2D(w, h, TextureFormat.RGBA32, false)
				{ name = asSmoothness ? "PBR_Smoothness" : "PBR_Roughness" };
			tex.SetPixels32(outp);
			tex.Apply(false);
			return tex;
		}

		// ------------------------------------------------------ flat helper
		public static Texture2D SolidGray(int w, int h, float value)
		{
			byte g = Enc01(value);
			// Zero or negative sizes are raised to 1, so the result is always at least a 1x1
			// texture.
			Color32[] pix = new Color32[Mathf.Max(1, w) * Mathf.Max(1, h)];
			for (int i = 0; i < pix.Length; i++) pix[i] = new Color32(g, g, g, 255);
			Texture2D tex = new Texture2D(Mathf.Max(1, w), Mathf.Max(1, h), TextureFormat.RGBA32, false) { name = "PBR_Solid" };
			tex.SetPixels32(pix);
			tex.Apply(false);
			return tex;
		}

		// ------------------------------------------------------------- AO
		/// <summary>Ambient-occlusion map. In quality mode this is computed from a
		/// generated height map; otherwise it returns solid white.
		/// Returned as a 0..1 grey texture (white = fully open).</summary>
		public static Texture2D AOFromAlbedo(Texture2D src, float strength)
		{
			if (src == null) return null;
			// The fast path has no occlusion data and returns white, the fully open value, at the
			// source size.
			if (!useQualityPath) return SolidGray(src.width, src.height, 1f);
			var img  = PhotoTextureBridge.FromTexture(src);
			var hpar = QualityHeightParams();
			var h = JalnoNor.PBR.Photo.PhotoHeight.GenerateHeight(img, hpar, null, null);
			var opt = new JalnoNor.PBR.Photo.PhotoAOParams();
			opt.strength = strength;
			return PhotoTextureBridge.GrayToTexture(
				JalnoNor.PBR.Photo.PhotoAO.GenerateAO(h, opt), "PBR_AO", true);
		}

		// ----------------------------------------------- photo-core helpers
		private static JalnoNor.PBR.Photo.PhotoHeightParams QualityHeightParams()
		{
			// "integrate" detail mode, no macro contribution, no edge fade.
			return new JalnoNor.PBR.Photo.PhotoHeightParams { detailMode = "integrate", macroAmount = 0f, edgeFade = 0 };
		}

		private static Texture2D QualityNormal(Texture2D src, float strength, bool flipGreen)
		{
			var img  = PhotoTextureBridge.FromTexture(src);
			var h = JalnoNor.PBR.Photo.PhotoHeight.GenerateHeight(img, QualityHeightParams(), null, null);
			var opt = new JalnoNor.PBR.Photo.PhotoNormalParams();
			opt.strength = strength;
			opt.flipY = flipGreen;
			return PhotoTextureBridge.ToTexture(
				JalnoNor.PBR.Photo.PhotoNormal.GenerateNormal(h, opt), "PBR_Normal", true);
		}

		private static Texture2D QualityRoughness(Texture2D src, float baseValue, float detail, bool asSmoothness)
		{
			var img = PhotoTextureBridge.FromTexture(src);
			var ropt = new JalnoNor.PBR.Photo.PhotoRoughnessParams();
			// Smoothness is stored as 1 - roughness, so the base is inverted here before the photo
			// core inverts the output back.
			ropt.baseValue = Mathf.Clamp01(asSmoothness ? 1f - baseValue : baseValue);
			ropt.detailAmount = detail;
			ropt.invert = asSmoothness;
			return PhotoTextureBridge.GrayToTexture(
				JalnoNor.PBR.Photo.PhotoRoughness.GenerateRoughness(img, ropt),
				asSmoothness ? "PBR_Smoothness" : "PBR_Roughness", true);
		}

		// -------------------------------------------------------------- utils
		private static float Luminance(Color32 c)
		{
			// Rec. 601 luma weights; the result is in 0..1 because the weights add up to 1.
			return (0.299f * c.r + 0.587f * c.g + 0.114f * c.b) / 255f;
		}

		private static float H(float[] a, int w, int h, int x, int y)
		{
			if (x < 0) x = 0; else if (x >= w) x = w - 1;
			if (y < 0) y = 0; else if (y >= h) y = h - 1;
			return a[y * w + x];
		}

		private static byte Enc(float v)
		{
			// Maps -1..1 to 0..255 with rounding; 0 becomes 128. The clamp covers inputs slightly
			// outside the range.
			return (byte)Mathf.Clamp(Mathf.RoundToInt((v * 0.5f + 0.5f) * 255f), 0, 255);
		}
		private static byte Enc01(float v)
		{
			return (byte)Mathf.Clamp(Mathf.RoundToInt(Mathf.Clamp01(v) * 255f), 0, 255);
		}
	}
}
