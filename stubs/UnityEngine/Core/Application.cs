// Stand-in for the Unity engine (UnityEngine.Application): the player's paths, platform and quitting.
using System;
using System.IO;

namespace UnityEngine
{
    public static partial class Application
    {
        internal static bool s_QuitRequested;
        internal static bool s_QuitSent;
        private static string s_PersistentDataPath;

        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        public static event LogCallback logMessageReceived;
        public static event LogCallback logMessageReceivedThreaded;
        public static event Action quitting;
        public static event Func<bool> wantsToQuit;
        public static event Action<bool> focusChanged;

        internal static bool s_IsPlaying = true;

        public static bool isPlaying => s_IsPlaying;
        /// <summary>
        /// Fixed values: the stub always reports a focused Linux player in batch mode outside the
        /// editor, unlike Unity, which reports the real state.
        /// </summary>
        public static bool isEditor => false;
        public static bool isBatchMode => true;
        public static bool isFocused => true;
        public static bool isMobilePlatform => false;
        public static bool isConsolePlatform => false;
        public static RuntimePlatform platform => RuntimePlatform.LinuxPlayer;
        public static string productName { get; set; } = "Game";
        public static string companyName { get; set; } = "";
        public static string version { get; set; } = "1.0";
        public static string unityVersion => "2021.3.0f1";
        public static string identifier => "";
        public static bool runInBackground { get; set; } = true;
        public static int targetFrameRate { get; set; } = -1;
        public static ThreadPriority backgroundLoadingPriority { get; set; } = ThreadPriority.Normal;
        public static SystemLanguage systemLanguage => SystemLanguage.English;
        public static string dataPath => Path.Combine(AppContext.BaseDirectory, "Data");
        public static string streamingAssetsPath => Path.Combine(dataPath, "StreamingAssets");
        public static string temporaryCachePath => Path.GetTempPath();

        /// <summary>The folder the player keeps settings and saves in; the start (or a test) sets it with SetPersistentDataPath.</summary>
        public static string persistentDataPath
        {
            get
            {
                // Unity picks a per-user folder; the stub falls back to a folder under the system
                // temp directory and creates it.
                if (s_PersistentDataPath == null) SetPersistentDataPath(Path.Combine(Path.GetTempPath(), "game-persistent-data"));
                return s_PersistentDataPath;
            }
        }

        public static void SetPersistentDataPath(string path)
        {
            Directory.CreateDirectory(path);
            s_PersistentDataPath = path;
        }

        public static void Quit() => Quit(0);

        /// <summary>
        /// The exit code is ignored: once no wantsToQuit handler returns false, the stub only sets
        /// the flag, where Unity quits the player.
        /// </summary>
        public static void Quit(int exitCode)
        {
            if (wantsToQuit != null)
                foreach (Func<bool> f in wantsToQuit.GetInvocationList())
                    if (!f()) return;
            s_QuitRequested = true;
        }

        /// <summary>True once the game has asked to quit: the frame loop stops after the frame it asked in.</summary>
        public static bool quitRequested => s_QuitRequested;

        internal static void SendQuit()
        {
            s_QuitSent = true;
            foreach (MonoBehaviour mb in EngineLoop.Behaviours()) EngineLoop.Call(mb, "OnApplicationQuit");
            quitting?.Invoke();
        }

        /// <summary>
        /// Empty in this stub; Unity opens the URL.
        /// </summary>
        public static void OpenURL(string url) { }

        internal static void RaiseLog(string condition, string stackTrace, LogType type)
        {
            logMessageReceived?.Invoke(condition, stackTrace, type);
            logMessageReceivedThreaded?.Invoke(condition, stackTrace, type);
        }

        internal static void Reset()
        {
            s_IsPlaying = true;
            s_QuitRequested = false;
            s_QuitSent = false;
        }
    }

    public enum RuntimePlatform
    {
        OSXEditor = 0,
        OSXPlayer = 1,
        WindowsPlayer = 2,
        WindowsEditor = 7,
        IPhonePlayer = 8,
        Android = 11,
        LinuxPlayer = 13,
        LinuxEditor = 16,
        WebGLPlayer = 17,
        PS4 = 25,
        XboxOne = 27,
        tvOS = 31,
        Switch = 32,
        Stadia = 34,
        GameCoreXboxSeries = 36,
        GameCoreXboxOne = 37,
        PS5 = 38
    }

    public enum ThreadPriority
    {
        Low = 0,
        BelowNormal = 1,
        Normal = 2,
        High = 4
    }

    public enum LogType
    {
        Error,
        Assert,
        Warning,
        Log,
        Exception
    }

    public enum SystemLanguage
    {
        Afrikaans, Arabic, Basque, Belarusian, Bulgarian, Catalan, Chinese, Czech, Danish, Dutch, English, Estonian, Faroese,
        Finnish, French, German, Greek, Hebrew, Hugarian, Icelandic, Indonesian, Italian, Japanese, Korean, Latvian, Lithuanian,
        Norwegian, Polish, Portuguese, Romanian, Russian, SerboCroatian, Slovak, Slovenian, Spanish, Swedish, Thai, Turkish,
        Ukrainian, Vietnamese, ChineseSimplified, ChineseTraditional, Unknown, Hungarian = 18
    }
}
