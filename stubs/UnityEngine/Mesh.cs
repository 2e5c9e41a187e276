// Stand-in for UnityEngine.Mesh, BoneWeight, MeshFilter and the primitive meshes (Unity engine): a mesh holds its
// vertex streams, its submeshes' triangles, skin weights and bind poses, and its bounds; arrays are handed out and taken
// in as copies, as the engine does.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum PrimitiveType
    {
        Cube = 3,
        Plane = 4,
    }

    public enum MeshTopology { Triangles = 0 }

    public struct BoneWeight
    {
        public int boneIndex0 { get; set; }
        public int boneIndex1 { get; set; }
        public int boneIndex2 { get; set; }
        public int boneIndex3 { get; set; }
        public float weight0 { get; set; }
        public float weight1 { get; set; }
        public float weight2 { get; set; }
        public float weight3 { get; set; }
    }

    public sealed class Mesh : Object
    {
        private Vector3[] vertexArray = Array.Empty<Vector3>();
        private Vector3[] normalArray = Array.Empty<Vector3>();
        private Vector2[] uvArray = Array.Empty<Vector2>();
        private BoneWeight[] weightArray = Array.Empty<BoneWeight>();
        private Matrix4x4[] poseArray = Array.Empty<Matrix4x4>();
        private List<int[]> subMeshes = new List<int[]> { Array.Empty<int>() };

        public Vector3[] vertices
        {
            get => (Vector3[])vertexArray.Clone();
            set => vertexArray = (Vector3[])value.Clone();
        }

        public Vector3[] normals
        {
            get => (Vector3[])normalArray.Clone();
            set => normalArray = (Vector3[])value.Clone();
        }

        public Vector2[] uv
        {
            get => (Vector2[])uvArray.Clone();
            set => uvArray = (Vector2[])value.Clone();
        }

        /// <summary>Per vertex, the four bones (indices into the renderer's bones) and their weights.</summary>
        public BoneWeight[] boneWeights
        {
            get => (BoneWeight[])weightArray.Clone();
            set => weightArray = (BoneWeight[])value.Clone();
        }

        /// <summary>Per bone, the inverse of its world matrix (relative to the mesh) at bind time.</summary>
        public Matrix4x4[] bindposes
        {
            get => (Matrix4x4[])poseArray.Clone();
            set => poseArray = (Matrix4x4[])value.Clone();
        }

        public int vertexCount => vertexArray.Length;
        public bool isReadable => true;
        public Bounds bounds { get; set; }

        /// <summary>The index width the GPU buffer would use: kept (indices are ints here either way).</summary>
        public IndexFormat indexFormat { get; set; }

        /// <summary>Every submesh's triangles, one after the other; setting it leaves one submesh.</summary>
        public int[] triangles
        {
            get => subMeshes.SelectMany(t => t).ToArray();
            set
            {
                subMeshCount = 1;
                SetTriangles(value, 0);
            }
        }

        /// <summary>Only the first UV set is known to the stand-in.</summary>
        public bool HasVertexAttribute(VertexAttribute attr) => attr == VertexAttribute.TexCoord0 && uvArray.Length > 0;

        public MeshTopology GetTopology(int submesh) => MeshTopology.Triangles;
        public uint GetIndexCount(int submesh) => (uint)subMeshes[submesh].Length;

        public int subMeshCount
        {
            get => subMeshes.Count;
            set => subMeshes = Enumerable.Range(0, value).Select(i => i < subMeshes.Count ? subMeshes[i] : Array.Empty<int>()).ToList();
        }

        public int[] GetTriangles(int submesh) => (int[])subMeshes[submesh].Clone();

        /// <summary>Sets a submesh's triangles (vertex indices, three a triangle, clockwise from the front) and recalculates the bounds.</summary>
        public void SetTriangles(int[] triangles, int submesh) => SetTriangles(triangles, submesh, true);

        public void SetTriangles(List<int> triangles, int submesh) => SetTriangles(triangles.ToArray(), submesh);

        /// <summary>Sets a submesh's triangles, recalculating the bounds if asked.</summary>
        public void SetTriangles(int[] triangles, int submesh, bool calculateBounds)
        {
            subMeshes[submesh] = (int[])triangles.Clone();
            if (calculateBounds) RecalculateBounds();
        }

        public void RecalculateBounds()
        {
            var box = new Bounds(vertexArray.FirstOrDefault(), Vector3.zero);
            foreach (var v in vertexArray) box.Encapsulate(v);
            bounds = box;
        }

        /// <summary>Each vertex's normal: the sum of its triangles' normals (area-weighted), normalised.</summary>
        public void RecalculateNormals()
        {
            var sums = new Vector3[vertexArray.Length];
            var all = triangles;
            for (var i = 0; i + 2 < all.Length; i += 3)
            {
                Vector3 a = vertexArray[all[i]], b = vertexArray[all[i + 1]], c = vertexArray[all[i + 2]];
                var face = Vector3.Cross(b - a, c - a);
                for (var k = 0; k < 3; k++) sums[all[i + k]] += face;
            }
            normalArray = sums.Select(n => n.normalized).ToArray();
        }

        /// <summary>Tangents only serve normal maps when drawing: none are kept.</summary>
        public void RecalculateTangents() { }

        /// <summary>Unity's primitive mesh of that type: a unit cube, or a 10 x 10 plane facing up.</summary>
        internal static Mesh Primitive(PrimitiveType type)
        {
            var cube = type == PrimitiveType.Cube;
            var faces = cube
                ? new[] { (Vector3.right, Vector3.up, Vector3.forward), (Vector3.left, Vector3.forward, Vector3.up),
                    (Vector3.up, Vector3.forward, Vector3.right), (Vector3.down, Vector3.right, Vector3.forward),
                    (Vector3.forward, Vector3.right, Vector3.up), (Vector3.back, Vector3.up, Vector3.right) }
                : new[] { (Vector3.up, Vector3.forward, Vector3.right) };
            float half = cube ? 0.5f : 5f, distance = cube ? 0.5f : 0f;
            var corners = new[] { new Vector2(-1f, -1f), new Vector2(1f, -1f), new Vector2(1f, 1f), new Vector2(-1f, 1f) };
            var mesh = new Mesh { name = type.ToString() };
            // Each face (normal n, across u and v with u x v = n): its corners, then two clockwise triangles seen from n.
            mesh.vertices = faces.SelectMany(f => corners.Select(c => f.Item1 * distance + (f.Item2 * c.x + f.Item3 * c.y) * half)).ToArray();
            mesh.normals = faces.SelectMany(f => corners.Select(_ => f.Item1)).ToArray();
            mesh.uv = faces.SelectMany(_ => corners.Select(c => (c + Vector2.one) * 0.5f)).ToArray();
            mesh.SetTriangles(Enumerable.Range(0, faces.Length).SelectMany(f => new[] { 0, 1, 2, 0, 2, 3 }.Select(i => f * 4 + i)).ToArray(), 0);
            return mesh;
        }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }
}

namespace UnityEngine.Rendering
{
    public enum IndexFormat { UInt16 = 0, UInt32 = 1 }

    public enum VertexAttribute { TexCoord0 = 4 }
}
