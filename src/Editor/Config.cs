/*
 * Provides a Unity editor window that keeps the system prompt and user API key in EditorPrefs,
 * checks the key's subscription status over HTTP, and runs three step-by-step jobs over the
 * project's files. Indexing walks the project folder tree and saves file names with relative
 * paths. Embedding and fine-tune dataset building both read that index, so they need a finished
 * index before they can start. EditorUpdate moves each running job forward one unit per editor
 * tick; it is hooked in OnEnable and unhooked in OnDisable, so jobs only progress while the window
 * is enabled. Output goes to files under Library/WelteVia in the project folder: the file index,
 * the embeddings, a JSONL dataset and a Modelfile.
 */
using UnityEditor;
using UnityEngine;
using System;                  // add to access Action / EventArgs
using System.IO;               // for file operations
using System.Net.Http;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine.Networking; // Needed for UnityWebRequest in CheckSubscriptionStatus

namespace WelteVia
{
    public class Config : EditorWindow
    {
        /// <summary>
        /// EditorPrefs keys for the prompt, API key and cached subscription flag; the static
        /// getters near the end read the same keys, so both sides must use identical strings.
        /// </summary>
        const string SystemPromptPrefKey = "WelteVia_SystemPrompt";
        const string UserApiKeyPrefKey = "WelteVia_API_KEY";
        const string SubscriptionPrefKey = "WelteVia_SubscriptionEnabled";
        /// <summary>
        /// The system prompt text. OnEnable loads it, OnGUI edits it while a subscription is
        /// active, and FinishFineTuneBuild places it in the Modelfile's SYSTEM block.
        /// </summary>
        public string prompt;
        Vector2 scroll;
        private string _userApiKey = "";

        /// <summary>
        /// Relative to the project root; callers combine it with Application.dataPath and "..", so
        /// the files end up under the project's Library folder rather than inside Assets.
        /// </summary>
        public const string BaseDataPath = "Library/WelteVia";

        private static string IndexFilePath => Path.Combine(BaseDataPath, "FileIndex.json");
        /// <summary>
        /// Holds one JSON object for the whole ProjectEmbeddings, which JsonUtility writes in
        /// compact form.
        /// </summary>
        private static string EmbeddingsFilePath => Path.Combine(BaseDataPath, "Embeddings.jsonl");
        public const string OllamaApiUrl = "http://localhost:11434/api/";

        /// <summary>
        /// Marked serializable with public fields so JsonUtility can round-trip it. SaveFileIndex
        /// sets LastIndexedTimestampUtc, and IsIndexStaleStatic compares it against a 24-hour
        /// limit.
        /// </summary>
        [Serializable]
        public class ProjectFileIndex
        {
            public List<ProjectFile> Files = new();
            public string LastIndexedTimestampUtc = string.Empty; // ISO 8601 format string
        }

        /// <summary>
        /// Path is relative to the project root, as produced by GetRelativePath; readers combine it
        /// with the project root again to open the file.
        /// </summary>
        [Serializable]
        public class ProjectFile
        {
            public string Name;
            public string Path;
        }

        /// <summary>
        /// One record per file path; UpsertEmbedding keeps at most one entry per Path. TextLength
        /// is the length of the full file content, not of the truncated text that was embedded, and
        /// LastUpdated uses local time, unlike the UTC index timestamp.
        /// </summary>
        [Serializable]
        public class FileEmbedding
        {
            public string Path;           // Relative path to file
            public string Name;             // File name
            public List<float> Embedding = new List<float>();
            public int TextLength;         // Length of the embedded text
            public string LastUpdated;    // Timestamp when embedding was created
        }

        /// <summary>
        /// Wrapper class because JsonUtility cannot serialize a bare list as the top-level value.
        /// </summary>
        [Serializable]
        public class ProjectEmbeddings
        {
            public List<FileEmbedding> FileEmbeddings = new List<FileEmbedding>();
        }

        /// <summary>
        /// StartIndexing replaces this with an empty index, so during indexing it holds only the
        /// files found so far; OnGUI disables the embedding and fine-tune buttons while that
        /// happens.
        /// </summary>
        ProjectFileIndex fileIndex = new();
        /// <summary>
        /// Queue of absolute directory paths; ProcessNextDirectory takes from the front and appends
        /// subfolders at the back, which gives breadth-first order.
        /// </summary>
        List<string> dirsToProcess = new();
        bool isIndexing = false;
        float indexingProgress = 0;
        string indexStats = "Files: 0";
        /// <summary>
        /// Counts dequeued directories; dividing it by totalIndexingSteps gives the indexing
        /// progress.
        /// </summary>
        int currentIndexingStep = 0;

        // Embedding fields
        List<string> filesToEmbed = new();
        bool isEmbedding = false;
        float embeddingProgress = 0;
        string embeddingStats = "Embedded: 0";
        int currentEmbeddingStep = 0;
        /// <summary>
        /// Size of the current batch only, so the embedding progress bar restarts from zero for
        /// every batch.
        /// </summary>
        int totalEmbeddingSteps = 0;
        /// <summary>
        /// Kept across runs and batches; StartEmbedding never clears it, and UpsertEmbedding
        /// replaces entries by path.
        /// </summary>
        ProjectEmbeddings projectEmbeddings = new();

        /*------------------------------------------------------------
          Shared HttpClient (so we don’t create one per request)
        ------------------------------------------------------------*/
        static HttpClient _httpClient;
        /// <summary>
        /// Created lazily on first access and reused afterwards.
        /// </summary>
        static HttpClient httpClient => _httpClient ??= new HttpClient();

        bool batchProcessing = true; // Set to true to enable batch processing
        int batchSize = 1000; // Adjust based on performance
        /// <summary>
        /// Zero-based batch number. It persists between StartEmbedding calls and is reset to 0 once
        /// no files remain.
        /// </summary>
        int currentBatch = 0;  // Track which batch is currently being processed

        /*------------------------------------------------------------
          Fine-tune dataset builder (JSONL) – file dump style
        ------------------------------------------------------------*/
        private static string FineTuneJsonlPath => Path.Combine(BaseDataPath, "FineTuneData.jsonl");
        /// <summary>
        /// Also printed as a relative path in the instructions FinishFineTuneBuild logs.
        /// </summary>
        private static string ModelfilePath => Path.Combine(BaseDataPath, "Modelfile");

        bool isBuildingFineTune = false;
        float fineTuneProgress = 0f;
        /// <summary>
        /// fineStep is both the position of the next entry in fileIndex.Files and the number of
        /// entries done; fineTotal is fixed when the build starts.
        /// </summary>
        int fineStep = 0, fineTotal = 0;
        /// <summary>
        /// Cached in EditorPrefs so the window can show the last known status before the network
        /// check in OnEnable answers.
        /// </summary>
        private bool _subscriptionEnabled = false;

        [MenuItem("Window/WelteVia/Config")]
        public static void ShowWindow()
        {
            // GetWindow reuses an open Config window or creates one.
            Config win = GetWindow<Config>("WelteVia Config");
            win.minSize = new Vector2(400, 250);
            win.Show();
        }

        /* ------------------------------------------------------------
           Runs when the window becomes visible (including on domain reload
           if the window is currently open).
          ------------------------------------------------------------ */
        void OnEnable()
        {
            Debug.Log("Config: OnEnable");
            // The default prompt is written straight back so that GetSystemPrompt, whose own
            // default is empty, returns this text once the window has been enabled.
            prompt = EditorPrefs.GetString(SystemPromptPrefKey, "You are an expert assistant in game development with Unity and C#.");
            EditorPrefs.SetString(SystemPromptPrefKey, prompt);

            _userApiKey = EditorPrefs.GetString(UserApiKeyPrefKey, "");
            // The stored flag is loaded first, and the network check then overwrites it
            // asynchronously when it finishes; without a key no check is made.
            _subscriptionEnabled = EditorPrefs.GetBool(SubscriptionPrefKey, false);
            if (!string.IsNullOrEmpty(_userApiKey))
            {
                CheckSubscriptionStatus(_userApiKey);
            }
            // Both files are loaded before the staleness test, since the test reads fileIndex.
            LoadFileIndex(); // Load existing index on enable
            LoadEmbeddings();
            
            // Check if index is missing or stale, and trigger re-index if needed
            bool needsReindex = false;
            // A missing, empty or unreadable index file leaves an empty Files list here, so all
            // three cases start a full indexing run.
            if (fileIndex.Files == null || fileIndex.Files.Count == 0)
            {
                Debug.Log("[Config.OnEnable] File index is empty. Triggering initial indexing.");
                needsReindex = true;
            }
            else if (string.IsNullOrEmpty(fileIndex.LastIndexedTimestampUtc) || IsIndexStale(fileIndex.LastIndexedTimestampUtc))
            {
                Debug.Log($"[Config.OnEnable] File index is stale (Last indexed: {fileIndex.LastIndexedTimestampUtc}). Triggering re-indexing.");
                needsReindex = true;
            }

            // Skipped while a run is in progress, because StartIndexing would clear the queue and
            // the partial index and begin again.
            if (needsReindex && !isIndexing) // Check !isIndexing in case another process is already running
            {
                StartIndexing();
            }
            
            // Paired with the removal in OnDisable, so one enable adds one handler.
            EditorApplication.update += EditorUpdate;
        }

        /// <summary>
        /// Repeats OnEnable's checks without needing an open window: it reads the index file
        /// directly, and only when indexing is needed does it get the window and start indexing
        /// through it.
        /// </summary>
        public static void TriggerBackgroundIndexCheck()
        {
            Debug.Log("[Config.TriggerBackgroundIndexCheck] Checking if background indexing is needed.");
            ProjectFileIndex loadedIndex = new();
            string fullIndexPath = Path.Combine(Application.dataPath, "..", IndexFilePath); // Ensure correct path
            bool needsReindex = false;

            if (File.Exists(fullIndexPath))
            {
                try
                {
                    // A null result or a missing Files list becomes an empty index, which the
                    // empty-list check below then treats as needing indexing.
                    loadedIndex = JsonUtility.FromJson<ProjectFileIndex>(File.ReadAllText(fullIndexPath));
                    if (loadedIndex == null || loadedIndex.Files == null)
                    {
                        loadedIndex = new ProjectFileIndex();
                    }
                }
                catch (Exception e)
                {
                    Debug.LogError($"[Config.TriggerBackgroundIndexCheck] Error loading file index: {e.Message}");
                    loadedIndex = new ProjectFileIndex(); // Treat as stale/missing if error
                    // An unreadable file is treated like a missing one.
                    needsReindex = true;
                }
            }
            else
            {
                Debug.Log("[Config.TriggerBackgroundIndexCheck] File index does not exist.");
                needsReindex = true;
            }

            // Only reached when the file loaded. An empty list or a missing, unparsable or
            // older-than-24-hour timestamp all call for reindexing.
            if (!needsReindex)
            {
                if (loadedIndex.Files.Count == 0)
                {
                    Debug.Log("[Config.TriggerBackgroundIndexCheck] File index is empty.");
                    needsReindex = true;
                }
                else if (string.IsNullOrEmpty(loadedIndex.LastIndexedTimestampUtc) || IsIndexStaleStatic(loadedIndex.LastIndexedTimestampUtc))
                {
                    Debug.Log($"[Config.TriggerBackgroundIndexCheck] File index is stale (Last indexed: {loadedIndex.LastIndexedTimestampUtc}).");
                    needsReindex = true;
                }
            }

            if (needsReindex)
            {
                Debug.Log("[Config.TriggerBackgroundIndexCheck] Triggering background indexing.");
                // The window work runs once on a later editor tick rather than inside the caller.
                EditorApplication.delayCall += () => {
                    // Get the instance of Config. If not already open, this will create and show it.
                    Config instance = GetWindow<Config>(); // Use GetWindow<Config>() to ensure proper instance
                    
                    if (instance != null && !instance.isIndexing)
                    {
                        instance.StartIndexing();
                    }
                    else if (instance == null)
                    {
                        Debug.LogWarning("[Config.TriggerBackgroundIndexCheck] Could not get Config window instance to start indexing.");
                    }
                };
            }
            else
            {
                Debug.Log("[Config.TriggerBackgroundIndexCheck] Index is up-to-date. No background indexing needed.");
            }
        }

        /// <summary>
        /// Running jobs stop advancing while the window is disabled, because EditorUpdate is no
        /// longer called.
        /// </summary>
        void OnDisable()
        {
            EditorApplication.update -= EditorUpdate;
        }

        /// <summary>
        /// Called every editor tick. Each active job does one unit of work per call (one directory,
        /// one file embedding request, one fine-tune file), and Repaint keeps its progress bar
        /// current.
        /// </summary>
        void EditorUpdate()
        {
            if (isIndexing)
            {
                // Once the queue is empty, the next tick finishes indexing instead of processing.
                if (dirsToProcess.Count > 0) // Check before processing
                {
                    ProcessNextDirectory();
                }
                else if (isIndexing) // If no more dirs, but still flagged as indexing (finish it)
                {
                    FinishIndexing();
                }
                Repaint();
            }
            
            if (isEmbedding)
            {
                if (filesToEmbed.Count > 0) // Check before processing
                {
                    ProcessNextFileEmbedding();
                }
                else if (isEmbedding) // If no more files, but still flagged as embedding (finish it)
                {
                    FinishEmbedding();
                }
                Repaint();
            }

            // ⇢ Drive fine-tune generation
            if (isBuildingFineTune)
            {
                // When every index entry has been handled, the next tick writes the Modelfile and
                // ends the build.
                if (fineStep < fineTotal)
                    ProcessNextFineTuneFile();
                else
                    FinishFineTuneBuild();
                Repaint();
            }
        }

        /// <summary>
        /// Falls back to an empty index when the file is missing, unreadable or deserializes to
        /// null. Only a loaded file is passed to ProjectIndexService; the empty fallback is not.
        /// </summary>
        void LoadFileIndex()
        {
            try
            {
                string fullPath = Path.Combine(Application.dataPath, "..", IndexFilePath);
                if (File.Exists(fullPath))
                {
                    string json = File.ReadAllText(fullPath);
                    fileIndex = JsonUtility.FromJson<ProjectFileIndex>(json);
                    if (fileIndex == null || fileIndex.Files == null)
                    {
                        Debug.LogError("Failed to deserialize file index properly");
                        fileIndex = new ProjectFileIndex();
                    }

                    // After loading, update the shared index:
                    ProjectIndexService.UpdateIndex(fileIndex);

                    // The stats label follows the loaded count right away, before any reindex that
                    // OnEnable may start.
                    UpdateIndexStats();
                    Debug.Log($"Loaded file index with {fileIndex.Files.Count} files");
                }
                else
                {
                    Debug.Log($"No file index found at {fullPath}");
                    fileIndex = new ProjectFileIndex();
                }
            }
            catch (Exception e)
            {
                Debug.LogError("Error loading file index: " + e.Message);
                fileIndex = new ProjectFileIndex();
            }
        }

        /// <summary>
        /// Errors are logged and not thrown, so FinishIndexing still publishes the in-memory index
        /// when the write fails.
        /// </summary>
        void SaveFileIndex()
        {
            try
            {
                string fullPath = Path.Combine(Application.dataPath, "..", IndexFilePath);
                string directory = Path.GetDirectoryName(fullPath);
                
                // Ensure the directory exists
                if (!Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                // Set the current timestamp
                fileIndex.LastIndexedTimestampUtc = DateTime.UtcNow.ToString("o"); // ISO 8601

                // Pretty-printed JSON.
                string json = JsonUtility.ToJson(fileIndex, true);
                File.WriteAllText(fullPath, json);
                Debug.Log($"Saved file index with {fileIndex.Files.Count} files to {fullPath}");
            }
            catch (Exception e)
            {
                Debug.LogError("Error saving file index: " + e.Message);
            }
        }

        void UpdateIndexStats()
        {
            indexStats = $"Files: {fileIndex.Files.Count}";
        }

        /// <summary>
        /// Same fallback rules as LoadFileIndex: a missing, unreadable or null result leaves an
        /// empty ProjectEmbeddings, so later code can use FileEmbeddings without null checks.
        /// </summary>
        void LoadEmbeddings()
        {
            try
            {
                string fullPath = Path.Combine(Application.dataPath, "..", EmbeddingsFilePath);
                
                if (File.Exists(fullPath))
                {
                    string json = File.ReadAllText(fullPath);
                    projectEmbeddings = JsonUtility.FromJson<ProjectEmbeddings>(json);
                    
                    if (projectEmbeddings == null || projectEmbeddings.FileEmbeddings == null)
                    {
                        Debug.LogError("Failed to deserialize embeddings properly");
                        projectEmbeddings = new ProjectEmbeddings();
                    }
                    
                    UpdateEmbeddingStats();
                    Debug.Log($"Loaded embeddings for {projectEmbeddings.FileEmbeddings.Count} files");
                }
                else
                {
                    Debug.Log($"No embeddings found at {fullPath}");
                    projectEmbeddings = new ProjectEmbeddings();
                }
            }
            catch (Exception e)
            {
                Debug.LogError("Error loading embeddings: " + e.Message);
                projectEmbeddings = new ProjectEmbeddings();
            }
        }

        /// <summary>
        /// Writes the whole embedding set each time. FinishEmbedding calls it, and CreateEmbedding
        /// calls it again for vectors that arrive after that.
        /// </summary>
        void SaveEmbeddings()
        {
            try
            {
                string fullPath = Path.Combine(Application.dataPath, "..", EmbeddingsFilePath);
                string directory = Path.GetDirectoryName(fullPath);
                
                if (!Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                // Ensure all entries have valid embedding lists
                foreach (var emb in projectEmbeddings.FileEmbeddings)
                {
                    // Null vector lists are replaced with empty ones before writing, so every
                    // entry serializes with an Embedding array.
                    if (emb.Embedding == null)
                    {
                        emb.Embedding = new List<float>();
                    }
                }

                // Compact output keeps the file smaller, since each record holds a full vector.
                string json = JsonUtility.ToJson(projectEmbeddings, false);
                File.WriteAllText(fullPath, json);
                Debug.Log($"Saved embeddings for {projectEmbeddings.FileEmbeddings.Count} files to {fullPath}");
            }
            catch (Exception e)
            {
                Debug.LogError($"Error saving embeddings: {e.Message}\n{e.StackTrace}");
            }
        }

        void UpdateEmbeddingStats()
        {
            embeddingStats = $"Embedded: {projectEmbeddings.FileEmbeddings.Count}";
        }

        /// <summary>
        /// Draws the window. Each changed value is written to EditorPrefs on the frame it changes.
        /// GUI.enabled is reset to true after every button so later controls are not left disabled.
        /// </summary>
        void OnGUI()
        {
            GUILayout.Label("API Configuration", EditorStyles.boldLabel);
            string newUserApiKey = EditorGUILayout.TextField("User API Key", _userApiKey);
            // Every edit of the key field (each keystroke) saves the key and starts a new status
            // check.
            if (newUserApiKey != _userApiKey)
            {
                _userApiKey = newUserApiKey;
                EditorPrefs.SetString(UserApiKeyPrefKey, _userApiKey);
                CheckSubscriptionStatus(_userApiKey);
            }
            // Shown read-only; only CheckSubscriptionStatus sets the flag.
            EditorGUI.BeginDisabledGroup(true);
            EditorGUILayout.ToggleLeft("Subscription", _subscriptionEnabled);
            EditorGUI.EndDisabledGroup();
            EditorGUILayout.Space(10);
            
            GUILayout.Label("System Prompt", EditorStyles.boldLabel);
            
            EditorGUILayout.BeginHorizontal();
            // Refresh Index is disabled only during indexing; starting it during embedding or a
            // fine-tune build replaces fileIndex while those jobs are reading it.
            GUI.enabled = !isIndexing;
            if (GUILayout.Button("Refresh Index", GUILayout.Width(100)))
            {
                StartIndexing();
            }
            GUI.enabled = true;
            GUILayout.Label(indexStats, GUILayout.Width(80));
            Rect indexProgressRect = GUILayoutUtility.GetRect(100, 16, GUILayout.ExpandWidth(true));
            // When idle, the bar is drawn full with no label.
            EditorGUI.ProgressBar(indexProgressRect, isIndexing ? indexingProgress : 1f, isIndexing ? "Indexing..." : "");
            EditorGUILayout.EndHorizontal();
            
            // --- Fine-tune dataset ---
            EditorGUILayout.BeginHorizontal();
            // The fine-tune build waits until no indexing or embedding is running and the index
            // has at least one file.
            GUI.enabled = !isBuildingFineTune && !isIndexing && !isEmbedding && fileIndex.Files.Count > 0;
            if (GUILayout.Button("Build Fine-Tune Dataset", GUILayout.Width(160)))
                StartFineTuneBuild();
            GUI.enabled = true;
            Rect ftRect = GUILayoutUtility.GetRect(100, 16, GUILayout.ExpandWidth(true));
            EditorGUI.ProgressBar(ftRect, isBuildingFineTune ? fineTuneProgress : 1f, isBuildingFineTune ? "Preparing…" : "");
            EditorGUILayout.EndHorizontal();

            // --- Embeddings ---
            EditorGUILayout.BeginHorizontal();
            // Embedding waits the same way for indexing and fine-tune building to end.
            GUI.enabled = !isEmbedding && !isIndexing && !isBuildingFineTune && fileIndex.Files.Count > 0;
            if (GUILayout.Button("Build Embeddings", GUILayout.Width(160)))
                StartEmbedding();
            GUI.enabled = true;
            GUILayout.Label(embeddingStats, GUILayout.Width(100));
            Rect embRect = GUILayoutUtility.GetRect(100, 16, GUILayout.ExpandWidth(true));
            EditorGUI.ProgressBar(embRect, isEmbedding ? embeddingProgress : 1f, isEmbedding ? "Embedding..." : "");
            EditorGUILayout.EndHorizontal();

            // Ollama URL and CHANGE button (grayed if not available)
            EditorGUILayout.BeginHorizontal();
            // Alpha 1 shows the field at full strength when subscribed and alpha 0.5 dims it
            // otherwise; the colour is restored afterwards so later controls are unaffected.
            Color originalColor = GUI.color;
            if (_subscriptionEnabled) {
                GUI.color = new Color(originalColor.r, originalColor.g, originalColor.b, 1f);
                EditorGUILayout.TextField("Ollama URL", OllamaApiUrl, EditorStyles.textField);
            } else {
                GUI.color = new Color(originalColor.r, originalColor.g, originalColor.b, 0.5f);
                EditorGUILayout.LabelField("Ollama URL", OllamaApiUrl, EditorStyles.textField);
            }
            GUI.color = originalColor;
            // Opens an external web page in the browser.
            if (GUILayout.Button("CHANGE", GUILayout.Width(70)))
            {
                Application.OpenURL("https://dashboard.vendor.example");
            }
            EditorGUILayout.EndHorizontal();

            // System Prompt TextArea (grayed if not available)
            var areaStyle = new GUIStyle(EditorStyles.textArea) { wordWrap = true };
            // The scroll view holds only the prompt area, so long prompts scroll inside the
            // window.
            scroll = EditorGUILayout.BeginScrollView(scroll, GUILayout.ExpandHeight(true));
            Color originalColorPrompt = GUI.color;
            // The prompt can be edited only with an active subscription; each change is saved to
            // EditorPrefs at once.
            if (_subscriptionEnabled) {
                GUI.color = new Color(originalColorPrompt.r, originalColorPrompt.g, originalColorPrompt.b, 1f);
                var newPrompt = EditorGUILayout.TextArea(
                    prompt,
                    areaStyle,
                    GUILayout.ExpandHeight(true),
                    GUILayout.ExpandWidth(true));
                
                if (newPrompt != prompt)
                {
                    prompt = newPrompt;
                    EditorPrefs.SetString(SystemPromptPrefKey, prompt);
                }
            } else {
                GUI.color = new Color(originalColorPrompt.r, originalColorPrompt.g, originalColorPrompt.b, 0.5f);
                // Without a subscription the prompt is shown dimmed and cannot be edited.
                EditorGUI.BeginDisabledGroup(true);
                EditorGUILayout.TextArea(
                    prompt,
                    areaStyle,
                    GUILayout.ExpandHeight(true),
                    GUILayout.ExpandWidth(true));
                EditorGUI.EndDisabledGroup();
            }
            GUI.color = originalColorPrompt;
            EditorGUILayout.EndScrollView();
            
            GUILayout.Space(6);
        }

        /// <summary>
        /// Starts from the project root (the parent of Assets), so all folders there are scanned
        /// except those ShouldProcessDirectory rejects. The folder count runs synchronously over
        /// the whole tree before the first tick. The index is replaced with an empty one, so the
        /// saved file keeps the old list until FinishIndexing.
        /// </summary>
        void StartIndexing()
        {
            isIndexing = true;
            indexingProgress = 0;
            string projectRoot = Directory.GetParent(Application.dataPath).FullName;
            dirsToProcess.Clear();
            dirsToProcess.Add(projectRoot);

            // Used only as the progress denominator. Example: a root with two allowed subfolders,
            // one of which has one allowed child, gives 1 + 1 + (1 + 1) = 4.
            totalIndexingSteps = CountDirectories(projectRoot);
            currentIndexingStep = 0;

            // Initialize a fresh index
            fileIndex = new ProjectFileIndex();

            Debug.Log($"Starting to index project files. Found {totalIndexingSteps} directories.");
        }

        /// <summary>
        /// Recursive count that includes the given folder. If listing fails, the folder itself
        /// still counts but nothing below it does.
        /// </summary>
        int CountDirectories(string path)
        {
            int count = 1; // Count current directory
            try
            {
                var directories = Directory.GetDirectories(path);
                foreach (var dir in directories)
                {
                    if (ShouldProcessDirectory(dir))
                    {
                        count += CountDirectories(dir);
                    }
                }
            }
            catch (Exception e)
            {
                Debug.LogError($"Error counting directories in {path}: {e.Message}");
            }
            return count;
        }

        /// <summary>
        /// Matches by folder name at any depth, so a folder named Temp or Builds inside Assets is
        /// also skipped. The name comparisons are case-sensitive.
        /// </summary>
        bool ShouldProcessDirectory(string dir)
        {
            string dirName = Path.GetFileName(dir);
            // Skip hidden folders and special Unity folders
            return !dirName.StartsWith(".") && 
                   dirName != "Library" && 
                   dirName != "Temp" && 
                   dirName != "obj" && 
                   dirName != "Builds";
        }

        /// <summary>
        /// Dequeues one directory, adds its files (without .meta files) to the index, and queues
        /// its allowed subfolders.
        /// </summary>
        void ProcessNextDirectory()
        {
            if (dirsToProcess.Count == 0)
            {
                FinishIndexing();
                return;
            }

            string currentDir = dirsToProcess[0];
            dirsToProcess.RemoveAt(0);
            currentIndexingStep++;

            try
            {
                // Process files in the current directory
                var files = Directory.GetFiles(currentDir);
                foreach (var file in files)
                {
                    // Unity .meta files are left out of the index.
                    if (file.EndsWith(".meta", StringComparison.OrdinalIgnoreCase)) continue;
                    
                    fileIndex.Files.Add(new ProjectFile
                    {
                        Name = Path.GetFileName(file),
                        Path = GetRelativePath(file)
                    });
                }

                // Queue subdirectories
                var subDirs = Directory.GetDirectories(currentDir);
                // Subfolders use the same filter as CountDirectories, so the processed count
                // matches the precomputed total unless the tree changes during the run.
                foreach (var dir in subDirs)
                {
                    if (ShouldProcessDirectory(dir))
                    {
                        dirsToProcess.Add(dir);
                    }
                }

                UpdateIndexStats();
            }
            catch (Exception e)
            {
                // A failing directory still counts as a step, so progress can still reach the end.
                Debug.LogError($"Error processing directory {currentDir}: {e.Message}");
            }

            // Example: after 3 of 12 directories, progress is 0.25. The total is at least 1
            // because the root always counts.
            indexingProgress = (float)currentIndexingStep / totalIndexingSteps;
            // No Repaint() here, EditorUpdate now handles it
        }

        /// <summary>
        /// Strips the project root and any leading separator. Example: a root of /proj and a file
        /// at /proj/Assets/A.cs give Assets/A.cs.
        /// </summary>
        string GetRelativePath(string fullPath)
        {
            var projectRoot = Directory.GetParent(Application.dataPath).FullName;
            return fullPath.Replace(projectRoot, "").TrimStart(Path.DirectorySeparatorChar);
        }

        /// <summary>
        /// Saves first so the timestamp is set, then passes the finished index to
        /// ProjectIndexService.
        /// </summary>
        void FinishIndexing()
        {
            isIndexing = false;
            indexingProgress = 1f;
            UpdateIndexStats();
            SaveFileIndex();
            ProjectIndexService.UpdateIndex(fileIndex);
            Debug.Log($"File indexing complete. Indexed {fileIndex.Files.Count} files.");
            Repaint();
        }

        /// <summary>
        /// Example: a timestamp 30 hours old gives 30 &gt; 24 and is stale; exactly 24 hours is
        /// not. An empty or unparsable timestamp counts as stale.
        /// </summary>
        static bool IsIndexStaleStatic(string timestampUtc)
        {
            if (string.IsNullOrEmpty(timestampUtc)) return true;
            try
            {
                DateTime lastIndexed = DateTime.Parse(timestampUtc, null, System.Globalization.DateTimeStyles.RoundtripKind);
                TimeSpan timeElapsed = DateTime.UtcNow - lastIndexed;
                return timeElapsed.TotalHours > 24;
            }
            catch (FormatException)
            {
                Debug.LogWarning($"[Config.IsIndexStaleStatic] Could not parse timestamp: {timestampUtc}. Assuming stale.");
                return true;
            }
        }

        /// <summary>
        /// Instance wrapper so OnEnable can use the same rule as the static check.
        /// </summary>
        bool IsIndexStale(string timestampUtc) // Instance method can call static
        {
            return IsIndexStaleStatic(timestampUtc);
        }

        /// <summary>
        /// Rebuilds the list of valid files from the index on every call, then takes the slice for
        /// the current batch. Files are embedded in index order.
        /// </summary>
        void StartEmbedding()
        {
            if (fileIndex.Files.Count == 0)
            {
                Debug.LogWarning("No files have been indexed. Please refresh the index first.");
                return;
            }
            
            isEmbedding = true;
            embeddingProgress = 0;
            currentEmbeddingStep = 0;

            // Only reset the projectEmbeddings record if not processing in batches
            // or if this is the first batch
            if (!batchProcessing || currentBatch == 0)
            {
                // Existing entries are kept, so files that are not re-embedded keep their earlier
                // vectors.
                projectEmbeddings = projectEmbeddings ?? new ProjectEmbeddings();
                // DO NOT clear existing entries, we'll update them as we process
            }
            
            // Clear the list for this run only
            filesToEmbed.Clear();
            
            // Count only the files that will be processed in this batch
            totalEmbeddingSteps = 0;
            
            // First collect all valid (existing, non-empty) files
            List<string> validFiles = new List<string>();
            foreach (var file in fileIndex.Files)
            {
                string fullPath = Path.Combine(Directory.GetParent(Application.dataPath).FullName, file.Path);
                
                // Files must still exist, be non-empty and have a supported extension; entries
                // removed since indexing are skipped.
                if (File.Exists(fullPath) && !Directory.Exists(fullPath) && new FileInfo(fullPath).Length > 0 && IsSupportedFileType(file.Name))
                {
                    validFiles.Add(file.Path);
                }
            }
            
            // Apply batch filtering if enabled
            if (batchProcessing)
            {
                // Example: batchSize 1000, currentBatch 2 and 2500 valid files give startIndex
                // 2000 and count min(1000, 500) = 500, which covers files 2001–2500.
                int startIndex = currentBatch * batchSize;
                if (startIndex < validFiles.Count)
                {
                    int count = Math.Min(batchSize, validFiles.Count - startIndex);
                    filesToEmbed = validFiles.GetRange(startIndex, count);
                    Debug.Log($"Processing batch {currentBatch+1}: files {startIndex+1}-{startIndex+count} of {validFiles.Count}");
                }
                else
                {
                    // When the batch start is past the end, embedding stops here without
                    // FinishEmbedding, so nothing is saved on this path.
                    Debug.Log("All batches processed!");
                    currentBatch = 0;
                    isEmbedding = false;
                    return;
                }
            }
            else
            {
                filesToEmbed = validFiles;
            }
            
            // Also used as the progress denominator in ProcessNextFileEmbedding.
            totalEmbeddingSteps = filesToEmbed.Count;
            
            Debug.Log($"Starting to embed {totalEmbeddingSteps} files...");
        }
        
        /// <summary>
        /// Case-insensitive through ToLowerInvariant; a name with no extension gives an empty
        /// string and is rejected.
        /// </summary>
        bool IsSupportedFileType(string fileName)
        {
            string extension = Path.GetExtension(fileName).ToLowerInvariant();
            
            // List of supported extensions
            // We focus on code and text files that would contain meaningful content
            return extension == ".cs" || 
                   extension == ".js" || 
                   extension == ".ts" || 
                   extension == ".cpp" || 
                   extension == ".h" || 
                   extension == ".c" || 
                   extension == ".py" || 
                   extension == ".java" || 
                   extension == ".html" || 
                   extension == ".css" || 
                   extension == ".txt" || 
                   extension == ".md" || 
                   extension == ".json" || 
                   extension == ".xml" || 
                   extension == ".shader";
        }

        /// <summary>
        /// Saves the vectors that have arrived so far. Because CreateEmbedding is not awaited,
        /// replies for the last files may still be pending; CreateEmbedding saves those when they
        /// come in.
        /// </summary>
        void FinishEmbedding()
        {
            isEmbedding = false;
            embeddingProgress = 1f;
            UpdateEmbeddingStats();
            SaveEmbeddings();
            
            Debug.Log($"Embedding complete. Total: {projectEmbeddings.FileEmbeddings.Count} files");
            Repaint();

            // Continue with next batch if batch processing is enabled
            if (batchProcessing)
            {
                // The next-batch test counts all index entries, not only valid files. Example:
                // with 2500 entries and currentBatch 0, 1 × 1000 < 2500, so batch 1 starts right
                // away in this call; StartEmbedding itself stops once its start index passes the
                // number of valid files.
                int totalFiles = fileIndex.Files.Count;
                
                // If there are more files to process, continue with the next batch
                if ((currentBatch + 1) * batchSize < totalFiles)
                {
                    currentBatch++;
                    StartEmbedding();
                }
                else
                {
                    Debug.Log("All batches processed!");
                    currentBatch = 0;
                }
            }
        }

        /// <summary>
        /// Handles one file per tick. CreateEmbedding is started without awaiting, so several
        /// requests may be in flight at once.
        /// </summary>
        void ProcessNextFileEmbedding()
        {
            if (filesToEmbed.Count == 0)
            {
                FinishEmbedding();
                return;
            }

            string currentFile = filesToEmbed[0];
            filesToEmbed.RemoveAt(0);
            currentEmbeddingStep++;

            try
            {
                string content = File.ReadAllText(Path.Combine(Directory.GetParent(Application.dataPath).FullName, currentFile));
                
                // Skip empty or trivially short files
                if (string.IsNullOrWhiteSpace(content) || content.Length < 10)
                {
                    // Progress is updated here because the early return skips the update at the
                    // end; files shorter than 10 characters get no record.
                    embeddingProgress = (float)currentEmbeddingStep / totalEmbeddingSteps;
                    return;
                }
                
                // Create embedding for this file
                CreateEmbedding(currentFile, content);
            }
            catch (Exception e)
            {
                // A read error is logged and the file still counts as a step.
                Debug.LogError($"Error processing file {currentFile}: {e.Message}");
            }

            embeddingProgress = (float)currentEmbeddingStep / totalEmbeddingSteps;
        }

        /// <summary>
        /// Runs as async void, so its own try/catch is the only place its exceptions are handled.
        /// The code after the await changes the shared embedding state when the reply arrives.
        /// </summary>
        async void CreateEmbedding(string filePath, string content)
        {
            try
            {
                // Limit content size for embedding
                const int maxLength = 8192;
                string truncated = content;
                
                // Content up to 8192 characters is sent whole; longer content is reduced by
                // ExtractImportantCodeParts.
                if (content.Length > maxLength)
                {
                    // Use smart content extraction for large files
                    truncated = ExtractImportantCodeParts(content, filePath);
                }
                
                // Create embedding record
                var embedding = new FileEmbedding
                {
                    Path = filePath,
                    Name = Path.GetFileName(filePath),
                    TextLength = content.Length,
                    LastUpdated = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")
                };
                
                // Get embedding vector
                var vec = await OllamaApi.GetEmbeddingAsync("all-minilm:latest", truncated);
                
                // Only a non-empty vector is stored; on failure any older record for the file
                // stays as it was.
                if (vec != null && vec.Count > 0)
                {
                    embedding.Embedding = vec;
                    UpsertEmbedding(embedding);
                    UpdateEmbeddingStats();
                    // While embedding is still flagged as running, the save is left to
                    // FinishEmbedding.
                    if (!isEmbedding) SaveEmbeddings(); // Answered after FinishEmbedding saved
                }
                else
                {
                    Debug.LogError($"Failed to get embedding for {filePath}");
                }
            }
            catch (Exception e)
            {
                Debug.LogError($"Exception during embedding creation for {filePath}: {e.Message}");
            }
        }

        // Smart code extraction that prioritizes important parts like class definitions and signatures
        string ExtractImportantCodeParts(string content, string filePath)
        {
            // Builds a shortened text of at most 8192 characters. Code files keep header and
            // declaration-like lines, then a slice from the start and the middle; other files keep
            // their start plus a middle section.
            StringBuilder sb = new StringBuilder();
            string extension = Path.GetExtension(filePath).ToLowerInvariant();
            
            // For code files, try to extract important parts
            if (extension == ".cs" || extension == ".java" || extension == ".cpp" || extension == ".h")
            {
                // Extract important parts of C#/Java/C++ files
                
                // 1. Get namespace/package/import declarations
                string[] lines = content.Split('\n');
                // Block-comment state carries across lines until a trimmed line ends with the
                // closing marker.
                bool inBlockComment = false;
                
                // 2. Organize structure:
                // - Keep file header (imports, namespace)
                // - Keep class declarations and method signatures
                
                foreach (string line in lines)
                {
                    string trimmedLine = line.Trim();
                    
                    // Track block comments
                    if (trimmedLine.StartsWith("/*"))
                    {
                        // A one-line block comment that opens and closes on the same line sets and
                        // clears the flag in one pass and is skipped.
                        inBlockComment = true;
                    }
                    
                    if (inBlockComment)
                    {
                        if (trimmedLine.EndsWith("*/"))
                        {
                            inBlockComment = false;
                        }
                        // Skip block comments
                        continue;
                    }
                    
                    // Skip single-line comments to save space
                    if (trimmedLine.StartsWith("//"))
                    {
                        continue;
                    }
                    
                    // Keep important lines
                    if (trimmedLine.StartsWith("using ") ||
                        trimmedLine.StartsWith("import ") ||
                        trimmedLine.StartsWith("namespace ") ||
                        trimmedLine.StartsWith("class ") ||
                        trimmedLine.StartsWith("struct ") ||
                        trimmedLine.StartsWith("enum ") ||
                        trimmedLine.StartsWith("interface ") ||
                        trimmedLine.Contains(" class ") ||
                        trimmedLine.Contains(" interface ") ||
                        trimmedLine.Contains(" enum ") ||
                        trimmedLine.Contains(" void ") ||
                        trimmedLine.Contains(" public ") ||
                        trimmedLine.Contains(" private ") ||
                        trimmedLine.Contains(" protected ") ||
                        trimmedLine.Contains(" static ") ||
                        trimmedLine.Contains(" function "))
                    {
                        // The untrimmed line is appended, which keeps its indentation. Keeping is
                        // decided by plain prefix and substring tests on the trimmed text.
                        sb.AppendLine(line);
                    }
                    
                    // Stop if we have enough context
                    if (sb.Length > 6000)
                    {
                        // The line scan stops after about 6000 characters, which leaves room for
                        // the slices below.
                        break;
                    }
                }
                
                // If there's still space, include some of the actual implementation
                if (sb.Length < 7000)
                {
                    // Only runs when the kept lines total under 7000 characters.
                    sb.AppendLine("\n// Additional content:");
                    
                    // Take beginning portion of the file
                    int remainingSpace = 8000 - sb.Length;
                    
                    // Example: 4000 characters kept gives remainingSpace 4000, so the first 2000
                    // characters of the file are added.
                    if (content.Length > remainingSpace/2)
                    {
                        sb.AppendLine(content.Substring(0, remainingSpace/2));
                    }
                    
                    // Try to add an interesting middle section if file is large enough
                    if (content.Length > 5000 && remainingSpace > 1000)
                    {
                        // Example: a 20000-character file gives a 1000-character slice starting at
                        // 9500.
                        int midStartPoint = Math.Max(content.Length/2 - 500, 0);
                        int midLength = Math.Min(1000, content.Length - midStartPoint);
                        sb.AppendLine(content.Substring(midStartPoint, midLength));
                    }
                }
            }
            else
            {
                // For non-code files, take beginning and middle
                int beginLength = Math.Min(content.Length, 4000);
                // Example: a 10000-character text file keeps characters 0–3999; since 10000 >
                // 8000, it also adds 4000 characters starting at 3000.
                sb.Append(content.Substring(0, beginLength));
                
                if (content.Length > beginLength * 2)
                {
                    // Add middle section
                    int midStart = content.Length/2 - 2000;
                    sb.Append("\n...\n");
                    sb.Append(content.Substring(midStart, 4000));
                }
            }
            
            // Final cap, so the returned text never exceeds the same 8192-character limit
            // CreateEmbedding uses.
            return sb.Length > 8192 ? sb.ToString().Substring(0, 8192) : sb.ToString();
        }

        /// <summary>
        /// Updates the stored embedding or adds a new one.
        /// </summary>
        void UpsertEmbedding(FileEmbedding newEmb)
        {
            // Matching is by exact path string, so the same file under a different path form
            // becomes a separate entry.
            int existingIndex = projectEmbeddings.FileEmbeddings.FindIndex(e => e.Path == newEmb.Path);
            if (existingIndex >= 0)
            {
                projectEmbeddings.FileEmbeddings[existingIndex] = newEmb;
            }
            else
            {
                projectEmbeddings.FileEmbeddings.Add(newEmb);
            }
        }

        /*-------------------------------------------------------------------------
          FINE-TUNE BUILDER – only writes JSONL, never trains
        -------------------------------------------------------------------------*/
        void StartFineTuneBuild()
        {
            // Covers every index entry, with no file-type filter, unlike embedding.
            isBuildingFineTune = true;
            fineStep = 0;
            fineTotal = fileIndex.Files.Count;
            fineTuneProgress = 0f;

            /* ensure empty JSONL */
            var fullPath = Path.Combine(Application.dataPath, "..", FineTuneJsonlPath);
            string directory = Path.GetDirectoryName(fullPath);
            if (!Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }
            // Truncating at the start keeps rows from an earlier build out, since rows are then
            // appended one per file.
            File.WriteAllText(fullPath, ""); // Clear file at start

            Debug.Log("[WelteVia] Fine-tune dataset building started → " + fullPath);
        }

        void ProcessNextFineTuneFile()
        {
            // Guards against being called after the last entry, so fineStep never indexes past the
            // list.
            if (fineStep >= fineTotal) return;
            var pf = fileIndex.Files[fineStep];
            fineStep++;

            try
            {
                string truePath = Path.Combine(Directory.GetParent(Application.dataPath).FullName, pf.Path);

                // Missing and blank files add no row but still count as a step.
                if (!File.Exists(truePath))
                    return;
                    
                string raw = File.ReadAllText(truePath);

                /* skip empty files */
                if (string.IsNullOrWhiteSpace(raw))
                    return;

                /* escape + strip bad control chars */
                raw = SanitizeForJsonl(raw);

                /* build JSON row */
                string jsonLine = "{ \"text\": \"" + raw + "\" }";

                // Each row is appended with its own open and close of the file, one JSON object
                // per line.
                File.AppendAllText(Path.Combine(Application.dataPath, "..", FineTuneJsonlPath), jsonLine + "\n");
            }
            catch (Exception e)
            {
                Debug.LogError($"[WelteVia] Fine-tune file error ({pf.Path}): {e.Message}");
            }

            // Example: 50 of 200 entries done gives 0.25.
            fineTuneProgress = (float)fineStep / fineTotal;
        }

        /// <summary>
        /// The flag is cleared before the first await, so EditorUpdate does not call this again
        /// while the context-size lookup is pending.
        /// </summary>
        async void FinishFineTuneBuild()
        {
            isBuildingFineTune = false;
            fineTuneProgress = 1f;
            string jsonlPath     = Path.Combine(Application.dataPath, "..", FineTuneJsonlPath);
            string modelfileFullPath = Path.Combine(Application.dataPath, "..", ModelfilePath);
            
            string baseModelName = "";
            // GetWindow opens or focuses that window; its selected model wins over the stored
            // preference.
            WelteViaWindow welteViaWindow = GetWindow<WelteViaWindow>();
            if (welteViaWindow != null && welteViaWindow.GetSelectedModelName(out string selectedModel))
            {
                baseModelName = selectedModel;
            }
            else
            {
                baseModelName = EditorPrefs.GetString("WelteVia_SelectedModel", "codellama:7b"); // Fallback
            }

            // 8192 is used unless the lookup returns a positive token count.
            int contextTokens = 8192;
            if (!string.IsNullOrEmpty(baseModelName))
            {
                int fetchedTokens = await OllamaApi.GetModelContextTokensAsync(baseModelName);
                if (fetchedTokens > 0)
                {
                    contextTokens = fetchedTokens;
                    Debug.Log($"[WelteVia] Using context window size from base model '{baseModelName}': {contextTokens} tokens.");
                }
                else
                {
                    Debug.LogWarning($"[WelteVia] Could not retrieve context window for base model '{baseModelName}'. Defaulting to {contextTokens} tokens for Modelfile.");
                }
            }
            else
            {
                 Debug.LogWarning("[WelteVia] Could not determine base model name. Defaulting context window to 8192 tokens for Modelfile.");
            }

            // Each triple quote in the prompt becomes three escaped quotes, so the prompt's own
            // text does not contain a bare triple quote inside the triple-quoted SYSTEM block.
            string escapedUserSystemPrompt = prompt.Replace("\"\"\"", "\\\"\\\"\\\""); 
            
            // The Modelfile names the base model, adds the prompt as SYSTEM text, fixes
            // temperature at 0.02 and sets num_ctx to the context size found above.
            string modelfileContent =
                "FROM " + baseModelName + "\n\n" +
                "# Project code knowledge base model\n" +
                "SYSTEM \"\"\"" + escapedUserSystemPrompt + "\"\"\"\n\n" +
                "# Parameters for inference\n" +
                "PARAMETER temperature 0.02\n" +
                $"PARAMETER num_ctx {contextTokens}\n";
            string modelfileDirectory = Path.GetDirectoryName(modelfileFullPath);
            if (!Directory.Exists(modelfileDirectory))
            {
                Directory.CreateDirectory(modelfileDirectory);
            }
            // Overwritten on every build; the JSONL dataset is not referenced by this file.
            File.WriteAllText(modelfileFullPath, modelfileContent);

            Debug.Log($"[WelteVia] Fine-tune dataset ready: {jsonlPath}");
            Debug.Log($"[WelteVia] Modelfile created at: {modelfileFullPath} using base model: {baseModelName} with num_ctx: {contextTokens}");
            Debug.Log("[WelteVia] To create your model, do ONE of the following options:\n");
            Debug.Log($"OPTION 1 - Use a modified Modelfile (recommended):\n1. Edit {ModelfilePath} in a text editor\n2. Add sample code and comments using MESSAGE blocks\n3. Run: ollama create solnotix-model -f {ModelfilePath}");
            Debug.Log("OPTION 2 - Use LLaMA.cpp format (advanced):\n1. Convert the JSONL to LLaMA.cpp format\n2. Use external tools for fine-tuning\n3. Import the resulting model with: ollama create solnotix-model --from llama2");
            Debug.Log("For detailed fine-tuning instructions, see: https://github.com/ollama/ollama/blob/main/docs/modelfile.md");
        }

        // Escape newlines/quotes & truncate extremely long blobs
        static string SanitizeForJsonl(string src)
        {
            // first escape backslashes
            src = src.Replace("\\", "\\\\")
                     .Replace("\"", "\\\"")
                     .Replace("\n", "\\n")
                     .Replace("\r", "\\r")
                     .Replace("\t", "\\t");
            // strip NULs & other low-control chars that JsonUtility can't parse
            src = Regex.Replace(src, @"[\u0000-\u0008\u000B\u000C\u000E-\u001F]", "");
            /* truncate ridiculously large lines to 16 000 chars to avoid tokenizer death */
            if (src.Length > 16000)
            src = src.Substring(0, 16000).TrimEnd('\\'); // no half escape before the closing quote
            // Backslashes are escaped before the other characters, otherwise the backslashes added
            // for quotes and newlines would be doubled: a"b must become a\"b, not a\\"b. Other
            // control characters are removed, and the result is capped at 16000 characters.
            return src;
        }

        /// <summary>
        /// Returns the user-entered system prompt from the WelteVia editor.
        /// </summary>
        public static string GetSystemPrompt()
        {
            // Returns an empty string until OnEnable has stored the default prompt at least once.
            return EditorPrefs.GetString(SystemPromptPrefKey, "");
        }

        /// <summary>
        /// Returns the stored key, or an empty string if none has been entered.
        /// </summary>
        public static string GetUserApiKey() { return EditorPrefs.GetString(UserApiKeyPrefKey, ""); }

        // Checks the subscription status for the given API key
        private async void CheckSubscriptionStatus(string apiKey)
        {
            // An empty key turns the subscription off without a request.
            if (string.IsNullOrEmpty(apiKey))
            {
                _subscriptionEnabled = false;
                EditorPrefs.SetBool(SubscriptionPrefKey, false);
                Repaint();
                return;
            }

            // The key forms the last path segment of the status address.
            string statusCheckUrl = $"{WelteViaProxyBaseUrl}/api-key-status/{apiKey}";
            using (UnityWebRequest request = UnityWebRequest.Get(statusCheckUrl))
            {
                var asyncOp = request.SendWebRequest();
                // Yields between polls so the editor keeps running while the request is pending.
                while (!asyncOp.isDone)
                    await System.Threading.Tasks.Task.Yield();
                // Any network or HTTP error counts as no subscription.
                if (request.isNetworkError || request.isHttpError)
                {
                    Debug.LogWarning("[Config] Subscription check failed: " + request.error);
                    _subscriptionEnabled = false;
                    EditorPrefs.SetBool(SubscriptionPrefKey, false);
                }
                else
                {
                    try
                    {
                        var text = request.downloadHandler.text;
                        if (!string.IsNullOrEmpty(text) && text.Contains("subscriptionStatus"))
                        {
                            // Takes the word value of subscriptionStatus, quoted with single or
                            // double quotes. Example: "subscriptionStatus": "active" enables the
                            // subscription; any other value, such as "expired", disables it.
                            var match = System.Text.RegularExpressions.Regex.Match(text, "subscriptionStatus\"\\s*:\\s*['\\\"](\\w+)['\\\"]");
                            if (match.Success && match.Groups[1].Value == "active")
                            {
                                _subscriptionEnabled = true;
                                EditorPrefs.SetBool(SubscriptionPrefKey, true);
                            }
                            else
                            {
                                _subscriptionEnabled = false;
                                EditorPrefs.SetBool(SubscriptionPrefKey, false);
                            }
                        }
                        else
                        {
                            _subscriptionEnabled = false;
                            EditorPrefs.SetBool(SubscriptionPrefKey, false);
                        }
                    }
                    catch (Exception ex)
                    {
                        Debug.LogWarning("[Config] Error parsing subscription status: " + ex.Message);
                        _subscriptionEnabled = false;
                        EditorPrefs.SetBool(SubscriptionPrefKey, false);
                    }
                }
            }
            // Repaints so the toggle and the prompt's editable state show the new result.
            Repaint();
        }

        /// <summary>
        /// Base address for the status check; CheckSubscriptionStatus appends the key path to it.
        /// </summary>
        public static string WelteViaProxyBaseUrl = "https://api.vendor.example/api/weltevia";

        /// <summary>
        /// Unlike the other data, this lives inside Assets; each read creates the folder if it is
        /// missing.
        /// </summary>
        public static string ChatHistoryDirectory
        {
            get
            {
                var path = Path.Combine(Application.dataPath, "WelteVia", "Data", "ChatHistory");
                if (!Directory.Exists(path))
                    Directory.CreateDirectory(path);
                return path;
            }
        }

        /// <summary>
        /// Set by StartIndexing from CountDirectories and used as the indexing progress
        /// denominator.
        /// </summary>
        private int totalIndexingSteps = 0;
    }

}
