// Stand-in for the Unity engine: ReflectionProbe (a render request renders nothing).
namespace UnityEngine
{
    public sealed class ReflectionProbe : Behaviour
    {
        int _renders;

        public int RenderProbe() => RenderProbe(null);
        public int RenderProbe(RenderTexture targetTexture) => ++_renders;
    }
}
