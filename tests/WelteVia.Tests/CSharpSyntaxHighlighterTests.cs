/*
 * Checks CSharpSyntaxHighlighter in two ways. Highlight must wrap keywords, types, string literals
 * and comments in rich-text color tags, and must leave words inside strings and comments alone.
 * The code and line-number styles must take whatever font size they are given.
 */
using Xunit;

namespace WelteVia.Tests
{
    public class CSharpSyntaxHighlighterTests
    {
        /// <summary>
        /// These are the expected tag colors for each token kind. They must match what Highlight
        /// emits exactly, because the test compares the whole output string.
        /// </summary>
        const string Keyword = "#569CD6", Type = "#4EC9B0", Str = "#CE9178", Comment = "#6A9955";

        [Fact]
        public void KeywordsAndTypesAreColouredButNotInsideCommentsOrStrings()
        {
            // The words new, class, for and this inside the string, and return, new and Vector3
            // inside the comment, must stay uncolored. The // inside the url string must not start
            // a comment; only the // after the semicolon does.
            string code =
                "public class Mover : MonoBehaviour\n" +
                "{\n" +
                "    string label = \"new class for this\";\n" +
                "    string url = \"http://x\"; // a link\n" +
                "    // return a new Vector3 here\n" +
                "}";

            string highlighted = CSharpSyntaxHighlighter.Highlight(code);

            Assert.Equal(
                $"<color={Keyword}>public</color> <color={Keyword}>class</color> Mover : <color={Type}>MonoBehaviour</color>\n" +
                "{\n" +
                $"    <color={Type}>string</color> label = <color={Str}>\"new class for this\"</color>;\n" +
                $"    <color={Type}>string</color> url = <color={Str}>\"http://x\"</color>; <color={Comment}>// a link</color>\n" +
                $"    <color={Comment}>// return a new Vector3 here</color>\n" +
                "}",
                highlighted);
        }

        [Fact]
        public void LineNumberStyleFollowsAFontSizeChange()
        {
            // Two different sizes are used, so a style that kept the first size and ignored the
            // second call would fail.
            foreach (int size in new[] { 12, 14 })
            {
                Assert.Equal(size, CSharpSyntaxHighlighter.GetCodeStyle(null, size).fontSize);
                Assert.Equal(size, CSharpSyntaxHighlighter.GetLineNumberStyle(null, size).fontSize);
            }
        }
    }
}
