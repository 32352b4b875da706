/*
 * Drives ProgressiveBakeScheduler with a recording pass, the fragment TexelBakePass and a pacer,
 * and checks the order of pumps. Baseline passes use a one-bounce shade and stop each pump at a
 * pass edge, while refinement passes use the full shade. Progress and CompletedPasses follow the
 * tiles done, and a pacer, when given, sets the tiles per pump. The last test checks how
 * ComputeTexelBakePass groups tiles into dispatches.
 */
using System.Collections.Generic;
using System.Linq;
using RuntimeLightbaker.Bake;
using RuntimeLightbaker.Scene;
using UnityEngine;
using Xunit;
using PP = RuntimeLightbaker.PerformanceProfile;

namespace RuntimeLightbaker.Tests
{
    public class PassSchedulerTests : SceneTest
    {
        // Records each batch as {maxBounces, passIndex, tiles}; an event as {-1, k, 0}.
        sealed class Rec : ITexelBakePass
        {
            public readonly List<int[]> b = new List<int[]>();
            public bool Ready => true;
            public int TilesDispatched => 0;
            public long TexelSamplesDispatched => 0;
            public void SetDirectional(bool on) { }
            public void StepTile(BakeAtlas a, in BakeShadeParams p, int i, RectInt t) { }
            public void BeginBatch(in BakeShadeParams p, int i) => b.Add(new[] { (int)p.maxBounces, i, 0 });
            /// <summary>
            /// Adds to the tile count of the latest batch, so BeginBatch must come first.
            /// </summary>
            public void StepTileBatched(BakeAtlas a, RectInt t) => b[^1][2]++;
            public void EndBatch() { }
            public void ResetSampleCounts(BakeAtlas a) { }
            public void Dispose() { }
            public string Seq => string.Join(" ", b.Select(x => x[0] < 0 ? "E" + x[1] : x[0] + "x" + x[2]));
        }

        // 16-texel tiles (many lights, 3 bounces); baseline shade has 1 bounce.
        static BakeProfile Prof(int passes, int fpf, out BakeShadeParams shade)
        {
            shade = BakeShadeParams.Default; shade.maxBounces = 3; shade.lightCount = 100;
            var bp = BakeProfile.FromPerformanceProfile(PP.Fast, shade, false);
            // A huge maxFrameMs keeps the time budget out of the way, so tilesPerFrame alone sets
            // tiles per pump.
            bp.convergencePasses = passes; bp.tilesPerFrame = fpf; bp.maxFrameMs = 1e6f;
            return bp;
        }

        static ProgressiveBakeScheduler Sched(Rec pass, int passes, int basePasses, int fpf,
            BakePacer pacer = null, int inner = 32, List<AtlasPlacement> pl = null)
        {
            var bp = Prof(passes, fpf, out var baseShade); baseShade.maxBounces = 1;
            // The default is one inner x inner chart inset 4 texels in an atlas of inner + 8; with
            // inner 32 and 16-texel tiles a pass is 4 tiles.
            pl ??= new List<AtlasPlacement> { new AtlasPlacement { innerTexels = new RectInt(4, 4, inner, inner) } };
            return new ProgressiveBakeScheduler(new List<BakeAtlas> { new BakeAtlas(inner + 8) }, pl, pass, bp, baseShade, basePasses, pacer);
        }

        [Fact]
        public void FragmentBakeCoversEveryPackedChartTexel()
        {
            var pl = AtlasPacker.Pack(new[] { new ExtractedMesh { worldSurfaceArea = 4 }, new ExtractedMesh { worldSurfaceArea = 100 } },
                64, 4f, 1f, 1, BakeProfile.PaddingTexels, 4, out _);
            var pass = new TexelBakePass();
            var bp = Prof(3, 4, out var shade);
            var atlas = new BakeAtlas(64);
            // Clearing AccumWrite to (1, 2, 3, 1) makes green 2 the mark of a texel copied back
            // into AccumRead.
            RenderTexture.active = atlas.AccumWrite; GL.Clear(false, true, new Color(1, 2, 3, 1)); RenderTexture.active = null;
            var s = new ProgressiveBakeScheduler(new List<BakeAtlas> { atlas }, pl, pass, bp, shade, 3);
            int pumps = 0;
            for (; !s.Converged && pumps < 99; pumps++) s.Pump();

            Assert.Equal(16, s.TileSize);
            // 10 tiles x 3 passes, 4 a pump; passes run on without a break
            Assert.Equal((8, 30, 3L * (40 * 40 + 8 * 8), 1f), (pumps, pass.TilesDispatched, pass.TexelSamplesDispatched, s.Progress));
            var t = new Texture2D(64, 64, TextureFormat.RGBAFloat, false, true);
            RenderTexture.active = atlas.AccumRead; t.ReadPixels(new Rect(0, 0, 64, 64), 0, 0);
            // Tile regions were synced read<-write: inner texels only, never the gutter.
            foreach (var p in new[] { (4, 4), (43, 43), (52, 4), (59, 11) }) Assert.Equal(2f, t.GetPixel(p.Item1, p.Item2).g);
            // (51, 4) and (60, 12) lie just outside the 8x8 chart spanning 52..59 and 4..11, so
            // the copy stops at chart edges.
            foreach (var p in new[] { (2, 2), (45, 20), (51, 4), (60, 12) }) Assert.Equal(-1f, t.GetPixel(p.Item1, p.Item2).a);
        }

        [Fact]
        public void BaselineShadeUntilBoundaryThenRefinementWithEvents()
        {
            var rec = new Rec();
            var s = Sched(rec, 4, 2, 3);
            var prog = new List<float>(); var done = new List<float>();
            for (int i = 0; i < 7; i++) { s.Pump(); prog.Add(s.Progress); done.Add(s.CompletedPasses); }
            // Passes 0 and 1 run one bounce and end the pump at the pass edge (3 then 1 of 4
            // tiles); passes 2 and 3 run three bounces and share pumps, 3 + 3 + 2 tiles.
            Assert.Equal("1x3 1x1 1x3 1x1 3x3 3x3 3x2", rec.Seq);
            Assert.Equal((0, 1, 2, true), (rec.b[0][1], rec.b[2][1], rec.b[4][1], s.Converged));
            // Progress weights pass 0 at 0.1 and each later pass at 0.3. So 3 of 4 tiles gives
            // 0.075, three quarters into pass 1 gives 0.1 + 0.225 = 0.325, and 2.75 passes gives
            // 0.4 + 0.225 = 0.625.
            Assert.Equal("0.075 0.1 0.325 0.4 0.625 0.85 1", string.Join(" ", prog.Select(v => v.ToString("0.###"))));
            Assert.Equal(new[] { 0.75f, 1f, 1.75f, 2f, 2.75f, 3.5f, 4f }, done);
            s.Pump();
            Assert.Equal(7, rec.b.Count);

            rec = new Rec();
            s = Sched(rec, 4, 2, 3);
            // With the callback set, each refinement pass opens with its own event pump, and its
            // tiles no longer share a pump with the next pass.
            s.OnEnterRefinementPass = k => rec.b.Add(new[] { -1, k, 0 });
            int pumps = 0;
            for (; !s.Converged; pumps++) s.Pump();
            Assert.Equal("1x3 1x1 1x3 1x1 E0 3x3 3x1 E1 3x3 3x1", rec.Seq);
            Assert.Equal((10, 4), (pumps, s.PassesComplete)); // each event pump dispatches nothing
        }

        [Fact]
        public void NoPlacementsConvergeAtFirstPump()
        {
            var rec = new Rec();
            var s = Sched(rec, 4, 2, 3, pl: new List<AtlasPlacement>());
            Assert.False(s.Converged);
            s.Pump();
            // With nothing to bake, the first pump marks every pass complete and dispatches no
            // batch.
            Assert.Equal((true, 1f, 4), (s.Converged, s.Progress, s.PassesComplete));
            Assert.Empty(rec.b);
        }

        [Fact]
        public void FixedTilesPacerOverridesTheProfileBudget()
        {
            var rs = ScriptableObject.CreateInstance<RLBRenderSettings>();
            rs.pacingMode = RLBRenderSettings.PacingMode.FixedTilesPerFrame; rs.pacingFixedTiles = 5;
            var rec = new Rec();
            // The profile asks for 1 tile per pump but the fixed pacer gives 5; a 64-texel chart
            // is 16 tiles, so all three pumps stay in pass 0.
            var s = Sched(rec, 2, 1, 1, new BakePacer(rs), 64);
            for (int i = 0; i < 3; i++) { Host.Frame(); s.Pump(); }
            Assert.Equal("1x5 1x5 1x5", rec.Seq);
            Assert.Equal(1, Logged("pacing DISABLED (Pacing Mode = Fixed Tiles Per Frame): 5 tiles/frame"));
        }

        [Fact]
        public void ClosedLoopPacerBacksOffAndRecovers()
        {
            var rec = new Rec();
            var pacer = new BakePacer(ScriptableObject.CreateInstance<RLBRenderSettings>());
            pacer.Arm(PP.Fast, 0);
            // A 512-texel chart is 1024 tiles per pass, so the pass never ends here and each count
            // comes from the pacer.
            var s = Sched(rec, 8, 1, 1, pacer, 512);
            int Step(float dt) { Host.Frame(dt); s.Pump(); return rec.b[^1][2]; }
            for (int i = 0; i < 12; i++) Assert.Equal(8, Step(1 / 60f));
            // One 500 ms frame halves 8 tiles to 4, and 11 good frames do not raise it again.
            Assert.Equal(4, Step(0.5f));
            Assert.Equal(1, Logged("BACKOFF: a bake frame took 500 ms"));
            for (int i = 0; i < 11; i++) Assert.Equal(4, Step(1 / 60f));
            // A 1.2 s frame drops straight to 1 tile and logs the emergency message.
            Assert.Equal(1, Step(1.2f));
            Assert.Equal(1, Logged("EMERGENCY"));
            var after = Enumerable.Range(0, 60).Select(_ => Step(1 / 60f)).ToList();
            // Recovery is gradual: still 1 tile on the eleventh good frame, back to 8 by the
            // sixtieth.
            Assert.Equal((1, 8), (after[10], after[59]));
            s.RetargetFps(PP.LoadingScreen, 1, "test");
            Assert.Equal(64, Step(1 / 60f));
        }

        [Fact]
        public void ComputePassBatches64TilesAndFlushesOnRepeatOrAtlasChange()
        {
            var cs = new ComputeShader(); var d = new List<string>();
            cs.Dispatched += (k, x, y, z) => d.Add(k + ":" + x + "x" + y + "x" + z);
            // The fourth argument gives both atlases compute accumulators; only dirAtlas has the
            // directional pair, and only its batches use the Dir kernel below.
            var dirAtlas = new BakeAtlas(64, 0, true, true);
            var plain = new BakeAtlas(64, 1, false, true);
            var p = new ComputeTexelBakePass(cs, null);
            p.SetDirectional(true);
            p.BeginBatch(BakeShadeParams.Default, 0);
            // The first 64 tiles fill one batch, sent as 64 groups in z; the 65th opens the next
            // batch.
            for (int i = 0; i < 65; i++) p.StepTileBatched(dirAtlas, new RectInt(i % 16 * 4, i / 16 * 4, 4, 4));
            var a = new RectInt(0, 60, 12, 4);
            // Repeating a closes the batch of tile 65, a and the 4x4 tile (2x1x3); a then sits
            // alone (2x1x1) until the atlas change closes it. Batches holding the 12-wide rect use
            // 2 groups in x.
            foreach (var r in new[] { a, new RectInt(20, 60, 4, 4), a }) p.StepTileBatched(dirAtlas, r);
            p.StepTileBatched(plain, new RectInt(0, 0, 4, 4));
            p.StepTileBatched(new BakeAtlas(64), new RectInt(0, 0, 4, 4)); // no compute accumulator: skipped
            // Nothing is dispatched before EndBatch; the closed batches are queued and sent in
            // order.
            Assert.Empty(d);
            p.EndBatch();
            int sel = cs.FindKernel("RLBAccumulateTile"), dir = cs.FindKernel("RLBAccumulateTileDir");
            Assert.Equal(new[] { dir + ":1x1x64", dir + ":2x1x3", dir + ":2x1x1", sel + ":1x1x1" }, d);
            // 69 counts every tile but the skipped one; samples are 67 4x4 tiles at 16 plus two
            // 12x4 tiles at 48.
            Assert.Equal((69, 67L * 16 + 2 * 48), (p.TilesDispatched, p.TexelSamplesDispatched));
            d.Clear();
            p.ClearAccum(dirAtlas); p.ResetSampleCounts(plain);
            int clr = cs.FindKernel("RLBClearAccum"), rst = cs.FindKernel("RLBResetCounts");
            // Clearing dirAtlas runs the clear kernel twice and resetting plain runs the reset
            // kernel once, each over 8x8 groups for the 64-texel atlas.
            Assert.Equal(new[] { clr + ":8x8x1", clr + ":8x8x1", rst + ":8x8x1" }, d);

            Assert.False(new ComputeTexelBakePass(null, null).Ready);
            Assert.Equal(1, Logged("ComputeTexelBakePass: no compute shader"));
        }
    }
}
