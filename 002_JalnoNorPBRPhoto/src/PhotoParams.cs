/*
 * Holds every setting of the photo workflow, one public field per section, plus an optional
 * precomputed depth map. Default keeps each section's own field initialisers. AppDefault
 * overwrites many section fields with the application's values, and ObjectPhoto starts from
 * Default and changes a subset. Clone copies each section through that section's own Clone method.
 */
namespace JalnoNor.PBR.Photo
{
    /// <summary>
    /// Parameters for the photo workflow. Plain data - no UI, no behaviour beyond defaults
    /// and cloning.
    ///
    /// normal keeps its OWN flipX/flipY rather than falling back to height.invert.
    /// </summary>
    public class PhotoParams
    {
        /// <summary>
        /// These field names are the section names PhotoParamAccess resolves by reflection, so
        /// renaming one breaks every "section.field" path that uses it; every section starts
        /// non-null.
        /// </summary>
        public PhotoGlobalParams global = new PhotoGlobalParams();
        public PhotoPerspectiveParams perspective = new PhotoPerspectiveParams();
		public PhotoOutputParams output = new PhotoOutputParams();
        public PhotoMatteParams matte = new PhotoMatteParams();
        public PhotoDepthParams depth = new PhotoDepthParams();
        public PhotoHeightParams height = new PhotoHeightParams();
        public PhotoNormalParams normal = new PhotoNormalParams();
        public PhotoCurvatureParams curvature = new PhotoCurvatureParams();
        public PhotoAOParams ao = new PhotoAOParams();
        public PhotoRoughnessParams roughness = new PhotoRoughnessParams();
		public PhotoToksvigParams toksvig = new PhotoToksvigParams();
        public PhotoMetallicParams metallic = new PhotoMetallicParams();
        public PhotoAlbedoParams albedo = new PhotoAlbedoParams();
        public PhotoAlphaParams alpha = new PhotoAlphaParams();

        /// <summary>
        /// Optional precomputed depth from a loaded model. NOT a pipeline parameter. The caller
        /// fills this in before the run; RunPrepared uses it when it is present and the right
        /// size, falling back to brightness when it is null or is the wrong size.
        /// </summary>
        public PhotoImageGray depthMap;

        /// <summary>
        /// Each section keeps its own initialisers, for example matte off with tolerance 0.18 and
        /// feather 6, and metallic off.
        /// </summary>
        public static PhotoParams Default()
        {
            return new PhotoParams();
        }

        /// <summary>
        /// The application's default settings.
        /// </summary>
        public static PhotoParams AppDefault()
        {
            // Builds a fresh instance on each call, and arrays such as ao.radii, roughness.range
            // and alpha.keyColor are also new each time, so callers can edit the result freely.
            PhotoParams p = new PhotoParams();
            p.global.seamless = "off";
            p.global.feather = 0;
            p.global.flatten = true;
            p.global.preBlur = 3f;
            p.global.preBlurAmount = 0.09f;
            p.output.mode = "source";
            p.output.size = 2048;
            // Turns the automatic matte on; with tolerance 0.6, its colour gate needs the mean
            // subject and background colours to differ by at least 1.8.
            p.matte.mode = "auto";
            p.matte.tolerance = 0.6f;
            p.matte.feather = 32;
            p.depth.mode = "model";
            p.depth.size = 518;
            p.depth.modelPath = null;
            p.height.detailRadius = 0;
            p.height.lightingRadius = 128;
            p.height.macroAmount = 0.91f;
            p.height.contrast = 1.0f;
            p.height.invert = false;
            p.height.clip = 0.005f;
            p.height.decontaminate = 0.2f;
            p.height.decontamBias = 1.0f;
            p.height.edgeAware = 1f;
            p.height.edgeThreshold = 0.011f;
            p.height.depthAmount = 1.0f;
            p.height.detailAmount = 0.30f;
            p.height.detailMode = "highpass";
            p.height.microAmount = 0.8f;
            // A null azimuth shows as "Auto" in PhotoParamAccess.Describe.
            p.height.lightAzimuth = null;
            p.height.edgeFade = 12;
            p.height.detilt = "plane"; // off | plane | quadratic
            p.height.detiltAmount = 0.48f;
            p.height.maxHeight = 0.35f;
            p.normal.strength = 3f;
            p.normal.flipY = false;
            p.normal.flipX = false;
            p.curvature.radius = 2;
            p.curvature.amount = 4;
            p.ao.radii = new int[]{ 2, 8, 24 };
            p.ao.strength = 1.6f;
            p.ao.floor = 0.2f;
            p.roughness.detailRadius = 3;
            p.roughness.baseValue = 0.55f;
            p.roughness.detailAmount = 0.8f;
            p.roughness.highlightAmount = 0.25f;
            p.roughness.range = new float[]{0.15f, 0.95f};
            p.toksvig.footprint = 2;
            p.toksvig.amount = 1f;
            p.toksvig.power = 2f;
            p.metallic.mode = "off";
            p.metallic.uniformValue = 1f;
            p.metallic.satThreshold = 0.25f;
            p.metallic.threshold = 0.55f;
            p.metallic.softness = 0.15f;
            p.metallic.binary = true;
            p.albedo.delightRadius = 48;
            p.albedo.delightAmount = 0.8f;
            p.albedo.highlightFix = 0.5f;
            p.albedo.saturation = 1f;
            p.alpha.mode = "off";
            p.alpha.threshold = 0.35f;
            p.alpha.softness = 0.05f;
            p.alpha.invert = false;
            p.alpha.keyColor = new float[]{0f, 1f, 0f};
            p.alpha.keyTolerance = 0.3f;
            p.alpha.despeckle = 1;
            return p;
        }

        /// <summary>
        /// The copy gets section objects from each section's Clone, separate from this instance's,
        /// but depthMap is assigned directly, so both instances share one image.
        /// </summary>
        public PhotoParams Clone()
        {
            return new PhotoParams
            {
                global = global.Clone(),
                perspective = perspective.Clone(),
				output = output.Clone(),
                matte = matte.Clone(),
                depth = depth.Clone(),
                height = height.Clone(),
                normal = normal.Clone(),
                curvature = curvature.Clone(),
                ao = ao.Clone(),
                roughness = roughness.Clone(),
				toksvig = toksvig.Clone(),
                metallic = metallic.Clone(),
                albedo = albedo.Clone(),
                alpha = alpha.Clone(),

                depthMap = depthMap
            };
        }
		/// <summary>
        /// Defaults for a cutout object on a plain backdrop.
        /// </summary>
        public static PhotoParams ObjectPhoto()
        {
            // Starts from Default rather than AppDefault, so sections not set here, such as
            // curvature, toksvig, albedo and output, keep their field initialisers instead of the
            // application values.
            PhotoParams p = Default();
            p.global.seamless = "off";
            p.global.flatten = false;

            // The tolerance and feather written here equal PhotoMatteParams' own defaults, so they
            // apply only if matte mode is later switched to auto.
            p.matte.mode = "off";
            p.matte.tolerance = 0.18f;
            p.matte.feather = 6;

            p.depth.mode = "model";
            p.depth.size = 518;

            p.height.detailRadius = 2;
            p.height.lightingRadius = 128;
            p.height.macroAmount = 0.7f;   // was 0.91 - gentler macro, less lost detail at unit contrast
            p.height.depthAmount = 1f;
            // Uses "integrate" here where AppDefault uses "highpass".
            p.height.detailMode = "integrate";
            p.height.detailAmount = 0.5f;
            p.height.microAmount = 0.8f;
            p.height.edgeAware = 0f;       // was 1.0 - relief here is the whole point, not silhouette
            p.height.contrast = 1f;
            p.height.decontaminate = 0.2f;
            p.height.clip = 0.005f;
            p.normal.strength = 3f;
            p.normal.flipY = false;
            p.normal.flipX = false;
            p.ao.strength = 1.6f;
            p.ao.floor = 0.2f;
            p.roughness.baseValue = 0.55f;
            p.roughness.detailAmount = 0.8f;
            p.roughness.highlightAmount = 0.25f;
            p.metallic.mode = "off";
            p.alpha.mode = "off";

            return p;
        }
    }
}
