/*
 * Runs on every editor load and schedules project index setup, then a background index check, to
 * run once after loading finishes.
 */
using UnityEditor;
using UnityEngine;

namespace WelteVia
{
    [InitializeOnLoad]
    internal static class WelteViaEditorInitializer
    {
        static WelteViaEditorInitializer()
        {
            // delayCall fires a single time, so this deferred work runs once per load rather than
            // on every editor update.
            EditorApplication.delayCall += () => {
                ProjectIndexService.EnsureInitialized();
                // Also trigger the background index check
                Config.TriggerBackgroundIndexCheck();
            };
        }
    }
}
