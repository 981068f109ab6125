/*
 * Holds one generator's identity strings, its ordered slider list and its generate delegate.
 * Callers construct it, chain Param calls, then assign generate.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

// A generative palette idea. generate gets the live parameter values and a
// random source.
public class PaletteGenerator
{
	public string id;
	public string name;
	public string group;
	public string blurb;
	public Func<Dictionary<string, float>, PaletteRng, List<Color>> generate;
	public List<PaletteParam> parameters = new List<PaletteParam>();

	public PaletteGenerator(string id, string name, string group, string blurb)
	{
		this.id = id;
		this.name = name;
		this.group = group;
		this.blurb = blurb;
	}

	/// <summary>
	/// Returns this so calls chain. The generators read values from p by the keys declared here.
	/// </summary>
	public PaletteGenerator Param(string key, string label, float min, float max, float step, float defaultValue)
	{
		parameters.Add(new PaletteParam(key, label, min, max, step, defaultValue));
		return this;
	}
}
