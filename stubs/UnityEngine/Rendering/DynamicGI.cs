// Stand-in for the Unity engine: DynamicGI and Gizmos (no renderer here: nothing is updated or drawn).
namespace UnityEngine
{
    public static class DynamicGI
    {
        public static void UpdateEnvironment() { }
    }

    public static class Gizmos
    {
        public static Color color { get; set; } = new Color(1f, 1f, 1f, 1f);
        public static void DrawWireSphere(Vector3 center, float radius) { }
    }
}
