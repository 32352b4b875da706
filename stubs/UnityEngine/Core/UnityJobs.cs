// Stand-in for the Unity engine: the Unity.Jobs namespace (imported by the runtime, nothing called).
namespace Unity.Jobs
{
    public struct JobHandle { }
}
