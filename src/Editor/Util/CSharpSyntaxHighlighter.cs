using System.Text.RegularExpressions;
using UnityEditor;
using UnityEngine;

namespace WelteVia
{
    /// <summary>
    /// Provides syntax highlighting for C# code editors in Unity, 
    /// with support for rich text markup and line numbering.
    /// </summary>
    public static class CSharpSyntaxHighlighter
    {
        #region Colors

        // Color theme for syntax highlighting - using Unity's rich text color format
        private static string KeywordColor => "#569CD6"; // Blue
        private static string TypeColor => "#4EC9B0";    // Teal
        private static string StringColor => "#CE9178";  // Orange
        private static string CommentColor => "#6A9955"; // Green
        private static string MethodColor => "#DCDCAA";  // Yellow
        private static string AttributeColor => "#C586C0"; // Purple/Magenta
        private static string LineNumberColor => "#858585"; // Gray

        #endregion Colors

        #region Cached Styles

        // Cache for code display style to avoid recreating it each frame
        private static GUIStyle _cachedCodeStyle;
        private static GUIStyle _cachedLineNumberStyle;
        private static Font _cachedFontAsset;
        private static int _cachedFontSize = -1;

        #endregion Cached Styles

        #region Keywords and Types

        // C# keywords and special identifiers
        private static string[] _keywords;

        private static string[] Keywords => _keywords ??= new[] {
            "using", "public", "private", "protected", "internal", "class", "struct", "interface", "enum",
            "namespace", "void", "int", "bool", "if", "else", "for", "foreach", "while", "do", "switch", "case",
            "break", "continue", "return", "new", "this", "base", "static", "readonly"
        };

        // Common C# types
        private static string[] _types;

        private static string[] Types => _types ??= new[] {
            "string", "float", "int", "bool", "var", "object", "Vector2", "Vector3", "Vector4", "Quaternion", "Color",
            "MonoBehaviour", "GameObject", "Transform", "Rigidbody", "Collider"
        };

        // Common Unity-specific methods and identifiers
        private static string[] _methods;

        private static string[] Methods => _methods ??= new[] {
            "Awake", "Start", "Update", "FixedUpdate", "LateUpdate", "OnEnable", "OnDisable", "OnDestroy",
            "OnTriggerEnter", "OnTriggerExit", "GetComponent", "Instantiate", "Destroy", "GetAxis", "GetButton",
            "GetKey", "CompareTag", "Debug.Log", "Debug.LogWarning", "Debug.LogError", "Translate", "Rotate", "LookAt"
        };

        #endregion Keywords and Types

        #region Syntax Highlighting Methods

        /// <summary>
        /// Applies syntax highlighting to the provided C# code.
        /// Uses a regex-based approach to identify and wrap different code elements in rich text tags.
        /// </summary>
        public static string Highlight(string code)
        {
            // Order matters: comments, then strings, then attributes, then words. In the first
            // pass the string alternative is tried before "//" at each position, so a quoted "//"
            // is consumed and returned unchanged. With Multiline, $ ends a comment at the end of
            // its line.
            string formattedCode = code;

            // Handle comments first (to prevent highlighting keywords in comments); a "//" inside a string is no comment
            formattedCode = Regex.Replace(formattedCode, @"""[^""]*""|//.*$", m => 
                m.Value.StartsWith("//") ? $"<color={CommentColor}>{m.Value}</color>" : m.Value, RegexOptions.Multiline);

            // Handle strings (to prevent highlighting keywords in strings)
            formattedCode = Regex.Replace(formattedCode, @"""[^""]*""", m => 
                $"<color={StringColor}>{m.Value}</color>");

            // Handle attributes [Something]
            formattedCode = Regex.Replace(formattedCode, @"\[[\w]+\]", m => 
                $"<color={AttributeColor}>{m.Value}</color>");

            // Apply highlighting for keywords, types, and methods
            // Use word boundary markers (\b) to ensure we match full words only
            void HighlightWords(string[] words, string color)
            {
                foreach (var word in words)
                {
                    // Use word boundary regex to highlight complete words only
                    string pattern = @"\b" + word + @"\b";
                    // The callback reads formattedCode before this assignment replaces it, so
                    // m.Index refers to the same text that IsInsideColorTag searches.
                    formattedCode = Regex.Replace(formattedCode, pattern, m => 
                    {
                        // Check if this match is inside another color tag (to avoid highlighting attributes-like words)
                        if (IsInsideColorTag(formattedCode, m.Index))
                            return m.Value;
                        return $"<color={color}>{m.Value}</color>";
                    });
                }
            }

            // Check if a position in code is already inside a color tag
            bool IsInsideColorTag(string text, int position)
            {
                // Simple check: find last opening tag before position without a closing tag
                int lastOpenTag = text.LastIndexOf("<color=", position, System.StringComparison.Ordinal);
                // Looks back from the match for the nearest "<color=" and counts the match as
                // inside if that tag has no "</color>" before the position. This also covers text
                // inside the tag markup itself, such as the color value.
                if (lastOpenTag == -1) return false;
                
                // Inside the tag if it is not closed before the position
                int closingTag = text.IndexOf("</color>", lastOpenTag, System.StringComparison.Ordinal);
                return closingTag == -1 || closingTag > position;
            }

            // Highlight in reverse order of priority (general to specific)
            HighlightWords(Keywords, KeywordColor);
            // A word already wrapped by an earlier pass is skipped, so on overlap the earlier list
            // wins; "int" and "bool" keep the keyword color.
            HighlightWords(Types, TypeColor);
            HighlightWords(Methods, MethodColor);

            return formattedCode;
        }

        #endregion Syntax Highlighting Methods

        #region UI Methods

        /// <summary>
        /// Gets a cached GUIStyle configured for code display with rich text support.
        /// </summary>
        public static GUIStyle GetCodeStyle(Font fontAsset, int fontSize = 0)
        {
            // A size of zero or less falls back to the editor text area font size.
            int effectiveFontSize = (fontSize <= 0) ? EditorStyles.textArea.fontSize : fontSize;
            
            // Only one code style is cached, keyed on font and effective size, so alternating
            // between two fonts or sizes rebuilds it on every call.
            if (_cachedCodeStyle != null && _cachedFontAsset == fontAsset && _cachedFontSize == effectiveFontSize)
                return _cachedCodeStyle;
                
            _cachedCodeStyle = new GUIStyle();
            _cachedCodeStyle.font = fontAsset;
            _cachedCodeStyle.fontSize = effectiveFontSize;
            _cachedCodeStyle.normal.textColor = Color.white;
            _cachedCodeStyle.richText = true;
            _cachedCodeStyle.wordWrap = false;
            _cachedFontAsset = fontAsset;
            _cachedFontSize = effectiveFontSize;
            return _cachedCodeStyle;
        }

        /// <summary>
        /// Gets a cached GUIStyle configured for line numbers.
        /// </summary>
        public static GUIStyle GetLineNumberStyle(Font fontAsset, int fontSize = 0)
        {
            int effectiveFontSize = (fontSize <= 0) ? EditorStyles.textArea.fontSize : fontSize;

            // The cache check reads the font and size stored on the style itself rather than
            // separate fields.
            if (_cachedLineNumberStyle != null && _cachedLineNumberStyle.font == fontAsset && _cachedLineNumberStyle.fontSize == effectiveFontSize)
                return _cachedLineNumberStyle;

            _cachedLineNumberStyle = new GUIStyle();
            _cachedLineNumberStyle.font = fontAsset;
            _cachedLineNumberStyle.fontSize = effectiveFontSize;
            
            if (ColorUtility.TryParseHtmlString(LineNumberColor, out Color lineNumberColor))
            {
                _cachedLineNumberStyle.normal.textColor = lineNumberColor;
            }
            else
            {
                _cachedLineNumberStyle.normal.textColor = Color.gray;
                Debug.LogWarning("[CSharpSyntaxHighlighter] Failed to parse LineNumberColor. Using default gray.");
            }
            
            // Right alignment with 5px padding lines the numbers up against the separator at the
            // edge of the gutter.
            _cachedLineNumberStyle.alignment = TextAnchor.UpperRight;
            _cachedLineNumberStyle.padding = new RectOffset(5, 5, 0, 0);
            return _cachedLineNumberStyle;
        }

        /// <summary>
        /// Draws a scrollable code editor with syntax highlighting using a specified font asset and optional line numbers.
        /// </summary>
        public static Vector2 DrawCodeEditor(Rect position, string rawCode, string highlightedRichTextCode, 
            Vector2 scrollPosition, Font fontAsset, bool showLineNumbers = true, int fontSize = 0,
            int baseLineNumber = 1)
        {
            // Line count and widths come from the raw text, so rich text tags do not affect
            // layout; this relies on highlighting never adding or removing newlines. A trailing
            // newline counts as one extra empty line.
            string[] lines = rawCode.Split('\n');
            int lineCount = lines.Length;

            // Calculate actual line height for the specified font size
            GUIStyle codeStyle = GetCodeStyle(fontAsset, fontSize);
            GUIStyle lineNumberStyle = GetLineNumberStyle(fontAsset, fontSize);
            // Content height is line height times line count, for example 15 × 40 lines = 600.
            float actualLineHeight = codeStyle.lineHeight;

            // Calculate content height based on lines
            float contentHeight = actualLineHeight * lineCount;

            // Calculate content width
            float lineNumberWidth = showLineNumbers ? 40 : 0;
            float maxCodeWidth = 0f;
            foreach (string line in lines)
            {
                // Calculate width of each line
                float lineWidth = codeStyle.CalcSize(new GUIContent(line)).x;
                if (lineWidth > maxCodeWidth)
                {
                    maxCodeWidth = lineWidth;
                }
            }
            float contentWidth = Mathf.Max(
                position.width - 20,
                lineNumberWidth + 10 + maxCodeWidth
            );

            // Create scroll view
            Rect viewRect = new Rect(position.x, position.y, position.width, position.height);
            Rect contentRect = new Rect(0, 0, contentWidth, contentHeight);

            // Draw black background
            EditorGUI.DrawRect(position, new Color(0, 0, 0));

            // Inside the scroll view, rects are in content coordinates, which is why the gutter
            // and the code start at 0.
            scrollPosition = GUI.BeginScrollView(viewRect, scrollPosition, contentRect);

            // Draw line numbers area if enabled
            if (showLineNumbers)
            {
                // Draw black background for line numbers
                EditorGUI.DrawRect(new Rect(0, 0, lineNumberWidth, contentHeight), new Color(0, 0, 0));

                // Draw a slightly lighter separator
                EditorGUI.DrawRect(new Rect(lineNumberWidth - 1, 0, 1, contentHeight), new Color(0.3f, 0.3f, 0.3f));

                // Draw line numbers
                for (int i = 0; i < lineCount; i++)
                {
                    float yPos = i * actualLineHeight;
                    Rect numberRect = new Rect(0, yPos, lineNumberWidth - 2, actualLineHeight);
                    
                    // Use the custom base line number for display
                    int displayLineNumber = baseLineNumber + i;
                    // With baseLineNumber 120 the first line is labelled 120, so a snippet can
                    // show its position in a larger file.
                    GUI.Label(numberRect, displayLineNumber.ToString(), lineNumberStyle);
                }
            }

            // Calculate positions for code display
            Rect codeRect = new Rect(
                lineNumberWidth + 5,
                0,
                contentRect.width - lineNumberWidth - 5,
                contentHeight
            );

            // Clear the background color to avoid a blue selection box
            var backgroundColor = GUI.backgroundColor;
            // Restored right after the label, so other controls are unaffected.
            GUI.backgroundColor = Color.clear;

            // Use the provided font, size, and alignment, and our calculated rect
            EditorGUI.SelectableLabel(codeRect, highlightedRichTextCode, codeStyle);

            // Restore original background color
            GUI.backgroundColor = backgroundColor;

            GUI.EndScrollView();

            // Immediate-mode GUI keeps no state here. The caller must store this value and pass it
            // back on the next frame, or scrolling resets.
            return scrollPosition;
        }

        #endregion UI Methods
    }
}
