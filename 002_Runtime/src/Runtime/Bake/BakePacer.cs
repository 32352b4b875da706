using System;
using UnityEngine;

namespace RuntimeLightbaker.Bake {
    /// <summary>
    /// Closed-loop bake pacer: settles the tiles it bakes per frame on the largest value that still
    /// holds the target period, finds that value by probing itself, and backs off when frames run late.
    /// Tiles are the internal unit; the inspector never exposes them. One instance per bake.
    /// </summary>
    public sealed class BakePacer
    {
        const int MinTiles = 1;
        const int MaxTiles = 512;   // the field budget ceiling of the pacer's own target
        const int WindowFrames = 20;
        const float WindowSeconds = 0.5f;
        const int WarmupFrames = 10;
        const int SpikeSkipFrames = 4;     // discard right after backgrounding / big frames
        const int ResumeIgnoreFrames = 10;
        const float LateFactor = 1.1f;
        const float MissFraction = 0.1f;
        const float SpikeRejectFactor = 4f;  // dt > 4×period is an unrelated spike, not ramp evidence
        const float RampGrowth = 1.5f;
        const int RampMaxAdd = 16;
        const float RampMaxFrameMs = 250f;
        const float BackoffMs = 400f;        // watchdog: halve the count
        const float EmergencyMs = 1000f;     // watchdog: drop to the minimum count
        const int UnfreezeMissWindows = 2;
        const float RelaxSlackFactor = 0.75f;
        const float RelaxProbeSeconds = 20f;
        const int RelaxProbeBudget = 3;
        const float RelaxProbeGrowth = 1.25f;
        const float CarryOverFraction = 0.6f;
        const bool IgnoreUnfocused = true;
        static readonly bool RespectDisplayRefresh = false;
        const int StarvationFrames = 120;
        const float LogMinSeconds = 2f;
        /// <summary>
        /// 240 Hz gives a period of about 4.17 ms, the shortest period the fallback can return.
        /// </summary>
        const float HighestPossibleFallbackMs = 1000f / 240f;

        RLBRenderSettings.PacingMode _mode;
        int _fixedTiles;

        // ---------------- Per-phase state ----------------
        int _tiles;
        int _lo;
        int _hi;
        bool _frozen;
        bool _appLimited;
        int _phaseIx;
        int _warmup;
        int _skip;
        readonly int[] _lastGood = new int[2];
        /// <summary>
        /// -1 means unpinned. Any value of 0 or more replaces the paced count.
        /// </summary>
        int _pin = -1;

        /// <summary>
        /// int.MinValue + 1 never matches a real frame number, so the first frame after Arm is
        /// never adjacent and never measured.
        /// </summary>
        int _lastFrame = int.MinValue;
        int _sinceValid;
        int _missFrozen;
        int _relaxUsed;
        int _missAtTiles;          // tile count the previous upper-bound miss happened at
        int _pendingTiles;
        FrameClass _pendingClass;
        bool _hadShort;

        int _valid, _late, _spike, _trunc, _meanN;
        int _winTiles;              // MIN tiles across the window's frames: a mixed window is scored
                                    // at its smallest count, not its last frame's
        float _sum, _worst, _winSeconds, _frozenSeconds;
        float _periodMs;
        float _lastLogTime, _nowSeconds;

        enum FrameClass { Void, Short, Clean }

        public enum PeriodSource { Target, AppCapped, VsyncCapped, HighestPossible }
        PeriodSource _src;
        PerformanceProfile _target;

        int _tierTiles;             // tile count the current target tier offers
        float _kMsPerTile;          // mean cost model: mean ≈ app + k·tiles
        float _appMs;
        float _anchorMs;
        int _anchorTiles;
        int _peak, _downs, _tierHits, _startedAt;
        bool _settleLogged;
        bool _appCapLogged;
        bool _fixedLogged;
        bool _appLimitWarned;   // one-time "the app is already at its floor" explanation

        public bool ComputePath { get; set; }

        /// <summary>
        /// ComputePath is still false here, so the seed is the non-compute Fast count (8). Arm
        /// re-derives it once ComputePath is set.
        /// </summary>
        public BakePacer(RLBRenderSettings rs) { Refresh(rs); _tiles = _tierTiles = TierTiles(PerformanceProfile.Fast); }

        public void Refresh(RLBRenderSettings rs)
        {
            _mode = rs != null ? rs.pacingMode : RLBRenderSettings.PacingMode.PerformanceProfileTier;
            // Missing settings fall back to 8 tiles. Any configured count is held to 1..512.
            _fixedTiles = Mathf.Clamp(rs != null ? rs.pacingFixedTiles : 8, MinTiles, MaxTiles);
        }

        /// <summary>Tiles whose per-cube work the next frame may dispatch.</summary>
        public int Tiles => _pin >= 0 ? _pin : _tiles;

        public bool Settled => _frozen;

        // Period fallback: the longest of the highest-possible period, the app's own frame cap and the
        // display refresh period.
        public static float EffectivePeriodMs(PerformanceProfile tier, out PeriodSource src)
        {
            src = PeriodSource.HighestPossible;
            float fallback = HighestPossibleFallbackMs;
            int app = Application.targetFrameRate;
            if (app > 0 && 1000f / app > fallback) { fallback = 1000f / app; src = PeriodSource.AppCapped; }
            float vsync = DisplayRefreshHz();
            // Refresh rates of 1 Hz or less are ignored. With a cap of 60 fps (16.7 ms) and a 144
            // Hz display (6.9 ms), the result stays 16.7 ms, AppCapped.
            if (vsync > 1f && 1000f / vsync > fallback) { fallback = 1000f / vsync; src = PeriodSource.VsyncCapped; }
            return fallback;
        }

        static float DisplayRefreshHz() => (float)Screen.currentResolution.refreshRateRatio.value;

        public void Arm(PerformanceProfile target, int phaseIx)
        {
            _target = target;
            _phaseIx = Mathf.Clamp(phaseIx, 0, 1);
            _appLimited = false; _appLimitWarned = false; _relaxUsed = 0;
            _frozen = false; _pin = -1; _missFrozen = 0; _settleLogged = false; _appCapLogged = false;
            _tierTiles = TierTiles(target);
            _tiles = _tierTiles;
            _missAtTiles = 0;
            _startedAt = _tiles; _peak = _tiles; _downs = 0; _tierHits = 0;
            _lo = MinTiles; _hi = MaxTiles + 1;
            _warmup = WarmupFrames; _skip = SpikeSkipFrames;
            _lastFrame = int.MinValue;
            _kMsPerTile = 0f; _appMs = 0f; _anchorTiles = 0;
            ResetWindow();
        }

        /// <summary>Pacing-profile reconfiguration: a new target tier mid-bake. The tier count is
        /// re-derived at once, the search bounds are reset and the measurement window re-warms.</summary>
        public void Retarget(PerformanceProfile t, int phaseIx, string why)
        {
            // Read _phaseIx before it is overwritten, so the settled count is stored for the phase
            // being left.
            if (_frozen) _lastGood[_phaseIx] = _tiles;
            PerformanceProfile prev = _target;
            _target = t;
            _phaseIx = Mathf.Clamp(phaseIx, 0, 1);
            _relaxUsed = 0;
            _appLimited = false; _appLimitWarned = false;
            _frozen = false; _missFrozen = 0; _settleLogged = false;
            _missAtTiles = 0;
            _tierTiles = TierTiles(t);
            _tiles = _tierTiles;
            _lo = MinTiles; _hi = MaxTiles + 1;
            _warmup = WarmupFrames;                                // discard the reconfiguration frame
            ResetWindow();
            if (RlbLog.Verbose)
                RlbLog.Trace($"[RLBPACE] retarget ({why}) {prev} → {t}, seed {_tiles} tiles/frame.");
        }

        /// <summary>
        /// The tier count depends on ComputePath (2.5× on the compute path), so ComputePath must be
        /// set before Arm or Retarget.
        /// </summary>
        int TierTiles(PerformanceProfile tier)
            => Mathf.Clamp(BakeProfile.FromPerformanceProfile(tier, default, ComputePath).tilesPerFrame, MinTiles, MaxTiles);

        public void NoteResume()
        {
            // Max keeps a longer warmup that is already pending.
            _warmup = Mathf.Max(_warmup, WarmupFrames);
            _skip   = SpikeSkipFrames;
            ResetWindow();
        }

        /// <summary>
        /// Max means a poison frame never shortens a skip already in progress.
        /// </summary>
        public void NotePoisonFrame() { _skip = Mathf.Max(_skip, SpikeSkipFrames); }

        // Emergency pin used by the caller; a negative value releases it.
        public void Pin(int tiles) => _pin = tiles < 0 ? -1 : Mathf.Clamp(tiles, MinTiles, MaxTiles);

        // The returned value is the desired count; the caller clamps by remaining cube work.
        public int BeginFrame(float dtMs, int frameCount, bool focused, float periodMs, float nowSeconds)
        {
            _nowSeconds = nowSeconds;
            // Fixed mode and the pin return before _lastFrame is updated. The first paced frame
            // afterwards is therefore not adjacent and goes unmeasured.
            if (_mode == RLBRenderSettings.PacingMode.FixedTilesPerFrame)
            {
                if (!_fixedLogged)
                {
                    // Once per bake: fixed mode is open-loop and ignores Target FPS.
                    _fixedLogged = true;
                    Debug.Log("[RuntimeLightbaker] Closed-loop pacing DISABLED (Pacing Mode = Fixed Tiles Per Frame): " +
                        $"{_fixedTiles} tiles/frame, Target FPS ignored. [RLBPACE]");
                }
                return _fixedTiles;
            }
            if (_pin >= 0) return _pin;                            // emergency pin overrides everything

            // Only consecutive frame numbers prove that a measured dt covered a single frame.
            bool adjacent = frameCount == _lastFrame + 1;
            _lastFrame = frameCount;

            // A changed period invalidates the measurement window and re-warms like Arm.
            if (Mathf.Abs(periodMs - _periodMs) > 0.5f)
            {
                // Drift under 0.5 ms (16.67 vs 16.9) keeps the window. The first call always
                // resets, because _periodMs starts at 0.
                _periodMs = periodMs;
                ResetWindow();
                _warmup = WarmupFrames;
            }

            // An unfocused frame is never measured and never causes a backoff.
            if (!focused)
            {
                ResetWindow();
                // The previous frame's dispatch record is dropped, so its delta is never scored.
                _pendingClass = FrameClass.Void;
                return _tiles;
            }

            // Watchdog guards apply to every adjacent measured frame, including after freeze.
            if (adjacent && _warmup == 0 && dtMs > 0.05f && _pendingClass != FrameClass.Void)
            {
                // The guards ignore _skip but honour _warmup. A 1200 ms frame drops to 1 tile; a
                // 500 ms frame halves the count.
                if (dtMs >= EmergencyMs) { Emergency(dtMs); _pendingClass = FrameClass.Void; return _tiles; }
                if (dtMs >= BackoffMs)   { Backoff(dtMs);   _pendingClass = FrameClass.Void; return _tiles; }
            }

            // dtMs > 0.05 rejects zero or near-zero deltas.
            bool eval = adjacent && _pendingClass != FrameClass.Void && _skip == 0 && _warmup == 0 && dtMs > 0.05f;
            // Skip and warmup count down on every focused frame, scored or not.
            if (_skip > 0) _skip--;
            if (_warmup > 0) _warmup--;

            if (eval)
            {
                _valid++;
                _winSeconds += dtMs * 0.001f;
                // 0 marks an empty window. Scored frames always dispatched at least 1 tile,
                // because EndFrame marks 0 as Void.
                _winTiles = _winTiles == 0 ? _pendingTiles : Mathf.Min(_winTiles, _pendingTiles);

                // A spike counts toward `late` but never enters the mean.
                if (dtMs <= SpikeRejectFactor * _periodMs) { _sum += dtMs; _meanN++; }
                else _spike++;
                // At a 16.7 ms period, a frame over 18.3 ms is late and one over 66.7 ms is also a
                // spike.
                if (dtMs > LateFactor * _periodMs) _late++;
                _worst = Mathf.Max(_worst, dtMs);
                // A truncated frame measured less work than its assignment.
                if (_pendingClass == FrameClass.Short) { _hadShort = true; _trunc++; }

                _sinceValid = 0;
                // Both limits must be met. At 4.17 ms per frame, 0.5 s needs about 120 frames, not
                // 20.
                if (_valid >= WindowFrames && _winSeconds >= WindowSeconds) CloseWindow();
            }
            else
            {
                // Nothing measurable for StarvationFrames frames: step down on the raw clock.
                if (++_sinceValid >= StarvationFrames)
                {
                    // Halving floors at 1: 8 → 4, and 1 stays 1.
                    _tiles = Mathf.Max(MinTiles, _tiles / 2);
                    _sinceValid = 0;
                    ResetWindow();
                    if (RlbLog.Verbose)
                        RlbLog.Trace($"[RLBPACE] STARVE — {StarvationFrames} frames without a measurable window; tiles → {_tiles}.");
                }
            }
            // Consumed here, so each EndFrame record is scored at most once.
            _pendingClass = FrameClass.Void;
            return _tiles;
        }

        /// <summary>Records what the frame actually dispatched.</summary>
        public void EndFrame(int requested, int dispatched, bool truncated)
        {
            _pendingTiles = dispatched;
            // A frame that dispatched nothing is Void and never enters a window.
            _pendingClass = dispatched <= 0 ? FrameClass.Void : (truncated ? FrameClass.Short : FrameClass.Clean);
        }

        void CloseWindow()
        {
            // If every frame was a spike, the mean falls back to the period itself.
            float mean = _meanN > 0 ? _sum / _meanN : _periodMs;
            // 20 frames allow at most 1 late frame (miss = 2); 25 frames allow 2. At least 1 late
            // frame is always tolerated… miss is never below 1.
            int miss = Mathf.Max(1, Mathf.CeilToInt(_valid * MissFraction));
            // One frame over 250 ms or any truncated frame spoils the window, however few frames
            // were late.
            bool clean = _late < miss && _worst <= RampMaxFrameMs && !_hadShort;
            // Update the model before _tiles changes, so the mean is paired with the window's own
            // tile count.
            UpdateCostModel(mean);

            string verb;
            // A clean window below the tier's count restores the full tier.
            if (_tiles < _tierTiles && clean)
            { _tiles = _tierTiles; verb = "RECOVER"; }
            else
                verb = _tiles < _tierTiles ? "GUARDED" : "TIER";

            // Throttled to one line per 2 s of caller-supplied time.
            if (RlbLog.Verbose && _nowSeconds - _lastLogTime >= LogMinSeconds)
            {
                _lastLogTime = _nowSeconds;
                // One dense line per measurement window.
                RlbLog.Trace($"[RLBPACE] {(_phaseIx == 0 ? "baseline" : "refinement")} target={_target} " +
                    $"T={_periodMs:F1}ms({_src}) tiles={_tiles} {verb} | valid={_valid} late={_late} " +
                    $"spike={_spike} trunc={_trunc} mean={mean:F1} worst={_worst:F0} | lo={_lo} " +
                    $"hi={(_hi > MaxTiles ? "-" : _hi.ToString())} cap={MaxTiles} | " +
                    $"k={_kMsPerTile:F3}ms/tile app={_appMs:F1}ms");
            }
            ResetWindow();
        }

        string StepUp()
        {
            _missFrozen = 0; _missAtTiles = 0;
            // Freezing at the cap stops the ramp from pushing past MaxTiles.
            if (_tiles >= MaxTiles) { Freeze(); return "FREEZE(cap)"; }
            // The lower bound is raised by the smallest count the window contained.
            int evidenced = _winTiles > 0 ? Mathf.Min(_winTiles, _tiles) : _tiles;
            _lo = Mathf.Max(_lo, evidenced);
            if (_hi > MaxTiles)                                    // ramp while unbounded above
            {
                // Growth is about ×1.5, capped at +16. 8 → 12, 40 → 56, and 1 → 2 through the +1
                // floor below.
                int ramp = Mathf.Min(_tiles + Mathf.Min(RampMaxAdd, _tiles / 2), Mathf.CeilToInt(_tiles * RampGrowth));
                _tiles = Mathf.Clamp(Mathf.Max(_tiles + 1, ramp), MinTiles, MaxTiles);
                return "RAMP";
            }
            // Adjacent bounds leave no untested count, so the search ends here.
            if (_hi - _lo <= 1) { Freeze(); return "FREEZE"; }
            // With lo=12 and hi=20 the next probe is 16.
            _tiles = Mathf.Clamp((_lo + _hi) / 2, MinTiles, MaxTiles);
            if (_tiles <= _lo) { Freeze(); return "FREEZE"; }
            _peak = Mathf.Max(_peak, _tiles);
            return "BISECT";
        }

        string StepDown(float mean)
        {
            _downs++;
            // A frozen count needs two late windows before it reopens.
            if (_frozen && ++_missFrozen < UnfreezeMissWindows) return "HOLD(miss)";
            _frozen = false; _missFrozen = 0;
            // One miss only records the count. A second miss at the same count caps hi there (at
            // least 2).
            if (_missAtTiles == _tiles) { _hi = Mathf.Min(_hi, Mathf.Max(MinTiles + 1, _tiles)); _missAtTiles = 0; }
            else _missAtTiles = _tiles;
            // At the floor the baker cannot shed more load, so the miss is attributed to the app.
            if (_tiles <= MinTiles)
            {
                _appLimited = true;                                // the app, not the baker, blows the period
                // Once per phase, with figures, so the trickle is explained.
                if (!_appLimitWarned)
                {
                    _appLimitWarned = true;
                    float appFps = 1000f / Mathf.Max(1f, mean);   // mean at 1 tile ≈ the app's own frame cost
                    if (_target == PerformanceProfile.Background)
                        RlbLog.Trace($"[RuntimeLightbaker] Highest Possible: the game is already using its whole frame (~{appFps:F0} fps), " +
                            $"so the bake is trickling at {MinTiles} tile/frame — expected for this setting. Pick a numeric Target FPS " +
                            $"to hand the bake a guaranteed slice. [RLBPACE]");
                    else
                        Debug.LogWarning(
                            $"[RuntimeLightbaker] The game runs at ~{appFps:F0} fps with the bake at its MINIMUM " +
                            $"({MinTiles} tile/frame), so the {_target} bake target cannot be met — this is the app's own frame cost, " +
                            $"NOT the baker. Either pick a gentler Performance Profile tier or profile the game. The bake keeps trickling meanwhile. [RLBPACE]");
                }
                return "DOWN(floor)";
            }
            // Step halfway toward lo. lo=8, tiles=12 → 10. When the midpoint equals tiles, step
            // down by exactly 1.
            int k = (_lo + _tiles) / 2;
            _tiles = Mathf.Clamp(k < _tiles ? k : _tiles - 1, MinTiles, MaxTiles);
            return "DOWN";
        }

        string FrozenHold(float mean)
        {
            _missFrozen = 0;
            // Each call adds a nominal 0.5 s, even if the window actually lasted longer.
            _frozenSeconds += WindowSeconds;
            if (_appLimited)
            {
                // Recovering to within the period reopens the whole search range.
                if (mean <= _periodMs) { _appLimited = false; _lo = MinTiles; _hi = MaxTiles + 1; _frozen = false; _missAtTiles = 0; _frozenSeconds = 0; return "RELAX-appRecovered"; }
                return "HOLD(app)";
            }
            // At a 16.7 ms period, slack means a mean of 12.5 ms or less.
            bool slack = mean <= _periodMs * RelaxSlackFactor && _tiles < MaxTiles;
            if (slack) { _lo = _tiles; _hi = MaxTiles + 1; _frozen = false; _frozenSeconds = 0; return "RELAX-slack"; }
            // A bounded number of upward probes after a long enough frozen stretch.
            bool permitted = _relaxUsed < RelaxProbeBudget;
            // At most 3 probes, each 20 s apart, per Arm or Retarget (_relaxUsed resets there).
            if (permitted && _frozenSeconds >= RelaxProbeSeconds && _tiles < MaxTiles)
            {
                _relaxUsed++;
                _frozenSeconds = 0;
                _lo = _tiles;
                // 10 → 13, 2 → 3, 1 → 2.
                int probe = Mathf.Max(_tiles + 1, Mathf.CeilToInt(_tiles * RelaxProbeGrowth));
                // hi is just above the probe.
                _hi = Mathf.Min(MaxTiles + 1, probe + 1);
                _tiles = Mathf.Clamp(probe, MinTiles, MaxTiles);
                _frozen = false; _missAtTiles = 0;
                _peak = Mathf.Max(_peak, _tiles);
                return "RELAX-probe";
            }
            return "HOLD(frozen)";
        }

        void Freeze()
        {
            _frozen = true;
            _frozenSeconds = 0;
            _lastGood[_phaseIx] = _tiles;
            // The settle line is logged once per Arm or Retarget, even if the count refreezes
            // later.
            if (_settleLogged) return;
            _settleLogged = true;
            // 0 fps is reported when no frame entered the mean.
            float hz = _meanN > 0 ? 1000f / Mathf.Max(1f, _sum / _meanN) : 0f;
            Debug.Log($"[RuntimeLightbaker] {(_phaseIx == 0 ? "Baseline" : "Refinement")} pacing SETTLED at {_tiles} tiles/frame " +
                $"for target {_target} (~{hz:F0} fps measured, {_kMsPerTile:F3} ms/tile, app {_appMs:F1} ms). [RLBPACE]");
        }

        void Backoff(float dtMs)
        {
            _tierHits++;
            // Bound hi by the count the slow frame actually dispatched, at least 2, so [1, hi)
            // stays non-empty.
            _hi = Mathf.Min(_hi, Mathf.Max(MinTiles + 1, _pendingTiles));
            int prev = _tiles;
            // Halving floors at 1.
            _tiles = Mathf.Clamp(_tiles / 2, MinTiles, MaxTiles);
            _frozen = false;
            _lo = MinTiles;
            _warmup = WarmupFrames;          // fresh measurement at the lower count
            ResetWindow();
            LogTier("BACKOFF", dtMs, BackoffMs, prev);
        }

        void Emergency(float dtMs)
        {
            _tierHits++;
            _hi = Mathf.Min(_hi, Mathf.Max(MinTiles + 1, _pendingTiles));
            int prev = _tiles;
            _tiles = MinTiles;
            _lo = MinTiles;
            _frozen = false;
            _warmup = WarmupFrames;
            // Emergency also skips frames, because the frames right after a 1 s stall are not
            // representative.
            _skip = SpikeSkipFrames;
            ResetWindow();
            LogTier("EMERGENCY", dtMs, EmergencyMs, prev);
        }

        void LogTier(string tier, float dtMs, float threshold, int prev)
            => Debug.LogWarning($"[RuntimeLightbaker] {tier}: a bake frame took {dtMs:F0} ms (guard {threshold:F0} ms) — tiles/frame " +
                $"{prev}→{_tiles}. If this repeats, lower Max Traversals Per Tile in Render Settings: the per-DISPATCH cost, " +
                $"not the tile count, is then the problem. [RLBPACE]");

        // Mean(tiles) = app + k·tiles, from the current and the previous window's (tiles, mean).
        void UpdateCostModel(float mean)
        {
            // A fit needs a previous anchor and a tile change of at least a quarter of it. With an
            // anchor of 8, the counts must differ by 2 or more.
            if (_anchorTiles > 0 && Mathf.Abs(_winTiles - _anchorTiles) >= Mathf.Max(1, _anchorTiles / 4))
            {
                // (8 tiles, 10 ms) then (16 tiles, 14 ms) gives k = 0.5 ms/tile and app = 6 ms.
                float k = (mean - _anchorMs) / (_winTiles - _anchorTiles);
                // Slopes outside (0.0001, 100), including negative ones from noise, keep the
                // previous model.
                if (k > 1e-4f && k < 100f) { _kMsPerTile = k; _appMs = mean - k * _winTiles; }
            }
            // The anchor always moves, even when the slope was rejected.
            _anchorTiles = _winTiles;
            _anchorMs = mean;
        }

        public void LogPhaseSummary(string phase)
            => Debug.Log($"[RuntimeLightbaker] {phase} pacing summary: settled {_tiles} tiles/frame (start {_startedAt}, peak {_peak}, " +
                $"floor {MinTiles}, cap {MaxTiles}), {_downs} retreats, {_relaxUsed} relax probes, {_tierHits} watchdog " +
                $"guards, k={_kMsPerTile:F3} ms/tile, app={_appMs:F1} ms, target {_target} @ {_periodMs:F1} ms. [RLBPACE]");

        public void NotePeriodSource(PeriodSource src)
        {
            _src = src;
            if (src == PeriodSource.AppCapped && !_appCapLogged)
            {
                _appCapLogged = true;
                Debug.Log($"[RuntimeLightbaker] The app caps itself at {Application.targetFrameRate} fps " +
                    $"(Application.targetFrameRate), below the {_target} bake target — pacing to that cap instead. " +
                    $"Not a problem: the bake simply gets the frame time the cap leaves. [RLBPACE]");
            }
        }

        /// <summary>
        /// _frozenSeconds and the search bounds survive a window reset.
        /// </summary>
        void ResetWindow() { _valid = _late = _spike = _trunc = _meanN = _winTiles = 0; _sum = _worst = _winSeconds = 0; _hadShort = false; }
    }
}
