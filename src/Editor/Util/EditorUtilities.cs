using UnityEditor;
using UnityEngine;

namespace WelteVia
{
    /// <summary>
    /// Provides utility methods for custom editor windows.
    /// </summary>
    public static class EditorUtilities
    {
        /// <summary>
        /// Draws a label in the editor GUI.
        /// </summary>
        /// <param name="label">The text to display as a label.</param>
        public static void DrawLabel(string label)
        {
            EditorGUILayout.LabelField(label);
        }

        /// <summary>
        /// Draws a button in the editor GUI with custom text.
        /// </summary>
        /// <param name="buttonText">The text to display on the button.</param>
        /// <param name="onClick">Action to invoke when clicked.</param>
        public static void DrawButton(string buttonText, System.Action onClick)
        {
            // The button is drawn even when onClick is null. The null check runs only after a
            // click, and then nothing is invoked.
            if (GUILayout.Button(buttonText) && onClick != null)
            {
                onClick();
            }
        }

        /// <summary>
        /// Draws a horizontal separator line.
        /// </summary>
        public static void DrawSeparator()
        {
            // An empty label drawn with the horizontalSlider style renders only the style's line,
            // which serves as the separator.
            EditorGUILayout.LabelField("", GUI.skin.horizontalSlider);
        }
    }
}
