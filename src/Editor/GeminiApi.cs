/*
 * Talks to the Gemini generative-language REST service from the Unity editor: it lists the models
 * that can generate content and streams chat replies over server-sent events. Both public methods
 * share one lazily created HttpClient and a five-slot semaphore. Each takes a slot before sending
 * and frees it in a finally block. The private nested classes mirror the JSON shapes that Unity's
 * JsonUtility reads and writes. Once a slot is held, failures are logged and, in chat, also
 * reported through the callback as bracketed markers rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq; // LINQ operations like Any()
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;

namespace WelteVia
{
    /// <summary>
    /// Stateless apart from the shared client and semaphore, so every caller in the editor goes
    /// through the same connection pool and the same concurrency limit.
    /// </summary>
    public static class GeminiApi
    {
        // Use HttpClient for better performance with multiple requests
        private static Lazy<HttpClient> _lazyHttpClient;
        
        /// <summary>
        /// Creates the client on first access and returns the same instance afterwards, so sockets
        /// are reused across model fetches and chat streams.
        /// </summary>
        private static HttpClient HttpClient
        {
            get
            {
                if (_lazyHttpClient == null)
                {
                    _lazyHttpClient = new Lazy<HttpClient>(() =>
                    {
                        var client = new HttpClient();
                        // A fixed timeout would cut off long-running SSE streams mid-reply, so the
                        // only way to stop a chat request is the CancellationToken passed to
                        // SendAsync.
                        client.Timeout = Timeout.InfiniteTimeSpan; // We manage timeouts manually with cancellation tokens
                        return client;
                    });
                }
                return _lazyHttpClient.Value;
            }
        }
        
        // Semaphore to limit concurrent requests and prevent overwhelming the API
        private static SemaphoreSlim _requestSemaphore;

        /// <summary>
        /// Caps in-flight requests at five; a sixth caller waits in WaitAsync until some request's
        /// finally block calls Release.
        /// </summary>
        private static SemaphoreSlim RequestSemaphore
        {
            get
            {
                if (_requestSemaphore == null)
                {
                    _requestSemaphore = new SemaphoreSlim(5, 5);
                }
                return _requestSemaphore;
            }
        }

        private const string GeminiAPIBaseUrl = "https://generativelanguage.googleapis.com/v1beta"; 
        private const string GeminiModelsUrlFormat = "https://generativelanguage.googleapis.com/v1beta/models?key={0}";
        /// <summary>
        /// {0} is the bare model name and {1} the key; alt=sse asks the endpoint for server-sent
        /// events, which the chat loop reads as 'data:' lines.
        /// </summary>
        private const string GeminiChatUrlFormat = "https://generativelanguage.googleapis.com/v1beta/models/{0}:streamGenerateContent?key={1}&alt=sse";
        
        // Private class to match Gemini API's model info structure
        [Serializable]
        private class GeminiModelListResponse
        {
            /// <summary>
            /// JsonUtility matches fields to JSON keys by exact name, so renaming any field in
            /// these classes silently leaves it unfilled.
            /// </summary>
            public List<GeminiModelInfo> models;
        }

        // Private class for individual Gemini model info
        [Serializable]
        private class GeminiModelInfo
        {
            /// <summary>
            /// Carries the 'models/' prefix that FetchModelsAsync strips before building ids.
            /// </summary>
            public string name; // e.g., "models/gemini-1.5-pro-latest"
            public string version;
            public string displayName; // e.g., "Gemini 1.5 Pro Latest"
            public string description;
            /// <summary>
            /// Used both for the context size and for the rounded 'k tokens' label in the display
            /// name.
            /// </summary>
            public int inputTokenLimit;
            public int outputTokenLimit;
            public List<string> supportedGenerationMethods;
        }

        // --- Gemini Chat API Structures ---
        [Serializable]
        private class GeminiRequest
        {
            public List<GeminiContent> contents;
        }

        [Serializable]
        private class GeminiContent
        {
            /// <summary>
            /// Only 'user' and 'model' are ever written here; StreamChatAsync maps 'assistant' to
            /// 'model'.
            /// </summary>
            public string role; // "user" or "model"
            public List<GeminiPart> parts;
        }

        [Serializable]
        private class GeminiPart
        {
            public string text;
        }

        // Structures for parsing the streaming response chunks
        [Serializable]
        private class GeminiStreamChunk
        {
            /// <summary>
            /// Each streamed chunk may hold several candidates, each with its own text parts and
            /// optional finishReason.
            /// </summary>
            public List<GeminiCandidate> candidates;
            /// <summary>
            /// Present when the prompt itself was rated or blocked; a non-empty blockReason makes
            /// the chat loop emit a BLOCKED marker.
            /// </summary>
            public GeminiPromptFeedback promptFeedback;
        }

        [Serializable]
        private class GeminiCandidate
        {
            public GeminiContent content;
            public string finishReason;
        }
        
        [Serializable]
        public class GeminiPromptFeedback
        {
            public string blockReason;
            public List<GeminiSafetyRating> safetyRatings;
            public string blockReasonMessage;
        }

        [Serializable]
        public class GeminiSafetyRating
        {
            public string category;
            public string probability;
        }


        /// <summary>
        /// Returns an empty list when no key is set, and the models gathered so far when the
        /// request or parsing fails, so callers never see an exception or null.
        /// </summary>
        public static async Task<List<ModelUIData>> FetchModelsAsync()
        {
            var fetchedModels = new List<ModelUIData>();
            string apiKey = ""; // Gemini is disabled in this build
            // Returning here happens before a semaphore slot is taken, so there is nothing to
            // release.
            if (string.IsNullOrEmpty(apiKey))
            {
                Debug.LogWarning("[GeminiApi] Gemini support is disabled in this build. Returning empty model list.");
                return fetchedModels;
            }

            string requestUrl = string.Format(GeminiModelsUrlFormat, apiKey);
            
            // No cancellation token here, so a caller waits for a free slot for as long as it
            // takes.
            await RequestSemaphore.WaitAsync();
            try
            {
                using (var requestMessage = new HttpRequestMessage(HttpMethod.Get, requestUrl))
                {
                    Debug.Log($"[GeminiApi] Fetching models from Gemini API...");
                    
                    // Default completion mode buffers the whole body before returning, which suits
                    // the single JSON document this endpoint sends.
                    using (var response = await HttpClient.SendAsync(requestMessage))
                    {
                        Debug.Log($"[GeminiApi] Fetch models response status: {response.StatusCode}");
                        
                        if (response.IsSuccessStatusCode)
                        {
                            string responseContent = await response.Content.ReadAsStringAsync();
                            var geminiResponse = JsonUtility.FromJson<GeminiModelListResponse>(responseContent);
                            
                            if (geminiResponse != null && geminiResponse.models != null)
                            {
                                // Models with a null or empty method list are kept as well as
                                // those advertising generateContent or streamGenerateContent. A
                                // null name throws on StartsWith, which the catch below logs while
                                // the list built so far is returned.
                                foreach (var modelInfo in geminiResponse.models)
                                {
                                    // Consider only models that support "generateContent"
                                    if (modelInfo.supportedGenerationMethods == null || 
                                        modelInfo.supportedGenerationMethods.Count == 0 || 
                                        modelInfo.supportedGenerationMethods.Contains("generateContent") || // Primary check
                                        modelInfo.supportedGenerationMethods.Contains("streamGenerateContent")) // Check for streaming support
                                    {
                                        // Remove "models/" prefix from name if present
                                        string cleanName = modelInfo.name.StartsWith("models/") ? modelInfo.name.Substring(7) : modelInfo.name;
                                        
                                        // For name 'models/abc', Substring(7) drops the
                                        // 7-character prefix, giving Id 'gemini/abc' and Name
                                        // 'abc'. Integer division turns an inputTokenLimit of
                                        // 32768 into a '32k tokens' label.
                                        fetchedModels.Add(new ModelUIData
                                        {
                                            Id = "gemini/" + cleanName,
                                            Name = cleanName,
                                            DisplayName = $"{modelInfo.displayName} (Gemini, {modelInfo.inputTokenLimit / 1000}k tokens)",
                                            Source = ApiSource.Gemini,
                                            ContextTokens = modelInfo.inputTokenLimit
                                        });
                                    }
                                }
                                Debug.Log($"[GeminiApi] Successfully fetched and processed {fetchedModels.Count} models from Gemini.");
                            }
                            else
                            {
                                // Reached when the body parses to nothing usable; the method still
                                // returns an empty list rather than failing.
                                Debug.LogWarning($"[GeminiApi] Failed to parse model list response or data is null.");
                            }
                        }
                        else
                        {
                            string errorContent = await response.Content.ReadAsStringAsync();
                            Debug.LogError($"[GeminiApi] Error fetching models: {response.StatusCode} - {errorContent}");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Debug.LogError($"[GeminiApi] Exception fetching models: {ex.Message}\n{ex.StackTrace}");
            }
            finally
            {
                // Runs on success, on an error status and on an exception alike, keeping the
                // five-slot count balanced.
                RequestSemaphore.Release();
            }
            
            return fetchedModels;
        }
        
        /// <summary>
        /// onChunkReceived gets incremental text fragments, not the accumulated reply, so the
        /// caller must append them. Error, block and cancel notices arrive through the same
        /// callback as bracketed strings.
        /// </summary>
        public static async Task StreamChatAsync(string modelName, List<OllamaApi.ChatMessage> conversationHistory, Action<string> onChunkReceived, CancellationToken cancellationToken)
        {
            string apiKey = ""; // Gemini is disabled in this build
            Debug.Log("[GeminiApi] Gemini support is disabled in this build.");
            
            // The error marker goes through the callback so chat UI shows a reason instead of an
            // empty reply; no slot has been taken yet.
            if (string.IsNullOrEmpty(apiKey))
            {
                Debug.LogError("[GeminiApi] Gemini support is disabled in this build.");
                onChunkReceived?.Invoke("[ERROR: Gemini support is disabled in this build]");
                return;
            }

            // The wait sits outside the try, so if the token cancels while waiting, the exception
            // reaches the caller and the finally never releases a slot that was not acquired.
            await RequestSemaphore.WaitAsync(cancellationToken);
            Debug.Log("[GeminiApi] Semaphore acquired for chat.");

            try
            {
                var requestPayload = new GeminiRequest
                {
                    contents = new List<GeminiContent>()
                };

                // Prepare history for Gemini API: 
                // A leading system message, if any, is prepended to the first user message.
                
                string systemPrompt = null;
                List<OllamaApi.ChatMessage> actualHistory = new List<OllamaApi.ChatMessage>();

                // Only a system message at index 0 is lifted out. A null history or a null role
                // throws inside the try and is reported through the general catch.
                if (conversationHistory.Any() && conversationHistory[0].role.ToLowerInvariant() == "system")
                {
                    systemPrompt = conversationHistory[0].content;
                    actualHistory = conversationHistory.Skip(1).ToList();
                }
                else
                {
                    actualHistory = conversationHistory.ToList();
                }

                bool firstUserMessageProcessed = false;
                // Example: [system 'S', user 'Hi', assistant 'Yo', user 'Q'] becomes user
                // 'S\n\nHi', model 'Yo', user 'Q'. Messages with any other role, including a later
                // system message, are dropped.
                foreach (var msg in actualHistory)
                {
                    string role = msg.role.ToLowerInvariant();
                    string content = msg.content;

                    if (role == "user")
                    {
                        if (!firstUserMessageProcessed && !string.IsNullOrEmpty(systemPrompt))
                        {
                            content = systemPrompt + "\n\n" + content; // Prepend system prompt to first user message
                        }
                        requestPayload.contents.Add(new GeminiContent
                        {
                            role = "user",
                            parts = new List<GeminiPart> { new GeminiPart { text = content } }
                        });
                        // Set after the first user turn so the system prompt is prepended once and
                        // only once.
                        firstUserMessageProcessed = true;
                    }
                    else if (role == "assistant" || role == "model") // Gemini uses "model" for its own past responses
                    {
                        requestPayload.contents.Add(new GeminiContent
                        {
                            role = "model", // Ensure role is "model" for Gemini
                            parts = new List<GeminiPart> { new GeminiPart { text = content } }
                        });
                    }
                }
                
                // If history started with a system prompt but no user messages followed, or history was empty only system prompt
                if (!requestPayload.contents.Any() && !string.IsNullOrEmpty(systemPrompt)) 
                {
                    Debug.LogWarning("[GeminiApi] No user messages found after system prompt, creating one with system prompt.");
                     requestPayload.contents.Add(new GeminiContent { role = "user", parts = new List<GeminiPart> { new GeminiPart { text = systemPrompt } } });
                }


                // Produces {"contents":[{"role":...,"parts":[{"text":...}]}]} from the public
                // fields, matching the request body the endpoint expects.
                string json = JsonUtility.ToJson(requestPayload);
                Debug.Log($"[GeminiApi] Chat Request JSON: {json}");
                string requestUrl = string.Format(GeminiChatUrlFormat, modelName, apiKey);
                // Formats the URL a second time with '***' in place of the key so the log does not
                // contain it.
                Debug.Log($"[GeminiApi] Chat Request URL: {string.Format(GeminiChatUrlFormat, modelName, "***")}");

                using (var requestMessage = new HttpRequestMessage(HttpMethod.Post, requestUrl))
                {
                    requestMessage.Content = new StringContent(json, Encoding.UTF8, "application/json");
                    
                    Debug.Log($"[GeminiApi] Sending chat request to Gemini (SSE)...");

                    // ResponseHeadersRead returns as soon as headers arrive, letting the body be
                    // read as a stream instead of buffered until the reply is complete.
                    using (var response = await HttpClient.SendAsync(requestMessage, HttpCompletionOption.ResponseHeadersRead, cancellationToken))
                    {
                        Debug.Log($"[GeminiApi] Chat response status code: {response.StatusCode}");

                        if (!response.IsSuccessStatusCode)
                        {
                            // The full error body is read and forwarded as '[ERROR: status -
                            // body]'; the finally still releases the slot after this return.
                            string errorContent = await response.Content.ReadAsStringAsync();
                            Debug.LogError($"[GeminiApi] Chat API Error: {response.StatusCode} - {errorContent}");
                            onChunkReceived?.Invoke($"[ERROR: {response.StatusCode} - {errorContent}]");
                            return;
                        }

                        Debug.Log($"[GeminiApi] Reading SSE chat response stream...");
                        using (var responseStream = await response.Content.ReadAsStreamAsync())
                        using (var reader = new StreamReader(responseStream))
                        {
                            string line;
                            // Process the stream line by line
                            while ((line = await reader.ReadLineAsync()) != null)
                            {
                                // The token is checked only between lines, because ReadLineAsync
                                // takes no token. Breaking here ends quietly; the '[Request
                                // canceled by user]' notice comes only from the
                                // TaskCanceledException path.
                                if (cancellationToken.IsCancellationRequested)
                                {
                                    Debug.Log("[GeminiApi] Cancellation requested during stream read.");
                                    break;
                                }

                                Debug.Log($"[GeminiApi] SSE Raw line: {line}"); // Log raw lines

                                // SSE format: lines starting with "data: " followed by JSON
                                if (line.StartsWith("data:"))
                                {
                                    // 'data:' is five characters; Trim removes the optional space,
                                    // so 'data: {...}' yields '{...}'. Blank payloads are skipped.
                                    string jsonData = line.Substring("data:".Length).Trim();
                                    if (!string.IsNullOrWhiteSpace(jsonData))
                                    {
                                        Debug.Log($"[GeminiApi] SSE JSON Data: {jsonData}"); // Log JSON data part
                                        try
                                        {
                                            // Each data line is parsed on its own; a malformed one
                                            // is logged by the inner catch and the loop moves on
                                            // to the next line.
                                            GeminiStreamChunk chunk = JsonUtility.FromJson<GeminiStreamChunk>(jsonData);
                                            if (chunk != null && chunk.promptFeedback != null)
                                            {
                                                Debug.LogWarning($"[GeminiApi] Prompt Feedback - Block: {chunk.promptFeedback.blockReason ?? "<none>"}, Msg: {chunk.promptFeedback.blockReasonMessage ?? "<none>"}");
                                                if (chunk.promptFeedback.safetyRatings != null) {
                                                    foreach(var rating in chunk.promptFeedback.safetyRatings) { 
                                                        Debug.LogWarning($"[GeminiApi] SafetyRating - Category: {rating.category}, Probability: {rating.probability}"); 
                                                    }
                                                }
                                                if (!string.IsNullOrEmpty(chunk.promptFeedback.blockReason))
                                                {
                                                     // Sent after the ratings are logged, so the reply
                                                     // shows why it stopped even if no text follows.
                                                     onChunkReceived?.Invoke($"\n[BLOCKED: {chunk.promptFeedback.blockReason}]");
                                                }
                                            }

                                            if (chunk != null && chunk.candidates != null)
                                            {
                                                // Text parts are forwarded in arrival order across
                                                // all candidates, and empty parts are skipped.
                                                foreach (var candidate in chunk.candidates)
                                                {
                                                    if (candidate.content != null && candidate.content.parts != null)
                                                    {
                                                        foreach (var part in candidate.content.parts)
                                                        {
                                                            if (!string.IsNullOrEmpty(part.text))
                                                            {
                                                                Debug.Log($"[GeminiApi] Chunk content: {part.text}"); // Log chunk content
                                                                onChunkReceived?.Invoke(part.text);
                                                            }
                                                        }
                                                    }
                                                    // Log finish reason if present
                                                    if (candidate.finishReason != null)
                                                    {
                                                        Debug.Log($"[GeminiApi] Candidate finishReason: '{candidate.finishReason}'. IsNullOrEmpty: {string.IsNullOrEmpty(candidate.finishReason)}");
                                                        // Terminal reasons are only logged; reading
                                                        // continues until the server closes the stream and
                                                        // ReadLineAsync returns null.
                                                        if (candidate.finishReason == "STOP" || candidate.finishReason == "MAX_TOKENS" || candidate.finishReason == "SAFETY")
                                                        {
                                                            Debug.Log($"[GeminiApi] Terminal finishReason received.");
                                                        }
                                                    }
                                                } // End foreach candidate
                                            } // End if chunk.candidates != null
                                            else if (chunk != null && chunk.promptFeedback == null) // Log if chunk is weird and has no candidates and no feedback
                                            {
                                                // Only reached when candidates is null, because the
                                                // else binds to the candidates check.
                                                Debug.LogWarning($"[GeminiApi] Parsed GeminiStreamChunk has no candidates and no prompt feedback. JSON: {jsonData}");
                                            }
                                        }
                                        catch (Exception jsonEx)
                                        {
                                            Debug.LogError($"[GeminiApi] Error parsing Gemini SSE JSON data: {jsonData}\nException: {jsonEx.Message}\nStack: {jsonEx.StackTrace}");
                                        }
                                    }
                                }
                                else if (!string.IsNullOrWhiteSpace(line)) // Log non-empty lines not starting with data:
                                {
                                    // Other SSE lines, such as event or comment lines, are logged
                                    // but have no effect; blank separator lines are ignored
                                    // entirely.
                                    Debug.Log($"[GeminiApi] SSE Non-data line: {line}"); 
                                }
                            }
                            Debug.Log($"[GeminiApi] Exited SSE chat stream reading loop.");
                        } // End using responseStream, reader
                    } // End using response
                } // End using requestMessage
            }
            catch (TaskCanceledException)
            {
                Debug.Log("[GeminiApi] Chat stream task was canceled by CancellationToken.");
                onChunkReceived?.Invoke("\n[Request canceled by user]");
            }
            catch (HttpRequestException httpEx)
            {
                // Covers connection-level failures such as DNS or refused connections, which never
                // produce a status code.
                Debug.LogError($"[GeminiApi] Chat HttpRequestException: {httpEx.Message}\nStack: {httpEx.StackTrace}");
                onChunkReceived?.Invoke($"[ERROR: Network request failed - {httpEx.Message}]");
            }
            catch (Exception ex)
            {
                Debug.LogError($"[GeminiApi] General chat error: {ex.GetType().Name} - {ex.Message}\nStack: {ex.StackTrace}");
                // Also catches exceptions thrown by the callback itself while it is handling a
                // chunk, which then get a second, error-marker call.
                onChunkReceived?.Invoke($"[ERROR: {ex.Message}]");
            }
            finally
            {
                // Reached on every exit from the try, including the early return on a non-success
                // status and each catch.
                RequestSemaphore.Release();
                Debug.Log("[GeminiApi] Semaphore released for chat.");
            }
        }
    }
}
