using System;

namespace JalnoNor.TextureFactory
{
    /// <summary>Marble: sine veins across the tile, bent by warped fractal noise.</summary>
    public class TfMarbleStyle : TfGenerator
    {
        void Awake()
        {
            id = "marble";
            label = "Marble";
            defaultPalette = "marble";
            defaultContrast = 1.2;
            options.Add(new TfOption("veins", "Veins", "3").Choice("2", "Few").Choice("3", "Some").Choice("6", "Many"));
        }

        public override float[] Generate(int width, int height, TfParams p)
        {
            float[] warp = TfNoise.WarpedFbm(width, height, new TfFbmOptions { seed = p.seed, baseGrid = 3, octaves = 5, warpAmp = 0.25 });
            int veins = p.GetOptionInt("veins", 3);
            float[] field = new float[width * height];
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    int i = y * width + x;
                    // A whole number of periods along x + y keeps the veins seamless on both axes.
                    double t = (double)x / width + (double)y / height + warp[i] * 2.0;
                    double s = Math.Abs(Math.Sin(t * Math.PI * veins));
                    field[i] = (float)Math.Pow(s, 0.35);
                }
            }
            return field;
        }
    }
}
