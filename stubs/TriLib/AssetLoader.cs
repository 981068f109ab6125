// Stand-in for TriLib's model loader (TriLibCore.AssetLoader and its context and option types):
// glTF/GLB files are read through SharpGLTF; FBX, STL, PLY, DAE and 3MF by this stand-in's own readers; any other
// format reports the error callback.
using System;
using System.IO;
using TriLibCore.General;
using UnityEngine;

namespace TriLibCore.General
{
    /// <summary>How a loaded model's animations are set up (Legacy: an Animation component with the clips).</summary>
    public enum AnimationType
    {
        Legacy,
        Generic,
        Humanoid,
        None
    }
}

namespace TriLibCore
{
    /// <summary>What a load brings in.</summary>
    public class AssetLoaderOptions
    {
        public bool ImportMeshes = true;
        public bool ImportMaterials = true;
        public bool ImportTextures = true;
        public bool GenerateColliders;
        public bool AddAssetUnloader = true;
        public AnimationType AnimationType = AnimationType.Generic;
    }

    /// <summary>The state of one load, handed to every callback.</summary>
    public class AssetLoaderContext
    {
        /// <summary>Path of the model file.</summary>
        public string Filename;

        /// <summary>Folder of the model file.</summary>
        public string BasePath;

        public AssetLoaderOptions Options;

        /// <summary>The parent the caller passed for the loaded model, or null.</summary>
        public GameObject WrapperGameObject;

        /// <summary>The loaded model's root, named after the file; null until the model is built.</summary>
        public GameObject RootGameObject;

        public object CustomData;
    }

    /// <summary>An error raised by a load, with the load's context.</summary>
    public interface IContextualizedError
    {
        object GetContext();

        Exception GetInnerException();
    }

    /// <summary>A load's exception with the load's context.</summary>
    internal sealed class LoadError : Exception, IContextualizedError
    {
        private readonly AssetLoaderContext context;

        public LoadError(Exception innerException, AssetLoaderContext context) : base(innerException.Message, innerException)
        {
            this.context = context;
        }

        public object GetContext() => context;

        public Exception GetInnerException() => InnerException;
    }

    /// <summary>Loads model files into GameObject hierarchies.</summary>
    public static class AssetLoader
    {
        /// <summary>Options with everything imported, Generic animation and no colliders.</summary>
        public static AssetLoaderOptions CreateDefaultLoaderOptions(bool generateAssets = false, bool supressWarning = false)
        {
            return new AssetLoaderOptions();
        }

        /// <summary>
        /// Loads the file and builds its hierarchy under a root named after the file (parented to
        /// wrapperGameObject when given). The load runs at once: onProgress, then onLoad, then
        /// onMaterialsLoad when it succeeds; onError (or an error log when none is given) when not.
        /// </summary>
        public static AssetLoaderContext LoadModelFromFile(string path, Action<AssetLoaderContext> onLoad = null,
            Action<AssetLoaderContext> onMaterialsLoad = null, Action<AssetLoaderContext, float> onProgress = null,
            Action<IContextualizedError> onError = null, GameObject wrapperGameObject = null,
            AssetLoaderOptions assetLoaderOptions = null, object customContextData = null, bool haltTask = false,
            Action<AssetLoaderContext> onPreLoad = null, bool isZipFile = false)
        {
            AssetLoaderContext context = new AssetLoaderContext
            {
                Filename = path,
                BasePath = string.IsNullOrEmpty(path) ? null : Path.GetDirectoryName(Path.GetFullPath(path)),
                Options = assetLoaderOptions ?? CreateDefaultLoaderOptions(),
                WrapperGameObject = wrapperGameObject,
                CustomData = customContextData
            };
            try
            {
                onPreLoad?.Invoke(context);
                onProgress?.Invoke(context, 0f);
                if (isZipFile)
                {
                    throw new NotSupportedException("Zipped models are not read by this build.");
                }
                if (string.IsNullOrEmpty(path) || !File.Exists(path))
                {
                    throw new FileNotFoundException("The model file could not be found: " + path, path);
                }
                string ext = Path.GetExtension(path).TrimStart('.').ToLowerInvariant();
                if (ext == "gltf" || ext == "glb")
                {
                    context.RootGameObject = GltfModelBuilder.Build(path, context.Options, wrapperGameObject);
                }
                else
                {
                    context.RootGameObject = ModelBuilder.Build(ReadOther(path, ext), path, context.Options, wrapperGameObject);
                }
                onProgress?.Invoke(context, 1f);
            }
            catch (Exception e)
            {
                LoadError error = new LoadError(e, context);
                if (onError != null)
                {
                    onError(error);
                }
                else
                {
                    Debug.LogError("[TriLib] " + e);
                }
                return context;
            }
            onLoad?.Invoke(context);
            onMaterialsLoad?.Invoke(context);
            return context;
        }

        /// <summary>The model of a format other than glTF, read by this build's own reader for it.</summary>
        private static ModelData ReadOther(string path, string ext)
        {
            switch (ext)
            {
                case "fbx": return FbxReader.Read(path);
                case "stl": return StlReader.Read(path);
                case "ply": return PlyReader.Read(path);
                case "dae": return DaeReader.Read(path);
                case "3mf": return ThreeMfReader.Read(path);
                default: throw new NotSupportedException("No reader for ." + ext + " models in this build; it reads glTF, GLB, FBX, STL, PLY, DAE and 3MF.");
            }
        }
    }
}

namespace TriLibCore.Interfaces
{
    /// <summary>A texture a model file refers to.</summary>
    public interface ITexture
    {
        string Name { get; }

        /// <summary>The file name the model refers to.</summary>
        string Filename { get; }

        /// <summary>Where the texture data was finally read from; null when not from a file.</summary>
        string ResolvedFilename { get; set; }

        /// <summary>The texture data embedded in the model, or null.</summary>
        Stream DataStream { get; }
    }
}

namespace TriLibCore
{
    /// <summary>One texture being resolved by the texture mappers.</summary>
    public class TextureLoadingContext
    {
        public AssetLoaderContext Context;

        public Interfaces.ITexture Texture;

        /// <summary>The stream the texture data is read from, set by a mapper.</summary>
        public Stream Stream;

        /// <summary>True once a stream is set.</summary>
        public bool HasValidData => Stream != null;

        /// <summary>True when the model embeds the texture's data.</summary>
        public bool HasValidEmbeddedDataStream => Texture != null && Texture.DataStream != null;
    }
}

namespace TriLibCore.Mappers
{
    /// <summary>Finds the data of the textures a model refers to.</summary>
    public class TextureMapper : ScriptableObject
    {
        /// <summary>Mappers run in ascending order.</summary>
        public int CheckingOrder;

        /// <summary>Sets textureLoadingContext.Stream when this mapper finds the data.</summary>
        public virtual void Map(TextureLoadingContext textureLoadingContext)
        {
        }
    }
}
