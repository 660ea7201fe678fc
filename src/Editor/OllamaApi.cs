using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using UnityEngine;
using System.IO;
using System.Threading;

namespace WelteVia
{
    /// <summary>
    /// Static client for the local Ollama HTTP API. Embedding, chat and model-show calls share one
    /// HttpClient, one two-slot semaphore and one spacing timestamp; listing models uses only the
    /// client.
    /// </summary>
    public static class OllamaApi
    {
        private static HttpClient _httpClient;
        /// <summary>
        /// Endpoints are appended by string concatenation, so the trailing slash is needed: BaseUrl
        /// + "chat" gives ".../api/chat".
        /// </summary>
        public static string BaseUrl => "http://localhost:11434/api/";
        private static HttpClient http
        {
            get
            {
                if (_httpClient == null)
                {
                    // No client timeout, since a streamed reply can run longer than the 100-second
                    // default. Only StreamChatAsync takes a token; the other calls wait until the
                    // server answers or the connection fails.
                    _httpClient = new HttpClient
                    {
                        Timeout = Timeout.InfiniteTimeSpan
                    };
                }
                return _httpClient;
            }
        }

        // ------------------------------ Request Throttling ------------------------------

        private static SemaphoreSlim _requestSemaphore;

        private static SemaphoreSlim RequestSemaphore
        {
            get
            {
                // Created once and shared by every throttled call. At most two requests are in
                // flight, and a third waits in WaitAsync.
                if (_requestSemaphore == null)
                {
                    // Only allow 2 concurrent requests at a time
                    _requestSemaphore = new SemaphoreSlim(2, 2);
                }
                return _requestSemaphore;
            }
        }

        // Track the last request time to prevent rapid successive calls
        private static DateTime _lastRequestTime = DateTime.MinValue;

        // Add a small delay between requests
        private static int RequestDelayMs => 100;

        // ------------------------------ Embedding ------------------------------

        /// <summary>
        /// Generate embedding vector for the given content using the specified embedding model
        /// </summary>
        /// <param name="modelName">The embedding model to use</param>
        /// <param name="content">Text content to generate embedding for</param>
        /// <returns>List of floats representing the embedding vector</returns>
        public static async Task<List<float>> GetEmbeddingAsync(string modelName, string content)
        {
            // Null or empty input returns an empty list without sending a request. Every failure
            // below returns null, so callers can tell the two apart.
            if (string.IsNullOrEmpty(content))
            {
                Debug.LogWarning("Empty content provided for embedding");
                return new List<float>();
            }

            try
            {
                // Wait for semaphore to throttle parallel requests
                await RequestSemaphore.WaitAsync();

                // The wait sits outside this try, so a wait that throws never releases a slot it
                // did not take.
                try
                {
                    // Ensure we're not sending requests too quickly
                    var timeSinceLastRequest = DateTime.Now - _lastRequestTime;
                    // Spacing counts from when the last request was sent, not when it finished. If
                    // it went out 30 ms ago, this waits 70 ms more.
                    if (timeSinceLastRequest.TotalMilliseconds < RequestDelayMs)
                    {
                        await Task.Delay(RequestDelayMs - (int)timeSinceLastRequest.TotalMilliseconds);
                    }

                    // Sanitize content to ensure it can be properly JSON serialized
                    content = SanitizeContentForJson(content);

                    // Limit content size to prevent issues with extremely large requests
                    var maxLength = 8192;
                    // The cap counts UTF-16 characters, not tokens, and applies after control
                    // characters are dropped.
                    if (content.Length > maxLength)
                    {
                        content = content.Substring(0, maxLength);
                    }

                    // Create the request object
                    var request = new EmbeddingRequest
                    {
                        model = modelName,
                        prompt = content
                    };

                    // Serialize to JSON
                    var json = JsonUtility.ToJson(request);
                    using (var httpContent = new StringContent(json, System.Text.Encoding.UTF8, "application/json"))
                    {
                        // Update last request time
                        _lastRequestTime = DateTime.Now;

                        // Make the request
                        var response = await http.PostAsync(BaseUrl + "embeddings", httpContent);
                        var responseBody = await response.Content.ReadAsStringAsync();

                        if (!response.IsSuccessStatusCode)
                        {
                            Debug.LogError($"Embedding API error: {response.StatusCode}, {responseBody}");
                            return null;
                        }

                        // An unexpected body yields an empty list here rather than null.
                        return ParseEmbeddingResponse(responseBody);
                    }
                }
                finally
                {
                    // Always release the semaphore
                    RequestSemaphore.Release();
                }
            }
            catch (TaskCanceledException)
            {
                Debug.LogError("Embedding request timed out - check if Ollama is running");
                return null;
            }
            catch (HttpRequestException httpEx)
            {
                Debug.LogError($"HTTP request failed: {httpEx.Message}. Is Ollama running?");
                return null;
            }
            catch (Exception e)
            {
                Debug.LogError($"Exception in GetEmbeddingAsync: {e.Message}");
                return null;
            }
        }

        // Parse the embedding response JSON 
        private static List<float> ParseEmbeddingResponse(string responseJson)
        {
            // Scans the text by hand instead of using JsonUtility. It needs the exact key with no
            // space before the bracket and takes everything up to the first "]". Tokens that fail
            // to parse are skipped, so the list can be shorter than the vector. "[0.1,-2e-3]"
            // gives 0.1 and -0.002, and "[]" gives an empty list.
            var result = new List<float>();

            try
            {
                // Find embedding array in the response
                var embeddingStartIdx = responseJson.IndexOf("\"embedding\":[");
                if (embeddingStartIdx < 0)
                {
                    Debug.LogError($"Invalid response format - no embedding found: {responseJson}");
                    return result;
                }

                // Extract embedding values
                embeddingStartIdx += 13; // Move past "embedding":[
                // The 13 added above is the length of the quoted key plus its colon and bracket.
                var embeddingEndIdx = responseJson.IndexOf("]", embeddingStartIdx);

                if (embeddingEndIdx < 0)
                {
                    Debug.LogError("Invalid response format - no closing bracket");
                    return result;
                }

                var embeddingStr = responseJson.Substring(embeddingStartIdx, embeddingEndIdx - embeddingStartIdx);
                var values = embeddingStr.Split(',');

                for (int i = 0; i < values.Length; i++)
                {
                    // Invariant culture, so "0.5" parses the same on systems whose decimal
                    // separator is a comma.
                    if (float.TryParse(values[i].Trim(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float value))
                    {
                        result.Add(value);
                    }
                }
            }
            catch (Exception e)
            {
                Debug.LogError($"Error parsing embedding response: {e.Message}");
            }

            return result;
        }

        // Helper method to escape JSON strings
        private static string EscapeJsonString(string text)
        {
            return text
                .Replace("\\", "\\\\")
                .Replace("\"", "\\\"")
                .Replace("\n", "\\n")
                .Replace("\r", "\\r")
                .Replace("\t", "\\t")
                .Replace("\b", "\\b")
                .Replace("\f", "\\f");
        }

        /// <summary>
        /// Stream a chat response from the Ollama API and process chunks as they arrive.
        /// </summary>
        /// <param name="model">The model to use for chat</param>
        /// <param name="conversation">List of chat messages (conversation history)</param>
        /// <param name="onChunkReceived">Callback invoked with each text chunk as it arrives</param>
        public static async Task StreamChatAsync(string model, List<ChatMessage> conversation, Action<string> onChunkReceived, CancellationToken cancellationToken)
        {
            // Wait for semaphore to throttle parallel requests
            await RequestSemaphore.WaitAsync(cancellationToken);

            // The wait is outside the try, so a token canceled while queued throws to the caller,
            // skips the callback and releases nothing. Once acquired, the finally below releases
            // the slot exactly once.
            try
            {
                // Ensure we're not sending requests too quickly
                var timeSinceLastRequest = DateTime.Now - _lastRequestTime;
                if (timeSinceLastRequest.TotalMilliseconds < RequestDelayMs)
                {
                    // A cancel during this delay throws TaskCanceledException, which is handled
                    // below like any other cancel.
                    await Task.Delay(RequestDelayMs - (int)timeSinceLastRequest.TotalMilliseconds, cancellationToken);
                }

                // In this class ChatMessage is the nested type below, not the one in History; only
                // role, content and images are serialized.
                var req = new ChatRequest
                {
                    model = model,
                    messages = conversation
                };

                // No stream flag is sent; the reader below expects the server's default of one
                // JSON object per line.
                var json = JsonUtility.ToJson(req);

                // --- BEGIN ADDITIONAL DEBUG for req content ---
                Debug.Log($"[STREAM ASYNC] Preparing chat request for model: {model}");
                // Everything from here to the send only logs; the request JSON is already fixed.
                if (req.messages != null && req.messages.Count > 0)
                {
                    Debug.Log($"[STREAM ASYNC] {req.messages.Count} messages in request.");
                    for (int i = 0; i < req.messages.Count; i++)
                    {
                        var msg = req.messages[i];
                        if (msg == null)
                        {
                            Debug.LogWarning($"[STREAM ASYNC] Message {i + 1} in chat request is null.");
                            continue;
                        }
                        string roleForLog = msg.role ?? "null_role";

                        // User messages must have non-null content here. Regex.Matches throws on
                        // null, which lands in the general catch, and the request is never sent.
                        if (roleForLog == "user")
                        {
                            List<string> filePathsInBlock = new List<string>();
                            // Multiline makes ^ match at each line start, so every "--- BEGIN FILE
                            // NUMBER n: path ---" header is listed.
                            var fileHeaderRegex = new System.Text.RegularExpressions.Regex(@"^--- BEGIN FILE NUMBER \d+: (.+?) ---", System.Text.RegularExpressions.RegexOptions.Multiline);
                            foreach (System.Text.RegularExpressions.Match match in fileHeaderRegex.Matches(msg.content))
                            {
                                if (match.Groups.Count > 1)
                                {
                                    filePathsInBlock.Add(match.Groups[1].Value.Trim());
                                }
                            }

                            string finalUserQuery = msg.content;
                            // Matches a whole attached file block: header, optional Language line,
                            // Content line, fenced body and END line. (?s) lets the body span
                            // lines.
                            var blockRegexLog = new System.Text.RegularExpressions.Regex(@"^--- BEGIN FILE NUMBER \d+: .+? ---\s*\n(?:Language: .*\s*\n)?Content:\s*\n^```\w*\s*\n(?s)(.*?)\n^```\s*\n^--- END FILE NUMBER \d+: .+? ---\s*\n?", System.Text.RegularExpressions.RegexOptions.Multiline);
                            var blockMatches = blockRegexLog.Matches(msg.content);

                            if (blockMatches.Count > 0)
                            {
                                // The typed query is the text after the last file block. For
                                // example, two attached files followed by "fix this" log "fix
                                // this".
                                var lastMatch = blockMatches[blockMatches.Count - 1];
                                int endIndex = lastMatch.Index + lastMatch.Length;
                                if (endIndex < msg.content.Length)
                                {
                                    finalUserQuery = msg.content.Substring(endIndex).TrimStart('\r', '\n');
                                }
                                else
                                {
                                    finalUserQuery = ""; // Block was at the very end
                                }
                            }
                            // If blockMatches.Count == 0, finalUserQuery remains msg.content,
                            // which should be the user's direct query as fallback.

                            string queryPreview = finalUserQuery;
                            if (queryPreview.Length > 100)
                            {
                                queryPreview = queryPreview.Substring(0, 100) + "...";
                            }
                            // Cut to 100 characters first, then newlines are escaped so each log
                            // entry stays on one line.
                            queryPreview = queryPreview.Replace("\r\n", "\\r\\n").Replace("\n", "\\n").Replace("\r", "\\r");

                            Debug.Log($"[STREAM ASYNC]  Msg {i + 1}: Role='{roleForLog}' Files: {string.Join(", ", filePathsInBlock)} User_Typed_Preview='{queryPreview}'");
                        }
                        else
                        {
                            // For system or assistant messages, just show role and a short preview
                            string contentPreview = msg.content ?? "null_content";
                            if (contentPreview.Length > 100) // Keep a short preview for non-user messages
                            {
                                contentPreview = contentPreview.Substring(0, 100) + "...";
                            }
                            contentPreview = contentPreview.Replace("\r\n", "\\r\\n").Replace("\n", "\\n").Replace("\r", "\\r");
                            Debug.Log($"[STREAM ASYNC] Msg {i + 1}: Role='{roleForLog}', Content_Preview='{contentPreview}'");
                        }
                    }
                }
                else
                {
                    Debug.LogWarning("[STREAM ASYNC] No messages in this chat request.");
                }
                Debug.Log($"[STREAM ASYNC] Sending JSON request (Size: {Encoding.UTF8.GetBytes(json).Length} bytes)");
                // --- END ADDITIONAL DEBUG for req content ---

                using (var requestMessage = new HttpRequestMessage(HttpMethod.Post, new Uri(BaseUrl + "chat")))
                {
                    requestMessage.Content = new StringContent(json, Encoding.UTF8, "application/json");
                    // Update last request time
                    _lastRequestTime = DateTime.Now;

                    // ResponseHeadersRead returns once headers arrive, so lines can be read while
                    // the body is still streaming. The default would buffer the whole reply first.
                    using (var response = await http.SendAsync(requestMessage, HttpCompletionOption.ResponseHeadersRead, cancellationToken))
                    {
                        if (!response.IsSuccessStatusCode)
                        {
                            var errorContent = await response.Content.ReadAsStringAsync();
                            Debug.LogError($"[STREAM ASYNC] API Error: {response.StatusCode} - {errorContent}");
                            // Errors go through the same callback as text, so the caller sees them
                            // inside the reply.
                            onChunkReceived?.Invoke($"Error: {response.StatusCode} - {errorContent}");
                            return;
                        }
                        Debug.Log($"[STREAM ASYNC] Connected to stream for model {model}.");

                        using (var responseStream = await response.Content.ReadAsStreamAsync())
                        using (var reader = new StreamReader(responseStream))
                        {
                            string line;
                            while ((line = await reader.ReadLineAsync()) != null)
                            {
                                // Cancellation is checked only between lines; a stalled stream is
                                // not interrupted until the next line or the end arrives.
                                if (cancellationToken.IsCancellationRequested)
                                {
                                    throw new TaskCanceledException();
                                }
                                if (string.IsNullOrWhiteSpace(line))
                                {
                                    continue;
                                }

                                // Parse the line as ChatResponse JSON
                                try
                                {
                                    // A line that does not parse is logged and skipped, and the
                                    // stream continues.
                                    var chatResp = JsonUtility.FromJson<ChatResponse>(line);
                                    if (chatResp != null && chatResp.message != null && !string.IsNullOrEmpty(chatResp.message.content))
                                    {
                                        // The callback is invoked for each chunk as it arrives
                                        onChunkReceived?.Invoke(chatResp.message.content);
                                    }

                                    // The callback runs before this check, so content carried on
                                    // the done object is still delivered. Lines after it are not
                                    // read.
                                    if (chatResp != null && chatResp.done)
                                    {
                                        Debug.Log($"[STREAM ASYNC] Stream finished (done=true). Eval count: {chatResp.eval_count}, Eval duration: {chatResp.eval_duration}ns");
                                        break; // End of the stream
                                    }
                                }
                                catch (Exception e)
                                {
                                    Debug.LogError($"[STREAM ASYNC] Error parsing JSON line: {line}\nException: {e.Message}");
                                }
                            }
                        }
                    }
                }
            }
            catch (System.Threading.Tasks.TaskCanceledException)
            {
                Debug.Log("[STREAM ASYNC] Chat stream task was canceled.");
                // The cancel notice is appended after whatever chunks were already delivered.
                onChunkReceived?.Invoke("\n[Request canceled by user]");
            }
            catch (HttpRequestException httpEx)
            {
                Debug.LogError($"[STREAM ASYNC] HTTP request failed: {httpEx.Message}. Is Ollama running?");
                onChunkReceived?.Invoke($"Error: Could not connect - {httpEx.Message}");
            }
            catch (Exception e)
            {
                // Catch any other unexpected errors during the process
                Debug.LogError($"[STREAM ASYNC] General error: {e.GetType().Name} - {e.Message}\n{e.StackTrace}");
                onChunkReceived?.Invoke($"Error: {e.Message}");
            }
            finally
            {
                // Always release the semaphore, even if the request fails
                RequestSemaphore.Release();
                Debug.Log("[STREAM ASYNC] Semaphore released, request finished or canceled.");
            }
        }

        /// <summary>
        /// Extract content from Ollama's streaming response format.
        /// This handles the format where each response is a JSON object with a message.content field.
        /// </summary>
        private static string ExtractContentFromJson(string jsonLine)
        {
            // Find the content field in the JSON object
            int contentStart = jsonLine.IndexOf("\"content\":\"", StringComparison.Ordinal);
            if (contentStart < 0)
            {
                return null; // No content found
            }

            // Move past the "content":" prefix
            contentStart += "\"content\":\"".Length;

            // Parse the content until we hit an unescaped closing quote
            bool escaping = false;
            var result = new System.Collections.Generic.List<char>();

            for (int i = contentStart; i < jsonLine.Length; i++)
            {
                char c = jsonLine[i];

                // Check if we've reached the end of the content string
                if (c == '"' && !escaping)
                {
                    break;
                }

                // Process the character
                if (escaping)
                {
                    switch (c)
                    {
                        case 'n':
                            result.Add('\n');
                            break;
                        case 'r':
                            result.Add('\r');
                            break;
                        case 't':
                            result.Add('\t');
                            break;
                        case 'b':
                            result.Add('\b');
                            break;
                        case 'f':
                            result.Add('\f');
                            break;
                        case '\\':
                            result.Add('\\');
                            break;
                        case '"':
                            result.Add('"');
                            break;
                        case 'u':
                            // Handle Unicode escape sequences like \uXXXX
                            char unicodeChar = ParseUnicode(jsonLine, ref i);
                            result.Add(unicodeChar);
                            break;
                        default:
                            result.Add(c);
                            break;
                    }
                    escaping = false;
                }
                else if (c == '\\')
                {
                    escaping = true;
                }
                else
                {
                    result.Add(c);
                }
            }

            // Convert the character list to a string
            return new string(result.ToArray());
        }

        /// <summary>
        /// Parse a unicode escape sequence (\uXXXX) and return the character.
        /// Updates the index to skip the processed sequence.
        /// </summary>
        private static char ParseUnicode(string str, ref int index)
        {
            if (index + 4 >= str.Length)
            {
                return 'u'; // Incomplete unicode escape
            }

            // The hex digits start right after the 'u'
            if (ushort.TryParse(str.Substring(index + 1, 4),
                    System.Globalization.NumberStyles.HexNumber, null,
                    out ushort unicodeValue))
            {
                index += 4; // Skip the 4 hex digits
                return (char)unicodeValue;
            }

            return 'u'; // Invalid unicode escape
        }

        // Format ModelInfo for display
        public static string FormatModelDetails(ModelInfo info)
        {
            // Null gives an empty string. The output uses Unity rich-text tags and "\n" line
            // breaks.
            if (info == null) return "";

            var sb = new System.Text.StringBuilder();
            sb.Append("<b>Name:</b> ").Append(info.name).Append("\n");
            // Divides by 2^20, so 2,147,483,648 bytes shows as "2,048 MB". N0 rounds and uses the
            // current culture's group separator.
            sb.Append("<b>Size:</b> ").AppendFormat("{0:N0} MB\n", info.size / 1048576f); // Convert bytes to MB
            sb.Append("<b>Modified:</b> ").Append(info.modified_at).Append("\n");
            sb.Append("<b>Digest:</b> ").Append(info.digest).Append("\n");

            if (info.details != null)
            {
                sb.Append("<b>Format:</b> ").Append(info.details.format).Append("\n");
                sb.Append("<b>Family:</b> ").Append(info.details.family).Append("\n");
                sb.Append("<b>Param size:</b> ").Append(info.details.parameter_size).Append("\n");
                sb.Append("<b>Quant:</b> ").Append(info.details.quantization_level).Append("\n");
            }

            return sb.ToString();
        }

        // Models list from the API
        [Serializable]
        public class ModelsRoot
        {
            public List<ModelInfo> models = new();
        }

        /// <summary>
        /// Field names follow the JSON keys exactly, snake_case included, because JsonUtility
        /// matches by field name.
        /// </summary>
        [Serializable]
        public class ModelInfo
        {
            public string name;
            public string model;
            public string modified_at;
            public string digest;
            public long size;
            public ModelDetails details;
        }

        [Serializable]
        public class ModelDetails
        {
            public string parent_model;
            public string format;
            public string family;
            public string parameter_size;
            public string quantization_level;
            public string[] families;
        }

        // Model show request and response
        [Serializable]
        public class ModelShowRequest
        {
            public string name;
        }

        [Serializable]
        public class ModelShowInfo
        {
            public string license;
            public string modelfile;
            public string parameters;
            public string template;
            public ModelDetails details;
            /// <summary>
            /// NonSerialized keeps JsonUtility from filling or writing this field; it is set by
            /// hand after the show call.
            /// </summary>
            [NonSerialized]
            public string rawJsonResponseContent;
        }

        // Fetch available models
        public static async Task<List<ModelInfo>> FetchModelsAsync()
        {
            try
            {
                // This call is not throttled. Any failure returns an empty list, so an empty
                // result can mean no models or no reachable server.
                var json = await http.GetStringAsync(BaseUrl + "tags");
                var root = JsonUtility.FromJson<ModelsRoot>(json);
                return root?.models ?? new List<ModelInfo>();
            }
            catch (Exception e)
            {
                Debug.LogError($"FetchModelsAsync error: {e.Message}");
                return new List<ModelInfo>();
            }
        }

        // Clean/sanitize content before sending it
        private static string SanitizeContentForJson(string input)
        {
            // Drops characters 0–31 and 127 except tab, line feed and carriage return: "a", NUL,
            // "b" becomes "ab".
            if (string.IsNullOrEmpty(input))
                return string.Empty;

            // Remove control characters (JsonUtility escapes the rest when the request is serialized)
            var sb = new StringBuilder(input.Length);

            foreach (char c in input)
            {
                // Skip control characters except common whitespace
                if ((c < 32 || c == 127) && c != '\n' && c != '\r' && c != '\t')
                    continue;

                sb.Append(c);
            }

            return sb.ToString();
        }

        /// <summary>
        /// Returns null for an empty name, a non-success status or an exception. Otherwise it is
        /// never null and always carries the raw body.
        /// </summary>
        public static async Task<ModelShowInfo> FetchModelShowInfoAsync(string modelName)
        {
            if (string.IsNullOrEmpty(modelName))
            {
                Debug.LogError("FetchModelShowInfoAsync: modelName cannot be null or empty.");
                return null;
            }

            try
            {
                // Wait for semaphore to throttle parallel requests
                await RequestSemaphore.WaitAsync();

                try
                {
                    // Ensure we're not sending requests too quickly
                    var timeSinceLastRequest = DateTime.Now - _lastRequestTime;
                    if (timeSinceLastRequest.TotalMilliseconds < RequestDelayMs)
                    {
                        await Task.Delay(RequestDelayMs - (int)timeSinceLastRequest.TotalMilliseconds);
                    }

                    var requestObj = new ModelShowRequest { name = modelName };
                    var jsonRequest = JsonUtility.ToJson(requestObj); // JsonUtility is fine for sending a simple object
                    using (var httpContent = new StringContent(jsonRequest, Encoding.UTF8, "application/json"))
                    {
                        // Update last request time
                        _lastRequestTime = DateTime.Now;

                        var response = await http.PostAsync(BaseUrl + "show", httpContent);
                        var responseBody = await response.Content.ReadAsStringAsync();

                        if (!response.IsSuccessStatusCode)
                        {
                            Debug.LogError($"FetchModelShowInfoAsync API error for model {modelName}: {response.StatusCode}, {responseBody}");
                            return null;
                        }

                        // Deserialize the ModelShowInfo object.
                        // ModelDetails will be handled directly by JsonUtility if its fields match.
                        var result = JsonUtility.FromJson<ModelShowInfo>(responseBody);

                        // If result is null (e.g., responseBody was not valid JSON or was empty),
                        // we might still have usable raw JSON from responseBody.
                        if (result == null)
                        {
                            Debug.LogWarning($"FetchModelShowInfoAsync: Failed to deserialize response fully for model {modelName}. Will attempt regex on raw. Response: {responseBody}");
                            result = new ModelShowInfo(); // Create empty to store raw JSON
                        }
                        // The raw body is kept because keys such as "general.context_length"
                        // contain dots and cannot map to fields. GetModelContextTokensAsync reads
                        // them by regex instead.
                        result.rawJsonResponseContent = responseBody; // Store raw JSON for fallback parsing, always

                        return result;
                    }
                }
                finally
                {
                    // Always release the semaphore
                    RequestSemaphore.Release();
                }
            }
            catch (Exception e)
            {
                // Catch-all for other errors like network issues if http.PostAsync throws before a response object is returned
                Debug.LogError($"Exception in FetchModelShowInfoAsync for model {modelName}: {e.Message}");
                return null;
            }
        }

        /// <summary>
        /// Returns the value from the first line starting with "num_ctx" whose second token is an
        /// int; "num_ctx    8192" gives 8192. Longer names that begin with num_ctx also match. 0
        /// means not found.
        /// </summary>
        public static int ParseNumCtxFromParameters(string parametersString)
        {
            if (string.IsNullOrEmpty(parametersString))
                return 0;

            try
            {
                // Example parametersString: "num_ctx    8192\ntemperature    0.7\n..."
                // We expect lines separated by '\n'
                string[] lines = parametersString.Split(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);
                foreach (string line in lines)
                {
                    string trimmedLine = line.Trim();
                    if (trimmedLine.StartsWith("num_ctx"))
                    {
                        // Split by space or tab, then parse the second token
                        string[] parts = trimmedLine.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                        if (parts.Length >= 2 && int.TryParse(parts[1], out int numCtx))
                        {
                            return numCtx;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Debug.LogError($"Error parsing num_ctx from parameters: {e.Message}\nParameters: {parametersString}");
            }
            return 0; // Indicates if num_ctx was not found or parsing failed
        }

        /// <summary>
        /// Attempt to get the model's context window size (num_ctx).
        /// If not found, return 0.
        /// </summary>
        public static async Task<int> GetModelContextTokensAsync(string modelName)
        {
            // Lookup order is num_ctx from the parameters text, then gemma3.context_length, then
            // general.context_length in the raw JSON. The result is 0 if none is found or the show
            // call fails.
            ModelShowInfo modelInfo = await FetchModelShowInfoAsync(modelName);
            if (modelInfo != null)
            {
                int numCtx = 0;
                if (!string.IsNullOrEmpty(modelInfo.parameters))
                {
                    numCtx = ParseNumCtxFromParameters(modelInfo.parameters);
                }

                // The regex pass runs only when parameters gave no num_ctx. The patterns allow no
                // space after the colon: "general.context_length":131072 gives 131072.
                if (numCtx == 0 && !string.IsNullOrEmpty(modelInfo.rawJsonResponseContent))
                {
                    try
                    {
                        // Attempt to parse context_length using regex from the raw JSON
                        var matchGemma = System.Text.RegularExpressions.Regex.Match(modelInfo.rawJsonResponseContent, @"\""gemma3\.context_length\"":(\d+)");
                        if (matchGemma.Success && int.TryParse(matchGemma.Groups[1].Value, out int valGemma))
                        {
                            Debug.Log($"GetModelContextTokensAsync: Found gemma3.context_length: {valGemma} via regex for {modelName}");
                            return valGemma;
                        }

                        // Fallback to general.context_length if specific Gemma key isn't found
                        var matchGeneral = System.Text.RegularExpressions.Regex.Match(modelInfo.rawJsonResponseContent, @"\""general\.context_length\"":(\d+)");
                        if (matchGeneral.Success && int.TryParse(matchGeneral.Groups[1].Value, out int valGeneral))
                        {
                            Debug.Log($"GetModelContextTokensAsync: Found general.context_length: {valGeneral} via regex for {modelName}");
                            return valGeneral;
                        }
                        Debug.LogWarning($"GetModelContextTokensAsync: Could not find context_length in parameters or via regex in raw JSON for {modelName}. Raw JSON was: {modelInfo.rawJsonResponseContent}");
                    }
                    catch (Exception ex)
                    {
                        Debug.LogError($"GetModelContextTokensAsync: Error parsing context_length from rawJsonResponseContent for {modelName}: {ex.Message}");
                    }
                }
                else if (numCtx != 0)
                {
                    Debug.Log($"GetModelContextTokensAsync: Found num_ctx: {numCtx} in parameters string for {modelName}");
                }
                return numCtx; // Return num_ctx from parameters or 0 if not found there
            }
            Debug.LogWarning($"GetModelContextTokensAsync: FetchModelShowInfoAsync returned null for {modelName}.");
            return 0;
        }

        /// <summary>
        /// Field names are the JSON keys sent to the embeddings endpoint.
        /// </summary>
        [Serializable]
        private class EmbeddingRequest
        {
            public string model;
            public string prompt;
        }

        /// <summary>
        /// Wire shape of a chat message. It shares its name with WelteVia.ChatMessage but has no
        /// cost, summary or command fields.
        /// </summary>
        [Serializable]
        public class ChatMessage
        {
            public string role;   // e.g. "user", "assistant", "system"
            public string content;
            public string[] images; // Optional image references

            public ChatMessage() { }

            public ChatMessage(string role, string content, string[] images = null)
            {
                this.role = role;
                this.content = content;
                this.images = images;
            }
        }

        [Serializable]
        public class ChatRequest
        {
            public string model;
            public List<ChatMessage> messages;
        }

        /// <summary>
        /// Durations are nanoseconds, as logged when a stream finishes.
        /// </summary>
        [Serializable]
        public class ChatResponse
        {
            // For a non-stream call, you'd get a single response object.
            // For streaming, you parse each newline as partial JSON.
            public ChatMessage message;
            public string model;
            public string created_at;
            public bool done;
            public long total_duration;
            public long load_duration;
            public int prompt_eval_count;
            public long prompt_eval_duration;
            public int eval_count;
            public long eval_duration;
            public List<int> context;
        }
    }
}
