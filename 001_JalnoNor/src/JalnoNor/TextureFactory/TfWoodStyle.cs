using System;

namespace JalnoNor.TextureFactory
{
    /// <summary>Wood grain: long rings along the tile's height, wobbled by noise, with fine fibres.</summary>
    public class TfWoodStyle : TfGenerator
    {
        void Awake()
        {
            id = "wood";
            label = "Wood";
            defaultPalette = "wood";
            options.Add(new TfOption("rings", "Rings", "8").Choice("4", "Wide").Choice("8", "Medium").Choice("16", "Tight"));
        }

        public override float[] Generate(int width, int height, TfParams p)
        {
            float[] wobble = TfNoise.Fbm(width, height, new TfFbmOptions { seed = p.seed, baseGrid = 2, octaves = 4 });
            float[] fibre = TfNoise.ValueNoise(width, height, Math.Max(2, width / 4), p.seed + 7u);
            int rings = p.GetOptionInt("rings", 8);
            float[] field = new float[width * height];
            for (int i = 0; i < field.Length; i++)
            {
                double x = (double)(i % width) / width;
                double t = x * rings + wobble[i] * 3.0;
                double ring = 0.5 + 0.5 * Math.Sin(t * Math.PI * 2.0);
                field[i] = (float)(ring * 0.8 + fibre[i] * 0.2);
            }
            return field;
        }
    }
}
