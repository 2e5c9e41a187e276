// Stand-in for glTFast's material generation and material schema (Unity package com.unity.cloud.gltfast): the importer
// asks the generator for one material per glTF material (and a default one for primitives without); the schema carries
// what the generators read: name, double-sidedness, base colour (linear) and the base-colour, diffuse and emissive
// textures.
using UnityEngine;
using GLTFast.Schema;

namespace GLTFast.Schema
{
    public class TextureInfoBase
    {
        /// <summary>The glTF texture's index.</summary>
        public int index;
    }

    public class PbrMetallicRoughnessBase
    {
        public Color BaseColor { get; set; } = Color.white;
        public TextureInfoBase BaseColorTexture { get; set; }
    }

    public class PbrSpecularGlossiness
    {
        public TextureInfoBase diffuseTexture;

        public Color DiffuseColor { get; set; } = Color.white;
    }

    public class MaterialExtensions
    {
        public PbrSpecularGlossiness KHR_materials_pbrSpecularGlossiness;
    }

    public class MaterialBase
    {
        public string name;
        public bool doubleSided;

        public PbrMetallicRoughnessBase PbrMetallicRoughness { get; set; }
        public MaterialExtensions Extensions { get; set; }
        public TextureInfoBase EmissiveTexture { get; set; }
    }
}

namespace GLTFast.Materials
{
    public interface IMaterialGenerator
    {
        Material GetDefaultMaterial(bool pointsSupport = false);
        Material GenerateMaterial(MaterialBase gltfMaterial, IGltfReadable gltf, bool pointsSupport = false);
    }

    public abstract class MaterialGenerator : IMaterialGenerator
    {
        private Material defaultMaterial;

        /// <summary>The material of primitives that name none, made once.</summary>
        public Material GetDefaultMaterial(bool pointsSupport = false) => defaultMaterial ??= GenerateDefaultMaterial(pointsSupport);

        protected abstract Material GenerateDefaultMaterial(bool pointsSupport = false);

        public abstract Material GenerateMaterial(MaterialBase gltfMaterial, IGltfReadable gltf, bool pointsSupport = false);

        /// <summary>Sets the texture that <paramref name="textureInfo"/> names on the material's texture property; false
        /// when there is none or its image cannot be decoded. KHR_texture_transform is not read: the scale, rotation and
        /// UV-channel properties keep their defaults.</summary>
        protected bool TrySetTexture(TextureInfoBase textureInfo, Material material, IGltfReadable gltf, int texturePropertyId,
            int scaleTransformPropertyId = -1, int rotationPropertyId = -1, int uvChannelPropertyId = -1)
        {
            var texture = textureInfo == null ? null : gltf.GetTexture(textureInfo.index);
            if (texture == null) return false;
            material.SetTexture(texturePropertyId, texture);
            return true;
        }
    }
}
