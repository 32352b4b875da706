// Stand-in for the Unity engine: Mesh (vertex attributes, submeshes, bounds, readability).
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public sealed class Mesh : Object
    {
        Vector3[] _vertices = new Vector3[0];
        Vector3[] _normals;
        Vector2[][] _uvs = new Vector2[8][];
        List<int[]> _subMeshes = new List<int[]> { new int[0] };
        Bounds _bounds;
        bool _readable = true;

        public Mesh() { name = string.Empty; }

        public bool isReadable => _readable;
        public int vertexCount => _vertices.Length;
        public Bounds bounds { get => _bounds; set => _bounds = value; }

        bool CanRead(string what)
        {
            if (_readable) return true;
            Debug.LogError($"Not allowed to access {what} on mesh '{name}' (isReadable is false; Read/Write must be enabled in import settings)");
            return false;
        }

        static T[] Copy<T>(T[] a) => a != null ? (T[])a.Clone() : new T[0];

        // ---- vertex attributes ----
        public Vector3[] vertices
        {
            get => CanRead("vertices") ? Copy(_vertices) : new Vector3[0];
            set
            {
                var v = value ?? new Vector3[0];
                // Unity rejects a vertex array smaller than the indices in triangles need and logs
                // an error; this stub takes it and keeps the old indices.
                if (v.Length != _vertices.Length)
                {
                    Resize(ref _normals, v.Length);
                    for (int i = 0; i < 8; i++) Resize(ref _uvs[i], v.Length);
                }
                _vertices = Copy(v);
            }
        }

        static void Resize<T>(ref T[] a, int n) { if (a != null) Array.Resize(ref a, n); }

        // An attribute array must match the vertex count; an empty one removes the attribute.
        bool Accept<T>(T[] a, string what, out T[] stored)
        {
            stored = null;
            if (a == null || a.Length == 0) return true;
            if (a.Length != _vertices.Length)
            {
                Debug.LogError($"Mesh.{what} is out of bounds. The supplied array needs to be the same size as the Mesh.vertices array.");
                return false;
            }
            stored = (T[])a.Clone();
            return true;
        }

        public Vector3[] normals
        {
            get => CanRead("normals") ? Copy(_normals) : new Vector3[0];
            set { if (Accept(value, "normals", out var s)) _normals = s; }
        }

        Vector2[] GetUV(int ch) => CanRead("uv") ? Copy(_uvs[ch]) : new Vector2[0];
        void SetUV(int ch, Vector2[] uv) { if (Accept(uv, "uv", out var s)) _uvs[ch] = s; }

        public Vector2[] uv { get => GetUV(0); set => SetUV(0, value); }
        /// <summary>
        /// Only channels 0 and 1 have properties here, while Unity also has uv3 to uv8 and SetUVs;
        /// channels 2 to 7 stay null, so TexCoord2 to TexCoord7 report absent.
        /// </summary>
        public Vector2[] uv2 { get => GetUV(1); set => SetUV(1, value); }

        public bool HasVertexAttribute(VertexAttribute attr)
        {
            switch (attr)
            {
                case VertexAttribute.Position: return _vertices.Length > 0;
                case VertexAttribute.Normal: return _normals != null;
                case VertexAttribute.TexCoord0: case VertexAttribute.TexCoord1: case VertexAttribute.TexCoord2: case VertexAttribute.TexCoord3:
                case VertexAttribute.TexCoord4: case VertexAttribute.TexCoord5: case VertexAttribute.TexCoord6: case VertexAttribute.TexCoord7:
                    return _uvs[attr - VertexAttribute.TexCoord0] != null;
                // Tangent, Color and skinning attributes always give false here, since the stub
                // keeps no such data; Unity reports them when the mesh has them.
                default: return false;
            }
        }

        public int vertexAttributeCount
        {
            get
            {
                int n = 0;
                for (var a = VertexAttribute.Position; a <= VertexAttribute.TexCoord7; a++) if (HasVertexAttribute(a)) n++;
                return n;
            }
        }

        // ---- indices (triangle lists) ----
        public int subMeshCount
        {
            get => _subMeshes.Count;
            set
            {
                if (value < 0) throw new ArgumentException("subMeshCount can't be negative");
                while (_subMeshes.Count > value) _subMeshes.RemoveAt(_subMeshes.Count - 1);
                while (_subMeshes.Count < value) _subMeshes.Add(new int[0]);
            }
        }

        public int[] triangles
        {
            get
            {
                if (!CanRead("triangles")) return new int[0];
                var all = new List<int>();
                foreach (var s in _subMeshes) all.AddRange(s);
                return all.ToArray();
            }
            set
            {
                subMeshCount = 1;
                SetTriangles(value, 0, true);
            }
        }

        void CheckSubmesh(int submesh)
        {
            if (submesh < 0 || submesh >= _subMeshes.Count)
                throw new IndexOutOfRangeException($"Mesh: submesh index {submesh} out of range (subMeshCount {_subMeshes.Count})");
        }

        public int[] GetTriangles(int submesh)
        {
            CheckSubmesh(submesh);
            return CanRead("triangles") ? Copy(_subMeshes[submesh]) : new int[0];
        }

        public uint GetIndexCount(int submesh)
        {
            CheckSubmesh(submesh);
            return (uint)_subMeshes[submesh].Length;
        }

        public void SetTriangles(int[] triangles, int submesh, bool calculateBounds) => SetTriangles(triangles, submesh, calculateBounds, 0);
        public void SetTriangles(int[] triangles, int submesh, bool calculateBounds, int baseVertex)
        {
            CheckSubmesh(submesh);
            if (triangles == null) triangles = new int[0];
            if (triangles.Length % 3 != 0)
            {
                Debug.LogError("Failed setting triangles. The number of supplied triangle indices must be a multiple of 3.");
                return;
            }
            var idx = new int[triangles.Length];
            for (int i = 0; i < idx.Length; i++)
            {
                int v = triangles[i] + baseVertex;
                if (v < 0 || v >= _vertices.Length)
                {
                    Debug.LogError($"Failed setting triangles. Some indices are referencing out of bounds vertices. IndexCount: {idx.Length}, VertexCount: {_vertices.Length}");
                    return;
                }
                idx[i] = v;
            }
            _subMeshes[submesh] = idx;
            if (calculateBounds) RecalculateBounds();
        }

        // ---- derived data ----
        public void RecalculateBounds()
        {
            if (_vertices.Length == 0) { _bounds = new Bounds(Vector3.zero, Vector3.zero); return; }
            Vector3 lo = _vertices[0], hi = _vertices[0];
            for (int i = 1; i < _vertices.Length; i++) { lo = Vector3.Min(lo, _vertices[i]); hi = Vector3.Max(hi, _vertices[i]); }
            _bounds = new Bounds((lo + hi) * 0.5f, hi - lo);
        }

        // Uploading with markNoLongerReadable drops the CPU copy: the mesh can no longer be read.
        public void UploadMeshData(bool markNoLongerReadable)
        {
            if (markNoLongerReadable) _readable = false;
        }
    }
}
