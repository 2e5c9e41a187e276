// Stand-in for the renderers, lights, the scene's render settings, the audio listener and the cursor (Unity engine):
// they keep the state the code sets (enabled, materials, shadow settings, trail colours, sprites, light settings) and
// draw or play nothing. A renderer's bounds are its mesh's,
// in world space; a skinned mesh renderer skins its mesh by its bones as the engine does (linear blend: each bone's
// localToWorldMatrix times its bind pose, weighted).
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class Renderer : Component
    {
        private Material[] materialArray = Array.Empty<Material>();
        private readonly HashSet<Material> instances = new HashSet<Material>();

        public bool enabled { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public bool forceRenderingOff { get; set; }
        public int sortingOrder { get; set; }
        public LightProbeUsage lightProbeUsage { get; set; } = LightProbeUsage.BlendProbes;
        public ReflectionProbeUsage reflectionProbeUsage { get; set; } = ReflectionProbeUsage.BlendProbes;

        public Material[] sharedMaterials
        {
            get => (Material[])materialArray.Clone();
            set => materialArray = (Material[])value.Clone();
        }

        public Material sharedMaterial
        {
            get => materialArray.FirstOrDefault();
            set
            {
                if (materialArray.Length == 0) materialArray = new Material[1];
                materialArray[0] = value;
            }
        }

        /// <summary>This renderer's own copy of its first material, made on first use as the engine does.</summary>
        public Material material
        {
            get
            {
                if (materialArray.Length == 0) materialArray = new Material[1];
                return Instance(0);
            }
            set
            {
                sharedMaterial = value;
                instances.Add(value);
            }
        }

        /// <summary>This renderer's own copies of all its materials, made on first use.</summary>
        public Material[] materials => Enumerable.Range(0, materialArray.Length).Select(Instance).ToArray();

        private Material Instance(int index)
        {
            var shared = materialArray[index];
            if (shared != null && instances.Contains(shared)) return shared;
            var copy = shared == null ? new Material() : new Material(shared);
            copy.name = (shared == null ? name : shared.name) + " (Instance)";
            instances.Add(copy);
            return materialArray[index] = copy;
        }

        /// <summary>The world-space box around what this renderer draws.</summary>
        public Bounds bounds
        {
            get
            {
                var points = WorldPoints().ToList();
                var box = new Bounds(points.Count > 0 ? points[0] : transform.position, Vector3.zero);
                foreach (var p in points) box.Encapsulate(p);
                return box;
            }
        }

        /// <summary>The corners of the mesh's bounds, in world space.</summary>
        internal virtual IEnumerable<Vector3> WorldPoints()
        {
            var mesh = GetComponent<MeshFilter>()?.sharedMesh;
            if (mesh == null) return Enumerable.Empty<Vector3>();
            Vector3 min = mesh.bounds.min, max = mesh.bounds.max;
            var toWorld = transform.localToWorldMatrix;
            return Enumerable.Range(0, 8).Select(i =>
                toWorld.MultiplyPoint3x4(new Vector3((i & 1) == 0 ? min.x : max.x, (i & 2) == 0 ? min.y : max.y, (i & 4) == 0 ? min.z : max.z)));
        }
    }

    public class MeshRenderer : Renderer { }

    public enum SkinQuality { Auto = 0 }

    public class SkinnedMeshRenderer : Renderer
    {
        private Transform[] boneArray = Array.Empty<Transform>();
        private Bounds? localBoundsValue;

        public Mesh sharedMesh { get; set; }
        public Transform rootBone { get; set; }
        public bool updateWhenOffscreen { get; set; }

        /// <summary>Bones a vertex blends at most when drawn: kept.</summary>
        public SkinQuality quality { get; set; }

        /// <summary>The box the renderer is culled by, in its own space: the mesh's bounds until set.</summary>
        public Bounds localBounds
        {
            get => localBoundsValue ?? sharedMesh?.bounds ?? default;
            set => localBoundsValue = value;
        }

        /// <summary>The transforms that the mesh's bone weights and bind poses index.</summary>
        public Transform[] bones
        {
            get => (Transform[])boneArray.Clone();
            set => boneArray = (Transform[])value.Clone();
        }

        /// <summary>Writes the shared mesh, skinned at the bones' current pose, into <paramref name="mesh"/>, in this
        /// renderer's local space; without bones or weights, the mesh as it is.</summary>
        public void BakeMesh(Mesh mesh)
        {
            var source = sharedMesh;
            var vertices = source.vertices;
            var normals = source.normals;
            var weights = source.boneWeights;
            var poses = source.bindposes;
            if (boneArray.Length > 0 && weights.Length == vertices.Length)
            {
                var toLocal = transform.worldToLocalMatrix;
                var skin = boneArray.Select((b, i) => (b == null || i >= poses.Length ? Matrix4x4.identity : toLocal * b.localToWorldMatrix * poses[i]).ToNumerics()).ToArray();
                for (var v = 0; v < vertices.Length; v++)
                {
                    var w = weights[v];
                    var blend = Matrix4x4.FromNumerics(skin[w.boneIndex0] * w.weight0 + skin[w.boneIndex1] * w.weight1 +
                        skin[w.boneIndex2] * w.weight2 + skin[w.boneIndex3] * w.weight3);
                    vertices[v] = blend.MultiplyPoint3x4(vertices[v]);
                    if (v < normals.Length) normals[v] = blend.MultiplyVector(normals[v]).normalized;
                }
            }
            mesh.vertices = vertices;
            mesh.normals = normals;
            mesh.uv = source.uv;
            mesh.subMeshCount = source.subMeshCount;
            for (var s = 0; s < source.subMeshCount; s++) mesh.SetTriangles(source.GetTriangles(s), s);
        }

        /// <summary>The same bake: the stand-in always bakes with the renderer's scale (local space, as above).</summary>
        public void BakeMesh(Mesh mesh, bool useScale) => BakeMesh(mesh);

        /// <summary>The skinned vertices, in world space.</summary>
        internal override IEnumerable<Vector3> WorldPoints()
        {
            if (sharedMesh == null) return Enumerable.Empty<Vector3>();
            var baked = new Mesh();
            BakeMesh(baked);
            var toWorld = transform.localToWorldMatrix;
            return baked.vertices.Select(toWorld.MultiplyPoint3x4);
        }
    }

    public class TrailRenderer : Renderer
    {
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
    }

    public class SpriteRenderer : Renderer
    {
        public Sprite sprite { get; set; }
        public Color color { get; set; } = Color.white;
    }

    public enum LightShadows { None = 0, Hard = 1, Soft = 2 }

    public enum LightType { Spot = 0, Directional = 1, Point = 2 }

    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public int cullingMask { get; set; } = -1;
        public LightShadows shadows { get; set; } = LightShadows.Soft;
    }

    /// <summary>The scene's lighting settings (a new scene's defaults).</summary>
    public static class RenderSettings
    {
        public static Color ambientLight { get; set; } = new Color(0.212f, 0.227f, 0.259f, 1f);
        public static AmbientMode ambientMode { get; set; } = AmbientMode.Skybox;
        public static float ambientIntensity { get; set; } = 1f;
    }

    /// <summary>The ears of the scene (audio output is not played).</summary>
    public class AudioListener : Behaviour { }

    public enum CursorLockMode { None = 0, Locked = 1, Confined = 2 }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;
    }
}

namespace UnityEngine.Rendering
{
    public enum AmbientMode { Skybox = 0 }
}
