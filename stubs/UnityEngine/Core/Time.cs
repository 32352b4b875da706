// Stand-in for the Unity engine: Time, read from the Host clock.
namespace UnityEngine
{
    public static class Time
    {
        public static float time => (float)Host.s_Time;
        public static float unscaledTime => (float)Host.s_UnscaledTime;
        public static float realtimeSinceStartup => (float)Host.s_Realtime;
        public static float deltaTime => Host.s_DeltaTime;
        public static float unscaledDeltaTime => Host.s_UnscaledDeltaTime;
        public static int frameCount => Host.s_FrameCount;
    }
}
