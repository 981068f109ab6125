using System.Collections.Generic;

namespace JalnoNor.TextureFactory
{
    /// <summary>
    /// What a style's Generate() receives: the seed, post-processing
    /// params (contrast, midpoint, grain) and the style's option values.
    /// </summary>
    public class TfParams
    {
        public uint seed = 1u;
        public double contrast = 1.0;
        public double midpoint = 0.5;
        public double grain = 0.0;
        // A style's own declared knobs, resolved by id.
        public Dictionary<string, string> options = new Dictionary<string, string>();

        // The value given for this knob, or the fallback when there are no
        // options, the knob has no entry, or its value is empty.
        public string GetOption(string id, string fallback)
        {
            // A null id also yields the fallback.
            if (options == null || id == null) return fallback;
            string value;
            if (!options.TryGetValue(id, out value)) return fallback;
            return string.IsNullOrEmpty(value) ? fallback : value;
        }

        public int GetOptionInt(string id, int fallback)
        {
            string value = GetOption(id, null);
            int parsed;
            // A missing or non-numeric value yields the fallback.
            return value != null && int.TryParse(value, out parsed) ? parsed : fallback;
        }

        public TfParams Clone()
        {
            // The options dictionary is copied, so editing the clone's options leaves the original
            // alone.
            return new TfParams
            {
                seed = seed,
                contrast = contrast,
                midpoint = midpoint,
                grain = grain,
                options = new Dictionary<string, string>(options)
            };
        }
    }
}
