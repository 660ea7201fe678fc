/*
 * Tests for ModelInterface.ProcessModelResponse, which takes the streamed chunks of a model's
 * answer. It passes plain text to a text callback and runs each complete [COMMAND]...[/COMMAND]
 * JSON block, such as reading project files or scene objects. Each test opens a fresh project with
 * NewProject, then feeds chunks through Send. Send runs the returned task on the editor loop. The
 * streamed text and the executed results build up across all Send calls of one test.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;
using Xunit;
using static WelteVia.Tests.RuleTestSupport;
using CommandResult = WelteVia.ModelInterface.CommandResult;

namespace WelteVia.Tests
{
    // A user script component for the scene tests.
    public class Shooter : MonoBehaviour { public int ammo = 3; }

    public class ModelInterfaceTests
    {
        /// <summary>
        /// Every piece of text the plug-in hands to its text callback, in order, over all chunks of
        /// the test.
        /// </summary>
        readonly StringBuilder streamed = new StringBuilder();
        /// <summary>
        /// Filled by the per-command callback, so tests can check that each command is reported
        /// once and matches the returned list.
        /// </summary>
        readonly List<CommandResult> executed = new List<CommandResult>();

        /// <summary>
        /// xUnit builds a new instance for each test, so this runs before every test. It empties
        /// the buffer that, as the first test shows, holds a partial command between chunks.
        /// </summary>
        public ModelInterfaceTests() => ModelInterface.ClearCommandBuffer();

        // Feeds one streamed chunk of a model's answer through the plug-in.
        List<CommandResult> Send(string chunk) =>
            Run(ModelInterface.ProcessModelResponse(chunk, text => streamed.Append(text), executed.Add));

        // The single command result of one chunk that holds one command.
        CommandResult Command(string json) => Assert.Single(Send("[COMMAND]" + json + "[/COMMAND]"));

        [Fact]
        public void TextAroundACommandIsStreamedAndASplitCommandRunsOnceWhenComplete()
        {
            string folder = NewProject();
            Write(Path.Combine(folder, "Assets", "a.txt"), "alpha");
            // The split falls inside the key REQUESTS, so neither chunk holds a complete command
            // on its own.
            string first = "Let me look. [COMMAND]{\"command\": \"weltevia_read_files\", \"parameters\": {\"REQ";
            string second = "UESTS\": [{\"PATH\": \"Assets/a.txt\"}]}}[/COMMAND] Done.";

            Assert.Empty(Send(first));
            // Text from the opening tag onward is held back while the command is incomplete; only
            // the words before it are streamed.
            Assert.Equal("Let me look. ", streamed.ToString());
            Assert.Empty(executed);

            var result = Assert.Single(Send(second));
            Assert.Same(result, Assert.Single(executed));
            Assert.True(result.Success);
            Assert.Contains("alpha", result.Output);
            // Once the command completes, the held-back text is streamed too, tags and JSON
            // included, so the whole answer appears exactly once.
            Assert.Equal(first + second, streamed.ToString());

            // The opening tag itself split between two chunks
            Assert.Empty(Send(" Once more [COMM"));
            // A trailing "[COMM" could start a tag, so it is held back and only " Once more " is
            // streamed.
            Assert.EndsWith("Done. Once more ", streamed.ToString());
            // "AND]" completes the held-back tag. It is followed by the same JSON as before, cut
            // from the first '{' of the first chunk.
            Assert.True(Assert.Single(Send("AND]" + first.Substring(first.IndexOf('{')) + second)).Success);
            Assert.Equal(2, executed.Count);
        }

        [Fact]
        public void ReadFilesByFileNameRegexAndByPathWithLineRange()
        {
            string folder = NewProject();
            Write(Path.Combine(folder, "Assets", "Scripts", "PlayerMove.cs"), "class PlayerMove\n{\n    int speed;\n}");
            Write(Path.Combine(folder, "Assets", "Scripts", "EnemyAI.cs"), "enemy 1\nenemy 2\nenemy 3\nenemy 4");
            var index = new Config.ProjectFileIndex();
            index.Files.Add(new Config.ProjectFile { Name = "PlayerMove.cs", Path = "Assets/Scripts/PlayerMove.cs" });
            index.Files.Add(new Config.ProjectFile { Name = "EnemyAI.cs", Path = "Assets/Scripts/EnemyAI.cs" });
            index.Files.Add(new Config.ProjectFile { Name = "Deleted.cs", Path = "Assets/Scripts/Deleted.cs" });
            // FILE_NAME_REGEX requests are matched against the Name entries of this index.
            // Deleted.cs is listed but never written to disk.
            ProjectIndexService.UpdateIndex(index);

            var result = Command("""
                {"command": "weltevia_read_files", "parameters": {"REQUESTS": [
                    {"FILE_NAME_REGEX": "^Player.*\\.cs$"},
                    {"PATH": "Assets/Scripts/EnemyAI.cs", "START_LINE": 2, "END_LINE": 3},
                    {"FILE_NAME_REGEX": "^Deleted"}, {"PATH": "Assets/Scripts/Missing.cs"}]}}
                """);

            Assert.True(result.Success);
            Assert.Contains("```csharp\nclass PlayerMove\n{\n    int speed;\n}\n```", result.Output);
            // START_LINE and END_LINE are inclusive: 2 to 3 of the 4 lines gives "enemy 2" and
            // "enemy 3".
            Assert.Contains("File: Assets/Scripts/EnemyAI.cs\nLines 2-3 of 4:\n```csharp\nenemy 2\nenemy 3\n```", result.Output);
            Assert.DoesNotContain("enemy 1", result.Output);
            Assert.DoesNotContain("enemy 4", result.Output);
            // A regex match is reported with the project folder joined to its indexed path. A PATH
            // request that fails is reported with the path as given.
            Assert.Contains("File not found: " + Path.Combine(folder, "Assets/Scripts/Deleted.cs"), result.Output);
            Assert.Contains("File not found: Assets/Scripts/Missing.cs", result.Output);
        }

        [Fact]
        public void PathOutsideTheProjectIsRefused()
        {
            string folder = NewProject();
            // The file lies beside the project folder, yet its path text starts with the folder's
            // path.
            string outside = Write(folder + "-secret.txt", "the secret");

            // With $$$ the JSON braces stay literal and only {{{...}}} is interpolated. The three
            // requests are an absolute path, a relative ".." path and a ".." path after Assets.
            var result = Command($$$"""
                {"command": "weltevia_read_files", "parameters": {"REQUESTS": [
                    {"PATH": "{{{outside}}}"}, {"PATH": "../../{{{Path.GetFileName(outside)}}}"}, {"PATH": "Assets/../../{{{Path.GetFileName(outside)}}}"}]}}
                """);

            Assert.DoesNotContain("the secret", result.Output);
            // Splitting on the message gives one more piece than it has occurrences, so this
            // counts three refusals.
            Assert.Equal(3, result.Output.Split("Path is outside the project folder").Length - 1);
        }

        [Fact]
        public void UnknownCommandAndBadJsonGiveFailedResults()
        {
            NewProject();
            // The first command names an unknown action; the second has an unquoted value, so its
            // JSON cannot be parsed.
            var results = Send("""
                [COMMAND]{"command": "weltevia_delete_files", "parameters": {}}[/COMMAND]
                [COMMAND]{"command": weltevia_read_files, "parameters": {}}[/COMMAND]
                """);

            Assert.Equal(2, results.Count);
            // Failed commands are passed to the callback as well, in the same order as returned.
            Assert.Equal(results, executed);
            Assert.False(results[0].Success);
            Assert.Contains("Unknown command action: weltevia_delete_files", results[0].Error);
            Assert.False(results[1].Success);
            Assert.Contains("Failed to parse command JSON", results[1].Error);
        }

        [Fact]
        public void ReadObjectsListsSceneObjectsByNameAndComponentWithTheirPaths()
        {
            NewProject();
            // Gun is a child of Player and carries the Shooter, while Enemy matches none of the
            // filters.
            var player = new GameObject("Player");
            var gun = new GameObject("Gun");
            gun.transform.SetParent(player.transform);
            gun.AddComponent<Shooter>();
            new GameObject("Enemy");

            // "^gun$" finds "Gun", so name matching ignores case.
            var byName = Command("""{"command": "weltevia_read_objects", "parameters": {"SEARCH_NAME_REGEX": "^gun$"}}""");
            var byComponent = Command("""{"command": "weltevia_read_objects", "parameters": {"COMPONENTS_NAMES_REGEX": "Shooter"}}""");

            foreach (var result in new[] { byName, byComponent })
            {
                Assert.True(result.Success);
                Assert.StartsWith("Matched 1 GameObjects.", result.Output);
                Assert.Contains("GameObject: Gun (Path: Player/Gun)", result.Output);
                Assert.Contains("Component: WelteVia.Tests.Shooter", result.Output);
                Assert.Contains("ammo: 3", result.Output);
            }
            // A name search lists every component of the match, while a component search lists
            // only the components that matched.
            Assert.Contains("Component: UnityEngine.Transform", byName.Output);
            Assert.DoesNotContain("UnityEngine.Transform", byComponent.Output);

            // Property filters keep the objects whose component has those values
            var byProperty = Command("""{"command": "weltevia_read_objects", "parameters": {"COMPONENTS_PROPERTIES_FILTERS": [{"Shooter": {"ammo": 3}}]}}""");
            var byOtherValue = Command("""{"command": "weltevia_read_objects", "parameters": {"COMPONENTS_PROPERTIES_FILTERS": [{"Shooter": {"ammo": 4}}]}}""");
            Assert.StartsWith("Matched 1 GameObjects.\nGameObject: Gun ", byProperty.Output);
            Assert.StartsWith("Matched 0 GameObjects.", byOtherValue.Output);

            // An invalid pattern is an error, not a filter that matches everything
            var badPattern = Command("""{"command": "weltevia_read_objects", "parameters": {"SEARCH_NAME_REGEX": "[gun"}}""");
            Assert.False(badPattern.Success);
            Assert.Equal("Invalid SEARCH_NAME_REGEX: [gun", badPattern.Error);
        }
    }
}
