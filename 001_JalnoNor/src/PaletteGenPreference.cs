/*
 * Registers four preference-based generators. The first samples weighted picks from a fixed table
 * of liked and disliked objects. The second blends warm saturated hues into cool muted ones by
 * age, the third moves one hue family along a mood axis, and the fourth renders one hue at six
 * fixed lightness and chroma stops. The valence generator copies the shared Objects table into a
 * per-call pool, so its removals leave the table intact. Colors come from PaletteColorMath.Oklch,
 * and the age generator also blends the RGB result toward yellow.
 */
using System.Collections.Generic;
using UnityEngine;

public static class PaletteGenPreference
{
	/// <summary>
	/// Sixteen entries, each holding a valence plus the lightness, chroma and hue passed to Oklch
	/// when that entry is picked.
	/// </summary>
	private static readonly ValenceObject[] Objects = new ValenceObject[]
	{
		new ValenceObject("clear sky", 0.95f, 0.78f, 0.10f, 240f),
		new ValenceObject("clean water", 0.90f, 0.70f, 0.12f, 215f),
		new ValenceObject("deep ocean", 0.75f, 0.45f, 0.13f, 250f),
		new ValenceObject("fresh leaf", 0.65f, 0.72f, 0.16f, 135f),
		new ValenceObject("ripe berry", 0.60f, 0.55f, 0.20f, 10f),
		new ValenceObject("sunset", 0.55f, 0.72f, 0.18f, 45f),
		new ValenceObject("fresh flower", 0.50f, 0.80f, 0.14f, 330f),
		new ValenceObject("warm skin", 0.35f, 0.75f, 0.08f, 55f),
		new ValenceObject("wood", 0.20f, 0.55f, 0.07f, 65f),
		new ValenceObject("stone", 0.05f, 0.62f, 0.02f, 80f),
		new ValenceObject("dry grass", -0.25f, 0.70f, 0.10f, 100f),
		new ValenceObject("rust", -0.35f, 0.50f, 0.12f, 40f),
		new ValenceObject("stagnant pond", -0.55f, 0.55f, 0.08f, 120f),
		new ValenceObject("mold", -0.65f, 0.50f, 0.06f, 150f),
		new ValenceObject("bile", -0.80f, 0.62f, 0.13f, 110f),
		new ValenceObject("rot", -0.90f, 0.45f, 0.09f, 95f),
	};

	/// <summary>
	/// One table entry. L, C and h go straight into Oklch; only L and h are jittered.
	/// </summary>
	private class ValenceObject
	{
		public string name;
		public float v;     // -1 disliked .. +1 liked
		public float L;
		public float C;
		public float h;
		public ValenceObject(string name, float v, float L, float C, float h)
		{
			this.name = name;
			this.v = v;
			this.L = L;
			this.C = C;
			this.h = h;
		}
	}

	public static void Register(List<PaletteGenerator> items)
	{
		PaletteGenerator valence = new PaletteGenerator("valence", "Ecological valence", "Why we like colors",
			"People like a color about as much as they like the things it reminds them of. Bias toward liked objects (sky, water, "
			+ "fruit) or flip it to build a palette out of the colors people avoid.")
			.Param("bias", "Liked to disliked", -1f, 1f, 0.05f, 1f)
			.Param("count", "Colors", 3f, 12f, 1f, 7f);
		valence.generate = (p, random) =>
		{
			List<Color> result = new List<Color>();
			// Picks are made without replacement. With 16 entries and count at most 12 the pool
			// does not empty, but the loop condition also checks for that.
			List<ValenceObject> pool = new List<ValenceObject>(Objects);
			int count = (int)p["count"];
			float bias = p["bias"];
			for (int i = 0; i < count && pool.Count > 0; i++)
			{
				float total = 0f;
				float[] weights = new float[pool.Count];
				for (int j = 0; j < pool.Count; j++)
				{
					// Valence and bias both lie in -1..1, so agreement runs 0..1. Cubing sharpens
					// the preference, and the +0.02 keeps every entry pickable. With bias 1, clear
					// sky weighs about 0.95 and rot about 0.02.
					float agreement = 1f - Mathf.Abs(pool[j].v - bias) / 2f;
					weights[j] = Mathf.Pow(agreement, 3f) + 0.02f;
					total += weights[j];
				}
				// Roulette selection: the walk subtracts each weight from pick until pick no
				// longer exceeds the current weight. The bound stops at the last index, so an
				// overshoot still selects an entry.
				float pick = random.Next() * total;
				int index = 0;
				for (; index < weights.Length - 1 && pick > weights[index]; pick -= weights[index], index++)
				{
				}
				ValenceObject chosen = pool[index];
				pool.RemoveAt(index);
				// Hue shifts by (Next − 0.5) × 12 and lightness by (Next − 0.5) × 0.06; chroma is
				// used unchanged.
				float hueJitter = (random.Next() - 0.5f) * 12f;
				result.Add(PaletteColorMath.Oklch(chosen.L + (random.Next() - 0.5f) * 0.06f, chosen.C, chosen.h + hueJitter));
			}
			return result;
		};
		items.Add(valence);

		PaletteGenerator age = new PaletteGenerator("age", "Age drift", "Why we like colors",
			"Children prefer bright, saturated reds and yellows. Preferences drift toward blue and lower saturation with age, "
			+ "and the eye's lens yellows so blues literally dim.")
			.Param("age", "Age", 3f, 90f, 1f, 30f)
			.Param("count", "Colors", 3f, 12f, 1f, 6f);
		age.generate = (p, random) =>
		{
			// Maps the age slider's 3..90 onto t in 0..1, and t drives every blend below.
			float t = Mathf.Clamp01((p["age"] - 3f) / 87f);
			int count = (int)p["count"];
			List<Color> colors = new List<Color>();
			for (int i = 0; i < count; i++)
			{
				// hue here is a 0..1 position across the palette. Young hues span 20–120, old hues
				// span 200–290, and t blends between matching positions.
				float hue = i / Mathf.Max(1f, count - 1f);
				float youngHue = 20f + hue * 100f;
				float oldHue = 200f + hue * 90f;
				float blended = youngHue * (1f - t) + oldHue * t + (random.Next() - 0.5f) * 20f;
				// As t goes from 0 to 1, chroma falls from 0.22 to 0.08 and lightness falls from
				// 0.72 to 0.58 before jitter.
				float chroma = 0.22f * (1f - t) + 0.08f * t;
				Color c = PaletteColorMath.Oklch(0.72f * (1f - t) + 0.58f * t + (random.Next() - 0.5f) * 0.1f, chroma, blended);
				// Past age 50 the converted RGB color is mixed toward (0.9, 0.75, 0.35). The mix
				// share grows linearly to 0.25 at age 90, so age 70 gives 0.125.
				if (p["age"] > 50f)
				{
					float yellowing = (p["age"] - 50f) / 40f * 0.25f;
					c = new Color(c.r * (1f - yellowing) + 0.9f * yellowing, c.g * (1f - yellowing) + 0.75f * yellowing, c.b * (1f - yellowing) + 0.35f * yellowing, 1f);
				}
				colors.Add(c);
			}
			return colors;
		};
		items.Add(age);

		PaletteGenerator mood = new PaletteGenerator("mood", "Mood register", "Why we like colors",
			"Low mood pulls choices toward grey, muted, low-contrast colors; elevated mood toward saturation and contrast. The "
			+ "palette is one hue family moved along that axis.")
			.Param("mood", "Low to elevated", 0f, 1f, 0.02f, 0.5f)
			.Param("hue", "Base hue", 0f, 360f, 1f, 300f)
			.Param("count", "Colors", 3f, 12f, 1f, 6f);
		mood.generate = (p, random) =>
		{
			List<Color> colors = new List<Color>();
			int count = (int)p["count"];
			float mood = p["mood"];
			// Every range scales linearly with mood. At mood 0.5 the hue span is 90 degrees,
			// chroma is 0.13, and lightness ranges between 0.425 and 0.725.
			float hueSpan = 20f + mood * 140f;
			float chroma = 0.02f + mood * 0.22f;
			float lowLight = 0.35f + (1f - mood) * 0.15f;
			float highLight = 0.55f + mood * 0.35f;
			for (int i = 0; i < count; i++)
			{
				float f = count == 1 ? 0.5f : i / (count - 1f);
				float hue = p["hue"] - hueSpan / 2f + f * hueSpan + (random.Next() - 0.5f) * 8f;
				// Lightness traces one full sine cycle across the palette, with its phase nudged
				// by a random number of radians. Light and dark therefore rise and fall instead of
				// ramping.
				float lightness = lowLight + (highLight - lowLight) * (0.5f + 0.5f * Mathf.Sin(f * Mathf.PI * 2f + random.Next()));
				colors.Add(PaletteColorMath.Oklch(lightness, chroma * (0.7f + 0.3f * random.Next()), hue));
			}
			return colors;
		};
		items.Add(mood);

		PaletteGenerator context = new PaletteGenerator("context", "Context split", "Why we like colors",
			"The same hue is liked differently on skin, food, walls and clothing. One hue, rendered in the lightness and chroma "
			+ "ranges people accept for each use.")
			.Param("hue", "Hue", 0f, 360f, 1f, 40f);
		context.generate = (p, random) =>
		{
			float hue = p["hue"];
			List<Color> colors = new List<Color>();
			// Six fixed stops run from light to dark, with chroma peaking at the third (0.16) and
			// lowest at both ends. The generator never uses random.
			colors.Add(PaletteColorMath.Oklch(0.93f, 0.03f, hue));
			colors.Add(PaletteColorMath.Oklch(0.80f, 0.06f, hue));
			colors.Add(PaletteColorMath.Oklch(0.68f, 0.16f, hue));
			colors.Add(PaletteColorMath.Oklch(0.55f, 0.11f, hue));
			colors.Add(PaletteColorMath.Oklch(0.40f, 0.09f, hue));
			colors.Add(PaletteColorMath.Oklch(0.25f, 0.05f, hue));
			return colors;
		};
		items.Add(context);
	}
}
