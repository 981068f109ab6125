/*
 * Supplies texture data during a TriLib model load. For each texture whose loading context has no
 * valid data yet, Map asks ModelTexturePathResolver.Resolve where the bytes should come from,
 * passing the model's BasePath as the folder and whether the model embeds that texture. A resolved
 * file is opened into the context's Stream; if it cannot be opened, the embedded stream is used
 * when present, otherwise the texture is declined. Declining clears ResolvedFilename and leaves
 * Stream unset, and every outcome that falls back or leaves the texture without data logs a
 * warning.
 */
using System.IO;
using System.Text;
using TriLibCore;
using TriLibCore.Interfaces;
using TriLibCore.Mappers;
using UnityEngine;

/// <summary>
/// Texture mapper for MODEL imports.
///
/// Resolves each texture the model references against the model's own folder instead of
/// treating the reference as a location elsewhere, falls back to the data embedded in the
/// model when no file is found, and logs which source it chose.
///
/// Resolution order: see ModelTexturePathResolver.
/// </summary>
public class ModelTextureMapper : TextureMapper
{
    /// <summary>
    /// Gates only the informational line written by Log; warnings are written regardless of this
    /// setting.
    /// </summary>
    public bool logResolution = true;

    /// <summary>
    /// Passed through to the resolver: when several files under the model folder share the leaf
    /// name, true takes the first one found instead of refusing.
    /// </summary>
    public bool acceptAmbiguousMatch;

    public static ModelTextureMapper Create()
    {
        // Built with CreateInstance because TextureMapper derives from ScriptableObject, which the
        // generic constraint on CreateInstance requires.
        ModelTextureMapper mapper = ScriptableObject.CreateInstance<ModelTextureMapper>();
        mapper.name = "ModelTextureMapper";
        mapper.CheckingOrder = 0;
        return mapper;
    }

    public override void Map(TextureLoadingContext textureLoadingContext)
    {
        if (textureLoadingContext == null)
        {
            return;
        }

        if (textureLoadingContext.Texture == null)
        {
            return;
        }

        // Data already on the context is left as it is, so this mapper never replaces a stream
        // that was set earlier.
        if (textureLoadingContext.HasValidData)
        {
            return;
        }

        ITexture texture = textureLoadingContext.Texture;
        AssetLoaderContext context = textureLoadingContext.Context;
        // Without a context the folder is null, so the resolver skips both folder searches and can
        // only use a rooted path or the embedded data.
        string modelDirectory = context != null ? context.BasePath : null;
        bool hasEmbeddedData = textureLoadingContext.HasValidEmbeddedDataStream;

        ModelTextureResolution resolution = ModelTexturePathResolver.Resolve(
            texture.Filename,
            modelDirectory,
            hasEmbeddedData,
            acceptAmbiguousMatch);

        if (resolution.HasPath)
        {
            bool opened = TryOpen(resolution.Path, textureLoadingContext);
            if (opened)
            {
                // Record where the data actually came from.
                texture.ResolvedFilename = resolution.Path;
                Log(resolution, texture.Name);
                return;
            }

            // The file was found but could not be opened: use the embedded copy if the model
            // has one, otherwise the texture stays unresolved.
            if (hasEmbeddedData)
            {
                UseEmbedded(textureLoadingContext, texture);
                Debug.LogWarning("[TextureResolver] Could not open " + resolution.Path +
                                 " - using the texture embedded in the model instead.");
            }
            else
            {
                Decline(texture);
                Debug.LogWarning("[TextureResolver] Could not open " + resolution.Path +
                                 " for texture '" + Describe(texture.Name) + "'.");
            }

            return;
        }

        if (resolution.UseEmbedded)
        {
            UseEmbedded(textureLoadingContext, texture);
            Log(resolution, texture.Name);
            return;
        }

        // Reached for NotFound and Ambiguous results, both of which leave the texture without
        // data.
        Decline(texture);

        if (resolution.Rule == ModelTextureRule.Ambiguous)
        {
            WarnAmbiguous(resolution, texture.Name, modelDirectory);
        }
        else
        {
            Debug.LogWarning("[TextureResolver] No texture file found for '" + Describe(texture.Name) +
                             "' (" + resolution.Describe() + ") under " + modelDirectory);
        }
    }

    /// <summary>
    /// IOException also covers missing files and folders, since their exceptions derive from it;
    /// exceptions of other types, such as one raised for a malformed path, are not caught here.
    /// </summary>
    public bool TryOpen(string path, TextureLoadingContext textureLoadingContext)
    {
        try
        {
            textureLoadingContext.Stream = File.OpenRead(path);
            return true;
        }
        catch(IOException)
        {
            return false;
        }
        catch(System.UnauthorizedAccessException)
        {
            return false;
        }
    }

    public void UseEmbedded(TextureLoadingContext textureLoadingContext, ITexture texture)
    {
        // ResolvedFilename is cleared because these bytes come from the model file, not from a
        // file on disk.
        textureLoadingContext.Stream = texture.DataStream;
        texture.ResolvedFilename = null;
    }

    public void Decline(ITexture texture)
    {
        texture.ResolvedFilename = null;
    }

    public void Log(ModelTextureResolution resolution, string textureName)
    {
        if (!logResolution)
        {
            return;
        }

        Debug.Log("[TextureResolver] " + Describe(textureName) + ": " + resolution.Describe());
    }

    public void WarnAmbiguous(ModelTextureResolution resolution, string textureName, string modelDirectory)
    {
        StringBuilder lines = new StringBuilder();
        lines.Append("[TextureResolver] Refused to guess a texture for '");
        lines.Append(Describe(textureName));
        lines.Append("'. The model asks for '");
        lines.Append(resolution.OriginalReference);
        lines.Append("' and ");
        // A null Candidates list prints 0 here, and the listing below is skipped.
        lines.Append(resolution.Candidates == null ? 0 : resolution.Candidates.Count);
        lines.Append(" files under ");
        lines.Append(modelDirectory);
        lines.Append(" share that name:");
        if (resolution.Candidates != null)
        {
            for (int i = 0; i < resolution.Candidates.Count; i++)
            {
                lines.Append("\n  ");
                lines.Append(resolution.Candidates[i]);
            }
        }

        lines.Append("\nMove this model into its own folder, or give the texture a unique name.");
        lines.Append(" The material is left untextured rather than wearing another model's texture.");

        Debug.LogWarning(lines.ToString());
    }

    /// <summary>
    /// Substitutes a placeholder so that log lines never show an empty texture name.
    /// </summary>
    public string Describe(string textureName)
    {
        if (!string.IsNullOrEmpty(textureName))
        {
            return textureName;
        }

        return "(unnamed texture)";
    }
}
