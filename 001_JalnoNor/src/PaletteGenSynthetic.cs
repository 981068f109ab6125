/*
 * Registers six generators that their descriptions present as not found in nature. They are an
 * evenly spaced hue ring at one lightness and chroma, random RGB snapped to a coarse grid, and
 * hues stepped by primes. The other three are channel-shifted variants of one base color,
 * complementary hue pairs, and a greedy search for colors that stay apart under simulated
 * color-vision deficiency. Each reads its sliders by key from p and returns a new list. Random
 * values set starting hues, grid picks and the candidate pool.
 */
using System.Collections.Generic;
using UnityEngine;

public static class PaletteGenSynthetic
{
	public static void Register(List<PaletteGenerator> items)
	{
		PaletteGenerator isoLight = new PaletteGenerator("isolight", "Isoluminant ring", "Not found in nature",
			"Every color has exactly the same perceived lightness. Nothing in nature is lit this evenly, so the eye cannot find edges "
			+ "by brightness and the colors seem to vibrate against each other. Useful for deliberately unstable images.")
			.Param("L", "Lightness", 0.30f, 0.90f, 0.01f, 0.70f)
			.Param("C", "Chroma", 0.02f, 0.30f, 0.01f, 0.18f)
			.Param("count", "Colors", 3f, 12f, 1f, 8f);
		isoLight.generate = (p, random) =>
		{
			int count = (int)p["count"];
			List<Color> colors = new List<Color>();
			// A random starting hue is followed by count hues spaced 360/count apart, so 8 colors
			// sit 45 degrees apart.
			float start = random.Next() * 360f;
			for (int i = 0; i < count; i++)
				colors.Add(PaletteColorMath.Oklch(p["L"], p["C"], (start + i * 360f / count) % 360f));
			return colors;
		};
		items.Add(isoLight);

		PaletteGenerator bitCrush = new PaletteGenerator("bitcrush", "Bit-crushed", "Not found in nature",
			"Colors snapped to a coarse digital grid. At 1 bit per channel only the eight cube corners exist. These flat, exact "
			+ "values never occur in the physical world, which is exactly why they read as machine-made.")
			.Param("bits", "Bits per channel", 1f, 4f, 1f, 2f)
			.Param("count", "Colors", 3f, 12f, 1f, 8f);
		bitCrush.generate = (p, random) =>
		{
			// This is the number of levels per channel minus one. 2 bits gives steps 3, so each
			// channel takes 0, 1/3, 2/3 or 1.
			int steps = (int)Mathf.Pow(2f, (int)p["bits"]) - 1;
			int count = (int)p["count"];
			List<Color> colors = new List<Color>();
			HashSet<int> seen = new HashSet<int>();
			int guard = 0;
			// guard caps the loop at 200 draws. At 1 bit only eight distinct colors exist, so at
			// most eight are returned; unlucky draws can also return fewer than count.
			while (colors.Count < count && guard++ < 200)
			{
				float r = Mathf.Round(random.Next() * steps) / steps;
				float g = Mathf.Round(random.Next() * steps) / steps;
				float b = Mathf.Round(random.Next() * steps) / steps;
				// Packs the channels as 8-bit values into one int, so identical grid colors share
				// a key and duplicates are skipped.
				int key = (Mathf.RoundToInt(r * 255f) << 16) | (Mathf.RoundToInt(g * 255f) << 8) | Mathf.RoundToInt(b * 255f);
				if (seen.Add(key))
					colors.Add(new Color(r, g, b, 1f));
			}
			return colors;
		};
		items.Add(bitCrush);

		PaletteGenerator primes = new PaletteGenerator("primes", "Prime hue spacing", "Not found in nature",
			"Hues placed at prime-numbered degrees times a multiplier. Nature spaces things by growth ratios; primes have no growth "
			+ "story at all, so the intervals feel intentional but unfamiliar.")
			.Param("mult", "Multiplier", 1f, 40f, 1f, 11f)
			.Param("count", "Colors", 3f, 12f, 1f, 8f);
		primes.generate = (p, random) =>
		{
			int count = (int)p["count"];
			List<int> ladder = new List<int>();
			int candidate = 2;
			// Collects the first count primes (2, 3, 5, 7, 11, …) by trial division up to the
			// square root.
			while (ladder.Count < count)
			{
				bool prime = true;
				for (int d = 2; d * d <= candidate; d++)
					if (candidate % d == 0) { prime = false; break; }
				if (prime) ladder.Add(candidate);
				candidate++;
			}
			float offset = random.Next() * 360f;
			List<Color> colors = new List<Color>();
			for (int i = 0; i < ladder.Count; i++)
			{
				// With multiplier 11, the first four hues are the offset plus 22, 33, 55 and 77
				// degrees, modulo 360.
				float hue = (offset + ladder[i] * p["mult"]) % 360f;
				// Lightness cycles through 0.45, 0.63 and 0.81 with the index, and chroma is fixed
				// at 0.16.
				colors.Add(PaletteColorMath.Oklch(0.45f + (i % 3) * 0.18f, 0.16f, hue));
			}
			return colors;
		};
		items.Add(primes);

		PaletteGenerator aberration = new PaletteGenerator("aberration", "Chromatic aberration", "Not found in nature",
			"A lens defect: red, green and blue focus at different points and fringe apart. Take one base color and split it into "
			+ "its channel-shifted ghosts. The fringes are a purely optical artifact, never a pigment.")
			.Param("hue", "Base hue", 0f, 360f, 1f, 200f)
			.Param("shift", "Fringe strength", 0f, 1f, 0.02f, 0.5f);
		aberration.generate = (p, random) =>
		{
			// Always six colors: the base, then red-, blue-, red-plus-blue- and green-shifted
			// variants, then the base scaled to 30%.
			Color baseColor = PaletteColorMath.Oklch(0.6f, 0.12f, p["hue"]);
			float s = p["shift"];
			List<Color> colors = new List<Color>();
			colors.Add(baseColor);
			// Raised channels are capped at 1 with Min. Lowered channels scale by 1 − s × 0.5 or 1
			// − s × 0.3, and s is at most 1.
			colors.Add(new Color(Mathf.Min(1f, baseColor.r + s), baseColor.g * (1f - s * 0.5f), baseColor.b * (1f - s * 0.5f), 1f));
			colors.Add(new Color(baseColor.r * (1f - s * 0.5f), baseColor.g * (1f - s * 0.5f), Mathf.Min(1f, baseColor.b + s), 1f));
			colors.Add(new Color(Mathf.Min(1f, baseColor.r + s * 0.6f), baseColor.g * (1f - s * 0.3f), Mathf.Min(1f, baseColor.b + s * 0.6f), 1f));
			colors.Add(new Color(baseColor.r * (1f - s * 0.3f), Mathf.Min(1f, baseColor.g + s * 0.6f), baseColor.b * (1f - s * 0.3f), 1f));
			colors.Add(new Color(baseColor.r * 0.3f, baseColor.g * 0.3f, baseColor.b * 0.3f, 1f));
			return colors;
		};
		items.Add(aberration);

		PaletteGenerator opponent = new PaletteGenerator("opponent", "Opponent tension", "Not found in nature",
			"Vision runs on red-vs-green and blue-vs-yellow channels. This picks pairs sitting as far apart on those channels as "
			+ "sRGB allows, at matched lightness. Each pair is a color and the color the eye cannot see at the same time.")
			.Param("L", "Lightness", 0.4f, 0.85f, 0.01f, 0.65f)
			.Param("pairs", "Pairs", 2f, 6f, 1f, 4f);
		opponent.generate = (p, random) =>
		{
			int pairs = (int)p["pairs"];
			List<Color> colors = new List<Color>();
			float offset = random.Next() * 90f;
			for (int i = 0; i < pairs; i++)
			{
				// Hues step by 180/pairs across half the wheel, and each is followed by its
				// opposite 180 degrees away, giving 2 × pairs colors. For example, 4 pairs step 45
				// degrees.
				float hue = (offset + i * 180f / pairs) % 360f;
				// Both members of every pair share the lightness slider value and a fixed chroma
				// of 0.30.
				colors.Add(PaletteColorMath.Oklch(p["L"], 0.30f, hue));
				colors.Add(PaletteColorMath.Oklch(p["L"], 0.30f, (hue + 180f) % 360f));
			}
			return colors;
		};
		items.Add(opponent);

		PaletteGenerator cvdSafe = new PaletteGenerator("cvdsafe", "CVD-distinct", "Not found in nature",
			"Greedy search for colors that stay far apart even after simulating red-green color blindness. Nature never optimized "
			+ "for this, so the set favors blue, orange and lightness contrast in ways no landscape does.")
			.Param("count", "Colors", 3f, 10f, 1f, 6f);
		cvdSafe.generate = (p, random) =>
		{
			int count = (int)p["count"];
			List<Color> candidates = new List<Color>();
			// Builds 400 random candidates, and the first one seeds the chosen set.
			for (int i = 0; i < 400; i++)
				candidates.Add(PaletteColorMath.Oklch(0.35f + random.Next() * 0.55f, 0.05f + random.Next() * 0.2f, random.Next() * 360f));
			List<Color> chosen = new List<Color> { candidates[0] };
			// Greedy max-min selection: each round adds the candidate whose smallest distance to
			// any chosen color is largest. Each distance is the smallest of three: normal,
			// deuteranopia-simulated and protanopia-simulated.
			while (chosen.Count < count)
			{
				Color pick = candidates[0];
				float bestScore = -1f;
				for (int i = 0; i < candidates.Count; i++)
				{
					// A candidate already chosen scores 0 against itself, so it loses to any
					// candidate scoring above 0. Ties keep the earliest index because the
					// comparison is strict.
					float minGap = float.PositiveInfinity;
					// Candidate simulations are computed once per candidate per round, while
					// chosen colors are simulated again for every comparison.
					Color dCand = PaletteColorMath.SimulateCvd(candidates[i], PaletteColorMath.CvdType.Deuteranopia);
					Color pSimCand = PaletteColorMath.SimulateCvd(candidates[i], PaletteColorMath.CvdType.Protanopia);
					for (int j = 0; j < chosen.Count; j++)
					{
						float normal = PaletteColorMath.OklabDistance(candidates[i], chosen[j]);
						float dAfter = PaletteColorMath.OklabDistance(dCand, PaletteColorMath.SimulateCvd(chosen[j], PaletteColorMath.CvdType.Deuteranopia));
						float pAfter = PaletteColorMath.OklabDistance(pSimCand, PaletteColorMath.SimulateCvd(chosen[j], PaletteColorMath.CvdType.Protanopia));
						minGap = Mathf.Min(minGap, Mathf.Min(normal, Mathf.Min(dAfter, pAfter)));
					}
					if (minGap > bestScore)
					{
						bestScore = minGap;
						pick = candidates[i];
					}
				}
				chosen.Add(pick);
			}
			return chosen;
		};
		items.Add(cvdSafe);
	}
}
