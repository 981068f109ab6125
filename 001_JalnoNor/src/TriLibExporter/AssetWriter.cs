using System;
using System.Collections.Generic;
using System.IO;
using TriLibExporter.Mappers;
using TriLibExporter.Objects;
using UnityEngine;
using Animation = TriLibExporter.Objects.Animation;

namespace TriLibExporter
{
    /// <summary>
    /// Represents a Scene Writer, responsible for writing your Unity3D scene to different file formats.
    /// </summary>
    public static class AssetWriter
    {
        /// <summary>
        /// Exports a GameObject to a file.
        /// </summary>
        /// <param name="sourceGameObject">The target GameObject.</param>
        /// <param name="path">The file path.</param>
        /// <param name="options">The export options.</param>
        /// <param name="onComplete">A callback called when the model gets exported with success.</param>
        /// <param name="onError">A callback called when the model export process fails.</param>
        /// <param name="async">When true, the export process will run asynchronously in a new thread. Callbacks passed in the asynchronous mode are called from the main thread.</param>
        /// <exception cref="ArgumentNullException">Some of the method's parameters are null.</exception>
        /// <exception cref="Exception">The file extension is null, white spaces or empty or the extension isn't supported.</exception>
        public static void ExportToFile(GameObject sourceGameObject, string path, AssetWriterOptions options = null, Action<AssetWriterContext> onComplete = null, Action<IContextualizedError> onError = null, bool async = true)
        {
            // The path is sanitized first so that the extension lookup and the created file use
            // the same path. File.Create truncates an existing file.
            path = FileUtil.SanitizePath(path);
            var fileExtension = FileUtil.GetFileExtension(path, false);
            var stream = File.Create(path);
            try
            {
                ExportToStream(sourceGameObject, stream, fileExtension, options, onComplete, onError, path, async);
            }
            catch
            {
                stream.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Exports a GameObject to a stream.
        /// </summary>
        /// <param name="sourceGameObject">The target GameObject.</param>
        /// <param name="stream">The stream of the exported file.</param>
        /// <param name="fileExtension">The exported file extension.</param>
        /// <param name="options">The export options.</param>
        /// <param name="onComplete">A callback called when the model gets exported with success.</param>
        /// <param name="onError">A callback called when the model export process fails.</param>
        /// <param name="customPath">A custom path used to identify your model, it could be the file path.</param>
        /// <param name="async">When true, the export process will run asynchronously in a new thread and all callbacks will be called by the main thread.</param>
        /// <exception cref="ArgumentNullException">Some of the method's parameters are null.</exception>
        /// <exception cref="Exception">The file extension is null, white spaces or empty or the extension isn't supported.</exception>
        public static void ExportToStream(GameObject sourceGameObject,
            Stream stream,
            string fileExtension,
            AssetWriterOptions options = null,
            Action<AssetWriterContext> onComplete = null,
            Action<IContextualizedError> onError = null,
            string customPath = null,
            bool async = true)
        {
            if (sourceGameObject == null)
            {
                throw new ArgumentNullException(nameof(sourceGameObject));
            }
            if (stream == null)
            {
                throw new ArgumentNullException(nameof(stream));
            }
            if (string.IsNullOrWhiteSpace(fileExtension))
            {
                throw new Exception("TriLibExporter: Please provide a valid file extension.");
            }
            var writer = TriLibWriters.GetWriterForExtension(fileExtension);
            if (writer == null)
            {
                throw new Exception($"TriLibExporter: Could not find an exporter for '{fileExtension}' file types.");
            }
            // Options is assigned again after defaults are applied. FileShortName and
            // FileDirectory stay null when no customPath is given.
            var assetWriterContext = new AssetWriterContext
            {
                Async = async,
                RootGameObject = sourceGameObject,
                FilePath = customPath,
                FileShortName = !string.IsNullOrWhiteSpace(customPath) ? Path.GetFileNameWithoutExtension(customPath) : null,
                FileDirectory = !string.IsNullOrWhiteSpace(customPath) ? Path.GetDirectoryName(customPath) : null,
                FileExtension = fileExtension,
                Options = options,
                Stream = stream,
                Writer = writer,
                OnComplete = onComplete,
                OnError = onError
            };
            // A null options gets a new instance. A caller-supplied options with no mappers is
            // modified in place, and the defaults stay on it after the export.
            if (options == null)
            {
                options = ScriptableObject.CreateInstance<AssetWriterOptions>();
            }
            if (options.MaterialMappers == null || options.MaterialMappers.Length == 0)
            {
                options.MaterialMappers = new ExporterMaterialMapper[]
                {
                    ScriptableObject.CreateInstance<StandaloneExporterMaterialMapper>(),
                    ScriptableObject.CreateInstance<AutodeskInteractiveExporterMaterialMapper>(),
                    ScriptableObject.CreateInstance<URPExporterMaterialMapper>(),
                    ScriptableObject.CreateInstance<HDRPExporterMaterialMapper>()
                };
            }
            // Sorts by descending Priority, e.g. 2, 5, 1 becomes 5, 2, 1, because LoadMaterial
            // uses the first compatible mapper. Array.Sort is unstable, so mappers with equal
            // priority have no fixed order. The sort reorders the caller's own array.
            Array.Sort(options.MaterialMappers, (a, b) => b.Priority.CompareTo(a.Priority));
            assetWriterContext.Options = options;
            Dispatcher.CheckInstance();
            // All scene reading, including component lookups and animation sampling, runs here on
            // the calling thread before the thread is requested. Only WriteInternal runs through
            // ThreadUtil.
            AssetWriterContext.LoadAll(assetWriterContext);
            ThreadUtil.RequestNewThreadFor<AssetWriterContext>(assetWriterContext, WriteInternal, assetWriterContext.OnComplete, assetWriterContext.OnError, options.Timeout, "TRILIB_EXPORTER", options.StartThreadsImmediately);
        }

        /// <summary>
        /// The stream is closed here only when SaveToStream returns normally and CloseStream is
        /// set. Otherwise the stream is left for the caller to close.
        /// </summary>
        private static void WriteInternal(AssetWriterContext assetWriterContext)
        {
            assetWriterContext.Writer.SaveToStream(assetWriterContext);
            if (assetWriterContext.Options.CloseStream)
            {
                assetWriterContext.Stream.Close();
            }
        }
    }

    /// <summary>
    /// Base class for all the writer implementations.
    /// </summary>
    public abstract class WriterBase
    {
        /// <summary>
        /// Saves the root model to a stream.
        /// </summary>
        /// <param name="assetWriterContext">The current asset writer context.</param>
        public virtual void SaveToStream(AssetWriterContext assetWriterContext)
        {
            // Overrides that do not call this base method skip the negative-scale fix.
            assetWriterContext.RootModel.FixNegativeScale();
        }
    }

    /// <summary>
    /// Represents an IAssetWriterContext implementation, allowing you to store and retrieve the loaded models.
    /// </summary>
    public class AssetWriterContext : IAssetWriterContext
    {
        /// <summary>
        /// The number of animations bindings.
        /// </summary>
        public int AnimationBindingCount;
        /// <summary>
        /// The animations mapping.
        /// </summary>
        public Dictionary<UnityEngine.AnimationClip, Animation> AnimationMapping;
        /// <summary>
        /// True if this instance is exporting asynchronously.
        /// </summary>
        public bool Async;
        /// <summary>
        /// The root GameObject BindPoses.
        /// </summary>
        public Matrix4x4[] BindPoses;
        /// <summary>
        /// The number of BlendShapes.
        /// </summary>
        public int BlendShapeCount;
        /// <summary>
        /// The number of BlendShape keyframes.
        /// </summary>
        public int BlendShapeKeyCount;
        /// <summary>
        /// The number of bones.
        /// </summary>
        public int BonesCount;
        /// <summary>
        /// The cancellation token, allowing you to cancel the process remotely.
        /// </summary>
        public System.Threading.CancellationToken CancellationToken;
        /// <summary>
        /// Returns the loaded object file name.
        /// </summary>
        public string FileShortName;
        /// <summary>
        /// Returns the loaded object file directory.
        /// </summary>
        public string FileDirectory;
        /// <summary>
        /// The exported file extension.
        /// </summary>
        public string FileExtension;
        /// <summary>
        /// Returns the loaded object custom Path.
        /// </summary>
        public string FilePath;
        /// <summary>
        /// The geometry groups mapping.
        /// </summary>
        public Dictionary<Mesh, GeometryGroup> GeometryGroupMapping;
        /// <summary>
        /// The collection of loaded mesh groups.
        /// </summary>
        public List<GeometryGroup> GeometryGroups;
        /// <summary>
        /// A pre-defined method to handle loading errors.
        /// </summary>
        public Action<IContextualizedError> HandleError;
        /// <summary>
        /// The materials list of groups.
        /// </summary>
        public List<MaterialGroup> MaterialGroups;
        /// <summary>
        /// The materials mapping.
        /// </summary>
        public Dictionary<UnityEngine.Material, Objects.Material> MaterialMapping;
        /// <summary>
        /// Returns if this process is completed.
        /// </summary>
        public bool Completed { get; set; }
        /// <summary>
        /// The models mapping.
        /// </summary>
        public Dictionary<Transform, Model> ModelMapping;
        /// <summary>
        /// A pre-defined method called when the process is complete.
        /// </summary>
        public Action<AssetWriterContext> OnComplete;
        /// <summary>
        /// A pre-defined method called when the process reports an error.
        /// </summary>
        public Action<IContextualizedError> OnError;
        /// <summary>
        /// The export options.
        /// </summary>
        public AssetWriterOptions Options;
        /// <summary>
        /// The root GameObject.
        /// </summary>
        public UnityEngine.GameObject RootGameObject;
        /// <summary>
        /// The root model.
        /// </summary>
        public Model RootModel;
        /// <summary>
        /// The scene animation.
        /// </summary>
        public Animation SceneAnimation;
        /// <summary>
        /// The number of skinned meshes with different bone hierarchies.
        /// </summary>
        public int SkeletonCount;
        /// <summary>
        /// The export file target stream.
        /// </summary>
        public Stream Stream;
        /// <summary>
        /// A collection of running tasks.
        /// </summary>
        public List<System.Threading.Tasks.Task> Tasks;
        /// <summary>
        /// The textures mapping.
        /// </summary>
        public Dictionary<(UnityEngine.Texture, int), Objects.Texture> TextureMapping;
        /// <summary>
        /// The asset writer.
        /// </summary>
        public WriterBase Writer;
        /// <summary>
        /// Returns a context back.
        /// </summary>
        public AssetWriterContext Context => this;
        /// <summary>
        /// A temporary dictionary, storing all the scene objects accessible by their names.
        /// </summary>
        public Dictionary<string, ObjectBase> ObjectsByName;
        
        /// <summary>
        /// Called after an import process finish.
        /// </summary>
        /// <param name="assetWriterContext"></param>
        public static void FinishLoading(AssetWriterContext assetWriterContext)
        {
            //NOP
        }

        /// <summary>
        /// Loads every object in the scene.
        /// </summary>
        /// <param name="assetWriterContext">The asset writer context.</param>
        public static void LoadAll(AssetWriterContext assetWriterContext)
        {
            // The order is required. LoadModels builds RootModel and ModelMapping, which LoadBones
            // uses to resolve bone transforms. LoadGeometryGroups sets model.GeometryGroup, which
            // LoadAnimations reads for blend shapes.
            assetWriterContext.ObjectsByName = new Dictionary<string, ObjectBase>();
            LoadModels(assetWriterContext);
            if (assetWriterContext.RootModel == null)
            {
                return;
            }
            LoadGeometryGroups(assetWriterContext);
            LoadMaterials(assetWriterContext);
            LoadBones(assetWriterContext);
            LoadAnimations(assetWriterContext);
            FinishLoading(assetWriterContext);
        }

        /// <summary>
        /// Loads scene animations.
        /// </summary>
        /// <param name="assetWriterContext">The asset writer context.</param>
        public static void LoadAnimations(AssetWriterContext assetWriterContext)
        {
            // AnimationMapping stays null when animation export is off, as do TextureMapping and
            // MaterialMapping when material export is off.
            if (!assetWriterContext.Options.ExportAnimations)
            {
                return;
            }
            assetWriterContext.AnimationMapping = new Dictionary<UnityEngine.AnimationClip, Animation>();
            assetWriterContext.LoadAnimations(assetWriterContext, assetWriterContext.RootModel);
        }
        /// <summary>
        /// Loads scene bones.
        /// </summary>
        /// <param name="assetWriterContext">The asset writer context.</param>
        public static void LoadBones(AssetWriterContext assetWriterContext)
        {
            if (!assetWriterContext.Options.ExportSkinning)
            {
                return;
            }
            assetWriterContext.LoadBones(assetWriterContext.RootModel);
            assetWriterContext.FindRootBone(assetWriterContext.RootModel);
            foreach (var model in assetWriterContext.RootModel.GetAllChildren())
            {
                model.UpdateBindPose();
            }
        }

        /// <summary>
        /// Loads scene geometry groups.
        /// </summary>
        /// <param name="assetWriterContext">The asset writer context.</param>
        public static void LoadGeometryGroups(AssetWriterContext assetWriterContext)
        {
            assetWriterContext.GeometryGroupMapping = new Dictionary<Mesh, GeometryGroup>();
            assetWriterContext.LoadGeometryGroup(assetWriterContext.RootModel);
        }
        /// <summary>
        /// Loads scene materials.
        /// </summary>
        /// <param name="assetWriterContext">The asset writer context.</param>
        public static void LoadMaterials(AssetWriterContext assetWriterContext)
        {
            if (!assetWriterContext.Options.ExportMaterials)
            {
                return;
            }
            assetWriterContext.TextureMapping = new Dictionary<(UnityEngine.Texture, int), Objects.Texture>();
            assetWriterContext.MaterialMapping = new Dictionary<UnityEngine.Material, Objects.Material>();
            assetWriterContext.LoadMaterial(assetWriterContext, assetWriterContext.RootModel);
        }

        /// <summary>
        /// Loads scene models.
        /// </summary>
        /// <param name="assetWriterContext">The asset writer context.</param>
        public static void LoadModels(AssetWriterContext assetWriterContext)
        {
            // With an inactive root and inactive export off, RootModel stays null.
            if (!assetWriterContext.Options.ExportInactiveGameObjects && !assetWriterContext.RootGameObject.activeInHierarchy)
            {
                return;
            }
            assetWriterContext.RootModel = assetWriterContext.LoadModel(assetWriterContext.RootGameObject);
        }

        /// <summary>
        /// Descends only until it reaches a model that owns bones. Among that model's bones it
        /// takes the first one whose parent is not itself one of those bones, then marks that
        /// bone's parent as the root bone. For example, with bones [Hips, Spine], Spine under Hips,
        /// and Hips under Armature, Armature becomes RootBone.
        /// </summary>
        private void FindRootBone(Model parent)
        {
            if (parent.Bones?.Count > 0)
            {
                Model firstBone = null;
                foreach (var bone in parent.Bones)
                {
                    if (!parent.Bones.Contains(bone.Parent))
                    {
                        firstBone = bone;
                        break;

                    }
                }
                firstBone.Parent.IsRootBone = true;
                parent.RootBone = firstBone.Parent;
            }
            else if (parent.Children?.Count > 0)
            {
                foreach (var child in parent.Children)
                {
                    FindRootBone(child);
                }
            }
        }

        /// <summary>
        /// Clips from both a legacy Animation component and an Animator on the same object are
        /// sampled. Each animated object samples its own subtree.
        /// </summary>
        private void LoadAnimations(AssetWriterContext assetWriterContext, Model parent)
        {
            if (parent.GameObject.TryGetComponent(out UnityEngine.Animation unityAnimation))
            {
                foreach (AnimationState state in unityAnimation)
                {
                    var animationClip = state.clip;
                    LoadAnimation(assetWriterContext, parent, animationClip);
                }
            }
            if (parent.GameObject.TryGetComponent(out Animator animator))
            {
                var runtimeAnimatorController = animator.runtimeAnimatorController;
                if (runtimeAnimatorController != null)
                {
                    foreach (var animationClip in runtimeAnimatorController.animationClips)
                    {
                        LoadAnimation(assetWriterContext, parent, animationClip);
                    }
                }
            }
            if (parent.Children != null)
            {
                foreach (var child in parent.Children)
                {
                    LoadAnimations(assetWriterContext, child);
                }
            }
        }

        /// <summary>
        /// Has three modes. With scene baking on and a positive SceneAnimationLength, the first
        /// call creates a single "Scene" animation. Every later call then samples into that
        /// animation, using the scene framerate and length instead of the clip's own. Otherwise
        /// each clip gets one Animation, shared through AnimationMapping and sampled at the clip's
        /// framerate.
        /// </summary>
        private void LoadAnimation(AssetWriterContext assetWriterContext, Model parent, UnityEngine.AnimationClip animationClip)
        {
            float animationDeltaTime;
            float animationLength;
            Animation animation;
            if (assetWriterContext.SceneAnimation == null && assetWriterContext.Options.BakeEntireSceneAnimation && assetWriterContext.Options.SceneAnimationLength > 0f)
            {
                animation = new Animation(assetWriterContext, "Scene", assetWriterContext.Options.SceneAnimationLength, assetWriterContext.Options.SceneFramerate);
                // At SceneFramerate 30 the step is about 0.0333 s, so a 1 s length gives about 31
                // samples. A framerate of 0 makes the step infinite, so only time 0 is sampled.
                animationDeltaTime = 1f / assetWriterContext.Options.SceneFramerate;
                animationLength = assetWriterContext.Options.SceneAnimationLength;
                assetWriterContext.SceneAnimation = animation;
            }
            else if (assetWriterContext.SceneAnimation != null)
            {
                animation = assetWriterContext.SceneAnimation;
                animationDeltaTime = 1f / animation.Framerate;
                animationLength = animation.Length;
            }
            else
            {
                if (!AnimationMapping.TryGetValue(animationClip, out animation))
                {
                    animation = new Animation(assetWriterContext, animationClip);
                    AnimationMapping.Add(animationClip, animation);
                }
                animationDeltaTime = 1f / animationClip.frameRate;
                animationLength = animationClip.length;
            }
            foreach (var model in parent.GetAllChildren())
            {
                UnityEngine.SkinnedMeshRenderer skinnedMeshRenderer = null;
                if (model.GeometryGroup?.BlendShapes?.Length > 0)
                {
                    skinnedMeshRenderer = model.GameObject.GetComponent<UnityEngine.SkinnedMeshRenderer>();
                }
                // Cleared before sampling so that only movement caused by SampleAnimation records
                // a key. It is cleared again after each key, so transform keys appear only at
                // samples where the transform changed since the previous one.
                model.GameObject.transform.hasChanged = false;
                for (float timer = 0f; timer <= animationLength; timer += animationDeltaTime)
                {
                    // Samples the whole subtree of parent. Because this runs inside the per-model
                    // loop, the clip is sampled once per model per frame, e.g. 10 models by 31
                    // frames gives 310 samples. The live scene is left posed at the last sampled
                    // time.
                    animationClip.SampleAnimation(parent.GameObject, timer);
                    if (skinnedMeshRenderer != null)
                    {
                        // Index i addresses both the renderer's blend shape weight and
                        // GeometryGroup.BlendShapes[i]. Unlike transforms, a weight key is
                        // recorded at every sample, whether or not the weight changed.
                        for (var i = 0; i < model.GeometryGroup.BlendShapes.Length; i++)
                        {
                            var blendShapeWeight = skinnedMeshRenderer.GetBlendShapeWeight(i);
                            // Each model gets at most one binding per animation, created only when
                            // it first gets a key. AnimationBindingCount totals these across all
                            // animations.
                            if (!animation.AnimationBindings.TryGetValue(model, out var animationBinding))
                            {
                                animationBinding = new AnimationBinding();
                                animation.AnimationBindings.Add(model, animationBinding);
                                AnimationBindingCount++;
                            }
                            animationBinding.AddBlendShapeFrame(model.GeometryGroup.BlendShapes[i], blendShapeWeight, timer);
                        }
                    }
                    if (model.GameObject.transform.hasChanged)
                    {
                        if (!animation.AnimationBindings.TryGetValue(model, out var animationBinding))
                        {
                            animationBinding = new AnimationBinding();
                            animation.AnimationBindings.Add(model, animationBinding);
                            AnimationBindingCount++;
                        }
                        animationBinding.AddTransformFrames(model, timer);
                        model.GameObject.transform.hasChanged = false;
                    }
                }
            }
        }

        /// <summary>
        /// Bones whose transforms are not in ModelMapping are left out and not counted. These are
        /// bones outside the exported hierarchy or filtered out as inactive. SkeletonCount still
        /// rises once for each renderer that has any bones.
        /// </summary>
        private void LoadBones(Model parent)
        {
            if (parent.GameObject.TryGetComponent(out UnityEngine.SkinnedMeshRenderer skinnedMeshRenderer))
            {
                var bones = skinnedMeshRenderer.bones;
                if (bones?.Length > 0)
                {
                    foreach (var bone in bones)
                    {
                        if (ModelMapping.TryGetValue(bone, out var boneModel))
                        {
                            parent.Bones ??= new List<Model>();
                            parent.Bones.Add(boneModel);
                            boneModel.IsBone = true;
                            BonesCount++;
                        }
                    }
                    SkeletonCount++;
                }
                // Overwritten by each skinned renderer visited, so the last one in depth-first
                // order wins.
                BindPoses = skinnedMeshRenderer.sharedMesh.bindposes;
            }
            if (parent.Children?.Count > 0)
            {
                foreach (var child in parent.Children)
                {
                    LoadBones(child);
                }
            }
        }

        /// <summary>
        /// A MeshFilter takes precedence over a SkinnedMeshRenderer. With PreserveInstances,
        /// objects sharing a mesh resolve to one GeometryGroup through the mesh-keyed mapping.
        /// Without it, meshFilter.mesh gives each object its own mesh instance, so each object gets
        /// its own group.
        /// </summary>
        private void LoadGeometryGroup(Model parent)
        {
            Mesh mesh = null;
            if (parent.GameObject.TryGetComponent(out MeshFilter meshFilter))
            {
                mesh = Options.PreserveInstances ? meshFilter.sharedMesh : meshFilter.mesh;
            }
            else if (parent.GameObject.TryGetComponent(out UnityEngine.SkinnedMeshRenderer skinnedMeshRenderer))
            {
                mesh = skinnedMeshRenderer.sharedMesh;
            }
            if (mesh != null)
            {
                if (GeometryGroupMapping.TryGetValue(mesh, out var geometryGroup))
                {
                    parent.GeometryGroup = geometryGroup;
                }
                else
                {
                    if (parent.Static)
                    {
                        Debug.LogWarning($"Mesh [{mesh}] GameObject is static. If static batching is enabled, it may prevent this mesh from being exported.");
                    }
                    parent.GeometryGroup = new GeometryGroup(this, mesh);
                    BlendShapeCount += parent.GeometryGroup.BlendShapes?.Length ?? 0;
                    if (parent.GeometryGroup.BlendShapes != null)
                    {
                        BlendShapeKeyCount += parent.GeometryGroup.BlendShapes.Length;
                    }
                }
                // One entry per model with a mesh, so a shared group can appear several times.
                GeometryGroups ??= new List<GeometryGroup>();
                GeometryGroups.Add(parent.GeometryGroup);
            }
            if (parent.Children != null)
            {
                foreach (var child in parent.Children)
                {
                    LoadGeometryGroup(child);
                }
            }
        }

        /// <summary>
        /// Builds a separate MaterialGroup per model. Each slot goes to the highest-priority
        /// compatible mapper. A null or unmatched slot falls back to the mapper for the active
        /// render pipeline, which is created and destroyed around the single call. When no pipeline
        /// matches, the slot is left unmapped.
        /// </summary>
        private void LoadMaterial(AssetWriterContext assetWriterContext, Model parent)
        {
            UnityEngine.Material[] materials = null;
            if (parent.GameObject.TryGetComponent(out MeshRenderer meshRenderer))
            {
                // The materials property gives per-renderer material instances, while
                // sharedMaterials keeps objects using the same Material as one asset.
                materials = Options.PreserveInstances ? meshRenderer.sharedMaterials : meshRenderer.materials;
            }
            else if (parent.GameObject.TryGetComponent(out UnityEngine.SkinnedMeshRenderer skinnedMeshRenderer))
            {
                materials = Options.PreserveInstances ? skinnedMeshRenderer.sharedMaterials : skinnedMeshRenderer.materials;
            }
            if (materials != null)
            {
                if (Options.MaterialMappers?.Length > 0)
                {
                    parent.MaterialGroup = new MaterialGroup(this, materials);
                    for (var i = 0; i < materials.Length; i++)
                    {
                        var unityMaterial = materials[i];
                        var exporterMaterialMapperContext = new ExporterMaterialMapperContext
                        {
                            AssetWriterContext = this,
                            UnityMaterial = unityMaterial,
                            MaterialGroup = parent.MaterialGroup,
                            Index = i
                        };
                        var wasMapped = false;
                        if (unityMaterial != null)
                        {
                            foreach (var materialMapper in Options.MaterialMappers)
                            {
                                if (materialMapper.IsCompatible(assetWriterContext, unityMaterial))
                                {
                                    materialMapper.Map(exporterMaterialMapperContext);
                                    wasMapped = true;
                                    break;
                                }
                            }
                        }
                        if (!wasMapped)
                        {
                            Debug.LogWarning($"Found no compatible ExporterMaterialMapper for material: [{(unityMaterial != null ? unityMaterial.name : "null")}]");
                            if (RenderPipelineUtil.IsUsingStandardPipeline)
                            {
                                Debug.LogWarning("Falling back to StandaloneExporterMaterialMapper");
                                var standaloneExporterMaterialMapper = ScriptableObject.CreateInstance<StandaloneExporterMaterialMapper>();
                                standaloneExporterMaterialMapper.Map(exporterMaterialMapperContext);
                                UnityEngine.Object.DestroyImmediate(standaloneExporterMaterialMapper);
                            }
                            else if (RenderPipelineUtil.IsUsingUniversalPipeline)
                            {
                                Debug.LogWarning("Falling back to URPExporterMaterialMapper");
                                var urpExporterMaterialMapper = ScriptableObject.CreateInstance<URPExporterMaterialMapper>();
                                urpExporterMaterialMapper.Map(exporterMaterialMapperContext);
                                UnityEngine.Object.DestroyImmediate(urpExporterMaterialMapper);
                            }
                            else if (RenderPipelineUtil.IsUsingHDRPPipeline)
                            {
                                Debug.LogWarning("Falling back to HDRPExporterMaterialMapper");
                                var hdrpExporterMaterialMapper = ScriptableObject.CreateInstance<HDRPExporterMaterialMapper>();
                                hdrpExporterMaterialMapper.Map(exporterMaterialMapperContext);
                                UnityEngine.Object.DestroyImmediate(hdrpExporterMaterialMapper);
                            }
                        }
                    }
                }
                else
                {
                    // ExportToStream fills in default mappers, so this is reached when LoadAll
                    // runs with options that have none.
                    throw new Exception("Please provide ExporterMaterialMappers to your AssetWriterOptions");
                }
                MaterialGroups ??= new List<MaterialGroup>();
                MaterialGroups.Add(parent.MaterialGroup);
            }
            if (parent.Children != null)
            {
                foreach (var child in parent.Children)
                {
                    LoadMaterial(assetWriterContext, child);
                }
            }
        }

        /// <summary>
        /// Builds the tree depth-first. A child's activeInHierarchy is false when any ancestor is
        /// inactive. Children is allocated whenever the transform has children, so it can be an
        /// empty list but not null. Each transform is added to ModelMapping after its subtree.
        /// </summary>
        private Model LoadModel(UnityEngine.GameObject parentGameObject)
        {
            var model = new Model(this, parentGameObject);
            if (Options.ExportLights && parentGameObject.TryGetComponent(out UnityEngine.Light light))
            {
                model.Light = new Objects.Light(this, light);
            }
            if (Options.ExportCameras && parentGameObject.TryGetComponent(out UnityEngine.Camera camera))
            {
                model.Camera = new Objects.Camera(this, camera);
            }
            var parentTransform = parentGameObject.transform;
            if (parentTransform.childCount > 0)
            {
                model.Children = new List<Model>(parentTransform.childCount);
                for (var i = 0; i < parentTransform.childCount; i++)
                {
                    var childGameObject = parentTransform.GetChild(i).gameObject;
                    if (Options.ExportInactiveGameObjects || childGameObject.activeInHierarchy)
                    {
                        var childModel = LoadModel(childGameObject);
                        childModel.Parent = model;
                        model.Children.Add(childModel);
                    }
                }
            }
            ModelMapping ??= new Dictionary<Transform, Model>();
            ModelMapping.Add(parentGameObject.transform, model);
            return model;
        }
    }

    public class ExporterMaterialMapperContext
    {
        /// <summary>
        /// The asset writer context.
        /// </summary>
        public AssetWriterContext AssetWriterContext;
        /// <summary>
        /// The Unity3D material.
        /// </summary>
        public UnityEngine.Material UnityMaterial;
        /// <summary>
        /// The MaterialGroup instance.
        /// </summary>
        public MaterialGroup MaterialGroup;
        /// <summary>
        /// The current material's index.
        /// </summary>
        public int Index;
    }

    /// <inheritdoc />
    public class ContextualizedAction:IContextualizedAction
    {
        /// <summary>
        /// The action invoked by the main thread.
        /// </summary>
        public readonly System.Action Action;
        /// <param name="action">The action to be invoked.</param>
        public ContextualizedAction(System.Action action)
        {
            Action = action;
        }

        /// <summary>
        /// Returns if this process is completed.
        /// </summary>
        /// <remarks>Please see the IAwaitable interface.</remarks>
        public bool Completed => false;

        /// <summary>
        /// Returns the associated context.
        /// </summary>
        /// <remarks>Returns null.</remarks>
        public AssetWriterContext GetContext()
        {
            return null;
        }

        /// <summary>
        /// Invokes the action with the desired context.
        /// </summary>
        public void Invoke()
        {
            Action.Invoke();
        }

        /// <summary>
        /// Returns a string representation of the action.
        /// </summary>
        /// <returns>The ToString representation.</returns>
        public override string ToString()
        {
            if (Action == null)
            {
                return "Invalid Action";
            }
            // Gives "TypeName.MethodName", or "No-Target.MethodName" for a static method whose
            // delegate has no target.
            return (Action.Target != null ? Action.Target.GetType().Name : "No-Target") + "." + Action.Method.Name;
        }
    }
}
