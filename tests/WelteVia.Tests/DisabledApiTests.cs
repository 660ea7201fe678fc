/*
 * Checks the ways three APIs refuse to chat. OpenAIApi and GeminiApi, and WelteViaApi without an
 * API key, each give an empty model list. Each passes exactly one error chunk to the stream
 * callback instead of chatting. Every task is completed through Run before its results are
 * checked.
 */
using System.Collections.Generic;
using System.Threading;
using UnityEditor;
using Xunit;
using static WelteVia.Tests.RuleTestSupport;
using ApiMessage = WelteVia.OllamaApi.ChatMessage;

namespace WelteVia.Tests
{
    // None of these reaches the network: each returns before its first HTTP call.
    public class DisabledApiTests
    {
        /// <summary>
        /// A single user message is shared by every call; none of the calls sends it.
        /// </summary>
        static readonly List<ApiMessage> Question = new List<ApiMessage> { new ApiMessage("user", "Hello?") };

        [Fact]
        public void OpenAIAndGeminiAreDisabledGivingNoModelsAndAnErrorChunk()
        {
            NewProject();
            var openAIChunks = new List<string>();
            var geminiChunks = new List<string>();

            Assert.Empty(Run(OpenAIApi.FetchModelsAsync()));
            // The task's result is not used; only the chunks passed to Add are checked.
            Run(OpenAIApi.StreamChatAsync("gpt-4", Question, openAIChunks.Add, CancellationToken.None));
            Assert.Empty(Run(GeminiApi.FetchModelsAsync()));
            Run(GeminiApi.StreamChatAsync("gemini-pro", Question, geminiChunks.Add, CancellationToken.None));

            Assert.Equal(new[] { "[ERROR: OpenAI support is disabled in this build]" }, openAIChunks);
            Assert.Equal(new[] { "[ERROR: Gemini support is disabled in this build]" }, geminiChunks);
        }

        [Fact]
        public void WelteViaWithoutAnApiKeyGivesNoModelsAndTheMissingKeyChunk()
        {
            NewProject();
            // The key is removed so that a value left by another test cannot decide the outcome.
            EditorPrefs.DeleteKey("WelteVia_API_KEY");
            var chunks = new List<string>();

            Assert.Empty(Run(WelteViaApi.FetchModelsAsync()));
            Run(WelteViaApi.StreamChatAsync("weltevia-1", Question, chunks.Add, CancellationToken.None));

            // The whole reply is this one error chunk.
            Assert.Equal(new[] { "[ERROR: User API Key is not set locally for proxy authentication]" }, chunks);
        }
    }
}
