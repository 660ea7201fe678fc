// Editor/OpenAIApi.cs
using System;
using System.Collections.Generic;
using System.IO;         // For StreamReader
using System.Net.Http;   // For HttpClient and HttpRequestMessage
using System.Net.Http.Headers; // For AuthenticationHeaderValue
using System.Text;       // For UTF8 Encoding
using System.Threading;  // For CancellationToken and SemaphoreSlim
using System.Threading.Tasks; // For async/await
using UnityEngine;       // For Debug.Log and JsonUtility
using System.Linq;       // For Enumerable.Select

namespace WelteVia
{
    /// <summary>
    /// Static wrapper around two OpenAI HTTP endpoints: listing models and streaming chat
    /// completions. Both public methods share one HttpClient and one five-slot semaphore, so each
    /// must release the slot it acquired, which both do in a finally block.
    /// </summary>
    public static class OpenAIApi
    {
        private const string OpenAIModelsUrl = "https://api.openai.com/v1/models";
        private const string OpenAIChatUrl = "https://api.openai.com/v1/chat/completions";

        // Lazy static HttpClient initialization (singleton per process)
        private static System.Lazy<HttpClient> _lazyHttpClient;

        /// <summary>
        /// Builds the shared client on first access, and later reads return the same instance. The
        /// infinite timeout means the client never cuts off a long streaming reply, so the only way
        /// to stop a chat request early is the CancellationToken passed to StreamChatAsync.
        /// </summary>
        private static HttpClient HttpClient
        {
            get
            {
                if (_lazyHttpClient == null)
                {
                    _lazyHttpClient = new System.Lazy<HttpClient>(() =>
                    {
                        return new HttpClient
                        {
                            Timeout = Timeout.InfiniteTimeSpan
                        };
                    });
                }
                return _lazyHttpClient.Value;
            }
        }

        // Lazy static concurrency limiter (initial=5, max=5)
        private static SemaphoreSlim _requestSemaphore;
        /// <summary>
        /// Caps in-flight requests at five across both public methods. A sixth caller waits in
        /// WaitAsync until a Release in one of the finally blocks frees a slot.
        /// </summary>
        private static SemaphoreSlim RequestSemaphore
        {
            get
            {
                if (_requestSemaphore == null)
                {
                    _requestSemaphore = new SemaphoreSlim(initialCount: 5, maxCount: 5);
                }
                return _requestSemaphore;
            }
        }

        /// <summary>
        /// Returns the listed models converted to ModelUIData, or an empty list when no key is
        /// present. HTTP errors, parse failures and exceptions are logged rather than rethrown, and
        /// the caller gets whatever was collected before them.
        /// </summary>
        public static async Task<List<ModelUIData>> FetchModelsAsync()
        {
            List<ModelUIData> fetchedModels = new();
            string openAIApiKey = "";

            // With a null or empty key no request is made and no semaphore slot is taken, so
            // nothing needs releasing on this path.
            if (string.IsNullOrEmpty(openAIApiKey))
            {
                Debug.LogWarning("[OpenAIApi] OpenAI support is disabled in this build. Returning empty model list.");
                return fetchedModels; // Return empty list if no key
            }

            // Limit concurrent requests with the semaphore
            await RequestSemaphore.WaitAsync();
            // Everything after the semaphore is acquired sits in this try, so the finally below
            // gives the slot back even when sending or parsing throws.
            try
            {
                using var request = new HttpRequestMessage(HttpMethod.Get, OpenAIModelsUrl);
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", openAIApiKey);

                Debug.Log("[OpenAIApi] Fetching models from OpenAI API...");
                using HttpResponseMessage response = await HttpClient.SendAsync(request);

                Debug.Log($"[OpenAIApi] Fetch models response status: {response.StatusCode}");
                if (response.IsSuccessStatusCode)
                {
                    string jsonResponse = await response.Content.ReadAsStringAsync();
                    // JsonUtility fills only the public fields of OpenAIModelListResponse and
                    // ignores unknown JSON keys. A body that does not match can give null fields,
                    // which the next check handles.
                    OpenAIModelListResponse modelListResponse = JsonUtility.FromJson<OpenAIModelListResponse>(jsonResponse);

                    if (modelListResponse != null && modelListResponse.data != null)
                    {
                        foreach (var openAIModel in modelListResponse.data)
                        {
                            // A result of 0 means the id matched none of the known families. Such
                            // models get no token suffix and are dropped by the filter below.
                            int ctx = GetOpenAIModelDefaultContext(openAIModel.id);
                            string displayName = openAIModel.id + " (OpenAI)";
                            // Integer division truncates to whole thousands: 8192 gives "8k
                            // tokens" and 16385 gives "16k tokens", so "gpt-4" shows as "gpt-4
                            // (OpenAI), 8k tokens".
                            if (ctx > 0) displayName += $", {ctx / 1000}k tokens";

                            // Filter models: only known context sizes and "gpt-" or related names
                            if (ctx > 0 && (openAIModel.id.StartsWith("gpt-") || openAIModel.id.Contains("-turbo") || openAIModel.id.Contains("-instruct")))
                            {
                                // The id gets an "openai/" prefix to mark its source, while Name
                                // keeps the raw id. The creation time is Unix seconds converted
                                // through DateTimeOffset, so ModifiedDate holds the UTC clock time
                                // with an unspecified Kind.
                                fetchedModels.Add(new ModelUIData
                                {
                                    Id = "openai/" + openAIModel.id,
                                    Name = openAIModel.id,
                                    DisplayName = displayName,
                                    Source = ApiSource.OpenAI,
                                    ContextTokens = ctx,
                                    ModifiedDate = DateTimeOffset.FromUnixTimeSeconds(openAIModel.created).DateTime
                                });
                            }
                        }
                        Debug.Log($"[OpenAIApi] Successfully fetched and processed {fetchedModels.Count} models from OpenAI.");
                    }
                    else
                    {
                        Debug.LogWarning("[OpenAIApi] Failed to parse model list response or data is null.");
                    }
                }
                else
                {
                    string errorBody = await response.Content.ReadAsStringAsync();
                    Debug.LogError($"[OpenAIApi] Error fetching models: {response.StatusCode} - {errorBody}");
                }
            }
            catch (Exception ex)
            {
                // Only the message and stack trace are logged. Models added before the exception
                // stay in the returned list.
                Debug.LogError($"[OpenAIApi] Exception fetching models: {ex.Message}\n{ex.StackTrace}");
            }
            finally
            {
                // Runs on every path past WaitAsync, matching its single acquire.
                RequestSemaphore.Release();
            }
            return fetchedModels;
        }

        /// <summary>
        /// Maps a model id to a fixed context size by substring match, so the order of the checks
        /// matters. "gpt-4-32k" also contains "gpt-4", and "gpt-3.5-turbo-16k" also contains
        /// "gpt-3.5-turbo", so the longer pattern must be tested first; otherwise "gpt-4-32k-0613"
        /// would get 8192 instead of 32768. Any id containing "gpt-4", such as "gpt-4o", falls into
        /// the 8192 case.
        /// </summary>
        private static int GetOpenAIModelDefaultContext(string modelId)
        {
            // Note: Implementing this precisely can be complex and change over time.
            // Using simplified logic or hardcoded values for popular models.
            if (modelId.Contains("gpt-4-32k")) return 32768;
            if (modelId.Contains("gpt-4")) return 8192;
            if (modelId.Contains("gpt-3.5-turbo-16k")) return 16385;
            if (modelId.Contains("gpt-3.5-turbo")) return 4096; // or 16385
            return 0; // Unknown or default
        }

        /// <summary>
        /// Streams a chat reply piece by piece into onChunkReceived. Errors and cancellation are
        /// reported through the same callback as bracketed text, so the receiver sees them mixed
        /// into the reply rather than as exceptions.
        /// </summary>
        public static async Task StreamChatAsync(string modelName, List<OllamaApi.ChatMessage> conversationHistory, // Reusing OllamaApi.ChatMessage for history
                                               Action<string> onChunkReceived, CancellationToken cancellationToken)
        {
            string openAIApiKey = "";
            Debug.Log("[OpenAIApi] OpenAI support is disabled in this build.");
            // The disabled path reports through the callback and returns before taking a semaphore
            // slot.
            if (string.IsNullOrEmpty(openAIApiKey))
            {
                Debug.LogError("[OpenAIApi] OpenAI support is disabled in this build.");
                onChunkReceived?.Invoke("[ERROR: OpenAI support is disabled in this build]");
                return;
            }
            // The wait honours the token. If it is cancelled here, the exception reaches the
            // caller, because this await is outside the try; no slot was taken, so the finally
            // must not run.
            await RequestSemaphore.WaitAsync(cancellationToken);
            Debug.Log("[OpenAIApi] Semaphore acquired for chat.");

            try
            {
                // History entries are copied field by field into OpenAIMessage because JsonUtility
                // only serializes [Serializable] classes with public fields. stream=true asks the
                // server to send the reply as server-sent events.
                var requestData = new OpenAIChatRequest
                {
                    model = modelName,
                    messages = conversationHistory.Select(m => new OpenAIMessage { role = m.role, content = m.content }).ToList(),
                    stream = true
                };
                string jsonPayload = JsonUtility.ToJson(requestData);
                Debug.Log($"[OpenAIApi] Chat Request JSON: {jsonPayload}");

                using var requestMessage = new HttpRequestMessage(HttpMethod.Post, OpenAIChatUrl);
                requestMessage.Headers.Authorization = new AuthenticationHeaderValue("Bearer", openAIApiKey);
                requestMessage.Content = new StringContent(jsonPayload, Encoding.UTF8, "application/json");

                Debug.Log("[OpenAIApi] Sending chat request to OpenAI...");
                // ResponseHeadersRead returns as soon as the headers arrive, so the body can be
                // read line by line while the reply is still being generated instead of being
                // buffered whole.
                using var response = await HttpClient.SendAsync(requestMessage, HttpCompletionOption.ResponseHeadersRead, cancellationToken);

                Debug.Log($"[OpenAIApi] Chat response status code: {response.StatusCode}");
                // On an error status the whole body is read and passed to the callback. The return
                // still goes through the finally, which releases the slot.
                if (!response.IsSuccessStatusCode)
                {
                    string errorBody = await response.Content.ReadAsStringAsync();
                    Debug.LogError($"[OpenAIApi] Chat API Error: {response.StatusCode} - {errorBody}");
                    onChunkReceived?.Invoke($"[ERROR: {response.StatusCode} - {errorBody}]");
                    return; // Exit if error
                }

                Debug.Log("[OpenAIApi] Reading chat response stream...");
                using var responseStream = await response.Content.ReadAsStreamAsync();
                using var reader = new StreamReader(responseStream);
                string line;
                // Each event arrives as a "data: {json}" line, with blank lines between events.
                // The loop ends at end of stream, on the "[DONE]" marker, on a finish_reason, or
                // on cancellation.
                while ((line = await reader.ReadLineAsync()) != null)
                {
                    // ReadLineAsync is not given the token, so cancellation is only checked here,
                    // between lines.
                    if (cancellationToken.IsCancellationRequested)
                    {
                        Debug.Log("[OpenAIApi] Cancellation requested during chat stream reading.");
                        break; // Exit loop if cancellation is requested
                    }
                    if (!string.IsNullOrWhiteSpace(line))
                    {
                        if (line.StartsWith("data: "))
                        {
                            // Six is the length of the "data: " prefix, so "data: {\"id\":1}"
                            // yields "{\"id\":1}".
                            string jsonData = line.Substring(6).Trim();
                            Debug.Log($"[OpenAIApi] Raw JSON data from stream: {jsonData}");

                            // The end marker is plain text rather than JSON, so it must be caught
                            // before parsing.
                            if (jsonData.Equals("[DONE]", StringComparison.OrdinalIgnoreCase))
                            {
                                Debug.Log("[OpenAIApi] Chat stream finished ([DONE] marker).");
                                break; // OpenAI's end-of-stream marker
                            }

                            try
                            {
                                var streamResponse = JsonUtility.FromJson<OpenAIStreamResponse>(jsonData);
                                if (streamResponse != null && streamResponse.choices != null && streamResponse.choices.Count > 0)
                                {
                                    // Only the first choice is used, since the request does not
                                    // ask for more than one.
                                    var choice = streamResponse.choices[0];

                                    // Handle content chunk first
                                    string contentChunk = choice.delta?.content;
                                    // A non-empty finish_reason marks the last event for this
                                    // choice. Any content in that same event is still delivered
                                    // first.
                                    string finishReason = choice.finish_reason; // Capture finish_reason

                                    Debug.Log($"[OpenAIApi] Parsed - Content: '{(contentChunk ?? "<null>")}', FinishReason: '{(finishReason ?? "<null>")}'");

                                    // Deltas that carry no text, such as role-only ones, are
                                    // skipped, so the callback only receives text.
                                    if (!string.IsNullOrEmpty(contentChunk))
                                    {
                                        onChunkReceived?.Invoke(contentChunk);
                                    }

                                    // Check for finish reason after processing content
                                    if (!string.IsNullOrEmpty(finishReason))
                                    {
                                        Debug.Log($"[OpenAIApi] Chat stream finished for choice (finish_reason: {finishReason}). Triggering break.");
                                        break; // Exit the while loop
                                    }
                                }
                                else
                                {
                                    Debug.LogWarning($"[OpenAIApi] Parsed chat streamResponse or choices is null/empty. JSON: {jsonData}");
                                }
                            }
                            catch (Exception ex)
                            {
                                // A line that fails to parse is logged and skipped, and the loop
                                // continues with the next line.
                                Debug.LogError($"[OpenAIApi] Error parsing chat JSON line: {jsonData}\nException: {ex.Message}\nStack: {ex.StackTrace}");
                            }
                        }
                        else
                        {
                            // Lines that do not start with the data prefix are logged and ignored.
                            Debug.LogWarning($"[OpenAIApi] Received non-data line (or malformed) in chat stream: {line}");
                        }
                    }
                }
                Debug.Log("[OpenAIApi] Exited chat stream reading loop.");
            }
            catch (TaskCanceledException)
            {
                // Cancellation during the send or during reading surfaces here. The note is
                // appended after whatever text was already delivered.
                Debug.Log("[OpenAIApi] Chat stream task was canceled by CancellationToken.");
                onChunkReceived?.Invoke("\n[Request canceled by user]");
            }
            catch (HttpRequestException httpEx)
            {
                // Network-level failures while sending or reading land here, and their message is
                // forwarded to the callback.
                Debug.LogError($"[OpenAIApi] Chat HttpRequestException: {httpEx.Message}\nStack: {httpEx.StackTrace}");
                onChunkReceived?.Invoke($"[ERROR: Network request failed - {httpEx.Message}]");
            }
            catch (Exception ex)
            {
                Debug.LogError($"[OpenAIApi] General chat error: {ex.GetType().Name} - {ex.Message}\nStack: {ex.StackTrace}");
                onChunkReceived?.Invoke($"[ERROR: {ex.Message}]");
            }
            finally
            {
                // Releases the slot taken at the WaitAsync above. This also runs after the early
                // return on an error status.
                RequestSemaphore.Release();
                Debug.Log("[OpenAIApi] Semaphore released for chat.");
            }
        }

        // --- Data Structures for JSON ---
        // Models Response
        [System.Serializable] private class OpenAIModelListResponse { public string @object; public List<OpenAIModelInfo> data; }
        /// <summary>
        /// created is in Unix seconds and becomes ModifiedDate when models are listed.
        /// </summary>
        [System.Serializable] private class OpenAIModelInfo { public string id; public string @object; public long created; public string owned_by; }

        // Chat Request/Response
        [System.Serializable] private class OpenAIChatRequest { public string model; public List<OpenAIMessage> messages; public bool stream = true; }
        [System.Serializable] private class OpenAIMessage { public string role; public string content; }
        [System.Serializable] private class OpenAIStreamResponse { public string id; public string @object; public long created; public string model; public List<OpenAIChoice> choices; }
        /// <summary>
        /// finish_reason stays null or empty until the final event for a choice.
        /// </summary>
        [System.Serializable] private class OpenAIChoice { public OpenAIDelta delta; public int? index; public string finish_reason; }
        /// <summary>
        /// In streamed events, content holds only the new piece of text for that event, not the
        /// whole reply so far.
        /// </summary>
        [System.Serializable] private class OpenAIDelta { public string role; public string content; }
    }
}
