// Stand-in for UnityEngine.Mesh, MeshFilter and the renderers: data holders, nothing is drawn.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public sealed class Mesh : Object
    {
        Vector3[] verts = new Vector3[0];
        int[] tris = new int[0];
        internal readonly List<string> blendShapes = new();
        internal bool dynamic;
        public Bounds bounds { get; private set; }
        /// <summary>
        /// Always true here; in Unity a mesh imported without Read/Write enabled gives false.
        /// </summary>
        public bool isReadable => true;
        public int blendShapeCount => blendShapes.Count;
        public Vector3[] vertices { get => (Vector3[])verts.Clone(); set { verts = (Vector3[])value.Clone(); RecalculateBounds(); } }
        public int[] triangles { internal get => (int[])tris.Clone(); set => tris = (int[])value.Clone(); }
        public void SetVertices(List<Vector3> inVertices) => vertices = inVertices.ToArray();
        public void GetVertices(List<Vector3> vertices) { vertices.Clear(); vertices.AddRange(verts); }
        /// <summary>
        /// The submesh argument is ignored and the whole triangle list is replaced, whereas Unity
        /// sets only the indices of that submesh.
        /// </summary>
        public void SetTriangles(List<int> triangles, int submesh) => this.triangles = triangles.ToArray();
        public void SetTriangles(int[] triangles, int submesh) => this.triangles = triangles;
        /// <summary>
        /// Empty here, whereas Unity computes normals from the triangles.
        /// </summary>
        public void RecalculateNormals() { }
        public void MarkDynamic() => dynamic = true;
        public string GetBlendShapeName(int shapeIndex) => blendShapes[shapeIndex];
        public int GetBlendShapeIndex(string blendShapeName) => blendShapes.IndexOf(blendShapeName);
        internal void AddBlendShape(string shapeName) => blendShapes.Add(shapeName);
        public void RecalculateBounds()
        {
            if (verts.Length == 0) { bounds = default; return; }
            var b = new Bounds(verts[0], Vector3.zero);
            foreach (var v in verts) b.Encapsulate(v);
            bounds = b;
        }
    }

    public sealed class MeshFilter : Component { public Mesh sharedMesh { get; set; } }

    public class Renderer : Component
    {
        Bounds? local;
        MaterialPropertyBlock block = new();
        public bool enabled { get; set; } = true;
        public bool forceRenderingOff { get; set; }
        public bool receiveShadows { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public Material[] sharedMaterials { get; set; } = new Material[0];
        public Material sharedMaterial { get => sharedMaterials.Length > 0 ? sharedMaterials[0] : null; set => sharedMaterials = new[] { value }; }
        internal virtual Mesh BoundsMesh { get { var f = GetComponent<MeshFilter>(); return f ? f.sharedMesh : null; } }
        public Bounds localBounds { get { var m = BoundsMesh; return local ?? (m ? m.bounds : default); } set => local = value; }
        public Bounds bounds
        {
            get
            {
                if (local == null && !BoundsMesh) return new Bounds(transform.position, Vector3.one * .1f);
                Bounds l = localBounds; Vector3 c = l.center, e = l.extents;
                var b = new Bounds(transform.TransformPoint(c), Vector3.zero);
                for (int i = 0; i < 8; i++)
                    b.Encapsulate(transform.TransformPoint(c + new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z)));
                return b;
            }
        }
        public void GetPropertyBlock(MaterialPropertyBlock properties) => properties.CopyFrom(block);
        public void SetPropertyBlock(MaterialPropertyBlock properties) { block = new(); block.CopyFrom(properties); }
    }

    public class MeshRenderer : Renderer { }

    public class SkinnedMeshRenderer : Renderer
    {
        internal float[] weights = new float[0];
        public Transform[] bones { get; internal set; } = new Transform[0];
        public Mesh sharedMesh { get; internal set; }
        internal override Mesh BoundsMesh => sharedMesh;
        public void SetBlendShapeWeight(int index, float value)
        {
            if (index >= weights.Length) Array.Resize(ref weights, index + 1);
            weights[index] = value;
        }
        public void BakeMesh(Mesh mesh) => BakeMesh(mesh, false);
        /// <summary>
        /// Copies the shared mesh's vertices and triangles unchanged, ignoring blend shape weights,
        /// bones and useScale, whereas Unity bakes the current skinned pose.
        /// </summary>
        public void BakeMesh(Mesh mesh, bool useScale) { mesh.vertices = sharedMesh.vertices; mesh.triangles = sharedMesh.triangles; }
    }
}
