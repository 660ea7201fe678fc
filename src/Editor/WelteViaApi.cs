/*
 * Talks to a proxy service over HTTP. It fetches the list of available models and streams chat
 * replies from that service. Both public methods read the user's key from Config and send it in an
 * "x-api-key" header. They share one lazily created HttpClient and a semaphore that caps
 * concurrent requests. The private serializable classes mirror the request and response JSON for
 * Unity's JsonUtility. Because JsonUtility cannot take a top-level array or a bare chunk object
 * here, the two parse helpers wrap the raw text in a named field before parsing.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using System.Linq;
using System.IO;

namespace WelteVia
{
    /// <summary>
    /// Static and stateless apart from the shared client and semaphore, so every caller in the
    /// editor goes through the same concurrency limit.
    /// </summary>
    public static class WelteViaApi
    {
        /// <summary>
        /// Built once when the class is first used, so a later change to the base URL or version is
        /// not picked up until the domain reloads.
        /// </summary>
        private static readonly string ProxyChatStreamUrl = $"{Config.WelteViaProxyBaseUrl}/chat/stream/{WelteViaWindow.Version}";

        private static readonly string ProxyModelListUrl = $"{Config.WelteViaProxyBaseUrl}/models";

        /// <summary>
        /// Both backing fields start null and are filled on first access through the properties
        /// below.
        /// </summary>
        private static Lazy<HttpClient> _lazyHttpClient;
        private static SemaphoreSlim _requestSemaphore;

        private static HttpClient HttpClient
        {
            get
            {
                if (_lazyHttpClient == null)
                {
                    // The timeout is infinite because chat streams can run for a long time. A
                    // request ends only on completion, on error, or through a cancellation token
                    // where one is passed.
                    _lazyHttpClient = new Lazy<HttpClient>(() => new HttpClient { Timeout = Timeout.InfiniteTimeSpan });
                }
                return _lazyHttpClient.Value;
            }
        }

        private static SemaphoreSlim RequestSemaphore
        {
            get
            {
                if (_requestSemaphore == null)
                {
                    // Shared by both public methods. With five slots taken, a sixth call waits in
                    // WaitAsync until one is released.
                    _requestSemaphore = new SemaphoreSlim(5, 5); // Allow 5 concurrent requests
                }
                return _requestSemaphore;
            }
        }

        // --- Unity-Compatible Data Structures for JSON Parsing ---
        [Serializable]
        private class WelteViaContent
        {
            /// <summary>
            /// Lowercase field names match the JSON keys, because JsonUtility maps public fields by
            /// exact name.
            /// </summary>
            public string role;
            /// <summary>
            /// Each message is sent as a single part holding its whole text.
            /// </summary>
            public List<WelteViaPart> parts;
        }

        [Serializable]
        private class WelteViaPart
        {
            public string text;
        }

        [Serializable]
        private class WelteViaStreamChunk
        {
            /// <summary>
            /// A streamed chunk may carry candidates, promptFeedback, or both. StreamChatAsync
            /// checks each separately.
            /// </summary>
            public List<WelteViaCandidate> candidates;
            public WelteViaPromptFeedback promptFeedback;
        }

        [Serializable]
        private class WelteViaCandidate
        {
            public WelteViaContent content;
            /// <summary>
            /// Parsed but never read by the streaming loop.
            /// </summary>
            public string finishReason;
        }

        [Serializable]
        public class WelteViaPromptFeedback
        {
            /// <summary>
            /// A non-empty blockReason is what StreamChatAsync reports as a blocked prompt.
            /// </summary>
            public string blockReason;
            public List<WelteViaSafetyRating> safetyRatings;
            public string blockReasonMessage;
        }

        [Serializable]
        public class WelteViaSafetyRating
        {
            public string category;
            public string probability;
        }
        
        [Serializable]
        private class WelteViaSystemInstruction
        {
            /// <summary>
            /// Same shape as a content entry but without a role.
            /// </summary>
            public List<WelteViaPart> parts;
        }

        // --- Classes for Proxy API Request Body ---
        [Serializable]
        private class WelteViaProxyChatRequest
        {
            public string model;
            /// <summary>
            /// The underscore name is kept so the serialized key matches the proxy's expected
            /// field.
            /// </summary>
            public WelteViaSystemInstruction system_instruction;
            public List<WelteViaContent> contents;
        }

        [Serializable]
        private class ModelUIDataListWrapper // Wrapper so JsonUtility can parse a top-level JSON array
        {
            /// <summary>
            /// The field name must equal the key used when wrapping the array in
            /// ParseModelUIDataList.
            /// </summary>
            public ModelUIData[] items;
        }


        // --- Public API Methods ---

        public static async Task<List<ModelUIData>> FetchModelsAsync()
        {
            // Starts empty and is only replaced on a successful parse. Every failure path
            // therefore returns an empty list rather than null.
            List<ModelUIData> fetchedModels = new List<ModelUIData>();
            string userApiKey = Config.GetUserApiKey(); // Get user's key for the proxy header

            if (string.IsNullOrEmpty(userApiKey))
            {
                Debug.LogWarning("[WelteViaApi] User API Key for proxy is missing. Cannot fetch models.");
                return fetchedModels; // Return empty list
            }

            // The semaphore is acquired before the try, so the finally releases only a slot that
            // was actually taken.
            await RequestSemaphore.WaitAsync();
            try
            {
                using (var requestMessage = new HttpRequestMessage(HttpMethod.Get, ProxyModelListUrl))
                {
                    requestMessage.Headers.Add("x-api-key", userApiKey); // Add user's key

                    using (var response = await HttpClient.SendAsync(requestMessage))
                    {
                        if (response.IsSuccessStatusCode)
                        {
                            string responseString = await response.Content.ReadAsStringAsync();
                            try
                            {
                                fetchedModels = ParseModelUIDataList(responseString);
                                // A guard in case the parse helper ever yields null.
                                if (fetchedModels == null) fetchedModels = new List<ModelUIData>(); // Ensure not null

                                // Ensure DisplayName is populated and set Source to WelteVia
                                foreach (var modelData in fetchedModels)
                                {
                                    if (modelData != null)
                                    {
                                        // Fallback order is Name, then Id, then a fixed label. For
                                        // example, an empty DisplayName and Name with Id "abc"
                                        // gives DisplayName "abc".
                                        if (string.IsNullOrEmpty(modelData.DisplayName))
                                        {
                                            if (!string.IsNullOrEmpty(modelData.Name))
                                            {
                                                modelData.DisplayName = modelData.Name;
                                            }
                                            else if (!string.IsNullOrEmpty(modelData.Id))
                                            {
                                                modelData.DisplayName = modelData.Id;
                                            }
                                            else
                                            {
                                                modelData.DisplayName = "Unknown Model";
                                            }
                                        }
                                        // Set on every non-null entry, including those that
                                        // already had a DisplayName.
                                        modelData.Source = ApiSource.WelteVia; // Set the source
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                // A parse failure discards any partially filled list.
                                Debug.LogError($"[WelteViaApi] Error parsing model list JSON from proxy: {ex.Message}\nJSON: {responseString}");
                                fetchedModels = new List<ModelUIData>();
                            }
                        }
                        else
                        {
                            // A non-success status leaves the list empty. The body is read only
                            // for the log message.
                            string errorContent = await response.Content.ReadAsStringAsync();
                            Debug.LogError($"[WelteViaApi] Error fetching models from Proxy: {response.StatusCode} - {errorContent}");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Network or send errors are logged and swallowed, and the method still returns
                // the (empty) list.
                Debug.LogError($"[WelteViaApi] Exception fetching models from Proxy: {ex.Message}\n{ex.StackTrace}");
            }
            finally
            {
                RequestSemaphore.Release();
            }
            return fetchedModels;
        }

        /// <summary>
        /// Results, errors, block notices and cancellation notices all reach the caller as text
        /// through onChunkReceived. Exceptions inside the try are caught, so callers must tell
        /// errors apart by the bracketed markers. If the token is cancelled while waiting at
        /// WaitAsync, the resulting exception is thrown before the try and reaches the caller.
        /// </summary>
        public static async Task StreamChatAsync(
            string modelName,
            List<OllamaApi.ChatMessage> conversationHistory,
            Action<string> onChunkReceived,
            CancellationToken cancellationToken)
        {
            string userApiKey = Config.GetUserApiKey(); // This is the user's key for the proxy
            // The key itself is never logged, only whether it is present.
            Debug.Log($"[WelteViaApi] StreamChatAsync called. Model: {modelName}. Using USER API Key for proxy: {(string.IsNullOrEmpty(userApiKey) ? "MISSING_OR_EMPTY" : "***")}");
            if (string.IsNullOrEmpty(userApiKey))
            {
                Debug.LogError("[WelteViaApi] User API Key for proxy is missing.");
                // The caller gets the error as a chunk and no request is made.
                onChunkReceived?.Invoke("[ERROR: User API Key is not set locally for proxy authentication]");
                return;
            }

            // Waiting for a slot honours the cancellation token.
            await RequestSemaphore.WaitAsync(cancellationToken);
            try
            {
                var requestPayload = new WelteViaProxyChatRequest
                {
                    model = modelName,
                    contents = new List<WelteViaContent>()
                };
                
                string effectiveSystemInstructionText = null;
                List<OllamaApi.ChatMessage> messagesForContents = new List<OllamaApi.ChatMessage>();

                // Only a first message with role "system" (any case) becomes the system
                // instruction. For example, [system, user, assistant] yields a system_instruction
                // from the first message and contents of user then model.
                if (conversationHistory.Any() && conversationHistory[0].role.ToLowerInvariant() == "system")
                {
                    effectiveSystemInstructionText = conversationHistory[0].content;
                    messagesForContents = conversationHistory.Skip(1).ToList();
                }
                else
                {
                    // Copies the history so later filtering never touches the caller's list.
                    messagesForContents = conversationHistory.ToList();
                }

                // An empty system text is skipped here, but that first message was still removed
                // from the contents above.
                if (!string.IsNullOrEmpty(effectiveSystemInstructionText))
                {
                    requestPayload.system_instruction = new WelteViaSystemInstruction
                    {
                        parts = new List<WelteViaPart>() { new WelteViaPart { text = effectiveSystemInstructionText } }
                    };
                }

                foreach (var message in messagesForContents)
                {
                    // Lowercased so "User" or "Assistant" match the checks below.
                    string role = message.role.ToLowerInvariant();
                    string content = message.content;
                    var currentRequestContent = new WelteViaContent
                    {
                        parts = new List<WelteViaPart>() { new WelteViaPart { text = content } }
                    };

                    if (role == "user")
                    {
                        currentRequestContent.role = "user";
                    }
                    else if (role == "assistant" || role == "model")
                    {
                        // "assistant" is mapped to "model", the role name used in the request
                        // body.
                        currentRequestContent.role = "model";
                    }
                    else
                    {
                        // Any other role, such as a second "system" message, is dropped. The
                        // preview is at most 100 characters: a 250-character message logs its
                        // first 100.
                        Debug.LogWarning($"[WelteViaApi] Unknown or unhandled role '{role}' (Original: '{message.role}') in conversation history. Message content preview: '{content.Substring(0, Math.Min(100, content.Length))}'. Skipping message for inclusion in 'contents'.");
                        continue;
                    }
                    requestPayload.contents.Add(currentRequestContent);
                }

                // A request with neither a system instruction nor messages is not sent.
                if (requestPayload.contents.Count == 0 && requestPayload.system_instruction == null)
                {
                     // Returning here still runs the finally, so the semaphore slot is released.
                     Debug.LogWarning("[WelteViaApi] No system instruction and no content messages. Aborting stream request as it would be empty.");
                     onChunkReceived?.Invoke("[ERROR: Attempted to send an empty request to the proxy.]");
                     return;
                }

                string jsonPayload = JsonUtility.ToJson(requestPayload);

                using (var requestMessage = new HttpRequestMessage(HttpMethod.Post, ProxyChatStreamUrl))
                {
                    requestMessage.Content = new StringContent(jsonPayload, Encoding.UTF8, "application/json");
                    requestMessage.Headers.Add("x-api-key", userApiKey); // Add user's key for proxy auth

                    // ResponseHeadersRead makes SendAsync return once headers arrive, so the body
                    // can be read as it streams instead of being buffered whole.
                    using (var response = await HttpClient.SendAsync(requestMessage, HttpCompletionOption.ResponseHeadersRead, cancellationToken))
                    {
                        if (!response.IsSuccessStatusCode)
                        {
                            // Error bodies are read fully and forwarded to the caller with the
                            // status code.
                            string errorContent = await response.Content.ReadAsStringAsync();
                            Debug.LogError($"[WelteViaApi] Proxy Chat API Error: {response.StatusCode} - {errorContent}");
                            onChunkReceived?.Invoke($"[PROXY ERROR: {response.StatusCode} - {errorContent}]");
                            return;
                        }

                        using (var responseStream = await response.Content.ReadAsStreamAsync())
                        using (var reader = new StreamReader(responseStream))
                        {
                            string line;
                            int lineCount = 0;

                            // Reads one line at a time as the server sends it. ReadLineAsync does
                            // not take the token, so cancellation is only checked between lines.
                            while ((line = await reader.ReadLineAsync()) != null)
                            {
                                lineCount++;
                                // Cancellation here ends the loop quietly, without the cancel
                                // message sent from the catch below.
                                if (cancellationToken.IsCancellationRequested) break;

                                // Only server-sent-event data lines are handled. Blank separator
                                // lines and other fields are ignored.
                                if (line.StartsWith("data:"))
                                {
                                    // Removes the five-character prefix and surrounding spaces,
                                    // e.g. "data: {...}" becomes "{...}".
                                    string jsonData = line.Substring(5).Trim();
                                    if (!string.IsNullOrWhiteSpace(jsonData))
                                    {
                                        try
                                        {
                                            var streamChunk = ParseWelteViaStreamChunk(jsonData);
                                            // A block reason is reported before any text carried
                                            // in the same chunk.
                                            if (streamChunk != null && streamChunk.promptFeedback != null) // Check promptFeedback first
                                            {
                                                if (!string.IsNullOrEmpty(streamChunk.promptFeedback.blockReason))
                                                {
                                                     onChunkReceived?.Invoke($"\n[BLOCKED: {streamChunk.promptFeedback.blockReason}]");
                                                }
                                            }

                                            if (streamChunk != null && streamChunk.candidates != null)
                                            {
                                                foreach (var candidate in streamChunk.candidates)
                                                {
                                                    if (candidate.content != null && candidate.content.parts != null)
                                                    {
                                                        foreach (var part in candidate.content.parts)
                                                        {
                                                            // Each non-empty text part is forwarded in the order
                                                            // received, so the caller assembles the reply by
                                                            // appending.
                                                            if (!string.IsNullOrEmpty(part.text))
                                                            {
                                                                onChunkReceived?.Invoke(part.text);
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                            else if (streamChunk != null && streamChunk.promptFeedback == null) // Candidates were null, but also no feedback
                                            {
                                                 // Such chunks produce no output for the caller.
                                                 Debug.LogWarning($"[WelteViaApi] LINE {lineCount}: Parsed chunk has no candidates and no prompt feedback. JSON: {jsonData}");
                                            }
                                            else if (streamChunk == null) // Parsing failed
                                            {
                                                // Reached when the wrapper parse yields null.
                                                Debug.LogWarning($"[WelteViaApi] LINE {lineCount}: Failed to parse stream chunk from JSON: {jsonData}");
                                            }
                                        }
                                        catch (Exception ex)
                                        {
                                            // A bad line is logged and skipped, and the loop
                                            // carries on with the next line.
                                            Debug.LogError($"[WelteViaApi] LINE {lineCount}: ERROR parsing JSON: {jsonData}\nException: {ex.Message}\nStack: {ex.StackTrace}");
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (TaskCanceledException)
            {
                // Raised when the token cancels the send or the read of the response.
                onChunkReceived?.Invoke("\n[Request to Proxy canceled by user]");
            }
            catch (HttpRequestException httpEx)
            {
                Debug.LogError($"[WelteViaApi] Chat HttpRequestException to Proxy: {httpEx.Message}\nStack: {httpEx.StackTrace}");
                // Network failures reach the caller as an error chunk and are not rethrown.
                onChunkReceived?.Invoke($"[ERROR: Network request to Proxy failed - {httpEx.Message}]");
            }
            catch (Exception ex)
            {
                Debug.LogError($"[WelteViaApi] General chat error with Proxy: {ex.GetType().Name} - {ex.Message}\nStack: {ex.StackTrace}");
                onChunkReceived?.Invoke($"[ERROR: {ex.Message}]");
            }
            finally
            {
                // Runs on every path after the slot was acquired, including the early returns for
                // an empty request and an error status.
                RequestSemaphore.Release();
                Debug.Log("[WelteViaApi] Semaphore released for chat (with Proxy).");
            }
        }

        // Helper to parse the list within the wrapper
        private static List<ModelUIData> ParseModelUIDataList(string json)
        {
            // The proxy /models endpoint returns a JSON array; JsonUtility needs an object root, so wrap it as {"items": [...]}
            ModelUIDataListWrapper wrapper = JsonUtility.FromJson<ModelUIDataListWrapper>("{\"items\":" + json + "}");
            // If the wrapped text parses to nothing, an empty list is returned. A body of "[]"
            // also yields an empty list.
            if (wrapper != null && wrapper.items != null)
            {
                // Copies the array into a new list that the caller can modify.
                return new List<ModelUIData>(wrapper.items);
            }
            return new List<ModelUIData>(); // Return empty list on failure
        }
        
        // Wrapper for stream chunk parsing
        [Serializable]
        private class WelteViaStreamChunkWrapper
        {
            /// <summary>
            /// Must keep the name "chunk" to match the key added in ParseWelteViaStreamChunk.
            /// </summary>
            public WelteViaStreamChunk chunk;
        }

        // Helper to parse individual stream chunk using wrapper
        private static WelteViaStreamChunk ParseWelteViaStreamChunk(string json)
        {
            // The SSE data is a single JSON object for one chunk; wrap it as {"chunk": ...}
            WelteViaStreamChunkWrapper wrapper = JsonUtility.FromJson<WelteViaStreamChunkWrapper>("{\"chunk\":" + json + "}");
            // A null result tells the streaming loop to log the line as unparsed.
            return wrapper != null ? wrapper.chunk : null;
        }
    }
}
