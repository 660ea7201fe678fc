// Plain stand-in for Unity's core UnityEngine API: Object, Debug, Application, Mathf, Color, ColorUtility,
// Vector2, Rect, RectOffset, SerializeField, Texture/Texture2D/Font, ScriptableObject, Resources, KeyCode.
// Only the members the plug-in calls, each doing the plain real thing.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Unlike Unity's Object, which overrides == and the bool conversion so that a destroyed object
    /// compares equal to null, this stub keeps plain reference equality.
    /// </summary>
    public class Object
    {
        public virtual string name { get; set; } = "";
        internal string assetPath; // project-relative path when loaded from a file

        public override string ToString() => $"{name} ({GetType().FullName})";
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }

    public static class Debug
    {
        static readonly object Gate = new object();

        static void Write(string prefix, object message)
        {
            lock (Gate) Console.Error.WriteLine(prefix + " " + message);
        }

        public static void Log(object message) => Write("[Log]", message);
        public static void LogWarning(object message) => Write("[Warning]", message);
        public static void LogError(object message) => Write("[Error]", message);
    }

    public static class Application
    {
        public static string dataPath { get; internal set; } = Path.Combine(Directory.GetCurrentDirectory(), "Assets");

        /// <summary>
        /// Writes the URL to standard output, whereas Unity opens it in the default browser.
        /// </summary>
        public static void OpenURL(string url) => Console.Out.WriteLine("[OpenURL] " + url);
    }

    public static class Mathf
    {
        public static int CeilToInt(float f) => (int)Math.Ceiling(f);
        public static int RoundToInt(float f) => (int)Math.Round(f, MidpointRounding.ToEven);
        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
        public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
        public static float Clamp01(float value) => Clamp(value, 0f, 1f);
        public static float Max(float a, float b) => a > b ? a : b;
        public static int Max(int a, int b) => a > b ? a : b;
        public static float Min(float a, float b) => a < b ? a : b;
        public static int Min(int a, int b) => a < b ? a : b;
    }

    [Serializable]
    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public Color(float r, float g, float b) : this(r, g, b, 1f) { }

        public static Color clear => new Color(0, 0, 0, 0);
        public static Color white => new Color(1, 1, 1, 1);
        public static Color red => new Color(1, 0, 0, 1);
        public static Color yellow => new Color(1, 0.92156863f, 0.015686275f, 1);
        public static Color cyan => new Color(0, 1, 1, 1);
        public static Color gray => new Color(0.5f, 0.5f, 0.5f, 1);

        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "RGBA({0:F3}, {1:F3}, {2:F3}, {3:F3})", r, g, b, a);
    }

    public static class ColorUtility
    {
        // "#RGB", "#RRGGBB", "#RRGGBBAA" and a few colour names, as Unity accepts them.
        public static bool TryParseHtmlString(string htmlString, out Color color)
        {
            color = new Color(0, 0, 0, 1);
            if (string.IsNullOrEmpty(htmlString)) return false;
            // Only these names are known here, so colour names that Unity accepts, such as blue,
            // green or magenta, give false in this stub.
            var names = new Dictionary<string, Color>(StringComparer.OrdinalIgnoreCase)
            {
                ["red"] = Color.red, ["cyan"] = Color.cyan, ["white"] = Color.white, ["black"] = new Color(0, 0, 0, 1),
                ["yellow"] = Color.yellow, ["gray"] = Color.gray, ["grey"] = Color.gray, ["clear"] = Color.clear,
            };
            if (names.TryGetValue(htmlString, out color)) return true;
            if (htmlString[0] != '#') return false;
            string hex = htmlString.Substring(1);
            if (hex.Length == 3 || hex.Length == 4) hex = string.Concat(hex.Select(c => new string(c, 2)));
            if (hex.Length == 6) hex += "FF";
            if (hex.Length != 8 || !uint.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out uint v)) return false;
            color = new Color(((v >> 24) & 0xFF) / 255f, ((v >> 16) & 0xFF) / 255f, ((v >> 8) & 0xFF) / 255f, (v & 0xFF) / 255f);
            return true;
        }
    }

    [Serializable]
    public struct Vector2 : IEquatable<Vector2>
    {
        public float x, y;

        public Vector2(float x, float y) { this.x = x; this.y = y; }

        public static Vector2 zero => new Vector2(0, 0);

        public bool Equals(Vector2 other) => x == other.x && y == other.y;
        public override bool Equals(object obj) => obj is Vector2 v && Equals(v);
        public override int GetHashCode() => HashCode.Combine(x, y);
        /// <summary>
        /// Compares both components exactly, whereas Unity's Vector2 == treats vectors closer than
        /// a tiny epsilon as equal.
        /// </summary>
        public static bool operator ==(Vector2 a, Vector2 b) => a.Equals(b);
        public static bool operator !=(Vector2 a, Vector2 b) => !a.Equals(b);

        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:F2}, {1:F2})", x, y);
    }

    [Serializable]
    public struct Rect : IEquatable<Rect>
    {
        public float x, y, width, height;

        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public Rect(Vector2 position, Vector2 size) : this(position.x, position.y, size.x, size.y) { }

        public static Rect zero => new Rect(0, 0, 0, 0);
        public float xMax => x + width;
        public float yMax => y + height;

        public bool Contains(Vector2 point) => point.x >= x && point.x < xMax && point.y >= y && point.y < yMax;

        public bool Equals(Rect other) => x == other.x && y == other.y && width == other.width && height == other.height;
        public override bool Equals(object obj) => obj is Rect r && Equals(r);
        public override int GetHashCode() => HashCode.Combine(x, y, width, height);
        public static bool operator ==(Rect a, Rect b) => a.Equals(b);
        public static bool operator !=(Rect a, Rect b) => !a.Equals(b);

        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "(x:{0:F2}, y:{1:F2}, width:{2:F2}, height:{3:F2})", x, y, width, height);
    }

    [Serializable]
    public class RectOffset
    {
        public int left, right, top, bottom;

        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }

        public int horizontal => left + right;
        public int vertical => top + bottom;

        internal RectOffset Copy() => new RectOffset(left, right, top, bottom);
    }

    public class Texture : Object
    {
        public virtual int width { get; internal set; }
        public virtual int height { get; internal set; }
    }

    public class Texture2D : Texture
    {
        public Texture2D(int width, int height) { this.width = width; this.height = height; }
    }

    public class Font : Object { }

    public class ScriptableObject : Object
    {
        // Creates the object and sends it OnEnable, as Unity does.
        public static T CreateInstance<T>() where T : ScriptableObject
        {
            var obj = (T)Activator.CreateInstance(typeof(T), nonPublic: true);
            // Unity calls Awake before OnEnable on a new ScriptableObject, but this stub sends
            // only OnEnable.
            UnityStandIn.EditorLoop.SendMessage(obj, "OnEnable");
            return obj;
        }
    }

    public static class Resources
    {
        // Files in folders named Resources under Application.dataPath and the program's base directory,
        // matched by their path relative to that folder, without extension.
        public static T Load<T>(string path) where T : Object
        {
            foreach (string folder in UnityStandIn.AssetFiles.ResourceFolders())
            {
                string dir = Path.GetDirectoryName(Path.Combine(folder, path));
                string stem = Path.GetFileName(path);
                if (!Directory.Exists(dir)) continue;
                foreach (string file in Directory.EnumerateFiles(dir, stem + ".*"))
                {
                    if (file.EndsWith(".meta", StringComparison.OrdinalIgnoreCase)) continue;
                    if (Path.GetFileNameWithoutExtension(file) != stem) continue;
                    if (UnityStandIn.AssetFiles.LoadFile(typeof(T), file, null) is T asset) return asset;
                }
            }
            return null;
        }
    }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32, Delete = 127,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        KeypadEnter = 271, UpArrow = 273, DownArrow = 274, RightArrow = 275, LeftArrow = 276,
    }
}

namespace UnityStandIn
{
    using UnityEngine;

    // Loads asset files (textures, fonts, others as plain objects) as the plain Unity objects that stand for them.
    internal static class AssetFiles
    {
        static readonly Dictionary<string, List<string>> FoldersByRoot = new Dictionary<string, List<string>>();

        internal static void Reset() { lock (FoldersByRoot) FoldersByRoot.Clear(); }

        internal static IEnumerable<string> ResourceFolders()
        {
            var result = new List<string>();
            foreach (string root in new[] { Application.dataPath, AppContext.BaseDirectory })
            {
                if (string.IsNullOrEmpty(root) || !Directory.Exists(root)) continue;
                lock (FoldersByRoot)
                {
                    if (!FoldersByRoot.TryGetValue(root, out var list))
                    {
                        try { list = Directory.EnumerateDirectories(root, "Resources", SearchOption.AllDirectories).ToList(); }
                        catch (Exception) { list = new List<string>(); }
                        FoldersByRoot[root] = list;
                    }
                    result.AddRange(list);
                }
            }
            return result;
        }

        internal static Object LoadFile(Type type, string fullPath, string assetPath)
        {
            if (!File.Exists(fullPath)) return null;
            string ext = Path.GetExtension(fullPath).ToLowerInvariant();
            Object obj;
            // Image files load as 0 by 0 textures and fonts as empty Font objects, because the
            // file contents are never read; in Unity a loaded texture has its real width and
            // height.
            if (ext == ".png" || ext == ".jpg" || ext == ".jpeg" || ext == ".psd" || ext == ".tga")
                obj = new Texture2D(0, 0);
            else if (ext == ".ttf" || ext == ".otf")
                obj = new Font();
            else
                obj = new Object();
            if (!type.IsInstanceOfType(obj)) return null;
            obj.name = Path.GetFileNameWithoutExtension(fullPath);
            obj.assetPath = assetPath;
            return obj;
        }
    }
}
