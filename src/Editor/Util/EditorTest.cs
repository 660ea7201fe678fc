using UnityEditor;
using UnityEngine;

namespace WelteVia
{
	/// <summary>
	/// Editor window that displays an example C# script with syntax highlighting.
	/// This demonstrates how to use the CSharpSyntaxHighlighter class and provides a
	/// visual reference for code presentation in the Editor.
	/// </summary>
	public class EditorTest : EditorWindow
	{
		// Example C# code to be highlighted and displayed
		private const string ExampleCode = @"using UnityEngine;

public class ExampleClass : MonoBehaviour
{
    [SerializeField] private string playerName = ""Player"";
    [SerializeField] private float moveSpeed = 5f;
    
    private void Update()
    {
        float horizontal = Input.GetAxis(""Horizontal"");
        float vertical = Input.GetAxis(""Vertical"");
        
        Vector3 movement = new Vector3(horizontal, 0f, vertical);
        transform.Translate(movement * moveSpeed * Time.deltaTime);
    }
    
    private void OnTriggerEnter(Collider other)
    {
        if (other.CompareTag(""Item""))
        {
            Debug.Log($""{playerName} collected an item!"");
            Destroy(other.gameObject);
        }
    }
}";
		// Scrolling position for the code editor
		private Vector2 scrollPosition;
		
		// Whether to show line numbers in the code editor
		private bool showLineNumbers = true;

		/// <summary>
		/// Shows the EditorTest window, creating it if it doesn't exist.
		/// </summary>
		public static void ShowWindow()
		{
			// GetWindow focuses the existing window if one is open, so there is only ever one.
			EditorWindow window = GetWindow<EditorTest>("Example Code");
			window.Show();
		}

		/// <summary>
		/// Draws the window's GUI content.
		/// </summary>
		private void OnGUI()
		{
			GUILayout.Label("Example Code", EditorStyles.boldLabel);
			showLineNumbers = EditorGUILayout.Toggle("Show Line Numbers", showLineNumbers);
			// The rect is claimed before the font check, so the layout reserves the same space on
			// both paths. The error label reuses it.
			Rect codeRect = EditorGUILayout.GetControlRect(GUILayout.ExpandHeight(true));
			
			// Load a specific font by name
			Font fontAsset = Resources.Load<Font>("Fonts/RobotoMono");
			
			// If no font is found, log an error and do nothing
			if (fontAsset == null)
			{
				// OnGUI runs on every repaint, so while the font is missing this error is logged
				// repeatedly.
				Debug.LogError("EditorTest: Failed to load RobotoMono font via Resources.Load. Ensure it's in a Resources/Fonts folder.");
				EditorGUI.LabelField(codeRect, "Error: Font not found for code display.");
				// Returning here skips highlighting, so the scroll position is kept unchanged
				// until the font loads.
				return;
			}

			// Get the highlighted code from the syntax highlighter
			string highlightedCode = CSharpSyntaxHighlighter.Highlight(ExampleCode);

			// Draw the code editor with the loaded font using the CSharpSyntaxHighlighter
			scrollPosition = CSharpSyntaxHighlighter.DrawCodeEditor(
				codeRect,           // Rect for the code editor
				ExampleCode,        // Original code (for line counting)
				highlightedCode,    // Highlighted code with rich text tags
				scrollPosition,     // Current scroll position
				fontAsset,
				showLineNumbers,    // Use the toggle state for showing line numbers
				fontSize: 12,       // Font size (0 uses default)
				baseLineNumber: 1   // Start line numbers at 1
			);
		}
	}
}
