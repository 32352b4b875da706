/*
 * A three-value selector. AutoDetect is zero, so unassigned fields default to it.
 */
namespace RuntimeLightbaker.Bake
{
    public enum LightmapEncodingMode
    {
        AutoDetect,
        RGBM,
        FullHDR
    }
}
