/*
 * Copies settings from a preset's JSON text onto an existing parameter registry, section by
 * section. ApplyPresetJson parses the text and finds the block that holds the sections. It then
 * hands each named section, with the matching sub-object of the registry, to its own Apply helper.
 * Each helper passes a field's current value as the fallback to the JSON getters, so a key the
 * preset leaves out keeps what the registry already held. Helpers for array fields replace the
 * field only when the array has the expected shape.
 */
using System;

namespace JalnoNor.PBR.Photo
{
    /// <summary>
    /// Preset load serialization: reads a settings file's JSON into the parameter registry.
    /// </summary>
    public static class PhotoPresetIO
    {
        /// <summary>
        /// Apply a preset's params into an existing registry object, leaving anything the preset
        /// does not carry explicitly at its current value -- only keys present in the preset
        /// file are overwritten.
        /// </summary>
        public static bool ApplyPresetJson(string text, PhotoParams p, out string error)
        {
            error = null;
            // Checked before parsing, so a missing registry is reported even for valid text.
            if (p == null) { error = "no parameters to load into"; return false; }
            var obj = PhotoJson.Parse(text, out error);
            // Parse signals failure by returning null; its message is kept inside the parentheses,
            // so the caller sees both the plain text and the parser detail.
            if (obj == null) { error = "this does not look like a settings file (" + error + ")"; return false; }
            // Valid JSON that is not an object, such as an array or a bare number, is rejected,
            // because every later step looks up keys.
            if (obj.kind != PhotoJsonValue.Kind.Object) { error = "this does not look like a settings file"; return false; }
            // Accepts both layouts: sections nested under a "params" key, or placed directly at
            // the top level of the object.
            var pj = obj.Get("params") ?? obj;

            // Each section writes to its own part of the registry, so the order does not matter. A
            // section missing from the preset gives null here, and its helper then returns without
            // changing anything.
            ApplyGlobal(pj.Get("global"), p.global);
            ApplyPerspective(pj.Get("perspective"), p.perspective);
            ApplyOutput(pj.Get("output"), p.output);
            ApplyMatte(pj.Get("matte"), p.matte);
            ApplyDepth(pj.Get("depth"), p.depth);
            ApplyHeight(pj.Get("height"), p.height);
            ApplyNormal(pj.Get("normal"), p.normal);
            ApplyCurvature(pj.Get("curvature"), p.curvature);
            ApplyAO(pj.Get("ao"), p.ao);
            ApplyRoughness(pj.Get("roughness"), p.roughness);
            ApplyToksvig(pj.Get("toksvig"), p.toksvig);
            ApplyMetallic(pj.Get("metallic"), p.metallic);
            ApplyAlbedo(pj.Get("albedo"), p.albedo);
            ApplyAlpha(pj.Get("alpha"), p.alpha);
            // Success means only that the text was a JSON object: an empty object "{}" returns
            // true and leaves every value as it was.
            return true;
        }

        /// <summary>The preset's "baseName" label, or null when the text does not parse.</summary>
        public static string ReadBaseName(string text)
        {
            string err;
            var obj = PhotoJson.Parse(text, out err);
            if (obj == null) return null;
            // The fallback is null, so a parsed file without a "baseName" key also yields null.
            return obj.GetString("baseName", null);
        }

        static void ApplyGlobal(PhotoJsonValue j, PhotoGlobalParams t)
        {
            if (j == null || t == null) return;
            // Every field below follows the same pattern: the getter receives the field's own
            // value as its fallback.
            t.seamless = j.GetString("seamless", t.seamless);
            t.feather = j.GetInt("feather", t.feather);
            t.flatten = j.GetBool("flatten", t.flatten);
            t.preBlur = j.GetFloat("preBlur", t.preBlur);
            t.preBlurAmount = j.GetFloat("preBlurAmount", t.preBlurAmount);
        }

        static void ApplyPerspective(PhotoJsonValue j, PhotoPerspectiveParams t)
        {
            if (j == null || t == null) return;
            // Corners are replaced all at once or not at all. Anything other than exactly four
            // entries, each an array of two numbers, returns early and leaves the old corners. For
            // example, a preset with three corners, or with one corner written as [10, "x"],
            // changes nothing.
            var corners = j.Get("corners");
            if (corners == null || corners.kind != PhotoJsonValue.Kind.Array || corners.items == null) return;
            if (corners.items.Count != 4) return;
            // Values are gathered in a fresh array, so a bad entry found late in the loop cannot
            // leave a half-updated corner set in the registry.
            var cs = new float[4][];
            for (int i = 0; i < 4; i++)
            {
                var c = corners.items[i];
                if (c == null || c.kind != PhotoJsonValue.Kind.Array || c.items == null || c.items.Count != 2) return;
                if (c.items[0].kind != PhotoJsonValue.Kind.Number || c.items[1].kind != PhotoJsonValue.Kind.Number) return;
                cs[i] = new[] { (float)c.items[0].numberValue, (float)c.items[1].numberValue };
            }
            t.corners = cs;
        }

        static void ApplyOutput(PhotoJsonValue j, PhotoOutputParams t)
        {
            if (j == null || t == null) return;
            t.mode = j.GetString("mode", t.mode);
            t.size = j.GetInt("size", t.size);
        }

        static void ApplyMatte(PhotoJsonValue j, PhotoMatteParams t)
        {
            if (j == null || t == null) return;
            t.mode = j.GetString("mode", t.mode);
            t.tolerance = j.GetFloat("tolerance", t.tolerance);
            t.feather = j.GetInt("feather", t.feather);
        }

        static void ApplyDepth(PhotoJsonValue j, PhotoDepthParams t)
        {
            if (j == null || t == null) return;
            t.mode = j.GetString("mode", t.mode);
            t.size = j.GetInt("size", t.size);
            t.modelPath = j.GetString("modelPath", t.modelPath);
        }

        static void ApplyHeight(PhotoJsonValue j, PhotoHeightParams t)
        {
            if (j == null || t == null) return;
            t.detailRadius = j.GetInt("detailRadius", t.detailRadius);
            t.lightingRadius = j.GetInt("lightingRadius", t.lightingRadius);
            t.macroAmount = j.GetFloat("macroAmount", t.macroAmount);
            t.contrast = j.GetFloat("contrast", t.contrast);
            t.invert = j.GetBool("invert", t.invert);
            t.clip = j.GetFloat("clip", t.clip);
            t.decontaminate = j.GetFloat("decontaminate", t.decontaminate);
            t.decontamBias = j.GetFloat("decontamBias", t.decontamBias);
            t.edgeAware = j.GetFloat("edgeAware", t.edgeAware);
            t.edgeThreshold = j.GetFloat("edgeThreshold", t.edgeThreshold);
            t.depthAmount = j.GetFloat("depthAmount", t.depthAmount);
            t.detailAmount = j.GetFloat("detailAmount", t.detailAmount);
            t.detailMode = j.GetString("detailMode", t.detailMode);
            t.microAmount = j.GetFloat("microAmount", t.microAmount);
            t.edgeFade = j.GetInt("edgeFade", t.edgeFade);
            t.maxHeight = j.GetFloat("maxHeight", t.maxHeight);
            t.detilt = j.GetString("detilt", t.detilt);
            t.detiltAmount = j.GetFloat("detiltAmount", t.detiltAmount);
            var la = j.Get("lightAzimuth");
            // Three outcomes: an absent key keeps the current azimuth, a number sets it, and a
            // present key of any other kind, such as JSON null, clears it to null.
            if (la != null) t.lightAzimuth = la.kind == PhotoJsonValue.Kind.Number ? (float?)la.numberValue : null;
        }

        static void ApplyNormal(PhotoJsonValue j, PhotoNormalParams t)
        {
            if (j == null || t == null) return;
            t.strength = j.GetFloat("strength", t.strength);
            t.flipY = j.GetBool("flipY", t.flipY);
            t.flipX = j.GetBool("flipX", t.flipX);
        }

        static void ApplyCurvature(PhotoJsonValue j, PhotoCurvatureParams t)
        {
            if (j == null || t == null) return;
            t.radius = j.GetInt("radius", t.radius);
            t.amount = j.GetFloat("amount", t.amount);
        }

        static void ApplyAO(PhotoJsonValue j, PhotoAOParams t)
        {
            if (j == null || t == null) return;
            var radii = j.GetIntArray("radii");
            // An empty or missing list keeps the current radii, so a preset never sets this field
            // to a zero-length array.
            if (radii != null && radii.Length > 0) t.radii = radii;
            t.strength = j.GetFloat("strength", t.strength);
            t.floor = j.GetFloat("floor", t.floor);
        }

        static void ApplyRoughness(PhotoJsonValue j, PhotoRoughnessParams t)
        {
            if (j == null || t == null) return;
            t.detailRadius = j.GetInt("detailRadius", t.detailRadius);
            // The JSON key is "base", not the field name.
            t.baseValue = j.GetFloat("base", t.baseValue);
            t.detailAmount = j.GetFloat("detailAmount", t.detailAmount);
            t.highlightAmount = j.GetFloat("highlightAmount", t.highlightAmount);
            var range = j.GetFloatArray("range");
            // Only a two-element array is accepted, matching the [min, max] pair that roughness
            // generation and Clone read by index.
            if (range != null && range.Length == 2) t.range = range;
            t.invert = j.GetBool("invert", t.invert);
        }

        static void ApplyToksvig(PhotoJsonValue j, PhotoToksvigParams t)
        {
            if (j == null || t == null) return;
            t.footprint = j.GetInt("footprint", t.footprint);
            t.amount = j.GetFloat("amount", t.amount);
            t.power = j.GetFloat("power", t.power);
        }

        static void ApplyMetallic(PhotoJsonValue j, PhotoMetallicParams t)
        {
            if (j == null || t == null) return;
            t.mode = j.GetString("mode", t.mode);
            t.uniformValue = j.GetFloat("uniformValue", t.uniformValue);
            t.satThreshold = j.GetFloat("satThreshold", t.satThreshold);
            t.threshold = j.GetFloat("threshold", t.threshold);
            t.softness = j.GetFloat("softness", t.softness);
            t.binary = j.GetBool("binary", t.binary);
        }

        static void ApplyAlbedo(PhotoJsonValue j, PhotoAlbedoParams t)
        {
            if (j == null || t == null) return;
            t.delightRadius = j.GetInt("delightRadius", t.delightRadius);
            t.delightAmount = j.GetFloat("delightAmount", t.delightAmount);
            t.highlightFix = j.GetFloat("highlightFix", t.highlightFix);
            t.saturation = j.GetFloat("saturation", t.saturation);
        }

        static void ApplyAlpha(PhotoJsonValue j, PhotoAlphaParams t)
        {
            if (j == null || t == null) return;
            t.mode = j.GetString("mode", t.mode);
            t.threshold = j.GetFloat("threshold", t.threshold);
            t.softness = j.GetFloat("softness", t.softness);
            t.invert = j.GetBool("invert", t.invert);
            var key = j.GetFloatArray("keyColor");
            // Only a three-element array is taken as the key color; any other length keeps the
            // current one.
            if (key != null && key.Length == 3) t.keyColor = key;
            t.keyTolerance = j.GetFloat("keyTolerance", t.keyTolerance);
            t.despeckle = j.GetInt("despeckle", t.despeckle);
        }
    }
}
