/*
 * Tests for the photo parameters, which are reached by section and field names through schema rows
 * and the PhotoParamAccess accessors. Two local helpers turn a PhotoParams into preset JSON by
 * walking the schema rows, grouping them by section and writing each value under its jsonKey. The
 * round-trip test writes that text to a temporary file and applies it to a Default instance with
 * PhotoPresetIO. It then compares every row's Describe string between the saved and loaded
 * parameters. The last test drives the PhotoJson parser directly, on valid input and on a set of
 * malformed strings.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using JalnoNor.PBR.Photo;
using Xunit;

namespace JalnoNor.Tests
{
    /// <summary>Photo parameters: schema keys, access by key, preset files and the JSON reader.</summary>
    public class PhotoParamsTests
    {
        [Fact]
        public void Access_ReadsAndWritesEverySchemaKey()
        {
            // AppDefault is used because its lightAzimuth starts unset and its ao radii are 2, 8,
            // 24, which the checks below rely on.
            PhotoParams p = PhotoParams.AppDefault();
            // Every row of the schema names a real field of its section.
            Assert.All(PhotoParamSchema.AllRows(), r => Assert.NotNull(PhotoParamAccess.Field(r.section, r.field)));
            // Describe returns "-" for a field it cannot resolve (see the unknown-key test), so
            // this shows that every schema row can be read and formatted.
            Assert.All(PhotoParamSchema.AllRows(), r => Assert.NotEqual("-", PhotoParamAccess.Describe(p, r.section, r.field)));

            string reason;
            // Set takes the value as an object and reports success plus a reason through the out
            // parameter.
            Assert.True(PhotoParamAccess.Set(p, "height", "contrast", 2.5f, out reason));
            Assert.Equal(2.5f, p.height.contrast);
            // radii is an int array, not an int, so GetInt does not read it and hands back the
            // fallback 7.
            Assert.Equal(7, PhotoParamAccess.GetInt(p, "ao", "radii", 7));
            Assert.Equal("2, 8, 24", PhotoParamAccess.Describe(p, "ao", "radii"));
            // An unset nullable float is described as "Auto".
            Assert.Equal("Auto", PhotoParamAccess.Describe(p, "height", "lightAzimuth"));
            // With the flag true, SetNullableFloat stores 90, and GetNullableFloat reports through
            // set that a value is present.
            Assert.True(PhotoParamAccess.SetNullableFloat(p, "height", "lightAzimuth", true, 90f, out reason));
            bool set;
            Assert.Equal(90f, PhotoParamAccess.GetNullableFloat(p, "height", "lightAzimuth", out set));
            Assert.True(set);
        }

        [Fact]
        public void Access_RefusesUnknownKeysAndWrongTypes()
        {
            PhotoParams p = PhotoParams.Default();
            string reason;
            Assert.False(PhotoParamAccess.Set(p, "height", "sharpness", 1f, out reason));
            Assert.Equal("no such field: height.sharpness", reason);
            // An int is not converted to a float field: the call fails, the reason names the CLR
            // types Single and Int32, and contrast keeps its value of 1.
            Assert.False(PhotoParamAccess.Set(p, "height", "contrast", 2, out reason));
            Assert.Equal("height.contrast is Single, not Int32", reason);
            Assert.Equal(1f, p.height.contrast);
            // Get returns null for a field its section does not have.
            Assert.Null(PhotoParamAccess.Get(p, "lighting", "radius"));
            Assert.Equal("-", PhotoParamAccess.Describe(p, "height", "sharpness"));
            // A null field name finds no schema row.
            Assert.Null(PhotoParamSchema.Find("height", null));
        }

        /// <summary>A preset file as the loader reads it, written from the schema's JSON keys.</summary>
        static string PresetJson(PhotoParams p, string baseName)
        {
            // Builds one JSON object per section, keyed by each row's jsonKey, so the text uses
            // the same keys the loader reads rather than the C# field names.
            var sections = PhotoParamSchema.AllRows().GroupBy(r => r.section).Select(g => "\"" + g.Key + "\": {"
                + string.Join(", ", g.Select(r => "\"" + r.jsonKey + "\": " + Json(PhotoParamAccess.Get(p, r.section, r.field)))) + "}");
            return "{\"baseName\": \"" + baseName + "\", \"params\": {" + string.Join(",\n", sections) + "}}";
        }

        /// <summary>
        /// Floats use the "R" format with the invariant culture, so they read back exactly and
        /// always with a decimal point. Strings are quoted as they are, with no escaping. Other
        /// values, such as ints, go through Convert.ToString with the invariant culture.
        /// </summary>
        static string Json(object v)
        {
            switch (v)
            {
                case null: return "null";
                // bool is written in lower case here, because Convert.ToString would produce
                // "True".
                case bool b: return b ? "true" : "false";
                case string s: return "\"" + s + "\"";
                case float f: return f.ToString("R", CultureInfo.InvariantCulture);
                case float[] fa: return "[" + string.Join(", ", fa.Select(x => Json(x))) + "]";
                case int[] ia: return "[" + string.Join(", ", ia) + "]";
                default: return Convert.ToString(v, CultureInfo.InvariantCulture);
            }
        }

        [Fact]
        public void Preset_SavedAndLoadedBackKeepsEveryValue()
        {
            PhotoParams saved = PhotoParams.AppDefault();
            saved.height.lightAzimuth = 45f;
            saved.roughness.baseValue = 0.42f;
            saved.roughness.invert = true;
            saved.ao.radii = new[] { 1, 4, 9 };
            saved.alpha.keyColor = new[] { 0.1f, 0.2f, 0.3f };
            // A Guid makes the temporary file name unique, and the file is deleted as soon as it
            // has been read.
            string path = Path.Combine(Path.GetTempPath(), "photo-preset-" + Guid.NewGuid() + ".json");
            File.WriteAllText(path, PresetJson(saved, "Bricks"));
            string text = File.ReadAllText(path);
            File.Delete(path);

            // The preset is loaded into Default rather than AppDefault, so any values the two
            // differ on must come from the file.
            PhotoParams loaded = PhotoParams.Default();
            string error;
            Assert.True(PhotoPresetIO.ApplyPresetJson(text, loaded, out error), error);

            Assert.Equal("Bricks", PhotoPresetIO.ReadBaseName(text));
            // Each side is prefixed with the row's path, so a failure names the row that did not
            // survive the round trip.
            Assert.All(PhotoParamSchema.AllRows(), r => Assert.Equal(
                r.Path() + "=" + PhotoParamAccess.Describe(saved, r.section, r.field),
                r.Path() + "=" + PhotoParamAccess.Describe(loaded, r.section, r.field)));
        }

        [Fact]
        public void Preset_MalformedIsRefusedAndUnknownOrMistypedKeysAreSkipped()
        {
            PhotoParams p = PhotoParams.Default();
            string error;
            // A trailing comma is a parse error, so the message carries a parenthesised detail. A
            // top-level array parses but is not an object, so its message has no detail.
            Assert.False(PhotoPresetIO.ApplyPresetJson("{\"height\": {\"contrast\": 2,}}", p, out error));
            Assert.StartsWith("this does not look like a settings file (", error);
            Assert.False(PhotoPresetIO.ApplyPresetJson("[1, 2]", p, out error));
            Assert.Equal("this does not look like a settings file", error);
            // ReadBaseName gives null for text that is not JSON.
            Assert.Null(PhotoPresetIO.ReadBaseName("not json"));

            // A bare parameter object (no "params" wrapper) is read too; what it cannot use is left alone.
            string bare = "{\"height\": {\"contrast\": \"high\", \"sharpness\": 3, \"clip\": 0.01, \"lightAzimuth\": null},"
                + " \"lighting\": {}, \"ao\": {\"radii\": []}, \"perspective\": {\"corners\": [[0, 0], [1, 0], [1, 1]]},"
                + " \"roughness\": {\"range\": [0.2, 0.5, 0.9]}, \"alpha\": {\"keyColor\": [1, 0]}}";
            p.height.lightAzimuth = 30f;
            // Tracing the bare object: contrast "high" is a string and sharpness is unknown, so
            // both are skipped and contrast stays 1. clip becomes 0.01, and null clears the
            // lightAzimuth of 30. An empty radii, three perspective corners, a three-value range
            // and a two-value keyColor are all left at their defaults.
            Assert.True(PhotoPresetIO.ApplyPresetJson(bare, p, out error));
            Assert.Equal((1f, 0.01f, (float?)null), (p.height.contrast, p.height.clip, p.height.lightAzimuth));
            Assert.Equal(new[] { 2, 8, 24 }, p.ao.radii);
            Assert.True(PhotoPerspective.IsIdentity(p.perspective.corners));
            Assert.Equal(new[] { 0.15f, 0.95f }, p.roughness.range);
            Assert.Equal(new[] { 0f, 1f, 0f }, p.alpha.keyColor);
        }

        [Fact]
        public void Json_ReadsStringsNumbersAndNestingStrictly()
        {
            string error;
            PhotoJsonValue v = PhotoJson.Parse(" {\"s\": \"a\\\"b\\u0041\\n\", \"n\": [-1.5e2, 0, 3], \"o\": {\"t\": true}, \"z\": null} ", out error);
            Assert.Equal("a\"bA\n", v.GetString("s", null));
            // -1.5e2 reads as -150.
            Assert.Equal(new[] { -150f, 0f, 3f }, v.GetFloatArray("n"));
            Assert.True(v.Get("o").GetBool("t", false));
            Assert.Equal(PhotoJsonValue.Kind.Null, v.Get("z").kind);
            // A missing key returns the given fallback.
            Assert.Equal(5, v.GetInt("missing", 5));

            // Each malformed input must return null together with a non-empty error: empty text,
            // trailing text, a missing colon, an unclosed array, an unclosed string, a misspelt
            // literal and a lone minus sign.
            foreach (string bad in new[] { "", "{\"a\": 1} x", "{\"a\" 1}", "[1, 2", "\"open", "{\"a\": tru}", "-" })
            {
                Assert.Null(PhotoJson.Parse(bad, out error));
                Assert.False(string.IsNullOrEmpty(error));
            }
        }
    }
}
