// Stand-in for glTFast's import (Unity package com.unity.cloud.gltfast): GltfImport reads a glTF or GLB (a file, its
// bytes, or an http(s) URL fetched with HttpClient) through SharpGLTF and builds the default scene as GameObjects, as
// glTFast does: one object per node (an unnamed node is "Node-<index>"; several root nodes go under an object named
// after the scene, else "Scene"), glTF's right-handed space turned into Unity's by negating x (positions (-x, y, z),
// rotations (x, -y, -z, w), bind matrices alike, triangle winding reversed), texture v flipped (1 - v); a mesh's
// primitives become the submeshes of one Mesh, drawn by a MeshRenderer, or a SkinnedMeshRenderer over the skin's joints;
// materials come from the material generator. Dispose destroys the meshes, materials and textures it made.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using GLTFast.Logging;
using GLTFast.Materials;
using GLTFast.Schema;
using SharpGLTF.Schema2;
using SharpGLTF.Validation;
using UnityEngine;
using Material = UnityEngine.Material;
using Mesh = UnityEngine.Mesh;
using Object = UnityEngine.Object;

namespace GLTFast.Logging
{
    /// <summary>Where glTFast reports its messages (none is reported here).</summary>
    public interface ICodeLogger
    {
    }
}

namespace GLTFast
{
    /// <summary>Import settings (the defaults are used).</summary>
    public class ImportSettings
    {
    }

    /// <summary>A loaded glTF as the material generator reads it.</summary>
    public interface IGltfReadable
    {
        /// <summary>The decoded image of the glTF texture of that index; null when it cannot be decoded.</summary>
        Texture2D GetTexture(int index);
    }

    public class GltfImport : IGltfReadable, IDisposable
    {
        private static readonly HttpClient http = new HttpClient();
        private readonly IMaterialGenerator materialGenerator;
        private readonly List<Object> resources = new List<Object>();
        private readonly Dictionary<int, Texture2D> textures = new Dictionary<int, Texture2D>();
        private readonly Dictionary<int, Material> materials = new Dictionary<int, Material>();
        private ModelRoot model;

        public GltfImport(ICodeLogger logger, IMaterialGenerator materialGenerator) => this.materialGenerator = materialGenerator;

        /// <summary>Loads from an http(s) URL, a file URI or a file path.</summary>
        public async Task<bool> Load(string url, ImportSettings importSettings = null, CancellationToken cancellationToken = default)
        {
            var uri = Uri.TryCreate(url, UriKind.Absolute, out var absolute) ? absolute : new Uri(Path.GetFullPath(url));
            if (uri.IsFile) return await LoadFile(uri.LocalPath, uri, importSettings, cancellationToken);
            try
            {
                return await Load(await http.GetByteArrayAsync(uri, cancellationToken), uri, importSettings, cancellationToken);
            }
            catch (HttpRequestException e)
            {
                Debug.LogError($"[glTFast] {uri}: {e.Message}");
                return false;
            }
        }

        /// <summary>Loads a glTF or GLB from its bytes; a glTF's other files are read relative to <paramref name="uri"/>.</summary>
        public Task<bool> Load(byte[] data, Uri uri = null, ImportSettings importSettings = null, CancellationToken cancellationToken = default) =>
            Task.FromResult(Read(() =>
            {
                var context = ReadContext.Create(asset => Fetch(new Uri(uri, asset)));
                context.Validation = ValidationMode.TryFix;
                return context.ReadSchema2(new MemoryStream(data));
            }));

        public Task<bool> LoadFile(string localPath, Uri uri = null, ImportSettings importSettings = null, CancellationToken cancellationToken = default) =>
            Task.FromResult(Read(() => ModelRoot.Load(localPath, new ReadSettings { Validation = ValidationMode.TryFix })));

        /// <summary>Builds the default scene under <paramref name="parent"/>; false when nothing is loaded.</summary>
        public Task<bool> InstantiateMainSceneAsync(Transform parent, CancellationToken cancellationToken = default)
        {
            var scene = model?.DefaultScene;
            if (scene == null) return Task.FromResult(false);
            var roots = scene.VisualChildren.ToList();
            var sceneTransform = parent;
            if (roots.Count != 1)
            {
                sceneTransform = new GameObject(string.IsNullOrEmpty(scene.Name) ? "Scene" : scene.Name).transform;
                sceneTransform.SetParent(parent, false);
            }
            var nodes = new Dictionary<Node, Transform>();
            foreach (var root in roots) Instantiate(root, sceneTransform, nodes);
            foreach (var pair in nodes.Where(p => p.Key.Mesh != null).ToList()) AddRenderer(pair.Key, pair.Value.gameObject, nodes);
            return Task.FromResult(true);
        }

        public Texture2D GetTexture(int index)
        {
            if (textures.TryGetValue(index, out var texture)) return texture;
            var image = model.LogicalTextures[index].PrimaryImage;
            texture = new Texture2D(2, 2, TextureFormat.RGBA32, true) { name = image.Name };
            texture = texture.LoadImage(image.Content.Content.ToArray()) ? texture : null;
            if (texture != null) resources.Add(texture);
            return textures[index] = texture;
        }

        public void Dispose()
        {
            foreach (var resource in resources) Object.Destroy(resource);
            resources.Clear();
            model = null;
        }

        private bool Read(Func<ModelRoot> read)
        {
            try
            {
                model = read();
                return true;
            }
            catch (Exception e) when (e is not OperationCanceledException)
            {
                Debug.LogError($"[glTFast] {e.Message}");
                return false;
            }
        }

        private static ArraySegment<byte> Fetch(Uri uri) =>
            uri.IsFile ? File.ReadAllBytes(uri.LocalPath) : http.GetByteArrayAsync(uri).GetAwaiter().GetResult();

        private static void Instantiate(Node node, Transform parent, Dictionary<Node, Transform> nodes)
        {
            var t = new GameObject(string.IsNullOrEmpty(node.Name) ? $"Node-{node.LogicalIndex}" : node.Name).transform;
            t.SetParent(parent, false);
            var local = node.LocalTransform.GetDecomposed();
            t.localPosition = Handedness.Position(local.Translation);
            t.localRotation = Handedness.Rotation(local.Rotation);
            t.localScale = new Vector3(local.Scale.X, local.Scale.Y, local.Scale.Z);
            nodes[node] = t;
            foreach (var child in node.VisualChildren) Instantiate(child, t, nodes);
        }

        private void AddRenderer(Node node, GameObject go, Dictionary<Node, Transform> nodes)
        {
            var primitives = node.Mesh.Primitives;
            var vertices = new List<Vector3>();
            var normals = new List<Vector3>();
            var uvs = new List<Vector2>();
            var weights = new List<BoneWeight>();
            var mesh = new Mesh { name = node.Mesh.Name };
            mesh.subMeshCount = primitives.Count;
            var submeshes = new List<int[]>();
            foreach (var primitive in primitives)
            {
                var offset = vertices.Count;
                var positions = primitive.GetVertexAccessor("POSITION").AsVector3Array();
                vertices.AddRange(positions.Select(Handedness.Position));
                normals.AddRange(primitive.GetVertexAccessor("NORMAL")?.AsVector3Array().Select(Handedness.Position) ?? positions.Select(_ => Vector3.zero));
                uvs.AddRange(primitive.GetVertexAccessor("TEXCOORD_0")?.AsVector2Array().Select(uv => new Vector2(uv.X, 1f - uv.Y)) ?? positions.Select(_ => Vector2.zero));
                var joints = primitive.GetVertexAccessor("JOINTS_0")?.AsVector4Array();
                var jointWeights = primitive.GetVertexAccessor("WEIGHTS_0")?.AsVector4Array();
                weights.AddRange(positions.Select((_, i) => joints == null || jointWeights == null ? default : new BoneWeight
                {
                    boneIndex0 = (int)joints[i].X, boneIndex1 = (int)joints[i].Y, boneIndex2 = (int)joints[i].Z, boneIndex3 = (int)joints[i].W,
                    weight0 = jointWeights[i].X, weight1 = jointWeights[i].Y, weight2 = jointWeights[i].Z, weight3 = jointWeights[i].W,
                }));
                submeshes.Add(primitive.GetTriangleIndices().SelectMany(t => new[] { t.Item1 + offset, t.Item3 + offset, t.Item2 + offset }).ToArray());
            }
            mesh.vertices = vertices.ToArray();
            mesh.normals = normals.ToArray();
            mesh.uv = uvs.ToArray();
            for (var s = 0; s < submeshes.Count; s++) mesh.SetTriangles(submeshes[s], s);
            resources.Add(mesh);
            var sharedMaterials = primitives.Select(p => MaterialOf(p.Material)).ToArray();
            var skin = node.Skin;
            if (skin == null)
            {
                go.AddComponent<MeshFilter>().sharedMesh = mesh;
                go.AddComponent<MeshRenderer>().sharedMaterials = sharedMaterials;
                return;
            }
            mesh.boneWeights = weights.ToArray();
            mesh.bindposes = skin.InverseBindMatrices.Select(Handedness.Matrix).ToArray();
            var renderer = go.AddComponent<SkinnedMeshRenderer>();
            renderer.sharedMesh = mesh;
            renderer.sharedMaterials = sharedMaterials;
            var bones = skin.Joints.Select(j => nodes.GetValueOrDefault(j)).ToArray();
            renderer.bones = bones;
            var rootBone = skin.Skeleton != null ? nodes.GetValueOrDefault(skin.Skeleton) : bones.FirstOrDefault(b => b != null);
            while (rootBone != null && rootBone.parent != null && !bones.All(b => b == null || b.IsChildOf(rootBone))) rootBone = rootBone.parent;
            renderer.rootBone = rootBone;
        }

        private Material MaterialOf(SharpGLTF.Schema2.Material source)
        {
            if (source == null) return materialGenerator.GetDefaultMaterial();
            if (materials.TryGetValue(source.LogicalIndex, out var material)) return material;
            material = materialGenerator.GenerateMaterial(Schema(source), this);
            if (material != null) resources.Add(material);
            return materials[source.LogicalIndex] = material;
        }

        /// <summary>The material as glTFast's schema gives it to the generator (colours as stored: linear).</summary>
        private static MaterialBase Schema(SharpGLTF.Schema2.Material source)
        {
            TextureInfoBase Info(string channel) =>
                source.FindChannel(channel)?.Texture is SharpGLTF.Schema2.Texture t ? new TextureInfoBase { index = t.LogicalIndex } : null;
            Color ColorOf(string channel) =>
                source.FindChannel(channel)?.Color is System.Numerics.Vector4 c ? new Color(c.X, c.Y, c.Z, c.W) : Color.white;
            return new MaterialBase
            {
                name = source.Name,
                doubleSided = source.DoubleSided,
                EmissiveTexture = Info("Emissive"),
                PbrMetallicRoughness = source.FindChannel("BaseColor") == null ? null
                    : new PbrMetallicRoughnessBase { BaseColor = ColorOf("BaseColor"), BaseColorTexture = Info("BaseColor") },
                Extensions = source.FindChannel("Diffuse") == null ? null : new MaterialExtensions
                {
                    KHR_materials_pbrSpecularGlossiness = new PbrSpecularGlossiness { DiffuseColor = ColorOf("Diffuse"), diffuseTexture = Info("Diffuse") },
                },
            };
        }
    }

    /// <summary>glTF's right-handed space and Unity's left-handed one, as glTFast converts them: x is negated.</summary>
    internal static class Handedness
    {
        internal static Vector3 Position(System.Numerics.Vector3 v) => new Vector3(-v.X, v.Y, v.Z);
        internal static System.Numerics.Vector3 Position(Vector3 v) => new System.Numerics.Vector3(-v.x, v.y, v.z);
        internal static Quaternion Rotation(System.Numerics.Quaternion q) => new Quaternion(q.X, -q.Y, -q.Z, q.W);
        internal static System.Numerics.Quaternion Rotation(Quaternion q) => new System.Numerics.Quaternion(q.x, -q.y, -q.z, q.w);
        internal static Matrix4x4 Matrix(System.Numerics.Matrix4x4 m) => Mirror(Matrix4x4.FromNumerics(m));
        internal static System.Numerics.Matrix4x4 Matrix(Matrix4x4 m) => Mirror(m).ToNumerics();

        /// <summary>The matrix seen through the x mirror on both sides (M' = F M F, F = diag(-1, 1, 1, 1)).</summary>
        private static Matrix4x4 Mirror(Matrix4x4 m)
        {
            m.m01 = -m.m01; m.m02 = -m.m02; m.m03 = -m.m03;
            m.m10 = -m.m10; m.m20 = -m.m20; m.m30 = -m.m30;
            return m;
        }
    }
}
