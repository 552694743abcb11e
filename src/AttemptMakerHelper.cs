using System;

namespace Global.Utilities {
	/// <summary>
	/// Runs an action that may fail for a moment, such as a file or process call, more than once.
	/// </summary>
	public static class AttemptMakerHelper {
		/// <summary>
		/// Runs action; when it throws, runs afterFailure and tries again, up to maxAttemptCount
		/// attempts in all. The last attempt's exception reaches the caller.
		/// </summary>
		public static void AttemptAction(Action action, Action afterFailure, int maxAttemptCount) {
			for (var attempt = 1; ; attempt++) {
				try {
					action();
					return;
				} catch when (attempt < maxAttemptCount) {
					afterFailure();
				}
			}
		}
	}
}
