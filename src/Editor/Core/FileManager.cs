using UnityEngine;
using UnityEditor;
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Text.RegularExpressions;

using static WelteVia.Config;

namespace WelteVia
{
    // Helper class or region for file/folder drop logic
    internal static class FileManager
    {
        private const long MaxFileSize = 10 * 1024 * 1024; // 10MB
        /// <summary>
        /// This is an int while MaxFileSize is a long. The sums it is compared against are long, so
        /// the comparison is done in long.
        /// </summary>
        private const int MaxTotalAttachedFileSize = 25 * 1024 * 1024; // 25MB

        public static FileDropResult HandleFileDrop(
            Rect dropArea, 
            Event currentEvent, 
            List<FileInfoData> initialAttachedFiles, 
            long initialTotalAttachedFileSize, 
            Action repaintAction, 
            Func<string, string, int, DirectoryProcessingResult> aggregateDirectoryContentRecursiveCallback,
            Action<string, List<FileInfoData>, Action<long>> processSingleFileDropAdaptor, // Needs to handle adding to the list and updating total size.
            string systemPromptForTask,
            int currentSelectedModelIndex,
            List<ModelUIData> currentModels,
            Func<List<ChatMessage>, List<OllamaApi.ChatMessage>> convertHistoryMessagesToApiMessagesCallback,
            bool initialIsVerifyingFileCount,
            int initialVerifiedFileCount,
            Action<string> onChunkReceived = null
        )
        {
            FileDropResult result = new FileDropResult
            {
                AttachedFiles = new List<FileInfoData>(initialAttachedFiles), // Work on a copy
                CurrentTotalAttachedFileSize = initialTotalAttachedFileSize,
                IsVerifyingFileCount = initialIsVerifyingFileCount,
                VerifiedFileCount = initialVerifiedFileCount,
                RepaintNeeded = false
            };

            EventType eventType = currentEvent.type;

            // Events outside the drop area return the unchanged copy with RepaintNeeded false.
            if (!dropArea.Contains(currentEvent.mousePosition))
            {
                return result;
            }

            switch (eventType)
            {
                case EventType.DragUpdated:
                    DragAndDrop.visualMode = DragAndDropVisualMode.Copy;
                    // Consuming the event keeps other controls from handling this drag update.
                    currentEvent.Use();
                    break;

                case EventType.DragPerform:
                    DragAndDrop.visualMode = DragAndDropVisualMode.Copy;
                    DragAndDrop.AcceptDrag();

                    foreach (string path in DragAndDrop.paths)
                    {
                        // Paths that are neither an existing directory nor an existing file are
                        // ignored without a log message.
                        if (Directory.Exists(path))
                        {
                            Debug.Log($"Directory dropped: {path}. Aggregating content.");
                            // Passing 1 starts file numbering at 1 for each dropped directory.
                            DirectoryProcessingResult dirResult = aggregateDirectoryContentRecursiveCallback(path, Path.GetFileName(path), 1);

                            if (dirResult.FileCount > 0)
                            {
                                // Sort top-level constituent files by size descending
                                if (dirResult.ConstituentFiles != null)
                                {
                                    // ConstituentFiles collects files from every level, so after
                                    // this sort the list is ordered by size across the whole tree.
                                    // AggregatedContent keeps its own numbering order (each
                                    // level's files, then its subdirectories, depth first).
                                    dirResult.ConstituentFiles.Sort((f1, f2) => f2.Item2.CompareTo(f1.Item2));
                                    if (dirResult.ConstituentFiles.Count > 0) // Ensure there's at least one file after sorting
                                    {
                                        Debug.Log($"[HandleFileDrop] Sorted {dirResult.ConstituentFiles.Count} constituent files for directory '{Path.GetFileName(path)}'. Top file: {Path.GetFileName(dirResult.ConstituentFiles.First().Item1)} ({dirResult.ConstituentFiles.First().Item2}b)");
                                    }
                                }

                                // Check if adding this whole directory would exceed the max total size.
                                // result.CurrentTotalAttachedFileSize is the actual total before adding this directory.
                                if (result.CurrentTotalAttachedFileSize + dirResult.TotalSize > MaxTotalAttachedFileSize)
                                {
                                    Debug.LogWarning($"Total attached file size limit reached. Cannot add full content of directory: {Path.GetFileName(path)}");
                                }
                                else if (result.AttachedFiles.Any(f => f.path == path)) // Check if directory was already attached
                                {
                                    Debug.LogWarning($"Directory already processed: {Path.GetFileName(path)}");
                                }
                                else
                                {
                                    result.AttachedFiles.Add(new FileInfoData
                                    {
                                        path = path,
                                        name = Path.GetFileName(path),
                                        content = dirResult.AggregatedContent.ToString(),
                                        size = dirResult.TotalSize,
                                        IsDirectory = true,
                                        FileCount = dirResult.FileCount,
                                        ConstituentFiles = dirResult.ConstituentFiles // Store the sorted list
                                    });

                                    result.CurrentTotalAttachedFileSize += dirResult.TotalSize;

                                    Debug.Log($"Aggregated directory: {Path.GetFileName(path)} ({dirResult.FileCount} files, {dirResult.TotalSize / 1024}KB)");
                                }
                            }
                            else
                            {
                                Debug.LogWarning($"No valid files found in directory: {path}");
                            }
                        }
                        else if (File.Exists(path)) // Single file
                        {
                            // The lambda captures the local result variable itself, so size deltas
                            // reported by the adaptor land in the total that is returned.
                            Action<long> sizeDeltaUpdater = (long sizeDelta) => result.CurrentTotalAttachedFileSize += sizeDelta;
                            processSingleFileDropAdaptor(path, result.AttachedFiles, sizeDeltaUpdater);
                        }
                    }

                    // This is set for every drop inside the area, even when nothing was attached.
                    result.RepaintNeeded = true; // Directory drops typically need repaint
                    repaintAction?.Invoke();
                    currentEvent.Use();
                    break;
            }
            return result;
        }

        public static void ProcessSingleFileDrop(string filePath, List<FileInfoData> attachedFiles, ref long currentTotalAttachedFileSize)
        {
            try
            {
                FileInfo fileInfo = new FileInfo(filePath);
                // Size and type checks
                if (fileInfo.Extension.ToLowerInvariant() == ".meta")
                {
                    Debug.Log($"Skipped .meta file: {fileInfo.Name}");
                    return;
                }
                if (fileInfo.Length == 0)
                {
                    Debug.LogWarning($"Skipped empty file: {fileInfo.Name}");
                    return;
                }
                if (fileInfo.Length > MaxFileSize)
                {
                    // Integer division, so the reported sizes are rounded down to whole MB and KB.
                    Debug.LogWarning($"Skipped file larger than {MaxFileSize / (1024 * 1024)}MB: {fileInfo.Name} ({fileInfo.Length / 1024}KB)");
                    return;
                }
                // Unlike directory aggregation, there is no first-file exemption here. Any file
                // that would take the total past 25MB (26214400 bytes) is rejected.
                if (currentTotalAttachedFileSize + fileInfo.Length > MaxTotalAttachedFileSize)
                {
                    Debug.LogWarning($"Total attached file size limit reached ({MaxTotalAttachedFileSize / (1024 * 1024)}MB). Cannot add: {fileInfo.Name}");
                    return;
                }

                if (!new string[] { ".txt", ".cs", ".js", ".ts", ".py", ".md", ".json", ".xml", ".html", ".css", ".shader", ".unity" }.Contains(fileInfo.Extension.ToLowerInvariant()))
                {
                    Debug.LogWarning($"Skipped file with unsupported extension: {fileInfo.Name} (Ext: {fileInfo.Extension})");
                    return;
                }

                // The duplicate check uses plain string equality on the path and ignores directory
                // entries. A file already inside an attached directory can therefore be attached
                // again on its own.
                if (attachedFiles.Any(f => f.path == filePath && !f.IsDirectory))
                {
                    Debug.LogWarning($"File already attached: {fileInfo.Name}");
                    return;
                }

                string content = File.ReadAllText(filePath);
                attachedFiles.Add(new FileInfoData
                {
                    path = filePath,
                    name = fileInfo.Name,
                    content = content,
                    size = fileInfo.Length,
                    IsDirectory = false,
                    FileCount = 1
                });
                // The total is only increased after a successful read and Add. A failure caught
                // below leaves both the list and the total unchanged.
                currentTotalAttachedFileSize += fileInfo.Length;
                Debug.Log($"Attached file: {fileInfo.Name} ({fileInfo.Length / 1024}KB)");
            }
            catch (Exception ex)
            {
                Debug.LogError($"Error reading dropped file {filePath}: {ex.Message}");
            }
        }

        // Helper method to recursively aggregate directory content
        public static DirectoryProcessingResult AggregateDirectoryContentRecursive(
            string directoryPath,
            string baseDirectoryNameForPrompt,
            int currentFileNumber,
            ref long currentTotalAttachedFileSizeRefForLimitCheck,
            long sizeFromParentLevels = 0
        )
        {
            DirectoryProcessingResult currentLevelResult = new DirectoryProcessingResult(true, currentFileNumber);

            Debug.Log($"[AggregateDirectoryContentRecursive] Processing directory: {directoryPath} for base '{baseDirectoryNameForPrompt}' starting with file number {currentFileNumber}");

            try
            {
                string[] filesInCurrentLevel = Directory.GetFiles(directoryPath);
                var sortedFileDetails = new List<(string, long)>();

                foreach (string filePathInCurrentLevel in filesInCurrentLevel)
                {
                    // Initial filtering for .meta files can happen before reading content
                    if (Path.GetExtension(filePathInCurrentLevel).ToLowerInvariant() == ".meta")
                    {
                        Debug.Log($"[AggregateDirectoryContentRecursive] Skipped .meta file: {Path.GetFileName(filePathInCurrentLevel)}");
                        continue;
                    }
                    try
                    {
                        var tempFileInfo = new FileInfo(filePathInCurrentLevel);
                        // Sizes are recorded only to sort largest first. Each file's FileInfo is
                        // fetched again below, and that later length is the one used for the
                        // checks and totals.
                        sortedFileDetails.Add((filePathInCurrentLevel, tempFileInfo.Length));
                    }
                    catch (Exception ex)
                    {
                        Debug.LogWarning($"[AggregateDirectoryContentRecursive] Could not get FileInfo for {filePathInCurrentLevel}, skipping: {ex.Message}");
                    }
                }

                // Sort by size descending
                sortedFileDetails.Sort((f1, f2) => f2.Item2.CompareTo(f1.Item2));

                foreach (var fileDetail in sortedFileDetails)
                {
                    string filePathInCurrentLevel = fileDetail.Item1;
                    try
                    {
                        FileInfo fileInfoCurrentLevel = new FileInfo(filePathInCurrentLevel);

                        if (fileInfoCurrentLevel.Length == 0) { Debug.Log($"[AggregateDirectoryContentRecursive] Skipped empty file: {fileInfoCurrentLevel.Name}"); continue; }
                        if (fileInfoCurrentLevel.Length > MaxFileSize) { Debug.Log($"[AggregateDirectoryContentRecursive] Skipped oversized file: {fileInfoCurrentLevel.Name}"); continue; }

                        // Until this aggregation has accepted a file (nothing counted at this
                        // level and nothing from parent levels), the total limit is not applied,
                        // so the first file found is always taken if it passes the other checks.
                        // After that, a file that would push the running total past
                        // MaxTotalAttachedFileSize is skipped with continue, not break, so smaller
                        // files later in the list can still fit. Example with a 25MB cap and files
                        // of 10, 9, 8 and 5MB: 10 is taken, 9 gives 19, 8 would give 27 and is
                        // skipped, 5 gives 24.
                        if (currentTotalAttachedFileSizeRefForLimitCheck + sizeFromParentLevels + currentLevelResult.TotalSize + fileInfoCurrentLevel.Length > MaxTotalAttachedFileSize && (currentLevelResult.FileCount > 0 || sizeFromParentLevels > 0))
                        {
                            Debug.LogWarning($"[AggregateDirectoryContentRecursive] Max total file size reached. Skipping {fileInfoCurrentLevel.Name}.");
                            continue;
                        }

                        if (!new string[] { ".txt", ".cs", ".js", ".ts", ".py", ".md", ".json", ".xml", ".html", ".css", ".shader", ".unity" }.Contains(fileInfoCurrentLevel.Extension.ToLowerInvariant()))
                        {
                            Debug.Log($"[AggregateDirectoryContentRecursive] Skipped unsupported extension: {fileInfoCurrentLevel.Name}");
                            continue;
                        }

                        string contentCurrentLevel = File.ReadAllText(filePathInCurrentLevel);
                        string langCurrentLevel = GetLanguageFromFileName(Path.GetFileName(filePathInCurrentLevel));

                        currentLevelResult.AggregatedContent.AppendLine($"--- BEGIN FILE NUMBER {currentLevelResult.NextFileNumber}: {filePathInCurrentLevel} ---");
                        currentLevelResult.AggregatedContent.AppendLine($"Language: {langCurrentLevel}");
                        currentLevelResult.AggregatedContent.AppendLine("Content:");
                        currentLevelResult.AggregatedContent.AppendLine($"```{langCurrentLevel}");
                        currentLevelResult.AggregatedContent.AppendLine(contentCurrentLevel);
                        currentLevelResult.AggregatedContent.AppendLine("```");
                        currentLevelResult.AggregatedContent.AppendLine($"--- END FILE NUMBER {currentLevelResult.NextFileNumber}: {filePathInCurrentLevel} ---");
                        currentLevelResult.AggregatedContent.AppendLine();

                        currentLevelResult.TotalSize += fileInfoCurrentLevel.Length;
                        currentLevelResult.FileCount++;
                        currentLevelResult.ConstituentFiles.Add((filePathInCurrentLevel, fileInfoCurrentLevel.Length));

                        currentLevelResult.NextFileNumber++;
                    }
                    catch (Exception ex)
                    {
                        Debug.LogError($"[AggregateDirectoryContentRecursive] Error reading file {filePathInCurrentLevel}: {ex.Message}");
                    }
                }
            }
            catch (Exception ex)
            {
                // After a failure listing files, the subdirectory pass below still runs. Whatever
                // was gathered so far is kept.
                Debug.LogError($"Error accessing files in directory {directoryPath}: {ex.Message}");
                // Return current state of currentLevelResult, it might be partially filled.
            }
            // Process subdirectories
            try
            {
                // A failure listing subdirectories keeps the files already aggregated at this
                // level.
                string[] subDirectories = Directory.GetDirectories(directoryPath);
                foreach (string subDirectory in subDirectories)
                {
                    // Once the running total reaches the cap, the remaining subdirectories are not
                    // visited at all. The same first-file exemption as the per-file check applies.
                    if (currentTotalAttachedFileSizeRefForLimitCheck + sizeFromParentLevels + currentLevelResult.TotalSize >= MaxTotalAttachedFileSize && (currentLevelResult.FileCount > 0 || sizeFromParentLevels > 0))
                    {
                        break;
                    }

                    // For subdirectory, baseDirectoryNameForPrompt remains the same, it's the root name for this aggregation unit.
                    // currentFileNumber for subdirectory starts from currentLevelResult.NextFileNumber
                    DirectoryProcessingResult subDirResult = AggregateDirectoryContentRecursive(
                        subDirectory,
                        baseDirectoryNameForPrompt,
                        currentLevelResult.NextFileNumber,
                        ref currentTotalAttachedFileSizeRefForLimitCheck,
                        sizeFromParentLevels + currentLevelResult.TotalSize
                    );

                    currentLevelResult.AggregatedContent.Append(subDirResult.AggregatedContent);
                    currentLevelResult.TotalSize += subDirResult.TotalSize;
                    currentLevelResult.FileCount += subDirResult.FileCount;
                    // Carrying NextFileNumber forward keeps file numbers unique and continuous
                    // across the whole tree. The END marker backreference depends on each BEGIN
                    // number appearing once.
                    currentLevelResult.NextFileNumber = subDirResult.NextFileNumber;
                    if (subDirResult.ConstituentFiles != null) // Should always be non-null from recursive call
                    {
                        currentLevelResult.ConstituentFiles.AddRange(subDirResult.ConstituentFiles);
                    }
                }
            }
            catch (Exception ex)
            {
                Debug.LogError($"Error accessing subdirectories in {directoryPath}: {ex.Message}");
            }
            return currentLevelResult;
        }

        /// <summary>
        /// Finds a snippet of code in the attached files or in files embedded in earlier user messages.
        /// </summary>
        /// <param name="snippetContent">The code snippet to search for.</param>
        /// <param name="attachedFiles">The list of attached files for the session.</param>
        /// <param name="currentHistory">The current message history.</param>
        /// <returns>A tuple containing (bool found, int startLine, int endLine, string fileName).</returns>
        public static (bool found, int startLine, int endLine, string sourceIdentifier) FindCodeSnippetInAttachedFiles(string snippetContent, List<FileInfoData> attachedFiles, History currentHistory)
        {
            if (string.IsNullOrEmpty(snippetContent))
            {
                return (false, -1, -1, null);
            }

            // Only "\n" splits lines here; CleanCodeLine removes any leftover "\r".
            string[] snippetLines = snippetContent.Split('\n');

            // Search in individual attached files
            foreach (var fileInfo in attachedFiles)
            {
                if (fileInfo.IsDirectory) // If it's an aggregated directory, check its constituent files
                {
                    if (fileInfo.ConstituentFiles != null)
                    {
                        foreach (var constituentFile in fileInfo.ConstituentFiles)
                        {
                            try
                            {
                                // Constituent files are read again from disk rather than taken
                                // from the stored aggregated content. A match therefore reflects
                                // the file as it is now, and its line numbers are relative to that
                                // single file.
                                string currentFileContent = File.ReadAllText(constituentFile.Item1);
                                var (found, startLine, endLine) = FindMatchingLines(snippetLines, currentFileContent);
                                if (found)
                                {
                                    string sourceName = Path.GetFileName(constituentFile.Item1);
                                    return (true, startLine, endLine, sourceName);
                                }
                            }
                            catch (Exception ex)
                            {
                                Debug.LogWarning($"[FindCodeSnippetInAttachedFiles] Error reading current constituent file {constituentFile.Item1} during search: {ex.Message}");
                            }
                        }
                    }
                    continue;
                }

                // Regular file attachment
                var (fileFound, fileStartLine, fileEndLine) = FindMatchingLines(snippetLines, fileInfo.content);
                if (fileFound)
                {
                    return (true, fileStartLine, fileEndLine, fileInfo.name); // fileInfo.name is the filename
                }
            }

            // Search in historical (previously sent) user messages with directory aggregations
            if (currentHistory != null && currentHistory.Messages != null)
            {
                // Check all user messages to find any suitable source.
                for (int i = currentHistory.Messages.Count - 1; i >= 0; i--) // Search newest to oldest
                {
                    var histMsg = currentHistory.Messages[i];
                    if (histMsg.role == "user" && !string.IsNullOrEmpty(histMsg.fullContent))
                    {
                        var parsedFilesInHist = ParseFullContentForFiles(histMsg.fullContent);
                        foreach (var parsedFile in parsedFilesInHist)
                        {
                            var (found, startLine, endLine) = FindMatchingLines(snippetLines, parsedFile.content);
                            if (found)
                            {
                                // Group 2 holds the path exactly as written in the BEGIN marker,
                                // which is the full path. Matches found in the attached list
                                // return only a file name.
                                return (true, startLine, endLine, parsedFile.filename);
                            }
                        }
                    }
                }
            }

            return (false, -1, -1, null);
        }

        /// <summary>
        /// Parses a full content string (e.g., from a ChatMessage) to extract individual file contents.
        /// </summary>
        /// <param name="fullContent">The full content string, potentially containing multiple files.</param>
        /// <returns>A list of tuples, where each tuple is (filename, content).</returns>
        public static List<(string filename, string content)> ParseFullContentForFiles(string fullContent)
        {
            var files = new List<(string filename, string content)>();
            if (string.IsNullOrEmpty(fullContent))
            {
                return files;
            }

            // Regex to capture: filename, language (optional), and content.
            // Looks for --- BEGIN FILE NUMBER X: filename ---
            // Optionally matches Language: lang (and consumes one newline after it if present)
            // Then captures Content: newline ``` language newline CapturedCodeBlock newline ```
            // Then matches --- END FILE NUMBER X: filename ---
            // Allows for an optional empty line after the END marker.
            var regex = new Regex(@"^--- BEGIN FILE NUMBER (\d+): (.+?) ---\s*\n(?:Language: (.*?)\s*\n)?Content:\s*\n^```(\w*)\s*\n(?s)(.*?)\n^```\s*\n^--- END FILE NUMBER \1: \2 ---\s*\n?",
                                RegexOptions.Multiline);

            MatchCollection matches = regex.Matches(fullContent);

            foreach (Match match in matches)
            {
                if (match.Groups.Count >= 6)
                {
                    string filename = match.Groups[2].Value.Trim();
                    // AppendLine writes Environment.NewLine, so the captured block can end in "\r"
                    // as well as "\n". Both are trimmed here, while leading whitespace is kept.
                    string codeBlock = match.Groups[5].Value.TrimEnd('\r', '\n'); // Trim only trailing newlines from the block itself

                    files.Add((filename, codeBlock));
                }
            }

            return files;
        }


        // Helper method to get language from file extension for Markdown code blocks
        public static string GetLanguageFromFileName(string fileName)
        {
            if (string.IsNullOrEmpty(fileName)) return "";

            string extension = System.IO.Path.GetExtension(fileName).ToLowerInvariant();

            // Map of extensions to language identifiers that Ollama/LLM models understand
            switch (extension)
            {
                case ".cs": return "csharp";
                case ".js": return "javascript";
                case ".ts": return "typescript";
                case ".py": return "python";
                case ".md": return "markdown";
                case ".json": return "json";
                case ".xml": return "xml";
                case ".html": return "html";
                case ".css": return "css";
                case ".shader": return "shaderlab";  // Unity shader editor code
                case ".txt": return "text";          // Plain text
                case ".unity": return "yaml";        // Unity scene files are YAML
                // An empty result produces a bare ``` fence, which the parser's \w* still accepts.
                default: return "";  // No language specified for unknown file types
            }
        }

        private static string CleanCodeLine(string line)
        {
            // Try to remove comments - handle single-line comments at the end of code lines
            int commentIndex = line.IndexOf("//");
            string lineWithoutComment = line;
            if (commentIndex != -1)
            {
                // Check if it's inside a string literal (rough check, might not be perfect)
                bool inString = false;
                for (int i = 0; i < commentIndex; i++)
                {
                    if (line[i] == '"' && (i == 0 || line[i - 1] != '\\'))
                    {
                        inString = !inString;
                    }
                }
                if (!inString)
                {
                    lineWithoutComment = line.Substring(0, commentIndex);
                }
            }

            return lineWithoutComment.Trim().Replace("\r", ""); // Also remove carriage returns
        }

        /// <summary>
        /// Helper to find a sequence of snippet lines within content lines.
        /// Matching is done on cleaned (trimmed, comment-removed) lines.
        /// </summary>
        /// <returns>Tuple: (found, 1-based start line, 1-based end line)</returns>
        private static (bool found, int startLine, int endLine) FindMatchingLines(string[] snippetLines, string fileContent)
        {
            if (snippetLines == null || snippetLines.Length == 0 || string.IsNullOrEmpty(fileContent))
            {
                return (false, -1, -1);
            }

            // Clean the snippet lines once (remove empty lines for sequence matching)
            string[] cleanedSnippetLines = snippetLines.Select(CleanCodeLine).Where(s => !string.IsNullOrEmpty(s)).ToArray();
            if (cleanedSnippetLines.Length == 0)
            {
                // Snippet is only comments or whitespace.
                return (false, -1, -1);
            }

            string[] fileContentLines = fileContent.Split('\n');
            // File lines are cleaned but not filtered, unlike the snippet lines, so indices stay
            // aligned with real line numbers. Blank and comment-only lines are skipped while
            // matching instead.
            string[] cleanedFileContentLines = fileContentLines.Select(CleanCodeLine).ToArray();

            for (int outerIdx = 0; outerIdx < cleanedFileContentLines.Length; outerIdx++)
            {
                // Skip empty or whitespace-only lines from file content when starting a match
                int firstFileLineActualStart = outerIdx;
                while (firstFileLineActualStart < cleanedFileContentLines.Length && string.IsNullOrEmpty(cleanedFileContentLines[firstFileLineActualStart]))
                {
                    firstFileLineActualStart++;
                }

                if (firstFileLineActualStart < cleanedFileContentLines.Length &&
                    cleanedFileContentLines[firstFileLineActualStart] == cleanedSnippetLines[0])
                {
                    bool allSubsequentLinesMatch = true;
                    // this loop starts after the file line that matched the snippet's first line
                    int fileContentOffsetForNextLineSegment = firstFileLineActualStart + 1;
                    int lastMatchedFileLineActualEnd = firstFileLineActualStart;

                    for (int snippetLineIdx = 1; snippetLineIdx < cleanedSnippetLines.Length; snippetLineIdx++)
                    {
                        // Find the next non-empty line in file content after the previously matched segment
                        int currentFileLineTarget = fileContentOffsetForNextLineSegment;
                        // Blank and comment-only file lines between matched lines are skipped, so
                        // they do not break a match.
                        while (currentFileLineTarget < cleanedFileContentLines.Length && string.IsNullOrEmpty(cleanedFileContentLines[currentFileLineTarget]))
                        {
                            currentFileLineTarget++;
                        }

                        if (currentFileLineTarget >= cleanedFileContentLines.Length)
                        {
                            allSubsequentLinesMatch = false; // Ran out of file content
                            break;
                        }
                        if (cleanedFileContentLines[currentFileLineTarget] != cleanedSnippetLines[snippetLineIdx])
                        {
                            allSubsequentLinesMatch = false; // Mismatch
                            break;
                        }
                        // Update the end of the last matched file line, and prepare for next segment search
                        lastMatchedFileLineActualEnd = currentFileLineTarget;
                        fileContentOffsetForNextLineSegment = currentFileLineTarget + 1;
                    }

                    if (allSubsequentLinesMatch)
                    {
                        // Return 1-based start and end line numbers
                        return (true, (firstFileLineActualStart + 1), (lastMatchedFileLineActualEnd + 1));
                    }
                    // If not all subsequent lines matched after this start, continue outer search from the *next* line of file content
                    // to ensure we don't just re-find the same partial match from an empty/misaligned start.
                    outerIdx = firstFileLineActualStart; // So outerIdx++ moves to the next file line
                }
            }
            return (false, -1, -1);
        }
    }
}
