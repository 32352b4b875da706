using System.Collections.Generic;
using UnityEngine;

namespace RuntimeLightbaker.Bake
{
    /// <summary>
    /// Amortised texel-bake driver: breaks the whole-atlas bake into
    /// pass × tile work items against a millisecond budget, so the field
    /// refines toward convergence as samples accumulate instead of the frame
    /// stalling on a synchronous full bake.
    ///
    /// Sample counts come from <c>convergencePasses</c>. The rough pass and every
    /// pass below the caller's baseline boundary use the cheaper baseline shade;
    /// later passes use the profile's full shade.
    ///
    /// When a <see cref="BakePacer"/> is supplied, each pump's tile cap comes from
    /// the pacer's per-frame budget; without one the profile's fixed
    /// <c>tilesPerFrame</c> is used.
    ///
    /// Structurally: pass index is the OUTER loop over a fixed tile list, and
    /// each run of dispatches within one pump is bracketed by
    /// <c>BeginBatch</c>/<c>EndBatch</c> on the bake pass.
    /// </summary>
    public sealed class ProgressiveBakeScheduler
    {
        private readonly List<BakeAtlas> _atlases;
        private readonly IReadOnlyList<AtlasPlacement> _placements;
        private readonly ITexelBakePass _pass;
        private BakeProfile _profile;
        private readonly int _targetPasses;
        private readonly int _tileSize;
        private readonly BakeShadeParams _baselineShade;
        private readonly BakeShadeParams _refinementShade;
        private readonly int _baselinePasses;
        private readonly BakePacer _pacer;
        private PerformanceProfile _activeTarget;

        /// <summary>Edge length of each bake tile, in texels — <c>BakeProfile.TileSize</c> for the first atlas's
        /// resolution (256 when there is no atlas).</summary>
        public int TileSize { get { return _tileSize; } }

        /// <summary>Whether the rough pass (pass 1) is complete.</summary>
        public bool RoughDone { get { return _roughDone; } }

        // Tiles are recorded once per whole-atlas bake — they do not
        // depend on pass count. Inner bounds exclude the interior gutter.
        private readonly List<TileJob> _tiles = new List<TileJob>();
        private readonly System.Diagnostics.Stopwatch _sw = new System.Diagnostics.Stopwatch();

        // ── state (main thread only; no locks) ──
        private int _rasteredPass = -1; // pass count at which OnEnterRefinementPass last fired
        private int _roughCursor;   // progress through the rough-pass tile list
        private bool _roughDone;

        private int _refineCursor;  // tile index within the current refinement pass
        private int _passesComplete; // whole sample passes completed (rough counts as one)

        /// <summary>Raised synchronously from inside <see cref="Pump"/>, on the main thread, once before each
        /// refinement pass at or past the baseline boundary runs any tile. The argument is the refinement-relative
        /// pass count (0 = starting the first pass past the baseline). The pump that raises it dispatches no tiles.</summary>
        public System.Action<int> OnEnterRefinementPass;

        public ProgressiveBakeScheduler(
            List<BakeAtlas> atlases,
            IReadOnlyList<AtlasPlacement> placements,
            ITexelBakePass pass,
            in BakeProfile profile,
            in BakeShadeParams baselineShade,
            int baselinePasses,
            BakePacer pacer = null,
            PerformanceProfile target = PerformanceProfile.Fast)
        {
            _atlases = atlases;
            _placements = placements;
            _pass = pass;
            _profile = profile;
            _pacer = pacer;
            _activeTarget = target;
            // Clamped to at least 1, so Converged is reachable and the refinement denominators in
            // Progress never drop to zero.
            _targetPasses = Mathf.Max(1, profile.convergencePasses);
            _tileSize = profile.TileSize(atlases != null && atlases.Count > 0 ? atlases[0].resolution : 256);

            _refinementShade = profile.shade; // full fidelity; reused for every pass >= the caller's baseline boundary
            _baselineShade = baselineShade;
            // The rough pass counts as pass 1, so the boundary can be no lower than 1. Example:
            // target 8 and baseline 3 gives the rough pass plus passes at counts 1 and 2 on the
            // baseline shade, then counts 3..7 on the full shade.
            _baselinePasses = Mathf.Clamp(baselinePasses, 1, _targetPasses);
            BuildTiles();
        }

        private void BuildTiles()
        {
            // Null or empty placements leave the tile list empty; PumpInner then marks the bake
            // converged without tracing.
            for (int pi = 0; pi < (_placements?.Count ?? 0); pi++)
            {
                var pl = _placements[pi];
                // Inner, not full — see the _tiles comment.
                var inner = pl.innerTexels;
                for (int ty = inner.y; ty < inner.yMax; ty += _tileSize)
                {
                    // Edge tiles are clipped to the inner rect. Example: an inner width of 600
                    // with tile 256 gives widths 256, 256 and 88.
                    int th = Mathf.Min(_tileSize, inner.yMax - ty);
                    for (int tx = inner.x; tx < inner.xMax; tx += _tileSize)
                    {
                        int tw = Mathf.Min(_tileSize, inner.xMax - tx);
                        _tiles.Add(new TileJob { atlasIndex = pl.atlasIndex, tile = new RectInt(tx, ty, tw, th), placementIndex = pi });
                    }
                }
            }
        }

        public bool Converged => _roughDone && _passesComplete >= _targetPasses;

        /// <summary>Fraction of total sample-passes complete, for a UI progress
        /// bar. Rough pass counts as 10% of the total (it's one pass but it's
        /// the one that makes the field usable at all); the remaining 90% is
        /// split evenly across the refinement passes.</summary>
        public float Progress
        {
            get
            {
                // Example with target 5: three passes complete and half the tiles of the next pass
                // give refine 2.5 over a denominator of 4, so 0.1 + 0.9 × 0.625 = 0.6625.
                if (_tiles.Count == 0 || Converged) return 1f;
                if (!_roughDone)
                    return 0.1f * ((float)_roughCursor / _tiles.Count);
                float refine = (_passesComplete - 1) + (float)_refineCursor / _tiles.Count;
                float refineDenom = Mathf.Max(1, _targetPasses - 1);
                return 0.1f + 0.9f * Mathf.Clamp01(refine / refineDenom);
            }
        }

        /// <summary>
        /// Whole sample passes completed so far (0.._targetPasses). Rough counts
        /// as one pass done; each refinement pass finishing a whole-atlas sweep adds 1.
        /// </summary>
        public int PassesComplete => _passesComplete;

        /// <summary>
        /// Fractional completed sample-passes for a live progress bar (0.._targetPasses) — <see cref="PassesComplete"/> plus
        /// the current pass's tile-level progress, so a bar driven by it advances every tile rather than only at a
        /// whole-atlas pass boundary. Main thread only (reads live, unlocked scheduler state).
        /// </summary>
        public float CompletedPasses
        {
            get
            {
                // Guards the divisions below when there are no tiles.
                int tiles = Mathf.Max(1, _tiles.Count);
                if (!_roughDone) return (float)_roughCursor / tiles;
                return Mathf.Min(_targetPasses, _passesComplete + (float)_refineCursor / tiles);
            }
        }

        /// <summary>Apply a new per-frame fields/ms budget mid-bake — the next pump uses it.</summary>
        public void SetFrameBudget(int tilesPerFrame, float maxFrameMs)
        {
            _profile.tilesPerFrame = Mathf.Max(1, tilesPerFrame);
            _profile.maxFrameMs = Mathf.Max(1f, maxFrameMs);
        }

        /// <summary>Sets the applied frame-rate target used for the pump's period lookup and forwards it to the pacer, if any.</summary>
        public void RetargetFps(PerformanceProfile t, int phaseIx, string why)
        {
            _activeTarget = t; // apply locally even without a pacer
            _pacer?.Retarget(t, phaseIx, why);
        }

        /// <summary>
        /// Pump up to the per-frame tile cap (from the pacer, or the profile's fixed <c>tilesPerFrame</c> without one)
        /// of work, then return. Call once per frame from main-thread code only — this class holds no locks of its own.
        /// </summary>
        public void Pump()
        {
            if (_pacer != null)
            {
                bool focused = UnityEngine.Application.isFocused;
                float periodMs = BakePacer.EffectivePeriodMs(_activeTarget, out BakePacer.PeriodSource periodSrc);
                _pacer.NotePeriodSource(periodSrc);
                int cap = _pacer.BeginFrame(UnityEngine.Time.unscaledDeltaTime * 1000f, UnityEngine.Time.frameCount, focused, periodMs, UnityEngine.Time.unscaledTime);
                int dispatched = 0;
                bool truncated = false;
                // The finally block makes the pacer always see EndFrame, even when PumpInner
                // returns early or the pass throws. It then reports however many tiles were
                // dispatched, possibly zero.
                try { PumpInner(cap, ref dispatched, ref truncated); } finally { _pacer?.EndFrame(cap, dispatched, truncated); }
            }
            else // no pacer → fixed budget
            {
                int cap = Mathf.Max(1, _profile.tilesPerFrame);
                int dispatched = 0;
                bool truncated = false;
                PumpInner(cap, ref dispatched, ref truncated);
            }
        }

        private void PumpInner(int maxTiles, ref int dispatched, ref bool truncated)
        {
            if (_pass == null || !_pass.Ready) return;
            if (Converged) return;

            if (_tiles.Count == 0)
            {
                // Degenerate (no placements) — nothing to trace; count both
                // the rough pass and refinement as already complete.
                _roughDone = true;
                _passesComplete = _targetPasses;
                return;
            }

            // Entering a refinement pass at or past the baseline boundary:
            // notify subscribers and dispatch nothing in this pump.
            if (OnEnterRefinementPass != null && _roughDone && _refineCursor == 0
                && _passesComplete >= _baselinePasses && _passesComplete < _targetPasses
                && _passesComplete != _rasteredPass)
            {
                _rasteredPass = _passesComplete;
                OnEnterRefinementPass.Invoke(_passesComplete - _baselinePasses); // refinement-relative count (0 = starting first refinement pass)
                return;
            }

            // Restarted after the event check, so only dispatch time counts against maxFrameMs.
            _sw.Restart();

            // Each branch brackets only its own contiguous run of dispatches.
            int max = Mathf.Max(1, maxTiles);

            if (!_roughDone)
            {
                // Rough pass: baseline shade over the tile list once.
                _pass.BeginBatch(_baselineShade, _passesComplete);
                while (_roughCursor < _tiles.Count && dispatched < max)
                {
                    var job = _tiles[_roughCursor];
                    _pass.StepTileBatched(_atlases[job.atlasIndex], job.tile);
                    _roughCursor++;
                    dispatched++;
                    // The budget is checked after the cursor advances. A tile is never repeated,
                    // and at least one tile runs even when the budget is already spent.
                    if (_sw.Elapsed.TotalMilliseconds > _profile.maxFrameMs) { truncated = true; break; }
                }
                _pass.EndBatch();
                if (_roughCursor >= _tiles.Count)
                {
                    _roughDone = true;
                    // Set rather than incremented: rough always equals exactly one completed pass.
                    _passesComplete = 1;
                }
                // The rough pass and refinement never share a pump, so each BeginBatch carries one
                // shade and one pass index.
                return;
            }

            // Refinement passes: baseline shade below the baseline boundary,
            // full shade from it on.
            BakeShadeParams shade = _passesComplete < _baselinePasses ? _baselineShade : _refinementShade;
            _pass.BeginBatch(shade, _passesComplete);
            // No range check is needed on _refineCursor, because it wraps to 0 as soon as it
            // reaches the tile count.
            while (dispatched < max)
            {
                var job = _tiles[_refineCursor];
                _pass.StepTileBatched(_atlases[job.atlasIndex], job.tile);
                _refineCursor++;
                dispatched++;

                if (_refineCursor >= _tiles.Count)
                {
                    _refineCursor = 0;
                    // This is the pass count before the increment; it is compared with the new
                    // count to detect the shade boundary.
                    int completedBand = _passesComplete;
                    _passesComplete++;
                    if (_passesComplete >= _targetPasses)
                    {
                        // EndBatch keeps the batch paired. Converged then short-circuits every
                        // later pump.
                        _pass.EndBatch();
                        return;
                    }
                    // Crossing the baseline boundary changes the shade: end the
                    // batch so the next pump begins one with the new parameters.
                    if ((completedBand < _baselinePasses) != (_passesComplete < _baselinePasses))
                    { _pass.EndBatch(); return; }
                    // With a subscriber, stop here so the event fires before the next pass starts.
                    if (OnEnterRefinementPass != null && _passesComplete >= _baselinePasses)
                    { _pass.EndBatch(); return; } // one completed pass per pump, same as the early return above
                }

                // truncated is set only on a time overrun, not when the tile cap is reached.
                if (_sw.Elapsed.TotalMilliseconds > _profile.maxFrameMs) { truncated = true; break; }
            }
            _pass.EndBatch();
        }

        private struct TileJob
        {
            public int atlasIndex;
            public RectInt tile;
            public int placementIndex;
        }
    }
}
