/*
 * Packs the direct-light sources for the bake into a flat Vector4 list, four entries per slot.
 * Build writes the sun (or the given default direction and color) into slot 0, then adds the
 * enabled Baked directional, point and spot scene lights, then the Baked area surrogates, and
 * finally lets EmitterResolver.AppendSamples add emissive samples, sharing the same live counter
 * and cap. Colors go through the ResolveColor overloads, and Add encodes each slot, storing the
 * indirect-only flag in the sign of the indirect multiplier.
 */
using System.Collections.Generic;
using RuntimeLightbaker.Scene;
using UnityEngine;
using UnityEngine.Rendering;

namespace RuntimeLightbaker.Bake
{
    /// <summary>
    /// Resolves direct-light sources into a compact set the per-texel direct pass can evaluate.
    /// Slot 0 is the resolved directional SUN; the following slots are Baked Directional/Point/Spot
    /// lights, area-light surrogates and emissive-surface samples. All color is intensity-folded
    /// (× Light.intensity, × color temperature when enabled) and tagged with the light's indirect
    /// multiplier (negative = indirect-only).
    /// </summary>
    public static class LightResolver
    {
        /// <summary>
        /// Must match the four Vector4s that Add writes per slot; anything reading the array by
        /// slot index depends on this stride.
        /// </summary>
        public const int TexelsPerLight = 4;

        /// <summary>
        /// Builds the light buffer. <paramref name="bakedNonSun"/> receives the non-sun lights whose
        /// DIRECT contribution is baked. Returns the packed Vector4 array (TexelsPerLight per slot)
        /// and the live count.
        /// </summary>
        public static Vector4[] Build(
            Light sun, Vector3 defaultSunDir, Color defaultSunColor, BakeDirectLightMode mode,
            Light[] sceneLights, bool linear, List<Light> bakedNonSun,
            RLBAreaLight[] areaSurrogates, int maxLights, float areaIntensityMul,
            RLBEmissiveSurface[] emitters, float emitterIntensityMul, int maxEmitterEntries,
            float emitterSamplesPerAspect, int emitterMaxSamplesPerEmitter, bool emitterTwoSided, EmissiveShadowMode emitterShadowMode, out int count)
        {
            // Cleared first so the list only holds lights from this call; a null list is allowed
            // and simply receives nothing.
            bakedNonSun?.Clear();

            var slots = new List<Vector4>(32);
            bool useColorTemperature = UnityEngine.Rendering.GraphicsSettings.lightsUseColorTemperature;
            // The sun is flagged indirect-only whenever mode is not All, while the other lights
            // below use directOff, which is set only when mode is Off.
            bool indirectOnly = mode != BakeDirectLightMode.All;
            bool directOff = mode == BakeDirectLightMode.Off;

            // --- Sun slot 0 (always Directional) ---
            Vector3 sunDir = sun != null ? sun.transform.forward : defaultSunDir;
            // sun == null → baker default direction and color.
            Color sunCol = sun != null ? ResolveColor(sun, linear, useColorTemperature) : (linear ? defaultSunColor.linear : defaultSunColor);
            // Range 1e9 with cosOuter -1 and cosInner 1 places no range or cone limit on the sun;
            // without a Light its bounce multiplier defaults to 1.
            Add(slots, 0f, sunDir.normalized, Vector3.zero, 1e9f, sunCol,
                indirectOnly, sun != null ? sun.bounceIntensity : 1f, -1f, 1f, 0f, 0f);
            int live = 1;
            // The cap is at least 1 and live starts at 1, so the sun slot always fits; with
            // maxLights 0 every later light counts as overflow.
            int cap = Mathf.Max(1, maxLights);
            int overflow = 0;

            // --- Authored scene lights → other slots ---
            if (sceneLights != null)
            {
                for (int i = 0; i < sceneLights.Length; i++)
                {
                    Light l = sceneLights[i];
                    // Rectangle and Disc lights are skipped here; area lighting only comes from
                    // RLBAreaLight surrogates further down.
                    if (l == null || l == sun || !l.enabled || !l.gameObject.activeInHierarchy
                        || l.type == LightType.Rectangle || l.type == LightType.Disc)
                    {
                        continue;
                    }
                    LightmapBakeType bakeType = l.bakingOutput.lightmapBakeType;
                    // Only Baked lights enter the bake; Realtime and Mixed lights stay fully realtime.
                    RlbLog.Trace($"[RLBLIGHT] '{l.name}' ({l.type}): detected mode = {bakeType}" + (bakeType != LightmapBakeType.Baked
                        ? " → SKIPPED (ONLY Baked non-sun lights are baked; Realtime AND Mixed stay fully realtime). Set the light's Mode to Baked to bake it; in a PLAYER BUILD that needs a Generate-Lighting pass or a custom marker, see audit."
                        : $", enabled={l.enabled}, intensity={l.intensity:F2}, color={l.color} → candidate for baking."));
                    // Any bake type other than Baked, including Mixed, leaves the light out of the
                    // buffer.
                    if (bakeType != LightmapBakeType.Baked)
                    {
                        continue;
                    }
                    float type;
                    switch (l.type)
                    {
                        case LightType.Directional: type = 0f; break;
                        case LightType.Point: type = 1f; break;
                        case LightType.Spot: type = 2f; break;
                        // Any other light type is dropped without using a slot.
                        default: continue;
                    }
                    Color col = ResolveColor(l, linear, useColorTemperature);
                    // Lights with near-black resolved color are dropped before the cap check, so
                    // they neither take a slot nor count as overflow.
                    if (col.maxColorComponent <= 1e-5f) continue;
                    if (live >= cap) { overflow++; continue; }

                    // Spot cosines use the half angle, e.g. spotAngle 60 gives cos 30° ≈ 0.866;
                    // they are computed for every type, and range is kept at or above 0.001.
                    Add(slots, type, l.transform.forward.normalized, l.transform.position,
                        Mathf.Max(0.001f, l.range), col,
                        directOff, l.bounceIntensity,
                        Mathf.Cos(l.spotAngle * 0.5f * Mathf.Deg2Rad),
                        Mathf.Cos(l.innerSpotAngle * 0.5f * Mathf.Deg2Rad),
                        0f, 0f);
                    live++;
                    // Only lights from this loop whose direct light is kept are reported; area
                    // surrogates and the sun never go into bakedNonSun.
                    if (!directOff) bakedNonSun?.Add(l);
                }
            }

            // --- Authored area-light surrogates → area slots (type 3), size clamped to [0, range] ---
            if (areaSurrogates != null)
            {
                for (int i = 0; i < areaSurrogates.Length; i++)
                {
                    RLBAreaLight a = areaSurrogates[i];
                    if (a == null)
                    {
                        continue;
                    }
                    if (!a.enabled || !a.gameObject.activeInHierarchy || a.mode != LightmapBakeType.Baked)
                    {
                        continue;
                    }
                    Color col = ResolveColor(a, linear, useColorTemperature);
                    if (col.maxColorComponent <= 1e-5f)
                    {
                        continue;
                    }
                    if (live >= cap)
                    {
                        overflow++;
                        continue;
                    }

                    // The fixed factor and areaIntensityMul are applied after the cap check, so a
                    // surrogate skipped for the cap is never scaled.
                    col *= 1.1140846f * areaIntensityMul;
                    float range = Mathf.Max(0.001f, a.range);
                    // Each side is clamped to [0, range]; e.g. areaSize (5, 2) with range 3
                    // becomes (3, 2), and the trace below marks the clamp.
                    Vector2 area = new Vector2(Mathf.Clamp(a.areaSize.x, 0f, range), Mathf.Clamp(a.areaSize.y, 0f, range));

                    Transform mt = a.transform;
                    RlbLog.Trace($"[RLBLIGHT-AREA] '{a.name}' (surrogate {a.shape}, mode {a.mode}): areaSize={a.areaSize}, " +
                                 $"range={a.range:F2}, intensity={a.intensity:F2}, color={a.color} → using area=({area.x:F2},{area.y:F2})" +
                                 (area.x != a.areaSize.x || area.y != a.areaSize.y ? " [CLAMPED to [0,range]]." : "."));
                    // Type 3 slot; as with the sun, cosOuter -1 and cosInner 1 set no cone, and
                    // the clamped width and height go into the last Vector4.
                    Add(slots, 3f, mt.forward.normalized, mt.position,
                        range, col, directOff, a.bounceIntensity, -1f, 1f, area.x, area.y);
                    live++;
                }
            }

            // --- Emissive surfaces, appended as sampled slots up to the cap ---
            EmitterResolver.AppendSamples(slots, ref live, cap,
                emitters, linear, emitterIntensityMul, maxEmitterEntries, emitterSamplesPerAspect, emitterMaxSamplesPerEmitter, emitterTwoSided, emitterShadowMode);

            if (overflow > 0)
            {
                // Only scene lights and surrogates rejected at the cap are counted here; the
                // emitter step does not add to overflow.
                Debug.LogWarning($"[RuntimeLightbaker] Light cap reached ({cap}): {overflow} extra Baked/Mixed light(s) NOT baked. " +
                                 "Reduce baked lights, or split the scene.");
            }

            RlbLog.Trace($"[RuntimeLightbaker] Lights: baking {live} (sun + {live - 1} Point/Spot/Area/extra-Directional), Baked/Mixed only.");
            // The count includes the sun, accepted lights, surrogates and whatever emitter slots
            // AppendSamples added to live.
            count = live;
            return slots.ToArray();
        }

        private static Color ResolveColor(Light l, bool linear, bool useTemp)
        {
            // The color is converted to linear first when asked, then tinted by color temperature
            // only when both the project setting and the light's own flag are on.
            Color c = linear ? l.color.linear : l.color;
            if (useTemp && l.useColorTemperature)
            {
                c *= Mathf.CorrelatedColorTemperatureToRGB(l.colorTemperature);
            }
            // Intensity is clamped at zero, so a negative intensity gives black, which the callers
            // then drop as a near-zero color.
            return c * Mathf.Max(0f, l.intensity);
        }

        private static Color ResolveColor(RLBAreaLight a, bool linear, bool useTemp)
        {
            Color c = linear ? a.color.linear : a.color;
            if (useTemp && a.useColorTemperature)
            {
                c *= Mathf.CorrelatedColorTemperatureToRGB(a.colorTemperature);
            }
            return c * Mathf.Max(0f, a.intensity);
        }

        // packed light layout, 4 Vector4s per slot:
        //   w0 = (dir.xyz, type), w1 = (pos.xyz, range), w2 = (color.rgb intensity-folded,
        //   indirectMul signed), w3 = (cosOuter, cosInner, areaW, areaH)
        internal static void Add(List<Vector4> t, float type, Vector3 dir, Vector3 pos, float range,
            Color colorLinear, bool indirectOnly, float indirectMul,
            float cosOuter, float cosInner, float areaW, float areaH)
        {
            // Indirect-only is stored as -(mul + 1), so even a zero multiplier becomes -1 and
            // stays distinct from a normal 0; e.g. mul 0.5 gives -1.5 when indirect-only and 0.5
            // otherwise, and -w - 1 recovers the multiplier.
            float signedIndirect = indirectOnly
                ? -(Mathf.Max(0f, indirectMul) + 1f)
                : Mathf.Max(0f, indirectMul);
            t.Add(new Vector4(dir.x, dir.y, dir.z, type));
            t.Add(new Vector4(pos.x, pos.y, pos.z, range));
            t.Add(new Vector4(colorLinear.r, colorLinear.g, colorLinear.b, signedIndirect));
            t.Add(new Vector4(cosOuter, cosInner, areaW, areaH));
        }
    }
}
