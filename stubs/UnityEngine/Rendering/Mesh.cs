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
        Vector4[] _tangents;
        Color[] _colors;
        Vector2[][] _uvs = new Vector2[8][];
        List<int[]> _subMeshes = new List<int[]> { new int[0] };
        Bounds _bounds;
        bool _readable = true;

        public Mesh() { name = string.Empty; }

        public bool isReadable => _readable;
        public IndexFormat indexFormat { get; set; } = IndexFormat.UInt16;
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
                if (v.Length != _vertices.Length)
                {
                    Resize(ref _normals, v.Length); Resize(ref _tangents, v.Length); Resize(ref _colors, v.Length);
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

        public Vector4[] tangents
        {
            get => CanRead("tangents") ? Copy(_tangents) : new Vector4[0];
            set { if (Accept(value, "tangents", out var s)) _tangents = s; }
        }

        public Color[] colors
        {
            get => CanRead("colors") ? Copy(_colors) : new Color[0];
            set { if (Accept(value, "colors", out var s)) _colors = s; }
        }

        Vector2[] GetUV(int ch) => CanRead("uv") ? Copy(_uvs[ch]) : new Vector2[0];
        void SetUV(int ch, Vector2[] uv) { if (Accept(uv, "uv", out var s)) _uvs[ch] = s; }

        public Vector2[] uv { get => GetUV(0); set => SetUV(0, value); }
        public Vector2[] uv2 { get => GetUV(1); set => SetUV(1, value); }
        public Vector2[] uv3 { get => GetUV(2); set => SetUV(2, value); }
        public Vector2[] uv4 { get => GetUV(3); set => SetUV(3, value); }
        public Vector2[] uv5 { get => GetUV(4); set => SetUV(4, value); }
        public Vector2[] uv6 { get => GetUV(5); set => SetUV(5, value); }
        public Vector2[] uv7 { get => GetUV(6); set => SetUV(6, value); }
        public Vector2[] uv8 { get => GetUV(7); set => SetUV(7, value); }

        public void SetUVs(int channel, Vector2[] uvs) => SetUV(channel, uvs);
        public void SetUVs(int channel, List<Vector2> uvs) => SetUV(channel, uvs?.ToArray());

        public void GetUVs(int channel, List<Vector2> uvs)
        {
            uvs.Clear();
            uvs.AddRange(GetUV(channel));
        }

        public bool HasVertexAttribute(VertexAttribute attr)
        {
            switch (attr)
            {
                case VertexAttribute.Position: return _vertices.Length > 0;
                case VertexAttribute.Normal: return _normals != null;
                case VertexAttribute.Tangent: return _tangents != null;
                case VertexAttribute.Color: return _colors != null;
                case VertexAttribute.TexCoord0: case VertexAttribute.TexCoord1: case VertexAttribute.TexCoord2: case VertexAttribute.TexCoord3:
                case VertexAttribute.TexCoord4: case VertexAttribute.TexCoord5: case VertexAttribute.TexCoord6: case VertexAttribute.TexCoord7:
                    return _uvs[attr - VertexAttribute.TexCoord0] != null;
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

        public int[] GetIndices(int submesh)
        {
            CheckSubmesh(submesh);
            return CanRead("indices") ? Copy(_subMeshes[submesh]) : new int[0];
        }

        public uint GetIndexCount(int submesh)
        {
            CheckSubmesh(submesh);
            return (uint)_subMeshes[submesh].Length;
        }

        public void SetTriangles(int[] triangles, int submesh) => SetTriangles(triangles, submesh, true, 0);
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

        // Area-weighted face normals summed per vertex index.
        public void RecalculateNormals()
        {
            var n = new Vector3[_vertices.Length];
            foreach (var t in _subMeshes)
            {
                for (int i = 0; i + 2 < t.Length; i += 3)
                {
                    Vector3 a = _vertices[t[i]], b = _vertices[t[i + 1]], c = _vertices[t[i + 2]];
                    Vector3 fn = Vector3.Cross(b - a, c - a);
                    n[t[i]] += fn; n[t[i + 1]] += fn; n[t[i + 2]] += fn;
                }
            }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            _normals = n;
        }

        public void Clear() => Clear(true);
        public void Clear(bool keepVertexLayout)
        {
            _vertices = new Vector3[0];
            _normals = null; _tangents = null; _colors = null;
            _uvs = new Vector2[8][];
            _subMeshes = new List<int[]> { new int[0] };
            _bounds = new Bounds(Vector3.zero, Vector3.zero);
        }

        public void MarkDynamic() { }

        // Uploading with markNoLongerReadable drops the CPU copy: the mesh can no longer be read.
        public void UploadMeshData(bool markNoLongerReadable)
        {
            if (markNoLongerReadable) _readable = false;
        }

        internal Mesh CloneMesh()
        {
            var m = new Mesh();
            m._vertices = Copy(_vertices);
            m._normals = (Vector3[])_normals?.Clone();
            m._tangents = (Vector4[])_tangents?.Clone();
            m._colors = (Color[])_colors?.Clone();
            for (int i = 0; i < 8; i++) m._uvs[i] = (Vector2[])_uvs[i]?.Clone();
            m._subMeshes = new List<int[]>();
            foreach (var s in _subMeshes) m._subMeshes.Add(Copy(s));
            m._bounds = _bounds;
            m.indexFormat = indexFormat;
            return m;
        }
    }
}
