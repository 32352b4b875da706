using UnityEngine;

namespace RuntimeLightbaker.Bake
{
    /// <summary>
    /// <b>Area</b>-light surrogate component. Shape support: Rectangle and Disc.
    /// </summary>
    [AddComponentMenu("Runtime Lightbaker/RLB Area Light (surrogate)")]
    [DisallowMultipleComponent]
    public sealed class RLBAreaLight : MonoBehaviour
    {
        // Shape lives solely on the surrogate — capturing never changes the
        // origin Light.
        public enum AreaShape { Rectangle = 0, Disc = 1 }

        [Tooltip("Whether the light surface is a Rectangle or a Disc.")]
        public AreaShape shape = AreaShape.Rectangle;

        [Tooltip("Size of the light surface in metres (Rectangle: width × height; Disc: width = radius). Copied from the original light.")]
        public Vector2 areaSize = Vector2.one;

        [Tooltip("The light's colour.")]
        public Color color = Color.white;

        [Tooltip("How bright the light is. Raise for a stronger light.")]
        public float intensity = 1f;

        [Tooltip("How far the light reaches, in metres. Raise to light surfaces further away.")]
        public float range = 10f;

        [Tooltip("How much this light contributes to bounced (indirect) light. Lower to reduce its colour bleed onto nearby surfaces.")]
        public float bounceIntensity = 1f;

        [Tooltip("Tint the light by a colour temperature (Kelvin) as well as its Color — for physical-light workflows.")]
        public bool useColorTemperature = false;

        [Tooltip("Colour temperature in Kelvin (when the above is on). Lower = warmer/orange, higher = cooler/blue; 6570 = neutral.")]
        public float colorTemperature = 6570f;

        [Tooltip("Baked = bakes both the direct light and its bounces; Mixed = bakes only the bounced light (a realtime light does direct).")]
        public LightmapBakeType mode = LightmapBakeType.Baked;

        /// <summary>Copy every bake-relevant property from a Unity Light. A Disc
        /// light becomes a Disc (width used for both axes), anything else a
        /// Rectangle; a realtime light is captured as Baked. `enabled` mirrors
        /// the source: a disabled origin yields a disabled surrogate.</summary>
        public void CaptureFrom(Light l)
        {
            if (l == null) return;
            // A Disc keeps only its width (the radius) and copies it into both axes, so a Disc
            // with areaSize (2, 5) is stored as (2, 2).
            shape = l.type == LightType.Disc ? AreaShape.Disc : AreaShape.Rectangle;
            areaSize = (l.type == LightType.Disc) ? new Vector2(l.areaSize.x, l.areaSize.x) : l.areaSize;
            color = l.color;
            intensity = l.intensity;
            range = l.range;
            bounceIntensity = l.bounceIntensity;
            useColorTemperature = l.useColorTemperature;
            colorTemperature = l.colorTemperature;
            var lm = l.bakingOutput.lightmapBakeType;
            // Realtime is promoted to Baked so the surrogate still bakes; Baked and Mixed carry
            // over unchanged.
            mode = lm == LightmapBakeType.Realtime ? LightmapBakeType.Baked : lm;
            // A disabled origin yields a disabled surrogate, so baking can leave that light out.
            enabled = l.enabled;
        }

        /// <summary>All surrogates in the loaded scenes, including inactive ones.
        /// Warns when enabled Rectangle or Disc lights exist in the scene, since
        /// those are not migrated to surrogates.</summary>
        public static RLBAreaLight[] GatherSurrogates()
        {
            var found = Object.FindObjectsByType<RLBAreaLight>(FindObjectsInactive.Include, FindObjectsSortMode.None);
            // Without FindObjectsInactive.Include, lights on inactive objects are not returned, so
            // they never count as orphans.
            var lights = Object.FindObjectsByType<Light>(FindObjectsSortMode.None);
            int orphans = 0;
            for (int i = 0; i < lights.Length; i++)
            {
                var light = lights[i];
                if (light == null || !light.enabled) continue;
                // Every enabled Rectangle or Disc light is counted, whether or not a surrogate was
                // already made from it.
                if (light.type == LightType.Rectangle || light.type == LightType.Disc) orphans++;
            }
            if (orphans > 0)
                Debug.LogWarning($"[RLBLIGHT-AREA] {orphans} live area Light(s) are NOT migrated to RLBAreaLight surrogates — " +
                    "they will leak a realtime fallback in a build and won't be baked. Run Tools ▸ Runtime Lightbaker ▸ " +
                    "'Convert Area Lights To Surrogates (scenes + prefabs)'.");
            // The warning is only diagnostic; the returned surrogates are the same either way.
            return found;
        }
    }
}
