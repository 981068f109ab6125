/*
 * Models skin color in Oklch terms. SkinBase turns depth of tone and undertone into a lightness,
 * chroma and hue triple, and two generators use it. One generator lights a single tone across four
 * bands from highlight to deep shadow; the other sweeps depth of tone over its full range at a
 * fixed undertone.
 */
using System.Collections.Generic;
using UnityEngine;

public static class PaletteGenSkin
{
	// melanin 0..1 (light to deep), undertone 0 cool .. 1 warm.
	public static Vector3 SkinBase(float melanin, float undertone)
	{
		// Returns lightness, chroma and hue packed into x, y and z. Lightness falls from 0.88 to
		// 0.28, the middle chroma term adds up to 0.02 at melanin 0.5, and hue runs from 25 to 73.
		// For example, melanin 0.45 and undertone 0.5 give about (0.61, 0.086, 48.6).
		float lightness = 0.88f - melanin * 0.6f;
		float chroma = 0.045f + melanin * 0.05f + (1f - Mathf.Abs(melanin - 0.5f) * 2f) * 0.02f;
		float hue = 25f + undertone * 40f + melanin * 8f;
		return new Vector3(lightness, chroma, hue);
	}

	public static void Register(List<PaletteGenerator> items)
	{
		PaletteGenerator light = new PaletteGenerator("skinlight", "Skin under light", "Skin and light",
			"Choose a skin tone anywhere in the human range, then see the shades it takes on a lit muscle. Shadows go redder "
			+ "from subsurface scatter; highlights lean toward the light color, not white. Best viewed with the Ewww swatch layout, if you can stand it.")
			.Param("melanin", "Depth of tone", 0f, 1f, 0.01f, 0.45f)
			.Param("undertone", "Cool to warm", 0f, 1f, 0.01f, 0.5f)
			.Param("lightWarmth", "Light: cool to warm", 0f, 1f, 0.01f, 0.5f)
			.Param("count", "Shades", 4f, 10f, 1f, 7f);
		light.generate = (p, random) =>
		{
			Vector3 baseColor = SkinBase(p["melanin"], p["undertone"]);
			float lightness = baseColor.x, chroma = baseColor.y, hue = baseColor.z;
			// lightWarmth 0 gives 240 and 1 gives 420. MixHue pulls highlight hues part of the way
			// toward this value.
			float lightHue = 240f + p["lightWarmth"] * 180f;
			int count = (int)p["count"];
			List<Color> colors = new List<Color>();
			for (int i = 0; i < count; i++)
			{
				// The count slider's minimum is 4, so the divisor is never zero. Index 0 is the
				// highlight and the last index is the deepest shadow.
				float n = 1f - i / (count - 1f); // 0 deep shadow .. 1 highlight
				float outL, outC, outH;
				// With 7 shades, n runs 1, 0.83, 0.67, 0.5, 0.33, 0.17, 0. That gives one
				// highlight, three midtones, two terminator shades and one shadow.
				if (n > 0.85f)
				{
					float t = (n - 0.85f) / 0.15f;
					// Capped at 0.97 so highlights on light tones stop short of full lightness.
					outL = Mathf.Min(0.97f, lightness + 0.10f + t * 0.10f);
					outC = chroma * (0.7f - t * 0.45f);
					outH = PaletteColorMath.MixHue(hue, lightHue, t * 0.5f);
				}
				else if (n > 0.45f)
				{
					float t = (n - 0.45f) / 0.4f;
					outL = lightness - 0.02f + t * 0.06f;
					outC = chroma * (1f + (1f - t) * 0.15f);
					outH = PaletteColorMath.MixHue(hue, lightHue, t * 0.12f);
				}
				else if (n > 0.15f)
				{
					// terminator band: the red subsurface-scatter lobe
					float t = (n - 0.15f) / 0.3f;
					outL = lightness - 0.26f + t * 0.22f;
					outC = chroma * (1.35f - t * 0.2f);
					outH = hue - 12f + t * 8f;
				}
				else
				{
					float t = n / 0.15f;
					// The floor of 0.12 holds the deepest shade of dark tones at or above that
					// lightness.
					outL = Mathf.Max(0.12f, lightness - 0.36f + t * 0.1f);
					outC = chroma * (1.1f - (1f - t) * 0.4f);
					outH = hue - 14f - (1f - t) * 6f;
				}
				colors.Add(PaletteColorMath.Oklch(outL, outC, outH));
			}
			return colors;
		};
		items.Add(light);

		PaletteGenerator range = new PaletteGenerator("skinrange", "Skin range", "Skin and light",
			"A sweep across the full human range, from very fair to very deep, at one undertone. Use it to pick a tone, then feed "
			+ "that into Skin under light.")
			.Param("undertone", "Cool to warm", 0f, 1f, 0.01f, 0.5f)
			.Param("count", "Tones", 4f, 12f, 1f, 9f);
		range.generate = (p, random) =>
		{
			int count = (int)p["count"];
			List<Color> colors = new List<Color>();
			for (int i = 0; i < count; i++)
			{
				// Melanin steps evenly from 0 to 1, and the minimum count of 4 keeps count − 1
				// above zero.
				Vector3 s = SkinBase(i / (count - 1f), p["undertone"]);
				colors.Add(PaletteColorMath.Oklch(s.x, s.y, s.z));
			}
			return colors;
		};
		items.Add(range);
	}
}
