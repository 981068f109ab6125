using TMPro;
using UnityEngine;
using UnityEngine.UIElements;
using System.Collections.Generic;

/// <summary>
/// Accent colour + brand theming driver.
///
/// Visual rule for this UI:
///   - The SHELL is greyscale. Dark backgrounds, light text, white icons.
///   - The ACCENT is the single chromatic channel. Everything that means
///     "this is the one that matters right now" is painted in it.
///
/// Elements opt in through USS class names; Apply() repaints all of them
/// from the current hue/saturation/brightness.
/// </summary>
public class UIThemeController : MonoBehaviour
{
    // Defaults: full saturation, mid brightness.
    public float hue = 0.075f;
    public float saturation = 1.0f;
    public float brightness = 0.55f;

    // Current computed accent (kept up to date by Apply).
    public Color currentAccent = Color.white;

    private VisualElement root;
    private bool ready;

    // Elements tracked for live accent updates.
    // Use HashSet so SetAccentFill/SetAccentText/SetAccentBorder callers can
    // promote/demote elements at runtime (e.g. swatches selected/deselected).
    private readonly HashSet<VisualElement> accentFills = new HashSet<VisualElement>();
    private readonly HashSet<VisualElement> accentTexts = new HashSet<VisualElement>();
    private readonly HashSet<VisualElement> accentBorders = new HashSet<VisualElement>();

    public void Bind(VisualElement uiRoot)
    {
        root = uiRoot;
        ready = true;
    }

    public void ApplyTintHSV(float h, float s, float v)
    {
        hue = h; saturation = s; brightness = v;
        Apply();
    }

    public void SetBrightness(float v)
    {
        brightness = v;
        Apply();
    }

    public void Apply()
    {
        // Bind must run first; until then root is null, so Apply does nothing and currentAccent
        // keeps its last value.
        if (!ready) return;
        currentAccent = Color.HSVToRGB(hue, saturation, brightness);

        Color accent = currentAccent;
        Color accentSoft = new Color(accent.r, accent.g, accent.b, 0.16f);
        Color accentLine = new Color(accent.r, accent.g, accent.b, 0.55f);
        // Same formula as StyleText, so tracked accent texts and accent-fg match. Example:
        // brightness 0.9 gives 1.0 at most, and saturation 1.0 is capped at 0.85.
        Color accentBright = Color.HSVToRGB(hue,
            Mathf.Min(saturation, 0.85f),
            Mathf.Min(brightness + 0.20f, 1.0f));

        // Text drawn ON the accent fill is swapped to light or dark by the
        // actual luminance of the chosen hue.
        Color accentText   = ContrastText(accent);
        Color accentEdge   = ContrastEdge(accent);

        root.Query<VisualElement>(className: "accent-bg")
            .ForEach(e => e.style.backgroundColor = accent);

        root.Query<VisualElement>(className: "accent-fg")
            .ForEach(e => e.style.color = accentBright);

        // Vivid accent: stays clearly saturated across translucent overlays.
        Color accentVivid = GetAccentVivid();
        root.Query<VisualElement>(className: "accent-vivid-fg")
            .ForEach(e => e.style.color = accentVivid);

        // Image variant - tints the icon's pixels directly.
        root.Query<VisualElement>(className: "accent-vivid-image")
            .ForEach(e => e.style.unityBackgroundImageTintColor = accentVivid);

        // Elements painted WITH the accent as their background: text is
        // swapped to light or dark by the accent's own luminance, and made
        // bold when the accent runs light.
        FontStyle onFillWeight = AccentIsLight(accent) ? FontStyle.Bold : FontStyle.Normal;
        // Text and weight are set together, so a light accent always gets bold dark text and a
        // dark one normal light text.
        root.Query<VisualElement>(className: "accent-on-fill")
            .ForEach(e =>
            {
                e.style.color = accentText;
                e.style.unityFontStyleAndWeight = onFillWeight;
            });

        root.Query<VisualElement>(className: "accent-on-fill-image")
            .ForEach(e => e.style.unityBackgroundImageTintColor = accentText);

        // A fill element or border standing ON the accent.
        root.Query<VisualElement>(className: "accent-on-fill-bg")
            .ForEach(e => e.style.backgroundColor = accentEdge);
        root.Query<VisualElement>(className: "accent-on-fill-border")
            .ForEach(e => SetBorderColor(e, accentEdge));

        // A toolbar button's own chrome - its label, its border and its icon.
        Color actionTint = ActionContrast(accent);
        root.Query<VisualElement>(className: "action-fg")
            .ForEach(e => e.style.color = actionTint);
        root.Query<VisualElement>(className: "action-border")
            .ForEach(e => SetBorderColor(e, actionTint));

        root.Query<VisualElement>(className: "action-on-fill-image")
            .ForEach(e => e.style.unityBackgroundImageTintColor = actionTint);

        // The logo. An image cannot be recoloured through a class, so the
        // tint is set here to the fixed brand icon colour.
        Color brandIcon = BrandIconColor();
        root.Query<VisualElement>(className: "brand-on-fill-image")
            .ForEach(e => e.style.unityBackgroundImageTintColor = brandIcon);

        root.Query<VisualElement>(className: "brand-fg")
            .ForEach(e => e.style.color = brandIcon);

        // Accent-BACKGROUND elements:
        //   accent-soft-bg -> 16% accent
        //   accent-fill    -> 16% accent (child fill elements, hover bg)
        //   accent-fill-bright -> 35% vivid accent (active/hover states)
        root.Query<VisualElement>(className: "accent-soft-bg")
            .ForEach(e => e.style.backgroundColor = accentSoft);

        // GetAccentFill rebuilds the accent from hue/saturation/brightness; it equals accentSoft,
        // so the two classes always agree.
        Color accentFill = GetAccentFill();
        root.Query<VisualElement>(className: "accent-fill")
            .ForEach(e => e.style.backgroundColor = accentFill);

        Color accentFillBright = GetAccentFillBright();
        root.Query<VisualElement>(className: "accent-fill-bright")
            .ForEach(e => e.style.backgroundColor = accentFillBright);

        root.Query<VisualElement>(className: "accent-border")
            .ForEach(e => SetBorderColor(e, accentLine));

        root.Query<VisualElement>(className: "accent-vivid-border")
            .ForEach(e => SetBorderColor(e, accentVivid));

        root.Query<VisualElement>(className: "accent-tint-image")
            .ForEach(e => e.style.unityBackgroundImageTintColor = accent);

        // Update registered dynamic elements. Drop any that have been
        // detached from the panel before iterating.
        accentFills.RemoveWhere(e => e.panel == null);
        accentTexts.RemoveWhere(e => e.panel == null);
        accentBorders.RemoveWhere(e => e.panel == null);

        foreach (var e in accentFills) StyleFill(e);
        foreach (var e in accentTexts)  StyleText(e);
        foreach (var e in accentBorders) StyleBorder(e);
    }

    // Direct accent access for callers that need it without re-applying visuals.
    public Color GetAccent()
    {
        // Recomputed from the fields instead of reading currentAccent, so the value is right even
        // before the first Apply or after Bind.
        return Color.HSVToRGB(hue, saturation, brightness);
    }

    // Vivid accent that survives layered translucent overlays:
    //   1. clamps saturation down to 0.85;
    //   2. clamps brightness up to at least 0.95;
    //   3. mixes in white step by step until the luminance clears a floor.
    public Color GetAccentVivid()
    {
        const float sClamp = 0.85f;
        const float vClamp = 0.95f;
        const float baseLuma = 0.62f;
        // Saturation is capped at 0.85 and brightness raised to at least 0.95 before the loop, so
        // most hues already clear the floor and the loop never runs.
        Color out_ = Color.HSVToRGB(
            hue,
            Mathf.Min(saturation, sClamp),
            Mathf.Max(brightness, vClamp));
        // Iterate up to 16 times; stop as soon as the colour clears the
        // luminance floor so saturated colours stay saturated.
        for (int i = 0; i < 16; i++)
        {
            // Rec. 601 luma weights, the same ones the contrast helpers use.
            float luma = 0.299f * out_.r + 0.587f * out_.g + 0.114f * out_.b;
            if (luma >= baseLuma) break;
            // Each step closes 12% of the gap to white. Sixteen steps leave about 0.88^16 ≈ 0.13
            // of the original distance, so the result is near white even if the floor is never
            // reached.
            out_ = Color.Lerp(out_, Color.white, 0.12f);
        }
        return out_;
    }

    // 16% accent tint - used for hover/active child-element fills.
    public Color GetAccentFill()
    {
        Color a = GetAccent();
        return new Color(a.r, a.g, a.b, 0.16f);
    }

    // 35% vivid tint - emphasised active/hover state fills.
    public Color GetAccentFillBright()
    {
        Color a = GetAccentVivid();
        return new Color(a.r, a.g, a.b, 0.35f);
    }

    // Promote/demote an element to accent-fill role (hover/active state).
    // Pass false on every exit branch so swatches don't pile up
    // in the HashSet across rebuilds.
    public void SetAccentFill(VisualElement e, bool on)
    {
        if (e == null) return;
        // Adding twice is harmless because of the HashSet; styling is applied right away so the
        // element does not wait for the next Apply.
        if (on) { accentFills.Add(e); StyleFill(e); }
        else
        {
            accentFills.Remove(e);
            // Clearing to StyleKeyword.Null hands each property back to USS. It resets everything
            // StyleFill set, text and weight included.
            e.style.backgroundColor = StyleKeyword.Null;
            e.style.color = StyleKeyword.Null;
            e.style.unityFontStyleAndWeight = StyleKeyword.Null;
            ClearBorderColor(e);
        }
    }

    // Promote/demote an element to accent-text role.
    // See SetAccentFill for the on/off pattern.
    public void SetAccentText(VisualElement e, bool on)
    {
        if (e == null) return;
        if (on) { accentTexts.Add(e); StyleText(e); }
        else { accentTexts.Remove(e); e.style.color = StyleKeyword.Null; }
    }

    // Promote/demote an element to accent-border role.
    // See SetAccentFill for the on/off pattern.
    public void SetAccentBorder(VisualElement e, bool on)
    {
        if (e == null) return;
        if (on) { accentBorders.Add(e); StyleBorder(e); }
        else { accentBorders.Remove(e); ClearBorderColor(e); }
    }

    // Re-emit the accent style for a tracked element.
    public void Reapply(VisualElement e)
    {
        if (e == null) return;
        // An element can be in more than one set. Fill runs first, so a text or border role also
        // held by the element overrides the fill's text colour or edge.
        if (accentFills.Contains(e)) StyleFill(e);
        if (accentTexts.Contains(e)) StyleText(e);
        if (accentBorders.Contains(e)) StyleBorder(e);
    }

    private void StyleFill(VisualElement e)
    {
        Color a = GetAccent();
        e.style.backgroundColor = a;
        e.style.color = ContrastText(a);
        e.style.unityFontStyleAndWeight = AccentIsLight(a) ? FontStyle.Bold : FontStyle.Normal;
        SetBorderColor(e, ContrastEdge(a));
    }

    private void StyleText(VisualElement e)
    {
        e.style.color = Color.HSVToRGB(hue, Mathf.Min(saturation, 0.85f), Mathf.Min(brightness + 0.20f, 1.0f));
    }

    private void StyleBorder(VisualElement e)
    {
        SetBorderColor(e, GetAccent());
    }

    private void ClearBorderColor(VisualElement e)
    {
        e.style.borderTopColor    = StyleKeyword.Null;
        e.style.borderRightColor  = StyleKeyword.Null;
        e.style.borderBottomColor = StyleKeyword.Null;
        e.style.borderLeftColor   = StyleKeyword.Null;
    }

    // Pick a text colour that contrasts the accent fill: near-black on light
    // accents, near-white on dark. Hue and modest saturation are preserved.
    public Color ContrastText(Color c)
    {
        // The 0.55 luma threshold must stay equal to the one in AccentIsLight and ContrastEdge, or
        // text weight and colour will disagree on the same fill.
        float luma = 0.299f * c.r + 0.587f * c.g + 0.114f * c.b;
        float h; float s; float v;
        Color.RGBToHSV(c, out h, out s, out v);
        if (luma > 0.55f)
            // Light accent - dark hue-locked text.
            return Color.HSVToRGB(h, Mathf.Min(s, 0.80f) * 0.25f, 0.05f);
        // Dark accent - light hue-locked text.
        return Color.HSVToRGB(h, Mathf.Min(s, 0.80f) * 0.16f, 0.97f);
    }

    // True when the accent is light enough that dark text on it wins.
    public bool AccentIsLight(Color c)
    {
        // Strictly greater than, so luma exactly 0.55 counts as dark and gets light, normal-weight
        // text.
        return (0.299f * c.r + 0.587f * c.g + 0.114f * c.b) > 0.55f;
    }

    // The fixed brand icon colour used for the logo.
    public Color BrandIconColor()
    {
        return new Color(46f / 255f, 230f / 255f, 201f / 255f);
    }

    // The colour a border or edge should take on a solid accent fill.
    public Color ContrastEdge(Color c)
    {
        float luma = 0.299f * c.r + 0.587f * c.g + 0.114f * c.b;
        float h, s, v;
        Color.RGBToHSV(c, out h, out s, out v);
        if (luma > 0.55f)
            // Light accent - darken the hue on itself to the edge value.
            return Color.HSVToRGB(h, Mathf.Min(s, 0.80f) * 0.45f, 0.13f);
        // Dark accent - pull toward white with the saturation cap the text uses.
        return Color.HSVToRGB(h, Mathf.Min(s, 0.80f) * 0.16f, 0.78f);
    }

    // The colour a toolbar button's label, border and icon take: a
    // hue-locked near-white.
    public Color ActionContrast(Color c)
    {
        float h, s, v;
        Color.RGBToHSV(c, out h, out s, out v);
        // The input brightness is ignored. A hue-locked near-white comes back for any accent, with
        // saturation at most 0.8 × 0.16 = 0.128.
        return Color.HSVToRGB(h, Mathf.Min(s, 0.80f) * 0.16f, 0.95f);
    }

    // Drive all FOUR channels of a border.
    public void SetBorderColor(VisualElement e, Color c)
    {
        // Only colour is written; width and radius stay with USS.
        e.style.borderTopColor    = c;
        e.style.borderRightColor  = c;
        e.style.borderBottomColor = c;
        e.style.borderLeftColor   = c;
    }
}
