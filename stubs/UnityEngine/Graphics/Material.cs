// Stand-in for the Unity engine (UnityEngine.Material, MaterialPropertyBlock, Shader): property values are kept; no shader runs.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    /// <summary>Named shader property values (floats, colours, vectors, textures, matrices, arrays), keyed by name.</summary>
    internal sealed class PropertyStore
    {
        public readonly Dictionary<string, float> Floats = new Dictionary<string, float>();
        public readonly Dictionary<string, Color> Colors = new Dictionary<string, Color>();
        public readonly Dictionary<string, Vector4> Vectors = new Dictionary<string, Vector4>();
        public readonly Dictionary<string, Texture> Textures = new Dictionary<string, Texture>();
        public readonly Dictionary<string, Vector4> TextureST = new Dictionary<string, Vector4>();
        public readonly Dictionary<string, Matrix4x4> Matrices = new Dictionary<string, Matrix4x4>();
        public readonly Dictionary<string, Vector4[]> VectorArrays = new Dictionary<string, Vector4[]>();

        public bool Has(string n) => Floats.ContainsKey(n) || Colors.ContainsKey(n) || Vectors.ContainsKey(n) || Textures.ContainsKey(n)
            || Matrices.ContainsKey(n) || VectorArrays.ContainsKey(n);

        public void SetColor(string n, Color c)
        {
            Colors[n] = c;
            Vectors.Remove(n);
        }

        public void SetVector(string n, Vector4 v)
        {
            Vectors[n] = v;
            Colors.Remove(n);
        }

        public bool TryColor(string n, out Color c)
        {
            if (Colors.TryGetValue(n, out c)) { return true; }
            if (Vectors.TryGetValue(n, out Vector4 v)) { c = new Color(v.x, v.y, v.z, v.w); return true; }
            return false;
        }

        public bool TryVector(string n, out Vector4 v)
        {
            if (Vectors.TryGetValue(n, out v)) { return true; }
            if (Colors.TryGetValue(n, out Color c)) { v = new Vector4(c.r, c.g, c.b, c.a); return true; }
            return false;
        }

        public void Clear()
        {
            Floats.Clear(); Colors.Clear(); Vectors.Clear(); Textures.Clear(); TextureST.Clear(); Matrices.Clear(); VectorArrays.Clear();
        }

        public void CopyFrom(PropertyStore o)
        {
            Clear();
            foreach (var kv in o.Floats) { Floats[kv.Key] = kv.Value; }
            foreach (var kv in o.Colors) { Colors[kv.Key] = kv.Value; }
            foreach (var kv in o.Vectors) { Vectors[kv.Key] = kv.Value; }
            foreach (var kv in o.Textures) { Textures[kv.Key] = kv.Value; }
            foreach (var kv in o.TextureST) { TextureST[kv.Key] = kv.Value; }
            foreach (var kv in o.Matrices) { Matrices[kv.Key] = kv.Value; }
            foreach (var kv in o.VectorArrays) { VectorArrays[kv.Key] = (Vector4[])kv.Value.Clone(); }
        }
    }

    /// <summary>A shader: only its name and, for Unity's built-in shaders, the declared properties and defaults.</summary>
    public class Shader : Object
    {
        private static readonly Dictionary<string, int> Ids = new Dictionary<string, int>();
        private static readonly List<string> Names = new List<string>();
        private static readonly Dictionary<string, Shader> Found = new Dictionary<string, Shader>();
        internal static readonly PropertyStore Globals = new PropertyStore();

        /// <summary>Declared properties of the built-in shaders the code uses: name type [default...] (t texture, c colour, f float, v vector).</summary>
        private static readonly Dictionary<string, string> Known = new Dictionary<string, string>
        {
            ["Universal Render Pipeline/Lit"] = "_WorkflowMode f 1;_BaseMap t;_BaseColor c 1 1 1 1;_Cutoff f 0.5;_Smoothness f 0.5;_SmoothnessTextureChannel f 0;"
                + "_Metallic f 0;_MetallicGlossMap t;_SpecColor c 0.2 0.2 0.2 1;_SpecGlossMap t;_SpecularHighlights f 1;_EnvironmentReflections f 1;"
                + "_BumpScale f 1;_BumpMap t;_Parallax f 0.005;_ParallaxMap t;_OcclusionStrength f 1;_OcclusionMap t;_EmissionColor c 0 0 0 1;"
                + "_EmissionMap t;_DetailMask t;_DetailAlbedoMapScale f 1;_DetailAlbedoMap t;_DetailNormalMapScale f 1;_DetailNormalMap t;"
                + "_ClearCoatMask f 0;_ClearCoatSmoothness f 0;_Surface f 0;_Blend f 0;_Cull f 2;_AlphaClip f 0;_SrcBlend f 1;_DstBlend f 0;"
                + "_SrcBlendAlpha f 1;_DstBlendAlpha f 0;_ZWrite f 1;_BlendModePreserveSpecular f 1;_AlphaToMask f 0;_ReceiveShadows f 1;"
                + "_QueueOffset f 0;_MainTex t;_Color c 1 1 1 1;_GlossMapScale f 0;_Glossiness f 0;_GlossyReflections f 0",
            ["Universal Render Pipeline/Unlit"] = "_BaseMap t;_BaseColor c 1 1 1 1;_Cutoff f 0.5;_Surface f 0;_Blend f 0;_AlphaClip f 0;_SrcBlend f 1;"
                + "_DstBlend f 0;_SrcBlendAlpha f 1;_DstBlendAlpha f 0;_ZWrite f 1;_Cull f 2;_AlphaToMask f 0;_QueueOffset f 0;_MainTex t;_Color c 0.5 0.5 0.5 1;_SampleGI f 0",
            ["Standard"] = "_Color c 1 1 1 1;_MainTex t;_Cutoff f 0.5;_Glossiness f 0.5;_GlossMapScale f 1;_SmoothnessTextureChannel f 0;_Metallic f 0;"
                + "_MetallicGlossMap t;_SpecularHighlights f 1;_GlossyReflections f 1;_BumpScale f 1;_BumpMap t;_Parallax f 0.02;_ParallaxMap t;"
                + "_OcclusionStrength f 1;_OcclusionMap t;_EmissionColor c 0 0 0 1;_EmissionMap t;_DetailMask t;_DetailAlbedoMap t;"
                + "_DetailNormalMapScale f 1;_DetailNormalMap t;_UVSec f 0;_Mode f 0;_SrcBlend f 1;_DstBlend f 0;_ZWrite f 1",
            ["Unlit/Color"] = "_Color c 1 1 1 1",
            ["Unlit/Texture"] = "_MainTex t",
            ["Unlit/Transparent"] = "_MainTex t",
            ["Sprites/Default"] = "_MainTex t;_Color c 1 1 1 1;PixelSnap f 0;_RendererColor c 1 1 1 1;_Flip v 1 1 1 1;_AlphaTex t;_EnableExternalAlpha f 0",
        };

        private readonly List<(string Name, ShaderPropertyType Type, float[] Default)> _props = new List<(string, ShaderPropertyType, float[])>();

        private Shader(string shaderName)
        {
            name = shaderName;
            IsKnown = Known.TryGetValue(shaderName, out string spec);
            if (IsKnown)
            {
                foreach (string p in spec.Split(';'))
                {
                    string[] f = p.Split(' ');
                    ShaderPropertyType t = f[1] == "t" ? ShaderPropertyType.Texture : f[1] == "c" ? ShaderPropertyType.Color : f[1] == "v" ? ShaderPropertyType.Vector : ShaderPropertyType.Float;
                    _props.Add((f[0], t, f.Skip(2).Select(s => float.Parse(s, System.Globalization.CultureInfo.InvariantCulture)).ToArray()));
                }
            }
        }

        /// <summary>True for the built-in shaders whose property list is known; other shaders accept any property.</summary>
        internal bool IsKnown { get; }

        /// <summary>
        /// Always true, whereas Unity reports whether the shader can run on the current GPU.
        /// </summary>
        public bool isSupported => true;
        /// <summary>
        /// Taken from the name alone: any name containing "Transparent", such as
        /// "Unlit/Transparent", gives RenderQueue.Transparent (3000), and every other name gives
        /// RenderQueue.Geometry (2000). Unity reads the shader's Queue tag instead.
        /// </summary>
        public int renderQueue => name != null && name.Contains("Transparent") ? (int)RenderQueue.Transparent : (int)RenderQueue.Geometry;

        /// <summary>A shader for any name (the same instance per name); null for null or empty names.</summary>
        public static Shader Find(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return null;
            }
            // Unity returns null for a name it cannot find. Here an unknown name yields a shader
            // with an empty property list that accepts any property, cached so later calls return
            // the same instance.
            if (!Found.TryGetValue(name, out Shader s) || s == null)
            {
                Found[name] = s = new Shader(name);
            }
            return s;
        }

        public static int PropertyToID(string name)
        {
            name ??= string.Empty;
            if (!Ids.TryGetValue(name, out int id))
            {
                id = Names.Count;
                Ids[name] = id;
                Names.Add(name);
            }
            return id;
        }

        /// <summary>The property name an id stands for.</summary>
        internal static string NameOf(int id) => id >= 0 && id < Names.Count ? Names[id] : "<id " + id + ">";

        internal bool Declares(string n) => !IsKnown || _props.Any(p => p.Name == n);

        internal float[] DefaultOf(string n) => _props.FirstOrDefault(p => p.Name == n).Default;

        /// <summary>
        /// Zero for any shader outside the built-in list, while Unity counts the properties the
        /// shader actually declares.
        /// </summary>
        public int GetPropertyCount() => _props.Count;
        public string GetPropertyName(int propertyIndex) => _props[propertyIndex].Name;
        public int GetPropertyNameId(int propertyIndex) => PropertyToID(_props[propertyIndex].Name);
        public ShaderPropertyType GetPropertyType(int propertyIndex) => _props[propertyIndex].Type;

        public ShaderPropertyFlags GetPropertyFlags(int propertyIndex)
        {
            string n = _props[propertyIndex].Name;
            // Flags come only from property names: _BaseMap is the main texture (or _MainTex when
            // there is no _BaseMap), and _BaseColor is the main colour (or _Color when there is no
            // _BaseColor). Unity also reports attribute flags such as HideInInspector, which never
            // appear here.
            return n == "_BaseMap" || (n == "_MainTex" && !_props.Any(p => p.Name == "_BaseMap")) ? ShaderPropertyFlags.MainTexture
                : n == "_BaseColor" || (n == "_Color" && !_props.Any(p => p.Name == "_BaseColor")) ? ShaderPropertyFlags.MainColor : ShaderPropertyFlags.None;
        }

        public static void SetGlobalFloat(string name, float value) => Globals.Floats[name] = value;
        public static void SetGlobalFloat(int nameID, float value) => SetGlobalFloat(NameOf(nameID), value);
        public static void SetGlobalVector(string name, Vector4 value) => Globals.SetVector(name, value);
        public static void SetGlobalVector(int nameID, Vector4 value) => SetGlobalVector(NameOf(nameID), value);
        public static void SetGlobalMatrix(string name, Matrix4x4 value) => Globals.Matrices[name] = value;
        public static void SetGlobalMatrix(int nameID, Matrix4x4 value) => SetGlobalMatrix(NameOf(nameID), value);
        public static void SetGlobalTexture(string name, Texture value) => Globals.Textures[name] = value;
        public static void SetGlobalTexture(int nameID, Texture value) => SetGlobalTexture(NameOf(nameID), value);
        public static float GetGlobalFloat(string name) => Globals.Floats.TryGetValue(name, out float f) ? f : 0f;
        public static float GetGlobalFloat(int nameID) => GetGlobalFloat(NameOf(nameID));
        public static Vector4 GetGlobalVector(string name) => Globals.TryVector(name, out Vector4 v) ? v : default;
        public static Vector4 GetGlobalVector(int nameID) => GetGlobalVector(NameOf(nameID));
    }

    /// <summary>A material: shader, keywords, tags and property values kept by name.</summary>
    public class Material : Object
    {
        internal readonly PropertyStore Store = new PropertyStore();
        private readonly HashSet<string> _keywords = new HashSet<string>();
        private readonly Dictionary<string, string> _tags = new Dictionary<string, string>();
        private readonly Dictionary<string, bool> _passes = new Dictionary<string, bool>();
        private int _renderQueue = -1;

        public Material(Shader shader)
        {
            this.shader = shader;
            name = string.Empty;
        }

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            CopyPropertiesFromMaterial(source);
        }

        public Shader shader { get; set; }

        internal override Object CloneObject() => new Material(this);

        public int renderQueue
        {
            get => _renderQueue >= 0 ? _renderQueue : (shader != null ? shader.renderQueue : (int)RenderQueue.Geometry);
            set => _renderQueue = value;
        }

        /// <summary>
        /// Fixed at 1, whereas Unity returns the number of passes in the shader's active subshader.
        /// </summary>
        public int passCount => 1;

        /// <summary>
        /// Unity resolves the main texture through the shader's main-texture property. Here
        /// _MainTex is picked once any texture is stored under it, when the shader neither declares
        /// _BaseMap nor has a value for it, or for an unlisted shader until a _BaseMap texture is
        /// stored. So on URP Lit, setting _MainTex first makes mainTexture read _MainTex instead of
        /// _BaseMap.
        /// </summary>
        private string MainTexName => Store.Textures.ContainsKey("_MainTex") || !HasProperty("_BaseMap") || (shader != null && !shader.IsKnown && !Store.Textures.ContainsKey("_BaseMap")) ? "_MainTex" : "_BaseMap";
        private string MainColorName => Store.Colors.ContainsKey("_Color") || !HasProperty("_BaseColor") || (shader != null && !shader.IsKnown && !Store.TryColor("_BaseColor", out _)) ? "_Color" : "_BaseColor";

        public Color color { get => GetColor(MainColorName); set => SetColor(MainColorName, value); }
        public Texture mainTexture { get => GetTexture(MainTexName); set => SetTexture(MainTexName, value); }
        public Vector2 mainTextureScale { get => GetTextureScale(MainTexName); set => SetTextureScale(MainTexName, value); }
        public Vector2 mainTextureOffset { get => GetTextureOffset(MainTexName); set => SetTextureOffset(MainTexName, value); }

        private static string N(int id) => Shader.NameOf(id);

        private float[] Default(string n) => shader != null ? shader.DefaultOf(n) : null;

        /// <summary>True when the shader declares the property (any property for shaders whose list is not known) or a value was set.</summary>
        public bool HasProperty(string name) => Store.Has(name) || shader == null || shader.Declares(name);
        public bool HasProperty(int nameID) => HasProperty(N(nameID));
        /// <summary>
        /// Unity's HasProperty and HasFloat answer from the shader's declarations alone. Here a
        /// stored value also counts, and for a shader outside the built-in list HasFloat, HasColor
        /// and HasTexture are true only once a value has been set.
        /// </summary>
        public bool HasFloat(string name) => Store.Floats.ContainsKey(name) || (shader != null && shader.IsKnown && Default(name)?.Length == 1);
        public bool HasFloat(int nameID) => HasFloat(N(nameID));
        public bool HasColor(string name) => Store.TryColor(name, out _) || (shader != null && shader.IsKnown && Default(name)?.Length == 4);
        public bool HasColor(int nameID) => HasColor(N(nameID));
        public bool HasTexture(string name) => Store.Textures.ContainsKey(name) || (shader != null && shader.IsKnown && Default(name)?.Length == 0);
        public bool HasTexture(int nameID) => HasTexture(N(nameID));
        public void SetFloat(string name, float value) => Store.Floats[name] = value;
        public void SetFloat(int nameID, float value) => SetFloat(N(nameID), value);
        public void SetInt(string name, int value) => Store.Floats[name] = value;
        public void SetInt(int nameID, int value) => SetInt(N(nameID), value);
        public void SetColor(string name, Color value) => Store.SetColor(name, value);
        public void SetColor(int nameID, Color value) => SetColor(N(nameID), value);
        public void SetVector(string name, Vector4 value) => Store.SetVector(name, value);
        public void SetVector(int nameID, Vector4 value) => SetVector(N(nameID), value);
        public void SetTexture(string name, Texture value) => Store.Textures[name] = value;
        public void SetTexture(int nameID, Texture value) => SetTexture(N(nameID), value);
        public void SetMatrix(string name, Matrix4x4 value) => Store.Matrices[name] = value;
        public void SetMatrix(int nameID, Matrix4x4 value) => SetMatrix(N(nameID), value);
        public void SetVectorArray(string name, Vector4[] values) => Store.VectorArrays[name] = (Vector4[])values.Clone();
        public void SetVectorArray(int nameID, Vector4[] values) => SetVectorArray(N(nameID), values);

        public float GetFloat(string name)
        {
            if (Store.Floats.TryGetValue(name, out float f)) { return f; }
            float[] d = Default(name);
            return d != null && d.Length == 1 ? d[0] : 0f;
        }

        public float GetFloat(int nameID) => GetFloat(N(nameID));
        public int GetInt(string name) => (int)GetFloat(name);
        public int GetInt(int nameID) => GetInt(N(nameID));

        public Color GetColor(string name)
        {
            if (Store.TryColor(name, out Color c)) { return c; }
            float[] d = Default(name);
            return d != null && d.Length == 4 ? new Color(d[0], d[1], d[2], d[3]) : new Color(0f, 0f, 0f, 0f);
        }

        public Color GetColor(int nameID) => GetColor(N(nameID));

        public Vector4 GetVector(string name)
        {
            if (Store.TryVector(name, out Vector4 v)) { return v; }
            Color c = GetColor(name);
            return new Vector4(c.r, c.g, c.b, c.a);
        }

        public Vector4 GetVector(int nameID) => GetVector(N(nameID));
        public Texture GetTexture(string name) => Store.Textures.TryGetValue(name, out Texture t) ? t : null;
        public Texture GetTexture(int nameID) => GetTexture(N(nameID));
        public Matrix4x4 GetMatrix(string name) => Store.Matrices.TryGetValue(name, out Matrix4x4 m) ? m : Matrix4x4.identity;
        public Matrix4x4 GetMatrix(int nameID) => GetMatrix(N(nameID));

        private Vector4 ST(string n) => Store.TextureST.TryGetValue(n, out Vector4 v) ? v : new Vector4(1f, 1f, 0f, 0f);
        public Vector2 GetTextureScale(string name) { Vector4 v = ST(name); return new Vector2(v.x, v.y); }
        public Vector2 GetTextureScale(int nameID) => GetTextureScale(N(nameID));
        public Vector2 GetTextureOffset(string name) { Vector4 v = ST(name); return new Vector2(v.z, v.w); }
        public Vector2 GetTextureOffset(int nameID) => GetTextureOffset(N(nameID));
        public void SetTextureScale(string name, Vector2 value) { Vector4 v = ST(name); Store.TextureST[name] = new Vector4(value.x, value.y, v.z, v.w); }
        public void SetTextureScale(int nameID, Vector2 value) => SetTextureScale(N(nameID), value);
        public void SetTextureOffset(string name, Vector2 value) { Vector4 v = ST(name); Store.TextureST[name] = new Vector4(v.x, v.y, value.x, value.y); }
        public void SetTextureOffset(int nameID, Vector2 value) => SetTextureOffset(N(nameID), value);

        /// <summary>Names of the texture properties: the shader's declared ones plus those set.</summary>
        public string[] GetTexturePropertyNames()
        {
            // Unity lists only the texture properties the shader declares. Here names set on the
            // material are appended too, so an unlisted shader reports only the names that were
            // set.
            var names = new List<string>();
            if (shader != null)
            {
                for (int i = 0; i < shader.GetPropertyCount(); i++)
                {
                    if (shader.GetPropertyType(i) == ShaderPropertyType.Texture) { names.Add(shader.GetPropertyName(i)); }
                }
            }
            names.AddRange(Store.Textures.Keys.Where(k => !names.Contains(k)));
            return names.ToArray();
        }

        public int[] GetTexturePropertyNameIDs() => GetTexturePropertyNames().Select(Shader.PropertyToID).ToArray();

        public void EnableKeyword(string keyword) => _keywords.Add(keyword);
        public void DisableKeyword(string keyword) => _keywords.Remove(keyword);
        public bool IsKeywordEnabled(string keyword) => _keywords.Contains(keyword);

        public void SetOverrideTag(string tag, string val)
        {
            if (string.IsNullOrEmpty(val)) { _tags.Remove(tag); } else { _tags[tag] = val; }
        }

        /// <summary>
        /// searchFallbacks is not read, and only tags set through SetOverrideTag are found. Unity
        /// also returns the shader's own tags, such as RenderType.
        /// </summary>
        public string GetTag(string tag, bool searchFallbacks, string defaultValue = "") => _tags.TryGetValue(tag, out string v) ? v : defaultValue;
        public string GetTag(string tag, bool searchFallbacks) => GetTag(tag, searchFallbacks, string.Empty);

        public void SetShaderPassEnabled(string passName, bool enabled) => _passes[passName.ToUpperInvariant()] = enabled;

        /// <summary>Activates a pass for immediate drawing; no GPU, so true when the pass index is valid.</summary>
        public bool SetPass(int pass) => pass >= 0 && pass < passCount + 8;

        public void CopyPropertiesFromMaterial(Material mat)
        {
            if (mat is null) { return; }
            Store.CopyFrom(mat.Store);
            _keywords.Clear();
            foreach (string k in mat._keywords) { _keywords.Add(k); }
            _tags.Clear();
            foreach (var kv in mat._tags) { _tags[kv.Key] = kv.Value; }
            _passes.Clear();
            foreach (var kv in mat._passes) { _passes[kv.Key] = kv.Value; }
            _renderQueue = mat._renderQueue;
        }

    }

    /// <summary>Per-renderer property overrides, kept by name.</summary>
    public sealed class MaterialPropertyBlock
    {
        internal readonly PropertyStore Store = new PropertyStore();

        private static string N(int id) => Shader.NameOf(id);

        public void Clear() => Store.Clear();
        public void SetFloat(string name, float value) => Store.Floats[name] = value;
        public void SetFloat(int nameID, float value) => SetFloat(N(nameID), value);
        public void SetColor(string name, Color value) => Store.SetColor(name, value);
        public void SetColor(int nameID, Color value) => SetColor(N(nameID), value);
        public void SetVector(string name, Vector4 value) => Store.SetVector(name, value);
        public void SetVector(int nameID, Vector4 value) => SetVector(N(nameID), value);
        public void SetTexture(string name, Texture value) => Store.Textures[name] = value;
        public void SetTexture(int nameID, Texture value) => SetTexture(N(nameID), value);
        public void SetMatrix(string name, Matrix4x4 value) => Store.Matrices[name] = value;
        public void SetMatrix(int nameID, Matrix4x4 value) => SetMatrix(N(nameID), value);
        public float GetFloat(string name) => Store.Floats.TryGetValue(name, out float f) ? f : 0f;
        public float GetFloat(int nameID) => GetFloat(N(nameID));
        public Color GetColor(string name) => Store.TryColor(name, out Color c) ? c : new Color(0f, 0f, 0f, 0f);
        public Color GetColor(int nameID) => GetColor(N(nameID));
        public Vector4 GetVector(string name) => Store.TryVector(name, out Vector4 v) ? v : default;
        public Vector4 GetVector(int nameID) => GetVector(N(nameID));
        public Texture GetTexture(string name) => Store.Textures.TryGetValue(name, out Texture t) ? t : null;
        public Texture GetTexture(int nameID) => GetTexture(N(nameID));

        /// <summary>Copies this block's values into another block (used by renderers to keep a snapshot).</summary>
        internal void CopyTo(MaterialPropertyBlock other) => other.Store.CopyFrom(Store);
    }
}
