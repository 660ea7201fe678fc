/*
 * Drives the Agent window through EditorLoop against an OllamaStandInServer, or in one test
 * against ProxyStandIn, and checks both what reaches the server and what the window draws. The
 * helpers read the rendered screen text. Send types a prompt, triggers it, and waits until a new
 * chat request has arrived, the Stop button is gone, and the prompt's end shows twice: once as the
 * user message and once in the answer the server echoes back. The tests cover model listing and
 * choice, streaming and history, Stop, dropped files, code-block drawing, and a command round
 * trip.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using OllamaStandIn;
using UnityEditor;
using UnityEngine;
using UnityStandIn;
using Xunit;
using static WelteVia.Tests.WindowTestSupport;

namespace WelteVia.Tests
{
    // The Agent window's chat jobs (JOBS.md 2-5, 9/10), run through the window with the Ollama stand-in.
    public class ChatTests
    {
        /// <summary>
        /// These are popup labels as the window formats them: name, provider, size and context
        /// tokens. Later the test swaps 2048 for 4096 after restarting the server with that
        /// context.
        /// </summary>
        const string Llama = "llama3:8b (Ollama, 4.3 GB, 2048 tokens)";
        const string Mistral = "mistral:7b (Ollama, 3.8 GB, 2048 tokens)";
        const string PlayerCs = "using UnityEngine;\n\npublic class Player : MonoBehaviour\n{\n    public int speed = 3;\n\n" +
            "    void Update()\n    {\n        transform.Translate(speed * Time.deltaTime, 0, 0);\n    }\n}\n";

        static string Screen() => EditorLoop.Screen();
        /// <summary>
        /// Each screen line is indented by two spaces and ended by a newline, so this matches a
        /// whole widget line, not just a prefix.
        /// </summary>
        static bool Shows(string line) => Screen().Contains("  " + line + Environment.NewLine);
        /// <summary>
        /// Splitting gives one more piece than there are occurrences. For example, "a x b x" split
        /// on "x" gives 3 pieces, meaning 2 occurrences.
        /// </summary>
        static int Count(string text) => Screen().Split(text).Length - 1;

        // Opens the Agent window and waits until the stand-in's models are listed.
        static string OpenWithModels()
        {
            string project = OpenAgent();
            Assert.True(WaitFor("Popup = \"" + Llama + "\""), Screen());
            return project;
        }

        // Types a prompt, sends it (with the button or Enter) and runs the editor until the stand-in's answer is in.
        static ChatRequestRecord Send(OllamaStandInServer server, string prompt, bool enter = false)
        {
            // The count is taken before sending, so the wait can tell this request from earlier
            // ones in the same test.
            int before = server.ChatRequests.Count;
            Assert.True(EditorLoop.Type("ChatInput", prompt));
            Assert.True(enter ? EditorLoop.Key(KeyCode.Return) : EditorLoop.Click("Send"));
            // The last line followed by a closing quote marks the end of a label. Requiring it
            // twice waits for both the user message and the echoed answer.
            string last = prompt.Split('\n').Last();
            Assert.True(EditorLoop.RunUntil(() => server.ChatRequests.Count > before && !Shows("Button \"Stop\"")
                && Count(last + "\"") >= 2, 10), Screen());
            return server.ChatRequests.Last();
        }

        [Fact]
        public void ModelsAreListedWithSizeAndContextAndTheChoiceIsSaved()
        {
            using var server = StartOllama("llama3:8b", "mistral:7b");
            var shown = new System.Collections.Concurrent.ConcurrentQueue<string>();
            // The log is watched for successful /api/show calls on mistral. Two are expected: the
            // one made while listing and the one made after choosing it.
            server.Log = line => { if (line.StartsWith("POST /api/show -> 200 mistral:7b")) shown.Enqueue(line); };
            OpenWithModels();

            Assert.True(EditorLoop.Choose(Mistral));
            Assert.True(WaitFor("Popup = \"" + Mistral + "\""), Screen());
            // The choice is saved as provider/model under this EditorPrefs key.
            Assert.Equal("ollama/mistral:7b", EditorPrefs.GetString("WelteVia_SelectedModelId"));
            // Its context is fetched again (let that request finish: OllamaApi holds a request slot until it is back).
            Assert.True(EditorLoop.RunUntil(() => shown.Count == 2, 10));
            // A short extra run lets the window redraw with the fetched context before the label
            // is read.
            EditorLoop.RunFor(0.3);
            // The 2048-token context is shown in millions as 0.002M.
            Assert.Contains("/0.002M tokens\"", Screen());

            Assert.True(EditorLoop.Type("ChatInput", "hello"));
            Assert.True(Shows("Button \"Send\""), Screen());
            // An input whose estimate (about 0.003M) exceeds the 0.002M context must turn Send
            // off.
            Assert.True(EditorLoop.Type("ChatInput", new string('x', 5000)));
            Assert.True(Shows("Label \"~0.003M/0.002M tokens\""), Screen());
            Assert.True(Shows("Button \"Send\" [disabled]"), Screen());

            // Another model chosen while the context of the one before is still on its way: each label gets its own.
            server.Dispose();
            // A new server with a 4096-token context makes the freshly fetched contexts
            // distinguishable from the 2048 already on screen.
            using var larger = new OllamaStandInServer(new[] { "llama3:8b", "mistral:7b" }, 4096);
            larger.Start();
            Assert.True(EditorLoop.Choose(Llama));
            // Choosing Mistral right after Llama leaves Llama's context request outstanding. Each
            // popup label must still end with its own model's 4096.
            Assert.True(EditorLoop.Choose(Mistral));
            Assert.True(WaitFor("Popup = \"" + Mistral.Replace("2048", "4096") + "\""), Screen());
            // Llama's entry can only be chosen under this label if its late response was applied
            // to Llama and not to Mistral.
            Assert.True(EditorLoop.Choose(Llama.Replace("2048", "4096")), Screen());
        }

        [Fact]
        public void SendStreamsTheAnswerSavesItAndHistoryAndStopWork()
        {
            using var server = StartOllama("llama3:8b");
            OpenWithModels();

            // Send button: the stand-in's answer (the prompt repeated) lands in the history and its file.
            var log = new StringWriter();
            // Console.Error is swapped to capture the stream log. It is restored in finally, even
            // if Send fails, so later tests write to the real stderr.
            var stderr = Console.Error;
            Console.SetError(log);
            ChatRequestRecord first;
            try { first = Send(server, "hello there stand-in"); }
            finally { Console.SetError(stderr); }
            // This log line is written once the final streamed chunk, flagged done, has arrived.
            Assert.Contains("Stream finished (done=true). Eval count: 3, Eval duration: ", log.ToString());
            Assert.Equal("llama3:8b", first.Model);
            // There are two labels: the user message and the echoed answer.
            Assert.Equal(2, Count("SelectableLabel \"hello there stand-in\""));
            string id = EditorPrefs.GetString("WelteVia_CurrentConversationId");
            // History files are named history_ plus the conversation id, with a .json extension,
            // inside Config.ChatHistoryDirectory.
            string saved = Path.Combine(Config.ChatHistoryDirectory, "history_" + id + ".json");
            Assert.True(File.Exists(saved), saved);
            var conversation = JsonUtility.FromJson<Conversation>(File.ReadAllText(saved));
            Assert.Equal(new[] { "user", "assistant" }, conversation.Messages.Select(m => m.role));
            Assert.Equal("hello there stand-in", conversation.Messages[1].content);

            // Enter in the input sends too, with the earlier exchange along ("History" on).
            var second = Send(server, "second prompt", enter: true);
            // With History on, the request carries the system prompt, the earlier user and
            // assistant pair, and the new prompt, in that order.
            Assert.Equal(new[] { "system", "user", "assistant", "user" }, second.Messages.Select(m => m.Role));
            Assert.Equal("hello there stand-in", second.Messages[2].Content);

            // "History" off: only the system prompt and the new prompt.
            Assert.True(EditorLoop.Toggle("History"));
            var third = Send(server, "third prompt");
            Assert.Equal(new[] { "system", "user" }, third.Messages.Select(m => m.Role));
            Assert.Equal("third prompt", third.Messages[1].Content);

            // Stop during a long answer: part of it streamed, then the cancel note.
            server.ChunkDelay = TimeSpan.FromMilliseconds(100);
            string longPrompt = string.Join(" ", Enumerable.Range(1, 100).Select(i => "word" + i));
            Assert.True(EditorLoop.Type("ChatInput", longPrompt));
            Assert.True(EditorLoop.Click("Send"));
            // This waits until the answer has begun: the first words show twice, once in the
            // prompt and once in the streaming answer.
            Assert.True(EditorLoop.RunUntil(() => Shows("Button \"Stop\"") && Count("SelectableLabel \"word1 word2 word3") == 2, 10), Screen());
            Assert.True(EditorLoop.Click("Stop"));
            Assert.True(WaitFor("\\n[Request canceled"), Screen());
            Assert.False(Shows("Button \"Stop\""), Screen());
            // word100 followed by a quote appears only once, at the end of the prompt label, which
            // shows the answer was cut before its last word.
            Assert.Equal(1, Count("word100\""));
        }

        [Fact]
        public void ADroppedFileTravelsInThePromptAndItsSummaryShowsUnderTheAnswer()
        {
            using var server = StartOllama("llama3:8b");
            string project = OpenWithModels();
            string file = RuleTestSupport.Write(Path.Combine(project, "Assets", "Scripts", "Player.cs"), PlayerCs);

            Assert.True(EditorLoop.Drop(file));
            var request = Send(server, "What does it do?");

            string prompt = request.Messages.Last().Content;
            // The dropped file comes first in the last message, wrapped in numbered BEGIN and END
            // markers that carry its full path, and the typed question follows it.
            Assert.StartsWith("--- BEGIN FILE NUMBER 1: " + file + " ---\n", prompt);
            Assert.Contains(PlayerCs, prompt);
            Assert.Contains("--- END FILE NUMBER 1: " + file + " ---", prompt);
            Assert.EndsWith("What does it do?", prompt);
            string screen = Screen();
            Assert.Contains("  Label \"Attached 1 files\"", screen);
            // The summary label must be drawn after the file text that is shown with the exchange.
            Assert.True(screen.IndexOf("Label \"Attached 1 files\"") > screen.LastIndexOf("--- END FILE NUMBER 1"), screen);
        }

        [Fact]
        public void ACodeBlockFromAnAttachedFileIsDrawnWithItsFileAndLineNumbers()
        {
            using var server = StartOllama("llama3:8b");
            string project = OpenWithModels();
            string file = RuleTestSupport.Write(Path.Combine(project, "Assets", "Scripts", "Player.cs"), PlayerCs);

            Assert.True(EditorLoop.Drop(file));
            Send(server, "Look at this:\n```csharp\n    void Update()\n    {\n        transform.Translate(speed * Time.deltaTime, 0, 0);\n    }\n```\nok");

            string nl = Environment.NewLine;
            // The expected drawing is a header label with the language, the file and the line
            // range, then one label per line number.
            string drawn = $"  Label \"csharp - {file} (lines 7-10)\"{nl}  Label \"7\"{nl}  Label \"8\"{nl}  Label \"9\"{nl}  Label \"10\"{nl}";
            // Once in the prompt shown, once in the answer.
            Assert.True(Count(drawn) == 2, Screen());
        }

        [Fact]
        public void BehindTheKeyACloudAnswerRunsReadFilesAndTheResultGoesBackToTheModel()
        {
            // No Ollama server is started here. With an API key set, the model list comes from
            // ProxyStandIn.
            string project = RuleTestSupport.NewProject();
            RuleTestSupport.Write(Path.Combine(project, "Assets", "Scripts", "Player.cs"), PlayerCs);
            EditorPrefs.SetString("WelteVia_API_KEY", "test-key");
            using var proxy = new ProxyStandIn("test-key");
            Assert.True(EditorLoop.Menu("Window/WelteVia/Agent"));
            Assert.True(WaitFor("Popup = \"Test Model\""), Screen());

            Assert.True(EditorLoop.Type("ChatInput", "What is the player's speed?"));
            Assert.True(EditorLoop.Click("Send"));
            Assert.True(EditorLoop.RunUntil(() => Shows("SelectableLabel \"The speed is 3.\"") && !Shows("Button \"Stop\""), 10), Screen());

            // There are two chat calls. The first gets the [COMMAND] reply, the window runs
            // weltevia_read_files, and the result goes back in a second call.
            Assert.Equal(2, proxy.Chats.Count);
            // The file's text is absent from the first request; it reaches the model only as the
            // command's result.
            Assert.DoesNotContain("public int speed = 3;", proxy.Chats[0]);
            var contents = JsonDocument.Parse(proxy.Chats[1]).RootElement.GetProperty("contents").EnumerateArray().ToList();
            // In the second request, the model's command turn is second to last and the file
            // result is the last entry, with the user role.
            Assert.Equal("model", contents[^2].GetProperty("role").GetString());
            Assert.Contains("[COMMAND]", contents[^2].GetProperty("parts")[0].GetProperty("text").GetString());
            Assert.Equal("user", contents[^1].GetProperty("role").GetString());
            string result = contents[^1].GetProperty("parts")[0].GetProperty("text").GetString();
            Assert.Contains("File: Assets/Scripts/Player.cs", result);
            Assert.Contains(PlayerCs.TrimEnd(), result);
        }

        // The test's own stand-in for the maker's proxy, only behind its API key: one model, and a chat that first
        // asks to read Player.cs with a [COMMAND] block, then answers plainly. Anything else is 404.
        sealed class ProxyStandIn : IDisposable
        {
            readonly HttpListener listener = new HttpListener();
            readonly string key;
            public readonly List<string> Chats = new List<string>();

            public ProxyStandIn(string key)
            {
                this.key = key;
                // ProxyPort is taken from WindowTestSupport, and the listener binds only to
                // loopback.
                listener.Prefixes.Add($"http://127.0.0.1:{ProxyPort}/");
                listener.Start();
                // Serving runs on a pool thread, so the constructor returns as soon as the
                // listener has started.
                Task.Run(Serve);
            }

            async Task Serve()
            {
                while (true)
                {
                    HttpListenerContext context;
                    // GetContextAsync throws once Dispose stops the listener, which ends the loop.
                    try { context = await listener.GetContextAsync(); }
                    catch (Exception) { return; }
                    // Exceptions while answering a single request are caught, so the loop goes on
                    // to the next request.
                    try { Answer(context); } catch (Exception) { }
                }
            }

            void Answer(HttpListenerContext context)
            {
                var request = context.Request;
                string body = new StreamReader(request.InputStream).ReadToEnd();
                string route = request.HttpMethod + " " + request.Url.AbsolutePath;
                string text = "";
                int status = 200;
                // Checks run in order. An unknown route gets 404, then a missing or wrong
                // x-api-key gets 401, and only then comes the model list or the chat reply. The
                // 404 and 401 responses have an empty body.
                if (route != "GET /api/weltevia/models" && route != "POST /api/weltevia/chat/stream/1.0.1") status = 404;
                else if (request.Headers["x-api-key"] != key) status = 401;
                else if (route == "GET /api/weltevia/models")
                    text = "[{\"Id\":\"weltevia/test-model\",\"DisplayName\":\"Test Model\",\"Name\":\"test-model\",\"ContextTokens\":100000}]";
                else
                {
                    int count;
                    // Chats is read by the test thread as well. The count picks the reply: the
                    // first chat gets the read request, and every later one gets the plain answer.
                    lock (Chats) { Chats.Add(body); count = Chats.Count; }
                    text = Sse(count == 1
                        ? "Let me read it. [COMMAND]{\"command\":\"weltevia_read_files\",\"parameters\":{\"REQUESTS\":[{\"PATH\":\"Assets/Scripts/Player.cs\"}]}}[/COMMAND]"
                        : "The speed is 3.");
                    context.Response.ContentType = "text/event-stream";
                }
                byte[] bytes = Encoding.UTF8.GetBytes(text);
                context.Response.StatusCode = status;
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }

            /// <summary>
            /// Builds one server-sent event: "data: " plus JSON, ended by a blank line, carrying
            /// the text as a single part of one model candidate.
            /// </summary>
            static string Sse(string text) => "data: " + JsonSerializer.Serialize(new
            {
                candidates = new[] { new { content = new { role = "model", parts = new[] { new { text } } } } }
            }) + "\n\n";

            public void Dispose()
            {
                // Stopping makes the pending GetContextAsync in Serve throw, so the serving task
                // returns.
                listener.Stop();
                listener.Close();
            }
        }
    }
}
