using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace RuntimeLightbaker.Accel
{
    // Binned-SAH bounding volume hierarchy over indexed triangles, built with an
    // explicit work stack instead of recursion. Nodes are stored flat: the root is
    // node 0 and an interior node's two children sit at leftFirst and leftFirst + 1.
    public static class Bvh
    {
        /// <summary>
        /// Each Vector3 is paired with an int, which matches the two texels EncodeToTexels writes
        /// per node.
        /// </summary>
        public struct Node
        {
            public Vector3 bbMin;
            public int leftFirst; // internal: first child index; leaf: first prim index.
            public Vector3 bbMax;
            public int primCount; // 0 = interior, >0 = leaf.
        }

        const int LEAF_THRESHOLD = 8;
        const int BINS = 16;
        public const int SHADER_BVH_STACK = 48;

        // Nodes with more than INNER_YIELD_THRESHOLD primitives are built by the
        // yielding helper, which yields every INNER_CHUNK operations.
        const int INNER_YIELD_THRESHOLD = 50_000;
        const int INNER_CHUNK = 32_768;

        // Per-thread scratch buffers, allocated lazily by EnsureScratch() and reused
        // by every split search (the yielding helper bins into its own arrays).
        [ThreadStatic] static int[] _binCount;
        [ThreadStatic] static Vector3[] _binMn;
        [ThreadStatic] static Vector3[] _binMx;
        [ThreadStatic] static int[] _leftC;
        [ThreadStatic] static int[] _rightC;
        [ThreadStatic] static float[] _leftA;
        [ThreadStatic] static float[] _rightA;

        static void EnsureScratch()
        {
            // ThreadStatic fields start null on every thread, so they are allocated on first use.
            // All seven are set together, so testing one is enough.
            if (_binCount != null) return;
            _binCount = new int[BINS];
            _binMn = new Vector3[BINS];
            _binMx = new Vector3[BINS];
            _leftC = new int[BINS - 1];
            _rightC = new int[BINS - 1];
            _leftA = new float[BINS - 1];
            _rightA = new float[BINS - 1];
        }

        public static Bvh.Node[] Build(
            System.Collections.Generic.IReadOnlyList<UnityEngine.Vector3> verts,
            System.Collections.Generic.IList<(int, int, int, int)> tris)
        {
            EnsureScratch();
            int n = tris.Count;
            if (n == 0) return System.Array.Empty<Bvh.Node>();

            // Centroid computed once per triangle.
            Prim[] prims = BuildPrims(verts, tris, n);

            var nodes = new System.Collections.Generic.List<Bvh.Node>(UnityEngine.Mathf.Max(1, n));
            // Reserve the root slot up front; children allocate upward from index 1 so the
            // root's slot index 0 stays the BVH entry point.
            nodes.Add(default);

            var work = new System.Collections.Generic.Stack<WorkItem>();
            work.Push(new WorkItem { nodeIdx = 0, start = 0, end = n });

            while (work.Count > 0)
            {
                // The left child is always popped next, so the stack holds about one pending right
                // sibling per level.
                BuildOneNode(work.Pop(), prims, nodes, work);
            }

            // Commit the reordered triangle list back to the caller so leaf prim
            // ranges index into it.
            for (int i = 0; i < n; i++) tris[i] = prims[i].tri;

            return nodes.ToArray();
        }

        // Coroutine variant of Build that spreads the work across frames; the
        // finished node array is handed to `onComplete`.
        public static System.Collections.IEnumerator BuildChunked(
            System.Collections.Generic.IReadOnlyList<UnityEngine.Vector3> verts,
            System.Collections.Generic.IList<(int, int, int, int)> tris,
            System.Action<Bvh.Node[]> onComplete)
        {
            EnsureScratch();
            int n = tris.Count;
            // onComplete still fires with an empty array, so a caller waiting on it always gets a
            // result.
            if (n == 0) { onComplete(System.Array.Empty<Bvh.Node>()); yield break; }

            Prim[] prims = BuildPrims(verts, tris, n);

            var nodes = new System.Collections.Generic.List<Bvh.Node>(UnityEngine.Mathf.Max(1, n));
            nodes.Add(default);
            // Primitive setup and the tree build run in separate frames.
            yield return null;

            var work = new System.Collections.Generic.Stack<WorkItem>();
            work.Push(new WorkItem { nodeIdx = 0, start = 0, end = n });

            // Hybrid dispatcher: small/medium nodes go through BuildOneNode (no per-iteration
            // yield check); only nodes that exceed INNER_YIELD_THRESHOLD yield inside their
            // bounds, binning and partition loops via the BuildOneNodeYielding helper.
            int opsSinceYield = 0;
            while (work.Count > 0)
            {
                WorkItem item = work.Pop();
                int count = item.end - item.start;
                if (count > INNER_YIELD_THRESHOLD)
                {
                    var inner = BuildOneNodeYielding(item, prims, nodes, work);
                    while (inner.MoveNext()) yield return null;
                    // The helper already yielded once per chunk, so the counter restarts.
                    opsSinceYield = 0;
                }
                else
                {
                    BuildOneNode(item, prims, nodes, work);
                    opsSinceYield += count;
                    // count stands in for the work the node took. After about INNER_CHUNK
                    // primitives' worth of nodes, the coroutine yields the frame.
                    if (opsSinceYield >= INNER_CHUNK) { opsSinceYield = 0; yield return null; }
                }
            }

            for (int i = 0; i < n; i++) tris[i] = prims[i].tri;
            onComplete(nodes.ToArray());
        }

        // Encode the node array to two RGBA32F texels per node:
        // (bbMin.xyz, leftFirst) and (bbMax.xyz, primCount or encoded split axis).
        public static UnityEngine.Vector4[] EncodeToTexels(Bvh.Node[] nodes)
        {
            if (nodes == null || nodes.Length == 0) return System.Array.Empty<UnityEngine.Vector4>();
            var texels = new UnityEngine.Vector4[nodes.Length * 2];
            for (int i = 0; i < nodes.Length; i++)
            {
                Bvh.Node node = nodes[i];
                // Internal nodes: store the dominant axis of the child-centre delta and
                // its sign as -(axis + 1) - (negative ? 3 : 0), so the value is never 0.
                float splitAxisEnc = node.primCount;
                if (node.primCount == 0)
                {
                    int compactLeftIdx  = node.leftFirst;
                    int compactRightIdx = node.leftFirst + 1;
                    // An interior node whose child pair falls outside the array keeps 0 here.
                    if (compactLeftIdx >= 0 && compactRightIdx < nodes.Length)
                    {
                        Vector3 cL = (nodes[compactLeftIdx].bbMin  + nodes[compactLeftIdx].bbMax)  * 0.5f;
                        Vector3 cR = (nodes[compactRightIdx].bbMin + nodes[compactRightIdx].bbMax) * 0.5f;
                        Vector3 d  = cR - cL;
                        float ax = Mathf.Abs(d.x), ay = Mathf.Abs(d.y), az = Mathf.Abs(d.z);
                        // Ties favour x, then y.
                        int   axis = (ax >= ay && ax >= az) ? 0 : (ay >= az) ? 1 : 2;
                        float axSign = (axis == 0) ? d.x : (axis == 1) ? d.y : d.z;
                        bool  splitSign  = axSign < 0f;          // sign of split direction
                        // Interior values are -1, -2 and -3 for x, y and z when the right child's
                        // centre is higher, and -4, -5 and -6 for the same axes when it is lower.
                        // For example, a dominant y axis with a negative delta gives -(1 + 1) - 3
                        // = -5. Leaves keep primCount, which is at least 1, so the sign separates
                        // leaves from interior nodes.
                        splitAxisEnc = -(axis + 1) - (splitSign ? 3 : 0);
                    }
                }
                // leftFirst is stored as a float, which holds every integer exactly only up to
                // 2^24 = 16,777,216.
                texels[i * 2]     = new Vector4(node.bbMin.x, node.bbMin.y, node.bbMin.z, node.leftFirst);
                texels[i * 2 + 1] = new Vector4(node.bbMax.x, node.bbMax.y, node.bbMax.z, splitAxisEnc);
            }
            return texels;
        }

        // O(N) bbox recompute from new world-space positions, bottom-up.
        public static void Refit(Bvh.Node[] nodes, System.Collections.Generic.IReadOnlyList<Vector3> worldVerts, System.Collections.Generic.IReadOnlyList<(int, int, int, int)> tris)
        {
            if (nodes == null) return;
            // Walks from the last node to the first because every child index is greater than its
            // parent's. Build and EmitAt append a child pair only after the parent has its slot,
            // and SpliceBlasAt places a BLAS from baseIdx on, which is past its slot. Both
            // children are therefore refit before their parent reads them, in built and in spliced
            // arrays alike.
            for (int i = nodes.Length - 1; i >= 0; i--)
            {
                Bvh.Node node = nodes[i];
                if (node.primCount > 0)
                {
                    Vector3 mn = new(float.MaxValue, float.MaxValue, float.MaxValue);
                    Vector3 mx = new(float.MinValue, float.MinValue, float.MinValue);
                    // Leaf ranges index tris in the order Build wrote back. For a spliced array
                    // they index the combined list that the triBase offsets refer to.
                    int end = node.leftFirst + node.primCount;
                    for (int t = node.leftFirst; t < end; t++)
                    {
                        (int, int, int, int) tri = tris[t];
                        Vector3 va = worldVerts[tri.Item1];
                        Vector3 vb = worldVerts[tri.Item2];
                        Vector3 vc = worldVerts[tri.Item3];
                        mn = Vector3.Min(mn, Vector3.Min(va, Vector3.Min(vb, vc)));
                        mx = Vector3.Max(mx, Vector3.Max(va, Vector3.Max(vb, vc)));
                    }
                    node.bbMin = mn;
                    node.bbMax = mx;
                }
                else
                {
                    int left  = node.leftFirst;
                    int right = left + 1;
                    node.bbMin = Vector3.Min(nodes[left].bbMin, nodes[right].bbMin);
                    node.bbMax = Vector3.Max(nodes[left].bbMax, nodes[right].bbMax);
                }
                nodes[i] = node;
            }
        }

        // Maximum depth (root = depth 1).
        public static int MaxDepth(Bvh.Node[] nodes)
        {
            if (nodes == null || nodes.Length == 0) return 0;
            int maxDepth = 0;
            var stack = new System.Collections.Generic.Stack<(int node, int depth)>();
            stack.Push((0, 1));
            while (stack.Count > 0)
            {
                var (node, depth) = stack.Pop();
                if (depth > maxDepth) maxDepth = depth;
                Bvh.Node n = nodes[node];
                if (n.primCount == 0)
                {
                    int left = n.leftFirst;
                    stack.Push((left,     depth + 1));
                    stack.Push((left + 1, depth + 1));
                }
            }
            return maxDepth;
        }

        struct Prim
        {
            public Vector3 mn;
            public Vector3 mx;
            public Vector3 centroid;
            public (int, int, int, int) tri;
        }

        // Carry the node index alongside the [start, end) range so the iterative
        // build can write `nodes[nodeIdx]` directly. The initial work item is 0,
        // the root slot reserved by `Build()`.
        struct WorkItem
        {
            public int nodeIdx;
            public int start;
            public int end;
        }

        static Prim[] BuildPrims(System.Collections.Generic.IReadOnlyList<Vector3> verts, System.Collections.Generic.IList<(int, int, int, int)> tris, int n)
        {
            var prims = new Prim[n];
            for (int i = 0; i < n; i++)
            {
                (int, int, int, int) tri = tris[i];
                Vector3 va = verts[tri.Item1];
                Vector3 vb = verts[tri.Item2];
                Vector3 vc = verts[tri.Item3];
                prims[i] = new Prim
                {
                    mn       = Vector3.Min(va, Vector3.Min(vb, vc)),
                    mx       = Vector3.Max(va, Vector3.Max(vb, vc)),
                    centroid = (va + vb + vc) * (1.0f / 3.0f),
                    tri      = tri,
                };
            }
            return prims;
        }

        // One iteration of the iterative build: emit a leaf or split and push both children.
        static void BuildOneNode(WorkItem item, Prim[] prims, System.Collections.Generic.List<Bvh.Node> nodes, System.Collections.Generic.Stack<WorkItem> work)
        {
            int nodeIdx = item.nodeIdx;
            int start   = item.start;
            int end     = item.end;

            Bvh.Node node = default;
            ComputeBounds(prims, start, end, out node.bbMin, out node.bbMax);
            int count = end - start;
            // Every work item covers at least one primitive, since no split leaves a side empty.
            // ComputeBounds relies on this because it starts from prims[start].
            if (count <= LEAF_THRESHOLD)
            {
                node.leftFirst = start;
                node.primCount = count;
                nodes[nodeIdx] = node;
                return;
            }

            // Bin-based SAH split search across all three axes.
            float bestCost = float.MaxValue;
            int   bestAxis = -1;
            float bestSplit = 0f;

            for (int axis = 0; axis < 3; axis++)
            {
                FindBestSplitOnAxis(prims, start, end, node.bbMin, node.bbMax, axis,
                                    out float axisCost, out float axisSplit);
                if (axisCost < bestCost)
                {
                    bestCost = axisCost;
                    bestAxis = axis;
                    bestSplit = axisSplit;
                }
            }

            float leafCost = count * SurfaceArea(node.bbMax - node.bbMin);
            // bestAxis stays -1 when every axis is under 1e-6 wide or all centroids share one bin.
            // When SAH rejects the split, the leaf built below can hold more than LEAF_THRESHOLD
            // prims.
            if (bestAxis < 0 || bestCost >= leafCost)
            {
                // No axis offers a valid bin split: bisect by primitive index.
                if (bestAxis < 0 && count > LEAF_THRESHOLD)
                {
                    // count is above LEAF_THRESHOLD here, so mid lies strictly inside the range
                    // and neither child is empty.
                    int mid = (start + end) / 2;
                    int midChildren = nodes.Count;
                    nodes.Add(default);
                    nodes.Add(default);
                    node.leftFirst = midChildren;
                    node.primCount = 0;
                    nodes[nodeIdx] = node;
                    work.Push(new WorkItem { nodeIdx = midChildren + 1, start = mid,   end = end });
                    work.Push(new WorkItem { nodeIdx = midChildren,     start = start, end = mid });
                    return;
                }

                // SAH says don't split. Emit the leaf.
                node.leftFirst = start;
                node.primCount = count;
                nodes[nodeIdx] = node;
                return;
            }

            int splitPoint = Partition(prims, start, end, bestAxis, bestSplit);
            // Partition compares against the split coordinate directly, so float rounding can put
            // every primitive on one side even though binning found both sides occupied. Bisecting
            // keeps both children non-empty, which is what makes the build terminate.
            if (splitPoint == start || splitPoint == end)
            {
                splitPoint = (start + end) / 2;
            }

            int childrenStart = nodes.Count;
            nodes.Add(default);  // left child @ id `childrenStart`
            nodes.Add(default);  // right child @ id `childrenStart + 1`
            node.leftFirst = childrenStart;
            node.primCount = 0;
            nodes[nodeIdx] = node;

            // Push right first so the left child is popped next.
            work.Push(new WorkItem { nodeIdx = childrenStart + 1, start = splitPoint, end = end });
            work.Push(new WorkItem { nodeIdx = childrenStart,    start = start,      end = splitPoint });
        }

        // Yielding variant for nodes with `n > INNER_YIELD_THRESHOLD`. The bounds loop,
        // the binning loop and the partition loop each yield every `INNER_CHUNK` ops.
        // Finishes when the node has been split or has become a leaf.
        static IEnumerator BuildOneNodeYielding(WorkItem item, Prim[] prims, System.Collections.Generic.List<Bvh.Node> nodes, System.Collections.Generic.Stack<WorkItem> work)
        {
            int nodeIdx = item.nodeIdx;
            int start   = item.start;
            int end     = item.end;
            int count   = end - start;
            bool chunkYield = count > INNER_YIELD_THRESHOLD;

            Bvh.Node node = default;

            // Bounding-box reduction — same as ComputeBounds, with the yield check.
            {
                Vector3 mn = prims[start].mn;
                Vector3 mx = prims[start].mx;
                int sinceYield = 0;
                for (int i = start + 1; i < end; i++)
                {
                    mn = Vector3.Min(mn, prims[i].mn);
                    mx = Vector3.Max(mx, prims[i].mx);
                    if (chunkYield && ++sinceYield >= INNER_CHUNK) { sinceYield = 0; yield return null; }
                }
                node.bbMin = mn;
                node.bbMax = mx;
            }

            if (count <= LEAF_THRESHOLD)
            {
                node.leftFirst = start;
                node.primCount = count;
                nodes[nodeIdx] = node;
                yield break;
            }

            // SAH bin sweep over the longest axis of the node box only. The prefix
            // sweeps iterate `BINS - 1` entries and carry no yield check.
            float bestCost = float.MaxValue;
            int   bestAxis = -1;
            float bestSplit = 0f;

            Vector3 parentExtent = node.bbMax - node.bbMin;
            int axis = (parentExtent.x >= parentExtent.y && parentExtent.x >= parentExtent.z)
                            ? 0 : (parentExtent.y >= parentExtent.z ? 1 : 2);
            float bMin = Axis(node.bbMin, axis);
            float bMax = Axis(node.bbMax, axis);
            float extent = bMax - bMin;

            // Degenerate extent along the axis: bisect by primitive index instead.
            if (extent < 1e-6f)
            {
                int midDegen = (start + end) / 2;
                int childrenStart = nodes.Count;
                nodes.Add(default);
                nodes.Add(default);
                node.leftFirst = childrenStart;
                node.primCount = 0;
                nodes[nodeIdx] = node;
                work.Push(new WorkItem { nodeIdx = childrenStart + 1, start = midDegen, end = end });
                work.Push(new WorkItem { nodeIdx = childrenStart,    start = start,      end = midDegen });
                yield break;
            }

            int splitPoint;
            {
                // The bins outlive the yields below, so they are this node's own, not the shared scratch.
                int[] binCount = new int[BINS];
                Vector3[] binMn = new Vector3[BINS];
                Vector3[] binMx = new Vector3[BINS];
                for (int i = 0; i < BINS; i++)
                {
                    binCount[i] = 0;
                    binMn[i] = new(float.MaxValue, float.MaxValue, float.MaxValue);
                    binMx[i] = new(float.MinValue, float.MinValue, float.MinValue);
                }

                float invExtent = (float)BINS / extent;
                int sinceYieldBin = 0;
                for (int i = start; i < end; i++)
                {
                    // Maps the centroid into one of BINS equal slices of the node box. With bMin 0
                    // and extent 8, invExtent is 2. A centroid at 3.7 lands in bin 7, and one at
                    // exactly 8 would give 16 and is clamped to 15.
                    int binIdx = Mathf.Clamp((int)((Axis(prims[i].centroid, axis) - bMin) * invExtent), 0, BINS - 1);
                    ++binCount[binIdx];
                    binMn[binIdx] = Vector3.Min(binMn[binIdx], prims[i].mn);
                    binMx[binIdx] = Vector3.Max(binMx[binIdx], prims[i].mx);
                    if (chunkYield && ++sinceYieldBin >= INNER_CHUNK) { sinceYieldBin = 0; yield return null; }
                }

                // These prefix arrays are the shared per-thread scratch. They are written and
                // fully read before the partition loop can yield.
                int[] leftC = _leftC, rightC = _rightC;
                float[] leftA = _leftA, rightA = _rightA;

                Vector3 accMn = new(float.MaxValue, float.MaxValue, float.MaxValue);
                Vector3 accMx = new(float.MinValue, float.MinValue, float.MinValue);
                int accCount = 0;
                for (int i = 0; i < BINS - 1; i++)
                {
                    if (binCount[i] > 0)
                    {
                        accCount += binCount[i];
                        accMn = Vector3.Min(accMn, binMn[i]);
                        accMx = Vector3.Max(accMx, binMx[i]);
                    }
                    leftC[i] = accCount;
                    leftA[i] = accCount > 0 ? SurfaceArea(accMx - accMn) : 0f;
                }

                Vector3 tmpMn = new(float.MaxValue, float.MaxValue, float.MaxValue);
                Vector3 tmpMx = new(float.MinValue, float.MinValue, float.MinValue);
                int tmpCount = 0;
                for (int i = BINS - 1; i >= 1; --i)
                {
                    if (binCount[i] > 0)
                    {
                        tmpCount += binCount[i];
                        tmpMn = Vector3.Min(tmpMn, binMn[i]);
                        tmpMx = Vector3.Max(tmpMx, binMx[i]);
                    }
                    rightC[i - 1] = tmpCount;
                    rightA[i - 1] = tmpCount > 0 ? SurfaceArea(tmpMx - tmpMn) : 0f;
                }

                for (int i = 0; i < BINS - 1; ++i)
                {
                    if (leftC[i] == 0 || rightC[i] == 0) continue;
                    float cost = leftC[i] * leftA[i] + rightC[i] * rightA[i];
                    if (cost < bestCost)
                    {
                        bestCost = cost;
                        bestAxis = axis;
                        bestSplit = bMin + extent * (i + 1) / BINS;
                    }
                }

                float leafCost = count * SurfaceArea(node.bbMax - node.bbMin);
                // A leaf is forced only when a valid split exists but costs no less than a leaf.
                // When no split is valid (bestAxis < 0), control falls through to the index
                // bisection below.
                if (bestAxis >= 0 && bestCost >= leafCost)
                {
                    node.leftFirst = start;
                    node.primCount = count;
                    nodes[nodeIdx] = node;
                    yield break;
                }

                // No valid bin split: lo stays at start and the node is bisected by index, as in Build.
                int lo = start, hi = end - 1;
                int sinceYieldPart = 0;
                while (bestAxis >= 0 && lo <= hi)
                {
                    if (Axis(prims[lo].centroid, bestAxis) < bestSplit) ++lo;
                    else { (prims[hi], prims[lo]) = (prims[lo], prims[hi]); --hi; }
                    if (chunkYield && ++sinceYieldPart >= INNER_CHUNK) { sinceYieldPart = 0; yield return null; }
                }
                splitPoint = lo;
            }

            if (splitPoint == start || splitPoint == end)
            {
                splitPoint = (start + end) / 2;
            }

            int childrenIdx = nodes.Count;
            nodes.Add(default);
            nodes.Add(default);
            node.leftFirst = childrenIdx;
            node.primCount = 0;
            nodes[nodeIdx] = node;
            work.Push(new WorkItem { nodeIdx = childrenIdx + 1, start = splitPoint, end = end });
            work.Push(new WorkItem { nodeIdx = childrenIdx,    start = start,      end = splitPoint });
        }

        // Compute bbox over [start, end).
        static void ComputeBounds(Prim[] prims, int start, int end, out Vector3 mn, out Vector3 mx)
        {
            mn = prims[start].mn;
            mx = prims[start].mx;
            for (int i = start + 1; i < end; i++)
            {
                mn = Vector3.Min(mn, prims[i].mn);
                mx = Vector3.Max(mx, prims[i].mx);
            }
        }

        static float SurfaceArea(Vector3 d)
        {
            // Negative extents count as zero, so an inverted box has area 0.
            d.x = Mathf.Max(0f, d.x);
            d.y = Mathf.Max(0f, d.y);
            d.z = Mathf.Max(0f, d.z);
            return 2f * (d.x * d.y + d.y * d.z + d.z * d.x);
        }

        static float Axis(Vector3 v, int axis) => axis switch { 0 => v.x, 1 => v.y, _ => v.z };

        // Swap-partition over [start, end) by centroid against `splitPos`.
        // Returns the split index.
        static int Partition(Prim[] prims, int start, int end, int axis, float splitPos)
        {
            int i = start;
            int j = end - 1;
            while (i <= j)
            {
                // Primitives whose centroid is below splitPos end up in [start, i) and the rest in
                // [i, end). Order within each side is not kept.
                if (Axis(prims[i].centroid, axis) < splitPos) ++i;
                else { (prims[j], prims[i]) = (prims[i], prims[j]); --j; }
            }
            return i;
        }

        // Per-axis best-split finder over BINS bins: binning pass plus left/right
        // prefix sweeps, O(count + BINS).
        // Output:
        //   cost — best-split SAH cost across this axis (float.MaxValue on
        //          nodes where the axis has zero extent or no valid split).
        //   split — chosen split coordinate along `axis`.
        static void FindBestSplitOnAxis(Prim[] prims, int start, int end, Vector3 bbMin, Vector3 bbMax, int axis,
                                        out float cost, out float split)
        {
            cost  = float.MaxValue;
            split = 0f;

            float bMin   = Axis(bbMin, axis);
            float bMax   = Axis(bbMax, axis);
            float extent = bMax - bMin;
            if (extent < 1e-6f) return;

            int[] binCount = _binCount;
            Vector3[] binMn = _binMn;
            Vector3[] binMx = _binMx;
            for (int i = 0; i < BINS; i++)
            {
                binCount[i] = 0;
                binMn[i] = new(float.MaxValue, float.MaxValue, float.MaxValue);
                binMx[i] = new(float.MinValue, float.MinValue, float.MinValue);
            }

            float invExtent = (float)BINS / extent;
            for (int i = start; i < end; i++)
            {
                int binIdx = Mathf.Clamp((int)((Axis(prims[i].centroid, axis) - bMin) * invExtent), 0, BINS - 1);
                ++binCount[binIdx];
                binMn[binIdx] = Vector3.Min(binMn[binIdx], prims[i].mn);
                binMx[binIdx] = Vector3.Max(binMx[binIdx], prims[i].mx);
            }

            // Bin left/right sweep reuses the per-thread scratch buffers.
            int[] leftC = _leftC, rightC = _rightC;
            float[] leftA = _leftA, rightA = _rightA;

            Vector3 accMn = new(float.MaxValue, float.MaxValue, float.MaxValue);
            Vector3 accMx = new(float.MinValue, float.MinValue, float.MinValue);
            int accCount = 0;
            for (int i = 0; i < BINS - 1; i++)
            {
                if (binCount[i] > 0)
                {
                    accCount += binCount[i];
                    accMn = Vector3.Min(accMn, binMn[i]);
                    accMx = Vector3.Max(accMx, binMx[i]);
                }
                leftC[i] = accCount;
                leftA[i] = accCount > 0 ? SurfaceArea(accMx - accMn) : 0f;
            }

            Vector3 tmpMn = new(float.MaxValue, float.MaxValue, float.MaxValue);
            Vector3 tmpMx = new(float.MinValue, float.MinValue, float.MinValue);
            int tmpCount = 0;
            for (int i = BINS - 1; i >= 1; --i)
            {
                if (binCount[i] > 0)
                {
                    tmpCount += binCount[i];
                    tmpMn = Vector3.Min(tmpMn, binMn[i]);
                    tmpMx = Vector3.Max(tmpMx, binMx[i]);
                }
                rightC[i - 1] = tmpCount;
                rightA[i - 1] = tmpCount > 0 ? SurfaceArea(tmpMx - tmpMn) : 0f;
            }

            // Cost over BIN-EDGE splits only.
            for (int i = 0; i < BINS - 1; ++i)
            {
                if (leftC[i] == 0 || rightC[i] == 0) continue;
                // Cost is count times child surface area and is not divided by the parent's area.
                // leafCost in BuildOneNode uses the same scale, so the two compare directly. Child
                // areas come from the primitive boxes on each side, not from the bin slices.
                float c = leftC[i] * leftA[i] + rightC[i] * rightA[i];
                if (c < cost)
                {
                    cost  = c;
                    // The split sits on the upper edge of bin i. With bMin 0, extent 8 and i = 6,
                    // that is 8 * 7 / 16 = 3.5. leftC[i] counts bins 0..i and rightC[i] counts
                    // bins i+1..BINS-1.
                    split = bMin + extent * (i + 1) / BINS;
                }
            }
        }
    }

    // Top-level tree over per-instance BLAS roots. Each BLAS is spliced into the
    // output node array with its child indices rebased and its leaf prim indices
    // offset by the matching `triBase` entry.
    public static class BvhTlas
    {
        public static Bvh.Node[] BuildAndSplice(
            System.Collections.Generic.IReadOnlyList<Bvh.Node[]> blas,
            System.Collections.Generic.IReadOnlyList<int> triBase)
        {
            // triBase[i] is where BLAS i's triangles start in the combined triangle list. With one
            // instance, that BLAS's root becomes node 0.
            int count = blas.Count;
            if (count == 0) return System.Array.Empty<Bvh.Node>();
            if (triBase == null || triBase.Count != count)
            {
                throw new System.ArgumentException(string.Format(
                    "BvhTlas.BuildAndSplice: blas ({0}) and triBase ({1}) must be equal length.",
                    count, triBase == null ? 0 : triBase.Count));
            }

            int[] idx = new int[count];
            Vector3[] centroids = new Vector3[count];
            Vector3[] mn = new Vector3[count];
            Vector3[] mx = new Vector3[count];
            long totalNodes = 0L;
            for (int i = 0; i < count; i++)
            {
                idx[i] = i;
                // Each BLAS must hold at least one node. The empty array Build returns for zero
                // triangles cannot be passed here.
                Bvh.Node root = blas[i][0];
                mn[i] = root.bbMin;
                mx[i] = root.bbMax;
                centroids[i] = (root.bbMin + root.bbMax) * 0.5f;
                totalNodes += blas[i].Length;
            }

            // The exact total is the sum of the BLAS lengths plus count - 1 TLAS interior nodes,
            // so 2 * count is slack. The clamp keeps the cast within int.
            var outNodes = new System.Collections.Generic.List<Bvh.Node>((int)System.Math.Min(int.MaxValue, totalNodes + 2L * count));
            // Root slot; EmitAt fills it.
            outNodes.Add(default);
            var cmp = new AxisComparer { cen = centroids };
            EmitAt(0, idx, 0, count, mn, mx, blas, triBase, outNodes, cmp);
            return outNodes.ToArray();
        }

        // Median split of the instance range [lo, hi) along the longest axis of its
        // bounds; a single instance splices its BLAS into `slot`.
        static void EmitAt(int slot, int[] idx, int lo, int hi, Vector3[] mn, Vector3[] mx,
                           System.Collections.Generic.IReadOnlyList<Bvh.Node[]> blas,
                           System.Collections.Generic.IReadOnlyList<int> triBase,
                           System.Collections.Generic.List<Bvh.Node> outNodes, AxisComparer cmp)
        {
            if (hi - lo == 1)
            {
                SpliceBlasAt(slot, blas[idx[lo]], triBase[idx[lo]], outNodes);
                return;
            }

            Vector3 bbMin = new(float.PositiveInfinity, float.PositiveInfinity, float.PositiveInfinity);
            Vector3 bbMax = new(float.NegativeInfinity, float.NegativeInfinity, float.NegativeInfinity);
            for (int i = lo; i < hi; i++)
            {
                bbMin = Vector3.Min(bbMin, mn[idx[i]]);
                bbMax = Vector3.Max(bbMax, mx[idx[i]]);
            }

            Vector3 extent = bbMax - bbMin;
            cmp.axis = (extent.x >= extent.y && extent.x >= extent.z) ? 0 : (extent.y >= extent.z ? 1 : 2);
            // cmp is shared by every level. Its axis is set just before this sort, and the
            // recursive calls below overwrite it only after the sort has finished. Only
            // idx[lo..hi) is reordered, while mn, mx and centroids stay indexed by instance.
            System.Array.Sort(idx, lo, hi - lo, cmp);

            // hi - lo is at least 2 here, so both halves get at least one instance. Splitting at
            // the median keeps recursion depth near log2(count).
            int mid = (lo + hi) / 2;
            int childrenStart = outNodes.Count;
            outNodes.Add(default);
            outNodes.Add(default);
            // The child pair is reserved before the parent is written, so children always index
            // above their parent.
            outNodes[slot] = new Bvh.Node { bbMin = bbMin, leftFirst = childrenStart, bbMax = bbMax, primCount = 0 };

            EmitAt(childrenStart,     idx, lo,  mid, mn, mx, blas, triBase, outNodes, cmp);
            EmitAt(childrenStart + 1, idx, mid, hi,  mn, mx, blas, triBase, outNodes, cmp);
        }

        // The BLAS root goes to `slot`; every other BLAS node is appended in order.
        static void SpliceBlasAt(int slot, Bvh.Node[] blasNodes, int triBase, System.Collections.Generic.List<Bvh.Node> outNodes)
        {
            int count = blasNodes.Length;
            int baseIdx = outNodes.Count;
            for (int i = 1; i < count; i++)
            {
                outNodes.Add(default);
            }

            for (int i = 0; i < count; i++)
            {
                Bvh.Node node = blasNodes[i];
                if (node.primCount == 0)
                {
                    // A BLAS node at local index j > 0 lands at baseIdx + j - 1, so a local child
                    // index c is mapped the same way. With baseIdx 40, local children 1 and 2
                    // become 40 and 41. An interior BLAS node never points at local 0, because the
                    // root is no node's child.
                    node.leftFirst = baseIdx + (node.leftFirst - 1);
                }
                else
                {
                    // Leaf ranges are shifted into the combined triangle list. With triBase 1200,
                    // a leaf that starts at local prim 40 now starts at 1240.
                    node.leftFirst += triBase;
                }
                // The local root takes the slot its TLAS parent already reserved instead of a new
                // entry, so each child pair stays adjacent across the splice.
                outNodes[i == 0 ? slot : baseIdx + (i - 1)] = node;
            }
        }

        sealed class AxisComparer : System.Collections.Generic.IComparer<int>
        {
            public Vector3[] cen;
            public int axis;

            /// <summary>
            /// Orders instances by centroid along the axis EmitAt set just before sorting.
            /// </summary>
            public int Compare(int a, int b) => cen[a][axis].CompareTo(cen[b][axis]);
        }
    }
}
