using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Takes the Art Critic's snapshot of the viewport: the model as lit now, and the model with the
/// lighting taken out (its base colour through an unlit material). Everything but the model is left
/// out of both, on a transparent backdrop, so alpha says which pixels are the model.
/// </summary>
public class ArtCriticCapture : MonoBehaviour
{
    [Tooltip("The view camera the snapshot is taken through.")]
    public Camera viewCamera;

    [Tooltip("Holds the loaded model the snapshot measures.")]
    public ModelImporter modelImporter;

    [Tooltip("Long edge of the snapshot, px. The view is scaled down to it so the measurement stays fast.")]
    public int longEdge = 512;

    /// <summary>The model as lit on screen; null before the first capture.</summary>
    public Texture2D litShot { get; private set; }

    /// <summary>The model's base colour without lighting; null when no unlit pass could be made.</summary>
    public Texture2D albedoShot { get; private set; }

    public bool HasSnapshot()
    {
        return litShot != null;
    }

    /// <summary>Replaces both shots with new ones of the current view. False with a reason when nothing could be taken.</summary>
    public bool Capture(out string error)
    {
        error = "";
        Camera cam = viewCamera != null ? viewCamera : Camera.main;
        GameObject model = modelImporter != null ? modelImporter.currentModel : null;
        if (cam == null) { error = "There is no view camera to take a snapshot through."; return false; }
        if (model == null) { error = "There is no model loaded to analyze."; return false; }

        int w = Mathf.Max(1, cam.pixelWidth), h = Mathf.Max(1, cam.pixelHeight);
        float scale = Mathf.Min(1f, longEdge / (float)Mathf.Max(w, h));
        w = Mathf.Max(8, Mathf.RoundToInt(w * scale));
        h = Mathf.Max(8, Mathf.RoundToInt(h * scale));

        Renderer[] modelRenderers = model.GetComponentsInChildren<Renderer>(false);
        List<Renderer> hidden = new List<Renderer>();
        Renderer[] all = FindObjectsOfType<Renderer>();
        for (int i = 0; i < all.Length; i++)
        {
            if (all[i].enabled && System.Array.IndexOf(modelRenderers, all[i]) < 0) { all[i].enabled = false; hidden.Add(all[i]); }
        }

        Texture2D lit = null, flat = null;
        try
        {
            lit = Render(cam, w, h);
            flat = RenderUnlit(cam, modelRenderers, w, h);
        }
        finally
        {
            for (int i = 0; i < hidden.Count; i++) if (hidden[i] != null) hidden[i].enabled = true;
        }

        Clear();
        litShot = lit;
        albedoShot = flat;
        return true;
    }

    // One frame of the camera into a transparent-backed texture of w x h.
    private static Texture2D Render(Camera cam, int w, int h)
    {
        RenderTexture rt = RenderTexture.GetTemporary(w, h, 24, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
        RenderTexture prevTarget = cam.targetTexture, prevActive = RenderTexture.active;
        CameraClearFlags prevFlags = cam.clearFlags;
        Color prevBack = cam.backgroundColor;
        cam.targetTexture = rt;
        cam.clearFlags = CameraClearFlags.SolidColor;
        cam.backgroundColor = new Color(0f, 0f, 0f, 0f);
        cam.Render();
        RenderTexture.active = rt;
        Texture2D shot = new Texture2D(w, h, TextureFormat.RGBA32, false);
        shot.ReadPixels(new Rect(0, 0, w, h), 0, 0);
        shot.Apply();
        RenderTexture.active = prevActive;
        cam.targetTexture = prevTarget;
        cam.clearFlags = prevFlags;
        cam.backgroundColor = prevBack;
        RenderTexture.ReleaseTemporary(rt);
        return shot;
    }

    // The same frame with every model material swapped for an unlit one carrying its base colour.
    private static Texture2D RenderUnlit(Camera cam, Renderer[] renderers, int w, int h)
    {
        Shader unlit = Shader.Find("Unlit/Texture");
        if (unlit == null) return null;
        Material[][] saved = new Material[renderers.Length][];
        List<Material> made = new List<Material>();
        for (int i = 0; i < renderers.Length; i++)
        {
            saved[i] = renderers[i].sharedMaterials;
            Material[] swapped = new Material[saved[i].Length];
            for (int m = 0; m < swapped.Length; m++)
            {
                Material src = saved[i][m];
                Material u = new Material(unlit);
                if (src != null && src.HasProperty("_MainTex")) u.mainTexture = src.mainTexture;
                if (src != null && src.HasProperty("_Color")) u.color = src.color;
                swapped[m] = u;
                made.Add(u);
            }
            renderers[i].sharedMaterials = swapped;
        }
        try
        {
            return Render(cam, w, h);
        }
        finally
        {
            for (int i = 0; i < renderers.Length; i++) if (renderers[i] != null) renderers[i].sharedMaterials = saved[i];
            for (int i = 0; i < made.Count; i++) Destroy(made[i]);
        }
    }

    private void Clear()
    {
        if (litShot != null) Destroy(litShot);
        if (albedoShot != null) Destroy(albedoShot);
        litShot = null;
        albedoShot = null;
    }

    private void OnDestroy()
    {
        Clear();
    }
}
