using System.Collections.Generic;
using UnityEngine;

namespace JalnoNor.PBR
{
    /// <summary>
    /// On-site verification chart for the SMP/PBR shader against URP Lit.
    ///
    /// WHAT A PASS LOOKS LIKE: the leftmost METAL spheres are mirrors and should show a picture of the
    /// room - several bright rectangles with straight edges, a horizon, a dark floor. Walking right along
    /// a metal row the rectangles blur into soft pools and then fade into flat sky. If the leftmost metal
    /// sphere is a smooth dark lump with one bright band across it, there are no lights in the room and
    /// nothing about the shader is being tested.
    ///
    /// Columns: roughness 0 -> 1 left to right; plus a banded normal map on the right.
    /// Rows:    Lit/Base/Chan dielectric, then Lit/Base/Chan metal - compare row trios per column.
    /// </summary>
    public class PbrVerifyChart : MonoBehaviour
    {
        /// <summary>
        /// Optional. When set, the chart holds the rig while it is shown and releases it in Hide;
        /// when null, the chart still builds and the log reports an unknown environment.
        /// </summary>
        public PbrStudioEnvironment studioEnvironment;
        /// <summary>
        /// True only between a successful AddHold in Show and the ReleaseHold in Hide, so repeated
        /// Show calls never stack holds.
        /// </summary>
        bool holdingEnvironment;
        GameObject root;

        /// <summary>
        /// Clamped to 0..1 when written to each SMP material, so values outside that range act as 0
        /// or 1.
        /// </summary>
        public float chartEnvReflections = 1f;

        public bool IsShown { get { return root != null; } }

        public bool Toggle()
        {
            if (IsShown) Hide(); else Show();
            return IsShown;
        }

        public void Show()
        {
            // Show always rebuilds from scratch: Hide first destroys the previous spheres,
            // materials and textures and drops the hold, so calling Show twice leaks nothing.
            Hide();
            var lit = Shader.Find("Universal Render Pipeline/Lit");
            var smp = Shader.Find("SMP/PBR");
            // Bails out before taking the hold or creating anything, so a missing shader leaves no
            // half-built chart and IsShown stays false.
            if (lit == null || smp == null)
            {
                Debug.LogWarning("[PbrVerifyChart] shader missing (URP Lit: " + (lit != null) + ", SMP/PBR: " + (smp != null) + ") - the chart cannot be built.");
                return;
            }

            // Take the studio rig's hold whenever the chart comes up. Hide is the only path that
            // releases it.
            if (studioEnvironment != null && !holdingEnvironment)
            {
                holdingEnvironment = true;
                studioEnvironment.AddHold();
            }

            root = new GameObject("PbrVerifyChart");
            root.transform.SetParent(transform, false);
            // Uses the parent's space for the spheres, so the whole grid is positioned by moving
            // root alone.
            PlaceInFrontOfCamera();

            // The albedo, AO and normal textures are shared by the materials that use them.
            var albedoTex = MakeAlbedoTexture(albedo);
            // A white AO texture is used with _AOBase set to 0, so the AO channel only matches
            // Base when the texture is actually sampled.
            var aoWhite = MakeScalarTexture(1f);
            var normalTex = MakeBandedNormalTexture();

            for (int metalRow = 0; metalRow < 2; metalRow++)
            {
                float metal = metalRow == 0 ? 0f : 1f;
                // Dielectric trio occupies rows 5..3 and metal rows 2..0; with row 0 at the bottom
                // this puts dielectric on top, as the log describes.
                int baseRow = metalRow == 0 ? 5 : 2;
                for (int col = 0; col < RoughSteps.Length; col++)
                {
                    float rough = RoughSteps[col];
                    Spawn(col, baseRow, MakeLitMaterial(lit, metal, rough, null));
                    Spawn(col, baseRow - 1, MakeSmpBaseMaterial(smp, metal, rough));
                    Spawn(col, baseRow - 2, MakeSmpChannelMaterial(smp, metal, rough, albedoTex, aoWhite, null));
                }
                // The extra column at index RoughSteps.Length is the normal-map check at roughness
                // 0.5; it has no Base sphere because the Base material binds no textures.
                int nc = RoughSteps.Length;
                Spawn(nc, baseRow, MakeLitMaterial(lit, metal, 0.5f, normalTex));
                Spawn(nc, baseRow - 2, MakeSmpChannelMaterial(smp, metal, 0.5f, albedoTex, aoWhite, normalTex));
            }

            string room = studioEnvironment != null
                ? studioEnvironment.DescribeRoom()
                : "an unknown environment (no studio rig wired)";
            Debug.Log("[PbrVerifyChart] chart up. Columns: roughness 0 to 1 left to right, then the normal check. "
                + "Rows top to bottom: Lit/Base/Chan dielectric, Lit/Base/Chan metal. "
                + "Within each trio all three rows must match per column; the chart reflects the environment at FULL strength, "
                + "so it may be shinier than the model - that difference is the Reflections slider, not a fault.\n"
                + "LIT BY: " + room + ".\n"
                + "WHAT A PASS LOOKS LIKE: the leftmost METAL spheres are MIRRORS, so they should show a picture of the room - "
                + "two or three bright rectangles with straight edges, a horizon, and a dark floor. Walking right along a metal row, "
                + "those rectangles blur into soft pools and fade into flat sky. If the leftmost metal sphere is a smooth dark lump "
                + "with a single band across it, there are no lights in the room and nothing about the shader is being tested.");
        }

        public void Hide()
        {
            // Release only the hold this chart took, so Hide called without a prior Show never
            // releases another owner's hold.
            if (holdingEnvironment && studioEnvironment != null) studioEnvironment.ReleaseHold();
            holdingEnvironment = false;
            // Destroy is deferred to the end of the frame, so nulling root here is what makes
            // IsShown false immediately.
            if (root != null) Destroy(root);
            root = null;
            for (int i = 0; i < ownedMaterials.Count; i++)
                if (ownedMaterials[i] != null) Destroy(ownedMaterials[i]);
            ownedMaterials.Clear();
            for (int i = 0; i < ownedTextures.Count; i++)
                if (ownedTextures[i] != null) Destroy(ownedTextures[i]);
            ownedTextures.Clear();
        }

        void PlaceInFrontOfCamera()
        {
            var cam = Camera.main;
            if (cam == null)
            {
                // Without a main camera the chart sits at the world origin with its current
                // rotation.
                root.transform.position = Vector3.zero;
                return;
            }
            root.transform.position = cam.transform.position + cam.transform.forward * spawnDistance;
            // Faces the chart along the camera's view so columns run left to right on screen
            // regardless of camera roll.
            root.transform.rotation = Quaternion.LookRotation(cam.transform.forward, cam.transform.up);
        }

        void Spawn(int col, int row, Material mat)
        {
            var go = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            go.name = "PbrVerify_c" + col + "_r" + row;
            var col0 = go.GetComponent<Collider>();
            if (col0 != null) Destroy(col0);
            go.transform.SetParent(root.transform, false);
            // Spans from the first to the last column including the normal column: 6 roughness
            // steps plus 1, minus 1 gap count, times 0.62 gives 3.72, so x runs -1.86..+1.86.
            float width = (RoughSteps.Length + 1 - 1) * spacing;
            // Six rows give five gaps; 5 * 0.62 = 3.1, so rows are centred at y -1.55..+1.55.
            float height = 5f * spacing;
            go.transform.localPosition = new Vector3(col * spacing - width * 0.5f, row * spacing - height * 0.5f, 0f);
            go.transform.localScale = Vector3.one * sphereDiameter;
            go.GetComponent<MeshRenderer>().sharedMaterial = mat;
        }

        Material MakeLitMaterial(Shader lit, float metal, float rough, Texture2D normalMap)
        {
            var m = new Material(lit);
            m.name = "PbrVerify_Lit_m" + metal + "_r" + rough;
            m.SetColor("_BaseColor", albedo);
            m.SetFloat("_Metallic", metal);
            // URP Lit takes smoothness, so roughness 0.2 becomes smoothness 0.8.
            m.SetFloat("_Smoothness", 1f - rough);
            if (normalMap != null)
            {
                m.SetTexture("_BumpMap", normalMap);
                m.EnableKeyword("_NORMALMAP");
            }
            ownedMaterials.Add(m);
            return m;
        }

        // Scalars only: the shader's *Base values with no textures bound.
        Material MakeSmpBaseMaterial(Shader smp, float metal, float rough)
        {
            var m = new Material(smp);
            m.name = "PbrVerify_Base_m" + metal + "_r" + rough;
            m.SetColor("_AlbedoBase", albedo);
            m.SetFloat("_MetallicBase", metal);
            m.SetFloat("_RoughBase", rough);
            m.SetFloat("_AOBase", 1f);
            // Applies only to the SMP rows; the Lit rows have no such control, which is why the
            // log allows the chart to look shinier than the model.
            m.SetFloat("_EnvReflections", Mathf.Clamp01(chartEnvReflections));
            ownedMaterials.Add(m);
            return m;
        }

        Material MakeSmpChannelMaterial(Shader smp, float metal, float rough, Texture2D albedoTex, Texture2D aoWhite, Texture2D normalTex)
        {
            var m = new Material(smp);
            m.name = "PbrVerify_Chan_m" + metal + "_r" + rough;
            // Deliberately loud magenta base: if a channel is missing its bit, the chart shows magenta
            // instead of quietly borrowing the Base color, so a missing channel cannot pass as a match.
            m.SetColor("_AlbedoBase", new Color(1f, 0f, 1f, 1f));
            // Base scalars are set to the opposite values, so a texture that is not sampled shows as a mismatch.
            m.SetFloat("_MetallicBase", 1f - metal);
            m.SetFloat("_RoughBase", 1f - rough);
            m.SetFloat("_AOBase", 0f);
            m.SetFloat("_EnvReflections", Mathf.Clamp01(chartEnvReflections));
            m.SetTexture("_BaseMap", albedoTex);
            m.SetFloat("_HasAlbedo", 1f);
            // Each channel material gets its own scalar textures because metal and roughness
            // differ per sphere; all are tracked in ownedTextures and destroyed in Hide.
            m.SetTexture("_MetallicTex", MakeScalarTexture(metal));
            m.SetFloat("_HasMetallic", 1f);
            m.SetTexture("_RoughTex", MakeScalarTexture(rough));
            m.SetFloat("_HasRough", 1f);
            m.SetTexture("_AOTex", aoWhite);
            m.SetFloat("_HasAO", 1f);
            if (normalTex != null)
            {
                m.SetTexture("_BumpMapTex", normalTex);
                m.SetFloat("_HasNormal", 1f);
            }
            ownedMaterials.Add(m);
            return m;
        }

        /// <summary>
        /// Scalar maps are linear so 0.5 reads back as 0.5; the albedo map is sRGB to match a
        /// color.
        /// </summary>
        Texture2D MakeScalarTexture(float v) { return MakeFilledTexture(new Color(v, v, v, 1f), true); }
        Texture2D MakeAlbedoTexture(Color c) { return MakeFilledTexture(new Color(c.r, c.g, c.b, 1f), false); }

        Texture2D MakeFilledTexture(Color fill, bool linear)
        {
            // 4x4 with no mipmaps: the fill is uniform, so any sample returns the same value.
            var t = new Texture2D(4, 4, TextureFormat.RGBA32, false, linear);
            t.hideFlags = HideFlags.HideAndDontSave;
            var pixels = new Color[16];
            for (int i = 0; i < pixels.Length; i++) pixels[i] = fill;
            t.SetPixels(pixels);
            t.Apply(false);
            ownedTextures.Add(t);
            return t;
        }

        // Banded normal map with stripes tilted left and right, so an ignored normal map is visible.
        // A flat normal (0.5,0.5,1) would look the same as no map at all.
        Texture2D MakeBandedNormalTexture()
        {
            int res = 128;
            var t = new Texture2D(res, res, TextureFormat.RGBA32, false, true);
            t.hideFlags = HideFlags.HideAndDontSave;
            var pixels = new Color[res * res];
            // Unit-length normals tilted about 27 degrees either way; z 0.893 makes x^2 + z^2
            // close to 1.
            Vector3 nLeft = new Vector3(-0.45f, 0f, 0.893f);
            Vector3 nRight = new Vector3(0.45f, 0f, 0.893f);
            for (int y = 0; y < res; y++)
            {
                for (int x = 0; x < res; x++)
                {
                    // Stripes 16 pixels wide alternate tilt, giving 8 bands across the 128-pixel
                    // map.
                    Vector3 n = (x / 16) % 2 == 0 ? nLeft : nRight;
                    // Packs -1..1 into 0..1, so the left tilt stores x as 0.275 and the right as
                    // 0.725.
                    pixels[y * res + x] = new Color(n.x * 0.5f + 0.5f, n.y * 0.5f + 0.5f, n.z * 0.5f + 0.5f, 1f);
                }
            }
            t.SetPixels(pixels);
            t.Apply(false);
            ownedTextures.Add(t);
            return t;
        }

        static readonly float[] RoughSteps = { 0f, 0.2f, 0.4f, 0.6f, 0.8f, 1f };

        public float sphereDiameter = 0.5f;
        public float spacing = 0.62f;
        public float spawnDistance = 5f;
        public Color albedo = new Color(0.5f, 0.5f, 0.5f, 1f);

        readonly List<Material> ownedMaterials = new List<Material>();
        readonly List<Texture2D> ownedTextures = new List<Texture2D>();
    }
}
