using System;
using CyneRex.ProcessTracker;

namespace Example {
	/// <summary>
	/// A watched program: starts its watchdog, runs until Enter, then stops the watchdog.
	/// </summary>
	class Program {
		static void Main() {
			Utils.Instance.StartTracking();
			Console.WriteLine("Watched by CyneRex.ProcessTracker; press Enter to exit.");
			Console.ReadLine();
			Utils.Instance.StopTracking();
		}
	}
}
