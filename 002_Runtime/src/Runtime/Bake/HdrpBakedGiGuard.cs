using System;
using UnityEngine;
using UnityEngine.Rendering;

namespace RuntimeLightbaker.Bake
{
    /// <summary>
    /// Fail-loudly guard for a baked-lightmap trap that is otherwise INVISIBLE to a developer.
    ///
    /// HDRP skips reading the lightmap entirely whenever screen-space or ray-traced GI is enabled,
    /// so the bake is correct and the atlases look correct, yet the scene renders with direct light
    /// only. This guard converts that indistinguishable-from-correct state into an explicit,
    /// actionable warning.
    ///
    /// SCOPE: HDRP only.
    /// </summary>
    public static class HdrpBakedGiGuard
    {
        // Last verdict this guard reached, so a re-bake does not re-warn.
        // null = never evaluated (or not on HDRP).
        private static bool? _lastVerdict;
        /// <summary>
        /// Kept apart from _lastVerdict and never reset here, so the unreadable-setting warning
        /// appears at most once while this static state lives, even across HDRP toggles.
        /// </summary>
        private static bool _inconclusiveWarned;

        /// <summary>
        /// Evaluates whether HDRP will be allowed to read the baked lightmap, and warns if the active
        /// HDRP setup will make it skip the lightmap and light the scene with direct light only.
        /// Call once before the bake starts. Cheap no-op off HDRP.
        /// </summary>
        public static void WarnIfBakedGiWillBeDiscarded()
        {
            if (!IsHdrp())
            {
                // Clearing the verdict means that switching back to HDRP later warns again on the
                // first confirmed detection.
                _lastVerdict = null;
                return;
            }

            bool? volumeVerdict = TryReadFromAuthoredVolumes();
            bool? stackVerdict = TryReadFromVolumeStack();
            // Logged on every call, including ones whose warning is deduplicated.
            RlbLog.Trace($"[RuntimeLightbaker] HDRP baked-GI guard: authoredVolumes={Describe(volumeVerdict)} volumeStack={Describe(stackVerdict)}. [RLBHDRP]");

            // Either source reporting screen-space GI as enabled means the baked lightmap is discarded.
            bool ssgiEnabled = volumeVerdict == true || stackVerdict == true;

            if (ssgiEnabled)
            {
                // Dedupe ONLY on a confirmed determination: deduping on an unreadable verdict would go
                // silent exactly when this warning matters.
                if (_lastVerdict == true) return;
                // Set before logging; repeat calls stay silent until a false or a non-HDRP call
                // resets the verdict.
                _lastVerdict = true;
                Debug.LogWarning($"[RuntimeLightbaker] HDRP: THE BAKED LIGHTMAPS WILL BE IGNORED. Screen Space Global Illumination is ENABLED, and HDRP skips reading lightmaps ENTIRELY whenever screen-space or ray-traced GI is on (it returns zeroed baked lighting before it ever samples the lightmap). The bake itself is fine and the atlases will look correct in the Lighting window — but the scene renders with DIRECT LIGHT ONLY, and changing the lightmap encoding will appear to do nothing, because the texture is never read.\n{RemediationSteps}NOTE: this is an HDRP design decision, not a baker limitation — HDRP treats screen-space GI and baked GI as mutually exclusive. If you need SSGI, HDRP will not consume a baked lightmap from ANY source, Unity's own lightmapper included. [RLBHDRP]");
                return;
            }

            // A null here does NOT prove SSGI is off. When neither source can be read, warn once
            // rather than staying mute.
            if (volumeVerdict == false || stackVerdict == false)
            {
                // One readable false is enough even if the other source is null. Recording false
                // lets a later switch to true warn again.
                _lastVerdict = false;
                return;
            }
            // An unreadable result leaves _lastVerdict untouched, so an earlier true still
            // suppresses the next confirmed warning.
            if (_inconclusiveWarned) return;
            _inconclusiveWarned = true;
            Debug.LogWarning($"[RuntimeLightbaker] HDRP detected, but the Screen Space Global Illumination setting could NOT be read on this HDRP version, so it could not be verified. This matters because HDRP ignores baked lightmaps ENTIRELY while screen-space or ray-traced GI is enabled: the bake succeeds, the atlases look correct, and the scene still renders with direct light only. If that is what you are seeing, check this FIRST.\n{RemediationSteps}[RLBHDRP]");
        }

        private static string Describe(bool? v)
        {
            if (v.HasValue) {
                if (!v.Value) {
                    return "off";
                }
                return "ENABLED";
            }
            return "unreadable";
        }

        // Remediation block appended to both warnings.
        private const string RemediationSteps =
            "TO FIX — do EITHER of these, then re-bake:\n" +
            "  1. VOLUME OVERRIDE: select the Volume affecting your scene — or the profile in Project Settings ▸ Graphics ▸ HDRP ▸ Default Volume Profile — open Lighting ▸ Screen Space Global Illumination, and UNCHECK Enable (or remove the override entirely).\n" +
            "  2. FRAME SETTING: in the HDRP Asset's Default Frame Settings, or the Camera's Custom Frame Settings, under Lighting, turn OFF Screen Space Global Illumination.\n";

        private static bool IsHdrp()
        {
            var rp = GraphicsSettings.currentRenderPipeline;
            if (rp == null) return false;
            // Type-name probe rather than typed access: this assembly takes no HDRP reference.
            string n = rp.GetType().FullName;
            // Ordinal substring match on the pipeline type's full name; any pipeline type
            // containing HighDefinition is treated as HDRP.
            return n != null && n.IndexOf("HighDefinition", StringComparison.Ordinal) >= 0;
        }

        /// <summary>
        /// Reads the screen-space-GI state from the authored Volumes directly: every active, enabled,
        /// non-zero-weight Volume's profile is searched for an enabled GlobalIllumination component.
        /// </summary>
        private static bool? TryReadFromAuthoredVolumes()
        {
            // Any reflection failure maps to unreadable, which reaches the once-only inconclusive
            // warning instead of a silent pass.
            try
            {
                var volType = FindType("UnityEngine.Rendering.Volume");
                var giType = FindType("UnityEngine.Rendering.HighDefinition.GlobalIllumination");
                if (volType == null || giType == null) return null;

                var sharedProfileField = volType.GetField("sharedProfile",
                    System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
                var weightField = volType.GetField("weight",
                    System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
                if (sharedProfileField == null) return null;

                // All Volumes: disabled, inactive or zero-weight ones contribute nothing to HDRP and
                // are skipped explicitly below.
                var all = UnityEngine.Object.FindObjectsByType(volType, FindObjectsSortMode.None);
                // No Volumes gives null, not false: SSGI can still come from the default profile
                // or frame settings.
                if (all == null || all.Length == 0) return null;

                bool found = false;
                foreach (var o in all) {
                    var v = o as Behaviour;
                    if (v == null || !v.isActiveAndEnabled) continue;
                    if (weightField != null) {
                        var w = weightField.GetValue(o);
                        // Only a float weight of zero or below skips the Volume; a missing or
                        // non-float weight keeps it.
                        if (w is float && (float)w <= 0f) continue;
                    }
                    var profile = sharedProfileField.GetValue(o); // VolumeProfile
                    if (profile == null) continue;
                    var compsField = profile.GetType().GetField("components",
                        System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
                    var components = compsField?.GetValue(profile) as System.Collections.IEnumerable;
                    if (components == null) continue;
                    // Set once any profile's component list is readable, even without a
                    // GlobalIllumination entry, so such profiles yield false rather than null.
                    found = true;
                    foreach (object comp in components) {
                        if (comp == null || !giType.IsInstanceOfType(comp)) continue;
                        var activeObj = comp.GetType().GetField("active",
                            System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance)?.GetValue(comp);
                        // Only an explicitly inactive component is skipped; an unreadable active
                        // flag counts as active.
                        if (activeObj is bool && !(bool)activeObj) continue;
                        bool? verdict = ReadBoolParameter(giType, comp, "enable");
                        // The first enabled component wins; priority and weight blending are not
                        // modelled, so any contributing Volume with SSGI on counts.
                        if (verdict == true) return true;
                    }
                }
                if (!found) return null;
                return false;
            }
            catch { return null; }
        }

        /// <summary>
        /// Reads the screen-space-GI state from the volume stack — the values HDRP evaluates for the
        /// camera.
        /// </summary>
        private static bool? TryReadFromVolumeStack()
        {
            try
            {
                var giType = FindType("UnityEngine.Rendering.HighDefinition.GlobalIllumination");
                var vmType = FindType("UnityEngine.Rendering.VolumeManager");
                if (giType == null || vmType == null) return null;

                object vm = vmType.GetProperty("instance", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static)?.GetValue(null);
                if (vm == null) return null;

                object stack = vmType.GetProperty("stack", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance)?.GetValue(vm);
                if (stack == null) return null;

                var getComponent = stack.GetType().GetMethod("GetComponent", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
                // MakeGenericMethod throws on a non-generic method, so a non-generic GetComponent
                // counts as unreadable.
                if (getComponent == null || !getComponent.IsGenericMethodDefinition) return null;

                object comp = getComponent.MakeGenericMethod(giType).Invoke(stack, null);
                if (comp == null) return null;

                return ReadBoolParameter(giType, comp, "enable");
            }
            catch { return null; }
        }

        // Reads a boolean volume parameter field of a VolumeComponent: its value counts only when the
        // parameter's override state is on (or the override state cannot be read). null when the
        // parameter or its value cannot be read.
        private static bool? ReadBoolParameter(Type ownerType, object instance, string fieldName)
        {
            var param = ownerType.GetField(fieldName,
                System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance)?.GetValue(instance);
            if (param == null) return null;
            var pType = param.GetType();
            var valProp = pType.GetProperty("value",
                System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
            var ovStateProp = pType.GetProperty("overrideState",
                System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
            // A non-bool or unreadable value makes the whole read inconclusive rather than off.
            if (valProp?.GetValue(param) is not bool valueB) return null;
            bool ovState = true;
            // If the override state cannot be read, the parameter's value is taken as set.
            if (ovStateProp?.GetValue(param) is bool ovB) ovState = ovB;
            // Example: value true with overrideState false gives false, because the parameter is
            // not overriding.
            return valueB && ovState;
        }

        private static Type FindType(string fullName)
        {
            // Type.GetType with a bare name only searches the calling assembly and the core
            // library, hence the scan over loaded assemblies.
            var t = Type.GetType(fullName);
            if (t != null) return t;
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                // A single assembly that throws is skipped so it cannot hide the type in a later
                // one.
                try { t = asm.GetType(fullName); } catch { continue; }
                if (t != null) return t;
            }
            return null;
        }
    }
}
