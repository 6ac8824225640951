// Stand-in for Unity's rendering classes: they keep what is set (materials, meshes, bounds, camera projection) and draw nothing.
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum BlendMode { SrcAlpha = 5, OneMinusSrcAlpha = 10 }
    public enum RenderQueue { Transparent = 3000 }
}

namespace UnityEngine
{
    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube }
    public enum LightType { Point = 2 }

    public partial class GameObject
    {
        static readonly Dictionary<PrimitiveType, Mesh> primitives = new Dictionary<PrimitiveType, Mesh>();
        /// <summary>
        /// Every primitive gets the same eight-corner box mesh, twice as tall for capsule and
        /// cylinder, and a BoxCollider. Unity instead builds round meshes and gives spheres a
        /// SphereCollider and capsules and cylinders a CapsuleCollider.
        /// </summary>
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            Mesh mesh;
            lock (primitives) if (!primitives.TryGetValue(type, out mesh) || mesh == null)
            {
                var size = type == PrimitiveType.Capsule || type == PrimitiveType.Cylinder ? new Vector3(1, 2, 1) : Vector3.one;
                var corners = new Vector3[8];
                for (int i = 0; i < 8; i++) corners[i] = Vector3.Scale(size * .5f, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                primitives[type] = mesh = new Mesh { name = type.ToString(), vertices = corners, triangles = new[] { 0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4, 2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5 } };
            }
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>().sharedMaterial = Material.Default;
            var box = go.AddComponent<BoxCollider>(); box.center = mesh.bounds.center; box.size = mesh.bounds.size;
            return go;
        }
    }

    public sealed class Shader : Object
    {
        static readonly Dictionary<string, Shader> found = new Dictionary<string, Shader>();
        Shader() { }
        /// <summary>
        /// Returns a shader for any name, creating one on first request, unlike Unity, which
        /// returns null when no shader has that name.
        /// </summary>
        public static Shader Find(string name) { lock (found) { if (!found.TryGetValue(name ?? "", out var s) || s == null) found[name ?? ""] = s = new Shader { name = name }; return s; } }
        public bool isSupported => true;
    }

    public class Material : Object
    {
        static Material fallback;
        internal static Material Default => fallback == null ? fallback = new Material(Shader.Find("Standard")) { name = "Default-Material" } : fallback;
        readonly Dictionary<string, object> values = new Dictionary<string, object>();
        readonly HashSet<string> keywords = new HashSet<string>();
        public Material(Shader shader) { this.shader = shader; values["_Color"] = Color.white; }
        public Shader shader { get; }
        public bool enableInstancing { get; set; }
        public int renderQueue { get; set; } = 2000;
        public Color color { get => values.TryGetValue("_Color", out var v) && v is Color c ? c : default; set => SetColor("_Color", value); }
        public void SetColor(string name, Color value) => values[name] = value;
        public void SetFloat(string name, float value) => values[name] = value;
        public void SetInt(string name, int value) => values[name] = value;
        public void EnableKeyword(string keyword) => keywords.Add(keyword);
        /// <summary>
        /// Always returns true and activates nothing, unlike Unity, where SetPass activates the
        /// pass for the GL drawing that follows.
        /// </summary>
        public bool SetPass(int pass) => true;
    }

    public sealed class MaterialPropertyBlock
    {
        internal readonly Dictionary<string, object> values = new Dictionary<string, object>();
        public void SetColor(string name, Color value) => values[name] = value;
    }

    public sealed class Mesh : Object
    {
        Vector3[] vertexArray = new Vector3[0];
        List<int[]> subMeshes = new List<int[]> { new int[0] };
        public Bounds bounds { get; private set; }
        public Vector3[] vertices { get => (Vector3[])vertexArray.Clone(); set { vertexArray = (Vector3[])(value ?? new Vector3[0]).Clone(); RecalculateBounds(); } }
        public int[] triangles { get => subMeshes.SelectMany(s => s).ToArray(); set { subMeshes = new List<int[]> { (int[])(value ?? new int[0]).Clone() }; RecalculateBounds(); } }
        public int subMeshCount
        {
            get => subMeshes.Count;
            set { while (subMeshes.Count < value) subMeshes.Add(new int[0]); if (value > 0 && subMeshes.Count > value) subMeshes.RemoveRange(value, subMeshes.Count - value); }
        }
        public void SetTriangles(int[] triangles, int submesh) { if (submesh >= subMeshCount) subMeshCount = submesh + 1; subMeshes[submesh] = (int[])triangles.Clone(); RecalculateBounds(); }
        public void RecalculateBounds()
        {
            if (vertexArray.Length == 0) { bounds = default; return; }
            Vector3 min = vertexArray[0], max = vertexArray[0];
            foreach (var v in vertexArray) { min = Vector3.Min(min, v); max = Vector3.Max(max, v); }
            bounds = new Bounds((min + max) * .5f, max - min);
        }
        /// <summary>
        /// Empty here: no normals are computed, unlike Unity.
        /// </summary>
        public void RecalculateNormals() { }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Renderer : Component
    {
        Material[] shared = new Material[0];
        MaterialPropertyBlock block;
        public bool enabled { get; set; } = true;
        public Material sharedMaterial
        {
            get => shared.Length > 0 ? shared[0] : null;
            set { var list = shared.Length > 0 ? (Material[])shared.Clone() : new Material[1]; list[0] = value; shared = list; }
        }
        public Material[] sharedMaterials { get => (Material[])shared.Clone(); set => shared = (Material[])(value ?? new Material[0]).Clone(); }
        public Bounds bounds
        {
            get
            {
                var mesh = GetComponent<MeshFilter>()?.sharedMesh;
                if (mesh == null) return new Bounds(transform.position, Vector3.zero);
                Bounds b = mesh.bounds; Vector3 min = Vector3.zero, max = Vector3.zero;
                for (int i = 0; i < 8; i++)
                {
                    var p = transform.TransformPoint(b.center + Vector3.Scale(b.extents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1)));
                    min = i == 0 ? p : Vector3.Min(min, p); max = i == 0 ? p : Vector3.Max(max, p);
                }
                return new Bounds((min + max) * .5f, max - min);
            }
        }
        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            if (properties == null) { block = null; return; }
            block = new MaterialPropertyBlock(); foreach (var pair in properties.values) block.values[pair.Key] = pair.Value;
        }
        public void GetPropertyBlock(MaterialPropertyBlock properties)
        {
            properties.values.Clear(); if (block != null) foreach (var pair in block.values) properties.values[pair.Key] = pair.Value;
        }
    }
    public sealed class MeshRenderer : Renderer { }

    public sealed class Texture2D : Object
    {
        static Texture2D white;
        Texture2D() { }
        public static Texture2D whiteTexture => white == null ? white = new Texture2D() : white;
    }

    public sealed class Camera : Behaviour
    {
        static readonly List<Camera> all = new List<Camera>();
        static readonly float Tan = Mathf.Tan(60 * .5f * Mathf.Deg2Rad); // field of view 60, near clip plane .3
        public Camera() { lock (all) all.Add(this); }
        /// <summary>
        /// Falls back to the first active camera when none is tagged MainCamera, unlike Unity,
        /// which returns null in that case.
        /// </summary>
        public static Camera main
        {
            get
            {
                Camera[] alive; lock (all) { all.RemoveAll(c => c.destroyed); alive = all.Where(c => c.isActiveAndEnabled).ToArray(); }
                return alive.FirstOrDefault(c => c.gameObject.tag == "MainCamera") ?? alive.FirstOrDefault();
            }
        }
        static float Aspect => (float)Screen.width / Screen.height;
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            var c = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            float x = c.x / (c.z * Tan * Aspect), y = c.y / (c.z * Tan);
            return new Vector3((x * .5f + .5f) * Screen.width, (y * .5f + .5f) * Screen.height, c.z);
        }
        public Ray ScreenPointToRay(Vector3 position)
        {
            float x = position.x / Screen.width * 2 - 1, y = position.y / Screen.height * 2 - 1;
            var r = transform.rotation;
            var d = new Vector3(x * Tan * Aspect, y * Tan, 1);
            return new Ray(transform.position + r * (d * .3f), r * d.normalized);
        }
    }

    public sealed class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1;
        public float range { get; set; } = 10;
    }

    public static class GL
    {
        public const int LINES = 1;
        public static void PushMatrix() { }
        public static void PopMatrix() { }
        public static void Begin(int mode) { }
        public static void End() { }
        public static void Color(Color c) { }
        public static void Vertex(Vector3 v) { }
        public static void Vertex3(float x, float y, float z) { }
    }
}
