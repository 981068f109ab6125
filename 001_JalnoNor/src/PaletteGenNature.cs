/*
 * Registers five palette generators modeled on natural color sources: a divergence-angle hue
 * spiral, thin-film interference, blackbody temperatures, sediment layers and seasonal foliage.
 * Each generator is built with its slider ranges. It is then given a generate lambda that reads
 * those values by key from p and returns a new list of count colors, and finally it is appended to
 * the caller's list. Most colors come from PaletteColorMath.Oklch, but thin-film sums spectral
 * samples straight into RGB. Only strata and foliage draw from random; the other three never call
 * it.
 */
using System.Collections.Generic;
using UnityEngine;

public static class PaletteGenNature
{
	public static void Register(List<PaletteGenerator> items)
	{
		PaletteGenerator phyllotaxis = new PaletteGenerator("phyllotaxis", "Phyllotaxis", "Found in nature",
			"Sunflower seeds and pine cones place each new element 137.5 degrees from the last. Doing the same on the hue wheel "
			+ "gives colors that never repeat and never crowd. Lightness follows the square-root radius of the spiral.")
			.Param("angle", "Divergence angle", 90f, 180f, 0.1f, 137.5f)
			.Param("start", "Start hue", 0f, 360f, 1f, 20f)
			.Param("count", "Colors", 3f, 12f, 1f, 8f);
		phyllotaxis.generate = (p, random) =>
		{
			// count is truncated from the float slider value before it is used as a loop bound.
			int count = (int)p["count"];
			List<Color> colors = new List<Color>();
			for (int n = 0; n < count; n++)
			{
				// With start 20 and angle 137.5, the first four hues are 20, 157.5, 295 and 72.5
				// (432.5 wrapped by the modulo).
				float hue = (p["start"] + n * p["angle"]) % 360f;
				// n = 0 gives radius 0, so the first color is the lightest and least saturated (L
				// 0.85, C 0.08). Because n stays below count, radius stays below 1, so L stays
				// above 0.40 and C below 0.20.
				float radius = Mathf.Sqrt(n / (float)count);
				colors.Add(PaletteColorMath.Oklch(0.85f - radius * 0.45f, 0.08f + radius * 0.12f, hue));
			}
			return colors;
		};
		items.Add(phyllotaxis);

		PaletteGenerator thinFilm = new PaletteGenerator("thinfilm", "Thin-film interference", "Found in nature",
			"Soap bubbles, oil slicks and beetle shells get their color from light bouncing between two surfaces. The palette is "
			+ "computed from film thickness, so it contains the specific pink-green-gold sequence no pigment produces.")
			.Param("tmin", "Min thickness nm", 50f, 600f, 10f, 150f)
			.Param("tmax", "Max thickness nm", 100f, 900f, 10f, 500f)
			.Param("count", "Colors", 3f, 12f, 1f, 8f);
		thinFilm.generate = (p, random) =>
		{
			int count = (int)p["count"];
			// Taking Min and Max of the two sliders lets them cross without inverting the
			// thickness range.
			float tmin = Mathf.Min(p["tmin"], p["tmax"]);
			float tmax = Mathf.Max(p["tmin"], p["tmax"]);
			List<Color> colors = new List<Color>();
			for (int i = 0; i < count; i++)
			{
				// Thicknesses are spaced evenly and include both ends. The count == 1 branch
				// avoids dividing by zero and uses the middle thickness.
				float t = tmin + (tmax - tmin) * (count == 1 ? 0.5f : i / (count - 1f));
				float r = 0f, g = 0f, b = 0f, total = 0f;
				// Samples 400 to 700 in steps of 5, giving 61 wavelengths, each weighted by a
				// squared sine of thickness over wavelength.
				for (float wl = 400f; wl <= 700f; wl += 5f)
				{
					float reflect = Mathf.Pow(Mathf.Sin(16.713274f * t / wl / 2f), 2f);
					Vector3 c = PaletteColorMath.WavelengthToRgb(wl);
					r += c.x * reflect;
					g += c.y * reflect;
					b += c.z * reflect;
					total += 1f;
				}
				// Averages over the 61 samples and scales by 1.6. It then applies a 0.7 power,
				// which lifts dim values, before clamping each channel to 0..1.
				float gain = 1.6f / total;
				colors.Add(new Color(Mathf.Clamp01(Mathf.Pow(r * gain, 0.7f)), Mathf.Clamp01(Mathf.Pow(g * gain, 0.7f)), Mathf.Clamp01(Mathf.Pow(b * gain, 0.7f)), 1f));
			}
			return colors;
		};
		items.Add(thinFilm);

		PaletteGenerator blackbody = new PaletteGenerator("blackbody", "Blackbody", "Found in nature",
			"Every glowing thing, from ember to blue star, sits on one curve. Sampling temperatures gives the only palette that a "
			+ "physically hot object can actually be.")
			.Param("kmin", "Min kelvin", 1000f, 12000f, 100f, 1500f)
			.Param("kmax", "Max kelvin", 1000f, 30000f, 100f, 12000f)
			.Param("count", "Colors", 3f, 12f, 1f, 8f);
		blackbody.generate = (p, random) =>
		{
			int count = (int)p["count"];
			float kmin = Mathf.Min(p["kmin"], p["kmax"]);
			float kmax = Mathf.Max(p["kmin"], p["kmax"]);
			List<Color> colors = new List<Color>();
			for (int i = 0; i < count; i++)
			{
				float f = count == 1 ? 0.5f : i / (count - 1f);
				// Interpolates in log space, so temperatures are spaced by a constant ratio. For
				// 1500 to 12000 K over 8 colors, each step multiplies by about 1.35, and the
				// midpoint of the range is about 4243 K rather than 6750 K.
				float t = Mathf.Exp(Mathf.Log(kmin) + (Mathf.Log(kmax) - Mathf.Log(kmin)) * f);
				colors.Add(PaletteColorMath.Blackbody(t));
			}
			return colors;
		};
		items.Add(blackbody);

		PaletteGenerator strata = new PaletteGenerator("strata", "Sediment strata", "Found in nature",
			"Rock layers are the same base mineral aged for different lengths of time under different oxygen levels. One earth hue, "
			+ "iron-stained toward red or reduced toward gray-green, stacked by depth.")
			.Param("iron", "Iron oxidation", 0f, 1f, 0.02f, 0.6f)
			.Param("count", "Layers", 3f, 12f, 1f, 7f);
		strata.generate = (p, random) =>
		{
			int count = (int)p["count"];
			List<Color> colors = new List<Color>();
			for (int i = 0; i < count; i++)
			{
				// The Max guards count 1. depth runs from 0 for the first layer to 1 for the last,
				// lowering base lightness from 0.75 to 0.30 before jitter.
				float depth = i / Mathf.Max(1f, count - 1f);
				// Each layer draws three random values in a fixed order. The first shifts iron by
				// (Next − 0.5) × 0.3, and the result is clamped to 0..1.
				float iron = Mathf.Clamp01(p["iron"] + (random.Next() - 0.5f) * 0.3f);
				// Iron 0 gives hue 150 and iron 1 gives hue 35. Chroma also rises with iron, so
				// low-iron layers stay close to gray.
				float hue = 150f * (1f - iron) + 35f * iron;
				float chroma = 0.02f + iron * 0.10f + random.Next() * 0.02f;
				float lightness = 0.75f - depth * 0.45f + (random.Next() - 0.5f) * 0.06f;
				colors.Add(PaletteColorMath.Oklch(lightness, chroma, hue));
			}
			return colors;
		};
		items.Add(strata);

		PaletteGenerator seasons = new PaletteGenerator("seasons", "Foliage cycle", "Found in nature",
			"A leaf is chlorophyll masking carotenoids, then anthocyanin appearing as sugars get trapped. Slide through the year and the "
			+ "palette moves green to yellow to red to brown by pigment breakdown, not by hue interpolation.")
			.Param("day", "Day of year", 0f, 365f, 1f, 280f)
			.Param("count", "Colors", 3f, 12f, 1f, 7f);
		seasons.generate = (p, random) =>
		{
			int count = (int)p["count"];
			List<Color> colors = new List<Color>();
			for (int i = 0; i < count; i++)
			{
				// Each color samples its own day, jittered by (Next − 0.5) × 40. Adding 365 before
				// the modulo keeps jitter near day 0 from going negative.
				float day = (p["day"] + (random.Next() - 0.5f) * 40f + 365f) % 365f;
				// spring ramps from 0 to 1 over days 0–120, holds at 1 until day 260, then falls
				// to 0 by day 320.
				float spring = day < 120f ? day / 120f : (day < 260f ? 1f : Mathf.Max(0f, 1f - (day - 260f) / 60f));
				// autumn is a half-sine bump over days 250–330 that peaks at day 290; chill ramps
				// from 0 to 1 between day 300 and day 360.
				float autumn = day > 250f && day < 330f ? Mathf.Sin((day - 250f) / 80f * Mathf.PI) : 0f;
				float chill = day > 300f ? Mathf.Min(1f, (day - 300f) / 60f) : 0f;

				float chlorophyll = spring;
				float carotene = 0.8f * (1f - spring);
				float anthocyanin = autumn * (1f - spring * 0.7f);
				float total = 0.2f + carotene * 0.7f + anthocyanin * 0.7f;
				float g = 0.35f + chlorophyll * 0.45f + carotene * 0.45f;
				float b = 0.1f + chlorophyll * 0.1f;
				float normaliser = total + g + b;

				float lightness = 0.35f + (1f - chill) * 0.35f + random.Next() * 0.1f;
				// The dominant pigment picks the hue: anthocyanin above 0.3 gives 25–65, otherwise
				// carotene above 0.4 gives 74–82, otherwise 120–125. For an unjittered day 280:
				// spring 0.67, autumn 0.92 and anthocyanin 0.49, so hue ≈ 25 + 0.51 × 40 ≈ 45.
				float hue = anthocyanin > 0.3f ? 25f + (1f - anthocyanin) * 40f : (carotene > 0.4f ? 90f - carotene * 20f : 130f - spring * 10f);
				float chroma = (0.08f + 0.14f * Mathf.Max(spring, Mathf.Max(carotene, anthocyanin))) * (1f - chill * 0.7f);
				// Chill lowers lightness, cuts chroma by up to 70% and rotates hue down by up to
				// 40 degrees. normaliser only scales lightness by a few percent.
				colors.Add(PaletteColorMath.Oklch(lightness * (0.9f + normaliser * 0.05f), chroma, hue - chill * 40f));
			}
			return colors;
		};
		items.Add(seasons);
	}
}
