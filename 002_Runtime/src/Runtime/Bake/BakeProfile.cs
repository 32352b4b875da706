using UnityEngine;

namespace RuntimeLightbaker.Bake {
    /// <summary>
    /// The bake's operating point as a pure value, resolved from a <see cref="PerformanceProfile"/> tier.
    /// </summary>
    public struct BakeProfile {
        public int convergencePasses;
        public int tilesPerFrame;
        public int maxTraversalsPerTile;
        public float maxFrameMs;
        public int paddingTexels;
        public float frameBudgetMs;
        public BakeShadeParams shade;

        public const int PaddingTexels = 4;            // chart texels of padding around each lightmap

        public const bool CapWebGLVram = false;

        public const float SubmitBudgetMs = 100f;      // per-frame budget on the compute path

        /// <summary>
        /// Bake budget for a <see cref="PerformanceProfile"/> tier.
        /// </summary>
        public static BakeProfile FromPerformanceProfile(PerformanceProfile p, BakeShadeParams shade, bool computePath) {
            (int fpf, int maxTot, float ms) = p switch {
                PerformanceProfile.LoadingScreen  => (computePath ? 160 : 64,  300000, 66f),
                PerformanceProfile.SuperFast      => (computePath ? 40  : 16,  250000, 10f),
                PerformanceProfile.Fast           => (computePath ? 20  :  8,  200000,  8f),
                PerformanceProfile.MinimalImpact  => (computePath ? 10  :  4,  170000,  6f),
                _                                 => (computePath ?  5  :  2,  120000,  3f),  // Background
            };
            // On the compute path maxFrameMs is a flat 100 ms for every tier. The compute-path
            // tile counts are 2.5× the others, so Fast gives 20 against 8.
            return new BakeProfile {
                tilesPerFrame = fpf,
                maxTraversalsPerTile = maxTot,
                maxFrameMs = computePath ? SubmitBudgetMs : ms,
                paddingTexels = PaddingTexels, frameBudgetMs = IngestBudgetMsFor(p), shade = shade,
            };
        }

        /// <summary>The per-frame intake budget per target tier (ms).</summary>
        public static float IngestBudgetMsFor(PerformanceProfile p) => p switch {
            PerformanceProfile.LoadingScreen => 33f,
            PerformanceProfile.SuperFast     => 8f,
            PerformanceProfile.Fast          => 5f,
            PerformanceProfile.MinimalImpact => 3f,
            _                                => 2f,                          // Background
        };

        /// <summary>
        /// Per-cube tile edge implied by the per-tile traversal cap and the bake shape.
        /// </summary>
        public int TileSize(int resolution) {
            // Counts floor at 1, so zero lights or bounces never shrink the divisor below 3.
            float lights = Mathf.Max(1f, shade.lightCount);
            float maxBounces = Mathf.Max(1f, shade.maxBounces);
            // Per-light direct work + per-bounce (ambient trace + per-light occlusion traces).
            float totalWorkPerPixel = lights + maxBounces * (1f + lights * 2f);
            // With 200000 / 17 ≈ 11764 the edge is sqrt → 108. Max(1) keeps a zero cap from
            // yielding a zero numerator.
            int size = Mathf.FloorToInt(Mathf.Sqrt((Mathf.Max(1, maxTraversalsPerTile) / totalWorkPerPixel)));
            // Never below 16, even when the resolution is smaller than 16.
            return Mathf.Clamp(size, 16, System.Math.Max(16, resolution));
        }
    }
}
