namespace JalnoNor.TextureFactory
{
    /// <summary>Soft seamless clouds: fractal value noise, optionally domain-warped into swirls.</summary>
    public class TfCloudsStyle : TfGenerator
    {
        void Awake()
        {
            id = "clouds";
            label = "Clouds";
            defaultPalette = "none";
            options.Add(new TfOption("scale", "Scale", "4").Choice("2", "Large").Choice("4", "Medium").Choice("8", "Small"));
            options.Add(new TfOption("swirl", "Swirl", "off").Choice("off", "Off").Choice("on", "On"));
        }

        public override float[] Generate(int width, int height, TfParams p)
        {
            TfFbmOptions o = new TfFbmOptions { seed = p.seed, baseGrid = p.GetOptionInt("scale", 4), octaves = 6 };
            float[] field = p.GetOption("swirl", "off") == "on" ? TfNoise.WarpedFbm(width, height, o) : TfNoise.Fbm(width, height, o);
            TfField.NormalizeInPlace(field);
            return field;
        }
    }
}
