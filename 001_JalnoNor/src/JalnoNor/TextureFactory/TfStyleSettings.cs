/*
 * Keeps one style's view settings and persists them through PlayerPrefs, under keys built from the
 * style id and a field name. FromDefaults seeds an object from a generator's declared defaults.
 * Load starts from those defaults and overrides each value that has a saved key, while Save writes
 * every field and then flushes. On load, a saved palette id is checked against the palette
 * registry, and each option value is checked against the style's choices before it is used.
 */
using System.Collections.Generic;
using UnityEngine;

namespace JalnoNor.TextureFactory
{
    /// <summary>
    /// One style's adjustable parameters, persisted to Unity PlayerPrefs:
    /// contrast / midpoint / grain / brightness / invert / palette / options,
    /// saved independently per style. Keys are prefixed <c>smp.texfactory.</c>.
    /// </summary>
    public class TfStyleSettings
    {
        public double contrast = 1.0;
        public double midpoint = 0.5;
        public double grain = 0.0;
        public string paletteId = "none";
        public double brightness = 0.0;
        public bool invert = false;
        public Dictionary<string, string> options = new Dictionary<string, string>();

        // A style's declared defaults — used for a style with nothing saved yet.
        public static TfStyleSettings FromDefaults(TfGenerator g)
        {
            var s = new TfStyleSettings();
            s.contrast = g.defaultContrast;
            s.midpoint = g.defaultMidpoint;
            s.grain = g.defaultGrain;
            s.paletteId = string.IsNullOrEmpty(g.defaultPalette) ? "none" : g.defaultPalette;
            for (int i = 0; i < g.options.Count; ++i)
            {
                s.options[g.options[i].id] = g.options[i].defaultValue;
            }
            return s;
        }

        /// <summary>
        /// For example, style id "clouds" and field "opt.scale" give
        /// smp.texfactory.clouds.opt.scale; the opt. prefix keeps option keys from colliding with
        /// the fixed field keys.
        /// </summary>
        static string Key(string styleId, string field)
        {
            return "smp.texfactory." + styleId + "." + field;
        }

        public void Save(string styleId)
        {
            // PlayerPrefs has no double type, so these values are narrowed to float and may come
            // back slightly changed after a reload.
            PlayerPrefs.SetFloat(Key(styleId, "contrast"), (float)contrast);
            PlayerPrefs.SetFloat(Key(styleId, "midpoint"), (float)midpoint);
            PlayerPrefs.SetFloat(Key(styleId, "grain"), (float)grain);
            PlayerPrefs.SetFloat(Key(styleId, "brightness"), (float)brightness);
            PlayerPrefs.SetInt(Key(styleId, "invert"), invert ? 1 : 0);
            PlayerPrefs.SetString(Key(styleId, "palette"), paletteId ?? "none");
            foreach (var kv in options)
            {
                // Only the keys present in the dictionary are written. A null value is stored as
                // an empty string, which Load then rejects unless some choice has an empty value.
                PlayerPrefs.SetString(Key(styleId, "opt." + kv.Key), kv.Value ?? "");
            }
            PlayerPrefs.Save();
        }

        public static TfStyleSettings Load(TfGenerator g)
        {
            TfStyleSettings s = FromDefaults(g);
            string id = g.id;
            s.contrast = PlayerPrefs.GetFloat(Key(id, "contrast"), (float)s.contrast);
            s.midpoint = PlayerPrefs.GetFloat(Key(id, "midpoint"), (float)s.midpoint);
            s.grain = PlayerPrefs.GetFloat(Key(id, "grain"), (float)s.grain);
            s.brightness = PlayerPrefs.GetFloat(Key(id, "brightness"), (float)s.brightness);
            s.invert = PlayerPrefs.GetInt(Key(id, "invert"), 0) != 0;
            string pid = PlayerPrefs.GetString(Key(id, "palette"), s.paletteId);
            // Drop a saved palette id that no longer exists in the registry.
            s.paletteId = TfPalettes.Find(pid).id == pid ? pid : s.paletteId;
            for (int k = 0; k < g.options.Count; ++k)
            {
                TfOption opt = g.options[k];
                string v = PlayerPrefs.GetString(Key(id, "opt." + opt.id), opt.defaultValue);
                bool valid = false;
                // An option with no choices never validates, so it always reloads as its default
                // value.
                for (int i = 0; i < opt.choices.Count; ++i)
                {
                    if (opt.choices[i].value == v) { valid = true; break; }
                }
                s.options[opt.id] = valid ? v : opt.defaultValue; // never a value the style won't accept
            }
            return s;
        }
    }
}
