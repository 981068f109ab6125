using System;

namespace JalnoNor.PBR.Photo
{
    /// <summary>
    /// Orchestration: the photo run, end to end - prepare the source, then derive every map
    /// from it.
    /// </summary>
    public static class PhotoPipeline
    {
        public static PhotoMapSet RunPipeline(PhotoImageRGBA source, PhotoParams parameters)
        {
            // Cloned first, so nothing in the run can change the caller's parameters.
            PhotoParams p = parameters != null ? parameters.Clone() : PhotoParams.Default();
            PhotoImageRGBA prepared = PrepareSource(source, p);

            return RunPrepared(prepared, p);
        }

        public static PhotoMapSet RunPipeline(PhotoImageRGBA source)
        {
            return RunPipeline(source, null);
        }

        /// <summary>
        /// Only the preparation half of RunPipeline, split out so a caller can prepare the
        /// source once and run the maps separately.
        ///
        /// preparedParams is the parameter clone RunPrepared must receive, so both halves see
        /// the same settings.
        /// </summary>
        public static PhotoImageRGBA Prepare(PhotoImageRGBA source, PhotoParams parameters, out PhotoParams preparedParams)
        {
            // The clone is returned through out so RunPrepared can reuse the exact settings
            // preparation used.
            preparedParams = parameters != null ? parameters.Clone() : PhotoParams.Default();
            return PrepareSource(source, preparedParams);
        }

        public static PhotoMapSet RunPrepared(PhotoImageRGBA source, PhotoParams p)
        {
            PhotoImageGray subjectMatte = PhotoMatte.SubjectMatte(source, p.matte);

            // A depth map is used only when it matches the prepared size exactly; rectify or
            // resize change that size, so the map must be made from the prepared image.
            PhotoImageGray depthFromModel = p.depthMap;
            if (depthFromModel != null && (depthFromModel.w != source.w || depthFromModel.h != source.h))
                depthFromModel = null;

            PhotoImageGray height = PhotoHeight.GenerateHeight(source, p.height, subjectMatte, depthFromModel);
            PhotoImageGray curvature = PhotoCurvature.GenerateCurvature(height, p.curvature);
            PhotoImageGray ao = PhotoAO.GenerateAO(height, p.ao);
            // Normal is built before roughness because the Toksvig step reads it.
            PhotoImageRGBA normal = PhotoNormal.GenerateNormal(height, p.normal);
            PhotoImageRGBA albedo = PhotoAlbedo.GenerateAlbedo(source, p.albedo);
            PhotoImageGray metallic = PhotoMetallic.GenerateMetallic(source, p.metallic);
            PhotoImageGray alpha = PhotoAlpha.GenerateAlpha(source, p.alpha);

            PhotoImageGray roughness = PhotoRoughness.GenerateRoughness(source, p.roughness);
            // The Toksvig pass replaces the roughness result, so the map set holds the corrected
            // roughness, not the raw one.
            roughness = PhotoToksvig.ApplyToksvig(roughness, normal, p.toksvig);

            return new PhotoMapSet
            {
                parameters = p,
                source = source,

                subjectMatte = subjectMatte,
                height = height,
                curvature = curvature,
                ao = ao,
                normal = normal,
                albedo = albedo,
                roughness = roughness,
                metallic = metallic,
                alpha = alpha
            };
        }

        public static PhotoImageRGBA PrepareSource(PhotoImageRGBA source, PhotoParams p)
        {
            PhotoImageRGBA working = source;
            // A null perspective section skips rectification instead of throwing.
            if (p.perspective != null && !PhotoPerspective.IsIdentity(p.perspective.corners))
                working = PhotoPerspective.Rectify(working, p.perspective.corners);

            // Resolved once up front: seamless runs between the resample and the pre-blur, so
            // the blur still smooths the blended edges.
            int outW, outH;
            PhotoResample.TargetSize(working.w, working.h, p.output, out outW, out outH);
            if (outW != working.w || outH != working.h)
                working = PhotoResample.ResizeRGBA(working, outW, outH);

            // Every mode returns a clone or a new image except "off" with wrap already false,
            // which returns the same instance.
            working = ApplySeamless(working, p.global);

            return ApplyPreBlur(working, p.global);
        }

        /// <summary>
        /// Blur applied to the source before anything else measures it.
        ///
        /// - preBlur is the blur radius in pixels of the PREPARED source; under 1 does nothing.
        /// - preBlurAmount is how much of it is mixed back in: 0 is no change, 1 returns the
        ///   full blur. In between, only the color channels are blended and alpha is kept.
        /// </summary>
        public static PhotoImageRGBA ApplyPreBlur(PhotoImageRGBA source, PhotoGlobalParams g)
        {
            float radius = g != null ? g.preBlur : 0f;
            // Cast to int below, so a radius under 1 would become 0.
            if (radius < 1f) return source;
            // When g is null this line is never reached, because the radius check above has
            // already returned.
            float amount = g != null ? g.preBlurAmount : 1f;
            if (amount <= 0f) return source;

            PhotoImageRGBA blurred = PhotoImageOps.BlurRGBA(source, (int)radius, 3);
            // At full amount, the blurred image is returned whole, alpha included.
            if (amount >= 1f) return blurred;

            PhotoImageRGBA comp = source.Clone();
            for (int i = 0; i < comp.data.Length; i += 4)
            {
                // Channel i+3, alpha, is left untouched. For example, at amount 0.25, a channel of
                // 0.8 blurred to 0.4 becomes 0.7.
                comp.data[i] += (blurred.data[i] - comp.data[i]) * amount;
                comp.data[i+1] += (blurred.data[i+1] - comp.data[i+1]) * amount;
                comp.data[i+2] += (blurred.data[i+2] - comp.data[i+2]) * amount;
            }
            return comp;
        }

        public static PhotoImageRGBA ApplySeamless(PhotoImageRGBA source, PhotoGlobalParams g)
        {
            string mode = g != null && g.seamless != null ? g.seamless : "off";
            if (mode == "off")
            {
                // Off still clears the wrap flag, so later steps stop treating the image as
                // tiling.
                if (!source.wrap) return source;
                PhotoImageRGBA shallow = source.Clone();
                shallow.wrap = false;
                return shallow;
            }
            if (mode == "wrap")
            {
                PhotoImageRGBA marked = source.Clone();
                marked.wrap = true;
                return marked;
            }
            if (mode == "make")
                return PhotoSeamless.MakeSeamless(source, g.feather > 0 ? g.feather : 0, g.flatten);
            // Any other mode string throws, rather than silently doing nothing.
            throw new ArgumentException("Unknown seamless mode: " + mode);
        }
    }
}
