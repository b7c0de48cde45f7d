// Stand-in for the Unity engine (UnityEngine): keyboard and mouse input, time, screen, display,
// cursor, quality settings and application values, fed by the host once per frame.
using System;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine
{
    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        UpArrow = 273, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        Mouse0 = 323, Mouse1, Mouse2,
    }

    public static class Input
    {
        static readonly HashSet<KeyCode> held = new HashSet<KeyCode>(), before = new HashSet<KeyCode>();
        static readonly Dictionary<string, float> axes = new Dictionary<string, float>();
        public static Vector2 mouseScrollDelta { get; private set; }
        public static Vector3 mousePosition { get; set; } = new Vector3(960, 540, 0);

        // --- host side: set what is held, then call EndFrame after each frame ---
        public static void SetKey(KeyCode key, bool down) { if (down) held.Add(key); else held.Remove(key); }
        public static void SetMouse(float dx, float dy) { axes["Mouse X"] = dx; axes["Mouse Y"] = dy; }
        public static void SetScroll(float delta) { mouseScrollDelta = new Vector2(0, delta); axes["Mouse ScrollWheel"] = delta * 0.1f; }
        public static void EndFrame()
        {
            before.Clear(); before.UnionWith(held);
            axes.Clear(); mouseScrollDelta = Vector2.zero;
        }
        public static void Reset() { held.Clear(); EndFrame(); }

        public static bool GetKey(KeyCode key) => held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => held.Contains(key) && !before.Contains(key);
        public static bool GetKeyUp(KeyCode key) => !held.Contains(key) && before.Contains(key);
        public static bool GetMouseButton(int button) => GetKey(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonDown(int button) => GetKeyDown(KeyCode.Mouse0 + button);
        public static float GetAxisRaw(string name) => axes.TryGetValue(name, out float v) ? v : 0f;
        /// <summary>
        /// This gives the raw value, with none of the smoothing Unity applies to keyboard and
        /// joystick axes.
        /// </summary>
        public static float GetAxis(string name) => GetAxisRaw(name);
    }

    public static class Time
    {
        public static float time { get; private set; }
        public static float deltaTime { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static float realtimeSinceStartup { get; private set; }

        /// <summary>Host side: starts the next frame, dt seconds after the last.</summary>
        public static void Advance(float dt)
        {
            deltaTime = unscaledDeltaTime = dt;
            time += dt; unscaledTime += dt; realtimeSinceStartup += dt;
        }
    }

    public enum FullScreenMode { ExclusiveFullScreen = 0, FullScreenWindow = 1, MaximizedWindow = 2, Windowed = 3 }

    public static class Screen
    {
        public static int width { get; private set; } = 1920;
        public static int height { get; private set; } = 1080;
        public static FullScreenMode fullScreenMode { get; private set; } = FullScreenMode.Windowed;
        /// <summary>
        /// The new size and mode take effect at once here; in Unity a resolution switch happens
        /// when the current frame ends.
        /// </summary>
        public static void SetResolution(int w, int h, FullScreenMode mode) { width = w; height = h; fullScreenMode = mode; }
    }

    public class Display
    {
        /// <summary>
        /// The size is fixed at 1920 by 1080 here, whereas Unity reports the monitor's native
        /// resolution.
        /// </summary>
        public int systemWidth { get; } = 1920;
        public int systemHeight { get; } = 1080;
        public static Display main { get; } = new Display();
    }

    public enum CursorLockMode { None = 0, Locked = 1, Confined = 2 }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;
    }

    public static class QualitySettings
    {
        public static int vSyncCount { get; set; } = 1;
    }

    public static class Application
    {
        public static int targetFrameRate { get; set; } = 60;
        /// <summary>The game's save folder: TRUEDESKTOP_BASE if set, else the working directory.</summary>
        public static string persistentDataPath => Environment.GetEnvironmentVariable("TRUEDESKTOP_BASE") ?? Directory.GetCurrentDirectory();
    }
}

namespace UnityEngine.SceneManagement
{
    public static class SceneUtility
    {
        /// <summary>The scene paths of the build, in build-index order, as the host sets them.</summary>
        public static readonly System.Collections.Generic.List<string> BuildScenes = new System.Collections.Generic.List<string>();
        public static string GetScenePathByBuildIndex(int buildIndex) =>
            buildIndex >= 0 && buildIndex < BuildScenes.Count ? BuildScenes[buildIndex] : "";
    }
}
