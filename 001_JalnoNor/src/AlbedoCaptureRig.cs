using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// For an albedo screenshot: swaps every material of the model for an unlit copy showing only
/// its base colour texture and tint, so the render holds albedo without lighting; Disengage
/// puts the materials back.
/// </summary>
public class AlbedoCaptureRig : MonoBehaviour
{
    /// <summary>What the last Engage did, for the diagnostics line.</summary>
    public string lastResult = "not run";

    readonly Dictionary<Renderer, Material[]> saved = new Dictionary<Renderer, Material[]>();
    readonly List<Material> made = new List<Material>();

    public bool Engage(GameObject model)
    {
        Disengage();
        Shader unlit = Shader.Find("Universal Render Pipeline/Unlit");
        if (model == null || unlit == null) { lastResult = model == null ? "no model" : "unlit shader missing"; return false; }
        int swapped = 0;
        foreach (Renderer rend in model.GetComponentsInChildren<Renderer>(false))
        {
            Material[] mats = rend.sharedMaterials;
            saved[rend] = mats;
            var flat = new Material[mats.Length];
            for (int i = 0; i < mats.Length; i++)
            {
                if (mats[i] == null) continue;
                var m = new Material(unlit) { name = mats[i].name + " (albedo)" };
                m.mainTexture = mats[i].mainTexture;
                m.color = mats[i].HasProperty("_BaseColor") ? mats[i].GetColor("_BaseColor") : mats[i].color;
                made.Add(m);
                flat[i] = m;
                swapped++;
            }
            rend.sharedMaterials = flat;
        }
        lastResult = swapped + " material(s) unlit";
        return swapped > 0;
    }

    public void Disengage()
    {
        foreach (var kv in saved) if (kv.Key != null) kv.Key.sharedMaterials = kv.Value;
        saved.Clear();
        foreach (Material m in made) Destroy(m);
        made.Clear();
    }
}
