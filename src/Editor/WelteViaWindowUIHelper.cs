using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using UnityEditor;
using UnityEngine;

namespace WelteVia
{
    // Drawing helpers for the Agent window (WelteViaWindow)
    internal static class WelteViaWindowUIHelper
    {
        const int DefaultFontSize = 12; // Unity's size when a style says 0
        const string CodeMarkerStart = "\u0001CODE:";
        const string CodeMarkerEnd = "\u0001";

        static readonly Regex CodeBlockRegex = new Regex(@"```(\w*)\s*\n([\s\S]*?)```");
        /// <summary>
        /// Matches exactly what ToRichText emits, including negative hash ids.
        /// </summary>
        static readonly Regex CodeMarkerRegex = new Regex("\u0001CODE:(code_-?\\d+)\u0001");

        static Font _welteViaFont;
        static bool _fontLoaded = false;

        // Code blocks seen by ToRichText, by block id: (language, code). Used while an answer is still streaming.
        static readonly Dictionary<string, (string language, string code)> _seenCodeBlocks = new Dictionary<string, (string language, string code)>();

        public static Font GetWelteViaFont()
        {
            // The flag stops a missing font from being reloaded and warned about on every call.
            if (!_fontLoaded)
            {
                _welteViaFont = Resources.Load<Font>("Fonts/RobotoMono");
                _fontLoaded = true;
                if (_welteViaFont == null)
                {
                    Debug.LogWarning("[WelteViaWindowUIHelper] RobotoMono font not found in Resources/Fonts. Using the default font.");
                }
            }
            return _welteViaFont;
        }

        public static GUIStyle Big(GUIStyle style)
        {
            // A size of 0 becomes 12 and then 15; 13 becomes 16.25, rounded to 16.
            int size = style.fontSize > 0 ? style.fontSize : DefaultFontSize;
            return new GUIStyle(style) { fontSize = Mathf.RoundToInt(size * 1.25f) };
        }

        public static string FormatSize(long bytes)
        {
            string[] units = { "B", "KB", "MB", "GB", "TB" };
            double size = bytes;
            int unit = 0;
            // 1536 gives "1.5 KB"; TB is the largest unit, so bigger values stay in TB.
            while (size >= 1024 && unit < units.Length - 1)
            {
                size /= 1024;
                unit++;
            }
            // Values under 1024, including negatives, are printed as whole bytes.
            if (unit == 0) return bytes + " B";
            return size.ToString("0.0", CultureInfo.InvariantCulture) + " " + units[unit];
        }

        // Turns Markdown into Unity rich text; fenced code blocks become markers that DrawMessage draws as code editors
        public static string ToRichText(string content, Dictionary<string, Vector2> codeBlockScrollPositions, bool markCodeBlocks)
        {
            if (string.IsNullOrEmpty(content)) return "";
            var sb = new StringBuilder();
            int last = 0;
            foreach (Match match in CodeBlockRegex.Matches(content))
            {
                sb.Append(MarkdownToRichText(content.Substring(last, match.Index - last)));
                last = match.Index + match.Length;
                if (!markCodeBlocks)
                {
                    // With marking off, the raw fenced block is appended without
                    // MarkdownToRichText, so bold and inline-code rules never touch code.
                    sb.Append(match.Value);
                    continue;
                }
                string code = match.Groups[2].Value.Trim();
                // Same id as WelteViaWindow.ProcessMessageForCodeSnippets stores in History.CodeBlocks
                string blockId = "code_" + (code + "\n").GetHashCode().ToString();
                _seenCodeBlocks[blockId] = (match.Groups[1].Value.ToLower(), code);
                // Only seeds missing ids, so repeated calls while streaming keep the user's scroll
                // position.
                if (!codeBlockScrollPositions.ContainsKey(blockId))
                {
                    codeBlockScrollPositions[blockId] = Vector2.zero;
                }
                // The surrounding newlines keep the marker on its own line; DrawMessage trims them
                // off the neighbouring text parts.
                sb.Append('\n').Append(CodeMarkerStart).Append(blockId).Append(CodeMarkerEnd).Append('\n');
            }
            sb.Append(MarkdownToRichText(content.Substring(last)));
            return sb.ToString();
        }

        static string MarkdownToRichText(string text)
        {
            text = Regex.Replace(text, @"^#{1,6}\s+(.+)$", "<b>$1</b>", RegexOptions.Multiline);
            text = Regex.Replace(text, @"\*\*(.+?)\*\*", "<b>$1</b>");
            text = Regex.Replace(text, @"`([^`\n]+)`", "<color=#D69D85>$1</color>");
            return text;
        }

        public static void DrawMessage(string content, GUIStyle style, float width, History history,
            Dictionary<string, Vector2> codeBlockScrollPositions, Font font, Action repaint, bool isCommandResult, int fontSize)
        {
            if (string.IsNullOrEmpty(content)) return;
            if (isCommandResult)
            {
                style = new GUIStyle(style) { fontStyle = FontStyle.Italic };
            }

            // Split with a capture group keeps the captured id in the result, so odd indices are
            // block ids and even indices are text; content with no markers gives one text part.
            string[] parts = CodeMarkerRegex.Split(content);
            for (int i = 0; i < parts.Length; i++)
            {
                if (i % 2 == 0)
                {
                    // Text part
                    string text = parts[i].Trim('\n');
                    if (text.Length == 0) continue;
                    float height = style.CalcHeight(new GUIContent(text), width);
                    EditorGUILayout.SelectableLabel(text, style, GUILayout.Width(width), GUILayout.Height(height));
                    continue;
                }

                // Code part: the block as processed into the history, else highlight it on the fly (still streaming)
                string blockId = parts[i];
                string header;
                string code;
                string highlighted;
                int firstLine = 1;
                if (history != null && history.CodeBlocks.TryGetValue(blockId, out CodeBlockInfo block))
                {
                    code = block.code;
                    highlighted = string.IsNullOrEmpty(block.highlightedRichTextCode) ? CSharpSyntaxHighlighter.Highlight(code) : block.highlightedRichTextCode;
                    // A block counts as located only with a positive start line and a file name
                    // other than the sentinel.
                    bool matched = block.startLine > 0 && block.matchedFileName != "File Not Found";
                    if (matched) firstLine = block.startLine;
                    header = (string.IsNullOrEmpty(block.language) ? "code" : block.language) + " - " +
                        (matched ? $"{block.matchedFileName} (lines {block.startLine}-{block.endLine})" : "File Not Found");
                }
                else if (_seenCodeBlocks.TryGetValue(blockId, out var seen))
                {
                    code = seen.code;
                    highlighted = CSharpSyntaxHighlighter.Highlight(code);
                    header = string.IsNullOrEmpty(seen.language) ? "code" : seen.language;
                }
                else
                {
                    // An id unknown to both the history and this session's seen blocks is not
                    // drawn.
                    continue;
                }

                GUILayout.Label(header, EditorStyles.miniLabel);
                float lineHeight = CSharpSyntaxHighlighter.GetCodeStyle(font, fontSize).lineHeight;
                int lineCount = code.Split('\n').Length;
                // The extra 20 is padding: 3 lines at a line height of 15 give a 65-pixel rect.
                Rect codeRect = GUILayoutUtility.GetRect(width, lineCount * lineHeight + 20);
                codeBlockScrollPositions.TryGetValue(blockId, out Vector2 scroll);
                Vector2 newScroll = CSharpSyntaxHighlighter.DrawCodeEditor(codeRect, code, highlighted, scroll, font, true, fontSize, firstLine);
                // Writes back and repaints only on change, so idle redraws don't cause repaint
                // loops.
                if (newScroll != scroll)
                {
                    codeBlockScrollPositions[blockId] = newScroll;
                    repaint?.Invoke();
                }
            }
        }

        // Enter sends the prompt; Shift+Enter leaves the new line to the text area
        public static void ProcessKeyboardEvents(Event e, bool focusedOnTextArea, bool isAnswering, int selectedModelIndex, int modelCount,
            string chatInput, Action send, Action repaint)
        {
            if (e.type != EventType.KeyDown || e.shift) return;
            if (e.keyCode != KeyCode.Return && e.keyCode != KeyCode.KeypadEnter) return;
            if (!focusedOnTextArea || isAnswering) return;
            if (selectedModelIndex < 0 || selectedModelIndex >= modelCount || string.IsNullOrWhiteSpace(chatInput)) return;

            // Consumed before sending so the text area doesn't also insert a newline.
            e.Use();
            send?.Invoke();
            repaint?.Invoke();
        }
    }
}
