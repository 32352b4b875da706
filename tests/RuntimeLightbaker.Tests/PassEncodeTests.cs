/*
 * Tests the step after accumulation. LightmapEncoder turns an atlas accumulator into lightmap
 * textures on the CPU or GPU path. LightmapInjector places them in LightmapSettings and sets each
 * renderer's index and scale-offset. Two gates check that a mesh has authored UV2 or a UV0 layout
 * usable as a lightmap. The last theory writes an encoding config file to a temporary Resources
 * root and checks the scheme and scale the encoder picks from it and from the active pipeline.
 */
using System.IO;
using System.Linq;
using RuntimeLightbaker.Bake;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;
using S = RuntimeLightbaker.Bake.LightmapEncodingProbe.Scheme;
using M = RuntimeLightbaker.Bake.LightmapEncodingMode;

namespace RuntimeLightbaker.Tests
{
    public class PassEncodeTests : SceneTest
    {
        /// <summary>
        /// A render pipeline asset that is not HDRP, set as default pipeline to mark a
        /// scriptable-pipeline project in the encoding theory.
        /// </summary>
        public class PassUrpAsset : RenderPipelineAsset { }

        static void Near(Color w, Color g, float e = 2e-3f) =>
            Assert.True(new[] { w.r - g.r, w.g - g.g, w.b - g.b, w.a - g.a }.All(v => Mathf.Abs(v) <= e), w + " != " + g);

        static Renderer R(string n, Mesh m = null) => TestScene.Box(n, Vector3.zero, Vector3.one, null, m).GetComponent<Renderer>();

        /// <summary>
        /// Clears colour only, not depth; active goes back to null so later GL calls and reads do
        /// not target rt.
        /// </summary>
        static void Fill(RenderTexture rt, Color c) { RenderTexture.active = rt; GL.Clear(false, true, c); RenderTexture.active = null; }

        [Fact]
        public void BakedAtlasIsEncodedAndLinkedToRenderers()
        {
            var a = R("A"); var b = R("B");
            var atlas = new BakeAtlas(16);
            var src = new Texture2D(16, 16, TextureFormat.RGBAFloat, false, true);
            var px = Enumerable.Repeat(new Color(0.2f, 0.2f, 0.2f, 1f), 256).ToArray();
            // SetPixels fills rows from the bottom, so index 5 * 16 + 3 is the texel at x 3, y 5
            // read back below.
            px[5 * 16 + 3] = new Color(2f, 0.5f, -1f, 1f);
            src.SetPixels(px); src.Apply();
            Graphics.Blit(src, atlas.AccumRead);
            Shader.SetGlobalFloat("_RLB_Contrast", 2f);
            var enc = new LightmapEncoder(false) { DirMode = DirectionalLightMode.SunDir };
            Assert.True(enc.Encode(atlas, 0.5f, out var color, out var dir));
            // Traced: (2, 0.5, -1) times scale 0.5 is (1, 0.25, -0.5); raised to contrast 2 this
            // gives (1, 0.0625), the negative lands at 0 and alpha is 1; the 0.2 background gives
            // 0.1 squared, 0.01.
            Near(new Color(1f, 0.0625f, 0f, 1f), color.GetPixel(3, 5));
            Near(new Color(0.01f, 0.01f, 0.01f, 1f), color.GetPixel(0, 0));
            var so = new[] { new Vector4(0.5f, 0.5f, 0f, 0f), new Vector4(0.25f, 0.25f, 0.5f, 0f) };
            // The returned 0 is the lightmap slot; so holds one scale-offset per renderer in the
            // same order.
            Assert.Equal(0, LightmapInjector.InjectAndLink(color, dir, new Renderer[] { a, b }, so));
            var lm = LightmapSettings.lightmaps[0];
            Assert.True(lm.lightmapColor == color && lm.lightmapDir == dir);
            Assert.Equal((0, 0), (a.lightmapIndex, b.lightmapIndex));
        }

        [Fact]
        public void DecodeStoredInvertsEncodeLinear()
        {
            var enc = LightmapEncoder.EncodeLinear(new Color(0.3f, 1.7f, 5f, 0.2f), 2f, 1.5f, 0.5f);
            // Scale 2 takes 0.3 to 0.6, contrast 1.5 raises it to 0.6^1.5 and the last factor 0.5
            // multiplies it; alpha comes out 1 though 0.2 went in.
            Assert.Equal((Mathf.Pow(0.6f, 1.5f) * 0.5f, 1f), (enc.r, enc.a));
            // DecodeStored with the same three factors recovers even the 5 channel within 1e-3, so
            // encoded values are not capped at 1.
            Near(new Color(0.3f, 1.7f, 5f, 1f), LightmapEncoder.DecodeStored(enc, 2f, 1.5f, 0.5f), 1e-3f);
            Near(new Color(0f, 0f, 0f, 1f), LightmapEncoder.EncodeLinear(new Color(-1f, -2f, 0f), 2f, 1.5f, 0.5f));
        }

        [Fact]
        public void EncodeIntoAndConstantOnTheCpuPath()
        {
            var atlas = new BakeAtlas(16);
            Fill(atlas.AccumRead, new Color(0.25f, 0.5f, 1f, 3f));
            var enc = new LightmapEncoder(false);
            var lm = new Texture2D(16, 16, TextureFormat.RGBAHalf, false, true);
            Assert.True(enc.EncodeInto(atlas, lm, 2f, false));
            // 0.25, 0.5, 1 times scale 2; the accumulator's alpha of 3 does not reach the
            // lightmap, which gets alpha 1.
            Near(new Color(0.5f, 1f, 2f, 1f), lm.GetPixel(9, 4));
            Assert.True(enc.EncodeInto(atlas, lm, -1f, false));
            Near(new Color(0f, 0f, 0f, 1f), lm.GetPixel(9, 4));
            // An 8x8 target against the 16x16 atlas is rejected with a logged reason, and so is a
            // null atlas below.
            Assert.False(enc.EncodeInto(atlas, new Texture2D(8, 8), 1f, false));
            Assert.Equal(1, Logged("EncodeInto: lightmap texture size mismatch"));
            Assert.False(enc.Encode(null, 1f, out _, out _));
            Assert.Equal(1, Logged("LightmapEncoder.Encode: no accumulator"));
            Assert.True(enc.EncodeConstant(4, new Color(3f, 2f, 1f, 0f), out var c, out _));
            Near(new Color(3f, 2f, 1f, 1f), c.GetPixel(3, 3));
            // EncodeConstant fills a size-by-size texture with the colour at alpha 1; size 0
            // returns false.
            Assert.False(enc.EncodeConstant(0, Color.white, out _, out _));
        }

        [Fact]
        public void AGpuCopyThatLeavesTheLightmapBlackFallsBackToTheCpuReadback()
        {
            var atlas = new BakeAtlas(16);
            Fill(atlas.AccumRead, new Color(0.25f, 0.5f, 1f, 3f));
            // no resolve shader runs in the stand-in: the GPU copy lands a black lightmap
            var enc = new LightmapEncoder(true);
            // Encode still returns the scale-2 values, taken from the CPU readback of the
            // accumulator.
            Assert.True(enc.Encode(atlas, 2f, out var color, out _));
            Near(new Color(0.5f, 1f, 2f, 1f), color.GetPixel(9, 4));
            Assert.True(enc.EncodeInto(atlas, color, 1f, false));
            Near(new Color(0.25f, 0.5f, 1f, 1f), color.GetPixel(9, 4));
            // Both GPU attempts fail, but the warning is logged once.
            Assert.Equal(1, Logged("GPU lightmap copy failed"));
        }

        [Fact]
        public void AttachingSharedAccumulatorsReleasesTheAtlasOwnPairs()
        {
            var atlas = new BakeAtlas(16, 0, true);
            var own = new[] { atlas.AccumRead, atlas.AccumWrite, atlas.DirAccumRead, atlas.DirAccumWrite };
            var shared = Enumerable.Range(0, 4).Select(_ => new RenderTexture(16, 16, 0, RenderTextureFormat.ARGBHalf)).ToArray();
            atlas.AttachSharedAccum(shared[0], shared[1]);
            atlas.AttachSharedDirAccum(shared[2], shared[3]);
            // Attaching shared pairs destroys the atlas's own four textures, which then compare
            // equal to null under Unity's object rules.
            Assert.All(own, rt => Assert.True(rt == null));
            Assert.True(atlas.AccumResult == shared[0] && atlas.DirAccumResult == shared[2]);
            atlas.Dispose();
            // Dispose leaves the attached textures alive: whoever supplied them keeps ownership.
            Assert.All(shared, rt => Assert.True(rt != null));
        }

        [Theory]
        [InlineData(DirectionalLightMode.Off, false, false)]
        [InlineData(DirectionalLightMode.SunDir, false, true)]
        [InlineData(DirectionalLightMode.DominantLightDirection, false, false)]
        [InlineData(DirectionalLightMode.DominantLightDirection, true, true)]
        public void DirCompanionFollowsTheMode(DirectionalLightMode mode, bool dirAccum, bool resolved)
        {
            var atlas = new BakeAtlas(16, 0, dirAccum);
            var enc = new LightmapEncoder(false) { DirMode = mode };
            Assert.True(enc.Encode(atlas, 1f, out _, out var dir));
            // Only Off yields no direction texture; the other modes give mid-grey 0.5 in every
            // channel after Encode.
            Assert.Equal(mode == DirectionalLightMode.Off, dir == null);
            if (dir != null) Near(new Color(0.5f, 0.5f, 0.5f, 0.5f), dir.GetPixel(7, 7), 0.01f);
            // ResolveDirInto succeeds for SunDir, and for DominantLightDirection only when the
            // atlas was built with directional accumulators.
            Assert.Equal(resolved, enc.ResolveDirInto(atlas, dir ?? new Texture2D(16, 16), Vector3.down, false));
        }

        [Fact]
        public void InjectorReusesFreedSlotsAndMatchesLightmapsMode()
        {
            var r1 = R("A"); var r2 = R("B"); r2.gameObject.isStatic = true;
            var c1 = new Texture2D(4, 4); var so = new Vector4(0.5f, 0.5f, 0.25f, 0f);
            // r1 takes so[0], the null entry is skipped, and static r2 keeps the identity
            // scale-offset (1, 1, 0, 0).
            Assert.Equal(0, LightmapInjector.InjectAndLink(c1, new Texture2D(4, 4), new Renderer[] { r1, null, r2 }, new[] { so }));
            Assert.True(so == r1.lightmapScaleOffset && new Vector4(1, 1, 0, 0) == r2.lightmapScaleOffset);
            // Without a direction texture the new lightmap gets slot 1 and the mode becomes
            // NonDirectional; the one scale-offset, so * 2, goes to r2.
            Assert.Equal(1, LightmapInjector.InjectNewLightmap(new Texture2D(4, 4), null, so * 2, new Renderer[] { r1, r2 }));
            Assert.Equal((1, 1, LightmapsMode.NonDirectional), (r1.lightmapIndex, r2.lightmapIndex, LightmapSettings.lightmapsMode));
            Assert.True(so * 2 == r2.lightmapScaleOffset);
            // Destroying c1 frees slot 0; the next lightmap, which has a direction texture, reuses
            // it, so the array stays at 2 and the mode becomes CombinedDirectional.
            Object.DestroyImmediate(c1);
            var c3 = new Texture2D(4, 4);
            Assert.Equal(0, LightmapInjector.InjectNewLightmap(c3, new Texture2D(4, 4), so, null));
            Assert.Equal((2, LightmapsMode.CombinedDirectional), (LightmapSettings.lightmaps.Length, LightmapSettings.lightmapsMode));
            Assert.Same(c3, LightmapSettings.lightmaps[0].lightmapColor);
            Assert.Equal(-1, LightmapInjector.InjectAndLink(null, null, new Renderer[] { r1 }, null));
            Assert.Equal((1, 1, 1), (r1.lightmapIndex, Logged("'B' is marked Static"), Logged("InjectAndLink: color texture is null")));
        }

        [Fact]
        public void AuthoredUV2IsRequired()
        {
            // Each case pairs a renderer with the reason it must fail with, or null for the box's
            // default mesh, which carries UV2.
            foreach (var (r, want) in new (Renderer, string)[] { (null, "renderer is null"),
                (new GameObject("R").AddComponent<MeshRenderer>(), "no MeshFilter / sharedMesh"),
                (R("Bare", TestScene.CubeMesh(false)), "mesh 'Cube' has no UV2 (TexCoord1); v1 requires authored UV2"), (R("Lm"), null) })
            {
                Assert.Equal(want == null, LightmapInjector.HasAuthoredUV2(r, out var why));
                Assert.Equal(want, why);
            }
        }

        [Theory]
        [InlineData("ok", null)]
        [InlineData("nouv", "mesh has no UV0 channel")]
        [InlineData("notris", "mesh has no triangles")]
        [InlineData("tiled", "UV0 leaves [0,1]")]
        [InlineData("collapsed", "UV0 is collapsed")]
        [InlineData("mirrored", "UV0 is mirrored (1 vs 1 triangle windings)")]
        [InlineData("overlap", "UV0 islands overlap (covered area 2.00")]
        public void UV0GateVerdicts(string kind, string reason)
        {
            // q spans the unit square and quad splits it into two triangles, the passing layout;
            // each kind changes uv or tris once.
            var q = new[] { new Vector2(0, 0), new Vector2(1, 0), new Vector2(1, 1), new Vector2(0, 1) };
            var quad = new[] { (0, 1, 2, 0), (0, 2, 3, 0) };
            var uv = kind == "nouv" ? null : kind == "tiled" ? q.Select(v => v * 2).ToArray() : kind == "collapsed" ? new Vector2[4] : q;
            // mirrored reverses the second triangle's winding, giving one triangle of each sign;
            // overlap lists both triangles twice, so covered area is 2.00.
            var tris = kind == "notris" ? new (int, int, int, int)[0] : kind == "mirrored" ? new[] { (0, 1, 2, 0), (0, 3, 2, 0) }
                : kind == "overlap" ? quad.Concat(quad).ToArray() : quad;
            Assert.Equal(reason == null, LightmapUVGate.IsUV0UsableAsLightmap(uv, tris, out var why));
            if (reason == null) Assert.Null(why); else Assert.StartsWith(reason, why);
        }

        /// <summary>
        /// The last two columns are the probe's DecodeMultiplier and the encoder's DecodeRcp, and
        /// the constant encode below writes red equal to DecodeRcp; the fourth row shows comment
        /// lines and spaces around keys and values are accepted.
        /// </summary>
        [Theory]
        [InlineData(null, false, M.AutoDetect, S.FullHDR, 1f, 1f)]
        [InlineData("quality=Normal\ncolorspace=Linear", false, M.AutoDetect, S.RGBM, 1f, 34.49324f)]
        [InlineData("quality=Low\ncolorspace=Linear", true, M.AutoDetect, S.RGBM, 34.49324f, 1f)]
        [InlineData("# stamped\n quality = High \ncolorspace=Linear", true, M.AutoDetect, S.FullHDR, 1f, 34.49324f)]
        [InlineData("quality=High\ncolorspace=Gamma", true, M.RGBM, S.RGBM, 5f, 1f)]
        [InlineData("quality=Normal\ncolorspace=gamma", false, M.FullHDR, S.FullHDR, 1f, 5f)]
        public void EncoderMatchesTheStampedEncoding(string cfg, bool srp, M mode, S scheme, float decode, float scale)
        {
            string root = Host.ResourcesRoot, dir = Directory.CreateTempSubdirectory().FullName;
            try
            {
                Host.ResourcesRoot = dir;
                if (cfg != null) File.WriteAllText(Path.Combine(dir, "RLB_LightmapEncoding.txt"), cfg);
                if (srp) GraphicsSettings.defaultRenderPipeline = ScriptableObject.CreateInstance<PassUrpAsset>();
                // The fourth argument forces a scheme, so rows with RGBM or FullHDR win over what
                // the config or pipeline would pick.
                var enc = new LightmapEncoder(false, false, true, mode);
                Assert.Equal((scheme, decode, scale), (LightmapEncodingProbe.ActiveScheme, LightmapEncodingProbe.DecodeMultiplier, enc.DecodeRcp));
                Assert.Equal(cfg == null ? 1 : 0, Logged("Lightmap-encoding config NOT FOUND"));
                Assert.True(enc.EncodeConstant(2, new Color(1f, 0.5f, 0f), out var c, out _));
                Near(new Color(scale, scale * 0.5f, 0f, 1f), c.GetPixel(1, 1), 0.02f);
            }
            finally
            {
                Host.ResourcesRoot = root;
                // Mode is static and the constructor's mode argument sets it, so it is reset here
                // or a forced scheme would carry into later tests.
                LightmapEncodingProbe.Mode = M.AutoDetect;
                Directory.Delete(dir, true);
            }
        }
    }
}
