// Stand-in for the Unity engine: Screen, a size the host sets (default 1280x720) and a 60 Hz display.
namespace UnityEngine
{
    public struct RefreshRate
    {
        public uint numerator, denominator;
        public double value => denominator == 0 ? 0 : (double)numerator / denominator;
    }

    public struct Resolution
    {
        public int width, height;
        public RefreshRate refreshRateRatio;
    }

    public static class Screen
    {
        public static int width { get; internal set; } = 1280;
        public static int height { get; internal set; } = 720;
        /// <summary>
        /// Fixed at 60 Hz and Screen's size; Unity reports the display's real mode, and the
        /// desktop's mode when windowed.
        /// </summary>
        public static Resolution currentResolution => new Resolution
        {
            width = width, height = height, refreshRateRatio = new RefreshRate { numerator = 60, denominator = 1 },
        };
    }

    public static partial class Host
    {
        public static void SetScreenSize(int width, int height)
        {
            Screen.width = width;
            Screen.height = height;
        }
    }
}
