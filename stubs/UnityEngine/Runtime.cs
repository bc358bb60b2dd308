// Stand-in of the Unity engine: Time (advanced by Frames.Run), Application, SystemInfo, Debug and input.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Time
    {
        public static float deltaTime { get; set; } = 1f / 60f;
        public static float unscaledDeltaTime => deltaTime;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        /// <summary>
        /// Only stored: Advance adds deltaTime unchanged, while Unity scales deltaTime and time by
        /// timeScale.
        /// </summary>
        public static float timeScale { get; set; } = 1f;
        public static float time => (float)timeAsDouble;
        public static double timeAsDouble { get; private set; }
        public static float unscaledTime => time;
        /// <summary>
        /// Follows the simulated clock, which moves only when Advance runs; Unity reads the real
        /// clock here.
        /// </summary>
        public static float realtimeSinceStartup => time;
        public static float fixedTime => time;
        public static int frameCount { get; private set; }

        internal static void Advance()
        {
            frameCount++;
            timeAsDouble += deltaTime;
        }
    }

    public enum RuntimePlatform { LinuxPlayer = 13, WindowsPlayer = 2 }

    public static class Application
    {
        public static bool isBatchMode { get; set; }
        public static bool isPlaying => true;
        public static bool isFocused => true;
        public static string version => "stub";
        public static string persistentDataPath { get; set; } = System.IO.Path.GetTempPath();
        public static RuntimePlatform platform => RuntimePlatform.LinuxPlayer;
        /// <summary>
        /// Does nothing here; a Unity player closes when Quit is called.
        /// </summary>
        public static void Quit() { }
    }

    public static class SystemInfo
    {
        public static Rendering.GraphicsDeviceType graphicsDeviceType { get; set; } = Rendering.GraphicsDeviceType.OpenGLCore;
    }

    public enum LogType { Error, Assert, Warning, Log, Exception }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogWarning(object message) => Console.WriteLine("[Warning] " + message);
        public static void LogError(object message) => Console.Error.WriteLine("[Error] " + message);
        public static void LogException(Exception e) => Console.Error.WriteLine("[Exception] " + e);
    }

    // Teclado simulado: las pruebas y el anfitrión pulsan teclas; la pulsación cuenta en el frame siguiente.
    public static class Input
    {
        static readonly HashSet<KeyCode> s_held = new HashSet<KeyCode>();
        static readonly Dictionary<KeyCode, int> s_downFrame = new Dictionary<KeyCode, int>();
        static readonly Dictionary<KeyCode, int> s_upFrame = new Dictionary<KeyCode, int>();
        static readonly Dictionary<string, float> s_axes = new Dictionary<string, float>();

        public static Vector3 mousePosition { get; set; }
        public static Vector2 mouseScrollDelta { get; set; }
        // Ejes como "Mouse X", "Mouse Y" o "Mouse ScrollWheel": el valor dado dura hasta que se cambia.
        public static float GetAxis(string axisName) => s_axes.TryGetValue(axisName, out float v) ? v : 0f;
        public static void SetAxis(string axisName, float value) => s_axes[axisName] = value;
        public static bool GetKey(KeyCode key) => s_held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => s_downFrame.TryGetValue(key, out int f) && f == Time.frameCount;
        public static bool GetKeyUp(KeyCode key) => s_upFrame.TryGetValue(key, out int f) && f == Time.frameCount;
        public static bool GetMouseButton(int button) => GetKey(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonDown(int button) => GetKeyDown(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonUp(int button) => GetKeyUp(KeyCode.Mouse0 + button);

        // Pulsa (y mantiene) una tecla para el frame siguiente.
        public static void Press(KeyCode key)
        {
            s_held.Add(key);
            s_downFrame[key] = Time.frameCount + 1;
        }
        public static void Release(KeyCode key)
        {
            if (s_held.Remove(key))
                s_upFrame[key] = Time.frameCount + 1;
        }
    }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        LeftBracket = 91, Backslash, RightBracket,
        Delete = 127,
        Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
        KeypadPeriod, KeypadDivide, KeypadMultiply, KeypadMinus, KeypadPlus, KeypadEnter, KeypadEquals,
        UpArrow = 273, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        Mouse0 = 323, Mouse1, Mouse2, Mouse3, Mouse4
    }
}

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType { Direct3D11 = 2, Null = 4, OpenGLCore = 17, Vulkan = 21 }
}

namespace UnityEngine
{
    public static class Random
    {
        /// <summary>
        /// Fixed seed, so every run draws the same sequence until InitState is called; Unity does
        /// not start from a fixed seed.
        /// </summary>
        static System.Random s_random = new System.Random(12345);
        public static void InitState(int seed) => s_random = new System.Random(seed);
        public static int Range(int min, int max) => max <= min ? min : s_random.Next(min, max);
        /// <summary>
        /// NextDouble stays below 1, so max is never returned; Unity's float Range and value can
        /// return max.
        /// </summary>
        public static float Range(float min, float max) => min + (float)s_random.NextDouble() * (max - min);
        public static float value => (float)s_random.NextDouble();
    }
}
