/*
 * Tests of entry points that other editor code calls: opening the example code window by method
 * name, running coroutines on editor updates, and drawing with EditorUtilities. Each test opens a
 * fresh project, drives editor frames, and checks the text drawn on screen.
 */
using System.Collections;
using UnityEditor;
using UnityStandIn;
using Xunit;
using static WelteVia.Tests.RuleTestSupport;

namespace WelteVia.Tests
{
    // Public calls other editor code makes (JOBS.md 15-17)
    public class PublicCallTests
    {
        [Fact]
        public void ExampleCodeWindowShowsHighlightedCodeWithToggleableLineNumbers()
        {
            NewProject();
            // The static method is called by its full name, which opens the window.
            Assert.True(EditorLoop.Call("WelteVia.EditorTest.ShowWindow"));
            string screen = EditorLoop.Screen();
            Assert.Contains("== Example Code ==", screen);
            Assert.Contains("<color=#569CD6>public</color> <color=#569CD6>class</color> ExampleClass", screen);
            Assert.Contains("Label \"25\"", screen);

            Assert.True(EditorLoop.Toggle("Show Line Numbers"));
            // One frame is needed so the window redraws without line numbers before the screen is
            // read.
            EditorLoop.Frame();
            Assert.DoesNotContain("Label \"25\"", EditorLoop.Screen());
        }

        /// <summary>
        /// The count lives in an array because iterators cannot take ref parameters. This way the
        /// caller sees each step as it happens.
        /// </summary>
        static IEnumerator Count(int[] steps, int upTo)
        {
            while (steps[0] < upTo)
            {
                steps[0]++;
                yield return null;
            }
        }

        [Fact]
        public void EditorCoroutinesRunOnEditorUpdatesUntilDoneOrStopped()
        {
            NewProject();
            int[] finite = { 0 }, endless = { 0 };
            EditorCoroutine.Start(Count(finite, 3));
            EditorCoroutine.Start(Count(endless, int.MaxValue));
            EditorLoop.RunFor(0.2);
            Assert.Equal(3, finite[0]);
            // Within 0.2 s the finite routine stopped at 3, while the endless one kept stepping.
            Assert.True(endless[0] > 3);

            EditorCoroutine.StopAll();
            int stoppedAt = endless[0];
            EditorLoop.RunFor(0.1);
            // After StopAll the endless count stays the same through further updates.
            Assert.Equal(stoppedAt, endless[0]);

            // A step that throws ends the coroutine
            var failing = new FailingRoutine();
            EditorCoroutine.Start(failing);
            EditorLoop.RunFor(0.1);
            // A single call shows that the routine is not stepped again after it throws, and that
            // the exception does not escape RunFor.
            Assert.Equal(1, failing.Steps);
        }

        class FailingRoutine : IEnumerator
        {
            public int Steps;
            public object Current => null;
            public bool MoveNext() { Steps++; throw new System.InvalidOperationException("step failed"); }
            public void Reset() { }
        }

        // An editor window of another package that draws with EditorUtilities
        class UtilitiesWindow : EditorWindow
        {
            public int Clicks;

            void OnGUI()
            {
                EditorUtilities.DrawLabel("Tools");
                EditorUtilities.DrawSeparator();
                EditorUtilities.DrawButton("Run Tool", () => Clicks++);
            }
        }

        [Fact]
        public void DrawButtonInvokesItsActionWhenClicked()
        {
            NewProject();
            var window = EditorWindow.GetWindow<UtilitiesWindow>("Tools");
            // A frame is needed so OnGUI draws before the screen is read.
            EditorLoop.Frame();
            Assert.Contains("Label \"Tools\"", EditorLoop.Screen());
            Assert.True(EditorLoop.Click("Run Tool"));
            Assert.Equal(1, window.Clicks);
        }
    }
}
