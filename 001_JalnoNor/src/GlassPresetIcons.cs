using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Preview icons for the <see cref="GlassPresetPanel"/> grid and the floating
/// Glass dock button. Each is a framed pane of glass: a tint, a diagonal
/// highlight, plus preset-specific tells (frost, dirt specks).
///
/// They are generated, not designed. If a real artwork set lands at
/// Assets/Resources/Icons/, those win.
/// </summary>
public static class GlassPresetIcons
{
    public const int Size = 64;

    static readonly Dictionary<string, Texture2D> cache = new Dictionary<string, Texture2D>();

    public static Texture2D DockIcon()
    {
        // Resources first: a dropped-in art pack replaces this with no code change.
        var art = Resources.Load<Texture2D>("Icons/glass");
        if (art != null) return art;
        return Cached("dock", new Color(0.86f, 0.92f, 0.95f, 1f), 0f, 0f, true);
    }

    public static Texture2D For(JalnoNor.PBR.GlassMaterialPreset.Kind kind)
    {
        string key = kind.ToString().ToLowerInvariant();
        var art = Resources.Load<Texture2D>("Icons/glass_" + key);
        if (art != null) return art;

        Color tint = new Color(0.86f, 0.92f, 0.95f, 1f);
        float frost = 0f, speck = 0f;
        switch (kind)
        {
            case JalnoNor.PBR.GlassMaterialPreset.Kind.WindowGlass:
                tint = new Color(0.80f, 0.93f, 0.84f, 1f); break;
            case JalnoNor.PBR.GlassMaterialPreset.Kind.Windshield:
                tint = new Color(0.72f, 0.82f, 0.86f, 1f); break;
            case JalnoNor.PBR.GlassMaterialPreset.Kind.DirtyGlass:
                tint = new Color(0.80f, 0.78f, 0.70f, 1f); speck = 0.3f; break;
            case JalnoNor.PBR.GlassMaterialPreset.Kind.FrostedGlass:
                tint = new Color(0.88f, 0.90f, 0.92f, 1f); frost = 0.85f; break;
            case JalnoNor.PBR.GlassMaterialPreset.Kind.TintedGlass:
                tint = new Color(0.40f, 0.46f, 0.52f, 1f); break;
            case JalnoNor.PBR.GlassMaterialPreset.Kind.Acrylic:
                tint = new Color(0.90f, 0.91f, 0.88f, 1f); break;
            case JalnoNor.PBR.GlassMaterialPreset.Kind.Crystal:
                tint = new Color(0.94f, 0.94f, 1.00f, 1f); break;
            case JalnoNor.PBR.GlassMaterialPreset.Kind.Water:
                tint = new Color(0.60f, 0.84f, 0.95f, 1f); break;
        }
        return Cached(key, tint, frost, speck, false);
    }

    static Texture2D Cached(string key, Color tint, float frost, float speck, bool dock)
    {
        // A cached entry whose texture has been destroyed compares equal to null under Unity's
        // object rules, so it is redrawn rather than returned.
        if (cache.TryGetValue(key, out var tex) && tex != null) return tex;
        tex = Draw(tint, frost, speck, dock);
        cache[key] = tex;
        return tex;
    }

    static Texture2D Draw(Color tint, float frost, float speck, bool dock)
    {
        var tex = new Texture2D(Size, Size, TextureFormat.RGBA32, false);
        tex.filterMode = FilterMode.Bilinear;
        tex.wrapMode = TextureWrapMode.Clamp;

        var px = new Color[Size * Size];
        // The global Random state is saved and restored around the fixed seed so drawing an icon
        // does not disturb random sequences used elsewhere.
        var savedRandom = UnityEngine.Random.state;
        // The fixed seed gives the same frost noise and dirt specks every time a given icon is
        // drawn.
        UnityEngine.Random.InitState(12345);   // stable across reimports

        // A pane inset from the icon edge with its far corner clipped, so the
        // tile around it reads as chrome and not part of the swatch.
        float inset = dock ? 10f : 8f;
        float corner = 10f;

        for (int y = 0; y < Size; y++)
        {
            for (int x = 0; x < Size; x++)
            {
                int o = y * Size + x;
                px[o] = new Color(0f, 0f, 0f, 0f);

                float fx = x + 0.5f, fy = y + 0.5f;
                // Pixel centres are tested, so with Size 64 and inset 8 the pane covers x and y
                // from 8 to 55.
                if (fx < inset || fx > Size - inset || fy < inset || fy > Size - inset) continue;

                // Clip the far corner of the pane.
                if ((fx - (Size - inset)) + ((Size - inset) - fy) > -corner &&
                    fx > Size - inset - corner && fy > Size - inset - corner) continue;

                // Edge factor: 0 at the pane rim, 1 well inside.
                float edge = Mathf.Min(
                    Mathf.Min(fx - inset, (Size - inset) - fx),
                    Mathf.Min(fy - inset, (Size - inset) - fy));

                // A diagonal highlight band over the tint.
                Color c = tint;
                float a = 0.34f;                               // glass barely covers the ground
                // A Gaussian across the diagonal: (fx + fy) / 128 runs from 0 to 1, peaking at
                // 0.42, so the band centre sits where fx + fy is about 54.
                float hi = Mathf.Exp(-Mathf.Pow(((fx + fy) / (Size * 2f) - 0.42f) * 7f, 2f));
                a += hi * 0.42f;                               // highlight band is more solid
                c = Color.Lerp(c, Color.white, hi * 0.5f);

                if (frost > 0f)
                {
                    float noise = Random.value;
                    // Frost jitters opacity by up to plus or minus 0.15 times frost, about 0.13 at
                    // the 0.85 used for frosted glass.
                    a += (noise - 0.5f) * 0.3f * frost;        // frost is the whole point
                    c = Color.Lerp(c, Color.white, 0.25f * frost);
                }

                // About speck × 10% of pixels get dirt, so the 0.3 used for dirty glass marks
                // roughly 3% of the pane.
                if (speck > 0f && Random.value < speck * 0.10f)
                {
                    c = Color.Lerp(c, new Color(0.45f, 0.40f, 0.30f, 1f), 0.7f);   // dust / dirt
                    a += 0.25f;
                }

                // The rim test runs last so it overrides the highlight, frost and dirt on the
                // outer two pixels.
                if (edge < 2f)
                {
                    // Rim: a near-white frame is what reads as "pane".
                    a = 0.95f;
                    c = Color.Lerp(c, Color.white, 0.6f);
                }

                // Highlight and dirt can push alpha above 1 and frost can lower it, so it is
                // clamped only here.
                c.a = Mathf.Clamp01(a);
                px[o] = c;
            }
        }

        UnityEngine.Random.state = savedRandom;
        tex.SetPixels(px);
        tex.Apply(false, false);
        return tex;
    }
}
