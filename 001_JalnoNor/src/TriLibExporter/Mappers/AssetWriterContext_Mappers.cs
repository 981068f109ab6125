/*
 * Turns Unity materials into exporter Material objects and writes their textures out as PNG data.
 * Each concrete mapper matches shaders by name in IsCompatible, then its Map gets the shared
 * exported Material through the MaterialGroup and copies floats, colors and textures into it under
 * GenericMaterialProperty keys. The base-class texture helpers convert a Unity texture to RGBA32
 * pixels, optionally keeping one channel or repacking a normal map. They name the result under the
 * writer's FileDirectory, save it unless textures are embedded, and cache it in the context's
 * TextureMapping, keyed by texture and channel index. Saving goes to a stream from the
 * ExternalDataMapper when it returns one, otherwise to a file on disk.
 */
using System;
using System.IO;
using TriLibExporter.Objects;
using UnityEngine;
using Material = UnityEngine.Material;
using Texture = UnityEngine.Texture;

namespace TriLibExporter.Mappers
{
    /// <summary>Represents an Autodesk Interactive Material Mapper for the exporter.</summary>
    public class AutodeskInteractiveExporterMaterialMapper : ExporterMaterialMapper
    {
        public override int Priority => 1;

        /// <summary>
        /// Matches only this exact shader name, so any name with a prefix or suffix is left to
        /// other mappers.
        /// </summary>
        public override bool IsCompatible(AssetWriterContext context, Material material) => material.shader.name == "Autodesk Interactive";

        public override void Map(ExporterMaterialMapperContext materialMapperContext)
        {
            var unityMaterial = materialMapperContext.UnityMaterial;
            // Returns the exported Material already made for this Unity material if there is one,
            // otherwise a new one, and stores it in the group's slot at Index; the setters below
            // then overwrite its entries.
            var material = materialMapperContext.MaterialGroup.LoadMaterial(materialMapperContext.AssetWriterContext, materialMapperContext.Index, materialMapperContext.AssetWriterContext.MaterialMapping, unityMaterial);
            material.SetFloat(GenericMaterialProperty.Metallic, unityMaterial.GetFloatSafe("_Metallic"));
            // Stored as the complement of _Glossiness, so a material value of 0.3 is written as
            // 0.7.
            material.SetFloat(GenericMaterialProperty.Glossiness, 1f - unityMaterial.GetFloatSafe("_Glossiness"));
            material.SetColor(GenericMaterialProperty.DiffuseColor, unityMaterial.GetColorSafe("_Color"));
            material.SetColor(GenericMaterialProperty.EmissionColor, unityMaterial.GetColorSafe("_EmissionColor"));
            // The two-argument overload copies all four channels unchanged and caches under
            // (texture, -1).
            material.SetTexture(GenericMaterialProperty.DiffuseMap, GetTextureData(materialMapperContext.AssetWriterContext, unityMaterial.GetTextureSafe("_MainTex")));
            material.SetTexture(GenericMaterialProperty.NormalMap, GetNormalTextureData(materialMapperContext.AssetWriterContext, unityMaterial.GetTextureSafe("_BumpMap")));
            // Keeps only channel 0 (red) of _MetallicGlossMap, inverted per pixel, and caches it
            // under (texture, 0).
            material.SetTexture(GenericMaterialProperty.GlossinessMap, GetTextureData(materialMapperContext.AssetWriterContext, unityMaterial.GetTextureSafe("_MetallicGlossMap"), 0, true));
            material.SetTexture(GenericMaterialProperty.MetallicMap, GetTextureData(materialMapperContext.AssetWriterContext, unityMaterial.GetTextureSafe("_SpecGlossMap")));
            material.SetTexture(GenericMaterialProperty.OcclusionMap, GetTextureData(materialMapperContext.AssetWriterContext, unityMaterial.GetTextureSafe("_OcclusionMap")));
            material.SetTexture(GenericMaterialProperty.EmissionMap, GetTextureData(materialMapperContext.AssetWriterContext, unityMaterial.GetTextureSafe("_EmissionMap")));
            material.SetTexture(GenericMaterialProperty.DisplacementMap, GetTextureData(materialMapperContext.AssetWriterContext, unityMaterial.GetTextureSafe("_ParallaxMap")));
        }
    }

    /// <summary>Represents an Exporter Material Mapper.</summary>
    public abstract class ExporterMaterialMapper : ScriptableObject
    {
        /// <summary>
        /// Across the mappers here the values are Standard 0, Autodesk Interactive 1, URP 2 and
        /// HDRP 3, each a constant for every material.
        /// </summary>
        public abstract int Priority { get; }

        public abstract bool IsCompatible(AssetWriterContext context, Material material);

        public abstract void Map(ExporterMaterialMapperContext materialMapperContext);

        public static byte[] GetPNGData(Objects.Texture texture)
        {
            // Throws for a null texture and also for a texture whose pixel array is null, both
            // reported under the texture parameter name.
            if (texture?.Data is null)
            {
                throw new ArgumentNullException(nameof(texture));
            }
            // Encodes the Color32 pixels as an 8-bit sRGB RGBA PNG sized by the stored Width and
            // Height.
            return ImageConversion.EncodeArrayToPNG(texture.Data, UnityEngine.Experimental.Rendering.GraphicsFormat.R8G8B8A8_SRGB, (uint)texture.Width, (uint)texture.Height);
        }

        public static void SaveTexture(AssetWriterContext assetWriterContext, Objects.Texture texture)
        {
            // Encoding happens first, so a null texture or pixel array throws before any stream or
            // file is touched.
            var data = GetPNGData(texture);
            if (assetWriterContext.Options.ExternalDataMapper != null)
            {
                // The mapper receives the path set earlier by UpdateTexturePath as a suggestion; a
                // null result falls back to writing that path on disk.
                var stream = assetWriterContext.Options.ExternalDataMapper.Map(assetWriterContext, texture.Path);
                if (stream != null)
                {
                    stream.Write(data);
                    // Returning here skips the file write, so when a stream is given the PNG goes
                    // only to that stream.
                    return;
                }
            }
            // Replaces any existing file at the path; the target directory has to exist already or
            // the write throws.
            File.WriteAllBytes(texture.Path, data);
        }

        protected static Objects.Texture GetNormalTextureData(AssetWriterContext assetWriterContext, Texture texture)
        {
            // With texture export off nothing is converted, saved or cached, and callers get null,
            // which Material.SetTexture ignores.
            if (!assetWriterContext.Options.ExportTextures)
            {
                return null;
            }
            // The normal and plain variants share the cache key (texture, -1), so whichever of them
            // runs first is the one returned for that texture afterwards.
            if (texture != null && assetWriterContext.TextureMapping.TryGetValue((texture, -1), out var outputTexture))
            {
                return outputTexture;
            }
            // A null texture, or one AsRGBA32 cannot turn into a Texture2D, yields null and
            // nothing is cached for it.
            if (!ConvertTexture(texture, out var finalTexture2D))
            {
                return null;
            }
            var colors = finalTexture2D.GetPixels32();
            // Rebuilds each pixel from two stored components: alpha moves to red, green stays,
            // blue is computed from alpha and green by AxisUtils.ReconstructZ, and alpha is forced
            // to 255.
            for (var i = 0; i < colors.Length; i++)
            {
                // Both inputs are read into locals before red and alpha are overwritten, since the
                // blue computation needs the original alpha.
                var g = colors[i].g;
                var a = colors[i].a;
                colors[i].r = a;
                colors[i].b = AxisUtils.ReconstructZ(a, g);
                colors[i].a = 255;
            }
            // No postfix is passed, so the output is named after the source texture alone and may
            // gain a _N suffix if that name is already taken.
            outputTexture = new Objects.Texture(assetWriterContext, texture, colors);
            // The path has to be set before SaveTexture, which writes to it or hands it to the
            // external mapper.
            UpdateTexturePath(assetWriterContext, outputTexture);
            // When textures are embedded only the in-memory pixels are kept and no PNG is written.
            if (!assetWriterContext.Options.EmbedTextures)
            {
                SaveTexture(assetWriterContext, outputTexture);
            }
            // Added only after a successful save, so if saving throws the texture stays uncached
            // and a later call converts it again.
            assetWriterContext.TextureMapping.Add((texture, -1), outputTexture);
            return outputTexture;
        }

        /// <summary>
        /// Produces a single-channel texture: the source channel at channelIndex (0 red, 1 green, 2
        /// blue, 3 alpha, as Color32 indexes them) is copied into the red channel of a fresh array.
        /// </summary>
        protected static Objects.Texture GetTextureData(AssetWriterContext assetWriterContext, Texture texture, int channelIndex, bool invertChannel = false, Color? mixWithColor = default)
        {
            if (!assetWriterContext.Options.ExportTextures)
            {
                return null;
            }
            // The key includes channelIndex, so one texture can yield several distinct outputs;
            // invertChannel is not part of the key, so the first call for a texture and channel
            // decides whether the cached copy is inverted.
            if (texture != null && assetWriterContext.TextureMapping.TryGetValue((texture, channelIndex), out var outputTexture))
            {
                return outputTexture;
            }
            if (!ConvertTexture(texture, out var finalTexture2D))
            {
                return null;
            }
            var colors = finalTexture2D.GetPixels32();
            // A new array starts all zero and only index 0 (red) is written below, so green, blue
            // and alpha of every output pixel stay 0.
            var newColors = new Color32[colors.Length];
            if (invertChannel)
            {
                for (var i = 0; i < colors.Length; i++)
                {
                    // Example: a source value of 200 becomes 55, and 0 becomes 255.
                    newColors[i][0] = (byte)(255 - colors[i][channelIndex]);
                }
            }
            else
            {
                for (var i = 0; i < colors.Length; i++)
                {
                    newColors[i][0] = colors[i][channelIndex];
                }
            }
            // channelIndex becomes the name postfix, so channel 3 of a texture named Rock is named
            // Rock3.
            outputTexture = new Objects.Texture(assetWriterContext, texture, newColors, channelIndex.ToString());
            UpdateTexturePath(assetWriterContext, outputTexture);
            if (!assetWriterContext.Options.EmbedTextures)
            {
                SaveTexture(assetWriterContext, outputTexture);
            }
            assetWriterContext.TextureMapping.Add((texture, channelIndex), outputTexture);
            return outputTexture;
        }

        protected static Objects.Texture GetTextureData(AssetWriterContext assetWriterContext, Texture texture)
        {
            if (!assetWriterContext.Options.ExportTextures)
            {
                return null;
            }
            if (texture != null && assetWriterContext.TextureMapping.TryGetValue((texture, -1), out var outputTexture))
            {
                return outputTexture;
            }
            if (!ConvertTexture(texture, out var finalTexture2D))
            {
                return null;
            }
            var colors = finalTexture2D.GetPixels32();
            outputTexture = new Objects.Texture(assetWriterContext, texture, colors);
            UpdateTexturePath(assetWriterContext, outputTexture);
            if (!assetWriterContext.Options.EmbedTextures)
            {
                SaveTexture(assetWriterContext, outputTexture);
            }
            assetWriterContext.TextureMapping.Add((texture, -1), outputTexture);
            return outputTexture;
        }

        /// <summary>
        /// Reports false instead of throwing when there is no texture or the RGBA32 conversion
        /// gives nothing; every caller then returns null.
        /// </summary>
        private static bool ConvertTexture(Texture texture, out Texture2D finalTexture2D)
        {
            if (texture is null)
            {
                finalTexture2D = null;
                return false;
            }
            finalTexture2D = texture.AsRGBA32();
            if (finalTexture2D == null)
            {
                return false;
            }
            return true;
        }

        private static void UpdateTexturePath(AssetWriterContext assetWriterContext, Objects.Texture outputTexture)
        {
            // Example: FileDirectory out and name Rock3 give out/Rock3.png before sanitizing; an
            // empty or whitespace name, which happens for an unnamed source texture with no
            // postfix, is replaced by a new GUID, so each such texture gets its own file.
            outputTexture.Path = FileUtil.SanitizePath(assetWriterContext.FileDirectory + "/" + (string.IsNullOrWhiteSpace(outputTexture.Name) ? Guid.NewGuid().ToString() : outputTexture.Name) + ".png");
        }
    }

    /// <summary>Represents an HDRP Material Mapper for the exporter.</summary>
    public class HDRPExporterMaterialMapper : ExporterMaterialMapper
    {
        public override int Priority => 3;

        /// <summary>
        /// Any shader whose name starts with HDRP/ matches, so this mapper covers that whole
        /// family.
        /// </summary>
        public override bool IsCompatible(AssetWriterContext context, Material material) => material.shader.name.StartsWith("HDRP/");

        public override void Map(ExporterMaterialMapperContext materialMapperContext)
        {
            var unityMaterial = materialMapperContext.UnityMaterial;
            var material = materialMapperContext.MaterialGroup.LoadMaterial(materialMapperContext.AssetWriterContext, materialMapperContext.Index, materialMapperContext.AssetWriterContext.MaterialMapping, unityMaterial);
            material.SetFloat(GenericMaterialProperty.Metallic, unityMaterial.GetFloatSafe("_Metallic"));
            // Smoothness is copied as is here, unlike the Autodesk mapper, which stores the
            // complement.
            material.SetFloat(GenericMaterialProperty.Glossiness, unityMaterial.GetFloatSafe("_Smoothness"));
            material.SetColor(GenericMaterialProperty.DiffuseColor, unityMaterial.GetColorSafe("_Color"));
            material.SetColor(GenericMaterialProperty.EmissionColor, unityMaterial.GetColorSafe("_EmissiveColor"));
            material.SetTexture(GenericMaterialProperty.DiffuseMap, GetTextureData(materialMapperContext.AssetWriterContext, unityMaterial.GetTextureSafe("_BaseColorMap")));
            material.SetTexture(GenericMaterialProperty.NormalMap, GetNormalTextureData(materialMapperContext.AssetWriterContext, unityMaterial.GetTextureSafe("_NormalMap")));
            // Three outputs come from the one _MaskMap: red as metallic, green as occlusion and
            // alpha as glossiness; the texture is converted once per channel and each result is
            // cached under its own key.
            material.SetTexture(GenericMaterialProperty.MetallicMap, GetTextureData(materialMapperContext.AssetWriterContext, unityMaterial.GetTextureSafe("_MaskMap"), 0));
            material.SetTexture(GenericMaterialProperty.OcclusionMap, GetTextureData(materialMapperContext.AssetWriterContext, unityMaterial.GetTextureSafe("_MaskMap"), 1));
            material.SetTexture(GenericMaterialProperty.GlossinessMap, GetTextureData(materialMapperContext.AssetWriterContext, unityMaterial.GetTextureSafe("_MaskMap"), 3));
            material.SetTexture(GenericMaterialProperty.EmissionMap, GetTextureData(materialMapperContext.AssetWriterContext, unityMaterial.GetTextureSafe("_EmissiveColorMap")));
            // Only the red channel of _HeightMap is kept, cached under (texture, 0), apart from
            // any full-color (texture, -1) entry for the same texture.
            material.SetTexture(GenericMaterialProperty.DisplacementMap, GetTextureData(materialMapperContext.AssetWriterContext, unityMaterial.GetTextureSafe("_HeightMap"), 0));
        }
    }

    /// <summary>Represents a Standard Material Mapper for the exporter.</summary>
    public class StandaloneExporterMaterialMapper : ExporterMaterialMapper
    {
        public override int Priority => 0;

        /// <summary>
        /// Exact match on the built-in Standard shader name.
        /// </summary>
        public override bool IsCompatible(AssetWriterContext context, Material material) => material.shader.name == "Standard";

        public override void Map(ExporterMaterialMapperContext materialMapperContext)
        {
            var unityMaterial = materialMapperContext.UnityMaterial;
            var material = materialMapperContext.MaterialGroup.LoadMaterial(materialMapperContext.AssetWriterContext, materialMapperContext.Index, materialMapperContext.AssetWriterContext.MaterialMapping, unityMaterial);
            material.SetFloat(GenericMaterialProperty.Metallic, unityMaterial.GetFloatSafe("_Metallic"));
            material.SetFloat(GenericMaterialProperty.Glossiness, unityMaterial.GetFloatSafe("_Glossiness"));
            material.SetColor(GenericMaterialProperty.DiffuseColor, unityMaterial.GetColorSafe("_Color"));
            material.SetColor(GenericMaterialProperty.EmissionColor, unityMaterial.GetColorSafe("_EmissionColor"));
            material.SetTexture(GenericMaterialProperty.DiffuseMap, GetTextureData(materialMapperContext.AssetWriterContext, unityMaterial.GetTextureSafe("_MainTex")));
            material.SetTexture(GenericMaterialProperty.NormalMap, GetNormalTextureData(materialMapperContext.AssetWriterContext, unityMaterial.GetTextureSafe("_BumpMap")));
            // Metallic comes from the red channel and glossiness from alpha of the same map.
            material.SetTexture(GenericMaterialProperty.GlossinessMap, GetTextureData(materialMapperContext.AssetWriterContext, unityMaterial.GetTextureSafe("_MetallicGlossMap"), 3));
            material.SetTexture(GenericMaterialProperty.MetallicMap, GetTextureData(materialMapperContext.AssetWriterContext, unityMaterial.GetTextureSafe("_MetallicGlossMap"), 0));
            material.SetTexture(GenericMaterialProperty.OcclusionMap, GetTextureData(materialMapperContext.AssetWriterContext, unityMaterial.GetTextureSafe("_OcclusionMap")));
            material.SetTexture(GenericMaterialProperty.EmissionMap, GetTextureData(materialMapperContext.AssetWriterContext, unityMaterial.GetTextureSafe("_EmissionMap")));
            material.SetTexture(GenericMaterialProperty.DisplacementMap, GetTextureData(materialMapperContext.AssetWriterContext, unityMaterial.GetTextureSafe("_ParallaxMap")));
        }
    }

    /// <summary>Represents an URP Material Mapper for the exporter.</summary>
    public class URPExporterMaterialMapper : ExporterMaterialMapper
    {
        public override int Priority => 2;

        /// <summary>
        /// Prefix match, so every shader under Universal Render Pipeline/ is handled here.
        /// </summary>
        public override bool IsCompatible(AssetWriterContext context, Material material) => material.shader.name.StartsWith("Universal Render Pipeline/");

        public override void Map(ExporterMaterialMapperContext materialMapperContext)
        {
            var unityMaterial = materialMapperContext.UnityMaterial;
            var material = materialMapperContext.MaterialGroup.LoadMaterial(materialMapperContext.AssetWriterContext, materialMapperContext.Index, materialMapperContext.AssetWriterContext.MaterialMapping, unityMaterial);
            material.SetFloat(GenericMaterialProperty.Metallic, unityMaterial.GetFloatSafe("_Metallic"));
            material.SetFloat(GenericMaterialProperty.Glossiness, unityMaterial.GetFloatSafe("_Smoothness"));
            // The diffuse color is read from _BaseColor here, not _Color.
            material.SetColor(GenericMaterialProperty.DiffuseColor, unityMaterial.GetColorSafe("_BaseColor"));
            material.SetColor(GenericMaterialProperty.EmissionColor, unityMaterial.GetColorSafe("_EmissionColor"));
            material.SetTexture(GenericMaterialProperty.DiffuseMap, GetTextureData(materialMapperContext.AssetWriterContext, unityMaterial.GetTextureSafe("_BaseMap")));
            material.SetTexture(GenericMaterialProperty.NormalMap, GetNormalTextureData(materialMapperContext.AssetWriterContext, unityMaterial.GetTextureSafe("_BumpMap")));
            material.SetTexture(GenericMaterialProperty.GlossinessMap, GetTextureData(materialMapperContext.AssetWriterContext, unityMaterial.GetTextureSafe("_MetallicGlossMap"), 3));
            material.SetTexture(GenericMaterialProperty.MetallicMap, GetTextureData(materialMapperContext.AssetWriterContext, unityMaterial.GetTextureSafe("_MetallicGlossMap"), 0));
            material.SetTexture(GenericMaterialProperty.OcclusionMap, GetTextureData(materialMapperContext.AssetWriterContext, unityMaterial.GetTextureSafe("_OcclusionMap")));
            material.SetTexture(GenericMaterialProperty.EmissionMap, GetTextureData(materialMapperContext.AssetWriterContext, unityMaterial.GetTextureSafe("_EmissionMap")));
            material.SetTexture(GenericMaterialProperty.DisplacementMap, GetTextureData(materialMapperContext.AssetWriterContext, unityMaterial.GetTextureSafe("_ParallaxMap")));
        }
    }

    /// <summary>Represents an External Data Mapper for the exporter.</summary>
    public abstract class ExternalDataMapper : ScriptableObject
    {
        /// <summary>
        /// Maps a resource to a stream.
        /// If null is returned, the Exporter will manage the path, as usual.
        /// </summary>
        /// <param name="assetWriterContext">The Exporter context.</param>
        /// <param name="path">The suggested Path (useful for Textures).</param>
        public abstract Stream Map(AssetWriterContext assetWriterContext, string path);
    }
}
