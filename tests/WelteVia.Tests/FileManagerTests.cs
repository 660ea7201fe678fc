/*
 * Tests how FileManager handles dropped content. A folder is aggregated into numbered BEGIN and
 * END blocks and parsed back, and files are skipped once the total size limit is near. A quoted
 * snippet is found in attached files or in earlier messages despite differences in comments, blank
 * lines and indentation. Single-file drops are filtered. The numbered lines of Mover are the
 * reference for the line ranges checked.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;
using static WelteVia.Tests.RuleTestSupport;

namespace WelteVia.Tests
{
    public class FileManagerTests
    {
        const string Mover =
            "using UnityEngine;\n" +                       // 1
            "\n" +                                         // 2
            "public class Mover : MonoBehaviour\n" +       // 3
            "{\n" +                                        // 4
            "    void Update() // moves it\n" +            // 5
            "    {\n" +                                    // 6
            "        // step forward\n" +                  // 7
            "\n" +                                         // 8
            "        transform.Translate(1, 0, 0);\n" +    // 9
            "    }\n" +                                    // 10
            "}";                                           // 11

        // The snippet as a model might quote it: other comments, other blank lines, other indentation.
        const string Snippet = "void Update()\n{\n  transform.Translate(1, 0, 0); // go right\n\n}";

        [Fact]
        public void AggregatedFolderIsReadBackFileByFile()
        {
            string drop = Path.Combine(NewProject(), "Drop");
            string big = Write(Path.Combine(drop, "Mover.cs"), Mover);
            string small = Write(Path.Combine(drop, "notes.txt"), "remember\nthe milk");
            // The .meta, empty and .png files are expected to be left out, so three files remain.
            Write(Path.Combine(drop, "Mover.cs.meta"), "guid: 0123456789abcdef0123456789abcdef");
            Write(Path.Combine(drop, "Empty.cs"), "");
            Write(Path.Combine(drop, "picture.png"), "not really a picture");
            string inner = Write(Path.Combine(drop, "Sub", "settings.json"), "{ \"speed\": 2 }");

            long total = 0;
            // Numbering starts at 1 with nothing counted yet; total is passed by ref and grows by
            // what is added.
            var result = FileManager.AggregateDirectoryContentRecursive(drop, "Drop", 1, ref total);
            string text = result.AggregatedContent.ToString();

            // Bigger files first, then the subfolder's; numbered on from 1.
            var expected = new List<(string filename, string content)>
            {
                (big, Mover), (small, "remember\nthe milk"), (inner, "{ \"speed\": 2 }")
            };
            // The order is Mover.cs (largest), then notes.txt, then Sub/settings.json.
            Assert.Equal(expected, FileManager.ParseFullContentForFiles(text));
            for (int i = 0; i < expected.Count; i++)
                Assert.Contains($"--- BEGIN FILE NUMBER {i + 1}: {expected[i].filename} ---", text);
            Assert.Equal(3, result.FileCount);
            // NextFileNumber is one past the last number used, so a following drop can go on from
            // 4.
            Assert.Equal(4, result.NextFileNumber);

            // Near the total size limit a file that doesn't fit is skipped (not all after it), and a subfolder
            // counts the files its parent already holds.
            string full = Path.Combine(NewProject(), "Full");
            string a = Write(Path.Combine(full, "a.cs"), new string('a', 50));
            Write(Path.Combine(full, "b.txt"), new string('b', 40));
            string c = Write(Path.Combine(full, "c.txt"), new string('c', 5));
            Write(Path.Combine(full, "Sub", "d.txt"), new string('d', 30));
            string e = Write(Path.Combine(full, "Sub", "e.txt"), new string('e', 4));
            // With a 25 MiB limit, 60 bytes are left. a (50) fits, leaving 10. b (40) is skipped
            // and c (5) fits, leaving 5. In Sub, d (30) is skipped and e (4) fits, leaving 1. That
            // adds 50 + 5 + 4 = 59.
            total = 25 * 1024 * 1024 - 60;
            result = FileManager.AggregateDirectoryContentRecursive(full, "Full", 1, ref total);
            Assert.Equal(new[] { a, c, e }, result.ConstituentFiles.Select(f => f.Item1));
            // TotalSize counts only what this call added (59), not the running total passed in.
            Assert.Equal(59, result.TotalSize);
        }

        [Fact]
        public void SnippetIsFoundIgnoringCommentsAndBlankLines()
        {
            var attached = new List<FileInfoData> { new FileInfoData { path = "/p/Mover.cs", name = "Mover.cs", content = Mover } };

            // Start and end line of the match (1-based), here lines 5..10 of the file.
            Assert.Equal((true, 5, 10, "Mover.cs"), FileManager.FindCodeSnippetInAttachedFiles(Snippet, attached, new History()));
            Assert.Equal((false, -1, -1, (string)null),
                FileManager.FindCodeSnippetInAttachedFiles("void Update()\n{\n  transform.Rotate(1, 0, 0);\n}", attached, new History()));

            // No longer attached, but sent inside an earlier user message.
            string drop = Path.Combine(NewProject(), "Drop");
            string path = Write(Path.Combine(drop, "Mover.cs"), Mover);
            long total = 0;
            var history = new History();
            // The aggregated block sits inside the user message's full text, which is where the
            // search finds it.
            history.AddUser("look at this", "look at this\n\n" + FileManager.AggregateDirectoryContentRecursive(drop, "Drop", 1, ref total).AggregatedContent, 0, 1);
            history.AddAssistantPlaceholder().content = "Sure.";

            // The attached list is empty, so only the history can supply the match, and the file
            // is then reported by its full path, not its name.
            Assert.Equal((true, 5, 10, path), FileManager.FindCodeSnippetInAttachedFiles(Snippet, new List<FileInfoData>(), history));
        }

        [Fact]
        public void SingleFileDropSkipsMetaEmptyUnsupportedAndDuplicateFiles()
        {
            string folder = NewProject();
            string mover = Write(Path.Combine(folder, "Mover.cs"), Mover);
            // Mover.cs is dropped twice, and the second copy must not be added again.
            var drops = new[]
            {
                mover,
                Write(Path.Combine(folder, "Mover.cs.meta"), "guid: 0123456789abcdef0123456789abcdef"),
                Write(Path.Combine(folder, "Empty.cs"), ""),
                Write(Path.Combine(folder, "picture.png"), "not really a picture"),
                mover,
            };

            var attached = new List<FileInfoData>();
            long total = 0;
            foreach (string drop in drops)
                FileManager.ProcessSingleFileDrop(drop, attached, ref total);

            var file = Assert.Single(attached);
            Assert.Equal((mover, "Mover.cs", Mover, false), (file.path, file.name, file.content, file.IsDirectory));
            // The total counts only the bytes of the one accepted file.
            Assert.Equal(new FileInfo(mover).Length, total);
        }
    }
}
