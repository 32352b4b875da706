using System.Collections.Generic;
using UnityEngine;
using TexFormat = UnityEngine.TextureFormat;

namespace RuntimeLightbaker.Gpu
{
    /// <summary>
    /// Pre-filtered material albedo: each distinct source albedo texture is
    /// area-averaged down to a small tile and stored as one slice of a
    /// Texture2DArray, so kernels sample an already-downsampled albedo instead
    /// of point-sampling the full-resolution texture.
    /// </summary>
    public sealed class RoughAlbedoArray : System.IDisposable
    {
        public Texture2DArray array;
        public int tileSize;
        readonly Dictionary<Texture, int> _slotOf = new Dictionary<Texture, int>();

        public int DistinctCount => _slotOf.Count;

        public int SliceOf(Texture t)
        {
            if (t != null && _slotOf.TryGetValue(t, out int s)) return s;
            return -1;
        }

        /// <summary>
        /// Build the array. <paramref name="distinctTextures"/> order defines
        /// slices; <see cref="SliceOf"/> maps a texture back to its slice.
        /// </summary>
        public static RoughAlbedoArray Build(IReadOnlyList<Texture> distinctTextures, int tileSize = 64)
        {
            // Rounds to a power of two, then clamps to 16–256. For example, 100 becomes 128, 300
            // becomes 256 and 10 becomes 16.
            tileSize = Mathf.Clamp(Mathf.ClosestPowerOfTwo(tileSize), 16, 256);
            // A texture array needs at least one slice. An empty list gives one blank slice that
            // SliceOf never returns.
            int n = Mathf.Max(1, distinctTextures?.Count ?? 0);
            // sRGB, matching the sRGB temporaries it is filled from, so colour is not converted
            // twice.
            var arr = new Texture2DArray(tileSize, tileSize, n, TexFormat.RGBA32,
                                         mipChain: false, linear: false)
            {
                filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp,
                name = "RLB_RoughAlbedo"
            };
            // The array is destroyed if anything below throws.
            var built = new RoughAlbedoArray { array = arr, tileSize = tileSize };
            // Any exception, including one from a null entry, destroys the array and is rethrown.
            try
            {
            if (distinctTextures == null || distinctTextures.Count == 0)
            {
                arr.Apply(false, true);
                return built;
            }

            var read = new Texture2D(tileSize, tileSize, TexFormat.RGBA32, mipChain: false, linear: false);
            // ReadPixels reads from RenderTexture.active. The caller's target is restored in the
            // finally block.
            var prevRT = RenderTexture.active;
            try
            {
                for (int i = 0; i < distinctTextures.Count; i++)
                {
                    var src = distinctTextures[i];
                    // Area-averaged collapse by repeated halving blits
                    // (never point-sample a giant texture).
                    var rt = DownsampleAveraged(src, tileSize);
                    try
                    {
                        RenderTexture.active = rt;
                        read.ReadPixels(new Rect(0, 0, tileSize, tileSize), 0, 0, false);
                        read.Apply(false);
                        // The raw Color32 data matches RGBA32 byte for byte.
                        arr.SetPixelData(read.GetRawTextureData<Color32>(), 0, i, 0);
                        // A texture listed twice maps to its last slice.
                        built._slotOf[src] = i;
                    }
                    finally
                    {
                        RenderTexture.ReleaseTemporary(rt);
                    }
                }
            }
            finally
            {
                RenderTexture.active = prevRT;
                Object.Destroy(read);
            }

            arr.Apply(false, true);
            RlbLog.Trace($"[RuntimeLightbaker] Rough albedo array: {distinctTextures.Count} textures @ {tileSize}px " +
                      $"{arr.graphicsFormat}.");
            return built;
            }
            catch
            {
                if (arr != null) Object.Destroy(arr);
                throw;
            }
        }

        /// <summary>
        /// Returns a temporary RenderTexture of tileSize×tileSize that the caller must release.
        /// Sources smaller than the tile are upscaled by the first blit.
        /// </summary>
        static RenderTexture DownsampleAveraged(Texture src, int tileSize)
        {
            // Source RT sized to the texture (at least tileSize).
            int w = Mathf.Max(tileSize, src.width);
            int h = Mathf.Max(tileSize, src.height);
            var rt = RenderTexture.GetTemporary(w, h, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
            Graphics.Blit(src, rt);
            // Halving chain down toward tileSize; each filtered Blit
            // averages neighbouring texels.
            while (w > tileSize || h > tileSize)
            {
                // Never drops below tileSize. For example, 2048×512 with a tile of 64 goes
                // 1024×256, 512×128, 256×64, 128×64, 64×64.
                int nw = Mathf.Max(tileSize, w / 2), nh = Mathf.Max(tileSize, h / 2);
                var next = RenderTexture.GetTemporary(nw, nh, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
                Graphics.Blit(rt, next);
                // Each intermediate is released as soon as it has been blitted, so only one
                // temporary is held at a time.
                RenderTexture.ReleaseTemporary(rt);
                rt = next;
                w = nw; h = nh;
            }
            if (w != tileSize || h != tileSize)
            {
                var next = RenderTexture.GetTemporary(tileSize, tileSize, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
                Graphics.Blit(rt, next);
                RenderTexture.ReleaseTemporary(rt);
                rt = next;
            }
            return rt;
        }

        public void Dispose()
        {
            if (array != null) { Object.Destroy(array); array = null; }
        }
    }
}
