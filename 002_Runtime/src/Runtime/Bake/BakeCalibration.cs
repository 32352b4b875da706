/*
 * Groups compile-time float constants. Because they are const, callers get the values copied in
 * when they compile, so changing one means rebuilding every caller.
 */
namespace RuntimeLightbaker.Bake
{
    public static class BakeCalibration
    {
        public const float ExposureNormalization = 0.0195f;
        public const float IndirectBounceGain    = 15f;
        public const float AreaLightGain         = 3.5f;
        public const float EmissiveSurfacesGain  = 1f;
        public const float MinEmissiveSurfaceThicknessRatio = 0.1f;
        public const float SkyGain               = 5f;
    }
}
