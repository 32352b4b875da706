/*
 * Covers the checks that run before a bake and the messages they print. These include start-up
 * logging with the compute fallback, refusal on a device with too few render targets, and caching
 * of the compute gate verdict. They also include the HDR readback harness, the FP32 render-target
 * probe, the HDRP guard against screen-space GI, and migration of legacy FPS targets to tiers.
 * Most assertions count log messages, so they pin how often a warning fires, not only whether it
 * fires.
 */
using System.Collections.Generic;
using System.Reflection;
using RuntimeLightbaker.Bake;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;
using Xunit;
using PP = RuntimeLightbaker.PerformanceProfile;

namespace UnityEngine.Rendering
{
    // What HdrpBakedGiGuard looks up by name.
    public class Volume : Behaviour { public PassVolumeProfile sharedProfile; }
    public class PassVolumeProfile { public List<object> components = new List<object>(); }
}

namespace UnityEngine.Rendering.HighDefinition
{
    public class HDRenderPipelineAsset : RenderPipelineAsset { }
    /// <summary>
    /// overrideState starts true, so setting value alone makes the override count; the HDRP test
    /// clears it to make the verdict change.
    /// </summary>
    public class PassBoolParameter { public bool value { get; set; } public bool overrideState { get; set; } = true; }
    public class GlobalIllumination { public PassBoolParameter enable = new PassBoolParameter(); }
}

namespace RuntimeLightbaker.Tests
{
    public class PassCapabilityTests : SceneTest
    {
        [Fact]
        public void BakeStartRunsChecksAndFallsBackToFragmentPath()
        {
            TestScene.Box("A", Vector3.zero, Vector3.one);
            var rs = ScriptableObject.CreateInstance<RLBRenderSettings>();
            rs.verboseLogging = true;
            new GameObject("Baker").AddComponent<BakeOrchestrator>().renderSettings = rs;
            Frames(1);
            // Each message must appear exactly once: the compute kernel asset is absent from
            // Resources, so the gate takes the fragment path and logs why.
            foreach (var m in new[] { "[RLBCOLOR] colorSpace=Linear, device=Vulkan", "MRT=8 (need >=4)", "=> OK", "Configure Project For Runtime Lightmaps",
                "Compute gate: fragment fallback — compute kernel asset 'RLB_BakeAccumulateCompute' not found in Resources" })
                Assert.Equal(1, Logged(m));
        }

        [Fact]
        public void DeviceBelowMinimumStartsNoBake()
        {
            // Three targets is one short of the four the start-up check asks for, so every later
            // call must refuse.
            Host.SetSupportedRenderTargetCount(3);
            TestScene.Box("A", Vector3.zero, Vector3.one);
            var orch = new GameObject("Baker").AddComponent<BakeOrchestrator>();
            Frames(3);
            Assert.False(orch.BakeAll());
            Assert.Equal((1, 1), (Logged("Device below minimum for runtime baking: UnsupportedMRT"), Logged("this device can't run the runtime bake")));
            Assert.Empty(LightmapSettings.lightmaps);
            Assert.False(CapabilitySelfTest.MeetsHardRequirements(out var why));
            Assert.StartsWith("only 3 simultaneous render targets", why);
        }

        [Fact]
        public void ComputeGateVerdictIsCachedPerSelfTestFlag()
        {
            RlbLog.Verbose = true;
            Assert.False(ComputeCapabilityGate.Run().usable);
            // The second plain call reuses the stored verdict and logs the shorter cached line;
            // Run(true) keeps its own verdict and logs the full fallback again, giving 1 cached
            // line and 2 full ones.
            ComputeCapabilityGate.Run();
            ComputeCapabilityGate.Run(true);
            Assert.Equal((1, 2), (Logged("cached verdict — fragment fallback (compute kernel asset"), Logged("Compute gate: fragment fallback")));
        }

        [Fact]
        public void HdrValueSurvivesTheReadbackRoundTrip()
        {
            var r = WebGLReadbackHarness.Run();
            Assert.True(r.pass && r.rgba16fRoundTrip && r.hdrValuePreserved);
            // Channels above 1 (2 and 8) come back unchanged through the RGBA16F round trip, and
            // the run logs nothing at all.
            Assert.Equal((2f, 0.5f, 8f), (r.readBack.r, r.readBack.g, r.readBack.b));
            Assert.Equal(0, Logged());
        }

        [Fact]
        public void Fp32MrtProbeFailsWhenTheProbeShaderWroteNothing()
        {
            var p = BakeRtFactory.ProbeFp32Mrt();
            Assert.Equal((true, false, BakeErrorCode.PrecisionFailure), (p.formatSupported, p.usable, p.error));
            Assert.Equal(1, Logged("the FP32 worldPos G-buffer is NOT usable here"));
            // Called with false the probe adds no log line, so the total stays at the one from the
            // first probe.
            BakeRtFactory.ProbeFp32Mrt(false);
            Assert.Equal(1, Logged());
        }

        [Fact]
        public void HdrpGuardWarnsOnceWhenSsgiDiscardsTheBake()
        {
            // Resets the guard's static verdict and warned flag by reflection, so one test's state
            // cannot mute another's warnings; it runs at both ends.
            void Clear() { foreach (var f in new[] { "_lastVerdict", "_inconclusiveWarned" })
                typeof(HdrpBakedGiGuard).GetField(f, BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null); }
            Clear();
            const string ignored = "THE BAKED LIGHTMAPS WILL BE IGNORED", unread = "could NOT be read";
            HdrpBakedGiGuard.WarnIfBakedGiWillBeDiscarded();
            Assert.Equal(0, Logged());
            GraphicsSettings.defaultRenderPipeline = ScriptableObject.CreateInstance<HDRenderPipelineAsset>();
            HdrpBakedGiGuard.WarnIfBakedGiWillBeDiscarded();
            HdrpBakedGiGuard.WarnIfBakedGiWillBeDiscarded();
            // With HDRP as default pipeline but no Volume in the scene the verdict is
            // inconclusive, and two calls warn once.
            Assert.Equal(1, Logged(unread));
            var gi = new GlobalIllumination();
            gi.enable.value = true;
            new GameObject("Vol").AddComponent<Volume>().sharedProfile = new PassVolumeProfile { components = { gi } };
            HdrpBakedGiGuard.WarnIfBakedGiWillBeDiscarded();
            HdrpBakedGiGuard.WarnIfBakedGiWillBeDiscarded();
            // An enabled GlobalIllumination override means the bake will be ignored; two calls
            // still warn once.
            Assert.Equal(1, Logged(ignored));
            gi.enable.overrideState = false;
            HdrpBakedGiGuard.WarnIfBakedGiWillBeDiscarded();
            gi.enable.overrideState = true;
            HdrpBakedGiGuard.WarnIfBakedGiWillBeDiscarded();
            // Clearing overrideState changes the verdict, so restoring it counts as a new discard
            // verdict and warns again: 2 discard warnings, still 1 inconclusive.
            Assert.Equal((2, 1), (Logged(ignored), Logged(unread)));
            Clear();
        }

        /// <summary>
        /// Rows map old targets to tiers: 15 and 999 give LoadingScreen and Background, 30 and 60
        /// give SuperFast and MinimalImpact, 45 and 72 both give Fast; int.MinValue marks an unset
        /// field, which becomes Fast for baseline and MinimalImpact for refinement.
        /// </summary>
        [Theory]
        [InlineData(15, 999, PP.LoadingScreen, PP.Background)]
        [InlineData(30, 60, PP.SuperFast, PP.MinimalImpact)]
        [InlineData(45, 72, PP.Fast, PP.Fast)]
        [InlineData(int.MinValue, 120, PP.Fast, PP.Background)]
        [InlineData(int.MinValue, int.MinValue, PP.Fast, PP.MinimalImpact)]
        public void LegacyTargetFpsMigratesToTiersOnce(int baseFps, int refineFps, PP wantBase, PP wantRefine)
        {
            var old = ScriptableObject.CreateInstance<LightbakeProfile>();
            old.name = "Old";
            void Set(string f, int v) => typeof(LightbakeProfile).GetField(f, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(old, v);
            // Schema version 0 marks the profile as written before tiers, so the copy made by
            // Object.Instantiate runs the migration and its message names the clone.
            Set("_pacingSchemaVersion", 0);
            Set("_legacyBaselineFps", baseFps);
            Set("_legacyRefinementFps", refineFps);
            var p = Object.Instantiate(old);
            Assert.Equal((wantBase, wantRefine), (p.baselineProfile, p.refinementProfile));
            bool legacy = baseFps != int.MinValue || refineFps != int.MinValue;
            Assert.Equal(legacy ? 1 : 0, Logged($"'Old(Clone)': Target FPS was migrated back to Performance Profile tiers (baseline -> {wantBase}, refinement -> {wantRefine})"));
            p.baselineProfile = PP.Background;
            // A tier set after migration survives another Instantiate and no second message
            // appears, so migration runs once per profile.
            Assert.Equal(PP.Background, Object.Instantiate(p).baselineProfile);
            Assert.Equal(legacy ? 1 : 0, Logged());
        }
    }
}
