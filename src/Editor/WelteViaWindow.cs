/*
 * Implements a Unity editor chat window. The user picks a model, types a prompt and drops files or
 * folders, and the window streams the model's reply into a conversation history that is saved as
 * JSON, one file per conversation. OnGUI draws the header, a virtual-scrolled message list, the
 * token and cost estimate, the attachment pills and the input row. Send defers SendChatPrompt,
 * which packs attachments and text into one user message, builds the API message list and hands
 * off to StreamChatResponse. That method appends streamed chunks to an assistant placeholder, then
 * prices the reply and saves the history; when commands ran during the stream,
 * SendCommandResultsToModel sends their results back and streams again. The conversation lives in
 * a static field, and its ID plus a reload flag go to EditorPrefs, so OnEnable can reopen it
 * synchronously after a domain reload or through an editor-update coroutine otherwise.
 */
using System.Collections;
using System.Threading.Tasks;
using System.IO;
using UnityEditor;
using UnityEngine;
using System.Linq;
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

namespace WelteVia
{
    /// <summary>
    /// Editor window that owns all chat state. Instance fields hold UI and per-turn state, while
    /// the conversation itself lives in the static _persistentHistory, so it outlasts closing and
    /// reopening the window within one script domain.
    /// </summary>
    public sealed class WelteViaWindow : EditorWindow
    {
        /// <summary>
        /// Shown in the header title after windowName, joined by " - ".
        /// </summary>
        public const string Version = "1.0.1";

        static string windowName = "WelteVia";
        /// <summary>
        /// EditorPrefs key for the ID of the active conversation. SaveCurrentConversationHistory,
        /// LoadConversationHistory and LoadHistoryProgressive write it, and OnEnable reads it to
        /// choose which history file to reopen.
        /// </summary>
        private const string CurrentConversationIdPrefKey = "WelteVia_CurrentConversationId";

        /// <summary>
        /// Static so the loaded conversation survives the window being closed and reopened. A
        /// domain reload clears static fields, which is why OnBeforeDomainReload also stores the
        /// conversation ID in EditorPrefs.
        /// </summary>
        private static History _persistentHistory;

        /// <summary>
        /// Instance-style alias over the static field. Every read and write of the conversation in
        /// this class goes through it, so all windows of this type see one history.
        /// </summary>
        private History _currentHistory
        {
            get { return _persistentHistory; }
            set { _persistentHistory = value; }
        }

        /// <summary>
        /// models, modelDisplayNames and selectedModelIndex move together. RefreshModels rebuilds
        /// the list and the names array in the same order, so an index into one is valid for the
        /// other; -1 means nothing is selected.
        /// </summary>
        List<ModelUIData> models = new List<ModelUIData>();
        string[]          modelDisplayNames = System.Array.Empty<string>();
        int               selectedModelIndex = -1;
        /// <summary>
        /// Persisted as WelteVia_SelectedModelId. After a refresh it is used to find the same model
        /// again by ID rather than by position in the list.
        /// </summary>
        string            selectedModelId = string.Empty;
        /// <summary>
        /// Rich-text summary of the selected model built by UpdateModelDetailsAndContext, or a
        /// status string while loading or after a refresh error.
        /// </summary>
        string            modelDetails = "";
        string            chatInput    = "";
        /// <summary>
        /// Scroll offset of the message list. On a repaint with scrollToBottom or isAnswering set,
        /// OnGUI assigns float.MaxValue to the y value to reach the bottom.
        /// </summary>
        Vector2           chatScroll = Vector2.zero;
        /// <summary>
        /// Width of the model popup. It starts at 120 and is recomputed after each model refresh
        /// from the widest display name plus 20 pixels.
        /// </summary>
        float             modelPopupWidth = 120f;
        /// <summary>
        /// When true, the whole stored history is sent with each prompt and counted in the token
        /// estimate. When false, only the new user message follows the system prompt.
        /// </summary>
        bool              _includeHistory = true;
        string            _notificationText = "";
        /// <summary>
        /// -1 means no verification result and -2 means verification failed; any other value is the
        /// file count reported back. OnGUI colours the attachment summary red when that count is
        /// below the local count and yellow when it is above.
        /// </summary>
        int               _verifiedFileCount = -1;
        /// <summary>
        /// Animated suffix that Update cycles through ".", ".." and "..." while
        /// _isVerifyingFileCount is set.
        /// </summary>
        string            _verificationStatusText = "";
        /// <summary>
        /// True from the start of StreamChatResponse until its finally block. It disables Send,
        /// shows the Stop row, forces auto-scroll and keeps OnGUI requesting repaints.
        /// </summary>
        bool              isAnswering = false;
        string            _answeringText = "Answering";
        /// <summary>
        /// Counts down 3, 2, 1 and wraps back to 3 once per second in Update, to animate
        /// _answeringText.
        /// </summary>
        int               _answeringDotCount = 3;
        bool              focusedOnTextArea = false;
        /// <summary>
        /// One-shot request to jump to the bottom of the message list. The next repaint event
        /// clears it, unless an answer is still streaming.
        /// </summary>
        bool              scrollToBottom = false;
        /// <summary>
        /// Top-level attachments for the next prompt. A directory entry stands for its whole tree,
        /// and its FileCount gives the number of files in it. SendChatPrompt clears the list once
        /// the prompt is packed.
        /// </summary>
        List<FileInfoData> _attachedFiles = new List<FileInfoData>();
        /// <summary>
        /// Maps the hash string of a message's raw content to its converted rich text, so each
        /// distinct content is converted once. GetCachedRichText trims the map when it reaches
        /// MaxCacheSize entries.
        /// </summary>
        Dictionary<string, string> _richTextCache = new Dictionary<string, string>();
        private const float ToolbarH = 18f; // Height used in several buttons/inputs
        /// <summary>
        /// Static and created lazily by the codeBlockScrollPositions property, so code-block scroll
        /// offsets are shared with the drawing helper across window instances.
        /// </summary>
        static Dictionary<string, Vector2> _codeBlockScrollPositions; // For ScrollView GUID and current scroll pos
        private bool _includeSceneInfo = false; // Disabled by default
        /// <summary>
        /// Length in characters of the generated scene description. It is refreshed in OnEnable and
        /// whenever the Scene toggle changes, and it is zero while scene info is off.
        /// </summary>
        private long _cachedSceneInfoLength = 0; // For inexpensive token warnings
        
        // Message height tracking for accurate scrolling
        Dictionary<int, float> _messageHeights = new Dictionary<int, float>();
        
        /// <summary>
        /// When the rich-text cache holds this many entries, half of them are removed before the
        /// next entry is added.
        /// </summary>
        const int MaxCacheSize = 1000; // Cap for perf/mem
        /// <summary>
        /// Height assumed for any message not yet measured. It feeds the visible-range search and
        /// the spacer sums of the virtual scroll.
        /// </summary>
        const float EstimatedMessageHeight = 100f; // Estimate average message height
        /// <summary>
        /// Lists longer than this take the virtual-scroll path in OnGUI. At or below this count,
        /// every message is drawn.
        /// </summary>
        const int MaxVisibleMessages = 50; // Messages rendered at once in long conversations
        /// <summary>
        /// Labels for the mode popup. Picking the second entry only raises a notification.
        /// </summary>
        string[] askAgentOptions = { "Ask", "Agent" };
        
        // Command execution state
        private List<ModelInterface.CommandResult> _pendingCommandResults = new List<ModelInterface.CommandResult>();
        private string _currentCommandDescription = "";
        
        // Personalization
        private int _chatFontSize = 15;
        /// <summary>
        /// Cached styles for user and assistant messages. Setting them to null makes the next
        /// message pass rebuild them from the current _chatFontSize, which is how the font buttons
        /// apply a new size.
        /// </summary>
        private GUIStyle _userMessageStyle;
        private GUIStyle _assistantMessageStyle;
        private Font _lastUsedFontForMessageStyles = null;
        const int MinChatFontSize = 10;
        const int MaxChatFontSize = 28;
        const string ChatFontSizePrefKey = "WelteVia_ChatFontSize";
        /// <summary>
        /// Context size of the selected model, copied by UpdateModelDetailsAndContext. Zero means
        /// unknown: the token label then turns yellow, and Send is disabled while any estimate
        /// exists.
        /// </summary>
        private int _selectedModelContextTokens = 0;
        /// <summary>
        /// Running cost across exchanges. It is persisted as an invariant-culture string in
        /// EditorPrefs, so a comma decimal separator in the user's locale does not break parsing in
        /// OnEnable.
        /// </summary>
        private decimal _totalSessionCost = 0.0M;
        private Texture2D _logoTexture;
        /// <summary>
        /// Editor time when the current notification started. OnGUI fades the notification over
        /// NotificationDuration seconds and then clears its text.
        /// </summary>
        private double _notificationStartTime = 0;
        const double NotificationDuration = 3.0;
        private bool _isVerifyingFileCount = false;
        private double _lastVerificationAnimTime = 0;
        private double _lastAnsweringAnimTime = 0;

        // File attachment limits
        const long MaxFileSize = 10485760; // 10MB
        /// <summary>
        /// Checked against the summed attachment sizes, both for single dropped files and while
        /// walking dropped directories.
        /// </summary>
        const int MaxTotalAttachedFileSize = 26214400; // 25MB
        /// <summary>
        /// Sum of attachment sizes in bytes. Drop handling increases it, removing a pill decreases
        /// it, and it is reset to zero whenever the attachment list is cleared.
        /// </summary>
        private long _currentTotalAttachedFileSize = 0;

        // History loading progress state
        bool _isLoadingHistory = false;
        /// <summary>
        /// Fraction from 0 to 1 shown by the progress bar while LoadHistoryProgressive runs;
        /// _messagesLoadedCount is its numerator.
        /// </summary>
        float _loadingProgress = 0f;
        string _loadingStatus = "";
        int _messagesLoadedCount = 0;

        private static Dictionary<string, Vector2> codeBlockScrollPositions
        {
            get
            {
                if (_codeBlockScrollPositions == null)
                    _codeBlockScrollPositions = new Dictionary<string, Vector2>();
                return _codeBlockScrollPositions;
            }
        }

        // Main drop area rectangle
        private Rect _mainDropAreaRect;
        /// <summary>
        /// Set by the Stop button and by OnBeforeDomainReload, and reset at the start and end of
        /// each stream. The actual abort goes through _ollamaApiCts, whose token is passed to every
        /// API source, not only the Ollama one.
        /// </summary>
        private bool stopRequested = false;
        private System.Threading.CancellationTokenSource _ollamaApiCts; // For Ollama cancellation
        private int askAgentSelectedIndex = 0; // 0 = Ask, 1 = Agent
        private bool _isExecutingCommand = false;
        /// <summary>
        /// Set when a command result arrives during a WelteVia stream. StreamChatResponse's finally
        /// block checks it together with _pendingCommandResults to decide whether to send the
        /// results back.
        /// </summary>
        private bool _hasPendingCommandResults = false;
        /// <summary>
        /// Model of the stream in progress. SendCommandResultsToModel uses it so the follow-up
        /// reply comes from the same model, even if the popup selection changed meanwhile.
        /// </summary>
        private ModelUIData _currentStreamingModel; // To store the model for command processing
        
        // Performance optimization: throttle repaints during streaming
        private double _lastStreamRepaintTime = 0;
        /// <summary>
        /// Minimum gap in seconds between repaints scheduled from stream callbacks; 0.05 caps them
        /// at 20 per second however fast chunks arrive.
        /// </summary>
        const double StreamRepaintInterval = 0.05; // Repaint every 50ms during streaming
        
        // Guard to prevent sending additional commands within the same conversation turn until user sends a new message
        private bool _isCommandExecuting = false;
        /// <summary>
        /// Allows one [COMMAND] per user turn. SendChatPrompt resets it, and the WelteVia chunk
        /// handler sets it on the first chunk containing the tag and drops later tagged chunks. The
        /// follow-up stream started by SendCommandResultsToModel does not reset it.
        /// </summary>
        private bool _hasExecutedCommandThisTurn = false;

        /// <summary>
        /// Opens or focuses the window of this type, titled with windowName.
        /// </summary>
        [MenuItem("Window/WelteVia/Agent")]
        public static void ShowWindow()
        {
            EditorWindow.GetWindow<WelteViaWindow>(windowName).Show();
        }

        /// <summary>
        /// Entry point for other editor code. GetWindow opens the window if it is not already open;
        /// the message then shows in the header for NotificationDuration seconds.
        /// </summary>
        public static void ShowNotification(string message)
        {
            var window = EditorWindow.GetWindow<WelteViaWindow>();
            if (window != null)
            {
                window._notificationText = message;
                window._notificationStartTime = EditorApplication.timeSinceStartup;
                window.Repaint();
            }
        }

        /// <summary>
        /// Runs when the window is created and again after every domain reload. It hooks the
        /// pre-reload save, starts the async model refresh, restores the toggles and font size,
        /// finds the logo, decides how to restore the conversation, and reloads the saved session
        /// cost.
        /// </summary>
        void OnEnable()
        {
            AssemblyReloadEvents.beforeAssemblyReload += OnBeforeDomainReload;
            // async void: the call returns at its first await, so the model list fills in later
            // and OnGUI must cope with an empty list meanwhile.
            RefreshModels();
            _includeHistory = EditorPrefs.GetBool("WelteVia_IncludeHistory", true);
            _includeSceneInfo = EditorPrefs.GetBool("WelteVia_IncludeSceneInfo", false); // Load its state
            _chatFontSize = EditorPrefs.GetInt(ChatFontSizePrefKey, 15);

            // Try to load the logo texture
            string[] texturePathsToTry = {
                "Packages/net.weltevia.unity_package/Editor/Resources/WelteVia/logo.png", // Asset-store package path (if installed via manager)
                "Packages/WelteVia/Editor/Resources/WelteVia/logo.png",                 // UPM Git / local package copy path     
                "Assets/WelteVia/Editor/Resources/WelteVia/logo.png"                   // In-project fallback if installed directly into Assets
            };

            // Tries each install location in order and stops at the first texture that loads. The
            // EditorGUIUtility.Load and Resources.Load fallbacks run only if none of these paths
            // works.
            foreach (string path in texturePathsToTry)
            {
                _logoTexture = AssetDatabase.LoadAssetAtPath<Texture2D>(path);
                if (_logoTexture != null)
                {
                    Debug.Log("WelteViaWindow: Logo loaded successfully via AssetDatabase.LoadAssetAtPath('" + path + "')");
                    break; // Found the texture
                }
            }

            // If AssetDatabase loading failed, try EditorGUIUtility.Load with the recommended key
            if (_logoTexture == null)
            {
                Debug.Log("WelteViaWindow: AssetDatabase methods failed. Trying EditorGUIUtility.Load...");
                _logoTexture = EditorGUIUtility.Load("WelteVia/logo.png") as Texture2D;

                 if (_logoTexture != null)
                {
                     Debug.Log("WelteViaWindow: Logo loaded successfully via EditorGUIUtility.Load('WelteVia/logo.png')");
                }
                else
                {
                    // Last resort, try Resources.Load in case it's in a Resources folder
                    Debug.Log("WelteViaWindow: EditorGUIUtility.Load('WelteVia/logo.png') failed. Trying Resources.Load...");
                    _logoTexture = Resources.Load<Texture2D>("WelteVia/logo");
                    if (_logoTexture != null)
                    {
                         Debug.Log("WelteViaWindow: Logo loaded successfully via Resources.Load('WelteVia/logo')");
                    }
                    else
                    {
                        Debug.LogWarning("WelteViaWindow: All logo loading attempts failed. Logo texture not found. Package may not be installed correctly.");
                    }
                }
            }
            
            // Check if this OnEnable is being called after a domain reload
            string conversationIdToLoad = EditorPrefs.GetString(CurrentConversationIdPrefKey, null);
            // Set only by OnBeforeDomainReload. When it is present, the conversation saved before
            // the reload takes precedence over the plain current-ID preference, and both keys are
            // deleted once read.
            bool pendingReload = EditorPrefs.GetBool("WelteVia_PendingReloadAfterDomainReload", false);
            
            if (pendingReload)
            {
                // Clear the flag
                EditorPrefs.DeleteKey("WelteVia_PendingReloadAfterDomainReload");
                
                // Use the conversation ID from before the domain reload
                string conversationBeforeReload = EditorPrefs.GetString("WelteVia_ConversationBeforeDomainReload", null);
                if (!string.IsNullOrEmpty(conversationBeforeReload))
                {
                    Debug.Log($"[OnEnable] Reloading conversation after domain reload: {conversationBeforeReload}");
                    conversationIdToLoad = conversationBeforeReload;
                    // Clear the pref after use
                    EditorPrefs.DeleteKey("WelteVia_ConversationBeforeDomainReload");
                }
            }

            // There are three outcomes. If the static history already holds this conversation with
            // messages, the view only scrolls. After a domain reload, the history loads
            // synchronously, and a new conversation starts if that fails. Otherwise the history
            // loads through the editor-update coroutine, which shows a progress bar and hides the
            // input panel until it is done.
            if (!string.IsNullOrEmpty(conversationIdToLoad))
            {
                // Only load if history isn't already loaded for this conversation
                if (_currentHistory != null && 
                    _currentHistory.ConversationId == conversationIdToLoad && 
                    _currentHistory.Messages != null && 
                    _currentHistory.Messages.Count > 0)
                {
                    Debug.Log($"[OnEnable] Conversation {conversationIdToLoad} is already loaded with {_currentHistory.Messages.Count} messages.");
                    scrollToBottom = true;
                }
                else if (pendingReload)
                {
                    // ONLY FOR DOMAIN RELOADS - load synchronously for immediate consistency
                    Debug.Log($"[OnEnable] Loading history synchronously after domain reload for conversation: {conversationIdToLoad}");
                    if (LoadConversationHistory(conversationIdToLoad))
                    {
                        scrollToBottom = true;
                    }
                    else
                    {
                        Debug.LogError($"[OnEnable] Failed to load conversation after domain reload: {conversationIdToLoad}");
                        _currentHistory = ChatHistoryManager.StartNewConversation();
                    }
                }
                else
                {
                    // START PROGRESSIVE LOADING - for regular UI redraws
                    StartCoroutine(LoadHistoryProgressive(conversationIdToLoad));
                }
            }
            else
            {
                // With no saved ID, an in-memory history is kept, and a new conversation starts
                // only when none exists.
                if (_currentHistory == null) 
                {
                    _currentHistory = ChatHistoryManager.StartNewConversation();
                }
                Debug.Log("[OnEnable] No previous conversation ID found. Started a new conversation.");
            }

            // The scene description is generated here only to record its length, which spares
            // OnGUI from regenerating it on every event. The text itself is rebuilt at send time.
            if (_includeSceneInfo)
            {
                string currentSceneInfo = SceneManagerUtils.GenerateSceneDescriptionForPrompt();
                _cachedSceneInfoLength = currentSceneInfo.Length;
            }
            else
            {
                _cachedSceneInfoLength = 0;
            }

            // Parsed with the invariant culture, matching how StreamChatResponse writes the value.
            // An unparsable value resets the running cost to zero.
            if (decimal.TryParse(EditorPrefs.GetString("WelteVia_TotalSessionCost", "0.0"), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out decimal foundCost))
            {
                _totalSessionCost = foundCost;
            }
            else
            {
                _totalSessionCost = 0.0M;
                Debug.LogWarning("WelteViaWindow: Could not parse saved total session cost. Resetting to 0.");
            }
        }

        /// <summary>
        /// Font size is saved when the window is disabled. The include toggles are written to
        /// EditorPrefs at the moment they change.
        /// </summary>
        void OnDisable()
        {
            // Unhooked here so a closed window does not save or set the reload flags on the next
            // assembly reload.
            AssemblyReloadEvents.beforeAssemblyReload -= OnBeforeDomainReload;
            // Save settings that should persist when the window is closed
            EditorPrefs.SetInt(ChatFontSizePrefKey, _chatFontSize);
            // Don't save _includeHistory and _includeSceneInfo here as they're already saved when changed
        }

        /// <summary>
        /// Drives the two text animations from editor time rather than frame count. The
        /// verification dots advance every 0.33 seconds and the Answering dots every second, each
        /// followed by a Repaint, because an idle window would not otherwise redraw.
        /// </summary>
        void Update()
        {
            if (_isVerifyingFileCount && EditorApplication.timeSinceStartup > _lastVerificationAnimTime + 0.33)
            {
                _lastVerificationAnimTime = EditorApplication.timeSinceStartup;
                // Cycles "." to ".." to "..." and back to ".", so the suffix never grows past
                // three dots.
                if (_verificationStatusText == "...")
                {
                    _verificationStatusText = ".";
                }
                else
                {
                    _verificationStatusText += ".";
                }
                Repaint();
            }

            if (isAnswering && EditorApplication.timeSinceStartup > _lastAnsweringAnimTime + 1.0)
            {
                _lastAnsweringAnimTime = EditorApplication.timeSinceStartup;
                _answeringDotCount--;
                if (_answeringDotCount < 1)
                {
                    _answeringDotCount = 3;
                }
                _answeringText = "Answering" + new string('.', _answeringDotCount);
                Repaint();
            }
        }

        /// <summary>
        /// Draws the whole window from top to bottom: header, message list, loading bar or input
        /// panel, drop handling, keyboard handling, answering row and bottom toolbar. IMGUI calls
        /// it once per event, so everything computed here is recomputed for each layout, repaint
        /// and input event.
        /// </summary>
        void OnGUI()
        {
            var welteViaFont = WelteViaWindowUIHelper.GetWelteViaFont();

            EditorGUILayout.BeginHorizontal();
            if (_logoTexture != null)
            {
                // Draw the logo first on the far left
                GUILayout.Label(new GUIContent(_logoTexture), GUILayout.Height(45), GUILayout.Width(45));
                GUILayout.Space(8);
            }

            // --- Top Bar with Title and Support Button ---
            GUIStyle titleStyle = new GUIStyle(WelteViaWindowUIHelper.Big(EditorStyles.boldLabel));
            // The title is 1.5 times the size returned by WelteViaWindowUIHelper.Big, rounded; a
            // 12-point base becomes 18.
            titleStyle.fontSize = Mathf.RoundToInt(titleStyle.fontSize * 1.5f); // Increased title font size
            // Title - Now placed after the logo, taking all available space
            EditorGUILayout.LabelField(new GUIContent(windowName + " - " + Version), titleStyle, GUILayout.Height(45));
            GUILayout.FlexibleSpace(); // Pushes the Support button to the right

            // Font size adjust (+/-), placed before support button for better alignment
            const float fontAdjustBtnH = 32f, fontAdjustBtnW = 32f;
            GUIStyle fontButtonStyle = new GUIStyle(GUI.skin.button) { fontSize = 18, alignment = TextAnchor.MiddleCenter };
            GUILayout.Space(8);
            // The minus button greys out at MinChatFontSize and the plus button at
            // MaxChatFontSize. Both also clamp on click, so the size stays within 10 to 28.
            EditorGUI.BeginDisabledGroup(_chatFontSize <= MinChatFontSize);
            GUIContent fontMinusIcon = EditorGUIUtility.IconContent("d_Font Icon", "Smaller Font");
            var minusContent = new GUIContent("-", fontMinusIcon.image, "Smaller Font");
            fontButtonStyle.imagePosition = ImagePosition.ImageLeft;
            if (GUILayout.Button(minusContent, fontButtonStyle, GUILayout.Width(fontAdjustBtnW + ToolbarH), GUILayout.Height(fontAdjustBtnH)))
            {
                _chatFontSize = Mathf.Max(MinChatFontSize, _chatFontSize - 1);
                // Nulling both cached styles makes the message loop rebuild them with the new size
                // on its next pass.
                _userMessageStyle = null; // force refresh
                _assistantMessageStyle = null;
                // Saved on each click, in addition to the save in OnDisable.
                EditorPrefs.SetInt(ChatFontSizePrefKey, _chatFontSize);
                Repaint();
            }
            EditorGUI.EndDisabledGroup();

            EditorGUI.BeginDisabledGroup(_chatFontSize >= MaxChatFontSize);
            GUIContent fontPlusIcon = EditorGUIUtility.IconContent("d_Font Icon", "Bigger Font");
            var plusContent = new GUIContent("+", fontPlusIcon.image, "Bigger Font");
            fontButtonStyle.imagePosition = ImagePosition.ImageLeft;
            if (GUILayout.Button(plusContent, fontButtonStyle, GUILayout.Width(fontAdjustBtnW + ToolbarH), GUILayout.Height(fontAdjustBtnH)))
            {
                _chatFontSize = Mathf.Min(MaxChatFontSize, _chatFontSize + 1);
                _userMessageStyle = null; // force refresh
                _assistantMessageStyle = null;
                EditorPrefs.SetInt(ChatFontSizePrefKey, _chatFontSize);
                Repaint();
            }
            EditorGUI.EndDisabledGroup();
            GUILayout.Space(8);

            // 1. Handle notification logic first
            if (!string.IsNullOrEmpty(_notificationText))
            {
                // Alpha falls linearly from 1 to 0 over NotificationDuration; 1.5 seconds into a
                // 3-second notification it is 0.5. The Repaint keeps the fade moving, and once the
                // time is up the text is cleared so the label disappears.
                double timeSinceEnabled = EditorApplication.timeSinceStartup - _notificationStartTime;
                if (timeSinceEnabled < NotificationDuration)
                {
                    float alpha = Mathf.Clamp01(1.0f - (float)(timeSinceEnabled / NotificationDuration));
                    GUIStyle notificationStyle = new GUIStyle(EditorStyles.label);
                    notificationStyle.fontSize = Mathf.RoundToInt(EditorStyles.label.fontSize * 1.2f);
                    notificationStyle.normal.textColor = new Color(0.3f, 0.8f, 0.3f, alpha);
                    notificationStyle.alignment = TextAnchor.MiddleRight;
                    EditorGUILayout.LabelField(_notificationText, notificationStyle, GUILayout.Height(45));
                    Repaint();
                }
                else
                {
                    _notificationText = "";
                }
            }

            // The support button draws its icon by hand at 1.5 times the icon's native size,
            // centred in a 45 by 45 rect. A 16-pixel icon becomes 24 pixels, inset 10.5 on each
            // axis. If the built-in icon is missing, a plain layout button with the same action is
            // drawn instead.
            var helpIconContent = EditorGUIUtility.IconContent("_Help", "|Support / Help");

            GUIStyle helpBtnStyle = new GUIStyle(GUI.skin.button);
            helpBtnStyle.fixedWidth = 45;
            helpBtnStyle.fixedHeight = 45;
            helpBtnStyle.imagePosition = ImagePosition.ImageOnly;
            helpBtnStyle.padding = new RectOffset(0, 0, 0, 0);
            helpBtnStyle.contentOffset = new Vector2(0, 0); // No vertical offset
            float iconScale = 1.5f;
            var helpIconTex = helpIconContent.image;
            if (helpIconTex != null) {
                Rect btnRect = GUILayoutUtility.GetRect(45, 45, GUILayout.Width(45), GUILayout.Height(45));
                if (GUI.Button(btnRect, GUIContent.none, helpBtnStyle)) {
                    Application.OpenURL("https://help.example/support");
                }
                float iconW = helpIconTex.width * iconScale;
                float iconH = helpIconTex.height * iconScale;
                float iconX = btnRect.x + (btnRect.width - iconW) / 2f;
                float iconY = btnRect.y + (btnRect.height - iconH) / 2f;
                GUI.DrawTexture(new Rect(iconX, iconY, iconW, iconH), helpIconTex, ScaleMode.ScaleToFit, true);
            } else {
                if (GUILayout.Button(helpIconContent, helpBtnStyle, GUILayout.Width(45), GUILayout.Height(45))) {
                    Application.OpenURL("https://help.example/support");
                }
            }
            EditorGUILayout.EndHorizontal(); // End Header Row

            // MAIN: Chat UI only
            EditorGUILayout.BeginVertical();
            
            // Ensure _currentHistory is initialized if it's null
            if (_currentHistory == null)
            {
                // Guards against a null history before the first load completes, so the list code
                // below always has an object to read.
                _currentHistory = new History();
            }

            // The list takes the remaining height. viewWidth is the window width minus 40 and is
            // passed to the message drawer as its width.
            chatScroll = EditorGUILayout.BeginScrollView(chatScroll, GUILayout.ExpandHeight(true));
            float viewWidth = EditorGUIUtility.currentViewWidth - 40;
            int totalMessages = _currentHistory.Messages.Count;
            
            // Virtual scrolling - only show visible messages
            int startIndex = 0;
            int endIndex = totalMessages - 1;
            
            // Virtual scrolling lays out only a range of messages. Spacers above and below it add
            // up the measured or estimated heights of the skipped messages, so the scrollbar still
            // reflects the whole list.
            if (totalMessages > MaxVisibleMessages)
            {
                // The visible height is approximated as 60 percent of the window height rather
                // than measured.
                float viewHeight = position.height * 0.6f; // Approximate visible height
                float scrollY = chatScroll.y;
                
                // When auto-scroll is on (scrollToBottom), always render the last messages
                // Otherwise, calculate based on scroll position
                if (isAnswering || scrollToBottom)
                {
                    // Always show the last MaxVisibleMessages messages when auto-scrolling
                    endIndex = totalMessages - 1;
                    // While streaming or auto-scrolling, the last 50 messages are drawn; with 120
                    // messages that is indexes 70 to 119.
                    startIndex = Mathf.Max(0, endIndex - MaxVisibleMessages + 1);
                }
                else
                {
                    // Find which messages are in the visible range based on scroll position
                    float currentY = 0;
                    // Start index: the first message whose bottom passes scrollY, minus two as a
                    // buffer. With 120 unmeasured messages of 100 pixels and scrollY 2500, message
                    // 25 spans 2500 to 2600 and is the first to pass, so drawing starts at 23.
                    for (int i = 0; i < totalMessages; i++)
                    {
                        float msgHeight = _messageHeights.TryGetValue(i, out float h) ? h : EstimatedMessageHeight;
                        if (currentY + msgHeight > scrollY)
                        {
                            startIndex = Mathf.Max(0, i - 2); // Buffer 2 messages before
                            break;
                        }
                        currentY += msgHeight;
                    }
                    
                    // Find end index (add a few extra for buffer)
                    currentY = 0;
                    // End index: the first message whose bottom passes scrollY plus viewHeight,
                    // plus two. Continuing the example with a 500-pixel window, viewHeight is 300
                    // and the target is 2800. Message 28 ends at 2900, so drawing ends at 30. If
                    // no message passes, endIndex stays at the last message.
                    for (int i = 0; i < totalMessages; i++)
                    {
                        float msgHeight = _messageHeights.TryGetValue(i, out float h) ? h : EstimatedMessageHeight;
                        currentY += msgHeight;
                        if (currentY > scrollY + viewHeight)
                        {
                            endIndex = Mathf.Min(totalMessages - 1, i + 2); // Buffer 2 messages after
                            break;
                        }
                    }
                }
                
                // Add spacer for hidden messages at top
                if (startIndex > 0)
                {
                    // In the example, the top spacer covers messages 0 to 22, 23 times 100 = 2300
                    // pixels, which places message 23 where the scroll offset expects it.
                    float topSpacerHeight = 0;
                    for (int i = 0; i < startIndex; i++)
                    {
                        topSpacerHeight += _messageHeights.TryGetValue(i, out float h) ? h : EstimatedMessageHeight;
                    }
                    GUILayout.Space(topSpacerHeight);
                }
                
                // Render visible messages
                for (int i = startIndex; i <= endIndex && i < totalMessages; i++)
                {
                    var message = _currentHistory.Messages[i];
                    // Display text comes from the rich-text cache keyed by content, so unchanged
                    // messages are not converted again on each event. A streaming message changes
                    // its content with every chunk and gets a new cache entry each time.
                    string displayContent = GetCachedRichText(message.content);
                    
                    GUIStyle messageStyleToUse = message.role == "user" ? _userMessageStyle : _assistantMessageStyle;
                    
                    // Command-result messages are drawn with a fresh copy of the user style whose
                    // text is half-transparent white; the copy is made again on every draw.
                    if (message.role == "user" && IsCommandResultMessage(message))
                    {
                        messageStyleToUse = new GUIStyle(_userMessageStyle);
                        messageStyleToUse.normal.textColor = new Color(1, 1, 1, 0.5f);
                    }
                    
                    // Styles are built lazily on first use after a font-size change. The base is a
                    // word-wrapped, rich-text text-area style at _chatFontSize, coloured cyan for
                    // user messages and white for all others. The built style is stored back into
                    // the matching field.
                    if (messageStyleToUse == null) 
                    {
                        var fallbackStyle = new GUIStyle(EditorStyles.textArea);
                        fallbackStyle.fontSize = _chatFontSize;
                        fallbackStyle.wordWrap = true;
                        fallbackStyle.richText = true;
                        if (welteViaFont != null) fallbackStyle.font = welteViaFont; // Apply the same font
                        
                        if (message.role == "user") {
                            _userMessageStyle = new GUIStyle(fallbackStyle);
                            _userMessageStyle.normal.textColor = Color.cyan;
                            messageStyleToUse = _userMessageStyle;
                        } else {
                            _assistantMessageStyle = new GUIStyle(fallbackStyle);
                            _assistantMessageStyle.normal.textColor = Color.white;
                            messageStyleToUse = _assistantMessageStyle;
                        }
                    }

                    if (messageStyleToUse == null) // Absolute fallback
                    {
                        Debug.LogError("messageStyleToUse is null, falling back to EditorStyles.label");
                        messageStyleToUse = EditorStyles.label;
                    }

                    // Track message height for virtual scrolling accuracy
                    float messageStartY = 0;
                    // Height measurement needs rects, which exist only during Repaint; the bottom
                    // of the previous layout element marks where this message starts. Index 0 is
                    // skipped, so the first message always keeps the estimated height.
                    if (Event.current.type == EventType.Repaint && i > 0)
                    {
                        Rect lastRect = GUILayoutUtility.GetLastRect();
                        messageStartY = lastRect.yMax;
                    }

                    EditorGUILayout.BeginVertical();
                    bool isCommandResult = message.role == "user" && IsCommandResultMessage(message);
                    // Drawing is delegated to the helper. It also receives the history for
                    // code-block lookups, the shared scroll-position map and Repaint, so it can
                    // request redraws.
                    WelteViaWindowUIHelper.DrawMessage(displayContent, messageStyleToUse, viewWidth, _currentHistory, codeBlockScrollPositions, welteViaFont, Repaint, isCommandResult, _chatFontSize);

                    // Assistant messages get a footer: the attachment summary of the user message
                    // just before it, the exchange cost when it is above zero, and a button that
                    // copies the raw content to the system clipboard.
                    if (message.role == "assistant")
                    {
                        EditorGUILayout.BeginHorizontal();
                        if (i > 0)
                        {
                            var prevMessage = _currentHistory.Messages[i - 1];
                            if (prevMessage.role == "user" && !string.IsNullOrEmpty(prevMessage.attachmentSummary))
                            {
                                GUILayout.Label(prevMessage.attachmentSummary, EditorStyles.miniLabel);
                            }
                        }
                        GUILayout.FlexibleSpace();
                        if (message.Cost > 0)
                        {
                            GUILayout.Label($"Cost: ${message.Cost:F2}", EditorStyles.miniLabel, GUILayout.Height(ToolbarH));
                            GUILayout.Space(5);
                        }
                        if (GUILayout.Button(EditorGUIUtility.IconContent("Clipboard"), GUILayout.Width(20), GUILayout.Height(20)))
                        {
                            EditorGUIUtility.systemCopyBuffer = message.content;
                        }
                        EditorGUILayout.EndHorizontal();
                    }
                    EditorGUILayout.EndVertical();
                    GUILayout.Space(4);
                    
                    // Cache the message height for future accuracy
                    if (Event.current.type == EventType.Repaint && messageStartY > 0)
                    {
                        // The height runs from the start to the bottom of the trailing 4-pixel
                        // space, so the stored value includes that gap. Results of zero or less
                        // are not stored.
                        Rect msgRect = GUILayoutUtility.GetLastRect();
                        float msgHeight = msgRect.yMax - messageStartY;
                        if (msgHeight > 0)
                        {
                            _messageHeights[i] = msgHeight;
                        }
                    }
                }
                
                // Add spacer for hidden messages at bottom
                if (endIndex < totalMessages - 1)
                {
                    // The bottom spacer sums the heights below endIndex; in the example, messages
                    // 31 to 119 give 89 times 100 = 8900 pixels.
                    float bottomSpacerHeight = 0;
                    for (int i = endIndex + 1; i < totalMessages; i++)
                    {
                        bottomSpacerHeight += _messageHeights.TryGetValue(i, out float h) ? h : EstimatedMessageHeight;
                    }
                    GUILayout.Space(bottomSpacerHeight);
                }
            }
            else
            {
                // Small message lists: render every message
                for (int i = 0; i < totalMessages; i++)
                {
                    // Same per-message drawing as the virtual branch, without height tracking, for
                    // lists of at most MaxVisibleMessages.
                    var message = _currentHistory.Messages[i];
                    string displayContent = GetCachedRichText(message.content);
                    
                    GUIStyle messageStyleToUse = message.role == "user" ? _userMessageStyle : _assistantMessageStyle;
                    
                    if (message.role == "user" && IsCommandResultMessage(message))
                    {
                        messageStyleToUse = new GUIStyle(_userMessageStyle);
                        messageStyleToUse.normal.textColor = new Color(1, 1, 1, 0.5f);
                    }
                    
                    if (messageStyleToUse == null) 
                    {
                        var fallbackStyle = new GUIStyle(EditorStyles.textArea);
                        fallbackStyle.fontSize = _chatFontSize;
                        fallbackStyle.wordWrap = true;
                        fallbackStyle.richText = true;
                        if (welteViaFont != null) fallbackStyle.font = welteViaFont; // Apply the same font
                        
                        if (message.role == "user") {
                            _userMessageStyle = new GUIStyle(fallbackStyle);
                            _userMessageStyle.normal.textColor = Color.cyan;
                            messageStyleToUse = _userMessageStyle;
                        } else {
                            _assistantMessageStyle = new GUIStyle(fallbackStyle);
                            _assistantMessageStyle.normal.textColor = Color.white;
                            messageStyleToUse = _assistantMessageStyle;
                        }
                    }

                    if (messageStyleToUse == null) // Absolute fallback
                    {
                        Debug.LogError("messageStyleToUse is null, falling back to EditorStyles.label");
                        messageStyleToUse = EditorStyles.label;
                    }

                    EditorGUILayout.BeginVertical();
                    bool isCommandResult = message.role == "user" && IsCommandResultMessage(message);
                    WelteViaWindowUIHelper.DrawMessage(displayContent, messageStyleToUse, viewWidth, _currentHistory, codeBlockScrollPositions, welteViaFont, Repaint, isCommandResult, _chatFontSize);

                    if (message.role == "assistant")
                    {
                        EditorGUILayout.BeginHorizontal();
                        if (i > 0)
                        {
                            var prevMessage = _currentHistory.Messages[i - 1];
                            if (prevMessage.role == "user" && !string.IsNullOrEmpty(prevMessage.attachmentSummary))
                            {
                                GUILayout.Label(prevMessage.attachmentSummary, EditorStyles.miniLabel);
                            }
                        }
                        GUILayout.FlexibleSpace();
                        if (message.Cost > 0)
                        {
                            GUILayout.Label($"Cost: ${message.Cost:F2}", EditorStyles.miniLabel, GUILayout.Height(ToolbarH));
                            GUILayout.Space(5);
                        }
                        if (GUILayout.Button(EditorGUIUtility.IconContent("Clipboard"), GUILayout.Width(20), GUILayout.Height(20)))
                        {
                            EditorGUIUtility.systemCopyBuffer = message.content;
                        }
                        EditorGUILayout.EndHorizontal();
                    }
                    EditorGUILayout.EndVertical();
                    GUILayout.Space(4);
                }
            }
            
            EditorGUILayout.EndScrollView();

            // Auto-scroll is applied only on Repaint, after the list has been laid out. While
            // streaming, the flag stays set and another repaint is requested so the view follows
            // new text; otherwise the one-shot flag is cleared.
            if (scrollToBottom || isAnswering)
            {
                if (Event.current.type == EventType.Repaint)
                {
                    chatScroll.y = float.MaxValue;
                    if (isAnswering) {
                        Repaint();
                    }
                    if (!isAnswering) {
                        scrollToBottom = false;
                    }
                }
            }

            // Show loading progress if currently loading
            if (_isLoadingHistory)
            {
                // While a progressive load runs, only the status line and progress bar follow the
                // list. The return skips the input panel, drop handling and Send, so no prompt can
                // be built on a partly loaded history.
                EditorGUILayout.BeginVertical(GUI.skin.box);
                EditorGUILayout.LabelField(_loadingStatus, EditorStyles.boldLabel);
                EditorGUI.ProgressBar(EditorGUILayout.GetControlRect(false, ToolbarH), _loadingProgress, "");
                EditorGUILayout.EndVertical();
                return; // Skip rendering input controls while loading
            }

            EditorGUILayout.BeginVertical(EditorStyles.helpBox);

            EditorGUILayout.BeginHorizontal();
            // Starting a new conversation replaces the history and clears the input, attachments,
            // verification state, rich-text cache and measured heights. Heights are keyed by
            // message index and would not fit another conversation.
            if (GUILayout.Button("+", GUILayout.Width(22), GUILayout.Height(EditorGUIUtility.singleLineHeight + 4)))
            {
                _currentHistory = ChatHistoryManager.StartNewConversation();
                chatInput = "";
                _attachedFiles.Clear(); _currentTotalAttachedFileSize = 0;
                _verifiedFileCount = -1; _isVerifyingFileCount = false; _verificationStatusText = "";
                _richTextCache.Clear();
                _messageHeights.Clear(); // Clear cached message heights for new conversation
                scrollToBottom = true;
                Repaint(); GUI.FocusControl(null);
            }
            // Opens the saved-conversation list. The second icon name is used only when the first
            // lookup returns null.
            if (GUILayout.Button(EditorGUIUtility.IconContent("_Menu") ?? EditorGUIUtility.IconContent("Refresh@2x"), GUILayout.Width(25), GUILayout.Height(EditorGUIUtility.singleLineHeight + 4)))
            {
                ShowHistoryDropdown();
            }
            GUILayout.Label("Chat with Model", WelteViaWindowUIHelper.Big(EditorStyles.boldLabel));
            
            GUILayout.FlexibleSpace();

            GUILayout.Label("Include:", GUILayout.Width(60));
            // Each toggle writes to EditorPrefs only when its value actually changes, so unchanged
            // events cause no writes.
            bool newIncludeHistory = EditorGUILayout.ToggleLeft("History", _includeHistory, GUILayout.Width(70));
            if (newIncludeHistory != _includeHistory)
            {
                _includeHistory = newIncludeHistory;
                EditorPrefs.SetBool("WelteVia_IncludeHistory", _includeHistory);
                Repaint();
            }
            bool newIncludeSceneInfo = EditorGUILayout.ToggleLeft("Scene", _includeSceneInfo, GUILayout.Width(70));
            if (newIncludeSceneInfo != _includeSceneInfo)
            {
                _includeSceneInfo = newIncludeSceneInfo;
                EditorPrefs.SetBool("WelteVia_IncludeSceneInfo", _includeSceneInfo);
                // Turning scene info on generates the description once to cache its length;
                // turning it off resets the length to zero.
                _cachedSceneInfoLength = _includeSceneInfo ? SceneManagerUtils.GenerateSceneDescriptionForPrompt().Length : 0;
                Repaint();
            }
            GUILayout.FlexibleSpace();

            // showSpinner becomes true when the estimate exceeds a known context size, or when the
            // context is unknown and the estimate is above zero. Either case disables Send below.
            bool showSpinner = false;
            int estimatedTokensForDisplay = 0;
            // The token estimate counts the characters of the input, the attachment contents, the
            // history when enabled (full content for user messages, displayed content for all
            // others) and the system prompt. The total is divided by 1.9 and rounded up; 1000
            // characters give 527 tokens.
            if (selectedModelIndex >= 0 && selectedModelIndex < models.Count)
            {
                // Estimate current input and attached files
                long currentInputAndAttachmentsLength = chatInput.Length;
                foreach (var file in _attachedFiles)
                {
                    currentInputAndAttachmentsLength += file.content.Length;
                }
                
                // Long-context approximation: include chat history length if enabled
                long historyCharCount = 0;
                if (_includeHistory)
                {
                    foreach (var h in _currentHistory.Messages)
                    {
                        if (h.role == "user") 
                            historyCharCount += (h.fullContent ?? h.content).Length;
                        else 
                            historyCharCount += h.content.Length;
                    }
                }

                long totalEstimatedChars = currentInputAndAttachmentsLength + historyCharCount;
                
                // Add system prompt length to estimate
                string currentSystemPromptForCount = Config.GetSystemPrompt();
                if (!string.IsNullOrEmpty(currentSystemPromptForCount))
                {
                    totalEstimatedChars += currentSystemPromptForCount.Length;
                }
                
                estimatedTokensForDisplay = Mathf.CeilToInt(totalEstimatedChars / 1.9f);

                GUIStyle tokenLabelStyle = new GUIStyle(EditorStyles.miniLabel);
                // With a known context, the label shows estimate over context in millions with
                // three decimals: 20,000 of 128,000 tokens reads ~0.020M/0.128M. The label turns
                // red once the estimate passes the context.
                if (_selectedModelContextTokens > 0) // This logic applies to all models (Ollama, Gemini)
                {
                    bool exceedsContext = estimatedTokensForDisplay > _selectedModelContextTokens;
                    if (exceedsContext)
                    {
                        tokenLabelStyle.normal.textColor = Color.red;
                    }
                    string estimatedTokensStr = (estimatedTokensForDisplay / 1000000.0M).ToString("F3") + "M";
                    string contextTokensStr = (_selectedModelContextTokens / 1000000.0M).ToString("F3") + "M";
                    GUILayout.Label("~" + estimatedTokensStr + "/" + contextTokensStr + " tokens", tokenLabelStyle);
                    showSpinner = exceedsContext && estimatedTokensForDisplay > 0;
                }
                else // Context not set or known, but we have an estimate based on history chars
                {
                    // With an unknown context, the label is yellow and shows a question mark
                    // instead of the context size.
                    tokenLabelStyle.normal.textColor = Color.yellow;
                    string estimatedTokensStr = (estimatedTokensForDisplay / 1000000.0M).ToString("F3") + "M";
                    GUILayout.Label("~" + estimatedTokensStr + "/?M tokens", tokenLabelStyle);
                    showSpinner = estimatedTokensForDisplay > 0; 
                }

                // The next-input cost uses only the input price per thousand tokens: 20,000 tokens
                // at 0.001 gives $0.02. Output cost is added only after a reply, in
                // StreamChatResponse.
                if (models[selectedModelIndex].InputTokenPrice > 0 || models[selectedModelIndex].OutputTokenPrice > 0)
                {
                    // Prices are per 1K tokens
                    decimal workingEstCost = (estimatedTokensForDisplay / 1000.0M) * models[selectedModelIndex].InputTokenPrice;
                    GUILayout.Label($"Est. Next Input: ${workingEstCost:F2}", EditorStyles.miniLabel);
                }
            }
            EditorGUILayout.EndHorizontal(); // End Header Row

            // Show cumulative session cost
            EditorGUILayout.BeginHorizontal();
            GUILayout.FlexibleSpace();
            GUILayout.Label($"Total Session Cost: ${_totalSessionCost:F2}", EditorStyles.boldLabel);
            EditorGUILayout.EndHorizontal();

            // Label only. The actual drop target is the rect of the input panel, captured further
            // down.
            GUILayout.Box("Drag & Drop Files Here (Text, Code, MD)", GUILayout.ExpandWidth(true), GUILayout.MinHeight(30));

            if (_attachedFiles.Count > 0)
            {
                EditorGUILayout.BeginVertical(EditorStyles.helpBox);
                int fileCountAttached = 0;
                int folderCountAttached = 0;
                // A directory counts once as a folder and adds its FileCount to the file total; a
                // single file adds one.
                foreach(var attachedFile in _attachedFiles) {
                    if (attachedFile.IsDirectory) { folderCountAttached++; fileCountAttached += attachedFile.FileCount; }
                    else { fileCountAttached++; }
                }
                
                // Both directory branches build the same text. Any directory present gives the
                // "dirs, files" form, and only lists made entirely of files get "Attached N
                // files".
                string attachmentSummaryText;
                if (folderCountAttached > 0 && (_attachedFiles.Count - folderCountAttached > 0) ) 
                    attachmentSummaryText = $"Attached {folderCountAttached} dirs, {fileCountAttached} files";
                else if (folderCountAttached > 0)
                    attachmentSummaryText = $"Attached {folderCountAttached} dirs, {fileCountAttached} files";
                else
                    attachmentSummaryText = $"Attached {fileCountAttached} files";

                // GUI.color is changed only for the summary label and restored right after it, so
                // the pills below keep the normal colour.
                Color originalColor = GUI.color;
                if (_isVerifyingFileCount)
                {
                    attachmentSummaryText += " (Verifying with model" + _verificationStatusText + ")"; 
                }
                else if (_verifiedFileCount != -1)
                {
                    if (_verifiedFileCount == -2) 
                    {
                         attachmentSummaryText += " (Verification failed!)";
                         GUI.color = Color.red;
                    }
                    else
                    {
                        attachmentSummaryText += $" (Verified by model: {_verifiedFileCount})";
                        if (_verifiedFileCount < fileCountAttached)
                        {
                            GUI.color = Color.red; 
                        }
                        else if (_verifiedFileCount > fileCountAttached)
                        {
                            GUI.color = Color.yellow; 
                        }
                    }
                }
                GUILayout.Label(attachmentSummaryText, EditorStyles.boldLabel);
                GUI.color = originalColor; 

                // Removals are collected during the loop and applied after it, because removing
                // from _attachedFiles while iterating it by index would skip the next pill.
                List<FileInfoData> filesToRemoveThisFrame = new List<FileInfoData>();

                float availableWidth = EditorGUIUtility.currentViewWidth - 40;

                float currentRowWidth = 0;
                EditorGUILayout.BeginHorizontal();
                for (int i = 0; i < _attachedFiles.Count; i++)
                {
                    var attachedFile = _attachedFiles[i];
                    var pillContent = new GUIContent(attachedFile.IsDirectory ? 
                        $"📁 {attachedFile.name} ({attachedFile.FileCount} files, {attachedFile.size/1024f:F1}KB) [x]" : 
                        $"📄 {attachedFile.name} ({attachedFile.size/1024f:F1}KB) [x]");
                    var pillSize = EditorStyles.miniButton.CalcSize(pillContent);
                    pillSize.x = Mathf.Min(pillSize.x, availableWidth); // Prevent pill from being wider than the available width

                    // Pills wrap by hand. A new row starts when the next pill plus its margin
                    // would exceed the available width, but never before the first pill of a row,
                    // so an over-wide pill still gets its own row. Pill width is also capped at
                    // the row width.
                    if (currentRowWidth > 0 && (currentRowWidth + pillSize.x + EditorStyles.miniButton.margin.horizontal) > availableWidth)
                    {
                        EditorGUILayout.EndHorizontal();
                        EditorGUILayout.BeginHorizontal();
                        currentRowWidth = 0;
                    }

                    if (GUILayout.Button(pillContent, EditorStyles.miniButton, GUILayout.Width(pillSize.x)))
                    {
                        filesToRemoveThisFrame.Add(attachedFile);
                    }
                    currentRowWidth += pillSize.x + EditorStyles.miniButton.margin.horizontal;
                }
                EditorGUILayout.EndHorizontal();

                foreach (var fileToRemove in filesToRemoveThisFrame)
                {
                    // Each removal subtracts the file's size, so the running total stays equal to
                    // the sum of the remaining attachments.
                    _currentTotalAttachedFileSize -= fileToRemove.size;
                    _attachedFiles.Remove(fileToRemove);
                    Repaint(); // Repaint to update drag & drop area
                }

                EditorGUILayout.EndVertical();
                GUILayout.Space(5);
            }

            float minInputHeight = 60f; // or 2 * EditorGUIUtility.singleLineHeight
            // Input height is a tenth of the window height, with a minimum of 60 pixels; a
            // 900-pixel window gives 90.
            float dynamicInputHeight = Mathf.Max(minInputHeight, position.height * 0.1f); 
            // The control name lets focus be checked below, so keyboard handling applies only
            // while the chat input has focus.
            GUI.SetNextControlName("ChatInput");
            chatInput = EditorGUILayout.TextArea(chatInput, WelteViaWindowUIHelper.Big(EditorStyles.textArea), GUILayout.Height(dynamicInputHeight), GUILayout.ExpandWidth(true));

            EditorGUILayout.EndVertical(); // End Input Area

            // The last rect here is the input panel. It is meaningful only during Repaint and drag
            // events, so it is cached then and reused on the other events.
            if (Event.current.type == EventType.Repaint || Event.current.type == EventType.DragUpdated || Event.current.type == EventType.DragPerform || Event.current.type == EventType.DragExited)
            {
                _mainDropAreaRect = GUILayoutUtility.GetLastRect();
            }

            // Drop handling receives callbacks for directories and single files, plus the model
            // list, system prompt and message converter. It returns the updated list, total size
            // and verification state, which replace the window's copies.
            if (_mainDropAreaRect != Rect.zero)
            {
                var dropResult = FileManager.HandleFileDrop(
                    _mainDropAreaRect,
                    Event.current,
                    _attachedFiles,
                    _currentTotalAttachedFileSize,
                    Repaint,
                    (dirPath, baseName, startNum) => AggregateDirectoryContentRecursive(dirPath, baseName, startNum),
                    (filePath, filesList, sizeAction) => ProcessSingleFileDrop(filePath, filesList, sizeAction),
                    EditorPrefs.GetString("WelteVia_SystemPrompt", ""),
                    selectedModelIndex,
                    models,
                    ConvertHistoryMessagesToApiMessages,
                    _isVerifyingFileCount,
                    _verifiedFileCount
                );
                _attachedFiles = dropResult.AttachedFiles;
                _currentTotalAttachedFileSize = dropResult.CurrentTotalAttachedFileSize;
                _isVerifyingFileCount = dropResult.IsVerifyingFileCount;
                _verifiedFileCount = dropResult.VerifiedFileCount;
                if (dropResult.RepaintNeeded) Repaint();
            }

            // focusedOnTextArea is recomputed on every event from the control name set on the
            // input.
            string focusedControl = GUI.GetNameOfFocusedControl();
            focusedOnTextArea = (focusedControl == "ChatInput");

            // Keyboard event handling via helper
            WelteViaWindowUIHelper.ProcessKeyboardEvents(Event.current, focusedOnTextArea, isAnswering, selectedModelIndex, models.Count, chatInput,
                () => SendChatPrompt(),
                Repaint
            );

            if (isAnswering)
            {
                // Show the "Answering" text and Stop button together
                EditorGUILayout.BeginHorizontal();
                EditorGUILayout.LabelField(_answeringText, EditorStyles.miniLabel);
                GUILayout.Space(8);
                EditorGUI.BeginDisabledGroup(!isAnswering);
                if (GUILayout.Button("Stop", GUILayout.Width(60), GUILayout.Height(22)))
                {
                    // Stop cancels the shared token source that every API source receives. When
                    // the call throws on cancellation, the catch blocks append "[Request
                    // canceled]" to the reply.
                    stopRequested = true;
                    _ollamaApiCts?.Cancel(); // Always cancel regardless of model type
                }
                EditorGUI.EndDisabledGroup();
                EditorGUILayout.EndHorizontal();
            }

            // Bottom row with buttons and dropdowns
            GUILayout.Space(4);
            EditorGUILayout.BeginHorizontal();

            // Settings and refresh icons grouped together
            if (GUILayout.Button(EditorGUIUtility.IconContent("Settings"), GUILayout.Width(26), GUILayout.Height(ToolbarH)))
            {
                Config.ShowWindow();
            }
            if (GUILayout.Button(EditorGUIUtility.IconContent("Refresh"), GUILayout.Width(26), GUILayout.Height(ToolbarH)))
            {
                RefreshModels();
            }

            GUILayout.FlexibleSpace();

            // buttons for model choice and the ask or agent mode choice
            float modelRowHeight = 22f;
            var modelPopupStyle = new GUIStyle(EditorStyles.popup)
            {
                fontSize = EditorStyles.miniButton.fontSize,
                alignment = TextAnchor.MiddleLeft,
                padding = { top = 4, bottom = 4, left = 6, right = 6 }
            };
            // With no models, a disabled placeholder popup is drawn and the selection index is
            // left unchanged, so Send stays disabled.
            if (modelDisplayNames.Length == 0)
            {
                EditorGUI.BeginDisabledGroup(true);
                EditorGUILayout.Popup(0, new string[] { "No models" }, modelPopupStyle, GUILayout.Width(modelPopupWidth), GUILayout.Height(modelRowHeight));
                EditorGUI.EndDisabledGroup();
            }
            else
            {
                // Clamping turns a -1 or stale index into a valid one as soon as models exist: -1
                // with five models becomes 0, and 7 becomes 4. This change is not persisted; only
                // a popup change goes through OnModelSelectionChanged.
                selectedModelIndex = Mathf.Clamp(selectedModelIndex, 0, models.Count - 1);
                int oldSelection = selectedModelIndex;
                int newSelection = EditorGUILayout.Popup(selectedModelIndex, modelDisplayNames, modelPopupStyle, GUILayout.Width(modelPopupWidth), GUILayout.Height(modelRowHeight));
                // Only a changed selection is persisted and re-queried. OnModelSelectionChanged
                // ignores indexes outside the list.
                if (newSelection != oldSelection)
                {
                    Debug.Log($"[OnGUI] Model selection changed from index {oldSelection} to {newSelection}");
                    if (newSelection >= 0 && newSelection < models.Count)
                    {
                        var selectedModel = models[newSelection];
                        Debug.Log($"[OnGUI] New selected model: Id='{selectedModel.Id}', Name='{selectedModel.Name}', DisplayName='{selectedModel.DisplayName}'");
                    }
                    OnModelSelectionChanged(newSelection);
                }

            }

            // Initialize the dropdown options if not done already
            if (askAgentOptions == null)
            {
                askAgentOptions = new string[] { "Ask", "Agent" };
            }

            int oldAskAgentIndex = askAgentSelectedIndex;
            askAgentSelectedIndex = EditorGUILayout.Popup(askAgentSelectedIndex, askAgentOptions, modelPopupStyle, GUILayout.Width(70), GUILayout.Height(modelRowHeight));
            // Switching to the second mode only shows a notification; Send behaves the same in
            // both modes.
            if (askAgentSelectedIndex != oldAskAgentIndex && askAgentSelectedIndex == 1)
            {
                ShowNotification("Coming soon...");
            }
            // Send is enabled only when no answer is streaming, a model is selected, there is text
            // or at least one attachment, and the token check above did not flag the request.
            bool modelSelected = selectedModelIndex >= 0 && selectedModelIndex < models.Count;
            EditorGUI.BeginDisabledGroup(isAnswering || !modelSelected || (string.IsNullOrWhiteSpace(chatInput) && _attachedFiles.Count == 0) || showSpinner);
            if (GUILayout.Button("Send", GUILayout.Width(60), GUILayout.Height(ToolbarH)))
            {
                // The send is deferred with delayCall, so the async prompt building runs outside
                // the current OnGUI event.
                EditorApplication.delayCall += async () =>
                {
                    await SendChatPrompt();
                };
            }
            EditorGUI.EndDisabledGroup();

            EditorGUILayout.EndHorizontal(); // End Bottom Row

            EditorGUILayout.EndVertical(); // End Main Content Area

            // END MAIN: Chat UI only
            
            // Show loading progress if currently loading
            if (_isLoadingHistory)
            {
                EditorGUILayout.BeginVertical(GUI.skin.box);
                EditorGUILayout.LabelField(_loadingStatus, EditorStyles.boldLabel);
                EditorGUI.ProgressBar(EditorGUILayout.GetControlRect(false, ToolbarH), _loadingProgress, "");
                EditorGUILayout.EndVertical();
                
                // Render the loaded messages even while loading progress bar is shown
                int loadedMessageCount = _currentHistory.Messages.Count;
                for (int i = 0; i < loadedMessageCount; i++)
                {
                    var message = _currentHistory.Messages[i];
                    string displayContent = GetCachedRichText(message.content);
                    
                    GUIStyle messageStyleToUse = message.role == "user" ? _userMessageStyle : _assistantMessageStyle;
                    
                    if (message.role == "user" && IsCommandResultMessage(message))
                    {
                        messageStyleToUse = new GUIStyle(_userMessageStyle);
                        messageStyleToUse.normal.textColor = new Color(1, 1, 1, 0.5f);
                    }
                    
                    if (messageStyleToUse == null) 
                    {
                        var fallbackStyle = new GUIStyle(EditorStyles.textArea);
                        fallbackStyle.fontSize = _chatFontSize;
                        fallbackStyle.wordWrap = true;
                        fallbackStyle.richText = true;
                        if (_lastUsedFontForMessageStyles != null) fallbackStyle.font = _lastUsedFontForMessageStyles;
                        
                        if (message.role == "user") {
                            _userMessageStyle = new GUIStyle(fallbackStyle);
                            _userMessageStyle.normal.textColor = Color.cyan;
                            messageStyleToUse = _userMessageStyle;
                        } else {
                            _assistantMessageStyle = new GUIStyle(fallbackStyle);
                            _assistantMessageStyle.normal.textColor = Color.white;
                            messageStyleToUse = _assistantMessageStyle;
                        }
                    }
                    
                    EditorGUILayout.BeginVertical();
                    bool isCommandResult = message.role == "user" && IsCommandResultMessage(message);
                    WelteViaWindowUIHelper.DrawMessage(displayContent, messageStyleToUse, EditorGUIUtility.currentViewWidth - 40, _currentHistory, codeBlockScrollPositions, _lastUsedFontForMessageStyles, Repaint, isCommandResult, _chatFontSize);
                    EditorGUILayout.EndVertical();
                    
                    GUILayout.Space(4);
                }
                
                EditorGUILayout.EndScrollView();
            }

        }

        /// <summary>
        /// Packs the current input and attachments into one user message, records it, builds the
        /// message list for the API and starts streaming. Input and attachments are snapshotted and
        /// cleared from the UI before the first await, so typing during the request cannot change
        /// what is sent. If no user content remains for the API list, the snapshot is restored.
        /// </summary>
        async Task SendChatPrompt()
        {
            // Each user send opens a new turn, in which the model may issue one command again.
            _hasExecutedCommandThisTurn = false;
             
            // Defensive checks to detect lost conversation history
            if (_currentHistory == null)
            {
                Debug.LogError("[SendChatPrompt] _currentHistory is null! This should never happen during sending.");
            }
            else if (_currentHistory.Messages == null)
            {
                Debug.LogError("[SendChatPrompt] _currentHistory.Messages is null! This should never happen during sending.");
            }
            else if (_currentHistory.Messages.Count > 0 && 
                _currentHistory.Messages[_currentHistory.Messages.Count - 1].role == "assistant" && 
                string.IsNullOrEmpty(_currentHistory.Messages[_currentHistory.Messages.Count - 1].content))
            {
                Debug.LogWarning("[SendChatPrompt] Last message is an empty assistant placeholder. This may indicate a previous stream was interrupted.");
            }

            // Whitespace-only input passes this check. Without files it is caught after packing,
            // when trimming leaves an empty message and nothing is sent.
            if (string.IsNullOrEmpty(chatInput) && _attachedFiles.Count == 0)
            {
                return; // Nothing to send
            }
            
            if (selectedModelIndex < 0 || selectedModelIndex >= models.Count)
            {
                Debug.LogError("No model selected or invalid selection index.");
                return;
            }

            // Capture state for the current streaming operation
            ModelUIData currentModel = models[selectedModelIndex];
            string currentChatInputForPrompt = chatInput;
            // Copied so that clearing _attachedFiles later does not empty the list used here or
            // restored on failure.
            List<FileInfoData> currentAttachedFilesForPrompt = new List<FileInfoData>(_attachedFiles);

            // Largest items come first, so attachments appear in the prompt in descending size,
            // and the file numbers follow that order.
            List<FileInfoData> sortedAttachedFiles = currentAttachedFilesForPrompt.OrderByDescending(f => f.size).ToList();
            // Trailing line breaks are removed only from the text kept for display. The packed API
            // text uses the raw input and is trimmed as a whole.
            var cleanChatInput = currentChatInputForPrompt.TrimEnd('\r', '\n');

            StringBuilder aggregatedFilesAndUserPromptBuilder = new StringBuilder();
            // File numbering starts at 1 and continues across directories, because a directory
            // returns the next free number. A folder packing three files, numbered 1 to 3, is
            // followed by a single file numbered 4.
            int currentFileNumberForPrompt = 1;

            // Each file becomes a block with BEGIN and END markers carrying its number and path, a
            // language line and a fenced copy of the content, followed by a blank line. Directory
            // contents are read again from disk here; single files use the content stored when
            // they were attached.
            if (sortedAttachedFiles.Count > 0)
            {
                foreach (var fileOrDirInfo in sortedAttachedFiles)
                {
                    if (fileOrDirInfo.IsDirectory)
                    {
                        DirectoryProcessingResult dirResult = AggregateDirectoryContentRecursive(fileOrDirInfo.path, fileOrDirInfo.name, currentFileNumberForPrompt);
                        aggregatedFilesAndUserPromptBuilder.Append(dirResult.AggregatedContent);
                        currentFileNumberForPrompt = dirResult.NextFileNumber;
                    }
                    else
                    {
                        string fileLanguage = GetLanguageFromFileName(fileOrDirInfo.name);
                        aggregatedFilesAndUserPromptBuilder.AppendLine($"--- BEGIN FILE NUMBER {currentFileNumberForPrompt}: {fileOrDirInfo.path} ---");
                        aggregatedFilesAndUserPromptBuilder.AppendLine($"Language: {fileLanguage}");
                        aggregatedFilesAndUserPromptBuilder.AppendLine("Content:");
                        aggregatedFilesAndUserPromptBuilder.AppendLine("```" + fileLanguage);
                        aggregatedFilesAndUserPromptBuilder.AppendLine(fileOrDirInfo.content);
                        aggregatedFilesAndUserPromptBuilder.AppendLine("```");
                        aggregatedFilesAndUserPromptBuilder.AppendLine($"--- END FILE NUMBER {currentFileNumberForPrompt}: {fileOrDirInfo.path} ---");
                        aggregatedFilesAndUserPromptBuilder.AppendLine();
                        currentFileNumberForPrompt++;
                    }
                }
            }
            
            // The user's text goes after all file blocks.
            aggregatedFilesAndUserPromptBuilder.Append(currentChatInputForPrompt);
            string finalUserMessageForApiAndHistory = aggregatedFilesAndUserPromptBuilder.ToString().Trim();

            // Additional validation to prevent empty content
            if (string.IsNullOrEmpty(finalUserMessageForApiAndHistory))
            {
                Debug.LogError("[SendChatPrompt] Final content is empty after processing. Cannot send empty message to API.");
                Repaint();
                return;
            }

            // itemCount counts directories and totalFilesInItems counts every file. The third
            // AddUser argument works out to the directory count: 2 with two folders, and 0 with
            // only files.
            int itemCount = 0;
            int totalFilesInItems = 0;
            foreach (var itemInfo in sortedAttachedFiles)
            {
                if (itemInfo.IsDirectory)
                {
                    itemCount++;
                    totalFilesInItems += itemInfo.FileCount;
                }
                else
                {
                    totalFilesInItems++; 
                }
            }
            // The displayed content is the cleaned input and the full content holds the files plus
            // the text, so the chat shows only what was typed while the API receives everything.
            _currentHistory.AddUser(cleanChatInput, finalUserMessageForApiAndHistory, itemCount > 0 ? itemCount : (totalFilesInItems > 0 ? 0 : totalFilesInItems), totalFilesInItems); 
            
            // Cleared before the await, so the input is already empty when the new message first
            // appears.
            chatInput = ""; 
            _attachedFiles.Clear(); _currentTotalAttachedFileSize = 0;
            _verifiedFileCount = -1; _isVerifyingFileCount = false; _verificationStatusText = "";

            scrollToBottom = true; // Ensure UI scrolls to show the new user message
            Repaint(); // Repaint to show the user's message immediately
            
            // Yield to the next frame to allow UI to update and ensure history is properly maintained
            await Task.Yield();

            Debug.Log($"Sending chat prompt with {sortedAttachedFiles.Count} attached files (top-level items). Current turn content sorted by size.");
            
            // Order of the API list: the system prompt first (plus the scene description when
            // enabled), then either the whole history, which already ends with the user message
            // just added, or only that message when history is off.
            List<ChatMessage> conversationToSendToApi = new List<ChatMessage>();

            // System prompt MUST be prepended for the API call if includeHistory is ON, or alone if it is OFF.
            string sysPromptContent = Config.GetSystemPrompt();
            if (_includeSceneInfo)
            {
                string sceneInfo = SceneManagerUtils.GenerateSceneDescriptionForPrompt();
                sysPromptContent += "\n\n--- BEGIN ACTIVE SCENE INFO ---\n" + sceneInfo + "\n--- END ACTIVE SCENE INFO ---";
            }
            conversationToSendToApi.Add(new ChatMessage { role = "system", content = sysPromptContent });

            // Process and add history if enabled
            if (_includeHistory)
            {
                // Each stored message sends its full content when present and its displayed
                // content otherwise. Messages that are blank after trimming are left out.
                foreach (var histMsg in _currentHistory.Messages)
                {
                    string contentForApi = histMsg.fullContent;
                    if (string.IsNullOrEmpty(contentForApi)) { 
                        contentForApi = histMsg.content; 
                    }

                    if (!string.IsNullOrEmpty(contentForApi?.Trim())) {
                        conversationToSendToApi.Add(new ChatMessage { role = histMsg.role, content = contentForApi });
                    }
                }
            }
            else
            {
                // Add ONLY the current user prompt if history is off. System prompt already added above if available.
                conversationToSendToApi.Add(new ChatMessage { role = "user", content = finalUserMessageForApiAndHistory });
            }

            // Validate that we have actual user content to send, not just a system prompt
            bool hasUserContent = conversationToSendToApi.Any(msg => msg.role == "user" && !string.IsNullOrEmpty(msg.content?.Trim()));
            // Without any non-blank user message, the request is abandoned and the input and
            // attachments are restored from the snapshot. The user message already added to the
            // history stays in it.
            if (!hasUserContent)
            {
                Debug.LogError("[SendChatPrompt] No user content found in API conversation. Cannot send empty request.");
                // Restore the chat input and attached files
                chatInput = currentChatInputForPrompt;
                _attachedFiles = currentAttachedFilesForPrompt;
                _currentTotalAttachedFileSize = currentAttachedFilesForPrompt.Sum(f => f.size);
                Repaint();
                return;
            }

            // Assistant response currently appended to _currentHistory
            ChatMessage assistantMessage = _currentHistory.AddAssistantPlaceholder();

            // Estimate INPUT tokens from each message being sent
            int actualInputTokens = 0;
            // The placeholder is added after the API list is built, so it is not part of the
            // request. Input tokens are estimated per message as characters divided by 1.9,
            // rounded up, then summed: messages of 100 and 1000 characters give 53 + 527 = 580.
            // This value prices the exchange once streaming ends.
            foreach (var msg in conversationToSendToApi)
            {
                actualInputTokens += Mathf.CeilToInt((msg.fullContent ?? msg.content).Length / 1.9f);
            }

            // Because this is awaited, SendChatPrompt finishes only after the stream, pricing,
            // saving and any command follow-up are done.
            await StreamChatResponse(ConvertHistoryMessagesToApiMessages(conversationToSendToApi), assistantMessage, sortedAttachedFiles, currentModel, actualInputTokens);
        }

        /// <summary>
        /// Rebuilds the model list from WelteViaApi and then OllamaApi, assigns prices, restores
        /// the saved selection by ID and refreshes the details. The list is cleared before the
        /// first await, so OnGUI sees an empty list while loading. Any exception resets the list,
        /// names and selection to empty.
        /// </summary>
        async void RefreshModels()
        {
            modelDetails = "Loading...";
            Repaint();
            models.Clear();
            
            try
            {
                // Fetch WelteVia models first
                var welteViaModels = await WelteViaApi.FetchModelsAsync();

                // Debug: log the WelteVia models
                if (welteViaModels != null)
                {
                    for (int i = 0; i < welteViaModels.Count; i++)
                    {
                        if (welteViaModels[i] == null)
                            Debug.LogError($"welteViaModels[{i}] is null!");
                        else
                            Debug.Log($"welteViaModels[{i}]: Name={welteViaModels[i].Name}, Id={welteViaModels[i].Id}");
                    }
                }

                // Then check for any null properties
                foreach (var model in welteViaModels)
                {
                    // Null entries and entries without a name are logged and skip the price step,
                    // but AddRange below still adds the whole list, including them.
                    if (model == null)
                    {
                        Debug.LogError("Encountered null model in welteViaModels!");
                        continue;
                    }
                    if (model.Name == null)
                    {
                        Debug.LogError($"Model with Id={model.Id} has null Name!");
                        continue;
                    }

                    // Hard-coded pricing (dollars per 1K tokens)
                    if (model.Name.Contains("gemini-1.5-pro"))
                    {
                        // Prices are matched by name substring in the order written, so the first
                        // matching pattern wins. Any other name gets 0.001 for input and 0.002 for
                        // output per thousand tokens.
                        model.InputTokenPrice = 0.00125M;
                        model.OutputTokenPrice = 0.005M;
                    }
                    else if (model.Name.Contains("gemini-1.5-flash"))
                    {
                        model.InputTokenPrice = 0.000075M;
                        model.OutputTokenPrice = 0.0003M;
                    }
                    else if (model.Name.Contains("gemini-2.5-pro"))
                    {
                        model.InputTokenPrice = 0.00125M;
                        model.OutputTokenPrice = 0.010M;
                    }
                    else if (model.Name.Contains("gemini-2.5-flash"))
                    {
                        model.InputTokenPrice = 0.00015M;
                        model.OutputTokenPrice = 0.0006M;
                    }
                    else
                    {
                        model.InputTokenPrice = 0.001M;
                        model.OutputTokenPrice = 0.002M;
                    }
                }

                models.AddRange(welteViaModels);

                // Fetch Ollama models
                List<OllamaApi.ModelInfo> ollamaModelInfos = await OllamaApi.FetchModelsAsync();
                // Each local model needs one extra awaited request for its context size, made one
                // after another, so refresh time grows with the number of local models.
                foreach (var ollamaModel in ollamaModelInfos)
                {
                    int contextTokens = await OllamaApi.GetModelContextTokensAsync(ollamaModel.name);
                    // Local entries get an ID prefixed with "ollama/", zero prices, and "N/A" when
                    // details are missing. An unparsable modified date becomes DateTime.MinValue,
                    // which UpdateModelDetailsAndContext then leaves out.
                    var modelData = new ModelUIData
                    {
                        Id = "ollama/" + ollamaModel.name,
                        Name = ollamaModel.name,
                        DisplayName = $"{ollamaModel.name} (Ollama, {WelteViaWindowUIHelper.FormatSize(ollamaModel.size)}, {contextTokens} tokens)",
                        Source = ApiSource.Ollama,
                        ContextTokens = contextTokens,
                        SizeBytes = ollamaModel.size,
                        Family = ollamaModel.details?.family ?? "N/A",
                        Format = ollamaModel.details?.format ?? "N/A",
                        ModifiedDate = DateTime.TryParse(ollamaModel.modified_at, out var dt) ? dt : DateTime.MinValue,
                        // Ollama models are typically free unless you host them remotely incurring costs
                        InputTokenPrice = 0m,
                        OutputTokenPrice = 0m
                    };
                    models.Add(modelData);

                }

                // Update display names and selection state
                modelDisplayNames = models.Select(m => m.DisplayName).ToArray();

                // The saved ID defaults to the first model's ID. If the saved ID is not in the new
                // list, the first model is selected and saved; with an empty list the selection
                // becomes -1.
                selectedModelId = EditorPrefs.GetString("WelteVia_SelectedModelId", models.Count > 0 ? models[0].Id : string.Empty);
                selectedModelIndex = models.FindIndex(m => m.Id == selectedModelId);
                if (selectedModelIndex < 0 && models.Count > 0)
                {
                    selectedModelIndex = 0;
                    selectedModelId = models[0].Id;
                    EditorPrefs.SetString("WelteVia_SelectedModelId", selectedModelId);
                }
                else if (models.Count == 0)
                {
                    selectedModelIndex = -1;
                    selectedModelId = string.Empty;
                }

                // Update details and context for the newly selected model
                UpdateModelDetailsAndContext();

                // Defer calculation of model popup width to next editor update cycle to avoid GUI class errors
                EditorApplication.delayCall += () =>
                {
                    // The null check on this skips the measurement if the window was destroyed
                    // before the callback ran. A measurement error falls back to a width of 200
                    // pixels.
                    if (this != null && modelDisplayNames != null && modelDisplayNames.Length > 0)
                    {
                        try
                        {
                            var style = EditorStyles.popup;
                            float maxWidth = 0;
                            foreach (var name in modelDisplayNames)
                            {
                                maxWidth = Mathf.Max(maxWidth, style.CalcSize(new GUIContent(name)).x);
                            }
                            // Popup width is the widest display name plus 20 pixels.
                            modelPopupWidth = maxWidth + 20f;
                            Repaint();
                        }
                        catch (System.Exception ex)
                        {
                            Debug.LogWarning("Error calculating popup width: " + ex.Message);
                            modelPopupWidth = 200f;
                        }
                    }
                };
            }
            catch (System.Exception ex)
            {
                modelDetails = "Error refreshing models: " + ex.Message;
                Debug.LogError("[RefreshModels] Exception: " + ex.Message);
                Debug.LogError("[RefreshModels] StackTrace: " + ex.StackTrace);
                models.Clear();
                modelDisplayNames = new string[] { };
                selectedModelIndex = -1;
                selectedModelId = string.Empty;
            }

            Repaint();
        }

        /// <summary>
        /// Copies the selected model's context size into _selectedModelContextTokens, which drives
        /// the token check in OnGUI. It also builds a summary with bold labels that leaves out
        /// size, family, format and date when they are zero, empty or MinValue.
        /// </summary>
        void UpdateModelDetailsAndContext()
        {
            if (selectedModelIndex >= 0 && selectedModelIndex < models.Count)
            {
                var selectedModelData = models[selectedModelIndex];
                StringBuilder sb = new StringBuilder();
                sb.Append("<b>ID:</b> " + selectedModelData.Id + "\n");
                sb.Append($"<b>Source:</b> {selectedModelData.Source}\n");
                sb.Append("<b>Name for API:</b> " + selectedModelData.Name + "\n");
                sb.Append($"<b>Context Tokens:</b> {selectedModelData.ContextTokens}\n");
                if (selectedModelData.SizeBytes > 0) sb.Append("<b>Size:</b> " + WelteViaWindowUIHelper.FormatSize(selectedModelData.SizeBytes) + "\n");
                if (!string.IsNullOrEmpty(selectedModelData.Family)) sb.Append("<b>Family:</b> " + selectedModelData.Family + "\n");
                if (!string.IsNullOrEmpty(selectedModelData.Format)) sb.Append("<b>Format:</b> " + selectedModelData.Format + "\n");
                if (selectedModelData.ModifiedDate != DateTime.MinValue) sb.Append($"<b>Modified:</b> {selectedModelData.ModifiedDate}\n");
                modelDetails = sb.ToString();
                _selectedModelContextTokens = selectedModelData.ContextTokens;
                EditorPrefs.SetString("WelteVia_SelectedModel", selectedModelData.Name); // read by Config's fine-tune build
            }
            else
            {
                modelDetails = "No model selected or models list empty.";
                _selectedModelContextTokens = 0;
            }
            Repaint(); // Ensure token count updates immediately
        }
        
        /// <summary>
        /// Safe method to get the selected model's name for command processing.
        /// This ensures commands are only executed when a model is selected.
        /// </summary>
        /// <param name="modelName">The name of the selected model</param>
        /// <returns>True if a valid model is selected, false otherwise</returns>
        public bool GetSelectedModelName(out string modelName)
        {
            // The index is range-checked because it can be -1 or stale after a refresh. On failure
            // the out value is an empty string.
            if (selectedModelIndex >= 0 && selectedModelIndex < models.Count)
            {
                modelName = models[selectedModelIndex].Name;
                return true;
            }
            
            modelName = "";
            return false;
        }

        /// <summary>
        /// Stores the index, persists the model ID, refreshes the details at once, then starts a
        /// context re-fetch without awaiting it. An out-of-range index only updates the stored
        /// index.
        /// </summary>
        void OnModelSelectionChanged(int newIndex)
        {
            selectedModelIndex = newIndex;
            if (selectedModelIndex >= 0 && selectedModelIndex < models.Count)
            {
                selectedModelId = models[selectedModelIndex].Id;
                EditorPrefs.SetString("WelteVia_SelectedModelId", selectedModelId); // Save selected model ID
                UpdateModelDetailsAndContext(); 
                _ = FetchContextTokensForSelectedModelAsync(); 
            }
        }

        /// <summary>
        /// For a local model, the context size is fetched again and, when positive, written into
        /// the model and its display name. The details refresh is queued with delayCall, so it runs
        /// on the editor loop after the await. The index is captured first, so a selection change
        /// during the await does not redirect the write.
        /// </summary>
        async Task FetchContextTokensForSelectedModelAsync()
        {
            try
            {
                if (selectedModelIndex >= 0 && selectedModelIndex < models.Count)
                {
                    int currentModelIndex = selectedModelIndex;
                    var currentModel = models[currentModelIndex];
                    if (currentModel.Source == ApiSource.Ollama)
                    {
                        Debug.Log($"Re-fetching context tokens for Ollama model: {currentModel.Name}");
                        int newContextTokens = await OllamaApi.GetModelContextTokensAsync(currentModel.Name);
                        // A result of zero or less keeps the earlier context size.
                        if (newContextTokens > 0)
                        {
                            currentModel.ContextTokens = newContextTokens;
                            currentModel.DisplayName = $"{currentModel.Name} (Ollama, {WelteViaWindowUIHelper.FormatSize(currentModel.SizeBytes)}, {newContextTokens} tokens)";
                            // update the display name in the list
                            modelDisplayNames[currentModelIndex] = currentModel.DisplayName;
                        }
                    }
                    EditorApplication.delayCall += UpdateModelDetailsAndContext;
                }
            }
            catch (Exception ex)
            {
                Debug.LogError("Error in FetchContextTokensForSelectedModelAsync: " + ex.Message);
            }
        }

        /// <summary>
        /// Filter chain for one dropped file, in this order: .meta, empty, over 10 MiB, over the
        /// total cap counting files already in the target list, unsupported extension, already
        /// attached. Only a file that passes all of them is read, added and reported through
        /// onSizeChanged. Any exception is logged and nothing is added.
        /// </summary>
        private void ProcessSingleFileDrop(string filePath, List<FileInfoData> targetFileList, System.Action<long> onSizeChanged)
        {
            try
            {
                var fileInfo = new System.IO.FileInfo(filePath);

                // Skip Unity meta files
                if (fileInfo.Extension.ToLowerInvariant() == ".meta")
                {
                    Debug.Log($"Skipped .meta file: {fileInfo.Name}");
                    return; 
                }

                // Skip empty files
                if (fileInfo.Length == 0)
                {
                    Debug.LogWarning($"Skipped empty file: {fileInfo.Name}");
                    return; 
                }
                
                // Skip oversized files
                if (fileInfo.Length > MaxFileSize)
                {
                    Debug.LogWarning($"Skipped file larger than {MaxFileSize / (1024*1024)}MB: {fileInfo.Name} ({fileInfo.Length / 1024}KB)");
                    return; 
                }
                
                // Max total attached file size check
                long tempTotalCurrentSize = 0;
                foreach(var existingFile in targetFileList) { tempTotalCurrentSize += existingFile.size; }
                // The total here is summed from the target list, not taken from
                // _currentTotalAttachedFileSize. With 20 MiB already attached, a 6 MiB file would
                // pass 25 MiB and is refused.
                if (tempTotalCurrentSize + fileInfo.Length > MaxTotalAttachedFileSize)
                {
                    Debug.LogWarning($"Total attached file size limit reached ({MaxTotalAttachedFileSize / (1024*1024)}MB). Cannot add: {fileInfo.Name}");
                    return; 
                }

                // Skip unsupported extensions
                string[] supportedExtensions = { ".txt", ".cs", ".js", ".ts", ".py", ".md", ".json", ".xml", ".html", ".css", ".shader", ".unity"};
                // The extension is lower-cased before comparing, so .CS and .cs both pass. The
                // list matches the one used when walking directories.
                if (!supportedExtensions.Contains(fileInfo.Extension.ToLowerInvariant()))
                {
                     Debug.LogWarning($"Skipped file with unsupported extension: {fileInfo.Name} (Ext: {fileInfo.Extension})");
                     return;
                }
                
                // Already attached check
                if (targetFileList.Any(f => f.path == filePath && !f.IsDirectory))
                {
                    // Duplicates are detected by exact path among single-file entries only, so a
                    // file inside an attached directory can still be attached on its own.
                    Debug.LogWarning($"File already attached: {fileInfo.Name}");
                    return;
                }

                // Content is read into memory now and stored on the entry, so edits made to the
                // file afterwards do not reach the prompt.
                string content = System.IO.File.ReadAllText(filePath);
                var fileData = new FileInfoData {
                    path = filePath,
                    name = fileInfo.Name,
                    content = content,
                    size = fileInfo.Length,
                    IsDirectory = false,
                    FileCount = 1 
                };
                targetFileList.Add(fileData);

                onSizeChanged?.Invoke(fileInfo.Length);

                Debug.Log($"Attached file: {fileInfo.Name} ({fileInfo.Length / 1024}KB)");
            }
            catch (Exception ex)
            {
                Debug.LogError($"Error reading dropped file {filePath}: {ex.Message}");
            }
        }

        /// <summary>
        /// Walks one directory and then its subdirectories depth-first. It returns the packed file
        /// blocks, the total size, the file count, the list of included files and the next free
        /// file number. sizeFromParentLevels carries the bytes already packed by enclosing levels,
        /// so the total cap applies across the whole tree.
        /// </summary>
        private DirectoryProcessingResult AggregateDirectoryContentRecursive(string directoryPath, string baseDirectoryNameForPrompt, int currentFileNumber, long sizeFromParentLevels = 0)
        {
            // The DirectoryProcessingResult constructor sets FileCount = 0, an empty AggregatedContent, etc.
            DirectoryProcessingResult result = new DirectoryProcessingResult(true, currentFileNumber);
            Debug.Log($"[AggregateDirectoryContentRecursive] Processing directory: {directoryPath} for base '{baseDirectoryNameForPrompt}' starting with file number {currentFileNumber}");

            // Get files and sizes directly to avoid GetFiles matching .meta files with partial extension
            try
            {
                // Only files directly inside this directory are listed here; subdirectories are
                // handled in the second block.
                var allPathsInDirectory = System.IO.Directory.GetFiles(directoryPath);
                var fileInfos = new List<(string path, long size)>();
                foreach (var path in allPathsInDirectory)
                {
                    // Skip .meta files explicitly
                    if (System.IO.Path.GetExtension(path).ToLowerInvariant() == ".meta")
                    {
                        Debug.Log($"[AggregateDirectoryContentRecursive] Skipped .meta file: {System.IO.Path.GetFileName(path)}");
                        continue;
                    }
                    try
                    {
                        var fi = new System.IO.FileInfo(path);
                        fileInfos.Add((path, fi.Length));
                    }
                    catch (Exception ex)
                    {
                        Debug.LogWarning($"[AggregateDirectoryContentRecursive] Could not get FileInfo for {path}, skipping: {ex.Message}");
                    }
                }

                // Files in each directory are packed largest first, matching the top-level order
                // used in SendChatPrompt.
                fileInfos.Sort((f1, f2) => f2.size.CompareTo(f1.size));

                foreach (var fileTuple in fileInfos)
                {
                    string filePath = fileTuple.path;
                    try {
                        FileInfo fi = new FileInfo(filePath);
                        if (fi.Length == 0) {
                            Debug.Log($"[AggregateDirectoryContentRecursive] Skipped empty file: {fi.Name}");
                            continue;
                        }
                        if (fi.Length > MaxFileSize) { // MaxFileSize is const
                            Debug.Log($"[AggregateDirectoryContentRecursive] Skipped oversized file: {fi.Name}");
                            continue;
                        }
                        // The cap adds the already attached size, what parents and this level have
                        // packed, and this file. Until the top-level walk has packed a file, the
                        // cap is not applied. With 24 MiB attached, a 2 MiB first file is still
                        // packed, and the next file is skipped.
                        if (_currentTotalAttachedFileSize + sizeFromParentLevels + result.TotalSize + fi.Length > MaxTotalAttachedFileSize && (result.FileCount > 0 || sizeFromParentLevels > 0)) {
                            Debug.LogWarning($"[AggregateDirectoryContentRecursive] Max total file size reached. Skipping {fi.Name}.");
                            continue;
                        }
                        if (!(new[] { ".txt", ".cs", ".js", ".ts", ".py", ".md", ".json", ".xml", ".html", ".css", ".shader", ".unity" }.Contains(fi.Extension.ToLowerInvariant()))) {
                            Debug.Log($"[AggregateDirectoryContentRecursive] Skipped unsupported extension: {fi.Name}");
                            continue;
                        }

                        // Each included file gets the same numbered BEGIN and END block as a
                        // single attachment. NextFileNumber advances only for files actually
                        // packed, so the numbers stay contiguous.
                        string fileContent = System.IO.File.ReadAllText(filePath);
                        string language = GetLanguageFromFileName(System.IO.Path.GetFileName(filePath));

                        result.AggregatedContent.AppendLine($"--- BEGIN FILE NUMBER {result.NextFileNumber}: {filePath} ---");
                        result.AggregatedContent.AppendLine("Language: " + language);
                        result.AggregatedContent.AppendLine("Content:");
                        result.AggregatedContent.AppendLine("```" + language);
                        result.AggregatedContent.AppendLine(fileContent);
                        result.AggregatedContent.AppendLine("```");
                        result.AggregatedContent.AppendLine($"--- END FILE NUMBER {result.NextFileNumber}: {filePath} ---");
                        result.AggregatedContent.AppendLine();

                        result.TotalSize += fi.Length;
                        result.FileCount++;
                        result.ConstituentFiles.Add((filePath, fi.Length));
                        result.NextFileNumber++;
                    }
                    catch (Exception ex) {
                        Debug.LogError($"[AggregateDirectoryContentRecursive] Error reading file {filePath}: {ex.Message}");
                    }
                }
            } catch (Exception ex) {
                 Debug.LogError($"Error accessing files in directory {directoryPath}: {ex.Message}");
            }

            try
            {
                // The subdirectory walk stops once the combined size reaches the cap, with the
                // same exemption before the first packed file. Each child starts numbering where
                // this level stopped and receives the bytes packed so far as its parent size.
                foreach (string subDir in System.IO.Directory.GetDirectories(directoryPath))
                {
                    if (_currentTotalAttachedFileSize + sizeFromParentLevels + result.TotalSize >= MaxTotalAttachedFileSize && (result.FileCount > 0 || sizeFromParentLevels > 0)) break; // Check before recursive call

                    DirectoryProcessingResult subDirResult = AggregateDirectoryContentRecursive(subDir, baseDirectoryNameForPrompt, result.NextFileNumber, sizeFromParentLevels + result.TotalSize);
                    result.AggregatedContent.Append(subDirResult.AggregatedContent);
                    result.TotalSize += subDirResult.TotalSize;
                    result.FileCount += subDirResult.FileCount;
                    result.NextFileNumber = subDirResult.NextFileNumber;
                    if (subDirResult.ConstituentFiles != null) result.ConstituentFiles.AddRange(subDirResult.ConstituentFiles);
                }
            } catch (Exception ex) {
                 Debug.LogError($"Error accessing subdirectories in {directoryPath}: {ex.Message}");
            }
            
            return result;
        }

        /// <summary>
        /// Maps history messages to the API message type, preferring full content over displayed
        /// content. A null list gives an empty list.
        /// </summary>
        private List<OllamaApi.ChatMessage> ConvertHistoryMessagesToApiMessages(List<ChatMessage> historyMessages)
        {
            List<OllamaApi.ChatMessage> apiMessages = new List<OllamaApi.ChatMessage>();
            if (historyMessages == null) return apiMessages;

            foreach (var histMsg in historyMessages)
            {
                apiMessages.Add(new OllamaApi.ChatMessage
                {
                    role = histMsg.role,
                    content = histMsg.fullContent ?? histMsg.content,
                    images = null // Text-only chat, so images list is always null
                });
            }
            return apiMessages;
        }

        /// <summary>
        /// Streams one reply into assistantMessage through the API named by currentModel.Source.
        /// All sources share one cancellation token and append chunks to the placeholder,
        /// repainting at most once per StreamRepaintInterval; the WelteVia source also routes
        /// chunks through command processing. The finally block runs the bookkeeping on every exit:
        /// await command tasks, clear streaming state, price the reply, save the history and, if
        /// commands produced results, send them back through SendCommandResultsToModel.
        /// </summary>
        async Task StreamChatResponse(List<OllamaApi.ChatMessage> conversation, 
                                      ChatMessage assistantMessage, 
                                      List<FileInfoData> filesForMatching, 
                                      ModelUIData currentModel, 
                                      int actualInputTokens)
        {
            // Defensive checks to detect lost conversation history
            if (_currentHistory == null)
            {
                Debug.LogError("[StreamChatResponse] _currentHistory is null! This should never happen during streaming.");
            }
            else if (_currentHistory.Messages == null)
            {
                Debug.LogError("[StreamChatResponse] _currentHistory.Messages is null! This should never happen during streaming.");
            }
            else if (_currentHistory.Messages.Count == 0)
            {
                Debug.LogWarning("[StreamChatResponse] _currentHistory.Messages is empty at the start of streaming. This may indicate a bug.");
            }
            
            // The streaming flags and the token source are set before any await, so Stop can
            // cancel from the first frame of the stream.
            isAnswering = true;
            stopRequested = false;
            _ollamaApiCts = new System.Threading.CancellationTokenSource();
            _pendingCommandResults.Clear();
            _hasPendingCommandResults = false;
            _currentStreamingModel = currentModel; // Store the model for command processing
            // Tasks started by command processing are collected, so the finally block can wait for
            // them before the results are sent back.
            List<Task> pendingCommandTasks = new List<Task>();

            ModelInterface.ClearCommandBuffer();
            
            _answeringText = "Answering...";
            _answeringDotCount = 3;
            _lastAnsweringAnimTime = EditorApplication.timeSinceStartup;

            try
            {
                switch (currentModel.Source)
                {
                    case ApiSource.Ollama:
                        // The chunk callback appends to the placeholder directly and schedules a
                        // repaint through delayCall only when more than 0.05 seconds have passed
                        // since the last one. Chunks arriving every 10 ms therefore trigger about
                        // one repaint per five chunks.
                        await OllamaApi.StreamChatAsync(currentModel.Name, conversation, (chunk) =>
                        {
                            if (chunk != null)
                            {
                                assistantMessage.content += chunk;
                                // THROTTLED repaint: max once per 50ms during streaming
                                double now = EditorApplication.timeSinceStartup;
                                if (now - _lastStreamRepaintTime > StreamRepaintInterval || !isAnswering)
                                {
                                    EditorApplication.delayCall += () => Repaint();
                                    _lastStreamRepaintTime = now;
                                }
                            }
                        }, _ollamaApiCts.Token); // Pass token
                        break;

                    case ApiSource.OpenAI:
                        await OpenAIApi.StreamChatAsync(currentModel.Name, conversation, (chunk) =>
                        {
                            if (chunk != null)
                            {
                                assistantMessage.content += chunk;
                                // THROTTLED repaint: max once per 50ms during streaming
                                double now = EditorApplication.timeSinceStartup;
                                if (now - _lastStreamRepaintTime > StreamRepaintInterval || !isAnswering)
                                {
                                    EditorApplication.delayCall += () => Repaint();
                                    _lastStreamRepaintTime = now;
                                }
                            }
                        }, _ollamaApiCts.Token); // Pass token
                        break;

                    case ApiSource.Gemini:
                        await GeminiApi.StreamChatAsync(currentModel.Name, conversation, (chunk) =>
                        {
                            if (chunk != null)
                            {
                                assistantMessage.content += chunk;
                                // THROTTLED repaint: max once per 50ms during streaming
                                double now = EditorApplication.timeSinceStartup;
                                if (now - _lastStreamRepaintTime > StreamRepaintInterval || !isAnswering)
                                {
                                    EditorApplication.delayCall += () => Repaint();
                                    _lastStreamRepaintTime = now;
                                }
                            }
                        }, _ollamaApiCts.Token); // Pass token
                        break;

                    case ApiSource.WelteVia:
                        // WelteVia chunks are not appended directly. They go through
                        // ModelInterface.ProcessModelResponse: its text callback appends on a
                        // later editor update, and its result callback queues command results for
                        // the follow-up request.
                        await WelteViaApi.StreamChatAsync(currentModel.Name, conversation, (chunk) =>
                        {
                            if (chunk != null)
                            {
                                try
                                {
                                    // Only allow ONE command per turn from the model
                                    // After a COMMAND in this turn, we block further COMMANDs until the user sends a new message
                                    if (_hasExecutedCommandThisTurn && chunk.Contains("[COMMAND]"))
                                    {
                                        Debug.LogError("[WelteViaWindow] Model tried to execute more than one COMMAND before user input. Blocking.");
                                        return;
                                    }
                                    // Any chunk containing the tag marks the turn, the first one
                                    // included, so a later tagged chunk in the same turn is
                                    // dropped whole, with its text.
                                    if (chunk.Contains("[COMMAND]")) {
                                        _hasExecutedCommandThisTurn = true;
                                    }
                                    // Process response for commands - streaming display and result collection
                                    var commandTask = ModelInterface.ProcessModelResponse(chunk,
                                        // Streaming text callback - update message for real-time display
                                        (text) => {
                                            // Text is appended inside delayCall, so the on-screen
                                            // reply can lag slightly behind the stream, and the
                                            // appends run on the editor loop in the order they
                                            // were queued.
                                            EditorApplication.delayCall += () => {
                                                assistantMessage.content += text;
                                                // Repaint on content addition, throttled like the other sources
                                                double now = EditorApplication.timeSinceStartup;
                                                if (now - _lastStreamRepaintTime > StreamRepaintInterval || !isAnswering)
                                                {
                                                    Repaint();
                                                    _lastStreamRepaintTime = now;
                                                }
                                            };
                                        },
                                        // Command result callback - collect results for sending back to model
                                        (commandResult) => {
                                            // Results accumulate until the stream ends; the flags
                                            // set here make the finally block send them back.
                                            _pendingCommandResults.Add(commandResult);
                                            _hasPendingCommandResults = true;
                                            _hasExecutedCommandThisTurn = true;
                                            EditorApplication.delayCall += () => {
                                                // Repaint on command completion, throttled
                                                double now = EditorApplication.timeSinceStartup;
                                                if (now - _lastStreamRepaintTime > StreamRepaintInterval || !isAnswering)
                                                {
                                                    Repaint();
                                                    _lastStreamRepaintTime = now;
                                                }
                                            };
                                        }
                                    );
                                    pendingCommandTasks.Add(commandTask);
                                }
                                catch (Exception ex)
                                {
                                    // If command processing throws, the raw chunk is appended
                                    // directly, so the model's text still reaches the reply.
                                    Debug.LogError($"[WelteVia Command Processing Error] {ex.Message}");
                                    // Fallback: append raw chunk
                                    assistantMessage.content += chunk;
                                    // THROTTLED repaint: max once per 50ms during streaming
                                    double now = EditorApplication.timeSinceStartup;
                                    if (now - _lastStreamRepaintTime > StreamRepaintInterval || !isAnswering)
                                    {
                                        EditorApplication.delayCall += () => Repaint();
                                        _lastStreamRepaintTime = now;
                                    }
                                    
                                }
                            }
                        }, _ollamaApiCts.Token);
                        break;

                    // An unknown source sends no request. The error note becomes the reply content
                    // and still goes through pricing and saving below.
                    default:
                        Debug.LogError($"Unsupported API source: {currentModel.Source}");
                        assistantMessage.content += "\n[Error: Unsupported API source]";
                        break;
                }
            }
            catch (TaskCanceledException)
            {
                Debug.Log("Chat request was canceled");
                assistantMessage.content += "\n[Request canceled]";
            }
            catch (OperationCanceledException)
            {
                Debug.Log("Chat request was canceled");
                assistantMessage.content += "\n[Request canceled]";
            }
            catch (Exception ex)
            {
                // Errors are written into the reply rather than rethrown. The conversation keeps
                // the partial text plus the message, and the finally block still saves it.
                Debug.LogError($"Error during chat: {ex.Message}");
                assistantMessage.content += $"\n[Error: {ex.Message}]";
                
                // Defensive check: Do NOT clear history on errors - preserve conversation state
                if (_currentHistory == null || _currentHistory.Messages == null)
                {
                    Debug.LogError("[StreamChatResponse][Exception] _currentHistory or its Messages list is null after error. This should not happen.");
                }
                else
                {
                    Debug.Log("[StreamChatResponse][Exception] Appending error message to assistant message only, not clearing history.");
                }
            }
            finally
            {
                // Debug: Log state after streaming finishes
                if (_currentHistory == null)
                {
                    Debug.LogError("[StreamChatResponse][Finally] _currentHistory is null! This should never happen.");
                }
                else if (_currentHistory.Messages == null)
                {
                    Debug.LogError("[StreamChatResponse][Finally] _currentHistory.Messages is null! This should never happen.");
                }
                else if (_currentHistory.Messages.Count == 0)
                {
                    Debug.LogWarning("[StreamChatResponse][Finally] _currentHistory.Messages is empty after streaming. This may indicate a bug.");
                }

                Debug.Log("[StreamChatResponse] FINALLY block reached");
                // Wait for any pending command tasks to complete before setting isAnswering = false
                if (pendingCommandTasks.Count > 0)
                {
                    Debug.Log($"[StreamChatResponse] Awaiting {pendingCommandTasks.Count} pending command tasks...");
                    try
                    {
                        // WhenAll failures are swallowed, so a failing command cannot stop the
                        // rest of the cleanup.
                        await Task.WhenAll(pendingCommandTasks);
                    }
                    catch { }
                }
                // Streaming state is reset only after the command tasks finish, so Send stays
                // disabled while commands are still running.
                isAnswering = false; 
                stopRequested = false;
                _ollamaApiCts?.Dispose();
                _ollamaApiCts = null;

                // Calculate cost before SaveCurrentConversationHistory so it gets serialized
                if (assistantMessage != null && !string.IsNullOrEmpty(assistantMessage.content))
                {
                    // fullContent is set to the final text, so later API requests send the
                    // complete reply.
                    assistantMessage.fullContent = assistantMessage.content; // Update full content
                    // Code blocks are indexed before saving, so their highlighting and file
                    // matches are ready when the message is drawn.
                    ProcessMessageForCodeSnippets(assistantMessage.content, _currentHistory);

                    // Calculate cost for this exchange
                    if (currentModel.InputTokenPrice > 0 || currentModel.OutputTokenPrice > 0)
                    {
                        // Input tokens: Use the input tokens estimated for what was sent to the API
                        
                        // Output tokens: Estimate based on assistant message content only
                        int outputTokens = Mathf.CeilToInt(assistantMessage.content.Length / 1.9f);
                        Debug.Log($"[StreamChatResponse] Estimated outputTokens: {outputTokens}");
                        
                        // Prices are per 1K tokens
                        decimal workingCostInput = (actualInputTokens / 1000.0M) * currentModel.InputTokenPrice;
                        decimal workingCostOutput = (outputTokens / 1000.0M) * currentModel.OutputTokenPrice;
                        
                        // With 2000 input tokens at 0.001 and a 1000-character reply (527 tokens)
                        // at 0.002 per thousand, the cost is 0.002 + 0.001054 = $0.003054. It is
                        // added to the running total, which is saved in the invariant culture.
                        assistantMessage.Cost = workingCostInput + workingCostOutput;
                        _totalSessionCost += assistantMessage.Cost; // Add to cumulative session cost
                        EditorPrefs.SetString("WelteVia_TotalSessionCost", _totalSessionCost.ToString(System.Globalization.CultureInfo.InvariantCulture));
                        
                        Debug.Log($"[StreamChatResponse] Calculated costs: Input ${workingCostInput:F6}, Output ${workingCostOutput:F6}. Total for exchange: ${assistantMessage.Cost:F6}. Cumulative session: ${_totalSessionCost:F6}");
                    }
                }

                // Only repaint if enough time has passed (throttled)
                double finalNow = EditorApplication.timeSinceStartup;
                // isAnswering is already false at this point, so this repaint is always scheduled,
                // whatever the throttle says.
                if (finalNow - _lastStreamRepaintTime > StreamRepaintInterval || !isAnswering)
                {
                    EditorApplication.delayCall += () => Repaint();
                    _lastStreamRepaintTime = finalNow;
                }
                // Saving happens after errors and cancellation too, so a partial reply and any
                // error note reach disk.
                scrollToBottom = true;
                SaveCurrentConversationHistory(); // Save the updated current conversation
                
                // If commands were executed, send results back to the model
                if (_hasPendingCommandResults && _pendingCommandResults.Count > 0)
                {
                    Debug.Log($"[StreamChatResponse] Commands were executed, sending {_pendingCommandResults.Count} results back to model");
                    // The follow-up is awaited inside finally, so the original send completes only
                    // after the whole command round trip.
                    await SendCommandResultsToModel();
                }
            }
        }

        /// <summary>
        /// Indexes every fenced code block of a message into the history's CodeBlocks map, keyed by
        /// a hash of the trimmed code, so identical code in several messages shares one entry. New
        /// blocks are highlighted; existing ones only if their highlighting is missing. Every block
        /// is then matched again against the current attachments, and the result overwrites the
        /// stored file name and line range.
        /// </summary>
        void ProcessMessageForCodeSnippets(string messageContent, History targetHistory)
        {
            // Try parsing raw message content for Markdown code blocks
            if (string.IsNullOrEmpty(messageContent)) return;
            Debug.Log("[ProcessMessageForCodeSnippets] Starting to process raw message content for Markdown code snippets.");
            // The pattern is three backticks, an optional word for the language, optional
            // whitespace and a newline, then the body matched lazily up to the next three
            // backticks. A fence with no newline after the language is not matched.
            Regex codeBlockRegex = new Regex(@"```(\w*)\s*\n([\s\S]*?)```");
            MatchCollection matches = codeBlockRegex.Matches(messageContent);
            Debug.Log($"[ProcessMessageForCodeSnippets] Found {matches.Count} Markdown code blocks in raw message.");
            foreach(Match match in matches)
            {
                if (match.Groups.Count >= 3)
                {
                    // The language is lower-cased for logging and storage only; highlighting
                    // always uses the C# highlighter, whatever the language.
                    string language = match.Groups[1].Value.ToLower();
                    string rawCodeFromMatch = match.Groups[2].Value.Trim(); // This is the code from the model
                    
                    // This string includes a newline at the end, used for the dictionary key.
                    string codeKeyForDict = rawCodeFromMatch + "\n"; 
                                        
                    // Generate a unique ID for this snippet based on its content
                    string blockId = "code_" + codeKeyForDict.GetHashCode().ToString();

                    CodeBlockInfo blockInfo;

                    // Check if a block with this ID already exists in the targetHistory.CodeBlocks
                    if (targetHistory.CodeBlocks.TryGetValue(blockId, out blockInfo))
                    {
                        // EXISTING BLOCK: Highlight if needed, but ALWAYS re-evaluate file matching and update.
                        if (string.IsNullOrEmpty(blockInfo.highlightedRichTextCode))
                        {
                            blockInfo.highlightedRichTextCode = WelteVia.CSharpSyntaxHighlighter.Highlight(rawCodeFromMatch);
                            Debug.Log("[ProcessMessageForCodeSnippets] Highlighted existing code block ID: '" + blockId + "'. Lang: '" + language + "'.");
                        }
                        else
                        {
                            // Highlighting already exists. Still re-evaluate source file match below.
                            Debug.Log("[ProcessMessageForCodeSnippets] Code block ID '" + blockId + "' (lang: " + language + ") already has highlighting. Source will be re-evaluated.");
                        }
                    }
                    else
                    {
                        // NEW BLOCK: Highlight, then add to dictionary.
                        string highlightedCode = WelteVia.CSharpSyntaxHighlighter.Highlight(rawCodeFromMatch);
                        Debug.Log("[ProcessMessageForCodeSnippets] Highlighted NEW code block ID: '" + blockId + "'. Lang: '" + language + "'.");
                        
                        blockInfo = new CodeBlockInfo
                        {
                            code = rawCodeFromMatch,           // Store the clean version
                            language = language,
                            highlightedRichTextCode = highlightedCode
                        };
                        targetHistory.CodeBlocks[blockId] = blockInfo;
                    }

                    // ALWAYS find the match in attached files for the code, whether new or existing block.
                    var matchResult = FileManager.FindCodeSnippetInAttachedFiles(rawCodeFromMatch, _attachedFiles, targetHistory);
                    // The finder returns a tuple: found flag, start line, end line and file name.
                    bool gotFileMatch = matchResult.Item1;
                    int matchStartLine = matchResult.Item2;
                    int matchEndLine = matchResult.Item3;
                    string determinedSourceFileName = matchResult.Item4;
                    if (gotFileMatch)
                    {
                        // Always update these, as they reflect the relationship of this *instance* of parsing 
                        // against current files.
                        Debug.Log($"[ProcessMessageForCodeSnippets] Found/Updated source for blockId '{blockId}': File='{determinedSourceFileName}', Lines={matchStartLine}-{matchEndLine}.");
                        blockInfo.matchedFileName = determinedSourceFileName;
                        blockInfo.startLine = matchStartLine;
                        blockInfo.endLine = matchEndLine;
                    }
                    else
                    {
                        // Update for no match (important if previously matched but now not or if file was removed)
                        blockInfo.matchedFileName = "File Not Found";
                        // A failed match overwrites any earlier match with "File Not Found" and
                        // zero lines, so an old location does not persist.
                        blockInfo.startLine = 0;
                        blockInfo.endLine = 0;
                    }
                }
            }
        }

        /// <summary>
        /// Maps a file extension, case-insensitively, to the fence language label used in prompts.
        /// Unknown or missing extensions give an empty label, which produces a bare fence.
        /// </summary>
        static string GetLanguageFromFileName(string fileName)
        {
            if (string.IsNullOrEmpty(fileName)) return "";
            string extension = System.IO.Path.GetExtension(fileName).ToLowerInvariant();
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
                case ".shader": return "shaderlab";
                case ".txt": return "text";
                case ".unity": return "yaml";
                default: return "";
            }
        }        

        /// <summary>
        /// Writes the conversation as pretty-printed JSON to history_&lt;id&gt;.json in the
        /// configured directory. The ID is stored in EditorPrefs first, even for an empty
        /// conversation; the file is written only when there are messages.
        /// </summary>
        void SaveCurrentConversationHistory()
        {
            if (_currentHistory == null || string.IsNullOrEmpty(_currentHistory.ConversationId))
            {
                Debug.LogError("[SaveHistory] Cannot save. Current history or ConversationId is null/empty.");
                return;
            }

            // Ensure CurrentConversationId in EditorPrefs is linked to the current session even if no messages yet
            EditorPrefs.SetString(CurrentConversationIdPrefKey, _currentHistory.ConversationId);

            if (_currentHistory.Messages.Count == 0)
            {
                Debug.Log($"[SaveHistory] Conversation {_currentHistory.ConversationId} is empty. File will not be written, ID is active in Prefs.");
                return;
            }

            try
            {
                string historyDir = Config.ChatHistoryDirectory;
                string filename = $"history_{_currentHistory.ConversationId}.json";
                string filePath = System.IO.Path.Combine(historyDir, filename);

                var conversationToSave = new Conversation(_currentHistory.ConversationId, _currentHistory.Messages);
                string jsonToSave = JsonUtility.ToJson(conversationToSave, prettyPrint: true);

                // The JSON goes to a .tmp file first and replaces the real file only after the
                // write and flushes succeed, so a failure during the write leaves the previous
                // file as it was. If this path fails, a direct overwrite is tried.
                string tempFilePath = filePath + ".tmp";

                try
                {
                    using (var fs = new System.IO.FileStream(tempFilePath, System.IO.FileMode.Create, System.IO.FileAccess.Write, System.IO.FileShare.None))
                    using (var sw = new System.IO.StreamWriter(fs, System.Text.Encoding.UTF8))
                    {
                        sw.Write(jsonToSave);
                        sw.Flush();  // Flush StreamWriter's buffer
                        fs.Flush();  // Flush FileStream's buffer to disk
                    }

                    // File.Move does not overwrite an existing target, so the old file is deleted
                    // first.
                    if (System.IO.File.Exists(filePath))
                    {
                        System.IO.File.Delete(filePath);
                    }
                    System.IO.File.Move(tempFilePath, filePath);
                    Debug.Log($"[SaveHistory] Conversation history saved to: {filePath}.");
                }
                catch (Exception exRobustWrite)
                {
                    Debug.LogError($"[SaveHistory] Error during robust file write: {exRobustWrite.Message}");
                    try
                    {
                        System.IO.File.WriteAllText(filePath, jsonToSave);
                        Debug.Log($"[SaveHistory] Fallback save successful to: {filePath}.");
                    }
                    catch (Exception exFallback)
                    {
                        Debug.LogError($"[SaveHistory] Fallback save also failed: {exFallback.Message}");
                        // A failed fallback rethrows to the outer catch, which logs the stack
                        // trace, so no exception leaves this method.
                        throw;
                    }
                }
            }
            catch (Exception ex)
            {
                Debug.LogError($"[SaveHistory] Error saving conversation history to file: {ex.Message}\n{ex.StackTrace}");
            }
        }

        /// <summary>
        /// Synchronously replaces the current history with the saved file for conversationId. It
        /// returns false, leaving the current history untouched, when the ID is empty, the file is
        /// missing or unreadable, deserialisation gives no messages, or any message or its content
        /// is null. On success it rebuilds CodeBlocks from the assistant messages and makes the ID
        /// current in EditorPrefs.
        /// </summary>
        private bool LoadConversationHistory(string conversationId)
        {
            if (string.IsNullOrEmpty(conversationId))
            {
                Debug.LogError("[LoadHistory] Conversation ID is null or empty.");
                return false;
            }

            try
            {
                string historyDir = Config.ChatHistoryDirectory;
                string filename = $"history_{conversationId}.json";
                string filePath = System.IO.Path.Combine(historyDir, filename);

                if (System.IO.File.Exists(filePath))
                {
                    var json = System.IO.File.ReadAllText(filePath);
                    Conversation loadedConversation = JsonUtility.FromJson<Conversation>(json);

                    if (loadedConversation != null && loadedConversation.Messages != null)
                    {
                        // Validate messages before accepting them
                        bool valid = true;
                        // Validation rejects the whole file at the first null message or null
                        // content. Content under 50 characters ending in "..." only triggers a
                        // warning.
                        foreach (var msg in loadedConversation.Messages)
                        {
                            if (msg == null || msg.content == null)
                            {
                                Debug.LogError("[LoadHistory] Found null message in loaded conversation!");
                                valid = false;
                                break;
                            }

                            // Check for truncated messages
                            if (msg.content.EndsWith("...") && msg.content.Length < 50)
                            {
                                Debug.LogWarning($"[LoadHistory] Message might be truncated: {msg.content}");
                            }
                        }

                        if (!valid)
                        {
                            Debug.LogError($"[LoadHistory] Invalid messages detected in conversation: {conversationId}");
                            return false;
                        }
                        // A new History with the saved ID is created and its message list
                        // replaced, so code blocks from the previous conversation do not carry
                        // over.
                        this._currentHistory = new History(loadedConversation.ConversationId); 
                        this._currentHistory.Messages = loadedConversation.Messages; 

                        this._currentHistory.CodeBlocks.Clear(); 
                        foreach (var msg in this._currentHistory.Messages)
                        {
                            if (msg.role == "assistant" && !string.IsNullOrEmpty(msg.content))
                            {
                                ProcessMessageForCodeSnippets(msg.content, this._currentHistory);
                            }
                        }

                        EditorPrefs.SetString(CurrentConversationIdPrefKey, this._currentHistory.ConversationId);
                        Debug.Log($"[LoadHistory] Successfully loaded and processed conversation: {conversationId}");
                        Repaint();
                        return true;
                    }
                    else
                    {
                        Debug.LogError($"[LoadHistory] Failed to deserialize conversation or messages are null from: {filePath}");
                        return false;
                    }
                }
                else
                {
                    Debug.LogWarning($"[LoadHistory] History file not found: {filePath}");
                    return false;
                }
            }
            catch (Exception ex)
            {
                Debug.LogError($"[LoadHistory] Error loading conversation history (ID: {conversationId}): {ex.Message}\n{ex.StackTrace}");
                return false;
            }
        }

        /// <summary>
        /// Resets the conversation and input state like the + button and also clears
        /// ModelInterface's command buffer. Unlike the + button, it leaves the rich-text cache and
        /// measured heights in place.
        /// </summary>
        void StartNewConversation()
        {
            _currentHistory = ChatHistoryManager.StartNewConversation();
            chatInput = "";
            _attachedFiles.Clear(); _currentTotalAttachedFileSize = 0;
            _verifiedFileCount = -1; _isVerifyingFileCount = false; _verificationStatusText = "";
            // Clear any buffered command descriptions from prior conversation
            ModelInterface.ClearCommandBuffer();
            scrollToBottom = true;
            Repaint(); GUI.FocusControl(null);
        }

        // --- History File Management Helpers ---

        private List<ConversationMetadata> ListSavedConversations()
        {
            // Collects files named history_<id>.json whose id parses as a GUID and labels each
            // with its last-write time, then sorts them newest first and returns at most ten. A
            // missing directory or read errors give fewer entries or none.
            var conversations = new List<ConversationMetadata>();
            try
            {
                string historyDir = Config.ChatHistoryDirectory;
                if (System.IO.Directory.Exists(historyDir))
                {
                    var files = System.IO.Directory.GetFiles(historyDir, "history_*.json");
                    foreach (var filePath in files)
                    {
                        try
                        {
                            string fileName = System.IO.Path.GetFileNameWithoutExtension(filePath); // history_guid
                            if (fileName.StartsWith("history_"))
                            {
                                // Stripping the prefix leaves the ID that LoadConversationHistory
                                // turns back into the same file name.
                                string conversationId = fileName.Substring("history_".Length);
                                // Basic validation if it looks like a GUID
                                if (Guid.TryParse(conversationId, out _))
                                {
                                    var fileInfo = new System.IO.FileInfo(filePath);
                                    conversations.Add(new ConversationMetadata
                                    {
                                        ConversationId = conversationId,
                                        FilePath = filePath,
                                        LastModified = fileInfo.LastWriteTime,
                                        DisplayName = fileInfo.LastWriteTime.ToString("yyyy-MM-dd HH:mm:ss") // Default display name
                                    });
                                }
                            }
                        }
                        catch (Exception exFile)
                        {
                            Debug.LogWarning($"[ListSavedConversations] Error processing file {filePath}: {exFile.Message}");
                        }
                    }
                }
                else
                {
                    Debug.Log("[ListSavedConversations] History directory not found.");
                }
            }
            catch (Exception ex)
            {
                Debug.LogError($"[ListSavedConversations] Error listing saved conversations: {ex.Message}");
            }
            // Sort by most recent modified date
            conversations.Sort((x, y) => y.LastModified.CompareTo(x.LastModified));
            // Limit to 10 most recent
            return conversations.Take(10).ToList();
        }

        /// <summary>
        /// Shows a dialog when no saved conversation exists. Otherwise it opens the popup, whose
        /// selection loads the conversation synchronously and reports a failure in a dialog.
        /// </summary>
        void ShowHistoryDropdown()
        {
            var conversations = ListSavedConversations();
            if (conversations.Count == 0)
            {
                EditorUtility.DisplayDialog("No History", "No saved conversations found.", "OK");
                return;
            }
            // Show a custom popup window instead of a dropdown menu
            HistoryPopupWindow.Show(conversations, (conversationId) => {
                // Runs from the popup's button, after which the popup closes itself.
                if (LoadConversationHistory(conversationId))
                {
                    Debug.Log($"[UI] Switched to conversation: {conversationId}");
                }
                else
                {
                    EditorUtility.DisplayDialog("Load Error", "Failed to load conversation.", "OK");
                }
            });
        }

        /// <summary>
        /// Popup that lists saved conversations. It holds the list and a selection callback and
        /// closes itself after a pick.
        /// </summary>
        private class HistoryPopupWindow : EditorWindow
        {
            private List<ConversationMetadata> _conversations;
            private Action<string> _onSelect;
            private Vector2 _scroll;

            public static void Show(List<ConversationMetadata> conversations, Action<string> onSelect)
            {
                var window = CreateInstance<HistoryPopupWindow>();
                window._conversations = conversations;
                window._onSelect = onSelect;
                window.titleContent = new GUIContent("Conversation History");
                // Placed at the mouse position converted to screen space, so Show must be called
                // during a GUI event, where Event.current exists.
                window.position = new Rect(GUIUtility.GUIToScreenPoint(Event.current.mousePosition), new Vector2(400, 350));
                // ShowPopup gives a borderless window without a title bar, which is why the list
                // ends with an explicit Close button.
                window.ShowPopup();
            }

            void OnGUI()
            {
                // Nothing is drawn until Show has set the list.
                if (_conversations == null) return;
                _scroll = EditorGUILayout.BeginScrollView(_scroll);
                foreach (var meta in _conversations)
                {
                    EditorGUILayout.BeginHorizontal();
                    if (GUILayout.Button(meta.DisplayName, GUILayout.ExpandWidth(true)))
                    {
                        _onSelect?.Invoke(meta.ConversationId);
                        Close();
                    }
                    // Reveals the history file in the system file browser instead of loading it.
                    if (GUILayout.Button(EditorGUIUtility.IconContent("d_UnityEditor.ConsoleWindow", "Show in Finder/Explorer"), GUILayout.Width(28), GUILayout.Height(WelteViaWindow.ToolbarH)))
                    {
                        EditorUtility.RevealInFinder(meta.FilePath);
                    }
                    EditorGUILayout.EndHorizontal();
                }
                EditorGUILayout.EndScrollView();
                if (GUILayout.Button("Close"))
                {
                    Close();
                }
            }
        }

        // Encapsulated loader that swaps in a saved conversation in a single step.
        private bool LoadAndSwitchConversation(string conversationId)
        {
            // Loads through ChatHistoryManager, passing ProcessMessageForCodeSnippets to rebuild
            // the code blocks. Only on success does it swap the history and reset the input,
            // attachments, command buffer, rich-text cache and measured heights.
            if (ChatHistoryManager.LoadConversationHistory(conversationId, out var loadedHistory, ProcessMessageForCodeSnippets))
            {
                _currentHistory = loadedHistory;
                _attachedFiles.Clear(); _currentTotalAttachedFileSize = 0;
                _verifiedFileCount = -1; _isVerifyingFileCount = false; _verificationStatusText = "";
                chatInput = "";
                ModelInterface.ClearCommandBuffer();
                _richTextCache.Clear();
                _messageHeights.Clear(); // Clear cached message heights for new conversation
                scrollToBottom = true;
                Repaint();
                return true;
            }
            return false;
        }

        // Helper method to get cached rich text
        private string GetCachedRichText(string messageContent)
        {
            // Empty content maps to an empty string without touching the cache.
            if (string.IsNullOrEmpty(messageContent)) return "";
            
            // The key is the content's hash as a string. When the cache holds 1000 entries, the
            // first 500 keys in enumeration order are removed before the new entry is added,
            // leaving 501.
            string messageHash = messageContent.GetHashCode().ToString();
            if (_richTextCache.TryGetValue(messageHash, out string cachedRichText))
                return cachedRichText;
            
            string richText = WelteViaWindowUIHelper.ToRichText(messageContent, codeBlockScrollPositions, true);
            
            // Enforce cache size limit
            if (_richTextCache.Count >= MaxCacheSize)
            {
                // Remove oldest entries (simple FIFO)
                var keysToRemove = new List<string>();
                int removeCount = MaxCacheSize / 2;
                foreach (var key in _richTextCache.Keys)
                {
                    keysToRemove.Add(key);
                    if (keysToRemove.Count >= removeCount) break;
                }
                foreach (var key in keysToRemove)
                {
                    _richTextCache.Remove(key);
                }
            }
            
            _richTextCache[messageHash] = richText;
            return richText;
        }

        /// <summary>
        /// Turns each queued command result into a user message, with the description as displayed
        /// content and the output or error as full content. It then streams a new reply from the
        /// model that ran the commands. It always sends the full history, whatever the History
        /// toggle says, and passes no files for code matching.
        /// </summary>
        async Task SendCommandResultsToModel()
        {
            Debug.Log("[SendCommandResultsToModel] Called");
            // Nothing happens without results or a remembered model.
            if (_pendingCommandResults.Count == 0 || _currentStreamingModel == null) return;

            // Compose a clean, naturalistic user message for command results/errors for the model
            foreach (var commandResult in _pendingCommandResults)
            {
                // Friendly summary for system context instead of raw logs/results
                var description = commandResult.Description ?? "Command executed";
                // A failed command sends its error text instead of its output. An empty error is
                // still added to the history, just not logged.
                var combinedResult = commandResult.Success ? commandResult.Output : commandResult.Error;
                if (!commandResult.Success && !string.IsNullOrEmpty(commandResult.Error))
                {
                    Debug.LogError($"[WelteVia Command Error] {commandResult.Error}");
                }
                // Zero item and file counts mark these messages as carrying no attachments.
                _currentHistory.AddUser(description, combinedResult, 0, 0);
            }
            _pendingCommandResults.Clear();
            _hasPendingCommandResults = false;

            // Ensure the UI scrolls to make these system messages visible
            scrollToBottom = true;
            Repaint();

            // Yield to allow UI to update and history to be properly maintained
            await Task.Yield();

            // Build conversation for model
            List<ChatMessage> conversationToSendToApi = new List<ChatMessage>();
            // The system prompt and optional scene block are rebuilt here exactly as in
            // SendChatPrompt.
            string sysPromptContent = Config.GetSystemPrompt();
            if (_includeSceneInfo)
            {
                string sceneInfo = SceneManagerUtils.GenerateSceneDescriptionForPrompt();
                sysPromptContent += "\n\n--- BEGIN ACTIVE SCENE INFO ---\n" + sceneInfo + "\n--- END ACTIVE SCENE INFO ---";
            }
            conversationToSendToApi.Add(new ChatMessage { role = "system", content = sysPromptContent });

            // Add conversation history
            foreach (var histMsg in _currentHistory.Messages)
            {
                // Same content choice and blank filtering as the history loop in SendChatPrompt.
                string contentForApi = histMsg.fullContent;
                if (string.IsNullOrEmpty(contentForApi)) contentForApi = histMsg.content;
                if (!string.IsNullOrEmpty(contentForApi?.Trim()))
                {
                    conversationToSendToApi.Add(new ChatMessage { role = histMsg.role, content = contentForApi });
                }
            }

            var lastUser = conversationToSendToApi.LastOrDefault(m => m.role == "user");
            Debug.Log("[SendCommandResultsToModel] Last user message to model: " + (lastUser != null ? lastUser.content : "<none>"));

            Debug.Log("[SendCommandResultsToModel] Starting new assistant response with conversation length: " + conversationToSendToApi.Count);

            // The placeholder is added after the API list is built, so it is not part of the
            // request.
            ChatMessage assistantMessage = _currentHistory.AddAssistantPlaceholder();

            // Calculate estimated tokens for the conversation
            int actualInputTokens = 0;
            foreach (var msg in conversationToSendToApi)
            {
                actualInputTokens += Mathf.CeilToInt((msg.fullContent ?? msg.content).Length / 1.9f);
            }

            try
            {
                // Exceptions from the follow-up stream are logged here, so they do not reach the
                // finally block of the stream that started it.
                await StreamChatResponse(ConvertHistoryMessagesToApiMessages(conversationToSendToApi), assistantMessage, new List<FileInfoData>(), _currentStreamingModel, actualInputTokens);
            }
            catch (Exception ex)
            {
                Debug.LogError("[SendCommandResultsToModel] Exception in StreamChatResponse: " + ex);
            }
        }

        // Check if a user message is actually a command result/error rather than user input
        private bool IsCommandResultMessage(ChatMessage message)
        {
            // Decides whether a user message is drawn dimmed as a command result. It checks the
            // displayed text for the "Executing ..." shape or fixed markers. It also counts a
            // message whose full content differs from its displayed content and is more than twice
            // as long: 20 displayed characters with 50 in full content qualify. A prompt sent with
            // large attachments meets this length rule too.
            if (message == null || message.role != "user") return false;
            
            string content = message.content?.Trim();
            if (string.IsNullOrEmpty(content)) return false;
            
            // Check for patterns that indicate this is a command result, not user input
            return
                // Command execution descriptions
                (content.StartsWith("Executing ") && content.EndsWith("...")) ||
                // Command result context (fullContent contains result)
                (!string.IsNullOrEmpty(message.fullContent) && message.fullContent != message.content && message.fullContent.Length > message.content.Length * 2) ||
                // Common result patterns (structured)
                content.Contains("GameObject:") ||
                content.Contains("File:") || 
                content.Contains("Scene:") ||
                content.Contains("Executed menu item:") ||
                content.Contains("Search results for") ||
                // Error patterns
                content.Contains("Error executing command") ||
                // Generic command results
                content.Contains("Command executed") ||
                false;
        }

        // Coroutine for loading history messages progressively (avoid UI freeze)
        private IEnumerator LoadHistoryProgressive(string conversationId)
        {
            // Check if this conversation is already loaded
            bool messagesAlreadyLoaded = _currentHistory != null && _currentHistory.ConversationId == conversationId;
            
            // Start with loading state
            _isLoadingHistory = true;
            // Progressive loading keeps the editor responsive. The file is read and parsed in one
            // step, then messages are appended ten at a time with a yield between batches. Each
            // failure path ends loading and starts a new conversation.
            _loadingProgress = 0f;
            _loadingStatus = "Loading chat history...";
            _messagesLoadedCount = 0;
            
            // An already loaded history with the same ID is kept as the starting object. Otherwise
            // an empty one with that ID replaces it at once, and OnGUI shows an empty list until
            // batches arrive.
            if (!messagesAlreadyLoaded)
            {
                // Start with empty history only if not already loaded
                _currentHistory = new History(conversationId);
            }
            
            Repaint();
            
            // Get history directory and file
            string historyDir = Config.ChatHistoryDirectory;
            string filename = $"history_{conversationId}.json";
            string filePath = System.IO.Path.Combine(historyDir, filename);
            
            // A missing file ends loading at once; the status text is set, but the new
            // conversation starts empty.
            if (!System.IO.File.Exists(filePath))
            {
                _isLoadingHistory = false;
                _loadingStatus = "No history file found.";
                _currentHistory = ChatHistoryManager.StartNewConversation();
                Repaint();
                yield break;
            }
            
            // Read file content
            string jsonContent = null;
            bool readError = false;
            try
            {
                jsonContent = System.IO.File.ReadAllText(filePath);
            }
            catch (Exception ex)
            {
                Debug.LogError($"[LoadHistoryProgressive] Error reading file: {ex.Message}");
                readError = true;
            }
            
            // An empty file counts the same as a read error.
            if (readError || string.IsNullOrEmpty(jsonContent))
            {
                _isLoadingHistory = false;
                _loadingStatus = "Failed to read history file.";
                _currentHistory = ChatHistoryManager.StartNewConversation();
                Repaint();
                yield break;
            }
            
            // Deserialize then loop message-wise
            Conversation loadedConversation = null;
            bool deserializationError = false;
            try
            {
                loadedConversation = JsonUtility.FromJson<Conversation>(jsonContent);
            }
            catch (Exception ex)
            {
                Debug.LogError($"[LoadHistoryProgressive] Error parsing JSON: {ex.Message}");
                deserializationError = true;
            }
            
            // A parse error, a null result or a null message list all end loading the same way.
            if (deserializationError || loadedConversation == null || loadedConversation.Messages == null)
            {
                _isLoadingHistory = false;
                _loadingStatus = "Failed to parse history.";
                _currentHistory = ChatHistoryManager.StartNewConversation();
                Repaint();
                yield break;
            }
            
            // Only process and load messages if not already loaded
            if (!messagesAlreadyLoaded || _currentHistory.Messages == null || _currentHistory.Messages.Count == 0)
            {
                // Initialize empty messages list for progressive loading
                _currentHistory.Messages = new List<ChatMessage>();
                // Messages go into a new list one at a time, and assistant messages are indexed
                // for code blocks as they arrive.
                _currentHistory.CodeBlocks.Clear();
                
                // Load and process messages progressively
                int totalMessages = loadedConversation.Messages.Count;
                const int batchSize = 10; // Load 10 messages at a time for smooth UI
                
                for (int i = 0; i < totalMessages; i++)
                {
                    var message = loadedConversation.Messages[i];
                    _currentHistory.Messages.Add(message);
                    
                    // Process for code snippets
                    if (message.role == "assistant" && !string.IsNullOrEmpty(message.content))
                    {
                        ProcessMessageForCodeSnippets(message.content, _currentHistory);
                    }
                    
                    _messagesLoadedCount++;
                    
                    // Update progress every batchSize messages or at the end
                    if (_messagesLoadedCount % batchSize == 0 || i == totalMessages - 1)
                    {
                        // Progress updates every ten messages and at the last one: with 25
                        // messages it reads 0.4, 0.8 and 1.0. Yielding is skipped while play mode
                        // is starting, so the rest of the load finishes within the current step.
                        _loadingProgress = (float)_messagesLoadedCount / totalMessages;
                        _loadingStatus = $"Loading chat history... ({_messagesLoadedCount}/{totalMessages})";
                        
                        Repaint();
                        // Yield to allow UI to update - but not when entering play mode
                        if (!EditorApplication.isPlayingOrWillChangePlaymode)
                        {
                            yield return null;
                        }
                    }
                }
                
                // Final validation - ensure complete load; retry synchronously if fewer messages loaded
                int finalMessageCount = _currentHistory.Messages.Count;
                // If the count differs after the loop, a synchronous load replaces the history; a
                // failure there is only logged.
                if (finalMessageCount != totalMessages)
                {
                    Debug.LogWarning($"[LoadHistoryProgressive] Message count mismatch! Expected {totalMessages}, got {finalMessageCount}. Retrying synchronously...");
                    // Fallback: load the entire conversation synchronously so UI shows full history
                    if (!LoadConversationHistory(conversationId))
                    {
                        Debug.LogError($"[LoadHistoryProgressive] Synchronous fallback also failed for conversation: {conversationId}");
                    }
                }
            }
            else
            {
                Debug.Log($"[LoadHistoryProgressive] Keeping existing {_currentHistory.Messages.Count} messages for conversation {conversationId}");
            }
            
            // Save and finalize
            EditorPrefs.SetString(CurrentConversationIdPrefKey, _currentHistory.ConversationId);
            // Clearing the flag brings the input panel back, and the scroll request shows the
            // newest message.
            _isLoadingHistory = false;
            _loadingProgress = 1f;
            _loadingStatus = "";
            
            scrollToBottom = true;
            Repaint();
        }
        
        // Helper method to run coroutines in the editor (since this doesn't inherit from MonoBehaviour)
        private void StartCoroutine(IEnumerator routine)
        {
            // Advance the routine once per editor update until it finishes
            EditorApplication.CallbackFunction step = null;
            // Runs coroutines in the editor: MoveNext runs once per editor update, and the
            // callback removes itself when the routine ends or throws, since hasMore stays false
            // when MoveNext throws. Yielded values are ignored, so any yield waits exactly one
            // update.
            step = () =>
            {
                bool hasMore = false;
                try { hasMore = routine.MoveNext(); }
                finally { if (!hasMore) EditorApplication.update -= step; }
            };
            // Registration is what starts the routine; nothing runs until the next editor update.
            EditorApplication.update += step;
        }

        // Called before Unity reloads scripts (e.g., after package update)
        void OnBeforeDomainReload()
        {
            // Runs just before scripts reload, which clears static state. It cancels an active
            // stream and marks the last reply as interrupted, saves the conversation, and sets two
            // EditorPrefs keys that make OnEnable reload the same conversation synchronously
            // afterwards.
            Debug.Log("[WelteViaWindow] Domain reload detected (likely package update). Saving current conversation...");
            
            // If we're currently streaming a response, try to stop it gracefully
            if (isAnswering)
            {
                Debug.LogWarning("[WelteViaWindow] Domain reload during active streaming! Stopping stream and saving partial response.");
                stopRequested = true;
                // Cancelling and then blocking for 100 ms gives the stream a chance to stop before
                // the history is saved.
                _ollamaApiCts?.Cancel();
                
                // Add a note to the last assistant message that it was interrupted
                if (_currentHistory != null && _currentHistory.Messages.Count > 0)
                {
                    var lastMessage = _currentHistory.Messages[_currentHistory.Messages.Count - 1];
                    // The check on the existing marker keeps the note from being added twice to
                    // the same reply.
                    if (lastMessage.role == "assistant" && !lastMessage.content.Contains("[Response interrupted"))
                    {
                        lastMessage.content += "\n\n[Response interrupted by domain reload]";
                    }
                }
                
                // Give cancellation a moment to propagate
                System.Threading.Thread.Sleep(100);
            }
            
            // Always save the conversation before domain reload
            if (_currentHistory != null && !string.IsNullOrEmpty(_currentHistory.ConversationId))
            {
                // The save is synchronous, so the file is written before the reload continues. The
                // reload flags are set only when there is a conversation ID to restore.
                SaveCurrentConversationHistory();
                
                // Force final save to ensure everything is written
                System.GC.Collect();
                System.GC.WaitForPendingFinalizers();
                
                // Store a flag to indicate we need to reload the conversation after domain reload
                EditorPrefs.SetBool("WelteVia_PendingReloadAfterDomainReload", true);
                // OnEnable reads this ID in preference to the plain current-conversation key and
                // deletes it after use.
                EditorPrefs.SetString("WelteVia_ConversationBeforeDomainReload", _currentHistory.ConversationId);
            }
        }
    }
}
