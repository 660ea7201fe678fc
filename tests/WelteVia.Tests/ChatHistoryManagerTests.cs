/*
 * Round-trips conversations through ChatHistoryManager on disk. One test saves a History holding a
 * user message with attached-file text and an answer with a cost and a command run, then loads it
 * back by id and compares the fields. The other writes history files with chosen write times into
 * the project's ChatHistory folder and checks which ones ListSavedConversations returns, and in
 * what order. Each test begins with NewProject.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;
using static WelteVia.Tests.RuleTestSupport;

namespace WelteVia.Tests
{
    public class ChatHistoryManagerTests
    {
        [Fact]
        public void SavedConversationLoadsBackWithItsMessages()
        {
            NewProject();
            var history = new History();
            // The shown text and the full text differ: the full text carries the file header.
            // After loading, the message must still report one attached file.
            history.AddUser("Why does it fall?", "Why does it fall?\n--- BEGIN FILE NUMBER 1: Mover.cs ---", 0, 1);
            var answer = history.AddAssistantPlaceholder();
            // The quotes and the non-ASCII × check that saving and loading keep such characters
            // intact.
            answer.content = "Gravity: \"mass\" × g.";
            answer.Cost = 0.0123M;
            answer.CommandExecutions.Add(new CommandExecution { Command = "weltevia_read_files", Result = "File: Mover.cs", Success = true });
            ChatHistoryManager.SaveConversationHistory(history);

            var processed = new List<string>();
            // The callback gets each loaded answer's content. There is a single assistant message,
            // so exactly one call is expected.
            Assert.True(ChatHistoryManager.LoadConversationHistory(history.ConversationId, out History loaded, (content, h) => processed.Add(content)));

            Assert.Equal(history.ConversationId, loaded.ConversationId);
            Assert.Equal(history.Messages.Select(m => (m.role, m.content)), loaded.Messages.Select(m => (m.role, m.content)));
            var user = loaded.Messages[0];
            Assert.Equal((history.Messages[0].fullContent, 1, "Attached 1 files"), (user.fullContent, user.clientActualFileCount, user.attachmentSummary));
            Assert.Equal(new[] { "Gravity: \"mass\" × g." }, processed); // answers are scanned for code blocks
            Assert.Equal(0.0123M, loaded.Messages[1].Cost);
            var execution = Assert.Single(loaded.Messages[1].CommandExecutions);
            Assert.Equal(("weltevia_read_files", "File: Mover.cs", true), (execution.Command, execution.Result, execution.Success));
        }

        [Fact]
        public void SavedConversationsAreListedNewestFirstAtMostTenGuidNamedOnly()
        {
            string dir = Path.Combine(NewProject(), "Assets", "WelteVia", "Data", "ChatHistory");
            var now = DateTime.Now;
            var ids = new List<(string id, DateTime time)>();
            for (int i = 0; i < 12; i++)
            {
                string id = Guid.NewGuid().ToString();
                // The minutes back are (i*5)%12+1. For i = 0..11 that gives 1, 6, 11, 4, 9, 2, 7,
                // 12, 5, 10, 3, 8, so the times are all distinct and their order differs from the
                // order of writing.
                var time = now.AddMinutes(-((i * 5) % 12) - 1); // written out of order
                File.SetLastWriteTime(Write(Path.Combine(dir, $"history_{id}.json"), "{}"), time);
                ids.Add((id, time));
            }
            // Both of these files get the newest time, so they would head the list if their names
            // were accepted. Only history_ followed by a GUID counts.
            File.SetLastWriteTime(Write(Path.Combine(dir, "history_scratch.json"), "{}"), now);
            File.SetLastWriteTime(Write(Path.Combine(dir, $"notes_{Guid.NewGuid()}.json"), "{}"), now);

            var listed = ChatHistoryManager.ListSavedConversations();

            // These are the newest ten of twelve; the files 11 and 12 minutes back are dropped.
            Assert.Equal(ids.OrderByDescending(x => x.time).Take(10).Select(x => x.id), listed.Select(c => c.ConversationId));
        }
    }
}
