/*
 * Drives the Agent window the way a user would, through EditorLoop: each test opens a project and
 * the window (via the statically imported OpenAgent/NewProject helpers or the menu path), acts
 * with Drop, Click, Type, Choose and Toggle, runs frames, then asserts on the text dump from
 * EditorLoop.Screen(). State that must outlive the window is checked where it is stored:
 * EditorPrefs keys and the history_<id>.json files under Config.ChatHistoryDirectory. The last
 * test also reads the chat request that the window sends to the server started by StartOllama.
 */
using System.IO;
using System.Linq;
using UnityEditor;
using UnityStandIn;
using Xunit;
using static WelteVia.Tests.RuleTestSupport;
using static WelteVia.Tests.WindowTestSupport;

namespace WelteVia.Tests
{
    // The Agent window's jobs that need no model server, through its menu item and the editor loop (JOBS.md 1, 4, 6, 7, 8)
    public class AgentWindowTests
    {
        /// <summary>
        /// With no model server running, the model popup reads "No models" and both it and Send are
        /// disabled.
        /// </summary>
        [Fact]
        public void OpensFromItsMenuWithTitleLogoAndNoModels()
        {
            OpenAgent();
            string screen = EditorLoop.Screen();
            Assert.Contains("== WelteVia ==", screen);
            Assert.Contains("Label \"logo\"", screen);
            Assert.Contains("Label \"WelteVia - 1.0.1\"", screen);
            Assert.Contains("Popup = \"No models\" [disabled]", screen);
            Assert.Contains("Button \"Send\" [disabled]", screen);
        }

        /// <summary>
        /// Player.cs is 15 bytes, so its pill shows 0.0KB.
        /// </summary>
        [Fact]
        public void DroppedFilesAndFoldersShowAsPillsThatRemoveOnClick()
        {
            string project = OpenAgent();
            string script = Write(Path.Combine(project, "Assets", "Player.cs"), "class Player { }");
            string folder = Path.Combine(project, "Assets", "Enemies");
            Write(Path.Combine(folder, "Enemy.cs"), "class Enemy { }");
            Write(Path.Combine(folder, "Boss.cs"), "class Boss : Enemy { }");
            string meta = Write(Path.Combine(project, "Assets", "Player.cs.meta"), "guid: 1");

            // The .meta file is dropped too but is filtered out: the 3 counted files are
            // Player.cs, Enemy.cs and Boss.cs, and no ".meta" text appears.
            Assert.True(EditorLoop.Drop(script, folder, meta));
            // A frame is run between each action and the Screen() read, so the dump reflects the
            // action.
            EditorLoop.Frame();
            string screen = EditorLoop.Screen();
            Assert.Contains("Button \"📄 Player.cs (0.0KB) [x]\"", screen);
            Assert.Contains("Button \"📁 Enemies (2 files", screen);
            Assert.DoesNotContain(".meta", screen);
            Assert.Contains("Attached 1 dirs, 3 files", screen);

            Assert.True(EditorLoop.Click("📄 Player.cs (0.0KB) [x]"));
            EditorLoop.Frame();
            screen = EditorLoop.Screen();
            Assert.DoesNotContain("Player.cs", screen);
            Assert.Contains("📁 Enemies", screen);

            // A folder past the 25MB total: what doesn't fit is skipped, also in its subfolder, and the rest is attached.
            string big = Path.Combine(project, "Big");
            // The big files total 9+9+8+7 = 33MB, past the 25MB limit, so not all of them can be
            // attached; Sub/e.txt checks that skipping also applies inside subfolders.
            foreach (var (name, megabytes) in new[] { ("a.txt", 9), ("b.txt", 9), ("c.txt", 8), (Path.Combine("Sub", "e.txt"), 7) })
                Write(Path.Combine(big, name), new string('x', megabytes * 1024 * 1024));
            Write(Path.Combine(big, "d.txt"), "small");
            Write(Path.Combine(big, "Sub", "f.txt"), "small too");
            Assert.True(EditorLoop.Drop(big));
            EditorLoop.Frame();
            Assert.Contains("Button \"📁 Big (4 files", EditorLoop.Screen());
            // Removes the 33MB of test files from the project folder.
            Directory.Delete(big, true);
        }

        [Fact]
        public void CurrentConversationIsRestoredOnOpenAndPlusAndTheHistoryListSwitchConversations()
        {
            NewProject();
            var saved = new History();
            saved.AddUser("What is a prefab?");
            saved.AddAssistantPlaceholder().content = "A reusable GameObject.";
            // An empty text with a file block stands for a message sent with attachments only;
            // restoring must still work with it in the history.
            saved.AddUser("", "--- BEGIN FILE NUMBER 1: Player.cs ---", 0, 1); // sent with attachments only
            ChatHistoryManager.SaveConversationHistory(saved);
            // This key makes the window reopen this conversation when it opens.
            EditorPrefs.SetString("WelteVia_CurrentConversationId", saved.ConversationId);
            Assert.True(EditorLoop.Menu("Window/WelteVia/Agent"));
            Assert.True(WaitFor("A reusable GameObject."));

            Assert.True(EditorLoop.Click("+", 2)); // the first "+" is the font size button
            EditorLoop.Frame();
            Assert.DoesNotContain("A reusable GameObject.", EditorLoop.Screen());

            Assert.True(EditorLoop.Click("_Menu"));
            // History entries are listed by their file's last write time, so the test builds the
            // same text from the file to find the entry to click.
            string listed = File.GetLastWriteTime(Path.Combine(Config.ChatHistoryDirectory, $"history_{saved.ConversationId}.json")).ToString("yyyy-MM-dd HH:mm:ss");
            Assert.Contains("== Conversation History ==", EditorLoop.Screen());
            Assert.True(EditorLoop.Click(listed));
            Assert.True(WaitFor("A reusable GameObject."));
            // Picking an entry closes the history list.
            Assert.DoesNotContain("== Conversation History ==", EditorLoop.Screen());
        }

        [Fact]
        public void FontSizeHelpAndAgentModeControls()
        {
            OpenAgent();
            Assert.True(EditorLoop.Click("Bigger Font"));
            // The default size is 15, so one click of Bigger Font gives 16.
            Assert.Equal(16, EditorPrefs.GetInt("WelteVia_ChatFontSize", 15));

            // The help link is not opened; the click is checked through the [OpenURL] line it
            // prints to standard output.
            string printed = StandardOutput(() => Assert.True(EditorLoop.Click("_Help")));
            Assert.Contains("[OpenURL] https://help.example/support", printed);

            Assert.True(EditorLoop.Choose("Agent"));
            Assert.True(WaitFor("Label \"Coming soon...\""));
        }

        [Fact]
        public void ScriptReloadKeepsTheConversation()
        {
            NewProject();
            var saved = new History();
            saved.AddUser("Keep me across the reload");
            ChatHistoryManager.SaveConversationHistory(saved);
            EditorPrefs.SetString("WelteVia_CurrentConversationId", saved.ConversationId);
            Assert.True(EditorLoop.Menu("Window/WelteVia/Agent"));
            Assert.True(WaitFor("Keep me across the reload"));
            // The file is deleted after the conversation is shown, so after the reload it can only
            // come from the window's own state, and the file existing afterwards shows that it was
            // saved again.
            File.Delete(Path.Combine(Config.ChatHistoryDirectory, $"history_{saved.ConversationId}.json"));

            EditorLoop.Reload();
            Assert.True(WaitFor("Keep me across the reload"));
            Assert.True(File.Exists(Path.Combine(Config.ChatHistoryDirectory, $"history_{saved.ConversationId}.json")));
            // Both domain-reload keys must be cleared once the conversation has been restored.
            Assert.False(EditorPrefs.GetBool("WelteVia_PendingReloadAfterDomainReload", false));
            Assert.Equal("", EditorPrefs.GetString("WelteVia_ConversationBeforeDomainReload", ""));
        }

        [Fact]
        public void SceneToggleIsSavedAndTheSystemPromptCarriesTheSceneIndexWithParentsWordsFirst()
        {
            // Disposing the server at the end of the test stops it.
            using var ollama = StartOllama("llama3:8b");
            OpenAgent();
            EditorLoop.CreateGameObject("Player/Weapon");
            // The name is Sign "Hi\" (a quote, Hi, a backslash, a quote), which tests escaping in
            // the scene index.
            EditorLoop.CreateGameObject("Sign \"Hi\\\"");
            Assert.True(EditorLoop.Toggle("Scene"));
            Assert.True(EditorPrefs.GetBool("WelteVia_IncludeSceneInfo", false));

            Assert.True(WaitFor("Popup = \"llama3:8b"));
            Assert.True(EditorLoop.Type("ChatInput", "Where is the weapon?"));
            Assert.True(EditorLoop.Click("Send"));
            Assert.True(EditorLoop.RunUntil(() => ollama.ChatRequests.Count > 0, 10));
            string systemPrompt = ollama.ChatRequests[0].Messages[0].Content;
            // Words are Player=0, Weapon=1, Sign=2, "Hi\"=3; paths list Player [0], Player/Weapon
            // [0,1] with the parent's word first, and the sign [2,3].
            Assert.Contains(@"""words"": [""Player"",""Weapon"",""Sign"",""\""Hi\\\""""]", systemPrompt); // quotes and backslashes escaped
            Assert.Contains("\"paths\": [[0],[0,1],[2,3]]", systemPrompt);
        }
    }
}
