/*
 * Converts emissive surface components into light-table entries appended to a shared list,
 * counting them against a global cap and a separate emissive cap. For each enabled, active emitter
 * with fitted boxes it computes one emission colour, then per box takes the thinnest axis as the
 * emission normal and the longest as the strip direction, splits the face into strips in adaptive
 * mode, and adds one entry per strip per side through LightResolver.Add. The caller's entry
 * counter advances by ref so later appenders see the used slots. Afterwards it logs stale boxes,
 * dropped samples and a large brightness spread.
 */
using System.Collections.Generic;
using UnityEngine;
namespace RuntimeLightbaker.Bake {
    // Turns RLBEmissiveSurface components into light entries of type 3, one per strip sample and side.
    public static class EmitterResolver {
        /// <summary>
        /// n is the caller's running entry count; cap is the shared limit and maxEmitterEntries the
        /// emissive limit, so a sub-cap of 0 drops every sample.
        /// </summary>
        public static void AppendSamples(List<Vector4> t, ref int n, int cap, RLBEmissiveSurface[] emitters, bool linear,
            float intensityMul, int maxEmitterEntries, float samplesPerAspect, int maxSamplesPerEmitter, bool twoSided, EmissiveShadowMode shadowMode) {
            if (emitters == null || emitters.Length == 0) return;
            // Off returns before any counting, so neither the cap warning nor the brightness
            // summary is logged.
            if (shadowMode == EmissiveShadowMode.Off) return;
            float boost = Mathf.Max(0f, intensityMul);
            float ubase = 1f;
            const float areaLightScale = 1.1140846f;
            float strengthFactor = shadowMode == EmissiveShadowMode.OneCenterPoint ? 2f : 1f; // 2x radiance compensation for the single centre-point mode
            // The floor keeps the aspect division in the strip count finite.
            float spa = Mathf.Max(0.0001f, samplesPerAspect);
            int perEmitterCap = Mathf.Max(1, maxSamplesPerEmitter);
            int subCap = Mathf.Max(0, maxEmitterEntries);
            int emitterEntries = 0, sampleDropped = 0, refitStale = 0, emittersBaked = 0;
            float minMax = float.PositiveInfinity, maxMax = 0f;
            for (int e = 0; e < emitters.Length; e++) {
                var em = emitters[e];
                if (em == null || !em.enabled || !em.gameObject.activeInHierarchy) continue;
                if (!em.obbValid || em.obbs == null || em.obbs.Count == 0) { RLBEmissiveSurface.WarnOncePerProp(em.name, "no-emitter-box", $"[RuntimeLightbaker] RLBEmissiveSurface '{em.name}': no emitter box(es) — no readable emissive mesh on this object or its children (add a MeshFilter + mesh, or enable Read/Write). Skipped. [RLBEMIT]", em); continue; }
                // Stale boxes are still baked at their old placement; the count only feeds the
                // warning after the loop.
                if (em.ObbStale()) refitStale++; // moved/scaled since the last refit and not re-fittable — emission at a stale transform
                var col = (linear ? em.emissionColor.linear : em.emissionColor) * (Mathf.Max(0f, em.emissionIntensity) * ubase * boost * areaLightScale * strengthFactor);
                // Near-black emitters are skipped before the brightness range is updated.
                if (col.maxColorComponent <= 1e-5f) continue;
                // The range is tracked per emitter colour, even if all its samples are later
                // dropped by the caps.
                if (col.maxColorComponent < minMax) minMax = col.maxColorComponent; if (col.maxColorComponent > maxMax) maxMax = col.maxColorComponent;
                var obbs = em.obbs;
                bool emittedOne = false;
                for (int bi = 0; bi < obbs.Count; bi++) {
                    var obb = obbs[bi];
                    var axes = new[] { obb.axisX, obb.axisY, obb.axisZ }; var halves = new[] { obb.halfExtents.x, obb.halfExtents.y, obb.halfExtents.z };
                    // Three compare-swaps sort the axes: halves (0.5, 0.02, 2) give small = 1, mid
                    // = 0, large = 2; equal halves keep index order.
                    int smallI = 0, midI = 1, largeI = 2; // sort the three axis indices by half extent, smallest first
                    if (halves[smallI] > halves[midI]) { int swap = smallI; smallI = midI; midI = swap; }
                    if (halves[midI] > halves[largeI]) { int swap = midI; midI = largeI; largeI = swap; }
                    if (halves[smallI] > halves[midI]) { int swap = smallI; smallI = midI; midI = swap; }
                    var lnDir = axes[largeI].normalized;                           // strip length runs along the largest extent
                    var nrmDir = axes[smallI].normalized;                            // emission normal = the thinnest extent
                    float h = Mathf.Max(0f, halves[smallI]);
                    float emitAreaW = 2f * Mathf.Max(0.0001f, halves[largeI]), emitAreaH = 2f * Mathf.Max(0.0001f, halves[midI]); // emitting quad = the two larger extents
                    float aspect = emitAreaW / Mathf.Max(emitAreaH, 0.0001f);
                    // In adaptive mode a 4 × 0.5 face with samplesPerAspect 2 has aspect 8 and
                    // gets round(8/2) = 4 strips, clamped to the per-emitter cap; other modes use
                    // one strip.
                    int stripCount = shadowMode == EmissiveShadowMode.AdaptiveStrip
                        ? Mathf.Clamp(Mathf.RoundToInt(aspect / spa), 1, perEmitterCap) : 1;
                    int sides = twoSided ? 2 : 1;
                    // With no range, a 4 × 1 quad reaches max(1, 16) = 16 and a 0.1 × 0.1 quad
                    // reaches 1.
                    float reach = Mathf.Max(0.001f, em.range > 0f ? em.range : Mathf.Max(1f, Mathf.Max(emitAreaW, emitAreaH) * 4f)); // explicit range, otherwise 4x the larger quad dimension (at least 1)
                    float stripLen = emitAreaW / stripCount;                     // strip length (metres)
                    float crossLen = emitAreaH;                          // cross-strip length (metres)
                    // Scales each strip so the strips together stand for the whole quad: a 4 × 1
                    // quad in 4 strips has 0.25·17 = 4.25 against 0.25·2 = 0.5 per 1 × 1 strip, so
                    // scale 8.5 and col2 = col·8.5/4 = 2.125·col, given to each side.
                    float dpSolidAngle = 0.25f * (emitAreaW * emitAreaW + emitAreaH * emitAreaH);
                    float stripDpSolidAngle = 0.25f * (stripLen * stripLen + crossLen * crossLen);
                    float stripNormScale = stripDpSolidAngle > 1e-12f ? dpSolidAngle / stripDpSolidAngle : 1f;
                    var col2 = col * (stripNormScale / stripCount);              // per-strip, per-side emission
                    // A box 0.04 thick (h = 0.02) puts samples 0.02 + 0.01 = 0.03 from its centre
                    // plane, just past the surface.
                    float offset = h + Mathf.Max(h * 0.5f, 0.01f);              // step off the emitter surface along its normal
                    int lnCount = Mathf.Max(1, stripCount);
                    for (int ki = 0; ki < lnCount; ki++) {
                        // Four strips give u = -0.375, -0.125, 0.125, 0.375, evenly spaced along
                        // the quad's length.
                        float u = (ki + 0.5f) / lnCount - 0.5f;                // strip centre offset along the length, in [-0.5, 0.5]
                        var cen = obb.center + lnDir * (u * emitAreaW);
                        for (int side = 0; side < sides; side++) {
                            // Both checks continue rather than break, so every skipped sample is
                            // counted for the warning.
                            if (n >= cap) { sampleDropped++; continue; }          // shared Max Lights cap
                            if (emitterEntries >= subCap) { sampleDropped++; continue; } // emissive sub-cap
                            var dir = side == 0 ? nrmDir : -nrmDir;
                            var pos = cen + dir * offset;
                            LightResolver.Add(t, 3f, dir, pos, reach, col2, false, 1f, -1f, 1f, stripLen, crossLen);
                            n++; emitterEntries++; emittedOne = true;
                        }
                    }
                    RlbLog.Trace($"[RLBEMIT]   '{em.name}' box {bi}: center={obb.center} mode={shadowMode} K={stripCount}x{sides} areaWxH=({stripLen:F2},{crossLen:F2}) reach={reach:F1} boost={strengthFactor:F1}x emit/entry=({col2.r:F3},{col2.g:F3},{col2.b:F3})");
                }
                // An emitter counts once if any of its boxes produced an entry.
                if (emittedOne) emittersBaked++;
            }
            if (refitStale > 0) Debug.LogWarning($"[RuntimeLightbaker] {refitStale} RLBEmissiveSurface(s) moved/scaled since their OBB was computed and could NOT be " +
                $"auto-refit at bake (mesh not Read/Write-enabled and not in the mesh cache) — the emission may be misplaced. " +
                $"Enable Read/Write on the mesh or rebuild the mesh cache. [RLBEMIT]");
            if (sampleDropped > 0) Debug.LogWarning($"[RuntimeLightbaker] Emissive light-entry cap reached: {sampleDropped} emitter sample(s) NOT baked " +
                $"(the shared Max Lights cap, or the Max Emissive Surfaces sub-cap). Raise the cap(s), reduce/merge emissive surfaces, or lower Emitter Max Samples Per Emitter. [RLBEMIT]");
            if (emitterEntries > 0) {
                // minMax is positive whenever entries exist, since colours at or below 1e-5 were
                // skipped; emitters of 0.5 and 3 give 6x and trigger the warning at 4x or more.
                float ratio = minMax > 0f ? maxMax / minMax : 0f;
                string lum = $"emission {minMax:F4}..{maxMax:F4} ({ratio:F1}x)";
                if (ratio >= 4f) Debug.LogWarning($"[RuntimeLightbaker] Emissive surfaces: baked {emitterEntries} light sample(s) from {emittersBaked} " +
                    $"surface(s), but their {lum} — one emitter is {ratio:F1}× brighter than another. If they should match, " +
                    $"equalize their Emission Intensity / Colour (re-capture from the material if needed). [RLBEMIT]");
                else RlbLog.Trace($"[RuntimeLightbaker] Emissive surfaces: baked {emitterEntries} light sample(s) from {emittersBaked} " +
                    $"surface(s), {lum}. [RLBEMIT] (Enable Verbose Logging for each sample's placement.)");
            }
        }
    }
}
