/*
 * Fits an oriented bounding box to a point cloud by searching for the frame with the least box
 * volume. FromPoints drops non-finite points, takes the mean and axis-aligned bounds, then runs a
 * principal-component analysis whose eigenvalue ratios pick one of three paths. Collinear clouds
 * get a frame completed about the leading axis, planar clouds refine a frame built on the plane
 * normal, and full-rank clouds refine the principal frame plus eight fixed rotation seeds.
 * Refinement rotates a frame about each of its axes in angle sweeps and scores volumes on a
 * strided subsample; the winners are then re-scored on every point, and Finalize measures the
 * chosen axes to get center and half extents. A Candidate value carries the best frame so far
 * through Consider, RefineFrame and PickTrueMin, and all state stays local to one call.
 */
using System;
using UnityEngine;

namespace RuntimeLightbaker.Bake
{
    /// <summary>
    /// Tight OBB of a world-space point cloud. Candidate frames (the AABB, the PCA eigenvectors and a
    /// set of dense rotation seeds) are refined by rotating about their axes to minimize the box
    /// volume; the AABB is always a candidate. Collinear clouds are completed about the leading
    /// direction, planar clouds are refined about their normal. NaN/Inf points are excluded.
    /// </summary>
    public static class ObbCompute
    {
        /// <summary>
        /// Example: eigenvalues 4, 3 and 2e-5 give 2e-5 &lt; 1e-5 × 4 = 4e-5, so that cloud takes
        /// the planar path.
        /// </summary>
        const double RANK_EPS = 1e-5;     // eigenvalue ratio below which an axis counts as degenerate
        const double EXT_FLOOR = 2e-4;    // ⇒ product half-extent floor 0.0001 = HALF_FLOOR
        const float  HALF_FLOOR = 1e-4f;
        /// <summary>
        /// The scoring stride is count / 512, at least 1: 2000 points give stride 3 and about 667
        /// scored points, while up to 1023 points are all scored.
        /// </summary>
        const int    MAX_SEARCH_POINTS = 512;
        /// <summary>
        /// Upper bound on refinement rounds; each round sweeps about all three axes, and a round in
        /// which no sweep improves ends the loop early.
        /// </summary>
        const int    REFINE_ROUNDS = 6;

        /// <summary>
        /// Tight OBB of the first <paramref name="count"/> points in <paramref name="pts"/>. Returns
        /// a world box (center + orthonormal axes + half extents); single-point and zero-extent clouds
        /// yield a box clamped to the minimum half extent. Returns false when there is no finite point.
        /// </summary>
        public static bool FromPoints(Vector3[] pts, int count,
            out Vector3 center, out Vector3 axisX, out Vector3 axisY, out Vector3 axisZ, out Vector3 halfExtents)
        {
            center = Vector3.zero; axisX = Vector3.right; axisY = Vector3.up; axisZ = Vector3.forward;
            halfExtents = Vector3.zero;
            if (pts == null || count < 1) return false;
            // Example: count 10 with a 4-element array becomes 4; the next check catches an empty
            // array passed with a positive count.
            count = Mathf.Min(count, pts.Length);
            if (count < 1) return false;
            // Drop non-finite points: one NaN would poison PCA and extents.
            bool hasNonFinite = false;
            // This pass only checks; a copy is made only when some point is non-finite, so the
            // common case allocates nothing and the caller's array is never written.
            for (int i = 0; i < count; i++)
            {
                if (!IsFinite(pts[i])) { hasNonFinite = true; break; }
            }
            if (hasNonFinite)
            {
                // Finite points are packed in order into a new array of the old count; only the
                // first cleanCount entries are used after this.
                var clean = new Vector3[count];
                int cleanCount = 0;
                for (int i = 0; i < count; i++) if (IsFinite(pts[i])) clean[cleanCount++] = pts[i];
                if (cleanCount < 1) return false;
                pts = clean; count = cleanCount;
            }
            Vector3 mean = Vector3.zero;
            // lo and hi start at opposite infinities so the first point sets both.
            Vector3 lo = new Vector3(float.PositiveInfinity, float.PositiveInfinity, float.PositiveInfinity);
            Vector3 hi = new Vector3(float.NegativeInfinity, float.NegativeInfinity, float.NegativeInfinity);
            for (int i = 0; i < count; i++)
            {
                Vector3 p = pts[i];
                mean += p;
                // The min and max tests are independent statements, so one point can update lo and
                // hi on different axes.
                if (p.x < lo.x) lo.x = p.x; if (p.x > hi.x) hi.x = p.x;
                if (p.y < lo.y) lo.y = p.y; if (p.y > hi.y) hi.y = p.y;
                if (p.z < lo.z) lo.z = p.z; if (p.z > hi.z) hi.z = p.z;
            }
            mean /= count;

            // Degenerate 1-point / zero-extent clouds short-circuit to the clamped box: PCA on
            // identical points gives meaningless eigenvectors.
            float diagonal = (hi - lo).magnitude;
            // Example: every point equal to (1,2,3) gives diagonal 0, so the box is centered at
            // (1,2,3) with world axes and half extents of 1e-4 each.
            if (count == 1 || diagonal <= 1e-6f)
            {
                center = mean; halfExtents = new Vector3(HALF_FLOOR, HALF_FLOOR, HALF_FLOOR);
                return true;
            }

            // PCA seed: covariance accumulated in double, diagonalized by Jacobi.
            double cxx = 0, cyy = 0, czz = 0, cxy = 0, cxz = 0, cyz = 0;
            for (int i = 0; i < count; i++)
            {
                // Deviations are taken in double from the float mean; dividing by count below
                // gives the population covariance, whose eigenvalues are only used for ordering
                // and ratios.
                double dx = pts[i].x - mean.x, dy = pts[i].y - mean.y, dz = pts[i].z - mean.z;
                cxx += dx * dx; cyy += dy * dy; czz += dz * dz;
                cxy += dx * dy; cxz += dx * dz; cyz += dy * dz;
            }
            double inv = 1.0 / count;
            // The matrix is a fresh array because JacobiEigen overwrites its input while rotating
            // it.
            JacobiEigen(new double[,] { { cxx * inv, cxy * inv, cxz * inv },
                                        { cxy * inv, cyy * inv, cyz * inv },
                                        { cxz * inv, cyz * inv, czz * inv } },
                        out double[,] vec, out double[] val);
            // Three compare-and-swap steps order the eigen indices by descending value. Example:
            // values {1, 3, 2} end with a0 = 1, a1 = 2, a2 = 0.
            int a0 = 0, a1 = 1, a2 = 2;
            if (val[a1] > val[a0]) { int tmp = a0; a0 = a1; a1 = tmp; }
            if (val[a2] > val[a0]) { int tmp = a0; a0 = a2; a2 = tmp; }
            if (val[a2] > val[a1]) { int tmp = a1; a1 = a2; a2 = tmp; }
            // Col takes the eigenvector column for each index; SafeNormalize substitutes a world
            // axis if a column is near zero.
            Vector3 e0 = SafeNormalize(Col(vec, a0), Vector3.right);
            Vector3 e1 = SafeNormalize(Col(vec, a1), Vector3.up);
            Vector3 e2 = SafeNormalize(Col(vec, a2), Vector3.forward);

            double lmax = val[a0], lmid = val[a1], lmin = val[a2];
            // Only the frame search uses this stride; PickTrueMin and Finalize always measure
            // every point.
            int stride = Mathf.Max(1, count / MAX_SEARCH_POINTS);

            // Collinear cloud: only e0 is meaningful — complete a frame about it.
            if (lmid < RANK_EPS * lmax)
            {
                // For a line the two minor directions carry no shape, so no search runs; their
                // half extents come out near zero and are floored at HALF_FLOOR in Finalize.
                OrthoComplete(e0, out Vector3 cy, out Vector3 cz);
                return Finalize(e0, cy, cz, pts, count, mean, out center, out axisX, out axisY, out axisZ, out halfExtents);
            }
            // Planar cloud: e2 is the plane normal — refine a frame built about it.
            Candidate best = default;
            if (lmin < RANK_EPS * lmax)
            {
                Vector3 oy = e2;
                // oz is e1 with its component along the normal removed; if nothing is left, a
                // vector perpendicular to the normal from a cross product with world up is used.
                Vector3 oz = SafeNormalize(e1 - Vector3.Dot(e1, oy) * oy, Vector3.Cross(oy, Vector3.up));
                Vector3 ox = Vector3.Cross(oy, oz);
                Consider(ref best, Vector3.right, Vector3.up, Vector3.forward, pts, count, mean, stride);
                Consider(ref best, e0, e1, e2, pts, count, mean, stride);
                // Arguments go in as x = oz, y = ox, z = oy; Orthonormalize rebuilds z as
                // cross(oz, ox), which equals oy, so the normal stays the third axis and the sweep
                // about it turns the frame within the plane.
                RefineFrame(ref best, oz, ox, oy, pts, count, mean, stride);
                (Vector3 rx, Vector3 ry, Vector3 rz) = (best.x, best.y, best.z);
                // The strided winner, the PCA frame and the AABB frame are re-scored on all points
                // before the final measurement.
                PickTrueMin(ref rx, ref ry, ref rz, e0, e1, e2, pts, count, mean);
                return Finalize(rx, ry, rz, pts, count, mean, out center, out axisX, out axisY, out axisZ, out halfExtents);
            }
            // Full rank: AABB and PCA candidates, the refined PCA frame, then the refined dense seeds.
            Consider(ref best, Vector3.right, Vector3.up, Vector3.forward, pts, count, mean, stride);
            Consider(ref best, e0, e1, e2, pts, count, mean, stride);
            RefineFrame(ref best, e0, e1, e2, pts, count, mean, stride);
            // Each of the eight seeds rotates the world frame and is refined on its own; the
            // identity seed refines the AABB frame, which above was only scored.
            for (int s = 0; s < DENSE_SEEDS.Length; s++)
            {
                var q = DENSE_SEEDS[s];
                RefineFrame(ref best, q * Vector3.right, q * Vector3.up, q * Vector3.forward, pts, count, mean, stride);
            }
            // Reached only when every Consider rejected its frame, for example on non-finite
            // volumes; the world axes are used then.
            if (!best.has)
            {
                best.x = Vector3.right; best.y = Vector3.up; best.z = Vector3.forward;
            }
            (Vector3 fx, Vector3 fy, Vector3 fz) = (best.x, best.y, best.z);
            PickTrueMin(ref fx, ref fy, ref fz, e0, e1, e2, pts, count, mean);
            return Finalize(fx, fy, fz, pts, count, mean, out center, out axisX, out axisY, out axisZ, out halfExtents);
        }

        /// <summary>
        /// Box volume of the frame over a strided subsample of the points, with each extent floored
        /// at <see cref="EXT_FLOOR"/>.
        /// </summary>
        static double FrameVolume(Vector3 ax, Vector3 ay, Vector3 az, Vector3[] pts, int count, Vector3 mean, int stride)
        {
            float lx = float.PositiveInfinity, ly = float.PositiveInfinity, lz = float.PositiveInfinity;
            float hx = float.NegativeInfinity, hy = float.NegativeInfinity, hz = float.NegativeInfinity;
            for (int i = 0; i < count; i += stride)
            {
                Vector3 d = pts[i] - mean;
                float fx = Vector3.Dot(d, ax), fy = Vector3.Dot(d, ay), fz = Vector3.Dot(d, az);
                if (fx < lx) lx = fx; if (fx > hx) hx = fx;
                if (fy < ly) ly = fy; if (fy > hy) hy = fy;
                if (fz < lz) lz = fz; if (fz > hz) hz = fz;
            }
            // Each extent is floored at 2e-4 so a flat cloud still scores by its area: a 2 × 3
            // sheet of zero thickness scores 2 × 3 × 2e-4 = 0.0012 instead of 0, keeping flat
            // frames comparable.
            double ex = Math.Max(EXT_FLOOR, hx - lx);
            double ey = Math.Max(EXT_FLOOR, hy - ly);
            double ez = Math.Max(EXT_FLOOR, hz - lz);
            return ex * ey * ez;
        }

        static void Consider(ref Candidate best, Vector3 ax, Vector3 ay, Vector3 az,
            Vector3[] pts, int count, Vector3 mean, int stride)
        {
            // Orthonormalize may rewrite the axes; the corrected frame is what gets stored, and a
            // frame that cannot be made valid is skipped.
            if (!Orthonormalize(ref ax, ref ay, ref az)) return;
            double v = FrameVolume(ax, ay, az, pts, count, mean, stride);
            if (double.IsNaN(v) || double.IsInfinity(v)) return;
            // Example: with best.vol = 1.0 a new volume must fall below 0.999999 to replace it, so
            // near-ties do not change the choice.
            if (!best.has || v < best.vol * (1.0 - 1e-6))     // strictly less: keep the EARLIEST best
            {
                best.x = ax; best.y = ay; best.z = az; best.vol = v; best.has = true;
            }
        }

        /// <summary>
        /// Picks the smallest of the refined frame, the PCA frame and the AABB frame, measured over
        /// all points (stride 1).
        /// </summary>
        static void PickTrueMin(ref Vector3 x, ref Vector3 y, ref Vector3 z,
            Vector3 v0, Vector3 v1, Vector3 v2, Vector3[] pts, int count, Vector3 mean)
        {
            // A fresh candidate keeps these stride-1 volumes from being compared with strided
            // ones, which can be smaller because the subsample may miss extreme points.
            var best = default(Candidate);
            Consider(ref best, x, y, z, pts, count, mean, 1);   // stride 1 = strided metric ==
            Consider(ref best, v0, v1, v2, pts, count, mean, 1);      // true volume exactly
            Consider(ref best, Vector3.right, Vector3.up, Vector3.forward, pts, count, mean, 1);
            // best.has is false only when all three frames were rejected; the incoming axes are
            // then kept unchanged.
            if (best.has) { x = best.x; y = best.y; z = best.z; }
        }

        /// <summary>Refines a frame by sweeping about each axis (2° coarse steps over (0°, 90°), then a
        /// ±2° polish at 0.25°), for up to <see cref="REFINE_ROUNDS"/> rounds or until nothing moves.</summary>
        static void RefineFrame(ref Candidate best, Vector3 fx, Vector3 fy, Vector3 fz,
            Vector3[] pts, int count, Vector3 mean, int stride)
        {
            // Works on copies of the start axes; the result reaches best only through the final
            // Consider, and it is never larger than the start frame's volume.
            Vector3 x = fx, y = fy, z = fz;
            if (!Orthonormalize(ref x, ref y, ref z)) return;
            double v = FrameVolume(x, y, z, pts, count, mean, stride);
            // Each round sweeps about x, then y, then z, and each sweep sees the frame left by the
            // one before it.
            for (int round = 0; round < REFINE_ROUNDS; round++)
            {
                bool moved = false;
                for (int i = 0; i < 3; i++)
                    if (SweepAboutAxis(ref x, ref y, ref z, ref v, i, pts, count, mean, stride))
                        moved = true;
                if (!moved) break;
            }
            Consider(ref best, x, y, z, pts, count, mean, stride);
        }

        static bool SweepAboutAxis(ref Vector3 x, ref Vector3 y, ref Vector3 z, ref double vol,
            int axis, Vector3[] pts, int count, Vector3 mean, int stride)
        {
            const float coarse = 2f;      // coarse step in degrees
            // best = 0 stands for the current orientation; bv starts at the current volume, so
            // only angles that lower it are recorded.
            float best = 0f;
            double bv = vol;
            // Coarse angles are 2°, 4° … 88°, 44 in all; 0° is the current frame, and a 90° turn
            // about an axis only swaps the other two box edges, so neither needs scoring.
            for (float t = coarse; t < 90f; t += coarse)
            {
                double v = RotatedVolume(x, y, z, axis, t, pts, count, mean, stride);
                if (v < bv) { bv = v; best = t; }
            }
            // The polish covers best ± 2° in quarter-degree steps, which float holds exactly so
            // the end angle is reached; when no coarse angle won, it searches −2°..2° around the
            // current frame.
            for (float t = best - coarse; t <= best + coarse; t += 1f / 4f)   // 17 steps polish
            {
                double v = RotatedVolume(x, y, z, axis, t, pts, count, mean, stride);
                if (v < bv) { bv = v; best = t; }
            }
            // The 1e-9 relative margin rejects gains that are only float noise, and best != 0
            // requires an actual rotation.
            if (best != 0f && bv < vol * (1.0 - 1e-9))
            {
                ApplyRotation(ref x, ref y, ref z, axis, best);
                vol = bv;
                return true;
            }
            return false;
        }

        static double RotatedVolume(Vector3 x, Vector3 y, Vector3 z, int axis, float theta,
            Vector3[] pts, int count, Vector3 mean, int stride)
        {
            Vector3 ax = x, ay = y, az = z;
            // The frame arguments are value copies, so trial rotations leave the caller's frame
            // untouched.
            ApplyRotation(ref ax, ref ay, ref az, axis, theta);
            return FrameVolume(ax, ay, az, pts, count, mean, stride);
        }

        static void ApplyRotation(ref Vector3 x, ref Vector3 y, ref Vector3 z, int axisIndex, float theta)
        {
            // The rotation axis is one of the frame's own axes, so it stays put while the other
            // two turn about it.
            Vector3 axis = axisIndex == 0 ? x : (axisIndex == 1 ? y : z);
            Quaternion q = Quaternion.AngleAxis(theta, axis);
            x = q * x; y = q * y; z = q * z;
            // Re-orthonormalizing after each rotation keeps float drift from building up over many
            // sweeps; its result is not checked here.
            Orthonormalize(ref x, ref y, ref z);
        }

        /// <summary>
        /// Right-handed Gram-Schmidt (tiny/zero ⇒ fallback axes); false when no valid frame results.
        /// </summary>
        static bool Orthonormalize(ref Vector3 x, ref Vector3 y, ref Vector3 z)
        {
            x = SafeNormalize(x, Vector3.right);
            // Only x and the direction of y matter; the incoming z is discarded and rebuilt as
            // cross(x, y).
            y = y - Vector3.Dot(y, x) * x;
            if (y.sqrMagnitude < 1e-12f)
            {
                // y was parallel to x: take a perpendicular from world up, or from world right
                // when x lies along up.
                y = Vector3.Cross(x, Vector3.up).sqrMagnitude > 1e-8f ? Vector3.Cross(x, Vector3.up) : Vector3.Cross(x, Vector3.right);
            }
            y = SafeNormalize(y, Vector3.up);
            z = Vector3.Cross(x, y);
            if (z.sqrMagnitude < 1e-12f) return false;
            z = SafeNormalize(z, Vector3.forward);
            return IsFinite(x) && IsFinite(y) && IsFinite(z);
        }

        /// <summary>Completes an orthonormal frame about x.</summary>
        static void OrthoComplete(Vector3 axisX, out Vector3 axisY, out Vector3 axisZ)
        {
            axisX = SafeNormalize(axisX, Vector3.right);
            float ax = Mathf.Abs(axisX.x), ay = Mathf.Abs(axisX.y), az = Mathf.Abs(axisX.z);
            // The helper is the world axis least aligned with x (smallest absolute component, ties
            // to right then up), so removing its projection on x cannot vanish. Example: x = (0.8,
            // 0.6, 0) gives helper = forward.
            Vector3 helper = (ax <= ay && ax <= az) ? Vector3.right : (ay <= az ? Vector3.up : Vector3.forward);
            axisY = SafeNormalize(helper - Vector3.Dot(helper, axisX) * axisX, Vector3.up);
            axisZ = SafeNormalize(Vector3.Cross(axisX, axisY), Vector3.forward);
        }

        static bool Finalize(Vector3 axisX, Vector3 axisY, Vector3 axisZ,
            Vector3[] pts, int count, Vector3 mean,
            out Vector3 center, out Vector3 outX, out Vector3 outY, out Vector3 outZ, out Vector3 halfExtents)
        {
            // Axes are orthonormalized once more so the returned frame is orthonormal whichever
            // path produced it.
            Orthonormalize(ref axisX, ref axisY, ref axisZ);
            outX = axisX; outY = axisY; outZ = axisZ;
            float lx = float.PositiveInfinity, ly = float.PositiveInfinity, lz = float.PositiveInfinity;
            float hx = float.NegativeInfinity, hy = float.NegativeInfinity, hz = float.NegativeInfinity;
            for (int i = 0; i < count; i++)
            {
                Vector3 d = pts[i] - mean;
                float fx = Vector3.Dot(d, outX), fy = Vector3.Dot(d, outY), fz = Vector3.Dot(d, outZ);
                if (fx < lx) lx = fx; if (fx > hx) hx = fx;
                if (fy < ly) ly = fy; if (fy > hy) hy = fy;
                if (fz < lz) lz = fz; if (fz > hz) hz = fz;
            }
            // The center is the midpoint of the projected range, not the mean. Example: x
            // projections spanning −1..3 move the center 1 along outX and give a half extent of 2.
            center = mean + outX * (0.5f * (lx + hx)) + outY * (0.5f * (ly + hy)) + outZ * (0.5f * (lz + hz));
            halfExtents = new Vector3(Mathf.Max(HALF_FLOOR, 0.5f * (hx - lx)),
                                      Mathf.Max(HALF_FLOOR, 0.5f * (hy - ly)),
                                      Mathf.Max(HALF_FLOOR, 0.5f * (hz - lz)));
            // If anything became non-finite, world axes, the mean and half extents of 0.01 are
            // returned; this method returns true in every case.
            if (!IsFinite(outX) || !IsFinite(outY) || !IsFinite(outZ) || !IsFinite(center) || !IsFinite(halfExtents))
            {
                outX = Vector3.right; outY = Vector3.up; outZ = Vector3.forward;
                center = IsFinite(mean) ? mean : Vector3.zero;
                halfExtents = Vector3.one * 0.01f;
            }
            return true;
        }

        /// <summary>
        /// JacobiEigen stores eigenvectors as columns, so column c matches eigenvalue val[c].
        /// </summary>
        static Vector3 Col(double[,] m, int c) => new Vector3((float)m[0, c], (float)m[1, c], (float)m[2, c]);

        static Vector3 SafeNormalize(Vector3 v, Vector3 fallback)
        {
            float magnitude = v.magnitude;
            return magnitude > 1e-8f ? v / magnitude : fallback.normalized;
        }

        static bool IsFinite(Vector3 v) =>
            !float.IsNaN(v.x) && !float.IsNaN(v.y) && !float.IsNaN(v.z) &&
            !float.IsInfinity(v.x) && !float.IsInfinity(v.y) && !float.IsInfinity(v.z);

        /// <summary>
        /// Diagonalizes a symmetric 3×3 (cyclic Jacobi until the off-diagonal residual vanishes or
        /// 32 sweeps, whichever first).
        /// </summary>
        static void JacobiEigen(double[,] a, out double[,] vec, out double[] val)
        {
            // vec starts as identity and receives every rotation on its columns.
            vec = new double[,] { { 1, 0, 0 }, { 0, 1, 0 }, { 0, 0, 1 } };
            for (int sweep = 0; sweep < 32; sweep++)
            {
                // Stops once the summed upper off-diagonal magnitudes drop below 1e-14; pairs
                // under 1e-18 are skipped below.
                if (Math.Abs(a[0, 1]) + Math.Abs(a[0, 2]) + Math.Abs(a[1, 2]) < 1e-14) break;
                for (int p = 0; p < 2; p++)
                    for (int q = p + 1; q < 3; q++)
                    {
                        if (Math.Abs(a[p, q]) < 1e-18) continue;
                        // This angle zeroes a[p,q]: with 2θ = atan2(2a_pq, a_qq − a_pp), the
                        // rotated entry cs(a_pp − a_qq) + (c² − s²)a_pq cancels. Later rotations
                        // can bring back small off-diagonal values, hence repeated sweeps.
                        double theta = 0.5 * Math.Atan2(2 * a[p, q], a[q, q] - a[p, p]);
                        double c = Math.Cos(theta), s = Math.Sin(theta);
                        // The column update (A·J) followed by the row update (Jᵀ·A) keeps the
                        // matrix symmetric; the same column update on vec accumulates the
                        // eigenvectors.
                        for (int r = 0; r < 3; r++)
                        {
                            double a1 = a[r, p], a2 = a[r, q];
                            a[r, p] = c * a1 - s * a2; a[r, q] = s * a1 + c * a2;
                        }
                        for (int r = 0; r < 3; r++)
                        {
                            double a1 = a[p, r], a2 = a[q, r];
                            a[p, r] = c * a1 - s * a2; a[q, r] = s * a1 + c * a2;
                        }
                        for (int r = 0; r < 3; r++)
                        {
                            double v1 = vec[r, p], v2 = vec[r, q];
                            vec[r, p] = c * v1 - s * v2; vec[r, q] = s * v1 + c * v2;
                        }
                    }
            }
            // Eigenvalues are the diagonal in column order, unsorted; the caller orders the
            // indices.
            val = new[] { a[0, 0], a[1, 1], a[2, 2] };
        }

        // Dense seed set: identity, 45° about the three cardinal axes and three face diagonals, and
        // ~54.7° about the space diagonal.
        static readonly Quaternion[] DENSE_SEEDS =
        {
            Quaternion.identity,
            Quaternion.AngleAxis(45f, Vector3.right), Quaternion.AngleAxis(45f, Vector3.up), Quaternion.AngleAxis(45f, Vector3.forward),
            Quaternion.AngleAxis(45f, new Vector3( 1f, 1f, 0f).normalized), Quaternion.AngleAxis(45f, new Vector3( 1f, 0f, 1f).normalized), Quaternion.AngleAxis(45f, new Vector3( 0f, 1f, 1f).normalized),
            Quaternion.AngleAxis(54.7356f, new Vector3( 1f, 1f, 1f).normalized)
        };

        /// <summary>
        /// The default value has has = false, meaning no frame yet; vol is only compared once has
        /// is true.
        /// </summary>
        struct Candidate
        {
            public Vector3 x, y, z;
            public double vol;
            public bool has;
        }
    }
}
