// Plain stand-in for Unity's UnityEditor API around windows and the project: EditorWindow, EditorPrefs
// (kept in <project>/Library/EditorPrefs.json), EditorApplication, AssemblyReloadEvents, AssetDatabase,
// EditorUtility, GenericMenu, DragAndDrop, [MenuItem] and [InitializeOnLoad].
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Encodings.Web;
using System.Text.Json;
using UnityEngine;

namespace UnityEditor
{
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public sealed class MenuItem : Attribute
    {
        public string menuItem;
        public MenuItem(string itemName) { menuItem = itemName; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class InitializeOnLoadAttribute : Attribute { }

    public class EditorWindow : ScriptableObject
    {
        // Open windows, in the order they were shown: the editor loop draws these.
        internal static readonly List<EditorWindow> Open = new List<EditorWindow>();
        internal string focusedControl = "";
        internal List<UnityStandIn.Control> lastScreen = new List<UnityStandIn.Control>();

        public static EditorWindow focusedWindow { get; internal set; }

        public Rect position { get; set; } = new Rect(0, 0, 800, 600);
        public Vector2 minSize { get; set; }
        public GUIContent titleContent { get; set; }

        protected EditorWindow() { titleContent = new GUIContent(GetType().Name); }

        public static T GetWindow<T>() where T : EditorWindow => GetWindow<T>(null);

        // The open window of that type, or a new one shown with the title.
        public static T GetWindow<T>(string title) where T : EditorWindow
        {
            var window = Open.OfType<T>().FirstOrDefault();
            if (window == null)
            {
                window = CreateInstance<T>();
                if (title != null) window.titleContent = new GUIContent(title);
                window.Show();
            }
            else if (title != null) window.titleContent = new GUIContent(title);
            focusedWindow = window;
            return window;
        }

        public void Show()
        {
            if (!Open.Contains(this)) Open.Add(this);
            focusedWindow = this;
        }

        /// <summary>
        /// Unity's ShowPopup opens a borderless window, but here it is an ordinary Show.
        /// </summary>
        public void ShowPopup() => Show();

        public void Repaint() { } // every open window is drawn each frame

        public void Close()
        {
            if (!Open.Remove(this)) return;
            if (focusedWindow == this) focusedWindow = Open.LastOrDefault();
            UnityStandIn.EditorLoop.SendMessage(this, "OnDisable");
            UnityStandIn.EditorLoop.SendMessage(this, "OnDestroy");
        }
    }

    public static class EditorPrefs
    {
        static readonly object Gate = new object();
        static Dictionary<string, object> values = new Dictionary<string, object>();
        static string file;

        internal static void Load(string path)
        {
            lock (Gate)
            {
                file = path;
                values = new Dictionary<string, object>();
                if (!File.Exists(path)) return;
                try
                {
                    using var doc = JsonDocument.Parse(File.ReadAllText(path));
                    foreach (var p in doc.RootElement.EnumerateObject())
                    {
                        switch (p.Value.ValueKind)
                        {
                            case JsonValueKind.String: values[p.Name] = p.Value.GetString(); break;
                            case JsonValueKind.True: case JsonValueKind.False: values[p.Name] = p.Value.GetBoolean(); break;
                            case JsonValueKind.Number:
                                if (p.Value.TryGetInt32(out int i)) values[p.Name] = i; else values[p.Name] = p.Value.GetSingle();
                                break;
                        }
                    }
                }
                catch (Exception e) { Debug.LogWarning("[EditorPrefs] Could not read " + path + ": " + e.Message); }
            }
        }

        static T Get<T>(string key, T defaultValue)
        {
            lock (Gate) return key != null && values.TryGetValue(key, out object v) && v is T t ? t : defaultValue;
        }

        static void Set(string key, object value)
        {
            lock (Gate)
            {
                if (value == null) values.Remove(key); else values[key] = value;
                if (file == null) return;
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                File.WriteAllText(file, JsonSerializer.Serialize(values, new JsonSerializerOptions { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }));
            }
        }

        public static string GetString(string key) => Get(key, "");
        public static string GetString(string key, string defaultValue) => Get(key, defaultValue);
        public static void SetString(string key, string value) => Set(key, value ?? "");
        public static int GetInt(string key) => Get(key, 0);
        public static int GetInt(string key, int defaultValue) => Get(key, defaultValue);
        public static void SetInt(string key, int value) => Set(key, value);
        public static bool GetBool(string key) => Get(key, false);
        public static bool GetBool(string key, bool defaultValue) => Get(key, defaultValue);
        public static void SetBool(string key, bool value) => Set(key, value);
        public static void DeleteKey(string key) => Set(key, null);
    }

    public static class EditorApplication
    {
        public delegate void CallbackFunction();

        static readonly System.Diagnostics.Stopwatch Clock = System.Diagnostics.Stopwatch.StartNew();

        public static CallbackFunction update;
        public static CallbackFunction delayCall;

        /// <summary>
        /// Counts from when this stub's stopwatch starts at class initialisation, not from the
        /// start of the editor as in Unity.
        /// </summary>
        public static double timeSinceStartup => Clock.Elapsed.TotalSeconds;
        /// <summary>
        /// Fixed at false because this stub has no play mode, whereas Unity reports true while
        /// playing or entering play mode.
        /// </summary>
        public static bool isPlayingOrWillChangePlaymode => false;
    }

    public static class AssemblyReloadEvents
    {
        public delegate void AssemblyReloadCallback();

        public static event AssemblyReloadCallback beforeAssemblyReload;

        internal static void RaiseBeforeAssemblyReload()
        {
            foreach (AssemblyReloadCallback handler in beforeAssemblyReload?.GetInvocationList() ?? Array.Empty<Delegate>())
                UnityStandIn.EditorLoop.Guard(() => handler());
        }

        internal static void Clear() => beforeAssemblyReload = null;
    }

    public static class AssetDatabase
    {
        // Path relative to the project folder ("Assets/…", "Packages/…").
        public static T LoadAssetAtPath<T>(string assetPath) where T : UnityEngine.Object
        {
            if (string.IsNullOrEmpty(assetPath)) return null;
            string full = Path.Combine(Path.GetDirectoryName(Application.dataPath), assetPath);
            // Each call creates a new object, whereas Unity hands back the same loaded instance
            // for the same asset.
            return UnityStandIn.AssetFiles.LoadFile(typeof(T), full, assetPath) as T;
        }

        public static string GetAssetPath(UnityEngine.Object assetObject)
        {
            if (assetObject is MonoScript script) return script.FindPath();
            return assetObject?.assetPath ?? "";
        }
    }

    public static class EditorUtility
    {
        public static bool DisplayDialog(string title, string message, string ok) => DisplayDialog(title, message, ok, "");

        public static bool DisplayDialog(string title, string message, string ok, string cancel)
        {
            Console.Out.WriteLine($"[Dialog] {title}: {message}");
            // Prints the dialog and returns true as if ok were pressed; Unity shows a modal dialog
            // and returns the user's choice.
            return true;
        }

        /// <summary>
        /// Prints the path, whereas Unity opens the folder in the system file browser.
        /// </summary>
        public static void RevealInFinder(string path) => Console.Out.WriteLine("[Reveal] " + path);
    }

    public sealed class GenericMenu
    {
        public delegate void MenuFunction();

        internal readonly List<(GUIContent content, bool on, MenuFunction func)> items = new List<(GUIContent, bool, MenuFunction)>();

        public void AddItem(GUIContent content, bool on, MenuFunction func) => items.Add((content, on, func));

        public void ShowAsContext() { } // the menu keeps its items; nothing is shown
    }

    public enum DragAndDropVisualMode { None = 0, Copy = 1, Link = 2, Generic = 4, Move = 16, Rejected = 32 }

    public static class DragAndDrop
    {
        public static string[] paths { get; set; } = Array.Empty<string>();
        public static DragAndDropVisualMode visualMode { get; set; }
        internal static bool accepted;

        public static void AcceptDrag() => accepted = true;
    }
}
