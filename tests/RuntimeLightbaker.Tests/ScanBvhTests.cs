/*
 * Tests the BVH builder, refit, texel encoding and top-level splicing against one shared
 * structural check. Soup makes seeded random triangle sets. Check walks a node array from the root
 * and asserts reachability, containment, one leaf per triangle, a depth within the shader stack
 * and a tight root box. Build and BuildChunked are both run, the chunked one as an enumerator
 * driven to its end. A hand-made layout whose centroids share one bin forces the chunked builder
 * to split by other means.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RuntimeLightbaker.Accel;
using UnityEngine;
using Xunit;
using Tris = System.Collections.Generic.List<(int, int, int, int)>;

namespace RuntimeLightbaker.Tests
{
    public class ScanBvhTests : ScanBase
    {
        /// <summary>
        /// Each triangle gets a random centre in a 20-unit cube from at, and three corners within
        /// one unit of that centre. The fourth tuple item alternates 0 and 1. With degenerate set,
        /// every random value is 0, so all vertices sit exactly at at.
        /// </summary>
        static (List<Vector3>, Tris) Soup(int n, Vector3 at, bool degenerate = false, int seed = 1)
        {
            var rng = new System.Random(seed);
            Func<float> r = () => degenerate ? 0 : (float)rng.NextDouble();
            var v = new List<Vector3>(); var t = new Tris();
            for (int i = 0; i < n; i++)
            {
                var c = at + new Vector3(r(), r(), r()) * 20f;
                for (int k = 0; k < 3; k++) v.Add(c + new Vector3(r(), r(), r()));
                t.Add((3 * i, 3 * i + 1, 3 * i + 2, i % 2));
            }
            return (v, t);
        }

        /// <summary>
        /// A point is inside when taking the min and max with the node's bounds leaves those bounds
        /// unchanged. The comparison is exact, so bounds must enclose vertices with no tolerance.
        /// </summary>
        static bool In(Vector3 p, Bvh.Node n) => Vector3.Min(p, n.bbMin) == n.bbMin && Vector3.Max(p, n.bbMax) == n.bbMax;

        // Every node reachable, each triangle in exactly one leaf, children inside parents, a tight root.
        static void Check(Bvh.Node[] nodes, List<Vector3> v, Tris t)
        {
            var hits = new int[t.Count];
            // Entries are (node index, depth), and the root is node 0 at depth 1.
            var stack = new Stack<(int, int)>(new[] { (0, 1) });
            int visited = 0, depth = 0;
            while (stack.Count > 0)
            {
                var (i, d) = stack.Pop(); var n = nodes[i];
                visited++; depth = Math.Max(depth, d);
                // A leaf covers primCount consecutive triangles starting at leftFirst, and k
                // indexes t directly.
                for (int k = n.leftFirst; k < n.leftFirst + n.primCount; k++)
                {
                    hits[k]++;
                    Assert.True(In(v[t[k].Item1], n) && In(v[t[k].Item2], n) && In(v[t[k].Item3], n));
                }
                // Interior nodes have primCount 0 and their two children at leftFirst and
                // leftFirst + 1. The loop condition skips this for leaves.
                for (int c = n.leftFirst; n.primCount == 0 && c < n.leftFirst + 2; c++)
                {
                    Assert.True(In(nodes[c].bbMin, n) && In(nodes[c].bbMax, n));
                    stack.Push((c, d + 1));
                }
            }
            Assert.All(hits, h => Assert.Equal(1, h));
            Assert.Equal(nodes.Length, visited);
            // The deepest depth seen must match Bvh.MaxDepth, which counts the root as 1.
            Assert.Equal(depth, Bvh.MaxDepth(nodes));
            Assert.InRange(depth, 1, Bvh.SHADER_BVH_STACK);
            Assert.Equal(v.Aggregate(Vector3.Min), nodes[0].bbMin);
            Assert.Equal(v.Aggregate(Vector3.Max), nodes[0].bbMax);
        }

        [Theory]
        [InlineData(3000, false, false)]
        [InlineData(60000, true, false)] // above the yielding-node threshold
        [InlineData(100, false, true)]
        [InlineData(60000, true, true)]
        public void BuildReachesEveryTriangleInsideNestedBounds(int n, bool chunked, bool degenerate)
        {
            var (v, t) = Soup(n, Vector3.zero, degenerate);
            Bvh.Node[] nodes = null;
            if (!chunked) nodes = Bvh.Build(v, t);
            else for (var it = Bvh.BuildChunked(v, t, r => nodes = r); it.MoveNext();) { }
            Check(nodes, v, t);
        }

        [Fact]
        public void AChunkedNodeWithAllCentroidsInOneBinIsBisected()
        {
            // long triangles across x, all centred on x = 0, spread along y: the longest axis has no bin split
            var v = new List<Vector3>(); var t = new Tris();
            // Centroid y steps by 1e-3 per triangle while centroid x stays at 0. 60000 triangles
            // put this above the chunked threshold used in the theory above.
            for (int i = 0; i < 60000; i++)
            {
                float y = i * 1e-3f;
                v.AddRange(new[] { new Vector3(-100f, y, 0f), new Vector3(100f, y, 0f), new Vector3(0f, y + 1e-3f, 1e-3f) });
                t.Add((3 * i, 3 * i + 1, 3 * i + 2, 0));
            }
            Bvh.Node[] nodes = null;
            for (var it = Bvh.BuildChunked(v, t, r => nodes = r); it.MoveNext();) { }
            Check(nodes, v, t);
            // The largest leaf must hold between 1 and 8 triangles, so the single-bin case still
            // splits down to small leaves.
            Assert.InRange(nodes.Max(n => n.primCount), 1, 8);
        }

        [Fact]
        public void RefitTracksMovedVertices()
        {
            var (v, t) = Soup(2000, Vector3.zero);
            var nodes = Bvh.Build(v, t);
            // The map doubles and shifts x, mirrors y and shears z by x, so every box changes.
            // Refit updates the nodes in place with the same topology, and Check reruns against
            // the moved vertices.
            var moved = v.Select(p => new Vector3(p.x * 2f + 5f, -p.y, p.z + p.x)).ToList();
            Bvh.Refit(nodes, moved, t);
            Check(nodes, moved, t);
        }

        [Theory]
        [InlineData(0, 1f)]
        public void EncodeToTexelsPacksNodesAndSplitDirection(int axis, float s)
        {
            // centroids coincide: the root bisects by index into halves leaning +s and -s
            var d = Vector3.zero; d[axis] = 1f;
            // p is d with its components rotated, an offset perpendicular to d. Each triangle's
            // vertices 2dk, p - dk and -p - dk sum to zero, so every centroid is the origin.
            var p = new Vector3(d.z, d.x, d.y) * 0.1f;
            var v = new List<Vector3>(); var t = new Tris();
            for (int i = 0; i < 16; i++)
            {
                // The first 8 triangles lean towards +s along d, the last 8 towards -s.
                float k = i < 8 ? s : -s;
                v.AddRange(new[] { d * 2f * k, p - d * k, -p - d * k });
                t.Add((3 * i, 3 * i + 1, 3 * i + 2, 0));
            }
            var nodes = Bvh.Build(v, t);
            var tex = Bvh.EncodeToTexels(nodes);
            // The root plus two leaves of 8 give 3 nodes at two texels each.
            Assert.Equal(6, tex.Length);
            for (int i = 0; i < 3; i++)
            {
                var n = nodes[i];
                Assert.Equal(new Vector4(n.bbMin.x, n.bbMin.y, n.bbMin.z, n.leftFirst), tex[2 * i]);
                // Leaves store their count. Interior nodes store -(axis + 1), minus 3 more when s
                // is positive, so for axis 0 and s = 1 the root holds -4.
                Assert.Equal(new Vector4(n.bbMax.x, n.bbMax.y, n.bbMax.z, n.primCount > 0 ? n.primCount : -(axis + 1) - (s > 0 ? 3 : 0)), tex[2 * i + 1]);
            }
        }

        [Fact]
        public void TlasSplicesEveryBlasWithRebasedIndices()
        {
            var blas = new List<Bvh.Node[]>(); var triBase = new List<int>();
            var v = new List<Vector3>(); var t = new Tris();
            int[] sizes = { 500, 5, 300, 1200 };
            for (int i = 0; i < sizes.Length; i++)
            {
                // Each set is seeded by its index and placed 30 units further along x, with y
                // alternating between 0 and 40, so the BLAS boxes do not overlap.
                var (bv, bt) = Soup(sizes[i], new Vector3(i * 30f, i % 2 * 40f, 0f), false, i);
                blas.Add(Bvh.Build(bv, bt));
                // triBase records where this BLAS's triangles start in the merged list, and its
                // vertex indices are shifted by the vertices already merged.
                triBase.Add(t.Count);
                t.AddRange(bt.Select(x => (x.Item1 + v.Count, x.Item2 + v.Count, x.Item3 + v.Count, x.Item4)));
                v.AddRange(bv);
            }
            // The spliced tree must pass the same check against the merged lists, which holds only
            // if every BLAS leaf index was rebased by its triBase.
            Check(BvhTlas.BuildAndSplice(blas, triBase), v, t);
            // One base for four BLASes throws ArgumentException, and no BLASes give an empty node
            // array.
            Assert.Throws<ArgumentException>(() => BvhTlas.BuildAndSplice(blas, new[] { 0 }));
            Assert.Empty(BvhTlas.BuildAndSplice(new List<Bvh.Node[]>(), new int[0]));
        }
    }
}
