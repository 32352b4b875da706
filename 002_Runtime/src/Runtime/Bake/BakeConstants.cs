/*
 * Holds every shading setting a bake runs with as one value-type bundle, with a Default preset
 * that sets all fifteen fields.
 */
using UnityEngine;
using RuntimeLightbaker.Scene;

namespace RuntimeLightbaker.Bake
{
    public struct BakeShadeParams
    {
        public Color skyColor;
        public float gatherRange, gatherMinDist, maxBounces, fireflyClamp;
        public float colorBleedIntensity, colorBleedSaturation;
        public Vector4[] ambientSH;
        public bool useEnvSky;
        public float skyIntensity;
        public float lightCount;
        public float bakeDebug;
        public float lightCullThreshold;
        public float freezeEps, freezeMinSamples;

        /// <summary>
        /// A new struct is built on each read, so editing the returned value never changes later
        /// reads of Default. ambientSH starts null, and copying the struct copies only the array
        /// reference, so copies share one array.
        /// </summary>
        public static BakeShadeParams Default => new BakeShadeParams
        {
            skyColor = new Color(0.1f, 0.13f, 0.18f), gatherRange = 50f, gatherMinDist = 0f, maxBounces = 2f,
            fireflyClamp = 32.0f, colorBleedIntensity = 1f, colorBleedSaturation = 1.5f, ambientSH = null,
            useEnvSky = false, skyIntensity = 1f, lightCount = 1f, bakeDebug = 0f, lightCullThreshold = 0f,
            freezeEps = 0f, freezeMinSamples = 8f,
        };
    }
}
