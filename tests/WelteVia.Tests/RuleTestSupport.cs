using System;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using UnityStandIn;
using Xunit;

namespace WelteVia.Tests
{
    static class RuleTestSupport
    {
        // A fresh Unity project folder (with Assets/) opened in the stand-in editor, as at an editor start:
        // the Agent window's conversation is not carried over from an earlier test. Returns the folder.
        public static string NewProject()
        {
            // Clears the Agent window's static history through reflection. If the field is
            // renamed, GetField returns null and every test fails here.
            typeof(WelteViaWindow).GetField("_persistentHistory", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
            // A new GUID per call, 32 hex digits without hyphens, so no two tests share a folder.
            string folder = Path.Combine(Path.GetTempPath(), "welteviatest-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(folder, "Assets"));
            EditorLoop.OpenProject(folder);
            return folder;
        }

        // Writes a file (creating its folder) and returns its path.
        public static string Write(string path, string text)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            return path;
        }

        // Runs the editor loop until the plug-in's task is done, then returns its result.
        public static T Run<T>(Task<T> task)
        {
            EditorLoop.RunUntil(() => task.IsCompleted, 10);
            // RunUntil's result is ignored; this assert gives the clearer failure.
            Assert.True(task.IsCompleted, "the plug-in's task did not finish within 10 s");
            // GetResult rethrows the task's own exception rather than an AggregateException.
            return task.GetAwaiter().GetResult();
        }

        public static void Run(Task task)
        {
            EditorLoop.RunUntil(() => task.IsCompleted, 10);
            Assert.True(task.IsCompleted, "the plug-in's task did not finish within 10 s");
            task.GetAwaiter().GetResult();
        }
    }
}
