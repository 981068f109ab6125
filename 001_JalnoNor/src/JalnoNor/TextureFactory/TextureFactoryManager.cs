using System.Collections.Generic;
using UnityEngine;

namespace JalnoNor.TextureFactory
{
    /// <summary>
    /// The texture factory's state and pipeline: the styles (TfGenerator components), the active
    /// one and its saved settings, the seed, the output size and the image layer stack. Generate
    /// runs style -> contrast -> grain -> invert -> brightness -> palette -> image layers.
    /// </summary>
    public class TextureFactoryManager : MonoBehaviour
    {
        [Tooltip("The styles offered; filled from this object's TfGenerator components, or the built-in styles.")]
        public List<TfGenerator> generators = new List<TfGenerator>();
        [Tooltip("Index of the active style in generators.")]
        public int activeIndex;
        [Tooltip("Seed of the generated tile.")]
        public int seed = 1;
        [Tooltip("Side of the tile the output buttons produce.")]
        public int outputSize = 512;

        /// <summary>Image layers laid over the generated base.</summary>
        public readonly TfLayerStack layers = new TfLayerStack();

        readonly Dictionary<string, TfStyleSettings> settings = new Dictionary<string, TfStyleSettings>();

        public void EnsureGenerators()
        {
            generators.RemoveAll(g => g == null);
            if (generators.Count > 0) return;
            generators.AddRange(GetComponents<TfGenerator>());
            if (generators.Count > 0) return;
            generators.Add(gameObject.AddComponent<TfCloudsStyle>());
            generators.Add(gameObject.AddComponent<TfMarbleStyle>());
            generators.Add(gameObject.AddComponent<TfWoodStyle>());
        }

        public TfGenerator Active()
        {
            EnsureGenerators();
            return generators.Count == 0 ? null : generators[Mathf.Clamp(activeIndex, 0, generators.Count - 1)];
        }

        /// <summary>The active style's settings, loaded from PlayerPrefs the first time.</summary>
        public TfStyleSettings ActiveSettings()
        {
            TfGenerator g = Active();
            if (g == null) return new TfStyleSettings();
            if (!settings.TryGetValue(g.id, out TfStyleSettings s))
            {
                s = TfStyleSettings.Load(g);
                settings[g.id] = s;
            }
            return s;
        }

        public void SaveActiveSettings()
        {
            TfGenerator g = Active();
            if (g != null) ActiveSettings().Save(g.id);
        }

        public void RollSeed()
        {
            seed = Random.Range(1, 100000);
        }

        public bool CanGenerate() => Active() != null;

        /// <summary>A new seamless tile of size x size (the caller owns it); null with no style.</summary>
        public Texture2D Generate(int size)
        {
            TfGenerator g = Active();
            if (g == null) return null;
            size = Mathf.Clamp(size, 8, 4096);
            TfStyleSettings s = ActiveSettings();
            TfParams p = new TfParams { seed = (uint)seed, contrast = s.contrast, midpoint = s.midpoint, grain = s.grain, options = new Dictionary<string, string>(s.options) };
            float[] field = g.Generate(size, size, p);
            if (field == null || field.Length != size * size) return null;

            TfField.ApplyContrast(field, s.contrast, s.midpoint);
            if (s.grain > 0d) TfField.AddGrain(field, TfNoise.WhiteNoise(size, size, (uint)seed ^ 0x5bd1e995u), s.grain);
            if (s.invert) TfField.InvertInPlace(field);
            TfField.ApplyBrightness(field, s.brightness);

            Color32[] px = TfColorMap.FlipRows(TfColorMap.FieldToPixels(field, size, size, TfPalettes.Find(s.paletteId)), size, size);
            layers.Composite(px, size);
            return TfField.MakeTexture(px, size, size, "TextureFactory_" + g.id);
        }
    }
}
