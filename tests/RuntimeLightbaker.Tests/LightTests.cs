/*
 * Tests how lights are resolved into the packed light table. Covered here are the sun, baked and
 * skipped Lights, area-light surrogates and emissive surfaces, plus their oriented boxes and how
 * emission is split into colour and intensity. Resolve passes LightResolver.Build every scene
 * Light, the gathered surrogates and the gathered emitters. The default sun direction is (0.3, -1,
 * 0.4) and the colour is white. Each entry takes four Vector4s, so entry i starts at t[4 * i]. The
 * sun always comes first, and emitter samples follow the Lights and surrogates. The w of an
 * entry's first vector is its type: 0 sun, 1 point, 2 spot, 3 area surrogate or emitter sample.
 */
using System.Collections.Generic;
using System.Linq;
using RuntimeLightbaker.Bake;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;

namespace RuntimeLightbaker.Tests
{
    public class LightTests : SceneTest
    {
        void Warned(string part) => Assert.NotEqual(0, Logged(part));

        static Light L(string n, LightType t, Vector3 p, LightmapBakeType m = LightmapBakeType.Baked)
        {
            var l = new GameObject(n).AddComponent<Light>();
            l.type = t; l.transform.position = p; l.lightmapBakeType = m;
            return l;
        }

        /// <summary>
        /// RecomputeObb is called right away so the emitter already has a box when Resolve gathers
        /// it.
        /// </summary>
        static void Emitter(Vector3 pos, Vector3 scale) => TestScene.Box("E", pos, scale).AddComponent<RLBEmissiveSurface>().RecomputeObb();

        static void Eq(Vector4 e, Vector4 a) => Assert.True((e - a).magnitude < 1e-3f, e + " != " + a);
        /// <summary>
        /// Returns the axis belonging to the largest half extent, so the tests can check
        /// orientation without relying on axis order.
        /// </summary>
        static Vector3 Long(Vector3 he, Vector3 x, Vector3 y, Vector3 z) => he.x >= he.y && he.x >= he.z ? x : he.y >= he.z ? y : z;
        /// <summary>
        /// Half extents come back in no fixed axis order; sorting them ascending makes the
        /// comparison order-free.
        /// </summary>
        static Vector3 Sorted(Vector3 v) { var s = new[] { v.x, v.y, v.z }.OrderBy(f => f).ToArray(); return new Vector3(s[0], s[1], s[2]); }

        // The arguments BakeOrchestrator passes.
        static Vector4[] Resolve(out int n, Light sun = null, int cap = 256, BakeDirectLightMode mode = BakeDirectLightMode.AllExceptSunlight,
            List<Light> baked = null, float spa = 2f, int perEm = 4, bool two = true, EmissiveShadowMode sm = EmissiveShadowMode.OneCenterPoint, int emCap = 256)
            => LightResolver.Build(sun, new Vector3(0.3f, -1f, 0.4f), Color.white, mode, Object.FindObjectsByType<Light>(FindObjectsSortMode.None),
                true, baked, RLBAreaLight.GatherSurrogates(), cap, BakeCalibration.AreaLightGain, RLBEmissiveSurface.GatherEmitters(), 1f,
                emCap, spa, perEm, two, sm, out n);

        [Fact]
        public void BuildPacksSunBakedLightSurrogateAndEmitter()
        {
            var sun = TestScene.Sun(new Vector3(50, 30, 0));
            var lamp = L("Lamp", LightType.Point, new Vector3(1, 2, 3));
            lamp.color = Color.red; lamp.intensity = 2f;
            L("Realtime", LightType.Point, Vector3.zero, LightmapBakeType.Realtime);
            L("Mixed", LightType.Spot, Vector3.zero, LightmapBakeType.Mixed);
            new GameObject("Area").AddComponent<RLBAreaLight>();
            Emitter(new Vector3(0, 3, 0), new Vector3(2, 0.1f, 1));
            var baked = new List<Light>();
            var t = Resolve(out int n, sun, baked: baked);

            // There are five entries: the sun, the baked lamp, the area surrogate and one sample
            // per side of the two-sided emitter. The Realtime and Mixed Lights are left out of the
            // table.
            Assert.Equal(5, n);
            Assert.Equal(new[] { 0f, 1f, 3f, 3f, 3f }, Enumerable.Range(0, 5).Select(i => t[i * 4].w));
            Assert.Equal(new[] { lamp }, baked);
            Eq(sun.transform.forward, t[0]);
            // The lamp's position is in xyz, and w holds 10, which is a new Light's default range.
            Eq(new Vector4(1, 2, 3, 10), t[5]);
            // A red colour at intensity 2 gives (2, 0, 0), and w = 1 marks it as directly baked.
            Eq(new Vector4(2, 0, 0, 1), t[6]);
            // emitter: a centre point per side, off the thin axis, 2x radiance
            Eq(new Vector4(0, 3.075f, 0, 10), t[13]);
            Eq(new Vector4(0, 2.925f, 0, 10), t[17]);
            // The radiance carries the same 1.1140846 factor seen in the area-light test, times
            // two.
            Assert.Equal(2f * 1.1140846f, t[14].x, 4);
            Eq(new Vector4(-1, 1, 2, 1), t[15]);
        }

        [Theory]
        [InlineData(BakeDirectLightMode.All, 0.5f, 1f, 1)]
        [InlineData(BakeDirectLightMode.AllExceptSunlight, -1.5f, 1f, 1)]
        [InlineData(BakeDirectLightMode.Off, -1.5f, -2f, 0)]
        public void DirectModeTagsSunAndLightsIndirectOnly(BakeDirectLightMode mode, float sunW, float lampW, int baked)
        {
            // Entry 0 is the sun and entry 1 is the lamp. The w of each entry's second vector
            // tells whether it is baked directly.
            var sun = TestScene.Sun(Vector3.zero);
            sun.bounceIntensity = 0.5f;
            L("Lamp", LightType.Point, Vector3.zero);
            var list = new List<Light>();
            var t = Resolve(out int n, sun, mode: mode, baked: list);
            Assert.Equal(2, n);
            // Indirect-only entries read -(1 + bounce). The sun's bounce of 0.5 gives -1.5, and
            // the lamp's default bounce of 1 gives -2. Direct entries keep their bounce as is, or
            // 1 for the lamp. Only directly baked Lights are added to the baked list.
            Assert.Equal(sunW, t[2].w);
            Assert.Equal(lampW, t[6].w);
            Assert.Equal(baked, list.Count);
        }

        [Fact]
        public void SkipsUnbakeableLightsAndHonoursSpotAndTemperature()
        {
            GraphicsSettings.lightsUseColorTemperature = true;
            L("Off", LightType.Point, Vector3.zero).enabled = false;
            L("Black", LightType.Point, Vector3.zero).intensity = 0f;
            L("Rect", LightType.Rectangle, Vector3.zero);
            L("Disc", LightType.Disc, Vector3.zero);
            var spot = L("Spot", LightType.Spot, Vector3.up);
            spot.spotAngle = 60f; spot.innerSpotAngle = 30f; spot.useColorTemperature = true; spot.colorTemperature = 2000f;
            // The disabled and zero-intensity Lights are skipped. So are raw Rectangle and Disc
            // Lights, which enter the table only through surrogates. That leaves the default sun
            // and the spot.
            var t = Resolve(out int n);

            Assert.Equal(2, n);
            Eq(new Vector3(0.3f, -1f, 0.4f).normalized, t[0]); // no sun: defaults
            // With no sun given, the default sun uses the default direction and white, and it is
            // indirect-only under AllExceptSunlight with a bounce of 1.
            Eq(new Vector4(1, 1, 1, -2), t[2]);
            Assert.Equal(2f, t[4].w);
            // A 60° spot with a 30° inner angle stores the cosines of its half angles, 30° and
            // 15°.
            Eq(new Vector4(Mathf.Cos(30 * Mathf.Deg2Rad), Mathf.Cos(15 * Mathf.Deg2Rad), 0, 0), t[7]);
            Color k = Mathf.CorrelatedColorTemperatureToRGB(2000f);
            // With colour temperature on, the white colour is tinted by the 2000 K conversion.
            Eq(new Vector4(k.r, k.g, k.b, 1), t[6]);
        }

        [Fact]
        public void CapKeepsTheSunAndWarnsAboutDrops()
        {
            for (int i = 0; i < 3; i++) L("P" + i, LightType.Point, Vector3.zero);
            new GameObject("Area").AddComponent<RLBAreaLight>();
            Emitter(Vector3.zero, new Vector3(2, 0.1f, 1));
            // The sun, three points and the surrogate make five Lights; a cap of 3 keeps three
            // entries and warns about the other two. Both emitter samples are dropped as well.
            Resolve(out int n, cap: 3);
            Assert.Equal(3, n);
            Warned("Light cap reached (3): 2 extra");
            Warned("2 emitter sample(s) NOT baked");
            // Turning off emissive shadows adds no emitter samples, so all five Lights fit under
            // the default cap.
            Resolve(out n, sm: EmissiveShadowMode.Off);
            Assert.Equal(5, n);
            // Even a cap of 0 still leaves one entry.
            Resolve(out n, cap: 0, emCap: 1);
            Assert.Equal(1, n);
            // An emitter cap of 1 keeps one of the two side samples after all five Lights, for six
            // entries, and warns about the other.
            Resolve(out n, emCap: 1);
            Assert.Equal(6, n);
            Warned("1 emitter sample(s) NOT baked");
        }

        [Fact]
        public void SurrogatesCaptureAreaLightsAndOrphansWarn()
        {
            var disc = L("Disc", LightType.Disc, Vector3.zero, LightmapBakeType.Realtime);
            disc.areaSize = new Vector2(3, 7); disc.range = 2f; disc.color = Color.green; disc.intensity = 4f;
            var rect = L("Rect", LightType.Rectangle, Vector3.zero, LightmapBakeType.Mixed);
            rect.enabled = false;
            var a = new GameObject("A").AddComponent<RLBAreaLight>(); a.CaptureFrom(disc);
            var b = new GameObject("B").AddComponent<RLBAreaLight>(); b.CaptureFrom(rect);
            new GameObject("Hidden").AddComponent<RLBAreaLight>().gameObject.SetActive(false);

            // The captured disc's size becomes (3, 3) from (3, 7), and its Realtime mode becomes
            // Baked. The rect keeps Mixed and its disabled state.
            Assert.Equal((RLBAreaLight.AreaShape.Disc, new Vector2(3, 3), LightmapBakeType.Baked, true), (a.shape, a.areaSize, a.mode, a.enabled));
            Assert.Equal((RLBAreaLight.AreaShape.Rectangle, LightmapBakeType.Mixed, false), (b.shape, b.mode, b.enabled));
            // The inactive Hidden surrogate is still gathered, giving three.
            Assert.Equal(3, RLBAreaLight.GatherSurrogates().Length);
            Warned("1 live area Light(s)");
            var t = Resolve(out int n);
            // Only the enabled disc surrogate is added to the default sun. The disabled rect and
            // the inactive surrogate add nothing.
            Assert.Equal(2, n);
            // Green × intensity 4 × 1.1140846 × the area gain lands in the green channel.
            Assert.Equal(4f * 1.1140846f * BakeCalibration.AreaLightGain, t[6].y, 3);
            Eq(new Vector4(-1, 1, 2, 2), t[7]); // area clamped to the range
        }

        [Theory]
        [InlineData(EmitterBoundsType.MeshRenderer)]
        [InlineData(EmitterBoundsType.ClosestFit)]
        public void EmitterBoxesFollowEachMeshPose(EmitterBoundsType type)
        {
            var go = new GameObject("Sign");
            // The panel is 4 × 0.2 × 2 and turned 30° about y, so a correct box must follow the
            // rotation rather than an axis-aligned bound.
            var a = TestScene.Box("Panel", new Vector3(1, 2, 3), new Vector3(4, 0.2f, 2), go.transform);
            a.transform.rotation = Quaternion.Euler(0, 30, 0);
            TestScene.Box("Cube", new Vector3(-5, 0, 0), Vector3.one * 2, go.transform);
            var e = go.AddComponent<RLBEmissiveSurface>();
            e.boundsType = type;

            Assert.True(e.RecomputeObb());
            // Each mesh under the emitter gets its own box, in child order.
            Assert.Equal(2, e.obbs.Count);
            var p = e.obbs[0];
            Eq(new Vector3(1, 2, 3), p.center);
            Eq(new Vector3(0.1f, 1, 2), Sorted(p.halfExtents));
            // The panel's longest half extent, 2, must lie along its rotated right axis.
            Assert.Equal(1f, Mathf.Abs(Vector3.Dot(Long(p.halfExtents, p.axisX, p.axisY, p.axisZ), a.transform.right)), 3);
            Eq(new Vector3(-5, 0, 0), e.obbs[1].center);
            Eq(Vector3.one, e.obbs[1].halfExtents);
            Assert.False(e.ObbStale());
            // Moving a child after the boxes are computed makes them stale.
            a.transform.position += Vector3.up;
            Assert.True(e.ObbStale());
        }

        [Fact]
        public void EmittersWithoutUsableBoxesWarn()
        {
            var bare = new GameObject("Bare").AddComponent<RLBEmissiveSurface>();
            // Without a mesh there is nothing to fit, so the call fails and warns.
            Assert.False(bare.RecomputeObb());
            Warned("no emissive meshes found");
            var e = TestScene.Box("Lamp", Vector3.zero, new Vector3(2, 0.1f, 1)).AddComponent<RLBEmissiveSurface>();
            e.boundsType = EmitterBoundsType.ClosestFit;
            Assert.True(e.RecomputeObb());
            // Once the mesh is unreadable and the object moves, ClosestFit can't refit, so the old
            // box is kept with a warning.
            e.GetComponent<MeshFilter>().sharedMesh.UploadMeshData(true);
            e.transform.position = Vector3.up;
            e.RecomputeObb();
            Warned("keeping the last computed box(es)");

            // Bare adds nothing. The stale Lamp box still yields two samples, which with the
            // default sun makes three. Both problems are warned about when resolving.
            Resolve(out int n);
            Assert.Equal(3, n);
            Warned("'Bare': no emitter box(es)");
            Warned("1 RLBEmissiveSurface(s) moved/scaled");
        }

        [Fact]
        public void CapturesEmissionFromTheMaterial()
        {
            var go = TestScene.Box("Glow", Vector3.zero, Vector3.one);
            go.GetComponent<MeshRenderer>().sharedMaterial.SetColor("_EmissionColor", new Color(0.5f, 2f, 1f));
            var e = go.AddComponent<RLBEmissiveSurface>();
            Assert.True(e.TryCaptureEmissionFromMaterial());
            // The largest emission channel, 2, becomes the intensity. The colour is divided by it,
            // (0.25, 1, 0.5), and stored in gamma space.
            Assert.Equal(2f, e.emissionIntensity);
            Eq(new Color(0.25f, 1f, 0.5f).gamma, e.emissionColor);
            // Black decomposes to black with zero intensity rather than dividing by zero.
            RLBEmissiveSurface.DecomposeEmission(Color.black, out Color c, out float i);
            Assert.Equal((Color.black, 0f), (c, i));
            var plain = new GameObject("Plain");
            plain.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Custom/NoEmission"));
            // A material whose shader has no emission gives nothing to capture.
            Assert.False(plain.AddComponent<RLBEmissiveSurface>().TryCaptureEmissionFromMaterial());
        }

        [Fact]
        public void FromPointsFitsATiltedBox()
        {
            var q = Quaternion.Euler(20, 40, 10);
            var pts = new List<Vector3>();
            for (int i = 0; i < 8; i++)
                pts.Add(new Vector3(5, 0, 0) + q * new Vector3(i % 2 == 0 ? 3 : -3, i / 2 % 2 == 0 ? 1 : -1, i < 4 ? 0.5f : -0.5f));
            Assert.True(ObbCompute.FromPoints(pts.ToArray(), pts.Count, out var c, out var ax, out var ay, out var az, out var he));
            Eq(new Vector3(5, 0, 0), c);
            Eq(new Vector3(0.5f, 1, 3), Sorted(he));
            // The longest axis must match the rotated x axis.
            Assert.Equal(1f, Mathf.Abs(Vector3.Dot(Long(he, ax, ay, az), q * Vector3.right)), 3);
        }

        [Fact]
        public void FromPointsHandlesDegenerateClouds()
        {
            Vector3 c, he;
            Assert.True(ObbCompute.FromPoints(new[] { Vector3.one }, 1, out c, out _, out _, out _, out he));
            // A single point gives a box with half extents floored at 1e-4 on every axis.
            Assert.Equal((Vector3.one, Vector3.one * 1e-4f), (c, he));
            var line = new[] { Vector3.zero, new Vector3(float.NaN, 0, 0), new Vector3(1, 1, 0), new Vector3(2, 2, 0) };
            // The NaN point is skipped. The remaining points run from the origin to (2, 2, 0), a
            // length of √8, so the long half extent is √2 and the other two stay at the 1e-4
            // floor.
            Assert.True(ObbCompute.FromPoints(line, 4, out c, out _, out _, out _, out he));
            Eq(new Vector3(1e-4f, 1e-4f, Mathf.Sqrt(2)), Sorted(he));
            // A cloud with no finite points and a null array both fail.
            Assert.False(ObbCompute.FromPoints(new[] { Vector3.positiveInfinity }, 1, out _, out _, out _, out _, out _));
            Assert.False(ObbCompute.FromPoints(null, 4, out _, out _, out _, out _, out _));
        }

        [Theory]
        [InlineData(2f, 4, false, 4)]
        [InlineData(1f, 3, false, 3)]  // 8 strips wanted, capped per emitter
        [InlineData(100f, 4, true, 1)]
        public void AdaptiveStripSplitsTheLongAxis(float spa, int perEm, bool two, int strips)
        {
            // The emitter's long axis is 8 units along x.
            Emitter(Vector3.zero, new Vector3(8, 0.1f, 1));
            // With a spacing of 2, the 8-unit axis wants 4 strips. A spacing of 1 wants 8, which
            // perEm caps at 3. A spacing of 100 still gives one strip.
            var t = Resolve(out int n, spa: spa, perEm: perEm, two: two, sm: EmissiveShadowMode.AdaptiveStrip);
            int sides = two ? 2 : 1;
            Assert.Equal(1 + strips * sides, n);
            for (int k = 0; k < strips; k++)
            {
                // Strip k's first side sample is entry 1 + k × sides, right after the sun.
                int s = (1 + k * sides) * 4;
                // Strips are centred evenly along the axis: with 4 strips the x values are -3, -1,
                // 1 and 3. Each strip's length is 8 / strips.
                Assert.Equal(((k + 0.5f) / strips - 0.5f) * 8f, t[s + 1].x, 3);
                Assert.Equal(8f / strips, t[s + 3].z, 3);
            }
        }
    }
}
