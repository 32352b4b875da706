using System;
using UnityEngine;
using UnityEngine.Rendering;

namespace RuntimeLightbaker.Bake
{
    /// <summary>
    /// Runtime readout of the project's lightmap encoding. Reads the encoding quality and color space
    /// stamped into a Resources text asset before Play/Build. It derives the decode multiplier for the
    /// resulting scheme: ×2 gamma / ×4.5948 linear for double-LDR, ×5 gamma / ×34.49324 linear for RGBM,
    /// and ×1 for full HDR. It publishes <see cref="EncodeScale"/>, which normalizes the encode path to
    /// the RGBM reference decode.
    ///
    /// Modes:
    ///  - <see cref="LightmapEncodingMode.AutoDetect"/> (default): Normal quality → RGBM; High → FullHDR
    ///    where the platform supports it, otherwise RGBM; Low → double-LDR on mobile platforms, RGBM
    ///    elsewhere. On the built-in render pipeline the decode multiplier stays ×1.
    ///  - <see cref="LightmapEncodingMode.RGBM"/>: forces the RGBM decode for the active color space.
    ///  - <see cref="LightmapEncodingMode.FullHDR"/>: forces a ×1 decode.
    /// Without the config asset no normalization is applied (scale ×1).
    /// </summary>
    public static class LightmapEncodingProbe
    {
        public enum Scheme { FullHDR, RGBM, DoubleLDR }

        // Decode factors of the double-LDR scheme.
        const float DLDR_GAMMA = 2.0f;
        const float DLDR_LINEAR = 4.5948f;
        // Decode factors of the RGBM scheme.
        const float RGBM_GAMMA = 5.0f;
        const float RGBM_LINEAR = 34.49324f;

        /// <summary>
        /// Encoding-authority mode. Default <see cref="LightmapEncodingMode.AutoDetect"/> derives the
        /// scheme from the stamped quality; <see cref="LightmapEncodingMode.RGBM"/> and
        /// <see cref="LightmapEncodingMode.FullHDR"/> force that scheme. Set it before the first read.
        /// </summary>
        public static LightmapEncodingMode Mode = LightmapEncodingMode.AutoDetect;

        static bool _detected;
        static Scheme _scheme = Scheme.FullHDR;
        static float _decodeMult = 1.0f;
        static float _encodeScale = 1.0f;

        /// <summary>The lightmap encoding scheme detected for this project.</summary>
        public static Scheme ActiveScheme { get { if (!_detected) Detect(); return _scheme; } }

        /// <summary>Runtime decode multiplier for the active scheme and color space (×1 / ×2.0 /
        /// ×4.5948 / ×5 / ×34.49324).</summary>
        public static float DecodeMultiplier { get { if (!_detected) Detect(); return _decodeMult; } }

        /// <summary>Correction <c>rgbmReferenceDecode / activeDecode</c>. RGBM
        /// 34.49/34.49 = 1.0; double-LDR gamma 5/2.0 = 2.5.</summary>
        public static float EncodeScale { get { if (!_detected) Detect(); return _encodeScale; } }

        /// <summary>
        /// Reads the stamped encoding config and derives scheme, decode multiplier and encode scale.
        /// Runs once unless <paramref name="force"/> is set.
        /// </summary>
        public static void Detect(bool force = false)
        {
            if (_detected && !force) return;
            _detected = true;
            _scheme = Scheme.FullHDR;
            _decodeMult = 1.0f;
            _encodeScale = 1.0f;

            // Stamped project config: a simple key=value text asset holding the encoding quality and
            // color space, written by LightmapEncodingStamper.
            string quality = "Low", colorSpace = "Linear";
            var cfg = Resources.Load<TextAsset>("RLB_LightmapEncoding");
            if (cfg == null)
            {
                // No config: leave the encoding unnormalized (×1) rather than guess.
                Debug.LogWarning("[RuntimeLightbaker] Lightmap-encoding config NOT FOUND (Resources/RLB_LightmapEncoding"
                    + ") — no encoding normalization (scale ×1). It's stamped before Play/Build by "
                    + "LightmapEncodingStamper; on a fresh project, enter Play once (or run a build) to generate it. [RLBENC]");
                return;
            }
            else
            {
                foreach (var line in cfg.text.Split('\n'))
                {
                    var t = line.Trim();
                    if (t.Length == 0 || t[0] == '#') continue;
                    int eq = t.IndexOf('=');
                    if (eq <= 0) continue;
                    string k = t.Substring(0, eq).Trim(), v = t.Substring(eq + 1).Trim();
                    if (k == "quality") quality = v;
                    else if (k == "colorspace") colorSpace = v;
                }
            }
            bool gamma = colorSpace.Equals("Gamma", StringComparison.OrdinalIgnoreCase);
            bool srp = IsScriptableRenderPipeline();

            switch (Mode)
            {
                case LightmapEncodingMode.RGBM:
                    // Forced override: RGBM decode for the active color space.
                    _scheme = Scheme.RGBM;
                    _decodeMult = gamma ? RGBM_GAMMA : RGBM_LINEAR;
                    break;
                case LightmapEncodingMode.FullHDR:
                    // Forced override: full HDR, no decode scaling.
                    _scheme = Scheme.FullHDR;
                    _decodeMult = 1.0f;
                    break;
                default:
                    // AutoDetect: the stamped quality picks the scheme.
                    _scheme = SchemeForQuality(quality);
                    // The built-in pipeline gets no decode multiplier.
                    _decodeMult = srp ? DecodeMultFor(_scheme, gamma) : 1.0f;
                    break;
            }
            // Normalize against the RGBM reference decode.
            float desktopMult = DecodeMultFor(Scheme.RGBM, gamma);
            _encodeScale = desktopMult / _decodeMult;

            RlbLog.Trace($"[RuntimeLightbaker] LIGHTMAP ENCODING (stamped): quality={quality} colorspace={colorSpace} backend={(srp ? "SRP(URP/HDRP)" : "Built-in")} mode={Mode} → "
                + $"scheme={_scheme} (runtime decode ×{_decodeMult:F3}); desktop/RGBM reference ×{desktopMult:F3} → encodeScale=×{_encodeScale:F3}. [RLBENC]");
        }

        static float DecodeMultFor(Scheme s, bool gamma)
        {
            switch (s)
            {
                case Scheme.DoubleLDR: return gamma ? DLDR_GAMMA : DLDR_LINEAR;
                case Scheme.RGBM: return gamma ? RGBM_GAMMA : RGBM_LINEAR;
                default: return 1.0f;
            }
        }

        static Scheme SchemeForQuality(string quality)
        {
            if (quality.Equals("Normal", StringComparison.OrdinalIgnoreCase)) return Scheme.RGBM;
            if (quality.Equals("High", StringComparison.OrdinalIgnoreCase)) return SupportsHdrLightmaps() ? Scheme.FullHDR : Scheme.RGBM; // unsupported High must not fall through to Low's DLDR
            return UnityEngine.Application.isMobilePlatform ? Scheme.DoubleLDR : Scheme.RGBM;
        }

        // On WebGL, full HDR lightmaps need BC6H support.
        static bool SupportsHdrLightmaps()
        {
            return UnityEngine.Application.platform != RuntimePlatform.WebGLPlayer || SystemInfo.SupportsTextureFormat(TextureFormat.BC6H);
        }

        static bool IsScriptableRenderPipeline() => GraphicsSettings.currentRenderPipeline != null;
    }
}
