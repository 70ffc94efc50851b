// A plain stand-in for the Unity player: the frame loop, time, application, screen, cursor,
// PlayerPrefs and Resources, written from how the game's scripts call them. There is no renderer
// and no sound output. Engine is the host's handle: Boot, Frame, Run and Reset.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public static class Engine
    {
        internal static readonly List<GameObject> objects = new List<GameObject>();
        internal static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        internal static readonly List<Coroutine> coroutines = new List<Coroutine>();
        internal static readonly List<Object> pendingDestroy = new List<Object>();
        public static bool QuitRequested { get; internal set; }

        /// <summary>Runs the assembly's [RuntimeInitializeOnLoadMethod] methods, as the player does at start.</summary>
        public static void Boot(Assembly game)
        {
            foreach (var t in game.GetTypes())
                foreach (var m in t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                    if (m.IsDefined(typeof(RuntimeInitializeOnLoadMethodAttribute))) m.Invoke(null, null);
        }

        /// <summary>Ends every object and forgets all state, so that a new Boot starts afresh.</summary>
        public static void Reset()
        {
            pendingDestroy.AddRange(objects.Where(g => g.transform.parent == null));
            FlushDestroys();
            coroutines.Clear();
            RenderPipelineManager.Clear();
            PlayerPrefs.Reload();
            Time.Reset();
            Keyboard.current.Reset(); Mouse.current.Reset();
            QuitRequested = false;
            Application.targetFrameRate = -1;
            Screen.SetResolution(1920, 1080, FullScreenMode.FullScreenWindow);
        }

        /// <summary>
        /// Time here moves by a fixed step each frame, not by measured time. With targetFrameRate
        /// 30 a frame is 1/30 s. With the default of -1 the step falls back to 60 frames a second,
        /// so 1/60 s, whatever the wall clock does.
        /// </summary>
        public static float FrameStep => 1f / (Application.targetFrameRate > 0 ? Application.targetFrameRate : 60);

        /// <summary>Input, Update, coroutines, LateUpdate, camera callbacks, then destroys.</summary>
        public static void Frame()
        {
            Time.Advance(FrameStep);
            Keyboard.current.Advance(); Mouse.current.Advance();
            Canvas.ForceUpdateCanvases();
            foreach (var b in Live()) if (b.isActiveAndEnabled) b.Message("Update");
            foreach (var c in coroutines.ToArray())
                if (!c.stopped && c.frame < Time.frameCount && c.Step()) c.stopped = true;
            coroutines.RemoveAll(c => c.stopped);
            foreach (var b in Live()) if (b.isActiveAndEnabled) b.Message("LateUpdate");
            RenderPipelineManager.RenderCameras();
            // Destroy requests are applied here, after the camera callbacks. Unity applies them
            // after the current Update loop but before rendering.
            FlushDestroys();
        }

        /// <summary>Runs frames for the given seconds of unscaled time.</summary>
        public static void Run(float seconds)
        {
            for (float t = 0; t < seconds - 1e-4f && !QuitRequested; t += FrameStep) Frame();
        }

        static MonoBehaviour[] Live() => behaviours.Where(b => !b.destroyed && b.awoken && b.isActiveAndEnabled).ToArray();

        internal static void Register(MonoBehaviour mb)
        {
            behaviours.Add(mb);
            if (mb.gameObject.activeInHierarchy) { mb.awoken = true; mb.Message("Awake"); }
        }

        internal static void ActiveChanged(GameObject g, bool nowActive)
        {
            foreach (var c in g.components.ToArray())
                if (c is MonoBehaviour mb)
                {
                    // Becoming active sends Awake only the first time, and this method sends no
                    // OnEnable. Unity sends OnEnable each time an enabled behaviour's object
                    // becomes active.
                    if (nowActive && !mb.awoken) { mb.awoken = true; mb.Message("Awake"); }
                    else if (!nowActive && mb.awoken && mb.enabled) { mb.Message("OnDisable"); StopCoroutines(mb); }
                }
            foreach (var ch in g.transform.children.ToArray()) if (ch.gameObject.activeSelf) ActiveChanged(ch.gameObject, nowActive);
        }

        static void StopCoroutines(MonoBehaviour mb) { foreach (var c in coroutines) if (c.owner == (object)mb) c.stopped = true; }

        static void FlushDestroys()
        {
            while (pendingDestroy.Count > 0)
            {
                var list = pendingDestroy.ToArray();
                pendingDestroy.Clear();
                foreach (var o in list)
                {
                    if (o.destroyed) continue;
                    if (o is GameObject g) { g.transform.parent?.children.Remove(g.transform); Kill(g, g.activeInHierarchy); }
                    else { o.destroyed = true; if (o is Component c) c.gameObject.components.Remove(c); }
                }
            }
            objects.RemoveAll(g => g.destroyed);
            behaviours.RemoveAll(b => b.destroyed);
        }

        static void Kill(GameObject g, bool active)
        {
            foreach (var ch in g.transform.children.ToArray()) Kill(ch.gameObject, active && ch.gameObject.activeSelf);
            foreach (var c in g.components.ToArray())
            {
                if (c is MonoBehaviour mb && mb.awoken)
                {
                    if (active && mb.enabled) mb.Message("OnDisable");
                    mb.Message("OnDestroy");
                    StopCoroutines(mb);
                }
                c.destroyed = true;
            }
            g.destroyed = true;
        }

        /// <summary>Every GameObject in hierarchy order: roots as created, then children by sibling index.</summary>
        public static IEnumerable<GameObject> Hierarchy()
        {
            IEnumerable<GameObject> Walk(Transform t) => new[] { t.gameObject }.Concat(t.children.ToArray().SelectMany(Walk));
            return objects.Where(g => g.transform.parent == null && !g.destroyed).ToArray().SelectMany(g => Walk(g.transform));
        }
    }

    public static class Time
    {
        public static float deltaTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static float time { get; private set; }
        public static int frameCount { get; private set; }
        public static float timeScale = 1;

        internal static void Advance(float dt)
        {
            unscaledDeltaTime = dt; deltaTime = dt * timeScale;
            time += deltaTime; frameCount++;
        }
        internal static void Reset() { deltaTime = unscaledDeltaTime = time = 0; timeScale = 1; frameCount = 0; }
    }

    public static class Application
    {
        public static int targetFrameRate = -1;
        public static bool isEditor => false;
        public static void Quit() { Engine.QuitRequested = true; }
    }

    public static class QualitySettings { public static int vSyncCount = 1; }

    public enum FullScreenMode { ExclusiveFullScreen, FullScreenWindow, MaximizedWindow, Windowed }

    public static class Screen
    {
        public static int width { get; private set; } = 1920;
        public static int height { get; private set; } = 1080;
        public static FullScreenMode fullScreenMode { get; private set; } = FullScreenMode.FullScreenWindow;
        /// <summary>
        /// The new size and mode show at once in width, height and fullScreenMode. Unity applies a
        /// resolution change only when the current frame has finished.
        /// </summary>
        public static void SetResolution(int w, int h, FullScreenMode mode) { width = w; height = h; fullScreenMode = mode; }
    }

    public class Display
    {
        public static Display main { get; } = new Display();
        /// <summary>
        /// These are fixed values in this stub, whereas Unity reports the monitor's native
        /// resolution.
        /// </summary>
        public int systemWidth => 1920;
        public int systemHeight => 1080;
    }

    public enum CursorLockMode { None, Locked, Confined }

    public static class Cursor
    {
        /// <summary>
        /// These are only stored values that the game can read back, while Unity also locks or
        /// hides the operating system's cursor when they are set.
        /// </summary>
        public static CursorLockMode lockState;
        public static bool visible = true;
    }

    public static class Debug
    {
        public static void LogWarning(object m) => Console.Error.WriteLine(m);
    }

    /// <summary>Kept in a file under the user's data folder (XDG_DATA_HOME, else ~/.local/share).</summary>
    public static class PlayerPrefs
    {
        static Dictionary<string, string> values;

        static string FilePath
        {
            get
            {
                var home = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
                if (string.IsNullOrEmpty(home)) home = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "share");
                return Path.Combine(home, "unity-stand-in", "PlayerPrefs.txt");
            }
        }
        static Dictionary<string, string> Values
        {
            get
            {
                if (values != null) return values;
                values = new Dictionary<string, string>();
                if (File.Exists(FilePath))
                    foreach (var l in File.ReadAllLines(FilePath)) { int i = l.IndexOf('='); if (i > 0) values[l.Substring(0, i)] = l.Substring(i + 1); }
                return values;
            }
        }
        internal static void Reload() { values = null; }

        public static int GetInt(string k, int def = 0) => Values.TryGetValue(k, out var v) && int.TryParse(v, out int r) ? r : def;
        public static float GetFloat(string k, float def = 0) => Values.TryGetValue(k, out var v) && float.TryParse(v, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float r) ? r : def;
        public static void SetInt(string k, int v) { Values[k] = v.ToString(); }
        public static void SetFloat(string k, float v) { Values[k] = v.ToString("R", System.Globalization.CultureInfo.InvariantCulture); }
        /// <summary>
        /// Prefs reach the file only through this call. Unity also writes them when the application
        /// quits, but Quit in this stub only sets the flag.
        /// </summary>
        public static void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            File.WriteAllLines(FilePath, Values.Select(kv => kv.Key + "=" + kv.Value));
        }
    }

    public class TextAsset : Object
    {
        public string text { get; }
        public TextAsset(string text) { this.text = text; }
    }

    public static class JsonUtility
    {
        /// <summary>
        /// System.Text.Json fills public fields and public properties and ignores private fields
        /// marked for serialization, whereas Unity's JsonUtility reads serialized fields, private
        /// ones included, and no properties.
        /// </summary>
        public static T FromJson<T>(string json) => System.Text.Json.JsonSerializer.Deserialize<T>(json, new System.Text.Json.JsonSerializerOptions { IncludeFields = true });
    }

    /// <summary>Reads the Resources folder beside the program: PNG textures, text assets and .shader files.</summary>
    public static class Resources
    {
        static readonly Dictionary<string, Object> cache = new Dictionary<string, Object>();
        internal static string Root => Path.Combine(AppContext.BaseDirectory, "Resources");

        public static T Load<T>(string path) where T : Object
        {
            string key = typeof(T).Name + ":" + path;
            if (!cache.TryGetValue(key, out var o)) cache[key] = o = LoadFile(path, typeof(T));
            return o as T;
        }

        static Object LoadFile(string path, Type t)
        {
            string f = Path.Combine(Root, path);
            if (t == typeof(Texture2D) && File.Exists(f + ".png")) return Texture2D.FromPng(File.ReadAllBytes(f + ".png"), Path.GetFileName(path));
            if (t == typeof(TextAsset))
                foreach (var ext in new[] { ".txt", ".json", ".bytes" })
                    if (File.Exists(f + ext)) return new TextAsset(File.ReadAllText(f + ext)) { name = Path.GetFileName(path) };
            // Fonts and audio clips have no files here, so they load as null, as a missing asset does.
            return null;
        }

        public static T[] LoadAll<T>(string path) where T : Object
        {
            var dir = Path.Combine(Root, path);
            if (!Directory.Exists(dir)) return new T[0];
            return Directory.GetFiles(dir).Select(f => Load<T>(Path.Combine(path, Path.GetFileNameWithoutExtension(f))))
                .Where(o => o != null).Distinct().ToArray();
        }

        public static T GetBuiltinResource<T>(string path) where T : Object
            => typeof(T) == typeof(Font) ? (T)(Object)new Font(Path.GetFileNameWithoutExtension(path)) : null;
    }
}
