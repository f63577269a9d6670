// Stand-in for UnityEngine.Mesh and MeshFilter: the mesh is kept as data (vertices, normals,
// colours, uvs, one index list per submesh) with Unity's checks, bounds and normals computed.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public sealed class Mesh : Object
    {
        Vector3[] vertexData = Array.Empty<Vector3>();
        Vector3[] normalData = Array.Empty<Vector3>();
        Color[] colorData = Array.Empty<Color>();
        Vector2[] uvData = Array.Empty<Vector2>();
        readonly List<int[]> submeshes = new List<int[]> { Array.Empty<int>() };
        IndexFormat format = IndexFormat.UInt16;

        public Mesh() { name = ""; }

        public bool isReadable { get; private set; } = true;
        internal bool isDynamic { get; private set; }
        public Bounds bounds { get; set; }
        public int vertexCount => vertexData.Length;

        public IndexFormat indexFormat
        {
            get => format;
            set
            {
                if (value == IndexFormat.UInt16 && vertexData.Length > 65535)
                {
                    Debug.LogError("Mesh.indexFormat: 16-bit indices cannot address " + vertexData.Length + " vertices.");
                    return;
                }
                format = value;
            }
        }

        public int subMeshCount
        {
            get => submeshes.Count;
            set
            {
                if (value < 0) throw new ArgumentOutOfRangeException(nameof(value));
                while (submeshes.Count > value) submeshes.RemoveAt(submeshes.Count - 1);
                while (submeshes.Count < value) submeshes.Add(Array.Empty<int>());
            }
        }

        public Vector3[] vertices
        {
            get => Read(vertexData);
            set
            {
                if (!Writable()) return;
                value ??= Array.Empty<Vector3>();
                if (format == IndexFormat.UInt16 && value.Length > 65535)
                {
                    Debug.LogError("Mesh.vertices is too large: 16-bit indices address at most 65535 vertices.");
                    return;
                }
                foreach (int[] list in submeshes)
                    foreach (int i in list)
                        if (i >= value.Length)
                        {
                            Debug.LogError("Mesh.vertices is too small. The supplied vertex array has less vertices than are referenced by the triangles array.");
                            return;
                        }
                vertexData = (Vector3[])value.Clone();
                // Other channels that no longer match the vertex count are dropped.
                if (normalData.Length != vertexData.Length) normalData = Array.Empty<Vector3>();
                if (colorData.Length != vertexData.Length) colorData = Array.Empty<Color>();
                if (uvData.Length != vertexData.Length) uvData = Array.Empty<Vector2>();
            }
        }

        public Vector3[] normals { get => Read(normalData); set { if (Writable() && Fits(value, "normals")) normalData = Copy(value); } }
        public Color[] colors { get => Read(colorData); set { if (Writable() && Fits(value, "colors")) colorData = Copy(value); } }
        public Vector2[] uv { get => Read(uvData); set { if (Writable() && Fits(value, "uv")) uvData = Copy(value); } }

        // All submeshes' triangles, one after another; setting it makes a single submesh.
        public int[] triangles
        {
            get
            {
                if (!isReadable) return Read(Array.Empty<int>());
                var all = new List<int>();
                foreach (int[] list in submeshes) all.AddRange(list);
                return all.ToArray();
            }
            set
            {
                if (!Writable() || !Valid(value ?? Array.Empty<int>())) return;
                subMeshCount = 1;
                submeshes[0] = (int[])(value ?? Array.Empty<int>()).Clone();
                RecalculateBounds();
            }
        }

        public void SetVertices(List<Vector3> inVertices) => vertices = inVertices?.ToArray();
        public void SetNormals(List<Vector3> inNormals) => normals = inNormals?.ToArray();
        public void SetColors(List<Color> inColors) => colors = inColors?.ToArray();

        public void SetTriangles(List<int> inTriangles, int submesh, bool calculateBounds = true)
            => SetTriangles(inTriangles?.ToArray(), submesh, calculateBounds);

        public void SetTriangles(int[] inTriangles, int submesh, bool calculateBounds = true)
        {
            if (!Writable()) return;
            if (submesh < 0 || submesh >= submeshes.Count)
            {
                Debug.LogError("Failed setting triangles. Submesh index is out of bounds.");
                return;
            }
            inTriangles ??= Array.Empty<int>();
            if (!Valid(inTriangles)) return;
            submeshes[submesh] = (int[])inTriangles.Clone();
            if (calculateBounds) RecalculateBounds();
        }

        // keepVertexLayout only matters to the GPU side, which is not modelled.
        public void Clear(bool keepVertexLayout = true)
        {
            if (!Writable()) return;
            vertexData = Array.Empty<Vector3>();
            normalData = Array.Empty<Vector3>();
            colorData = Array.Empty<Color>();
            uvData = Array.Empty<Vector2>();
            submeshes.Clear();
            submeshes.Add(Array.Empty<int>());
            bounds = default;
        }

        public void RecalculateBounds()
        {
            if (!Writable()) return;
            if (vertexData.Length == 0) { bounds = default; return; }
            var b = new Bounds(vertexData[0], Vector3.zero);
            foreach (Vector3 v in vertexData) b.Encapsulate(v);
            bounds = b;
        }

        // Each vertex gets the normalised sum of its triangles' area-weighted face normals.
        public void RecalculateNormals()
        {
            if (!Writable()) return;
            var sum = new Vector3[vertexData.Length];
            foreach (int[] list in submeshes)
                for (int t = 0; t + 2 < list.Length; t += 3)
                {
                    int a = list[t], b = list[t + 1], c = list[t + 2];
                    Vector3 face = Vector3.Cross(vertexData[b] - vertexData[a], vertexData[c] - vertexData[a]);
                    sum[a] += face; sum[b] += face; sum[c] += face;
                }
            for (int i = 0; i < sum.Length; i++) sum[i] = sum[i].normalized;
            normalData = sum;
        }

        /// <summary>
        /// Here this only sets a flag, which Copy carries over; nothing else reads it. In Unity it
        /// tells the engine how to keep the mesh's GPU buffers for frequent updates.
        /// </summary>
        public void MarkDynamic() => isDynamic = true;

        // With markNoLongerReadable the CPU copy is dropped, as in Unity: the data can no longer
        // be read or changed from script.
        public void UploadMeshData(bool markNoLongerReadable)
        {
            // When markNoLongerReadable is false this stub does nothing, while Unity sends the
            // current mesh data to the graphics driver here.
            if (!markNoLongerReadable) return;
            isReadable = false;
            vertexData = Array.Empty<Vector3>();
            normalData = Array.Empty<Vector3>();
            colorData = Array.Empty<Color>();
            uvData = Array.Empty<Vector2>();
            for (int i = 0; i < submeshes.Count; i++) submeshes[i] = Array.Empty<int>();
        }

        internal Mesh Copy()
        {
            var copy = new Mesh
            {
                name = name + " Instance", vertexData = vertexData, normalData = normalData, colorData = colorData,
                uvData = uvData, format = format, bounds = bounds, isReadable = isReadable, isDynamic = isDynamic
            };
            copy.submeshes.Clear();
            copy.submeshes.AddRange(submeshes);
            return copy;
        }

        T[] Read<T>(T[] data)
        {
            if (isReadable) return (T[])data.Clone();
            Debug.LogError("Not allowed to access the data of mesh '" + name + "': it is not readable.");
            return Array.Empty<T>();
        }

        bool Writable()
        {
            if (!isReadable) Debug.LogError("Not allowed to change mesh '" + name + "': it is not readable.");
            return isReadable;
        }

        // Per-vertex arrays must be empty or one entry per vertex.
        bool Fits(Array data, string what)
        {
            if (data == null || data.Length == 0 || data.Length == vertexData.Length) return true;
            Debug.LogError("Mesh." + what + " is out of bounds. The supplied array needs to be the same size as the Mesh.vertices array.");
            return false;
        }

        static T[] Copy<T>(T[] data) => data == null ? Array.Empty<T>() : (T[])data.Clone();

        bool Valid(int[] indices)
        {
            if (indices.Length % 3 != 0)
            {
                Debug.LogError("Failed setting triangles. The number of supplied triangle indices must be a multiple of 3.");
                return false;
            }
            foreach (int i in indices)
                if (i < 0 || i >= vertexData.Length)
                {
                    Debug.LogError("Failed setting triangles. Some indices are referencing out of bounds vertices. IndexCount: "
                        + indices.Length + ", VertexCount: " + vertexData.Length);
                    return false;
                }
            return true;
        }
    }

    public sealed class MeshFilter : Component
    {
        Mesh own;

        public Mesh sharedMesh { get; set; }

        // As in Unity, reading mesh gives this filter its own copy of the shared mesh.
        public Mesh mesh
        {
            get
            {
                if (own != null && own == sharedMesh) return own;
                if (sharedMesh == null) return null;
                own = sharedMesh.Copy();
                sharedMesh = own;
                return own;
            }
            set { own = value; sharedMesh = value; }
        }
    }
}
