// Stand-in for GLTFast (glTF importer): reads the GLB with SharpGLTF.Core and builds GameObjects, meshes and materials from its default scene.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using SharpGLTF.Schema2;
using UnityEngine;

namespace GLTFast
{
    public class GltfImport : IDisposable
    {
        ModelRoot model;
        readonly Dictionary<int, UnityEngine.Material> materials = new Dictionary<int, UnityEngine.Material>();
        readonly List<UnityEngine.Object> created = new List<UnityEngine.Object>();

        public async Task<bool> Load(string url)
        {
            try
            {
                // Only local files are read: an http or https URL gives just its path part, which
                // is then looked for on disk, whereas glTFast downloads remote URLs.
                string path = new Uri(url).LocalPath;
                model = await Task.Run(() => ModelRoot.Load(path, new ReadSettings { Validation = SharpGLTF.Validation.ValidationMode.TryFix }));
                return true;
            }
            catch { return false; }
        }

        public Task<bool> InstantiateMainSceneAsync(Transform parent)
        {
            var scene = model?.DefaultScene;
            if (scene == null) return Task.FromResult(false);
            foreach (var node in scene.VisualChildren) Build(node, parent);
            return Task.FromResult(true);
        }

        void Build(Node node, Transform parent)
        {
            var go = new GameObject(string.IsNullOrEmpty(node.Name) ? "Node" + node.LogicalIndex : node.Name);
            var transform = go.transform;
            transform.SetParent(parent, false);
            var local = node.LocalTransform.GetDecomposed();
            transform.localPosition = new Vector3(-local.Translation.X, local.Translation.Y, local.Translation.Z);
            transform.localRotation = new UnityEngine.Quaternion(local.Rotation.X, -local.Rotation.Y, -local.Rotation.Z, local.Rotation.W);
            transform.localScale = new Vector3(local.Scale.X, local.Scale.Y, local.Scale.Z);
            if (node.Mesh != null) AddMesh(go, node.Mesh);
            foreach (var child in node.VisualChildren) Build(child, transform);
        }

        /// <summary>
        /// Only positions and triangle indices are imported, and materials get only their base
        /// color; normals, UVs and textures are dropped, whereas glTFast imports them.
        /// </summary>
        void AddMesh(GameObject go, SharpGLTF.Schema2.Mesh source)
        {
            var vertices = new List<Vector3>(); var parts = new List<int[]>(); var used = new List<UnityEngine.Material>();
            foreach (var primitive in source.Primitives)
            {
                var positions = primitive.GetVertexAccessor("POSITION");
                if (positions == null) continue;
                int offset = vertices.Count; var triangles = new List<int>();
                foreach (var p in positions.AsVector3Array()) vertices.Add(new Vector3(-p.X, p.Y, p.Z));
                foreach (var (a, b, c) in primitive.GetTriangleIndices()) { triangles.Add(offset + a); triangles.Add(offset + c); triangles.Add(offset + b); }
                if (triangles.Count == 0) continue;
                parts.Add(triangles.ToArray()); used.Add(MaterialFor(primitive.Material));
            }
            if (parts.Count == 0) return;
            var mesh = new UnityEngine.Mesh { name = source.Name ?? go.name };
            mesh.vertices = vertices.ToArray();
            mesh.subMeshCount = parts.Count;
            for (int i = 0; i < parts.Count; i++) mesh.SetTriangles(parts[i], i);
            mesh.RecalculateBounds();
            created.Add(mesh);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>().sharedMaterials = used.ToArray();
        }

        UnityEngine.Material MaterialFor(SharpGLTF.Schema2.Material source)
        {
            int key = source?.LogicalIndex ?? -1;
            if (materials.TryGetValue(key, out var material)) return material;
            var color = source?.FindChannel("BaseColor")?.Color ?? System.Numerics.Vector4.One;
            material = new UnityEngine.Material(Shader.Find("glTF/PbrMetallicRoughness")) { name = source?.Name ?? "Default", color = new Color(color.X, color.Y, color.Z, color.W) };
            materials[key] = material; created.Add(material);
            return material;
        }

        public void Dispose()
        {
            foreach (var item in created) if (item != null) UnityEngine.Object.Destroy(item);
            created.Clear(); materials.Clear(); model = null;
        }
    }
}
