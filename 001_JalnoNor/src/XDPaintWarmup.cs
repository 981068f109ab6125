using System.Collections;
using System.Diagnostics;
using UnityEngine;
using Debug = UnityEngine.Debug;

/// <summary>
/// One-time warm-up of XDPaint's and URP's shader machinery.
///
/// Builds an off-screen quad with a URP Lit (or Standard) material and a small white texture,
/// initializes an XDPaint PaintManager on it, then renders three frames from a temporary camera
/// into a small RenderTexture. The shaders are compiled at start instead of on the first model load.
///
/// `warmupWorldOrigin` defaults far below the scene, so the temporary objects are placed well
/// away from anything the app shows.
///
/// The component warms once: on Start when runOnStart is set, or when Warmup is called.
/// </summary>
public class XDPaintWarmup : MonoBehaviour
{
    public bool runOnStart = true;
    public bool logTiming = true;

    public Vector3 warmupWorldOrigin = new Vector3(0f, -100000f, 0f);

    public bool warmupDone;

    private void Start()
    {
        if (runOnStart) StartCoroutine(WarmupRoutine());
    }

    /// <summary>Force a warm-up now if Start didn't already run one.</summary>
    public void Warmup()
    {
        if (!warmupDone) StartCoroutine(WarmupRoutine());
    }

    private IEnumerator WarmupRoutine()
    {
        // The flag is set before the first yield. A Warmup call made while this routine is
        // suspended therefore sees it and starts no second run.
        if (warmupDone) yield break;
        warmupDone = true;
        // This stays null when logTiming is off, and the timing log at the end is then skipped.
        Stopwatch sw = logTiming ? Stopwatch.StartNew() : null;

        /// <summary>Create a simple off-screen quad so the paint-manager warm-up has a target.</summary>
        Mesh mesh = BuildUnitQuad();
        Material mat;
        Texture2D tex;
        {
            GameObject go = new GameObject("XDPaintWarmup_Temp");
            /// <summary>Hide from Hierarchy + save files.</summary>
            go.hideFlags = HideFlags.HideAndDontSave;
            go.transform.SetParent(transform, false);
            // This is set in world space after parenting, so the quad sits at warmupWorldOrigin
            // whatever this object's own transform is.
            go.transform.position = warmupWorldOrigin;

            MeshFilter mf = go.AddComponent<MeshFilter>();
            mf.sharedMesh = mesh;

            Shader lit = Shader.Find("Universal Render Pipeline/Lit");
            // If URP Lit cannot be found, the built-in Standard shader is used instead.
            if (lit == null) lit = Shader.Find("Standard");
            mat = new Material(lit);

            /// <summary>4x4 white texture - cheap and enough to give the material a main texture.</summary>
            tex = new Texture2D(4, 4, TextureFormat.RGBA32, false);
            Color32[] px = new Color32[16];
            for (int i = 0; i < px.Length; i++) px[i] = new Color32(255, 255, 255, 255);
            tex.SetPixels32(px);
            tex.Apply(false);

            // URP Lit names its main texture _BaseMap and Standard names it _MainTex. The same
            // name goes to the PaintManager, so it paints the slot that actually holds the
            // texture.
            string texProp = mat.HasProperty("_BaseMap") ? "_BaseMap" : "_MainTex";
            mat.SetTexture(texProp, tex);

            MeshRenderer mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = mat;
            mr.enabled = true;

            bool ok = true;
            /// <summary>Create a default-initialized XDPaint PaintManager on it.</summary>
            XDPaint.PaintManager pm = null;
            try
            {
                pm = go.AddComponent<XDPaint.PaintManager>();
                pm.ObjectForPainting = go;
                pm.CopySourceTextureToLayer = true;
                pm.SubMesh = 0;
                pm.Material.SourceMaterial = mat;
                pm.Material.ShaderTextureName = texProp;
                pm.Init();
            }
            catch (System.Exception e)
            {
                ok = false;
                Debug.LogWarning("[XDPaintWarmup] XDPaint warm failed (harmless): " + e.Message);
            }

            // DoDispose runs only after Init succeeded. The component is destroyed either way.
            if (pm != null)
            {
                if (ok) pm.DoDispose();
                Destroy(pm);
            }

            /// <summary>
            /// Render a few frames from an off-screen camera so the shaders are compiled now.
            /// </summary>
            GameObject camGO = new GameObject("XDPaintWarmup_Cam");
            camGO.hideFlags = HideFlags.HideAndDontSave;
            camGO.transform.SetParent(transform, false);
            // The camera sits 2 units along -Z from the origin and looks at it. That puts the quad
            // inside the 0.05 to 10 clip range.
            camGO.transform.position = warmupWorldOrigin + new Vector3(0f, 0f, -2f);
            camGO.transform.LookAt(warmupWorldOrigin);

            /// <summary>Small temporary target with a 16-bit depth buffer.</summary>
            RenderTexture rt = RenderTexture.GetTemporary(32, 32, 16);

            Camera cam = camGO.AddComponent<Camera>();
            cam.targetTexture = rt;
            cam.clearFlags = CameraClearFlags.SolidColor;
            cam.backgroundColor = Color.black;
            cam.nearClipPlane = 0.05f;
            cam.farClipPlane = 10f;
            cam.enabled = true;

            // Three end-of-frame waits let the camera render into rt over three frames before
            // anything is torn down.
            yield return new WaitForEndOfFrame();
            yield return new WaitForEndOfFrame();
            yield return new WaitForEndOfFrame();

            if (rt != null) RenderTexture.ReleaseTemporary(rt);
            if (camGO != null) Destroy(camGO);
            if (go != null) Destroy(go);
        }

        /// <summary>Clean up every Unity resource this coroutine has created.</summary>
        if (mesh != null) Destroy(mesh);
        if (mat != null) Destroy(mat);
        if (tex != null) Destroy(tex);

        if (sw != null)
        {
            sw.Stop();
            Debug.Log("[XDPaintWarmup] Warmed XDPaint + URP Lit render variants in " + sw.ElapsedMilliseconds +
                      " ms (one-time; model loads should now skip the first-render compile freeze).");
        }
    }

    /// <summary>Build a unit-quad mesh for warm-up purposes.</summary>
    private Mesh BuildUnitQuad()
    {
        Mesh m = new Mesh();
        m.name = "XDPaintWarmupQuad";
        m.vertices = new[] { new Vector3(-0.5f, -0.5f, 0f), new Vector3(0.5f, -0.5f, 0f), new Vector3(0.5f, 0.5f, 0f), new Vector3(-0.5f, 0.5f, 0f) };
        m.uv = new[] { new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(1f, 1f), new Vector2(0f, 1f) };
        m.triangles = new[] { 0, 1, 2, 0, 2, 3 };
        // The normals are needed for the lit shader variants to shade the quad.
        m.RecalculateNormals();
        m.RecalculateBounds();
        return m;
    }
}
