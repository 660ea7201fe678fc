// Plain stand-in for Unity's immediate-mode GUI: UnityEngine GUI, GUILayout, GUILayoutUtility, GUIUtility,
// GUIContent, GUIStyle, GUISkin, Event, and UnityEditor EditorGUI, EditorGUILayout, EditorStyles, EditorGUIUtility.
// Drawing calls record the controls into the current window's pass (read by EditorLoop.Screen) and take the
// pending input of the editor loop; layout is plain (every rect is the whole window) and style metrics are
// simple estimates from the font size.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;

namespace UnityEngine
{
    public enum EventType
    {
        MouseDown = 0, MouseUp = 1, MouseMove = 2, MouseDrag = 3, KeyDown = 4, KeyUp = 5, ScrollWheel = 6,
        Repaint = 7, Layout = 8, DragUpdated = 9, DragPerform = 10, Ignore = 11, Used = 12,
        ValidateCommand = 13, ExecuteCommand = 14, DragExited = 15, ContextClick = 16,
    }

    public class Event
    {
        public static Event current { get; internal set; }

        public EventType type { get; set; }
        public Vector2 mousePosition { get; set; }
        public KeyCode keyCode { get; set; }
        public bool shift { get; set; }

        public void Use() => type = EventType.Used;
    }

    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum ImagePosition { ImageLeft, ImageAbove, ImageOnly, TextOnly }
    public enum ScaleMode { StretchToFill, ScaleAndCrop, ScaleToFit }

    public class GUIContent
    {
        public string text = "";
        public Texture image;
        public string tooltip = "";
        internal string iconName; // engine icon asked for by EditorGUIUtility.IconContent

        public static GUIContent none => new GUIContent("");

        public GUIContent() { }
        public GUIContent(string text) { this.text = text ?? ""; }
        public GUIContent(Texture image) { this.image = image; }
        public GUIContent(string text, Texture image) : this(text) { this.image = image; }
        public GUIContent(string text, Texture image, string tooltip) : this(text, image) { this.tooltip = tooltip ?? ""; }
        public GUIContent(string text, string tooltip) : this(text) { this.tooltip = tooltip ?? ""; }
        public GUIContent(GUIContent src) { text = src.text; image = src.image; tooltip = src.tooltip; iconName = src.iconName; }
    }

    public class GUIStyleState
    {
        public Color textColor = new Color(0, 0, 0, 1);

        internal GUIStyleState Copy() => new GUIStyleState { textColor = textColor };
    }

    public class GUIStyle
    {
        public string name = "";
        public int fontSize;
        public bool richText;
        public bool wordWrap;
        public Font font;
        public GUIStyleState normal = new GUIStyleState();
        public TextAnchor alignment;
        public FontStyle fontStyle;
        public RectOffset padding = new RectOffset();
        public RectOffset margin = new RectOffset();
        public ImagePosition imagePosition;
        public float fixedWidth;
        public float fixedHeight;
        public Vector2 contentOffset;

        public GUIStyle() { }

        public GUIStyle(GUIStyle other)
        {
            if (other == null) return;
            name = other.name; fontSize = other.fontSize; richText = other.richText; wordWrap = other.wordWrap; font = other.font;
            normal = other.normal.Copy(); alignment = other.alignment; fontStyle = other.fontStyle;
            padding = other.padding.Copy(); margin = other.margin.Copy(); imagePosition = other.imagePosition;
            fixedWidth = other.fixedWidth; fixedHeight = other.fixedHeight; contentOffset = other.contentOffset;
        }

        // Font size 0 means Unity's default size, taken as 12 for the estimates.
        float Size => fontSize > 0 ? fontSize : 12;
        float CharWidth => Size * 0.6f;

        public float lineHeight => (float)Math.Round(Size * 1.3f);

        string[] Lines(GUIContent content)
        {
            string text = content?.text ?? "";
            if (richText) text = Regex.Replace(text, "</?(b|i|size|color|material|quad)(=[^>]*)?>", "");
            return text.Replace("\r\n", "\n").Split('\n');
        }

        public Vector2 CalcSize(GUIContent content)
        {
            var lines = Lines(content);
            float width = lines.Max(l => l.Length) * CharWidth + padding.horizontal + (content?.image != null ? content.image.width : 0);
            float height = lines.Length * lineHeight + padding.vertical;
            return new Vector2(fixedWidth > 0 ? fixedWidth : width, fixedHeight > 0 ? fixedHeight : height);
        }

        public float CalcHeight(GUIContent content, float width)
        {
            if (fixedHeight > 0) return fixedHeight;
            var lines = Lines(content);
            int count = lines.Length;
            if (wordWrap)
            {
                int perLine = Math.Max(1, (int)((width - padding.horizontal) / CharWidth));
                count = lines.Sum(l => Math.Max(1, (l.Length + perLine - 1) / perLine));
            }
            return count * lineHeight + padding.vertical;
        }
    }

    public class GUISkin
    {
        public GUIStyle label = new GUIStyle { name = "label" };
        public GUIStyle button = new GUIStyle { name = "button", alignment = TextAnchor.MiddleCenter };
        public GUIStyle box = new GUIStyle { name = "box" };
        public GUIStyle horizontalSlider = new GUIStyle { name = "horizontalslider" };
    }

    public sealed class GUILayoutOption
    {
        internal readonly string kind;
        internal readonly object value;
        internal GUILayoutOption(string kind, object value) { this.kind = kind; this.value = value; }
    }

    public static class GUI
    {
        public static bool enabled { get; set; } = true;
        public static Color color { get; set; } = Color.white;
        public static Color backgroundColor { get; set; } = Color.white;
        public static GUISkin skin { get; } = new GUISkin();

        public static void SetNextControlName(string name) => UnityStandIn.Ui.NextName = name;
        public static void FocusControl(string name) => UnityStandIn.Ui.Focus(name);
        public static string GetNameOfFocusedControl() => UnityStandIn.Ui.Window?.focusedControl ?? "";

        /// <summary>
        /// Position and style are ignored in this stub. Unity draws the button in the rect and
        /// returns true on a click inside it; here it returns true only when the editor loop's
        /// pending input is aimed at this control's ordinal.
        /// </summary>
        public static bool Button(Rect position, GUIContent content, GUIStyle style) => UnityStandIn.Ui.Button(content);
        public static void Label(Rect position, string text, GUIStyle style) => UnityStandIn.Ui.Add("Label", new GUIContent(text));
        /// <summary>
        /// Draws and records nothing in this stub, unlike Unity, which draws the texture into the
        /// rect.
        /// </summary>
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend) { }
        /// <summary>
        /// Returns the scroll position unchanged in this stub, whereas Unity returns the position
        /// after the user scrolls.
        /// </summary>
        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect) => scrollPosition;
        public static void EndScrollView() { }
    }

    public static class GUILayout
    {
        public static GUILayoutOption Width(float width) => new GUILayoutOption("Width", width);
        public static GUILayoutOption Height(float height) => new GUILayoutOption("Height", height);
        public static GUILayoutOption MinHeight(float height) => new GUILayoutOption("MinHeight", height);
        public static GUILayoutOption ExpandWidth(bool expand) => new GUILayoutOption("ExpandWidth", expand);
        public static GUILayoutOption ExpandHeight(bool expand) => new GUILayoutOption("ExpandHeight", expand);

        public static void Space(float pixels) { }
        public static void FlexibleSpace() { }

        public static void Label(string text, params GUILayoutOption[] options) => Label(new GUIContent(text), GUI.skin.label, options);
        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) => Label(new GUIContent(text), style, options);
        public static void Label(GUIContent content, params GUILayoutOption[] options) => Label(content, GUI.skin.label, options);
        public static void Label(GUIContent content, GUIStyle style, params GUILayoutOption[] options) => UnityStandIn.Ui.Add("Label", content);

        public static bool Button(string text, params GUILayoutOption[] options) => UnityStandIn.Ui.Button(new GUIContent(text));
        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options) => UnityStandIn.Ui.Button(new GUIContent(text));
        public static bool Button(GUIContent content, params GUILayoutOption[] options) => UnityStandIn.Ui.Button(content);
        public static bool Button(GUIContent content, GUIStyle style, params GUILayoutOption[] options) => UnityStandIn.Ui.Button(content);

        public static void Box(string text, params GUILayoutOption[] options) => UnityStandIn.Ui.Add("Box", new GUIContent(text));
    }

    public static class GUILayoutUtility
    {
        public static Rect GetRect(float width, float height, params GUILayoutOption[] options) => UnityStandIn.Ui.WindowRect;
        public static Rect GetLastRect() => UnityStandIn.Ui.WindowRect;
    }

    public static class GUIUtility
    {
        public static Vector2 GUIToScreenPoint(Vector2 guiPoint)
        {
            var window = UnityStandIn.Ui.Window;
            // Only the window's position is added in this stub; Unity also undoes the active GUI
            // clip, such as an open scroll view, before adding it.
            return window == null ? guiPoint : new Vector2(guiPoint.x + window.position.x, guiPoint.y + window.position.y);
        }
    }
}

namespace UnityEditor
{
    public static class EditorStyles
    {
        public static GUIStyle label { get; } = new GUIStyle { name = "label" };
        public static GUIStyle boldLabel { get; } = new GUIStyle { name = "boldLabel", fontStyle = FontStyle.Bold };
        public static GUIStyle miniLabel { get; } = new GUIStyle { name = "miniLabel", fontSize = 9 };
        public static GUIStyle miniButton { get; } = new GUIStyle { name = "miniButton", fontSize = 9, alignment = TextAnchor.MiddleCenter, margin = new RectOffset(4, 4, 2, 2), padding = new RectOffset(6, 6, 2, 3) };
        public static GUIStyle popup { get; } = new GUIStyle { name = "popup" };
        public static GUIStyle textField { get; } = new GUIStyle { name = "textField" };
        public static GUIStyle textArea { get; } = new GUIStyle { name = "textArea", wordWrap = true };
        public static GUIStyle helpBox { get; } = new GUIStyle { name = "helpBox", wordWrap = true };
    }

    public static class EditorGUI
    {
        static readonly Stack<bool> Disabled = new Stack<bool>();

        internal static void ResetDisabled() => Disabled.Clear();

        public static void BeginDisabledGroup(bool disabled)
        {
            Disabled.Push(GUI.enabled);
            GUI.enabled = GUI.enabled && !disabled;
        }

        public static void EndDisabledGroup()
        {
            if (Disabled.Count > 0) GUI.enabled = Disabled.Pop();
        }

        /// <summary>
        /// Paints nothing in this stub, unlike Unity, which fills the rect with the given colour.
        /// </summary>
        public static void DrawRect(Rect rect, Color color) { }
        public static void LabelField(Rect position, string label) => UnityStandIn.Ui.Add("Label", new GUIContent(label));
        public static void SelectableLabel(Rect position, string text, GUIStyle style) => UnityStandIn.Ui.Add("SelectableLabel", new GUIContent(text));

        public static void ProgressBar(Rect position, float value, string text)
        {
            var c = UnityStandIn.Ui.Add("ProgressBar", new GUIContent(text));
            // The bar is recorded as a rounded percentage of the clamped value, so 0.456 gives
            // "46%"; Unity draws a filled bar with the text instead.
            c.Value = Mathf.RoundToInt(Mathf.Clamp01(value) * 100) + "%";
        }
    }

    public static class EditorGUILayout
    {
        public static void BeginHorizontal(params GUILayoutOption[] options) { }
        public static void BeginHorizontal(GUIStyle style, params GUILayoutOption[] options) { }
        public static void EndHorizontal() { }
        public static void BeginVertical(params GUILayoutOption[] options) { }
        public static void BeginVertical(GUIStyle style, params GUILayoutOption[] options) { }
        public static void EndVertical() { }
        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options) => scrollPosition;
        public static void EndScrollView() { }
        public static void Space() { }
        public static void Space(float width) { }

        public static Rect GetControlRect(params GUILayoutOption[] options) => UnityStandIn.Ui.WindowRect;
        public static Rect GetControlRect(bool hasLabel, float height, params GUILayoutOption[] options) => UnityStandIn.Ui.WindowRect;

        public static void LabelField(string label, params GUILayoutOption[] options) => UnityStandIn.Ui.Add("Label", new GUIContent(label));
        public static void LabelField(string label, GUIStyle style, params GUILayoutOption[] options) => UnityStandIn.Ui.Add("Label", new GUIContent(label));
        public static void LabelField(GUIContent label, GUIStyle style, params GUILayoutOption[] options) => UnityStandIn.Ui.Add("Label", label);
        public static void LabelField(string label, string label2, params GUILayoutOption[] options) => LabelField(label, label2, GUI.skin.label, options);

        public static void LabelField(string label, string label2, GUIStyle style, params GUILayoutOption[] options)
        {
            var c = UnityStandIn.Ui.Add("Label", null);
            c.Label = label;
            c.Value = UnityStandIn.Control.Quote(label2);
        }

        public static void SelectableLabel(string text, params GUILayoutOption[] options) => UnityStandIn.Ui.Add("SelectableLabel", new GUIContent(text));
        public static void SelectableLabel(string text, GUIStyle style, params GUILayoutOption[] options) => UnityStandIn.Ui.Add("SelectableLabel", new GUIContent(text));

        /// <summary>
        /// Unlike Unity, no key events are read. The field's whole new text comes from the pending
        /// input when its ordinal is targeted, and taking it also focuses the field and its window.
        /// </summary>
        public static string TextField(string label, string text, params GUILayoutOption[] options) => UnityStandIn.Ui.Text("TextField", label, text);
        public static string TextField(string label, string text, GUIStyle style, params GUILayoutOption[] options) => UnityStandIn.Ui.Text("TextField", label, text);
        public static string TextArea(string text, params GUILayoutOption[] options) => UnityStandIn.Ui.Text("TextArea", null, text);
        public static string TextArea(string text, GUIStyle style, params GUILayoutOption[] options) => UnityStandIn.Ui.Text("TextArea", null, text);

        public static bool Toggle(string label, bool value, params GUILayoutOption[] options) => UnityStandIn.Ui.Toggle(label, value);
        /// <summary>
        /// ToggleLeft is recorded exactly like Toggle here, though Unity draws its checkbox to the
        /// left of the label.
        /// </summary>
        public static bool ToggleLeft(string label, bool value, params GUILayoutOption[] options) => UnityStandIn.Ui.Toggle(label, value);

        /// <summary>
        /// Unity opens a menu on click. Here the pending input's text is turned into an index
        /// through EditorLoop.OptionIndex, and that index is returned within the same call.
        /// </summary>
        public static int Popup(int selectedIndex, string[] displayedOptions, params GUILayoutOption[] options) => UnityStandIn.Ui.Popup(selectedIndex, displayedOptions);
        public static int Popup(int selectedIndex, string[] displayedOptions, GUIStyle style, params GUILayoutOption[] options) => UnityStandIn.Ui.Popup(selectedIndex, displayedOptions);
    }

    public static class EditorGUIUtility
    {
        public static float singleLineHeight => 18f;
        /// <summary>
        /// Falls back to 800 when neither a drawing window nor a focused window exists; Unity
        /// reports the width of the view being drawn.
        /// </summary>
        public static float currentViewWidth => (UnityStandIn.Ui.Window ?? EditorWindow.focusedWindow)?.position.width ?? 800f;
        /// <summary>
        /// Kept as an in-memory string in this stub, unlike Unity, where it reads and writes the
        /// system clipboard.
        /// </summary>
        public static string systemCopyBuffer { get; set; } = "";

        // Engine icons are not shipped: the content has no image but remembers the icon's name;
        // "a|b" gives text a and tooltip b.
        public static GUIContent IconContent(string name) => IconContent(name, null);

        public static GUIContent IconContent(string name, string text)
        {
            var content = new GUIContent { iconName = name };
            if (!string.IsNullOrEmpty(text))
            {
                int bar = text.IndexOf('|');
                content.text = bar < 0 ? text : text.Substring(0, bar);
                content.tooltip = bar < 0 ? "" : text.Substring(bar + 1);
            }
            return content;
        }

        // Files under "Assets/Editor Default Resources/".
        public static UnityEngine.Object Load(string path)
        {
            string assetPath = "Assets/Editor Default Resources/" + path;
            return UnityStandIn.AssetFiles.LoadFile(typeof(UnityEngine.Object), Path.Combine(Path.GetDirectoryName(Application.dataPath), assetPath), assetPath);
        }
    }
}

namespace UnityStandIn
{
    using UnityEditor;

    // One control drawn in a GUI pass.
    internal sealed class Control
    {
        public string Kind, Text = "", Tooltip = "", Icon, Image, Label, Name, Value;
        public string[] Options;
        public bool Disabled;
        public int Ordinal;

        // What the control is called on screen: label, text, icon name, tooltip, image name, control name.
        public string Caption => new[] { Label, Text, Icon, Tooltip, Image, Name }.FirstOrDefault(s => !string.IsNullOrEmpty(s)) ?? "";

        public static string Quote(string s) => "\"" + (s ?? "").Replace("\r", "").Replace("\n", "\\n") + "\"";

        public override string ToString() => Kind + (Caption.Length > 0 ? " " + Quote(Caption) : "") + (Value != null ? " = " + Value : "") + (Disabled ? " [disabled]" : "");
    }

    // Records what the current GUI pass draws and hands the pending input to the control it is meant for.
    internal static class Ui
    {
        internal static EditorWindow Window;
        internal static List<Control> Records = new List<Control>();
        internal static string NextName;

        // Input of the current pass: the control (by ordinal in the pass) that takes it, and what it brings.
        internal static InputRequest Input;
        internal static int TargetOrdinal = -1;
        internal static bool Taken;

        internal static Rect WindowRect => Window == null ? new Rect(0, 0, 800, 600) : new Rect(0, 0, Window.position.width, Window.position.height);

        internal static void BeginPass(EditorWindow window, Event e, InputRequest input, int targetOrdinal)
        {
            Window = window;
            Records = new List<Control>();
            NextName = null;
            Input = input;
            TargetOrdinal = targetOrdinal;
            Taken = false;
            GUI.enabled = true;
            GUI.color = Color.white;
            GUI.backgroundColor = Color.white;
            EditorGUI.ResetDisabled();
            Event.current = e;
        }

        internal static List<Control> EndPass()
        {
            var records = Records;
            Window = null;
            Records = new List<Control>();
            Input = null;
            TargetOrdinal = -1;
            Event.current = new Event { type = EventType.Ignore };
            return records;
        }

        internal static void Focus(string name)
        {
            var window = Window ?? EditorWindow.focusedWindow;
            if (window != null) window.focusedControl = name ?? "";
        }

        internal static Control Add(string kind, GUIContent content)
        {
            var c = new Control
            {
                Kind = kind,
                Text = content?.text ?? "",
                Tooltip = content?.tooltip ?? "",
                Icon = content?.iconName,
                Image = content?.image?.name,
                Name = NextName,
                Disabled = !GUI.enabled,
                Ordinal = Records.Count,
            };
            NextName = null;
            Records.Add(c);
            return c;
        }

        static bool Takes(Control c)
        {
            if (Input == null || Taken || c.Ordinal != TargetOrdinal || c.Disabled) return false;
            Taken = true;
            Event.current?.Use();
            return true;
        }

        internal static bool Button(GUIContent content) => Takes(Add("Button", content));

        internal static string Text(string kind, string label, string text)
        {
            var c = Add(kind, null);
            c.Label = label;
            if (Takes(c))
            {
                text = Input.Text;
                if (Window != null) Window.focusedControl = c.Name ?? "";
                EditorWindow.focusedWindow = Window;
            }
            c.Value = Control.Quote(text);
            return text;
        }

        internal static bool Toggle(string label, bool value)
        {
            var c = Add("Toggle", null);
            c.Label = label;
            if (Takes(c)) value = !value;
            c.Value = value ? "on" : "off";
            return value;
        }

        internal static int Popup(int selectedIndex, string[] options)
        {
            var c = Add("Popup", null);
            c.Options = options ?? Array.Empty<string>();
            if (Takes(c)) selectedIndex = EditorLoop.OptionIndex(c.Options, Input.Text);
            c.Value = selectedIndex >= 0 && selectedIndex < c.Options.Length ? Control.Quote(c.Options[selectedIndex]) : selectedIndex.ToString(CultureInfo.InvariantCulture);
            return selectedIndex;
        }
    }
}
