/*
 * Packs a flat Vector4 buffer into a Texture2DArray so shaders can fetch element i by linear index
 * on devices that cap texture size. Build picks a row width, fills rows and then slices, and
 * uploads each slice. The returned instance records packWidth, rowsPerShard and texelCount, which
 * are the values needed to turn a linear index back into a texel. ResidentBytes reports the padded
 * GPU footprint, and Dispose destroys the texture.
 */
using System;
using UnityEngine;

namespace RuntimeLightbaker.Gpu
{
    /// <summary>
    /// WebGL/GLES-safe device packing for one logical float buffer.
    ///
    /// The 1D element layout stays intact (kernels read with a linear index)
    /// and capacity moves to outer slices:
    ///   slice = i / (packWidth * rowsPerShard)
    ///   y     = (i % (packWidth * rowsPerShard)) / packWidth
    ///   x     = i % packWidth
    /// </summary>
    public sealed class DataTextureArray : IDisposable
    {
        public Texture2DArray texture;
        public int texelCount;       // logical elements
        public int packWidth;        // texels per row (x)
        public int rowsPerShard;     // rows per slice (y)
        public int sliceCount;
        public TextureFormat format;

        /// <summary>Changeable without editing kernels.</summary>
        public const int DefaultPackWidth = 2048;

        /// <summary>GPU data bytes for this logical buffer (packWidth × rowsPerShard × sliceCount texels).</summary>
        public long ResidentBytes
        {
            get
            {
                int bpe = BytesPerTexel(format);
                // Counts padded texels rather than texelCount: 5000 RGBAFloat texels occupy
                // 2048×3×1×16 = 98,304 bytes.
                return (long)packWidth * rowsPerShard * sliceCount * bpe;
            }
        }

        public static DataTextureArray Build(string name, Vector4[] texels, TextureFormat format, int packWidth = DefaultPackWidth)
        {
            int count = texels != null ? texels.Length : 0;
            int maxDim = Mathf.Min(SystemInfo.maxTextureSize, 4096);
            packWidth = Mathf.Clamp(packWidth, 1, maxDim);
            // Rows are rounded up, with at least one so that a null or empty input still yields a
            // valid one-row texture. For example, 5000 texels at width 2048 need 3 rows.
            int rows = Mathf.Max(1, (count + packWidth - 1) / packWidth);
            // Slice height is the row count, capped at the device dimension. With 3 rows, one
            // 2048×3 slice suffices. 10,000,000 texels need 4883 rows, so each slice is 4096 rows
            // high.
            int sliceCapByDim = Mathf.Min(rows, maxDim);
            // Ceiling division of rows by slice height: 4883 rows at 4096 per slice gives 2
            // slices.
            int totalSlices = Mathf.Max(1, (rows + sliceCapByDim - 1) / sliceCapByDim);

            // Both checks only log; the texture is still created and filled.
            if (totalSlices > SystemInfo.maxTextureArraySlices)
            {
                Debug.LogError(
                    $"[RuntimeLightbaker] Data array '{name}': sliceCount {totalSlices} EXCEEDS device "
                    + $"maxTextureArraySlices {SystemInfo.maxTextureArraySlices} — geometry/BVH will be "
                    + "TRUNCATED on this device (WebGL/GLES layer cap) → high-index reads return garbage → shadow leaks.");
            }
            if (!SystemInfo.SupportsTextureFormat(format))
            {
                Debug.LogError(
                    $"[RuntimeLightbaker] TextureFormat {format} not supported for data array '{name}' "
                    + "on this device — geometry/BVH sampling will fail.");
            }

            // Linear so float data skips sRGB conversion; no mip chain because kernels read exact
            // texels.
            var array = new Texture2DArray(packWidth, sliceCapByDim, totalSlices, format, mipChain: false, linear: true)
            {
                name = name
            };
            // Point filtering with clamping makes each fetch return exactly one stored element.
            array.filterMode = FilterMode.Point;
            array.wrapMode = TextureWrapMode.Clamp;

            int perSlice = packWidth * sliceCapByDim;
            if (format == TextureFormat.RGBAFloat)
            {
                // One reusable chunk; each slice copies only its own texels.
                var chunk = new Vector4[perSlice];
                for (int s = 0; s < totalSlices; s++)
                {
                    int start = s * perSlice;
                    // Number of texels belonging to this slice, or 0 past the data. In the
                    // 10,000,000 example, slice 1 starts at 8,388,608 and copies 1,611,392.
                    int n = Mathf.Clamp(count - start, 0, perSlice);
                    if (n > 0)
                        Array.Copy(texels, start, chunk, 0, n);
                    array.SetPixelData(chunk, 0, s);
                }
            }
            else
            {
                // Other formats go through Color so that SetPixels converts the values to the
                // target format.
                var chunk = new Color[perSlice];
                for (int s = 0; s < totalSlices; s++)
                {
                    int start = s * perSlice;
                    int n = Mathf.Clamp(count - start, 0, perSlice);
                    for (int i = 0; i < n; i++)
                    {
                        var v = texels[start + i];
                        chunk[i] = new Color(v.x, v.y, v.z, v.w);
                    }
                    array.SetPixels(chunk, s, 0);
                }
            }
            // Drops the CPU-side copy, so the texture cannot be rewritten after Build.
            array.Apply(updateMipmaps: false, makeNoLongerReadable: true);

            long bpe = BytesPerTexel(format);
            long totalBytes = (long)perSlice * totalSlices * bpe;
            RlbLog.Trace($"[RuntimeLightbaker] Data array '{name}': {count:N0} texels → {packWidth}×{sliceCapByDim}×{totalSlices} " +
                      $"{array.graphicsFormat} (slices {totalSlices}/{SystemInfo.maxTextureArraySlices}, ~{totalBytes / (1024 * 1024)} MB).");

            return new DataTextureArray
            {
                texture = array,
                texelCount = count,
                packWidth = packWidth,
                rowsPerShard = sliceCapByDim,
                sliceCount = totalSlices,
                format = format
            };
        }

        /// <summary>
        /// Bytes per texel for the listed formats; any other format is counted as 4.
        /// </summary>
        static int BytesPerTexel(TextureFormat f)
        {
            switch (f)
            {
                case TextureFormat.RGBAFloat: return 16;
                case TextureFormat.RGBAHalf: return 8;
                case TextureFormat.RGBA32: return 4;
                case TextureFormat.ARGB32: return 4;
                default: return 4;
            }
        }

        public void Dispose()
        {
            if (texture != null)
            {
                // Nulling the field makes a second Dispose call do nothing.
                UnityEngine.Object.Destroy(texture);
                texture = null;
            }
        }
    }
}
