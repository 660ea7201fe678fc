/*
 * Keeps an in-memory map from bare file name to absolute project path. The map is filled either
 * lazily from a JSON index on disk or directly from a freshly built index. Lookup methods call
 * EnsureInitialized first, so the first query triggers the disk load. ClearIndex resets the flag,
 * so the next query loads from disk again. Because entries are keyed by name alone, files with the
 * same name in different folders collapse into one entry, and the last one written wins.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using static WelteVia.Config; // For ProjectFileIndex and ProjectFile

namespace WelteVia
{
    public static class ProjectIndexService
    {
        /// <summary>
        /// Keys ignore case, so "Player.cs" and "player.cs" resolve to the same entry.
        /// </summary>
        private static Dictionary<string, string> _filePathLookup = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private static bool _isInitialized = false;
        /// <summary>
        /// This path is relative to the project root, not to Assets, so LoadIndexFromFile climbs
        /// one level up from Application.dataPath to reach it.
        /// </summary>
        private static readonly string IndexFilePath = Path.Combine("Library/WelteVia", "FileIndex.json");

        public static bool IsInitialized => _isInitialized;

        // Method to ensure the index is loaded. Called on demand.
        public static void EnsureInitialized()
        {
            if (!_isInitialized)
            {
                LoadIndexFromFile();
            }
        }

        private static void LoadIndexFromFile()
        {
            // Clearing first keeps a reload from mixing stale entries with those read from the
            // file.
            _filePathLookup.Clear();
            string fullIndexPath = Path.Combine(Application.dataPath, "..", IndexFilePath); // IndexFilePath is relative to project root

            if (File.Exists(fullIndexPath))
            {
                try
                {
                    string json = File.ReadAllText(fullIndexPath);
                    ProjectFileIndex loadedIndex = JsonUtility.FromJson<ProjectFileIndex>(json);
                    if (loadedIndex != null && loadedIndex.Files != null)
                    {
                        foreach (var file in loadedIndex.Files)
                        {
                            // Ensure path is absolute and normalized
                            string absolutePath = Path.Combine(Directory.GetParent(Application.dataPath).FullName, file.Path).Replace('\\', '/');
                            _filePathLookup[file.Name] = absolutePath;
                        }
                        Debug.Log($"[ProjectIndexService] Loaded {loadedIndex.Files.Count} files into in-memory lookup.");
                    }
                }
                catch (Exception ex)
                {
                    Debug.LogError($"[ProjectIndexService] Error loading file index into memory: {ex.Message}");
                }
            }
            else
            {
                Debug.LogWarning($"[ProjectIndexService] Index file not found. In-memory lookup will be empty until index is built.");
            }
            // This is set even when the file is missing or parsing fails, so a failed load is not
            // retried until ClearIndex runs.
            _isInitialized = true;
        }

        // Called after the file index has been rebuilt
        public static void UpdateIndex(ProjectFileIndex fileIndex)
        {
            // Replaces rather than merges: names absent from the new index stop resolving.
            _filePathLookup.Clear();
            if (fileIndex != null && fileIndex.Files != null)
            {
                foreach (var file in fileIndex.Files)
                {
                    string absolutePath = Path.Combine(Directory.GetParent(Application.dataPath).FullName, file.Path).Replace('\\', '/');
                    _filePathLookup[file.Name] = absolutePath;
                }
                Debug.Log($"[ProjectIndexService] In-memory index updated with {fileIndex.Files.Count} files.");
            }
            _isInitialized = true;
        }

        // Method to resolve filename to path
        public static bool TryGetFullPath(string fileName, out string fullPath)
        {
            EnsureInitialized(); // Make sure it's loaded
            // On a miss this returns false and leaves fullPath null. The key must be the bare file
            // name, not a path.
            return _filePathLookup.TryGetValue(fileName, out fullPath);
        }

        // Clear the index (useful if it needs to be rebuilt)
        public static void ClearIndex()
        {
            _filePathLookup.Clear();
            _isInitialized = false;
            Debug.Log("[ProjectIndexService] In-memory index cleared.");
        }

        // Method to print all indexed files for debugging
        public static void PrintAllIndexedFiles()
        {
            EnsureInitialized();
            Debug.Log($"[ProjectIndexService] Indexed files ({_filePathLookup.Count}):");
            foreach (var kvp in _filePathLookup)
            {
                Debug.Log($"Indexed: {kvp.Key} => {kvp.Value}");
            }
        }

        // Method to get all indexed file names
        public static IEnumerable<string> GetAllIndexedFileNames()
        {
            EnsureInitialized();
            // This is the dictionary's live key collection, not a copy, so clearing or updating
            // the index while a caller enumerates it makes the enumeration throw.
            return _filePathLookup.Keys;
        }
    }
}
