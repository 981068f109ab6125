/*
 * Holds the exported scene objects and gives each a unique name. ObjectBase registers every named
 * object in the context's ObjectsByName, adding _1, _2 and so on when a name is taken. Light and
 * Texture copy values from their Unity source at construction, while Material keeps lazily created
 * property dictionaries that the exporter's mappers fill. MaterialGroup reserves one slot per
 * Unity material and fills each slot through LoadMaterial, which shares one exported Material per
 * Unity material through the context's mapping.
 */
using System;
using System.Collections.Generic;
using TriLibExporter.Objects;
using UnityEngine;

namespace TriLibExporter.Objects
{
    /// <summary>Represents a Light.</summary>
    public class Light : ObjectBase
    {
        public LightShadows CastShadows;
        public Color Color;
        public float InnerAngle;
        public float Intensity;
        public float Range;
        public UnityEngine.LightType Type;

        /// <summary>
        /// Values are read once here, so later changes to the Unity light do not reach this object.
        /// </summary>
        public Light(AssetWriterContext assetWriterContext, UnityEngine.Light light) : base(assetWriterContext, light.name)
        {
            Type = light.type;
            Color = light.color;
            Intensity = light.intensity;
            Range = light.range;
            CastShadows = light.shadows;
            InnerAngle = light.innerSpotAngle;
        }
    }

    /// <summary>Represents a Material.</summary>
    public class Material : ObjectBase
    {
        public string ShaderName { get; private set; }

        /// <summary>
        /// Only the name and shader name are taken; colors, floats and textures are added
        /// afterwards through the setters.
        /// </summary>
        public Material(AssetWriterContext assetWriterContext, UnityEngine.Material material) : base(assetWriterContext, material.name)
        {
            ShaderName = material.shader.name;
        }

        /// <summary>
        /// Each dictionary stays null until the first matching Set call creates it.
        /// </summary>
        public Dictionary<GenericMaterialProperty, Color> Colors { get; private set; }
        public Dictionary<GenericMaterialProperty, float> Floats { get; private set; }
        public Dictionary<GenericMaterialProperty, Texture> Textures { get; private set; }
        public Dictionary<GenericMaterialProperty, Vector4> Vectors { get; private set; }

        public Color GetColor(GenericMaterialProperty genericMaterialProperty)
        {
            if (Colors == null)
            {
                // A missing dictionary or key gives the default Color, with all components 0.
                return default;
            }
            return Colors.TryGetValue(genericMaterialProperty, out var result) ? result : default;
        }

        public float GetFloat(GenericMaterialProperty genericMaterialProperty)
        {
            if (Floats == null)
            {
                // An absent value reads as 0, the same as a stored 0.
                return 0f;
            }
            return Floats.TryGetValue(genericMaterialProperty, out var result) ? result : 0f;
        }

        public void SetColor(GenericMaterialProperty genericMaterialProperty, Color color)
        {
            Colors ??= new Dictionary<GenericMaterialProperty, Color>();
            // Setting the same property again replaces the earlier value.
            Colors[genericMaterialProperty] = color;
        }

        public void SetFloat(GenericMaterialProperty genericMaterialProperty, float value)
        {
            Floats ??= new Dictionary<GenericMaterialProperty, float>();
            Floats[genericMaterialProperty] = value;
        }

        public void SetTexture(GenericMaterialProperty genericMaterialProperty, Texture texture)
        {
            // A null texture is ignored, so it never clears a texture set earlier for the same
            // property.
            if (texture is null)
            {
                return;
            }
            Textures ??= new Dictionary<GenericMaterialProperty, Texture>();
            Textures[genericMaterialProperty] = texture;
        }
    }

    /// <summary>Represents a MaterialGroup.</summary>
    public class MaterialGroup : ObjectBase
    {
        private readonly Material[] _materials;

        /// <summary>
        /// Passes a null name, so the group is not registered in ObjectsByName and its Name stays
        /// null.
        /// </summary>
        public MaterialGroup(AssetWriterContext assetWriterContext, UnityEngine.Material[] materials) : base(assetWriterContext, null)
        {
            if (materials is null || materials.Length == 0)
            {
                // Null or empty input leaves _materials null, so Count is 0 and LoadMaterial
                // throws for any index.
                return;
            }
            foreach (var material in materials)
            {
                // Null entries are only logged; the array below is still sized for every entry,
                // including them.
                if (material == null)
                {
                    Debug.LogWarning("Found null material");
                }
            }
            // Slots start null and are filled only by LoadMaterial, so the indexer returns null
            // for a slot not yet loaded.
            _materials = new Material[materials.Length];
        }

        public int Count => _materials?.Length ?? 0;

        public Material this[int index] => _materials[index];

        public Material LoadMaterial(AssetWriterContext assetWriterContext, int index, Dictionary<UnityEngine.Material, Material> materialMapping, UnityEngine.Material unityMaterial)
        {
            if (_materials is null || index < 0 || index >= _materials.Length)
            {
                throw new ArgumentOutOfRangeException(nameof(index));
            }

            Material material;
            // The same Unity material used in several groups maps to one exported Material object;
            // a null unityMaterial makes this dictionary lookup throw ArgumentNullException.
            if (materialMapping.TryGetValue(unityMaterial, out var exportedMaterial))
            {
                material = exportedMaterial;
            }
            else
            {
                material = new Material(assetWriterContext, unityMaterial);
                materialMapping.Add(unityMaterial, material);
            }
            _materials[index] = material;
            return material;
        }
    }

    /// <summary>Represents an object.</summary>
    public abstract class ObjectBase
    {
        public string Name;

        protected ObjectBase(AssetWriterContext assetWriterContext, string name)
        {
            // A null name skips both the uniqueness loop and registration.
            if (name is null)
            {
                return;
            }
            var initialName = name;
            var index = 1;
            // Suffixes always count from the original name: with Rock and Rock_1 taken, the loop
            // tries Rock_1, then Rock_2, and picks Rock_2.
            while (assetWriterContext.ObjectsByName.ContainsKey(name))
            {
                name = $"{initialName}_{index++}";
            }
            Name = name;
            // Registration happens in the constructor, so the name stays reserved even if the
            // object is never used further.
            assetWriterContext.ObjectsByName.Add(name, this);
        }
    }

    /// <summary>Represents a Texture.</summary>
    public class Texture : ObjectBase
    {
        public Color32[] Data;
        public string Path;
        public int Width, Height;

        /// <summary>
        /// The name is the source texture name plus the postfix, never null, so every texture is
        /// registered; Width and Height come from the source texture, not from the data array.
        /// </summary>
        public Texture(AssetWriterContext assetWriterContext, UnityEngine.Texture texture, Color32[] data, string postfix = null) : base(assetWriterContext, $"{texture.name}{postfix}")
        {
            Data = data;
            Width = texture.width;
            Height = texture.height;
        }
    }
}
