namespace JalnoNor.PBR.Photo
{
    /// <summary>
    /// Source preparation: seamless mode ("off" | "wrap" | "make"), its feather (0 = auto),
    /// lighting flattening for "make", and the pre-blur radius and mix.
    /// </summary>
    public class PhotoGlobalParams
    {
        public string seamless = "off";
        public int feather = 0;
        public bool flatten = true;
        public float preBlur = 0f;
        public float preBlurAmount = 1f;

        public PhotoGlobalParams Clone()
        {
            return new PhotoGlobalParams
            {
                seamless = seamless, feather = feather, flatten = flatten,
                preBlur = preBlur, preBlurAmount = preBlurAmount
            };
        }
    }

    /// <summary>
    /// Depth model settings: mode ("off" | "model"), the square inference size and the model file
    /// (null lets the program choose). The library only reads the depth map a caller hands it.
    /// </summary>
    public class PhotoDepthParams
    {
        public string mode = "off";
        public int size = 518;
        public string modelPath = null;

        public PhotoDepthParams Clone()
        {
            return new PhotoDepthParams { mode = mode, size = size, modelPath = modelPath };
        }
    }

    /// <summary>Height settings; PhotoParamSchema describes each field.</summary>
    public class PhotoHeightParams
    {
        public int detailRadius = 0;
        public int lightingRadius = 128;
        public float macroAmount = 0.91f;
        public float contrast = 1f;
        public bool invert = false;
        public float clip = 0.005f;
        public float decontaminate = 0.2f;
        public float decontamBias = 1f;
        public float edgeAware = 1f;
        public float edgeThreshold = 0.011f;
        public float depthAmount = 1f;
        public float detailAmount = 0.3f;
        public string detailMode = "highpass";    // highpass | integrate
        public float microAmount = 0.8f;
        /// <summary>Degrees, 0 = light from the right, 90 = from below; null = estimated.</summary>
        public float? lightAzimuth = null;
        public int edgeFade = 12;
        public string detilt = "off";             // off | plane | quadratic
        public float detiltAmount = 1f;
        public float maxHeight = 1f;

        public PhotoHeightParams Clone()
        {
            return (PhotoHeightParams)MemberwiseClone();
        }
    }

    /// <summary>Curvature: the neighbourhood radius in pixels and the gain on the signal.</summary>
    public class PhotoCurvatureParams
    {
        public int radius = 2;
        public float amount = 4f;

        public PhotoCurvatureParams Clone()
        {
            return new PhotoCurvatureParams { radius = radius, amount = amount };
        }
    }

    /// <summary>Ambient occlusion: sampling radii in pixels, strength and the darkest value.</summary>
    public class PhotoAOParams
    {
        public int[] radii = { 2, 8, 24 };
        public float strength = 1f;
        public float floor = 0f;

        public PhotoAOParams Clone()
        {
            return new PhotoAOParams { radii = (int[])radii.Clone(), strength = strength, floor = floor };
        }
    }

    /// <summary>Albedo: lighting removal radius and amount, highlight repair and saturation.</summary>
    public class PhotoAlbedoParams
    {
        public int delightRadius = 48;
        public float delightAmount = 0.8f;
        public float highlightFix = 0.5f;
        public float saturation = 1f;

        public PhotoAlbedoParams Clone()
        {
            return new PhotoAlbedoParams
            {
                delightRadius = delightRadius, delightAmount = delightAmount,
                highlightFix = highlightFix, saturation = saturation
            };
        }
    }

    /// <summary>Cut-out: mode ("off" | "luminance" | "chromaKey") and its thresholds.</summary>
    public class PhotoAlphaParams
    {
        public string mode = "off";
        public float threshold = 0.35f;
        public float softness = 0.05f;
        public bool invert = false;
        public float[] keyColor = { 0f, 1f, 0f };
        public float keyTolerance = 0.3f;
        public int despeckle = 1;

        public PhotoAlphaParams Clone()
        {
            return new PhotoAlphaParams
            {
                mode = mode, threshold = threshold, softness = softness, invert = invert,
                keyColor = (float[])keyColor.Clone(), keyTolerance = keyTolerance, despeckle = despeckle
            };
        }
    }
}
