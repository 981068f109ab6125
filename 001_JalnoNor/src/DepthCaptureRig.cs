using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// For a depth screenshot: gives every renderer of the model an unlit grey material shaded by
/// its distance from the camera (near white, far black, stretched over the model's bounds);
/// Disengage puts the materials back.
/// </summary>
public class DepthCaptureRig : MonoBehaviour
{
    readonly Dictionary<Renderer, Material[]> saved = new Dictionary<Renderer, Material[]>();
    readonly List<Material> made = new List<Material>();

    public bool Engage(Camera cam, GameObject model)
    {
        Disengage();
        Shader unlit = Shader.Find("Universal Render Pipeline/Unlit");
        if (cam == null || model == null || unlit == null) return false;
        Renderer[] rends = model.GetComponentsInChildren<Renderer>(false);
        if (rends.Length == 0) return false;
        Bounds all = rends[0].bounds;
        foreach (Renderer r in rends) all.Encapsulate(r.bounds);
        Vector3 fwd = cam.transform.forward, eye = cam.transform.position;
        float radius = all.extents.magnitude;
        float centre = Vector3.Dot(all.center - eye, fwd);
        float near = centre - radius, far = centre + radius;
        foreach (Renderer rend in rends)
        {
            float d = Vector3.Dot(rend.bounds.center - eye, fwd);
            float g = 1f - Mathf.InverseLerp(near, far, d);
            var m = new Material(unlit) { name = rend.name + " (depth)", color = new Color(g, g, g, 1f) };
            made.Add(m);
            Material[] mats = rend.sharedMaterials;
            saved[rend] = mats;
            var grey = new Material[mats.Length];
            for (int i = 0; i < grey.Length; i++) grey[i] = m;
            rend.sharedMaterials = grey;
        }
        return true;
    }

    public void Disengage()
    {
        foreach (var kv in saved) if (kv.Key != null) kv.Key.sharedMaterials = kv.Value;
        saved.Clear();
        foreach (Material m in made) Destroy(m);
        made.Clear();
    }
}
