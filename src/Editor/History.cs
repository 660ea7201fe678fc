using System;
using System.Collections.Generic;

namespace WelteVia
{
    /// <summary>
    /// Manages the conversation history between user and AI assistant.
    /// Provides methods to add messages and track code blocks within the conversation.
    /// </summary>
    public sealed class History
    {
        /// <summary>
        /// Unique identifier for this conversation
        /// </summary>
        public string ConversationId { get; private set; }
        
        /// <summary>
        /// List of all messages in the conversation
        /// </summary>
        public List<ChatMessage> Messages = new List<ChatMessage>();
        
        /// <summary>
        /// Dictionary of all code blocks referenced in the conversation
        /// </summary>
        public Dictionary<string, CodeBlockInfo> CodeBlocks = new Dictionary<string, CodeBlockInfo>();
        
        #region Constructors
        
        /// <summary>
        /// Initializes a new empty conversation history with a new unique ID
        /// </summary>
        public History()
        {
            // Each new history gets a fresh GUID string as its id.
            ConversationId = Guid.NewGuid().ToString();
        }

        /// <summary>
        /// Initializes an empty conversation history with an existing ID
        /// </summary>
        /// <param name="conversationId">Identifier of the conversation</param>
        public History(string conversationId)
        {
            // The id is taken as given, without checks, so it can reuse the id of an earlier saved
            // conversation.
            ConversationId = conversationId;
        }        
        
        #endregion
        
        #region Message Management
        
        /// <summary>
        /// Adds a new user message to the conversation
        /// </summary>
        /// <param name="content">Display text for the message</param>
        /// <param name="fullContent">Full content of the message including all references (defaults to content if not provided)</param>
        public void AddUser(string content, string fullContent = null, int fileCount = 0)
        {
            // Call the overload with 0 for directoryCount
            AddUser(content, fullContent, 0, fileCount);
        }

        /// <summary>
        /// Adds a new user message to the conversation with separate counts for directories and files.
        /// </summary>
        /// <param name="content">Display text for the message</param>
        /// <param name="fullContent">Full content of the message including all references (defaults to content if not provided)</param>
        /// <param name="directoryCount">Number of directories attached (for summary)</param>
        /// <param name="fileCount">Number of files attached (for summary)</param>
        public void AddUser(string content, string fullContent, int directoryCount, int fileCount) 
        {
            // With 2 dirs and 3 files the summary is "Attached 2 dirs, 3 files"; with 0 and 3 it
            // is "Attached 3 files". Zero or negative counts add nothing, and when both are zero
            // the summary stays null. A null fullContent falls back to content, and only the file
            // count is kept as a number.
            string summary = null;
            if (directoryCount > 0 && fileCount > 0)
            {
                summary = $"Attached {directoryCount} dirs, {fileCount} files";
            }
            else if (directoryCount > 0)
            {
                summary = $"Attached {directoryCount} dirs";
            }
            else if (fileCount > 0)
            {
                summary = $"Attached {fileCount} files";
            }
            // If both are 0, summary remains null

            Messages.Add(new ChatMessage 
            { 
                role = "user",
                content = content,
                fullContent = fullContent ?? content,
                clientActualFileCount = fileCount,
                attachmentSummary = summary // Store the constructed summary
            });
        }
        
        /// <summary>
        /// Adds a placeholder for an assistant message that will be filled in later during streaming
        /// </summary>
        /// <returns>The newly created assistant message object</returns>
        public ChatMessage AddAssistantPlaceholder()
        {
            // Content starts as an empty string, not null, so streamed chunks can be appended at
            // once. The same instance sits in Messages, so filling it in updates the history.
            ChatMessage assistantMessage = new ChatMessage 
            { 
                role = "assistant",
                content = ""
            };
            Messages.Add(assistantMessage);
            return assistantMessage;
        }
        
        #endregion
        
        #region Code Block Tracking
        
        /// <summary>
        /// Associates code content with a block ID for future reference
        /// </summary>
        /// <param name="blockId">Unique identifier for the code block</param>
        /// <param name="code">The actual code text</param>
        /// <param name="language">Programming language of the code</param>
        /// <param name="matchedFileName">Name of the file this code block refers to</param>
        /// <param name="startLine">Starting line number in the file</param>
        /// <param name="endLine">Ending line number in the file</param>
        public void AddCodeBlock(string blockId, string code, string language, string matchedFileName, int startLine, int endLine, string highlightedText = null)
        {
            // Assigning by key replaces any block already stored under the same id instead of
            // throwing; a null id throws.
            CodeBlocks[blockId] = new CodeBlockInfo
            {
                code = code,
                language = language,
                matchedFileName = matchedFileName,
                startLine = startLine,
                endLine = endLine,
                highlightedRichTextCode = highlightedText
            };
        }
        
        #endregion
    }

    #region History Data Structures

    /// <summary>
    /// Represents a single message in the conversation
    /// </summary>
    [Serializable] // Important for JsonUtility
    public class ChatMessage
    {
        /// <summary>
        /// Sender role: "user" or "assistant"
        /// </summary>
        public string role;
        
        /// <summary>
        /// Display content (may be truncated for user messages with attachments)
        /// </summary>
        public string content;
        
        /// <summary>
        /// Complete content including file references (for user messages)
        /// </summary>
        public string fullContent;

        /// <summary>
        /// Actual number of files the client attached for a user message.
        /// This is for client-side summary purposes and is not part of the Ollama API request.
        /// </summary>
        public int clientActualFileCount; 

        /// <summary>
        /// Null when the user message carried no directories or files; see AddUser.
        /// </summary>
        public string attachmentSummary; 
        
        [UnityEngine.SerializeField] private double cost; // JsonUtility keeps fields, not properties or decimals
        /// <summary>
        /// A double keeps about 15 to 17 significant digits, so longer decimal values come back
        /// rounded. A stored value outside decimal's range throws OverflowException on read.
        /// </summary>
        public decimal Cost { get => (decimal)cost; set => cost = (double)value; }
        
        /// <summary>
        /// New messages start with an empty list, so commands can be added without creating one.
        /// </summary>
        public List<CommandExecution> CommandExecutions = new List<CommandExecution>();
    }
    
    /// <summary>
    /// Plain public fields so JsonUtility can save it with its message; Timestamp is kept as text
    /// in whatever format the writer chose.
    /// </summary>
    [Serializable]
    public class CommandExecution
    {
        public string Command;
        public string Result;
        public bool Success;
        public string Timestamp;
    }
    
    /// <summary>
    /// Stores information about a code block referenced in the conversation
    /// </summary>
    public class CodeBlockInfo
    {
        /// <summary>
        /// The actual code text from the API response.
        /// </summary>
        public string code;
        /// <summary>
        /// Programming language identifier (e.g., "csharp", "python")
        /// </summary>
        public string language;

        /// <summary>
        /// Name of the file that was matched for this code block
        /// </summary>
        public string matchedFileName;
        
        /// <summary>
        /// Starting line number in the file (1-indexed)
        /// </summary>
        public int startLine;
        
        /// <summary>
        /// Ending line number in the file (1-indexed)
        /// </summary>
        public int endLine;
        
        /// <summary>
        /// Rich-text highlight code
        /// </summary>
        public string highlightedRichTextCode;
    }
    
    /// <summary>
    /// Represents a serializable conversation with metadata
    /// </summary>
    [Serializable]
    public class Conversation
    {
        /// <summary>
        /// Unique identifier for the conversation
        /// </summary>
        public string ConversationId;
        
        /// <summary>
        /// List of all messages in the conversation
        /// </summary>
        public List<ChatMessage> Messages;
        
        /// <summary>
        /// Constructs a new empty conversation
        /// </summary>
        public Conversation() { }
        
        /// <summary>
        /// Constructs a conversation with the specified ID and messages
        /// </summary>
        /// <param name="id">Unique identifier for the conversation</param>
        /// <param name="messages">List of messages to include</param>
        public Conversation(string id, List<ChatMessage> messages)
        {
            // Keeps the caller's list itself, not a copy, so later changes to that list show up
            // here.
            ConversationId = id;
            Messages = messages;
        }
    }
    
    #endregion
} 
