/*
 * Turns streamed model text into plain text for display plus executed commands, where a command is
 * a JSON object wrapped in [COMMAND] and [/COMMAND] tags. Each incoming chunk is appended to a
 * shared static buffer guarded by a lock. Plain text is passed to a callback, and any text that
 * could still become an opening tag is held back until more arrives. Each complete block is parsed
 * by CommandJson.Parse, using JsonUtility plus Json.NET for the filter dictionaries, and
 * dispatched by ExecuteCommand to either a scene dump or a file reader. Both return a
 * CommandResult that is reported through a second callback and collected in the returned list.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using UnityEngine;
using UnityEditor;
using UnityEngine.SceneManagement;
using System.Reflection;
using System.Linq;

namespace WelteVia {
    /// <summary>
    /// All state is static, so every caller shares one command buffer; ClearCommandBuffer is the
    /// only way to discard text held back from earlier calls.
    /// </summary>
    public static class ModelInterface {
        // Regex to capture the text between [COMMAND] ... [/COMMAND].
        public static readonly Regex CommandPattern = new Regex(
            @"\[COMMAND\][\s\r\n]*([\s\S]*?)[\s\r\n]*\[/COMMAND\]",
            RegexOptions.Multiline
        );

        /// <summary>
        /// One result per executed or unparsable block; executors set Success and then fill either
        /// Output or Error, never both.
        /// </summary>
        public class CommandResult
        {
            public bool Success { get; set; }
            public string Output { get; set; }
            public string Error { get; set; }
            public string Description { get; set; }
            /// <summary>
            /// Filled by ProcessModelResponse with the whole matched block, tags included, after
            /// the executor returns.
            /// </summary>
            public string RawCommand { get; set; } // Raw command string
        }

        // A holding buffer for leftover partial text that might contain a partial [COMMAND].
        private static string _commandBuffer = "";
        /// <summary>
        /// Every read and write of _commandBuffer in this class happens inside a lock on this
        /// object.
        /// </summary>
        private static readonly object _bufferLock = new object();

        // Clears the command buffer
        public static void ClearCommandBuffer()
        {
            lock (_bufferLock)
            {
                // Discards a held-back partial tag or unfinished block, so it cannot join with
                // later text into a command.
                _commandBuffer = "";
            }
        }
        //
        // 1) Detect commands
        // 2) Process each command as soon as it's complete
        // 3) Return all results for the LLM's own context
        //
        public static async Task<List<CommandResult>> ProcessModelResponse(
            string modelResponse, 
            Action<string> onChunkReceived,
            Action<CommandResult> onCommandExecuted
        )
        {
            // Append to our buffer
            lock (_bufferLock)
            {
                // The buffer may already hold a partial tag or an unfinished block kept from the
                // previous call, so the new chunk completes it rather than being matched alone.
                _commandBuffer += modelResponse;
            }

            var results = new List<CommandResult>();

            // Each pass either consumes one complete block, together with the text before it, or
            // breaks; the loop ends only when no complete block is left.
            while (true)
            {
                // 1) Grab a snapshot of the buffer
                string currentSnapshot;
                lock (_bufferLock)
                {
                    // The snapshot gives the regex and the substrings a stable string, because the
                    // lock is not held while callbacks run or while a command is awaited.
                    currentSnapshot = _commandBuffer;
                }

                // 2) Attempt to match a full [COMMAND] ... [/COMMAND] block
                Match match = CommandPattern.Match(currentSnapshot);
                if (!match.Success)
                {
                    // No complete block found. 
                    // Check if we have a partial [COMMAND] with no ending [/COMMAND].
                    int commandStartIndex = currentSnapshot.IndexOf("[COMMAND]");
                    // An opening tag without its closing tag: for "Hi [COMMAND]{\"com" the text
                    // "Hi " is streamed and "[COMMAND]{\"com" stays buffered for the next call.
                    if (commandStartIndex != -1)
                    {
                        // Stream out everything before the [COMMAND]
                        if (commandStartIndex > 0)
                        {
                            string safeToStream = currentSnapshot.Substring(0, commandStartIndex);
                            onChunkReceived?.Invoke(safeToStream);
                        }

                        // Keep only the partial [COMMAND] part in the buffer
                        lock (_bufferLock)
                        {
                            // The index comes from the snapshot but is applied to the live buffer;
                            // text appended meanwhile lies after it and is kept.
                            _commandBuffer = _commandBuffer.Substring(commandStartIndex);
                        }
                        // Then we wait for the rest of the block to come in
                        break;
                    }
                    else
                    {
                        // No '[COMMAND]' found at all => it's safe to stream all but a partial tag at the end
                        lock (_bufferLock)
                        {
                            // Finds the longest buffer suffix that equals a prefix of "[COMMAND]",
                            // trying lengths 8 down to 1. For "abc [COM" the suffix "[COM" matches
                            // at 4, so "abc " is streamed and "[COM" is kept; for an empty buffer
                            // keep reaches 0 and an empty string is streamed.
                            int keep = "[COMMAND]".Length - 1;
                            while (keep > 0 && !_commandBuffer.EndsWith("[COMMAND]".Substring(0, keep), StringComparison.Ordinal)) keep--;
                            // The callback runs while the lock is held here, unlike the other
                            // streaming calls in this method.
                            onChunkReceived?.Invoke(_commandBuffer.Substring(0, _commandBuffer.Length - keep));
                            _commandBuffer = _commandBuffer.Substring(_commandBuffer.Length - keep);
                        }
                        // Done for this cycle
                        break;
                    }
                }

                // 3) If we do have a match, let's examine it
                int matchStart = match.Index;
                // matchEnd is the offset just past [/COMMAND]; cutting the buffer there removes
                // the preceding text and the block in one step.
                int matchEnd = match.Index + match.Length;

                // Stream out text before the command
                if (matchStart > 0)
                {
                    // Text before the block is streamed in every branch below, while the block
                    // itself is streamed only when it is not JSON or when it parsed.
                    string safePart = currentSnapshot.Substring(0, matchStart);
                    onChunkReceived?.Invoke(safePart);
                }

                // Attempt to parse JSON inside the block
                string commandJsonRaw = match.Groups[1].Value.Trim();

                // Only attempt to parse if it looks like JSON:
                // - begins with '{' 
                // - ends with '}'
                if (!commandJsonRaw.StartsWith("{") || !commandJsonRaw.EndsWith("}"))
                {
                    // If it doesn't look like JSON, just pass it through and remove it from the buffer
                    onChunkReceived?.Invoke(match.Value);
                    // A block whose content does not start with { and end with } is shown as
                    // ordinary text and adds no entry to the results.
                    lock (_bufferLock)
                    {
                        // Leaving the lock block through continue still releases the lock.
                        _commandBuffer = _commandBuffer.Substring(matchEnd);
                        // Then move on to the next iteration to keep winding through the buffer
                        continue;
                    }
                }

                // 4) Parse and handle the JSON
                CommandJson commandJson;
                try
                {
                    // Throws when the JSON is malformed, when command or parameters are missing,
                    // or when the filter list has an unexpected shape.
                    commandJson = CommandJson.Parse(commandJsonRaw);
                }
                catch (Exception ex)
                {
                    // A parse failure is reported through onCommandExecuted and the results list,
                    // but the block text itself is not streamed.
                    var parseError = new CommandResult
                    {
                        Success = false,
                        Error = $"Failed to parse command JSON: {ex.Message}\nRaw JSON: {commandJsonRaw}",
                        Description = "Error parsing command JSON",
                        RawCommand = match.Value
                    };
                    // The failure is also written to the Unity console.
                    Debug.LogError($"[ModelInterface] Command parse error: {parseError.Error}");
                    results.Add(parseError);
                    onCommandExecuted?.Invoke(parseError);

                    // We consumed [COMMAND] ... [/COMMAND] from the buffer 
                    lock (_bufferLock)
                    {
                        // The bad block is dropped, so a later pass cannot retry it.
                        _commandBuffer = _commandBuffer.Substring(matchEnd);
                    }
                    continue;
                }

                // 5) Execute the command
                Debug.Log($"[ModelInterface] Executing command: {commandJsonRaw}");
                // The block text is streamed before execution, so listeners see the command before
                // they get its result.
                onChunkReceived?.Invoke(match.Value);
                // The lock is not held during this await, so other calls can append to the buffer
                // meanwhile.
                var result = await ExecuteCommand(commandJson, commandJsonRaw); // Pass the raw JSON string
                result.RawCommand = match.Value;
                
                // The command's output or error is written to the Unity console.
                if (result.Success)
                    Debug.Log($"[ModelInterface] Command output: {result.Output}");
                else
                    Debug.LogError($"[ModelInterface] Command error: {result.Error}");
                
                results.Add(result);
                onCommandExecuted?.Invoke(result);

                // 6) Remove the processed portion from the buffer
                lock (_bufferLock)
                {
                    // Removes the text before the block and the block itself, so the next pass
                    // starts on whatever followed [/COMMAND].
                    _commandBuffer = _commandBuffer.Substring(matchEnd);
                }
            }

            // Holds one entry per JSON-looking block completed during this call; a block still
            // open waits for a later call before it gets an entry.
            return results;
        }

        // Executes exactly one command (only two allowed: read_files & read_objects)
        private static async Task<CommandResult> ExecuteCommand(CommandJson cmd, string rawJson = null)
        {
            // Created before dispatch so the executors fill Success, Output and Error on this same
            // object.
            var result = new CommandResult
            {
                Description = $"Executing {cmd.command}..."
            };

            try
            {
                // Matching is case-insensitive, and a null command name falls to the default case
                // instead of throwing.
                switch (cmd.command?.ToLower())
                {
                    // Scene query: dumps GameObjects in the active scene and their components.
                    case "weltevia_read_objects":
                        return await ReadGameObjects(cmd.parameterObject, result, rawJson);
                    // File query: returns line ranges of project files.
                    case "weltevia_read_files":
                        return await ReadFiles(cmd.parameterObject, result, rawJson);
                    default:
                        result.Success = false;
                        result.Error = $"Unknown command action: {cmd.command}";
                        return result;
                }
            }
            catch (Exception ex)
            {
                // Exceptions from either executor become a failed result here, so they never reach
                // ProcessModelResponse's loop.
                result.Success = false;
                result.Error = $"Command execution error: {ex.Message}";
                return result;
            }
        }

        /// <summary>
        /// Compiles up to three optional case-insensitive regexes, collects every GameObject in the
        /// active scene, and then filters by object name, by component type name and by the
        /// property filters. For each object that passes it writes its path, state and the public
        /// properties and fields of each remaining component, and the header counts the objects
        /// that passed.
        /// </summary>
        private static async Task<CommandResult> ReadGameObjects(Parameter parameter, CommandResult result, string rawJson)
        {
            string searchRegex = parameter.SEARCH_NAME_REGEX;
            string compNamesRegex = parameter.COMPONENTS_NAMES_REGEX;
            string compPropsRegex = parameter.COMPONENTS_PROPERTIES_REGEX;
            var compPropsFilters = parameter.COMPONENTS_PROPERTIES_FILTERS;

            Regex nameRegex = null, compNameRegex = null, propRegex = null;
            // An empty or missing pattern means no filter, while an invalid one ends the query
            // with an error naming the parameter.
            try { if (!string.IsNullOrEmpty(searchRegex)) nameRegex = new Regex(searchRegex, RegexOptions.IgnoreCase); } catch { result.Success = false; result.Error = $"Invalid SEARCH_NAME_REGEX: {searchRegex}"; return result; }
            try { if (!string.IsNullOrEmpty(compNamesRegex)) compNameRegex = new Regex(compNamesRegex, RegexOptions.IgnoreCase); } catch { result.Success = false; result.Error = $"Invalid COMPONENTS_NAMES_REGEX: {compNamesRegex}"; return result; }
            try { if (!string.IsNullOrEmpty(compPropsRegex)) propRegex = new Regex(compPropsRegex, RegexOptions.IgnoreCase); } catch { result.Success = false; result.Error = $"Invalid COMPONENTS_PROPERTIES_REGEX: {compPropsRegex}"; return result; }

            var sb = new System.Text.StringBuilder();

            // Include the description if available
            if (!string.IsNullOrEmpty(parameter.DESCRIPTION))
                sb.AppendLine($"Description: {parameter.DESCRIPTION}");

            // Get the active scene
            var scene = SceneManager.GetActiveScene();
            // Get all root GameObjects in the active scene
            var rootObjects = scene.GetRootGameObjects();
            // Recursively collect all GameObjects in the hierarchy
            var allObjects = new List<GameObject>();
            foreach (var root in rootObjects)
            {
                AddAllChildrenRecursive(root, allObjects);
            }

            // Filter by name if needed
            var filteredObjects = allObjects.Where(go => nameRegex == null || nameRegex.IsMatch(go.name)).ToList();

            int matched = 0;
            foreach (var go in filteredObjects)
            {
                var path = GetGameObjectPath(go.transform);
                // GetComponents can return entries that compare equal to null, such as components
                // whose script is missing, and these are dropped before filtering.
                var comps = go.GetComponents<Component>().Where(comp => comp != null).ToList();

                // Filter by component name if needed
                if (compNameRegex != null)
                    comps = comps.Where(comp => compNameRegex.IsMatch(comp.GetType().FullName)).ToList();

                // An object left with no components is skipped and not counted.
                if (comps.Count == 0)
                    continue;

                // Apply COMPONENTS_PROPERTIES_FILTERS (OR logic)
                if (compPropsFilters != null && compPropsFilters.Count > 0)
                {
                    // Each filter maps a short type name to member names and expected values. A
                    // component passes a filter when every listed member matches, and the object
                    // passes when any remaining component passes any filter; for example
                    // [{"Camera":{"orthographic":true}}] keeps objects with an orthographic
                    // Camera.
                    bool anyComponentFilterMatches = false;
                    foreach (var comp in comps.ToList())
                    {
                        foreach (var filter in compPropsFilters)
                        {
                            // Only check this filter against Components of the same type
                            if (filter.TryGetValue(comp.GetType().Name, out var filterProps))
                            {
                                // After CommandJson.Parse each filter value is a
                                // Dictionary<string, object>, so this check passes for parsed
                                // commands.
                                if (filterProps is Dictionary<string, object> propsDict)
                                {
                                    bool allPropsMatch = true;
                                    foreach (var kv in propsDict)
                                    {
                                        // Public members are looked up by exact name; a member
                                        // that does not exist leaves actualValue null, which
                                        // counts as a mismatch.
                                        var propInfo = comp.GetType().GetProperty(kv.Key);
                                        var fieldInfo = comp.GetType().GetField(kv.Key);
                                        object actualValue = null;
                                        if (propInfo != null)
                                            actualValue = propInfo.GetValue(comp);
                                        else if (fieldInfo != null)
                                            actualValue = fieldInfo.GetValue(comp);
                                        // Compare the actual value with the filter value
                                        if (actualValue == null || Convert.ToString(actualValue, System.Globalization.CultureInfo.InvariantCulture) != Convert.ToString(kv.Value, System.Globalization.CultureInfo.InvariantCulture))
                                        {
                                            // Values are compared as invariant-culture strings, so
                                            // a JSON number 2 matches an int holding 2, and true
                                            // matches a bool because both print as "True".
                                            allPropsMatch = false;
                                            break;
                                        }
                                    }
                                    if (allPropsMatch)
                                        anyComponentFilterMatches = true;
                                }
                            }
                        }
                    }
                    // Passing the filters does not narrow the printed components: all components
                    // that survived the name filter are listed.
                    if (!anyComponentFilterMatches)
                        continue;
                }

                // Each entry begins with the object name and its slash-separated path from the
                // scene root.
                sb.AppendLine($"GameObject: {go.name} (Path: {path})");
                sb.AppendLine($"  Active: {go.activeSelf}, Tag: {go.tag}, Layer: {LayerMask.LayerToName(go.layer)}");

                foreach (var comp in comps)
                {
                    sb.AppendLine($"  Component: {comp.GetType().FullName}");

                    // --- ScriptFile logic ---
                    // Try to find the script file in the project by matching the type name
                    var type = comp.GetType();
                    // Only for user scripts (not built-in Unity types)
                    if (type.Namespace != null && (type.Namespace.StartsWith("UnityEngine") || type.Namespace.StartsWith("UnityEditor")))
                    {
                        // Built-in Unity type, skip ScriptFile
                    }
                    else
                    {
                        string fileName = type.Name + ".cs";
                        string scriptPath = null;
                        // The script path is printed only when the project index returns a full
                        // path for that file name.
                        if (ProjectIndexService.TryGetFullPath(fileName, out var fullPath))
                        {
                            scriptPath = fullPath;
                        }
                        if (!string.IsNullOrEmpty(scriptPath))
                        {
                            // The script line counts as a member named "ScriptFile", so a property
                            // regex must match that name for it to appear.
                            if (propRegex == null || propRegex.IsMatch("ScriptFile"))
                            {
                                // Printed as full path, a vertical bar, then the file name.
                                sb.AppendLine($"    ScriptFile: {scriptPath}|{fileName}");
                            }
                        }
                    }
                    // --- End ScriptFile logic ---

                    // Properties
                    var props = type.GetProperties(BindingFlags.Instance | BindingFlags.Public);
                    foreach (var prop in props)
                    {
                        // Indexed properties would need arguments to read, and obsolete ones are
                        // skipped as well; a getter that throws is caught below, and that member
                        // is left out.
                        if (prop.GetIndexParameters().Length > 0) continue; // Skip indexed properties
                        if (Attribute.IsDefined(prop, typeof(System.ObsoleteAttribute))) continue; // Skip obsolete
                        if (propRegex != null && !propRegex.IsMatch(prop.Name)) continue;
                        try
                        {
                            var val = prop.GetValue(comp, null);
                            // --- INLINE ASSET REFERENCES ---
                            if (val is UnityEngine.Object unityObj && unityObj != null)
                            {
                                sb.AppendLine($"    {prop.Name}: {unityObj.name} ({unityObj.GetType().Name})");
                            }
                            else
                            {
                                // Other values use ToString, so collections print their type name,
                                // for example "System.Single[]", not their contents.
                                sb.AppendLine($"    {prop.Name}: {val}");
                            }
                        }
                        catch { }
                    }
                    // Fields
                    var fields = type.GetFields(BindingFlags.Instance | BindingFlags.Public);
                    // Fields get the property regex filter but none of the indexer or obsolete
                    // checks used for properties.
                    foreach (var field in fields)
                    {
                        if (propRegex != null && !propRegex.IsMatch(field.Name)) continue;
                        try
                        {
                            var val = field.GetValue(comp);
                            // --- INLINE ASSET REFERENCES ---
                            if (val is UnityEngine.Object unityObj && unityObj != null)
                            {
                                sb.AppendLine($"    {field.Name}: {unityObj.name} ({unityObj.GetType().Name})");
                            }
                            else
                            {
                                sb.AppendLine($"    {field.Name}: {val}");
                            }
                        }
                        catch {}
                    }
                }
                // A blank line separates objects in the output.
                sb.AppendLine();
                matched++;
            }
            result.Success = true;
            // The count includes only objects that passed every filter, and it comes before their
            // details.
            result.Output = $"Matched {matched} GameObjects.\n" + sb.ToString();
            return result;
        }

        /// <summary>
        /// Builds "Root/Child/Leaf" by walking parents up to the scene root, which is the form
        /// FindGameObjectByPath accepts; a null transform gives "".
        /// </summary>
        private static string GetGameObjectPath(Transform transform)
        {
            if (transform == null) return "";
            string path = transform.name;
            while (transform.parent != null)
            {
                transform = transform.parent;
                path = transform.name + "/" + path;
            }
            return path;
        }

        /// <summary>
        /// Pre-order depth-first walk in which each parent is listed before its children;
        /// enumerating a Transform yields its direct children, inactive ones included.
        /// </summary>
        private static void AddAllChildrenRecursive(GameObject go, List<GameObject> list)
        {
            list.Add(go);
            foreach (Transform child in go.transform)
            {
                AddAllChildrenRecursive(child.gameObject, list);
            }
        }

        /// <summary>
        /// Handles each request on its own. FILE_NAME_REGEX takes precedence over PATH, and a
        /// problem in one request becomes a line of output instead of failing the command. Only an
        /// empty or missing REQUESTS array makes the whole result fail.
        /// </summary>
        private static async Task<CommandResult> ReadFiles(Parameter parameter, CommandResult result, string rawJson)
        {
            var requests = parameter.REQUESTS;
            if (requests == null || requests.Length == 0)
            {
                result.Success = false;
                result.Error = "No REQUESTS array. Full command JSON: " + rawJson;
                return result;
            }

            var sb = new StringBuilder();

            // For each request, process as is
            foreach (var req in requests)
            {
                // --- FILE_NAME_REGEX support ---
                if (!string.IsNullOrEmpty(req.FILE_NAME_REGEX))
                {
                    Regex fileRegex = null;
                    // This regex is case-sensitive, unlike the scene-query patterns, and an
                    // invalid one skips only this request.
                    try { fileRegex = new Regex(req.FILE_NAME_REGEX); } catch {}
                    if (fileRegex == null)
                    {
                        sb.AppendLine($"Invalid FILE_NAME_REGEX: {req.FILE_NAME_REGEX}");
                        continue;
                    }
                    var indexedFileNames = ProjectIndexService.GetAllIndexedFileNames();
                    // Tested against indexed file names, not paths, and the match is unanchored:
                    // "Player" matches both "Player.cs" and "PlayerController.cs".
                    var matchedFileNames = indexedFileNames.Where(name => fileRegex.IsMatch(name)).ToList();
                    if (matchedFileNames.Count == 0)
                    {
                        sb.AppendLine($"No files matched FILE_NAME_REGEX: {req.FILE_NAME_REGEX}");
                        continue;
                    }
                    foreach (var fileName in matchedFileNames)
                    {
                        if (ProjectIndexService.TryGetFullPath(fileName, out var fullPath))
                        {
                            var fileResult = new CommandResult();
                            // START_LINE and END_LINE are 0 when absent from the JSON; ReadFile
                            // treats 0 for both as reading the whole file.
                            var fakeParams = new Dictionary<string, object>
                            {
                                ["PATH"] = fullPath,
                                ["START_LINE"] = req.START_LINE,
                                ["END_LINE"] = req.END_LINE
                            };
                            // Each matched file's text or error is appended in the order of the
                            // index's name list.
                            var fileReadResult = await ReadFile(fakeParams, fileResult);
                            sb.AppendLine(fileReadResult.Success ? fileReadResult.Output : fileReadResult.Error);
                        }
                        else
                        {
                            sb.AppendLine($"File not found in index: {fileName}");
                        }
                    }
                    continue;
                }
                // --- END FILE_NAME_REGEX support ---
                if (!string.IsNullOrEmpty(req.PATH))
                {
                    // A PATH that resolves outside the project root is refused before any read.
                    if (!IsWithinProjectFolder(req.PATH))
                    {
                        sb.AppendLine($"Path is outside the project folder: {req.PATH}");
                        continue;
                    }
                    var fakeParams = new Dictionary<string, object>();
                    fakeParams["PATH"] = req.PATH;
                    fakeParams["START_LINE"] = req.START_LINE;
                    fakeParams["END_LINE"] = req.END_LINE;
                    var fileResult = new CommandResult();
                    var fileReadResult = await ReadFile(fakeParams, fileResult);
                    sb.AppendLine(fileReadResult.Success ? fileReadResult.Output : fileReadResult.Error);
                }
                else
                {
                    // A request with neither key adds this line and does not fail the command.
                    sb.AppendLine("Request missing FILE_NAME_REGEX and PATH.");
                }
            }

            // Reported as a success even when every request produced only error lines.
            result.Success = true;
            result.Output = sb.ToString();
            return result;
        }

        // ----------------------------
        // ReadFile (handles PATH/STARTLINE/ENDLINE)
        // ----------------------------
        private static Task<CommandResult> ReadFile(Dictionary<string, object> parameters, CommandResult result)
        {
            // The file is read on a thread-pool task; errors become a failed result and are not
            // thrown.
            return Task.Run(() =>
            {
                try
                {
                    string filePath = GetParameterValue(parameters, "PATH");
                    string startLineStr = GetParameterValue(parameters, "START_LINE");
                    string endLineStr   = GetParameterValue(parameters, "END_LINE");

                    // Validate path
                    string fullPath = filePath;
                    // Relative paths are resolved against the Assets folder with or without a
                    // leading "Assets/"; both prefixes are seven characters, so one Substring
                    // removes either. Rooted paths are used as given.
                    if (!Path.IsPathRooted(filePath))
                    {
                        // Make sure any leading "Assets/" or "Assets\" is removed before joining with dataPath
                        if (filePath.StartsWith("Assets/") || filePath.StartsWith("Assets\\"))
                        {
                            // Remove the leading "Assets/" or "Assets\"
                            string relativeToAssets = filePath.Substring("Assets/".Length);
                            fullPath = Path.Combine(Application.dataPath, relativeToAssets);
                        }
                        else
                        {
                            fullPath = Path.Combine(Application.dataPath, filePath);
                        }
                    }

                    // The error echoes the requested path, not the resolved one.
                    if (!File.Exists(fullPath))
                    {
                        result.Success = false;
                        result.Error   = $"File not found: {filePath}";
                        return result;
                    }

                    // Read lines
                    string[] allLines = File.ReadAllLines(fullPath);
                    var sb = new StringBuilder();

                    // Determine start/end
                    int startLine = 0;
                    int endLine   = allLines.Length;  // default to "end of file"

                    if (!string.IsNullOrEmpty(startLineStr)
                        && int.TryParse(startLineStr, out int sLine))
                    {
                        // While displaying lines, we treat startLine as 1-based 
                        // but let's keep it consistent with our 0-based array usage:
                        startLine = Math.Max(0, sLine - 1);
                    }

                    if (!string.IsNullOrEmpty(endLineStr) 
                        && int.TryParse(endLineStr, out int eLine))
                    {
                        // If eLine is -1 (or unset) => read to end
                        // Otherwise read through that line (1-based index!)
                        if (eLine <= 0)
                            endLine = allLines.Length;
                        else
                            endLine = Math.Min(allLines.Length, eLine); 
                        // note: since eLine is 1-based, we want [0 .. eLine - 1],
                        // but we'll handle that in the for loop below with "i < endLine"
                    }

                    // Build output with code fences (```language)
                    sb.AppendLine("File: " + filePath);
                    sb.AppendLine($"Lines {startLine + 1}-{endLine} of {allLines.Length}:");

                    // Derive language from file extension
                    string language = GetLanguageFromFileName(filePath);

                    // An unknown extension gives an untagged fence.
                    sb.AppendLine("```" + language);

                    // Only display [startLine .. endLine-1]
                    for (int i = startLine; i < endLine && i < allLines.Length; i++)
                    {
                        sb.AppendLine($"{allLines[i]}");
                    }

                    sb.AppendLine("```");

                    result.Success = true;
                    result.Output  = sb.ToString();
                    return result;
                }
                catch (Exception ex)
                {
                    result.Success = false;
                    // Only the exception message is kept, not its type or stack.
                    result.Error   = ex.Message;
                    return result;
                }
            });
        }

        // Resolves a requested path the same way ReadFile does and checks that it stays inside the project folder.
        private static bool IsWithinProjectFolder(string filePath)
        {
            // The resolution matches ReadFile's; trimming here matches GetParameterValue trimming
            // PATH before ReadFile sees it.
            filePath = filePath.Trim();
            string fullPath = filePath;
            if (!Path.IsPathRooted(filePath))
            {
                if (filePath.StartsWith("Assets/") || filePath.StartsWith("Assets\\"))
                    fullPath = Path.Combine(Application.dataPath, filePath.Substring("Assets/".Length));
                else
                    fullPath = Path.Combine(Application.dataPath, filePath);
            }

            // The project root is the parent of the Assets folder, and the trailing separator
            // keeps a sibling folder whose name merely starts with the project folder name from
            // passing the prefix test.
            string projectRoot = Path.GetFullPath(Path.Combine(Application.dataPath, ".."))
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            // GetFullPath collapses ".." segments, so "../../x.txt" resolves above the root and is
            // rejected; the comparison ignores case.
            string resolved = Path.GetFullPath(fullPath);
            return resolved.StartsWith(projectRoot, StringComparison.OrdinalIgnoreCase);
        }

        // Maps file extensions to code block language identifiers.
        private static string GetLanguageFromFileName(string fileName)
        {
            if (string.IsNullOrEmpty(fileName))
                return "";

            // The extension is lowercased first, so "Foo.CS" still maps to csharp.
            string extension = System.IO.Path.GetExtension(fileName).ToLowerInvariant();

            switch (extension)
            {
                case ".cs":
                    return "csharp";
                case ".js":
                    return "javascript";
                case ".ts":
                    return "typescript";
                case ".py":
                    return "python";
                case ".json":
                    return "json";
                case ".xml":
                    return "xml";
                case ".html":
                    return "html";
                case ".css":
                    return "css";
                case ".shader":
                    return "shaderlab";
                case ".md":
                    return "markdown";
                case ".txt":
                    return "text";
                default:
                    return ""; // No language / fallback
            }
        }

        // ----------------------------
        // Utility Methods
        // ----------------------------
        private static string GetParameterValue(Dictionary<string, object> parameters, string tag)
        {
            if (parameters == null || !parameters.ContainsKey(tag))
                return null;
            // Values are turned into trimmed strings, so the integer line numbers reach ReadFile
            // as text such as "0".
            return parameters[tag]?.ToString()?.Trim();
        }

        // ---------------------------------------------------
        // Find a GameObject in the open scene by its path 
        // e.g. "Canvas/Panel/Button"
        // ---------------------------------------------------
        public static GameObject FindGameObjectByPath(string path)
        {
            if (string.IsNullOrEmpty(path))
                return null;

            string[] parts = path.Split('/');
            var scene = SceneManager.GetActiveScene();
            var rootObjs = scene.GetRootGameObjects();

            foreach (var root in rootObjs)
            {
                if (root.name == parts[0])
                {
                    var tr = FindInChildrenRecursive(root.transform, parts, 1);
                    if (tr != null)
                        return tr.gameObject;
                }
            }
            return null;
        }

        private static Transform FindInChildrenRecursive(Transform current, string[] parts, int index)
        {
            // All segments consumed, so the current transform is the target.
            if (index >= parts.Length)
                return current;

            foreach (Transform child in current)
            {
                if (child.name == parts[index])
                {
                    return FindInChildrenRecursive(child, parts, index + 1);
                }
            }
            return null;
        }

        // ---------------------------------------------------
        // JSON helpers for command_json
        // ---------------------------------------------------

        [Serializable]
        private class CommandRoot
        {
            public string command;
            public Parameter parameters;
        }

        [Serializable]
        private class Parameter
        {
            public string DESCRIPTION;
            public string SEARCH_NAME_REGEX;
            public string COMPONENTS_NAMES_REGEX;
            public string COMPONENTS_PROPERTIES_REGEX;
            /// <summary>
            /// JsonUtility leaves this empty; CommandJson.Parse fills it separately with Json.NET.
            /// </summary>
            public List<Dictionary<string, object>> COMPONENTS_PROPERTIES_FILTERS;
            public Request[] REQUESTS;                      // For ReadFiles, supports multiple requests
        }

        [Serializable]
        private class Request
        {
            public string FILE_NAME_REGEX;
            /// <summary>
            /// Plain ints, so a missing line number reads as 0.
            /// </summary>
            public int START_LINE;
            public int END_LINE;
            public string PATH;
            public string COMPONENT;
        }

        [Serializable]
        private class CommandJson
        {
            public string command;
            public Parameter parameterObject;

            public static CommandJson Parse(string json)
            {
                var obj = JsonUtility.FromJson<CommandRoot>(json);
                // JsonUtility throws on malformed text, and an empty command or missing parameters
                // object is rejected here; ProcessModelResponse turns either case into a
                // parse-error result.
                if (obj == null || string.IsNullOrEmpty(obj.command) || obj.parameters == null)
                {
                    throw new Exception($"Missing required keys in command JSON: {json}");
                }
                // JsonUtility skips dictionaries, so the property filters are read with Json.NET
                obj.parameters.COMPONENTS_PROPERTIES_FILTERS = Newtonsoft.Json.Linq.JObject.Parse(json)["parameters"]?["COMPONENTS_PROPERTIES_FILTERS"]?
                    .ToObject<List<Dictionary<string, Dictionary<string, object>>>>()?
                    .Select(filter => filter.ToDictionary(kv => kv.Key, kv => (object)kv.Value)).ToList();
                // The filter list is null when the JSON has none, and the scene query then applies
                // no property filter.
                return new CommandJson
                {
                    command = obj.command,
                    parameterObject = obj.parameters
                };
            }
        }

        // Serializes to JSON, falling back to ToString if JsonUtility fails
        private static string MiniJsonStringify(object obj)
        {
            try
            {
                // Wraps the value in Wrapper so JsonUtility has an object with a named field to
                // serialize.
                return JsonUtility.ToJson(new Wrapper { parameters = obj });
            }
            catch
            {
                // When ToJson throws, the value's ToString is used, and a null value gives the
                // text "null".
                return obj?.ToString() ?? "null";
            }
        }

        [Serializable]
        private class Wrapper
        {
            public object parameters;
        }
    }
}
