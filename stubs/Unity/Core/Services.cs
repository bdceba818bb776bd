// Stand-in for the Unity engine: Time, Application, Screen, Display, Cursor.
using System;
using System.IO;

namespace UnityEngine
{
    /// <summary>Time from the host's frames: each frame is 1/60 s. The game never sets a time scale, so scaled and unscaled time are one clock.</summary>
    public static class Time
    {
        internal static double now;
        static float dt;

        public static float time => (float)now;
        public static float unscaledTime => (float)now;
        public static float unscaledDeltaTime => dt;
        public static int frameCount { get; private set; }

        internal static void Advance(float frame)
        {
            frameCount++;
            dt = frame;
            now += frame;
        }
        internal static void ResetState() { now = 0; dt = 0; frameCount = 0; }
    }

    public static class Application
    {
        /// <summary>From the environment variable PERSISTENT_DATA_PATH when set, else a folder in the user's home.</summary>
        public static string persistentDataPath
        {
            get
            {
                string p = Environment.GetEnvironmentVariable("PERSISTENT_DATA_PATH");
                if (string.IsNullOrEmpty(p))
                    p = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".config", "unity3d", "DefaultCompany", "Rogue");
                Directory.CreateDirectory(p);
                return p;
            }
        }
        public static bool isPlaying => true;
        public static bool isEditor => false;
        /// <summary>A desktop player, or a phone's when the environment variable MOBILE_PLATFORM is 1.</summary>
        public static bool isMobilePlatform => Environment.GetEnvironmentVariable("MOBILE_PLATFORM") == "1";
        public static int targetFrameRate { get; set; } = -1;
        public static bool runInBackground { get; set; }

        /// <summary>Sends OnApplicationQuit, then the host's loop ends (PlayerLoopHost.QuitRequested).</summary>
        public static void Quit() => PlayerLoopHost.Quit();

        internal static void ResetState() { targetFrameRate = -1; runInBackground = false; }
    }

    public enum FullScreenMode { FullScreenWindow = 1, Windowed = 3 }

    public static class SleepTimeout
    {
        public const int NeverSleep = -1;
    }

    public struct RefreshRate
    {
        internal uint numerator, denominator;
        public double value => denominator == 0 ? 0 : (double)numerator / denominator;
    }

    public struct Resolution
    {
        public RefreshRate refreshRateRatio { get; set; }
    }

    /// <summary>A 1920x1080 full-screen display unless a host or the game sets another size.</summary>
    public static class Screen
    {
        static int w = 1920, h = 1080;
        static bool full = true;

        public static int width => w;
        public static int height => h;
        public static float dpi => 96f;
        public static bool fullScreen { get => full; set => full = value; }
        public static Rect safeArea => new Rect(0, 0, w, h);
        public static int sleepTimeout { get; set; } = -2;
        /// <summary>The display's mode: 60 Hz.</summary>
        public static Resolution currentResolution => new Resolution { refreshRateRatio = new RefreshRate { numerator = 60, denominator = 1 } };

        public static void SetResolution(int width, int height, FullScreenMode mode) { w = width; h = height; full = mode != FullScreenMode.Windowed; }

        internal static void ResetState() { w = 1920; h = 1080; full = true; sleepTimeout = -2; }
    }

    public class Display
    {
        public static Display main { get; } = new Display();
        public int systemWidth => 1920;
        public int systemHeight => 1080;
    }

    public static class Cursor
    {
        public static bool visible { get; set; } = true;
    }
}
