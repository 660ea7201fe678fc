/*
 * Exercises the Config window through its menu item and EditorLoop. It covers API-key storage and
 * the locked prompt without a subscription, the project file index built at start and on Refresh
 * Index, the fine-tune dataset and Modelfile for the chosen model, and embeddings. Outputs are
 * read back from the project's Library/WelteVia folder. IndexedProject prepares files the index
 * must include and files it must leave out, then waits for the start-up index.
 */
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using UnityEditor;
using UnityStandIn;
using Xunit;
using static WelteVia.Tests.RuleTestSupport;
using static WelteVia.Tests.WindowTestSupport;

namespace WelteVia.Tests
{
    // The Config window's jobs, through its menu item and the editor loop (JOBS.md 11-14)
    public class ConfigWindowTests
    {
        /// <summary>
        /// All plug-in output files live under Library/WelteVia inside the project.
        /// </summary>
        static string Library(string project, string file) => Path.Combine(project, "Library", "WelteVia", file);

        // A project with a few files whose index has been built by its own start-up check
        static string IndexedProject()
        {
            string project = NewProject();
            Write(Path.Combine(project, "Assets", "Scripts", "Player.cs"), "public class Player { public float speed = 5f; }");
            Write(Path.Combine(project, "Assets", "Notes.md"), "# Notes\nThe player moves forward.");
            // The .meta file, anything under Library, and the .git folder must stay out of the
            // index, leaving only Player.cs and Notes.md.
            Write(Path.Combine(project, "Assets", "Scripts", "Player.cs.meta"), "guid: 1");
            Write(Path.Combine(project, "Library", "Cache.txt"), "not project content");
            Write(Path.Combine(project, ".git", "HEAD"), "ref: refs/heads/main");
            // The helper returns only once the start-up index file exists, so callers start from a
            // built index.
            Assert.True(EditorLoop.RunUntil(() => File.Exists(Library(project, "FileIndex.json")), 10));
            return project;
        }

        [Fact]
        public void ApiKeyIsSavedAndWithoutASubscriptionThePromptIsLocked()
        {
            NewProject();
            Assert.True(EditorLoop.Menu("Window/WelteVia/Config"));
            Assert.True(EditorLoop.Type("User API Key", "user-key-1"));
            Assert.Equal("user-key-1", EditorPrefs.GetString("WelteVia_API_KEY", ""));

            // A short run lets the subscription check finish before the locked controls are read.
            EditorLoop.RunFor(0.5);
            string screen = EditorLoop.Screen();
            Assert.Contains("Toggle \"Subscription\" = off [disabled]", screen);
            Assert.Contains("TextArea = \"You are an expert assistant in game development with Unity and C#.\" [disabled]", screen);
            Assert.False(EditorPrefs.GetBool("WelteVia_SubscriptionEnabled", false));

            // Clicking CHANGE prints an [OpenURL] line to standard output, which is captured here.
            string printed = StandardOutput(() => Assert.True(EditorLoop.Click("CHANGE")));
            Assert.Contains("[OpenURL] https://dashboard.vendor.example", printed);

            // A prompt saved earlier is kept when scripts reload
            EditorPrefs.SetString("WelteVia_SystemPrompt", "Answer briefly.");
            // After a script reload, the prompt must come back from EditorPrefs, both on screen
            // and through Config.GetSystemPrompt.
            EditorLoop.Reload();
            Assert.Contains("TextArea = \"Answer briefly.\" [disabled]", EditorLoop.Screen());
            Assert.Equal("Answer briefly.", Config.GetSystemPrompt());
        }

        [Fact]
        public void IndexIsBuiltAtStartAndByRefreshIndexListingOnlyProjectFiles()
        {
            string project = IndexedProject();
            // With the index deleted and Enemy.cs added afterwards, the new file can only reach
            // the index through Refresh Index.
            File.Delete(Library(project, "FileIndex.json"));
            Write(Path.Combine(project, "Assets", "Enemy.cs"), "public class Enemy { }");

            Assert.True(EditorLoop.Menu("Window/WelteVia/Config"));
            // RunUntil keeps trying Click until the button is there and the click succeeds.
            Assert.True(EditorLoop.RunUntil(() => EditorLoop.Click("Refresh Index"), 10));
            Assert.True(EditorLoop.RunUntil(() => File.Exists(Library(project, "FileIndex.json")), 10));

            var index = UnityEngine.JsonUtility.FromJson<Config.ProjectFileIndex>(File.ReadAllText(Library(project, "FileIndex.json")));
            // Backslashes are turned into slashes so the expected paths hold on Windows too.
            var paths = index.Files.Select(f => f.Path.Replace('\\', '/')).OrderBy(p => p).ToArray();
            Assert.Equal(new[] { "Assets/Enemy.cs", "Assets/Notes.md", "Assets/Scripts/Player.cs" }, paths);
            // Looking up the bare file name resolves it to the full path.
            Assert.True(ProjectIndexService.TryGetFullPath("Enemy.cs", out string enemy));
            Assert.EndsWith("Enemy.cs", enemy);
            Assert.Contains("Label \"Files: 3\"", EditorLoop.Screen());
        }

        [Fact]
        public void FineTuneDatasetAndModelfileUseTheChosenModel()
        {
            using var ollama = StartOllama("llama3:8b", "all-minilm:latest");
            string project = IndexedProject();
            // A file with tabs, and one whose escaped text is cut right after an escape's backslash
            Write(Path.Combine(project, "Assets", "Tabbed.cs"), "class Tabbed\n{\n\tint x;\n}");
            // The expected record is the 15999 'a's alone: the cut splits the quote's escape, and
            // neither its backslash nor the quote is kept.
            Write(Path.Combine(project, "Assets", "Long.txt"), new string('a', 15999) + "\"quoted\"");
            Assert.True(EditorLoop.Menu("Window/WelteVia/Agent"));
            // This is a prefix match, because the popup label goes on with the provider and size.
            Assert.True(WaitFor("Popup = \"llama3:8b"));
            Assert.True(EditorLoop.Choose("llama3:8b"));

            Assert.True(EditorLoop.Menu("Window/WelteVia/Config"));
            Assert.True(EditorLoop.Click("Refresh Index"));
            Assert.True(EditorLoop.RunUntil(() => EditorLoop.Click("Build Fine-Tune Dataset"), 10));
            Assert.True(EditorLoop.RunUntil(() => File.Exists(Library(project, "Modelfile")), 10));

            var texts = File.ReadAllLines(Library(project, "FineTuneData.jsonl"))
                .Select(r => JsonDocument.Parse(r).RootElement.GetProperty("text").GetString()).ToArray();
            // There are four records, one each for Player.cs, Notes.md, Tabbed.cs and Long.txt.
            Assert.Equal(4, texts.Length);
            Assert.Contains(texts, t => t.Contains("public class Player"));
            // The tab must come back as a real tab character after JSON parsing.
            Assert.Contains("class Tabbed\n{\n\tint x;\n}", texts);
            Assert.Contains(new string('a', 15999), texts);
            string modelfile = File.ReadAllText(Library(project, "Modelfile"));
            Assert.StartsWith("FROM llama3:8b\n", modelfile);
            // num_ctx carries the chosen model's context as reported by the server.
            Assert.Contains("PARAMETER num_ctx 2048", modelfile);

            // A model chosen in the Agent window, which is then closed: a new editor start builds from Config alone
            Assert.True(EditorLoop.Choose("all-minilm:latest"));
            EditorLoop.OpenProject(project);
            // The old Modelfile is removed, so waiting for the file proves that a new build
            // happened.
            File.Delete(Library(project, "Modelfile"));
            Assert.True(EditorLoop.Menu("Window/WelteVia/Config"));
            Assert.True(EditorLoop.Click("Build Fine-Tune Dataset"));
            Assert.True(EditorLoop.RunUntil(() => File.Exists(Library(project, "Modelfile")), 10));
            modelfile = File.ReadAllText(Library(project, "Modelfile"));
            Assert.StartsWith("FROM all-minilm:latest\n", modelfile);
            Assert.Contains("PARAMETER num_ctx 2048", modelfile);
        }

        [Fact]
        public void BuildEmbeddingsWritesOneEmbeddingPerEmbeddedFile()
        {
            using var ollama = StartOllama("all-minilm:latest");
            string project = IndexedProject();
            // A binary asset, and so many empty files that the index passes one batch (1000) with few files to embed
            File.WriteAllBytes(Path.Combine(project, "Assets", "Icon.png"), Enumerable.Range(0, 64).Select(i => (byte)(i * 37)).ToArray());
            for (int i = 0; i < 1000; i++)
                Write(Path.Combine(project, "Assets", "Empty", i + ".txt"), "");
            var culture = CultureInfo.CurrentCulture;
            CultureInfo.CurrentCulture = new CultureInfo("de-DE"); // a decimal comma
            try
            {
                Assert.True(EditorLoop.Menu("Window/WelteVia/Config"));
                Assert.True(EditorLoop.Click("Refresh Index"));
                Assert.True(EditorLoop.RunUntil(() => EditorLoop.Click("Build Embeddings"), 10));
                // The build is done once two files are counted and the Embedding... label is gone.
                Assert.True(EditorLoop.RunUntil(() => EditorLoop.Screen().Contains("Label \"Embedded: 2\"") && !EditorLoop.Screen().Contains("Embedding..."), 10), EditorLoop.Screen());
                EditorLoop.RunFor(0.5);
            }
            finally
            {
                // The culture is restored even on failure, so later tests run under the original
                // one.
                CultureInfo.CurrentCulture = culture;
            }

            var saved = UnityEngine.JsonUtility.FromJson<Config.ProjectEmbeddings>(File.ReadAllText(Library(project, "Embeddings.jsonl")));
            // Only Notes.md and Player.cs are embedded; the image and the 1000 empty files give no
            // entries.
            Assert.Equal(new[] { "Assets/Notes.md", "Assets/Scripts/Player.cs" }, saved.FileEmbeddings.Select(e => e.Path.Replace('\\', '/')).OrderBy(p => p));
            // Each vector is the model's for the file's own text (Notes.md has a line break)
            Assert.All(saved.FileEmbeddings, e => Assert.Equal(OllamaStandIn.OllamaStandInServer.Embed(File.ReadAllText(Path.Combine(project, e.Path))), e.Embedding));
        }
    }
}
