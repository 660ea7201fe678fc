/*
 * Describes the active Unity scene as text, both for logging and for an AI prompt.
 * ListSceneObjects walks the hierarchy depth-first from each root. It logs each object's
 * slash-joined path with its component type names, adds up the length of each distinct C# script
 * file attached, and logs size estimates followed by the prompt text. That prompt text comes from
 * GenerateSceneDescriptionForPrompt, which walks the scene again and turns each object's full path
 * into indices into one shared word list, serialized as JSON after a format explanation. Further
 * helpers emit one JSON array per object with its components and active flags, or log the word
 * index with character and token counts.
 */
using System;
using System.Text;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEditor;

namespace WelteVia
{
    internal static class SceneManagerUtils
    {
        /// <summary>
        /// Shared across calls. BuildSceneDescriptionRecursive sets it the first time it runs, and
        /// nothing in this class resets it.
        /// </summary>
        private static bool isLogSent = false;

        /// <summary>
        /// Only logs and returns nothing. The character and token figures cover the component
        /// listing, while the script total is a separate sum of file lengths.
        /// </summary>
        public static void ListSceneObjects()
        {
            Scene activeScene = SceneManager.GetActiveScene();
            // A scene that is invalid or not loaded has no usable root objects, so the method
            // stops after one message.
            if (!activeScene.IsValid() || !activeScene.isLoaded)
            {
                Debug.Log($"WelteViaWindow: No active scene loaded or scene is invalid.");
                return;
            }

            Debug.Log($"WelteViaWindow: Listing all GameObjects, components, and script lengths in scene '{activeScene.name}'...");
            GameObject[] rootObjects = activeScene.GetRootGameObjects();

            StringBuilder sceneDescription = new StringBuilder();
            long currentTotalScriptsLength = 0;
            // Holds the scripts already counted, so a script attached to many objects adds its
            // file length once for the whole scene, not once per object.
            HashSet<MonoScript> processedScripts = new HashSet<MonoScript>();

            if (rootObjects.Length == 0)
            {
                Debug.Log("WelteViaWindow: No root GameObjects found in the scene.");
            }
            else
            {
                foreach (GameObject root in rootObjects)
                {
                    // The root's own name starts the path, and each child appends "/name" below
                    // it.
                    FindComponentsAndScriptsRecursive(root.transform, root.name, sceneDescription, ref currentTotalScriptsLength, processedScripts);
                }
            }

            int sceneDescCharCount = sceneDescription.ToString().Length;
            // A rough estimate at 1.9 characters per token, rounded up: 190 characters give 100
            // tokens and 191 give 101.
            int estimatedSceneDescTokens = Mathf.CeilToInt(sceneDescCharCount / 1.9f);

            Debug.Log("WelteViaWindow: ---- Scene Description Summary ----");
            Debug.Log($"WelteViaWindow: Total Characters (GameObject/Component List): {sceneDescCharCount}");
            Debug.Log($"WelteViaWindow: Estimated Tokens (at ~1.9 chars/token): {estimatedSceneDescTokens}");
            Debug.Log("WelteViaWindow: ---- Scripts Summary ----");
            Debug.Log($"WelteViaWindow: Total character length of unique C# script files found: {currentTotalScriptsLength}");

            Debug.Log("WelteViaWindow: ---- SCENE DESCRIPTION FOR AI PROMPT (if 'Scene' toggle is ON) ----");
            // This second description comes from its own scene walk and does not reuse the
            // StringBuilder filled above.
            Debug.Log(GenerateSceneDescriptionForPrompt());
            Debug.Log("WelteViaWindow: ---- END OF SCENE DESCRIPTION FOR AI PROMPT ----");

        }
        /// <summary>
        /// Lists one object, then recurses into its children in Transform order, so a root's whole
        /// subtree is listed before the next root. The ref total and the shared set carry the
        /// script sum and the deduplication across the whole walk.
        /// </summary>
        private static void FindComponentsAndScriptsRecursive(Transform currentTransform, string currentPath, StringBuilder descriptionBuilder, ref long currentTotalScriptsLength, HashSet<MonoScript> alreadyProcessedScripts)
        {
            Component[] components = currentTransform.GetComponents<Component>();
            List<string> componentNames = new List<string>();

            foreach (Component comp in components)
            {
                // A component slot whose script is missing comes back as null and is left out of
                // the name list.
                if (comp != null)
                {
                    componentNames.Add(comp.GetType().Name);
                }
            }

            string gameObjectComponentList;
            if (componentNames.Count > 0)
            {
                // Example line: "Player/Gun - Components: [Transform, MeshRenderer,
                // GunController]".
                gameObjectComponentList = $"{currentPath} - Components: [{string.Join(", ", componentNames)}]";
            }
            else
            {
                gameObjectComponentList = $"{currentPath} - Components: [None]";
            }

            Debug.Log($"WelteViaWindow: {gameObjectComponentList}");
            descriptionBuilder.AppendLine(gameObjectComponentList);

            // A second pass, over MonoBehaviours only, to find the script asset behind each one.
            MonoBehaviour[] monoBehaviours = currentTransform.GetComponents<MonoBehaviour>();
            foreach (MonoBehaviour mb in monoBehaviours)
            {
                if (mb != null)
                {
                    MonoScript script = MonoScript.FromMonoBehaviour(mb);
                    // The script is marked processed before its file is read, so a file that fails
                    // to read is not retried on later objects.
                    if (script != null && !alreadyProcessedScripts.Contains(script))
                    {
                        alreadyProcessedScripts.Add(script);
                        string scriptPath = AssetDatabase.GetAssetPath(script);
                        // Only assets whose path ends in ".cs" are read. The path is relative to
                        // the project, and File.ReadAllText resolves it against the process
                        // working directory.
                        if (!string.IsNullOrEmpty(scriptPath) && scriptPath.EndsWith(".cs"))
                        {
                            try
                            {
                                string content = File.ReadAllText(scriptPath);
                                // Length counts UTF-16 characters, not bytes on disk.
                                currentTotalScriptsLength += content.Length;
                                Debug.Log($"WelteViaWindow:   Script: {script.name}.cs (Path: {scriptPath}, Length: {content.Length} chars)");
                            }
                            catch (Exception e)
                            {
                                // A failed read is logged as a warning and adds nothing to the
                                // total.
                                Debug.LogWarning($"WelteViaWindow: Could not read script file {scriptPath}. Error: {e.Message}");
                            }
                        }
                    }
                }
            }

            foreach (Transform child in currentTransform)
            {
                // Paths grow by one segment per level, so "Hand" under "Arm" under root "Body"
                // gets "Body/Arm/Hand".
                FindComponentsAndScriptsRecursive(child, $"{currentPath}/{child.gameObject.name}", descriptionBuilder, ref currentTotalScriptsLength, alreadyProcessedScripts);
            }
        }

        /// <summary>
        /// Returns an error sentence instead of throwing when no active scene is loaded, so the
        /// result can be placed into a prompt either way.
        /// </summary>
        public static string GenerateSceneDescriptionForPrompt()
        {
            Scene activeScene = SceneManager.GetActiveScene();
            if (!activeScene.IsValid() || !activeScene.isLoaded)
            {
                return "Error: No active scene loaded or scene is invalid.";
            }

            return GenerateSceneWordIndexForPrompt();
        }

        /// <summary>
        /// Builds the word index over every object in the active scene and wraps it in a plain-text
        /// description of the format. Word indices are stable only within one call, because each
        /// call starts a fresh dictionary.
        /// </summary>
        private static string GenerateSceneWordIndexForPrompt()
        {
            List<string> uniqueWords = new List<string>();
            // Case-insensitive keys make "Main" and "main" share one index, keeping whichever
            // spelling was met first.
            Dictionary<string, int> wordToIndex = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            List<int[]> objectPaths = new List<int[]>();
            List<string> pathStrings = new List<string>();

            Scene activeScene = SceneManager.GetActiveScene();
            foreach (GameObject root in activeScene.GetRootGameObjects())
            {
                // An empty starting path makes each root's path just its own name.
                GenerateWordIndexRecursive(root.transform, "", uniqueWords, wordToIndex, objectPaths, pathStrings);
            }

            // Build the compact format
            string uniqueWordsJson = "[" + string.Join(",", uniqueWords.ConvertAll(w => "\"" + JsonEscape(w) + "\"")) + "]";

            List<string> pathArrayJson = new List<string>();
            foreach (var path in objectPaths)
            {
                // Each object becomes a JSON array of numbers such as [0,1,2]. No escaping is
                // needed because the array holds only integers.
                pathArrayJson.Add("[" + string.Join(",", path) + "]");
            }
            string objectPathsJson = "[" + string.Join(",", pathArrayJson) + "]";

            // Also include the combined JSON value in the entire index
            string combinedJson = "{\n  \"words\": " + uniqueWordsJson + ",\n  \"paths\": " + objectPathsJson + "\n}";

            // In this interpolated verbatim string, doubled braces produce single braces and
            // doubled quotes produce one quote, so the example JSON appears literally. Only
            // {combinedJson} is substituted.
            return
$@"--- SCENE OBJECTS WORD INDEX FORMAT ---
The following JSON describes all GameObjects in the Unity scene using a compact word index format.
- 'words': An array of all unique words found in GameObject names.
- 'paths': Each element is an array of indices into 'words', representing a GameObject's full path from root.
  (e.g., [0,1,2] means words[0] + '/' + words[1] + '/' + words[2])
- To reconstruct a GameObject's full path, join the words at the indices with '/'.

Example:
{{
  ""words"": [""Main"", ""Camera"", ""Left""],
  ""paths"": [[0,1], [0,1,2]]
}}
This means there are GameObjects 'Main/Camera' and 'Main/Camera/Left'.
--- END OF FORMAT DESCRIPTION ---

{combinedJson}";
        }

        /// <summary>
        /// Adds one JSON array string per object for the whole subtree, parent before children.
        /// Only the top call uses the currentPath passed in. Every child path is rebuilt from the
        /// Transform parents, so it is the full path from the scene root.
        /// </summary>
        private static void AppendAllGameObjectDataRecursive(Transform currentTransform, string currentPath, List<string> allGameObjectJsonStrings)
        {
            StringBuilder gameObjectDataBuilder = new StringBuilder();
            BuildSceneDescriptionRecursive(currentTransform, currentPath, gameObjectDataBuilder);
            allGameObjectJsonStrings.Add(gameObjectDataBuilder.ToString());

            foreach (Transform child in currentTransform)
            {
                AppendAllGameObjectDataRecursive(child, GetGameObjectPath(child), allGameObjectJsonStrings);
            }
        }

        /// <summary>
        /// Walks up the parents, prepending each name: "Hand" under "Arm" under root "Body" gives
        /// "Body/Arm/Hand". A null Transform gives an empty string.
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
        /// Writes the array for one object only and does not descend into its children. The layout
        /// is [path, [built-in component types], [script asset paths], [script class names],
        /// activeSelf, activeInHierarchy]. For example, an active root cube gives ["Cube",
        /// ["Transform", "BoxCollider"], [], [], 1, -1].
        /// </summary>
        private static void BuildSceneDescriptionRecursive(Transform currentTransform, string currentPath, StringBuilder sb)
        {
            Component[] components = currentTransform.GetComponents<Component>();
            List<string> builtInComponentNamesList = new List<string>();
            List<string> customScriptAssetPathsList = new List<string>();
            List<string> customScriptClassNamesList = new List<string>();

            foreach (Component comp in components)
            {
                if (comp == null) continue;
                // MonoBehaviours never go into the built-in list. Those whose script asset lives
                // under "Assets/" are listed as scripts, and the rest are left out of all three
                // lists.
                if (comp is MonoBehaviour mb)
                {
                    MonoScript monoScript = MonoScript.FromMonoBehaviour(mb);
                    if (monoScript != null)
                    {
                        string path = AssetDatabase.GetAssetPath(monoScript);
                        if (!string.IsNullOrEmpty(path) && path.StartsWith("Assets/"))
                        {
                            // Two copies of the same script on one object are listed once in each
                            // list.
                            if (!customScriptAssetPathsList.Contains(path))
                            {
                                customScriptAssetPathsList.Add(path);
                            }
                            if (!customScriptClassNamesList.Contains(monoScript.name))
                            {
                                customScriptClassNamesList.Add(monoScript.name);
                            }
                        }
                    }
                }
                else
                {
                    // Components that are not MonoBehaviours, such as Transform or colliders, are
                    // recorded by their runtime type name.
                    builtInComponentNamesList.Add(comp.GetType().Name);
                }
            }

            // JSON array for this GameObject
            sb.Append("[");

            // 1. PathName
            sb.Append("\"");
            sb.Append(JsonEscape(currentPath));
            sb.Append("\", ");

            // 2. Built-in Components         
            sb.Append("[");
            for (int i = 0; i < builtInComponentNamesList.Count; i++)
            {
                sb.Append("\"");
                sb.Append(JsonEscape(builtInComponentNamesList[i]));
                sb.Append("\"");
                if (i < builtInComponentNamesList.Count - 1)
                {
                    sb.Append(", ");
                }
            }
            sb.Append("], ");

            // 3. CS Scripts (Asset Paths)
            sb.Append("[");
            for (int i = 0; i < customScriptAssetPathsList.Count; i++)
            {
                sb.Append("\"");
                sb.Append(JsonEscape(customScriptAssetPathsList[i]));
                sb.Append("\"");
                if (i < customScriptAssetPathsList.Count - 1)
                {
                    sb.Append(", ");
                }
            }
            sb.Append("], ");

            // 4. Custom Script Class Names In Inspector
            sb.Append("[");
            for (int i = 0; i < customScriptClassNamesList.Count; i++)
            {
                sb.Append("\"");
                sb.Append(JsonEscape(customScriptClassNamesList[i]));
                sb.Append("\"");
                if (i < customScriptClassNamesList.Count - 1)
                {
                    sb.Append(", ");
                }
            }
            sb.Append("]");

            // 5. isActiveSelf & 6. isActiveInHierarchy
            GameObject go = currentTransform.gameObject;
            // Flags are written as 1 or 0 to keep the array short.
            int activeSelf = go.activeSelf == true ? 1 : 0;
            int activeInHierarchy;
            // Roots get -1 for the hierarchy flag, since for a root it always equals activeSelf.
            // Children get 1 or 0 from activeInHierarchy.
            if (go.transform.parent == null)
                activeInHierarchy = -1;
            else
                activeInHierarchy = go.activeInHierarchy == true ? 1 : 0;

            sb.Append(", ");
            sb.Append(activeSelf);
            sb.Append(", ");
            sb.Append(activeInHierarchy);

            sb.Append("]"); // End JSON array for this GameObject

            if (!isLogSent)
            {
                isLogSent = true;
            }
        }
        /// <summary>
        /// Escapes backslashes first, so the backslashes added for quotes and control characters
        /// are not doubled again. Null or empty input gives an empty string.
        /// </summary>
        private static string JsonEscape(string str)
        {
            if (string.IsNullOrEmpty(str)) return "";
            return str.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\n", "\\n").Replace("\r", "\\r").Replace("\t", "\\t");
        }

        /// <summary>
        /// Groups the three lists built by the word-index walk: the words, each object's index
        /// array, and each object's readable path, kept at matching positions.
        /// </summary>
        private class SceneWordIndex
        {
            public List<string> UniqueWords;
            public List<int[]> ObjectPaths;
            public List<string> PathStrings;
        }

        /// <summary>
        /// Builds the same word index as the prompt version and logs it with character and token
        /// estimates for each part. The combined JSON here has no newlines or indentation, so its
        /// count is lower than the size of the text GenerateSceneWordIndexForPrompt returns.
        /// </summary>
        private static void GenerateSceneWordIndex()
        {
            List<string> uniqueWords = new List<string>();
            Dictionary<string, int> wordToIndex = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            List<int[]> objectPaths = new List<int[]>();
            List<string> pathStrings = new List<string>();

            Scene activeScene = SceneManager.GetActiveScene();
            foreach (GameObject root in activeScene.GetRootGameObjects())
            {
                GenerateWordIndexRecursive(root.transform, "", uniqueWords, wordToIndex, objectPaths, pathStrings);
            }

            // Output result
            Debug.Log("[SceneWordIndex] UniqueWords: [" + string.Join(", ", uniqueWords) + "]");
            Debug.Log("[SceneWordIndex] ObjectPaths (as word indices):");
            for (int i = 0; i < objectPaths.Count; i++)
            {
                // Prints each object's indices joined by "/" next to its readable path, e.g.
                // "0/1/2/3  // Main Camera/LeftEye".
                Debug.Log($"  {string.Join("/", objectPaths[i])}  // {pathStrings[i]}");
            }

            // Calculate the amount of characters and tokens for each part
            // 1. UniqueWords
            string uniqueWordsJson = "[" + string.Join(",", uniqueWords.ConvertAll(w => "\"" + JsonEscape(w) + "\"")) + "]";
            int uniqueWordsCharCount = uniqueWordsJson.Length;
            int estimatedUniqueWordsTokens = Mathf.CeilToInt(uniqueWordsCharCount / 1.9f);

            // 2. ObjectPaths
            List<string> pathArrayJson = new List<string>();
            foreach (var path in objectPaths)
            {
                pathArrayJson.Add("[" + string.Join(",", path) + "]");
            }
            string objectPathsJson = "[" + string.Join(",", pathArrayJson) + "]";
            int objectPathsCharCount = objectPathsJson.Length;
            int estimatedObjectPathsTokens = Mathf.CeilToInt(objectPathsCharCount / 1.9f);

            // 3. Entire index (as function output)
            string combinedJson = "{\"words\":" + uniqueWordsJson + ",\"paths\":" + objectPathsJson + "}";
            int combinedCharCount = combinedJson.Length;
            int estimatedCombinedTokens = Mathf.CeilToInt(combinedCharCount / 1.9f);

            // Log
            Debug.Log($"[SceneWordIndex] UniqueWords: {uniqueWords.Count} words, {uniqueWordsCharCount} chars, ~{estimatedUniqueWordsTokens} tokens");
            Debug.Log($"[SceneWordIndex] ObjectPaths: {objectPaths.Count} objects, {objectPathsCharCount} chars, ~{estimatedObjectPathsTokens} tokens");
            Debug.Log($"[SceneWordIndex] Combined: {combinedCharCount} chars, ~{estimatedCombinedTokens} tokens");
        }

        // --- Recursively traverse Gameobject and generate word index ---
        private static void GenerateWordIndexRecursive(
            Transform current,
            string path,
            List<string> uniqueWords,
            Dictionary<string, int> wordToIndex,
            List<int[]> objectPaths,
            List<string> pathStrings)
        {
            // The full path from the root, e.g. "Main Camera/LeftEye" for a child "LeftEye" under
            // the root "Main Camera".
            string currentPath = string.IsNullOrEmpty(path) ? current.name : $"{path}/{current.name}";

            // Split name by spaces, underscores, hyphens, and capital letters
            var words = SplitWords(currentPath.Replace('/', ' '));
            List<int> indexList = new List<int>();
            foreach (var word in words)
            {
                // A new word gets the next free index, which is the current count, so indices
                // follow the order of first appearance in the depth-first walk.
                if (!wordToIndex.TryGetValue(word, out int idx))
                {
                    idx = uniqueWords.Count;
                    uniqueWords.Add(word);
                    wordToIndex[word] = idx;
                }
                indexList.Add(idx);
            }
            // objectPaths and pathStrings are appended together, so position i in one matches
            // position i in the other.
            objectPaths.Add(indexList.ToArray());
            pathStrings.Add(currentPath);

            foreach (Transform child in current)
            {
                // Each child receives the full path built here, not just its parent's name.
                GenerateWordIndexRecursive(child, currentPath, uniqueWords, wordToIndex, objectPaths, pathStrings);
            }
        }

        // --- Simple implementation of word segmentation (you can write a more precise version) ---
        private static List<string> SplitWords(string input)
        {
            // Null or empty input gives an empty list.
            List<string> result = new List<string>();
            if (string.IsNullOrEmpty(input)) return result;

            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < input.Length; i++)
            {
                char c = input[i];
                // Whitespace, hyphens and underscores end the current word and are themselves
                // dropped. Repeated separators create no empty words, because only a non-empty
                // buffer is flushed.
                if (char.IsWhiteSpace(c) || c == '-' || c == '_')
                {
                    if (sb.Length > 0)
                    {
                        result.Add(sb.ToString());
                        sb.Clear();
                    }
                }
                else if (i > 0 && char.IsUpper(c) && (char.IsLower(input[i - 1]) || char.IsDigit(input[i - 1])))
                {
                    // An uppercase letter after a lowercase letter or a digit starts a new word.
                    // So "Level2Boss" gives "Level2" and "Boss", and "PlayerHUD_2" gives "Player",
                    // "HUD" and "2", while "HUDPanel" stays one word because 'P' follows the
                    // uppercase 'D'.
                    if (sb.Length > 0)
                    {
                        result.Add(sb.ToString());
                        sb.Clear();
                    }
                    sb.Append(c);
                }
                else
                {
                    sb.Append(c);
                }
            }
            // Flushes the last word, which has no separator after it.
            if (sb.Length > 0)
            {
                result.Add(sb.ToString());
            }
            return result;
        }
    }
}
