using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace RuntimeLightbaker.Tests
{
    /// <summary>Base of every test: a fresh stand-in scene before and after each test, and the log in between.</summary>
    public abstract class SceneTest : IDisposable
    {
        /// <summary>
        /// Adding and counting both take the lock, so counts stay consistent while worker threads
        /// log.
        /// </summary>
        readonly List<string> _log = new List<string>();

        protected SceneTest()
        {
            Host.Reset();
            // Initialize then Release, so each test starts with the cache reader released.
            RuntimeLightbaker.Cache.MeshCacheReader.Initialize(false);
            RuntimeLightbaker.Cache.MeshCacheReader.Release();
            Application.logMessageReceived += OnLog;
        }

        public virtual void Dispose()
        {
            Application.logMessageReceived -= OnLog;
            // Set back so a test that turns on verbose logging does not affect the next one.
            RlbLog.Verbose = false;
            Host.Reset();
        }

        void OnLog(string message, string stack, LogType type) { lock (_log) _log.Add(type + ": " + message); }

        /// <summary>How many log messages ("Log: ", "Warning: " or "Error: " and the text) contain the part.</summary>
        protected int Logged(string part = "") { lock (_log) return _log.Count(m => m.Contains(part)); }

        protected static void Frames(int n, float dt = 1f / 60f)
        {
            for (int i = 0; i < n; i++) Host.Frame(dt);
        }

        /// <summary>Runs frames until the condition holds; fails after a minute. Bake workers run on
        /// threads, so the wait is in real time, not in frames.</summary>
        protected static void FramesUntil(Func<bool> done, float dt = 1f / 60f)
        {
            var clock = System.Diagnostics.Stopwatch.StartNew();
            while (!done() && clock.Elapsed.TotalSeconds < 60) { Host.Frame(dt); System.Threading.Thread.Yield(); }
            Xunit.Assert.True(done(), "condition not reached within a minute");
        }
    }

    /// <summary>Builds scene objects the way a scene author would.</summary>
    public static class TestScene
    {
        /// <summary>A unit cube: 24 vertices with normals, UV0 and (optionally) a non-overlapping UV2 laid out in a 3x2 grid.</summary>
        public static Mesh CubeMesh(bool uv2 = true)
        {
            var n = new[] { Vector3.up, Vector3.down, Vector3.right, Vector3.left, Vector3.forward, Vector3.back };
            var verts = new Vector3[24]; var norms = new Vector3[24]; var uv = new Vector2[24]; var lm = new Vector2[24];
            var tris = new int[36];
            for (int f = 0; f < 6; f++)
            {
                // u is switched to right on the up and down faces so it is never parallel to the
                // normal. v = a x u completes the face basis.
                Vector3 a = n[f], u = Mathf.Abs(a.y) > 0.5f ? Vector3.right : Vector3.up, v = Vector3.Cross(a, u);
                // A 3x2 grid of cells, 1/3 wide and 1/2 high. For example, face 4 gets the cell at
                // (1/3, 0.5).
                Vector2 cell = new Vector2(f % 3 / 3f, f / 3 / 2f);
                for (int k = 0; k < 4; k++)
                {
                    // Corners in order (-,-), (+,-), (+,+), (-,+) along u and v.
                    float su = k == 1 || k == 2 ? 0.5f : -0.5f, sv = k >= 2 ? 0.5f : -0.5f;
                    verts[f * 4 + k] = a * 0.5f + u * su + v * sv;
                    norms[f * 4 + k] = a;
                    uv[f * 4 + k] = new Vector2(su + 0.5f, sv + 0.5f);
                    // Each face spans 0.01 to 0.31 of its 0.333 cell width and 0.01 to 0.46 of its
                    // 0.5 height, so charts never touch.
                    lm[f * 4 + k] = cell + new Vector2((su + 0.5f) * 0.3f + 0.01f, (sv + 0.5f) * 0.45f + 0.01f);
                }
                // With this order the cross-product normal of each triangle points against the
                // face normal.
                int[] q = { 0, 2, 1, 0, 3, 2 };
                for (int k = 0; k < 6; k++) tris[f * 6 + k] = f * 4 + q[k];
            }
            var mesh = new Mesh { name = "Cube", vertices = verts, normals = norms, uv = uv };
            if (uv2) mesh.uv2 = lm;
            // Triangles are set after the vertices, because Unity checks indices against the
            // current vertex count.
            mesh.triangles = tris;
            mesh.RecalculateBounds();
            return mesh;
        }

        public static Material Lit(Color c)
        {
            var m = new Material(Shader.Find("Standard"));
            m.SetColor("_Color", c);
            return m;
        }

        public static GameObject Box(string name, Vector3 pos, Vector3 scale, Transform parent = null, Mesh mesh = null)
        {
            var go = new GameObject(name);
            // Parent first without keeping the world pose. The position below is then world space
            // and the scale is local.
            go.transform.SetParent(parent, false);
            go.transform.position = pos;
            go.transform.localScale = scale;
            go.AddComponent<MeshFilter>().sharedMesh = mesh ?? CubeMesh();
            go.AddComponent<MeshRenderer>().sharedMaterial = Lit(Color.gray);
            return go;
        }

        public static Light Sun(Vector3 euler)
        {
            var go = new GameObject("Sun");
            go.transform.rotation = Quaternion.Euler(euler);
            var l = go.AddComponent<Light>();
            l.type = LightType.Directional;
            return l;
        }
    }
}
