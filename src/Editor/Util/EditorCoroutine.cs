using System.Collections;
using System.Collections.Generic;
using UnityEditor;
using System.Linq;

namespace WelteVia
{
    /// <summary>
    /// A utility for running a coroutine in the Unity Editor (outside of Play Mode).
    /// </summary>
    public class EditorCoroutine
    {
        // List to track active coroutines
        private static List<EditorCoroutine> _activeCoroutines;

        /// <summary>
        /// Created on first use, so calling StopAll before any Start iterates an empty list.
        /// </summary>
        private static List<EditorCoroutine> activeCoroutines
        {
            get
            {
                if(_activeCoroutines == null)
                {
                    _activeCoroutines = new List<EditorCoroutine>();
                }

                return _activeCoroutines;
            }
        }

        private IEnumerator routine;
		private bool isDone;

		/// <summary>
		/// Start an editor coroutine.
		/// </summary>
		/// <param name="routine">The IEnumerator coroutine.</param>
		/// <returns>Reference to the created EditorCoroutine.</returns>
		public static EditorCoroutine Start(IEnumerator routine)
        {
            var coroutine = new EditorCoroutine(routine);
            activeCoroutines.Add(coroutine);
			EditorApplication.update += coroutine.Update;
            return coroutine;
        }

        private EditorCoroutine(IEnumerator routine)
        {
            this.routine = routine;
			this.isDone = false;
        }

		/// <summary>
		/// Advances the routine one step per editor tick. hasMore starts false, so if MoveNext
		/// throws, the finally still unsubscribes before the exception propagates.
		/// </summary>
		private void Update()
		{
			bool hasMore = false;
			try
			{
				// Execute one step of the coroutine
				hasMore = routine.MoveNext();
			}
			finally
			{
				// If no more work, or the step threw, stop the coroutine
				if (!hasMore)
				{
					Stop();
				}
			}
		}

		/// <summary>
		/// Stop this coroutine.
		/// </summary>
		public void Stop()
		{
			// The isDone guard makes Stop idempotent. Repeated calls, or a finished routine after
			// a manual Stop, never unsubscribe or remove twice.
			if (!isDone)
			{
				isDone = true;
				EditorApplication.update -= Update;
				activeCoroutines.Remove(this);
			}
		}
		
		/// <summary>
		/// Stops all active coroutines.
		/// </summary>
		public static void StopAll()
		{
			// Create a copy to avoid modification during iteration
			var coroutines = activeCoroutines.ToList();
			foreach (var coroutine in coroutines)
			{
				coroutine.Stop();
			}
		}
    }
}
