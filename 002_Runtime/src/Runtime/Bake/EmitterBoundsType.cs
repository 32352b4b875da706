/*
 * A two-value selector. MeshRenderer is zero, so unset fields default to it.
 */
namespace RuntimeLightbaker.Bake
{
    public enum EmitterBoundsType
    {
        MeshRenderer,
        ClosestFit
    }
}
