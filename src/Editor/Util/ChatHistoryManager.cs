/*
 * Stores chat conversations as JSON files under Assets/WelteVia/Data/ChatHistory, one file per
 * conversation id, and keeps the current id in an EditorPrefs key. Save writes that key before it
 * checks for messages, so a new, empty conversation becomes current without getting a file. Load
 * rebuilds a History from its file and passes each assistant message to a caller's callback, which
 * fills CodeBlocks. Listing scans the folder for GUID-named files and keeps the newest ten. The
 * dropdown turns that list into a context menu whose items call back into the caller's loader.
 */
using UnityEditor;
using UnityEngine;
using System.IO;
using System;
using System.Linq;

namespace WelteVia
{
    static class ChatHistoryManager
    {
        /// <summary>
        /// Save and Load both write this key, so it holds the id of whichever conversation was
        /// saved or loaded last.
        /// </summary>
        private const string CurrentConversationIdPrefKey = "WelteVia_CurrentConversationId";

        // Saves the provided history object to file and updates the pref key for the *current* ID.
        public static void SaveConversationHistory(History currentHistory)
        {
            // A null history or empty id returns before touching prefs, so the stored current id
            // stays as it was.
            if (currentHistory == null || string.IsNullOrEmpty(currentHistory.ConversationId))
            {
                Debug.LogError("[ChatHistoryManager.Save] Cannot save. Current history or ConversationId is null/empty.");
                return;
            }

            // Save the ID that *should* represent the current state in the pref key
            EditorPrefs.SetString(CurrentConversationIdPrefKey, currentHistory.ConversationId);

            // Only save to file if there are messages
            if (currentHistory.Messages.Count == 0)
            {
                // With no messages, the id is still recorded as current but no file is written, so
                // Load for that id later finds no file and returns false.
                return;
            }

            try
            {
                // Load and List build the same path; if they diverge, saved files will no longer
                // be found.
                string historyDir = Path.Combine(Application.dataPath, "WelteVia", "Data", "ChatHistory");
                if (!Directory.Exists(historyDir))
                {
                    Directory.CreateDirectory(historyDir);
                }

                // The id goes into the file name unchanged, e.g. id X becomes history_X.json; List
                // keeps only names whose id part parses as a GUID.
                string filename = "history_" + currentHistory.ConversationId + ".json";
                string fullPath = Path.Combine(historyDir, filename);
                // Only the id and messages are handed to the Conversation, so code blocks are
                // rebuilt by Load through its callback rather than read back from disk.
                string jsonToSave = JsonUtility.ToJson(new Conversation(currentHistory.ConversationId, currentHistory.Messages), true);
                // Any earlier file for the same id is overwritten.
                File.WriteAllText(fullPath, jsonToSave);

            }
            catch (Exception e)
            {
                // Write failures are only logged, and the pref set above keeps the new id.
                Debug.LogError($"[ChatHistoryManager.Save] Error saving conversation history to file: {e.Message}\n{e.StackTrace}");
            }
        }

        // Loads a specific history by ID. Populates CodeBlocks. Returns true on success.
        public static bool LoadConversationHistory(string conversationId, out History loadedHistory, Action<string, History> processMessageForCodeSnippetsCallback)
        {
            // It is assigned first so that every false return leaves the out value null.
            loadedHistory = null;
            if (string.IsNullOrEmpty(conversationId))
            {
                Debug.LogError("[ChatHistoryManager.Load] Conversation ID is null or empty.");
                return false;
            }

            try
            {
                string historyDir = Path.Combine(Application.dataPath, "WelteVia", "Data", "ChatHistory");
                string filename = "history_" + conversationId + ".json";
                string fullPath = Path.Combine(historyDir, filename);

                // A missing file logs a warning and falls through to return false.
                if (File.Exists(fullPath))
                {
                    string jsonContent = File.ReadAllText(fullPath);
                    Conversation loadedConvo = JsonUtility.FromJson<Conversation>(jsonContent);

                    // A result without a message list is rejected, but an empty list still loads.
                    if (loadedConvo != null && loadedConvo.Messages != null)
                    {
                        // The id is taken from the file contents, not the argument, and that is
                        // the value later stored in the pref.
                        loadedHistory = new History(loadedConvo.ConversationId); // Use History's constructor
                        loadedHistory.Messages = loadedConvo.Messages; // Directly assign serializable messages field
                        // This clears any code blocks the History starts with, so only those found
                        // by the callback remain.
                        loadedHistory.CodeBlocks.Clear(); // Ensure clean state

                        // Process loaded history for code blocks
                        foreach (ChatMessage message in loadedHistory.Messages)
                        {
                            // Process only assistant messages for code blocks
                            if (message.role == "assistant" && !string.IsNullOrEmpty(message.content))
                            {
                                // The callback gets the History being built so it can add to its
                                // CodeBlocks; with a null callback they stay empty.
                                processMessageForCodeSnippetsCallback?.Invoke(message.content, loadedHistory);
                            }
                        }

                        // Update current conversation ID pref after successful load
                        EditorPrefs.SetString(CurrentConversationIdPrefKey, loadedHistory.ConversationId);
                        // The pref changes only on a successful load; every failure leaves it
                        // untouched.
                        return true;
                    }
                    else
                    {
                        Debug.LogError($"[ChatHistoryManager.Load] Failed to deserialize conversation or messages are null from: {fullPath}");
                    }
                }
                else
                {
                    Debug.LogWarning($"[ChatHistoryManager.Load] History file not found: {fullPath}");
                }
            }
            catch (Exception e)
            {
                Debug.LogError($"[ChatHistoryManager.Load] Error loading conversation history (ID: {conversationId}): {e.Message}\n{e.StackTrace}");
            }

            // Every failure path, including a caught exception, ends here.
            return false; // Failed to load
        }

        public static History StartNewConversation()
        {
            History newHistory = new History();
            // Saving right away records the new id as current; Save writes a file only once the
            // history has messages.
            SaveConversationHistory(newHistory);
            return newHistory;
        }

        public static System.Collections.Generic.List<ConversationMetadata> ListSavedConversations()
        {
            System.Collections.Generic.List<ConversationMetadata> conversations = new System.Collections.Generic.List<ConversationMetadata>();
            try
            {
                string historyDir = Path.Combine(Application.dataPath, "WelteVia", "Data", "ChatHistory");
                if (Directory.Exists(historyDir))
                {
                    // Directory.GetFiles matches the pattern against file names in this folder
                    // only, not subfolders.
                    foreach (string file in Directory.GetFiles(historyDir, "history_*.json"))
                    {
                        try
                        {
                            string fileName = Path.GetFileNameWithoutExtension(file);
                            if (fileName.StartsWith("history_"))
                            {
                                string conversationId = fileName.Substring("history_".Length);
                                // Basic GUID validation
                                if (Guid.TryParse(conversationId, out _))
                                {
                                    // A name such as history_notes.json passes the prefix check
                                    // but fails the GUID parse, so it is skipped.
                                    FileInfo fileInfo = new FileInfo(file);
                                    // The label is the file's local write time to the second, so
                                    // two files saved in the same second show identical labels.
                                    conversations.Add(new ConversationMetadata
                                    {
                                        ConversationId = conversationId,
                                        FilePath = file,
                                        LastModified = fileInfo.LastWriteTime,
                                        DisplayName = fileInfo.LastWriteTime.ToString("yyyy-MM-dd HH:mm:ss")
                                    });
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // A file that throws is logged and skipped, and the rest are still
                            // listed.
                            Debug.LogWarning($"[ChatHistoryManager.List] Error processing file {file}: {ex.Message}");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Debug.LogError($"[ChatHistoryManager.List] Error listing saved conversations: {ex.Message}");
            }

            // Comparing y to x reverses the default order, so the newest file comes first.
            conversations.Sort((x, y) => y.LastModified.CompareTo(x.LastModified));
            // Files beyond the newest ten stay on disk but cannot be picked from the menu.
            return conversations.Take(10).ToList(); // Limit to last 10
        }

        public static void ShowHistoryDropdown(Func<string, bool> loadConversationCallback, Action startNewConversationCallback)
        {
            var conversations = ListSavedConversations();

            if (conversations.Count == 0)
            {
                EditorUtility.DisplayDialog("No History", "No saved conversations found.", "OK");
                return;
            }

            GenericMenu menu = new GenericMenu();

            // Add conversations
            foreach (var convo in conversations)
            {
                // Each lambda captures its own convo, because a C# foreach variable is scoped to
                // each iteration.
                menu.AddItem(new GUIContent(convo.DisplayName), false, () =>
                {
                    // The caller's loader decides success, for example by calling
                    // LoadConversationHistory.
                    if (loadConversationCallback(convo.ConversationId))
                    {
                        Debug.Log($"[UI] Switched to conversation: {convo.ConversationId}");
                    }
                    else
                    {
                        EditorUtility.DisplayDialog("Load Error", $"Failed to load conversation: {convo.DisplayName}", "OK");
                        // After a failed load, the user is moved to a fresh chat instead of being
                        // left on the previous one.
                        startNewConversationCallback?.Invoke(); // Fallback to new chat
                    }
                });
            }

            // ShowAsContext opens the menu at the mouse position.
            menu.ShowAsContext();
        }
    }

    // A saved conversation as listed in the history popup
    internal class ConversationMetadata
    {
        public string ConversationId;
        public string FilePath;
        /// <summary>
        /// ListSavedConversations sorts on this field, newest first.
        /// </summary>
        public DateTime LastModified;
        public string DisplayName;
    }
}
