// Stand-in for glTFast's export (Unity package com.unity.cloud.gltfast, GLTFast.Export): GameObjectExport writes
// GameObject trees as a GLB through SharpGLTF, as glTFast does: a node per object (its name and local position,
// rotation and scale, turned back into glTF's right-handed space by negating x), the mesh of each enabled MeshFilter +
// MeshRenderer or SkinnedMeshRenderer (positions, normals, uv with v flipped back, one primitive per non-empty submesh,
// winding reversed), its skin (the bones' nodes, bind poses as inverse bind matrices, JOINTS_0/WEIGHTS_0), and its
// materials: name, base colour (linear), base-colour texture as PNG, KHR_materials_unlit for unlit shaders.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using SharpGLTF.Memory;
using SharpGLTF.Schema2;
using SharpGLTF.Transforms;
using UnityEngine;
using Material = UnityEngine.Material;
using Mesh = UnityEngine.Mesh;

namespace GLTFast.Export
{
    /// <summary>
    /// This stub has only Binary, unlike glTFast, whose GltfFormat also has Json.
    /// </summary>
    public enum GltfFormat
    {
        Binary = 1,
    }

    public class ExportSettings
    {
        /// <summary>The file's format: a GLB.</summary>
        public GltfFormat Format { get; set; } = GltfFormat.Binary;
    }

    public class GameObjectExportSettings
    {
        /// <summary>Whether objects that are not active in the hierarchy are left out.</summary>
        public bool OnlyActiveInHierarchy { get; set; } = true;
    }

    public class GameObjectExport
    {
        private static readonly string[] colorProperties = { "baseColorFactor", "_BaseColor", "_Color" };
        private static readonly string[] textureProperties = { "baseColorTexture", "_BaseMap", "_MainTex" };

        private readonly GameObjectExportSettings gameObjectSettings;
        private readonly ModelRoot model = ModelRoot.CreateModel();
        private readonly Dictionary<Material, SharpGLTF.Schema2.Material> materials = new Dictionary<Material, SharpGLTF.Schema2.Material>();

        /// <summary>
        /// exportSettings is ignored here, so the output is always a GLB, unlike glTFast, which
        /// writes a .gltf JSON file when Format is Json.
        /// </summary>
        public GameObjectExport(ExportSettings exportSettings = null, GameObjectExportSettings gameObjectExportSettings = null) =>
            gameObjectSettings = gameObjectExportSettings ?? new GameObjectExportSettings();

        /// <summary>Adds a scene whose root nodes are these objects, with everything under them.</summary>
        public bool AddScene(GameObject[] gameObjects, string name = null)
        {
            var scene = model.UseScene(model.LogicalScenes.Count);
            scene.Name = name;
            var nodes = new Dictionary<Transform, Node>();
            foreach (var go in gameObjects) AddNode(go.transform, scene.CreateNode, nodes);
            foreach (var pair in nodes) AddMesh(pair.Key, pair.Value, nodes);
            return true;
        }

        /// <summary>Writes the GLB; false (with the reason logged) when it cannot be written.</summary>
        public Task<bool> SaveToFileAndDispose(string path)
        {
            // The GLB is written synchronously, so the returned task is already complete, unlike
            // glTFast, whose SaveToFileAndDispose runs asynchronously.
            try
            {
                model.SaveGLB(path);
                return Task.FromResult(true);
            }
            catch (Exception e)
            {
                Debug.LogError($"[glTFast] Export failed: {e.Message}");
                return Task.FromResult(false);
            }
        }

        private void AddNode(Transform t, Func<string, Node> create, Dictionary<Transform, Node> nodes)
        {
            if (gameObjectSettings.OnlyActiveInHierarchy && !t.gameObject.activeInHierarchy) return;
            var node = create(t.name);
            var s = t.localScale;
            node.LocalTransform = new AffineTransform(new System.Numerics.Vector3(s.x, s.y, s.z), Handedness.Rotation(t.localRotation), Handedness.Position(t.localPosition));
            nodes[t] = node;
            foreach (Transform child in t) AddNode(child, node.CreateNode, nodes);
        }

        private void AddMesh(Transform t, Node node, Dictionary<Transform, Node> nodes)
        {
            var renderer = t.GetComponent<Renderer>();
            var skinned = renderer as SkinnedMeshRenderer;
            var mesh = skinned != null ? skinned.sharedMesh : t.GetComponent<MeshFilter>()?.sharedMesh;
            if (renderer == null || !renderer.enabled || mesh == null || mesh.vertexCount == 0) return;
            var bones = skinned?.bones ?? Array.Empty<Transform>();
            var skin = bones.Length > 0 && mesh.boneWeights.Length == mesh.vertexCount && bones.All(b => b != null && nodes.ContainsKey(b));
            node.Mesh = Mesh(mesh, renderer.sharedMaterials, skin);
            if (node.Mesh == null || !skin) return;
            var poses = mesh.bindposes;
            node.Skin = model.CreateSkin(t.name);
            node.Skin.BindJoints(bones.Select((b, i) => (nodes[b], Handedness.Matrix(Affine(poses[i])))).ToList());
        }

        private SharpGLTF.Schema2.Mesh Mesh(Mesh source, Material[] sourceMaterials, bool skin)
        {
            var mesh = model.CreateMesh(source.name);
            var count = source.vertexCount;
            var attributes = new Dictionary<string, Accessor>
            {
                ["POSITION"] = Vertices(source.vertices.Select(Handedness.Position).ToArray(), count, DimensionType.VEC3),
            };
            attributes["POSITION"].UpdateBounds();
            var normals = source.normals;
            if (normals.Length == count && normals.All(n => n.sqrMagnitude > 0f))
                attributes["NORMAL"] = Vertices(normals.Select(n => Handedness.Position(n.normalized)).ToArray(), count, DimensionType.VEC3);
            var uv = source.uv;
            if (uv.Length == count)
                attributes["TEXCOORD_0"] = Vertices(uv.Select(v => new System.Numerics.Vector2(v.x, 1f - v.y)).ToArray(), count, DimensionType.VEC2);
            if (skin)
            {
                var weights = source.boneWeights;
                attributes["JOINTS_0"] = Vertices(weights.SelectMany(w => new[] { w.boneIndex0, w.boneIndex1, w.boneIndex2, w.boneIndex3 })
                    .Select(i => (ushort)i).ToArray(), count, DimensionType.VEC4, EncodingType.UNSIGNED_SHORT);
                attributes["WEIGHTS_0"] = Vertices(weights.Select(w => new System.Numerics.Vector4(w.weight0, w.weight1, w.weight2, w.weight3)).ToArray(), count, DimensionType.VEC4);
            }
            for (var s = 0; s < source.subMeshCount; s++)
            {
                var triangles = source.GetTriangles(s);
                if (triangles.Length == 0) continue;
                var primitive = mesh.CreatePrimitive();
                foreach (var attribute in attributes) primitive.SetVertexAccessor(attribute.Key, attribute.Value);
                var indices = model.CreateAccessor();
                var winding = triangles.Select((_, i) => (uint)triangles[i - i % 3 + (3 - i % 3) % 3]).ToArray();
                indices.SetIndexData(View(winding, BufferMode.ELEMENT_ARRAY_BUFFER), 0, winding.Length, IndexEncodingType.UNSIGNED_INT);
                primitive.SetIndexAccessor(indices);
                primitive.Material = MaterialOf(sourceMaterials.Length == 0 ? null : sourceMaterials[Math.Min(s, sourceMaterials.Length - 1)]);
            }
            return mesh.Primitives.Count > 0 ? mesh : null;
        }

        private SharpGLTF.Schema2.Material MaterialOf(Material source)
        {
            if (source == null) return null;
            if (materials.TryGetValue(source, out var material)) return material;
            material = model.CreateMaterial(source.name);
            if (source.shader != null && source.shader.name.Contains("Unlit")) material.InitializeUnlit();
            else material.InitializePBRMetallicRoughness();
            var baseColor = material.FindChannel("BaseColor").Value;
            var colorProperty = colorProperties.FirstOrDefault(source.HasProperty);
            var color = colorProperty == null ? Color.white : source.GetColor(colorProperty).linear;
            baseColor.Color = new System.Numerics.Vector4(color.r, color.g, color.b, color.a);
            var texture = textureProperties.Where(source.HasProperty).Select(p => source.GetTexture(p) as Texture2D).FirstOrDefault(x => x != null);
            if (texture != null)
            {
                var image = model.UseImage(new MemoryImage(texture.EncodeToPNG()));
                image.Name = texture.name;
                baseColor.SetTexture(0, model.UseTexture(image, null));
            }
            return materials[source] = material;
        }

        private Accessor Vertices<T>(T[] data, int count, DimensionType dimensions, EncodingType encoding = EncodingType.FLOAT) where T : struct
        {
            var accessor = model.CreateAccessor();
            accessor.SetVertexData(View(data, BufferMode.ARRAY_BUFFER), 0, count, new AttributeFormat(dimensions, encoding));
            return accessor;
        }

        private BufferView View<T>(T[] data, BufferMode mode) where T : struct =>
            model.UseBufferView(MemoryMarshal.AsBytes(data.AsSpan()).ToArray(), 0, null, 0, mode);

        /// <summary>The matrix with an exact last row (0, 0, 0, 1), as glTF's bind matrices must be.</summary>
        private static Matrix4x4 Affine(Matrix4x4 m)
        {
            m.m30 = m.m31 = m.m32 = 0f;
            m.m33 = 1f;
            return m;
        }
    }
}
