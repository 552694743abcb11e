/*
 * Drives the watchdog and the example as separate Mono processes and judges them only from
 * outside: it reads /proc to see which processes run and with what arguments, and reads the flag
 * file. Each test gets a fresh temporary flag file holding "v1", which Args passes as the expected
 * flag value, and Dispose kills what the test started and deletes that file. Because the watchdog
 * acts on its own timers, the tests poll with WaitFor or wait for exits with timeouts rather than
 * checking at once.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Global.Utilities;
using Xunit;

// Watchdogs kill every process of the name they track, so no two tests run at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CyneRex.ProcessTracker.Tests {
	/// <summary>
	/// Runs the watchdog and the example as their users do, as processes under Mono.
	/// </summary>
	public class WatchdogTests : IDisposable {
		const string WATCHDOG = "CyneRex.ProcessTracker.exe";

		/// <summary>
		/// BaseDirectory ends with a separator, and without the trim GetDirectoryName would return
		/// the same folder instead of its parent.
		/// </summary>
		static readonly string _dir = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/');
		/// <summary>
		/// With _dir ".../tests/bin/Debug/net10.0", three levels up is ".../tests", and the
		/// parent's name "Debug" is reused, giving
		/// ".../tests/TrackedApp/bin/Debug/net10.0/TrackedApp".
		/// </summary>
		static readonly string _trackedApp = Path.GetFullPath(Path.Combine(_dir, "../../../TrackedApp/bin",
			Path.GetFileName(Path.GetDirectoryName(_dir)), "net10.0/TrackedApp"));

		readonly string _flag = Path.GetTempFileName();

		public WatchdogTests() {
			File.WriteAllText(_flag, "v1");
		}

		/// <summary>
		/// Ends every process that a test started, the watchdogs first so that they restart nothing.
		/// </summary>
		public void Dispose() {
			foreach (var name in new[] { WATCHDOG, _trackedApp, "Example.exe" }) {
				foreach (var process in Find(name)) {
					try {
						// Find yields only ids, so each process is looked up again; the empty
						// catch covers a process that ended between listing and killing.
						Process.GetProcessById(process.Id).Kill();
					} catch { }
				}
			}
			File.Delete(_flag);
		}

		/// <summary>
		/// Processes whose program, run natively or by mono, ends with name, with their arguments.
		/// </summary>
		static List<(int Id, string[] Args)> Find(string name) {
			var found = new List<(int, string[])>();
			foreach (var folder in Directory.GetDirectories("/proc")) {
				try {
					var id = int.Parse(Path.GetFileName(folder));
					// cmdline separates arguments with NUL, so the trailing NUL leaves an empty
					// last element; the empty catch skips folders whose names are not numbers and
					// processes that ended meanwhile.
					var args = File.ReadAllText(folder + "/cmdline").Split('\0');
					// The first two entries cover a native program and, under mono, the assembly
					// path that follows "mono".
					if (args.Take(2).Any(x => x.EndsWith(name))) {
						found.Add((id, args));
					}
				} catch { }
			}
			return found;
		}

		static bool WaitFor(Func<bool> condition, int seconds) {
			for (var end = DateTime.Now.AddSeconds(seconds); DateTime.Now < end; Thread.Sleep(250)) {
				if (condition()) {
					return true;
				}
			}
			// One last check after the deadline, so a condition that became true during the final
			// sleep still counts.
			return condition();
		}

		static Process Start(string fileName, string arguments = "", bool redirect = false) =>
			Process.Start(new ProcessStartInfo(fileName, arguments) {
				UseShellExecute = false,
				WorkingDirectory = _dir,
				RedirectStandardInput = redirect,
				RedirectStandardOutput = redirect
			});

		static Process StartWatchdog(IEnumerable<string> args) =>
			Start("mono", Path.Combine(_dir, WATCHDOG) + " " + string.Join(" ", args));

		/// <summary>
		/// The defaults make the tracked program pass every check: int.MaxValue copies are allowed
		/// and any size is at least 1 byte. The position of each entry matters to the argument
		/// tests, where index 4 is onlySingleProcess and index 5 is processId.
		/// </summary>
		List<string> Args(int processId = 0, string onlySingleProcess = "2147483647", string minRequiredSize = "1") =>
			new List<string> {
				"--exePath=" + _trackedApp,
				"--flagPath=" + _flag,
				"--flagValue=v1",
				"--processName=TrackedApp",
				"--onlySingleProcess=" + onlySingleProcess,
				"--processId=" + processId,
				"--minRequiredSize=" + minRequiredSize
			};

		[Fact]
		public void RestartsAGoneProgramAndKeepsTheFlag() {
			// Starting and killing a program yields the id of a process that is surely gone.
			var gone = Start(_trackedApp);
			gone.Kill();
			gone.WaitForExit();
			StartWatchdog(Args(gone.Id));

			Assert.True(WaitFor(() => Find(_trackedApp).Count == 1, 20));
			Assert.Contains(Utils.RESTART_ARG, Find(_trackedApp)[0].Args);
			Assert.Equal("v1", File.ReadAllText(_flag));
		}

		[Fact]
		public void KillsEveryCopyAboveTheLimitAndStartsOne() {
			var first = Start(_trackedApp);
			var second = Start(_trackedApp);
			StartWatchdog(Args(first.Id, onlySingleProcess: "1"));

			// Both copies must end, including the one whose id the watchdog was not given.
			Assert.True(first.WaitForExit(20000) && second.WaitForExit(20000));
			Assert.True(WaitFor(() => Find(_trackedApp).Count == 1, 20));
			Assert.Contains(Utils.RESTART_ARG, Find(_trackedApp)[0].Args);
		}

		[Fact]
		public void LeavesAProgramAboveMinRequiredSizeAloneAndRestartsOneBelowAfterThePolls() {
			var program = Start(_trackedApp);
			var watchdog = StartWatchdog(Args(program.Id));
			Thread.Sleep(10000);
			Assert.False(program.HasExited);
			Assert.Single(Find(_trackedApp));
			watchdog.Kill();

			// About 20 MB is far below 1 TB: 12 polls 5 s apart, then a restart.
			StartWatchdog(Args(program.Id, minRequiredSize: "1000000000000"));
			// The 45 s wait ends before the 60 s of polls, and the next 30 s covers the restart.
			Assert.False(program.WaitForExit(45000));
			Assert.True(program.WaitForExit(30000));
			Assert.True(WaitFor(() => Find(_trackedApp).Count == 1, 20));
		}

		[Theory]
		[InlineData(null)]
		[InlineData("v2")]
		public void EndsAndStartsNothingWhenTheFlagIsMissingOrChanged(string flagValue) {
			if (flagValue == null) {
				File.Delete(_flag);
			} else {
				File.WriteAllText(_flag, flagValue);
			}

			// The watchdog must end by itself without starting the program.
			Assert.True(StartWatchdog(Args()).WaitForExit(20000));
			Assert.Empty(Find(_trackedApp));
		}

		[Theory]
		[InlineData(5, null)]
		[InlineData(4, "--onlySingleProcess=one")]
		public void EndsAtOnceWhenAnArgumentIsMissingOrDoesNotParse(int index, string replacement) {
			var args = Args();
			if (replacement == null) {
				args.RemoveAt(index);
			} else {
				args[index] = replacement;
			}

			Assert.True(StartWatchdog(args).WaitForExit(10000));
			Assert.Empty(Find(_trackedApp));
		}

		[Fact]
		public void AttemptActionTriesAgainAfterEachFailureAndRethrowsTheLast() {
			var calls = new List<string>();
			var error = Assert.Throws<InvalidOperationException>(() => AttemptMakerHelper.AttemptAction(
				action: () => {
					calls.Add("action");
					throw new InvalidOperationException(calls.Count.ToString());
				},
				afterFailure: () => calls.Add("afterFailure"),
				maxAttemptCount: 3));
			Assert.Equal(new[] { "action", "afterFailure", "action", "afterFailure", "action" }, calls);
			// Five calls were recorded when the third action threw, so "5" shows that the last
			// attempt's exception is the one rethrown.
			Assert.Equal("5", error.Message);

			var attempts = 0;
			AttemptMakerHelper.AttemptAction(() => {
				if (++attempts == 1) {
					throw new IOException();
				}
			}, () => { }, 3);
			// The loop returns at the first success and leaves the third attempt unused.
			Assert.Equal(2, attempts);
		}

		[Fact]
		public void ExampleStartsItsWatchdogAndEnterStopsIt() {
			var exePath = Path.Combine(_dir, "Example.exe");
			var flagPath = Path.Combine(_dir, "ProcessTracker", "Example.flag");

			// The prompt comes after StartTracking has returned.
			var restarted = Start("mono", $"Example.exe {Utils.RESTART_ARG}", redirect: true);
			restarted.StandardOutput.ReadLine();
			// A run started with the restart argument writes no flag file and starts no watchdog.
			Assert.False(File.Exists(flagPath));
			Assert.Empty(Find(WATCHDOG));
			// Closing input makes ReadLine return, so Main goes on to StopTracking and ends.
			restarted.StandardInput.Close();
			Assert.True(restarted.WaitForExit(10000));

			var example = Start("mono", "Example.exe", redirect: true);
			example.StandardOutput.ReadLine();
			var flagValue = File.ReadAllText(flagPath);
			var watchdogArgs = Find(WATCHDOG).Single().Args;
			Assert.Contains("--processId=" + example.Id, watchdogArgs);
			Assert.Contains("--flagValue=" + flagValue, watchdogArgs);
			Assert.Contains("--processName=Example", watchdogArgs);
			Assert.Contains("--exePath=" + exePath, watchdogArgs);
			// Under Mono the watchdog cannot see the example by name and starts a copy at its first check.
			Assert.True(WaitFor(() => Find("Example.exe").Count == 2, 20));

			example.StandardInput.WriteLine();
			example.StandardInput.Close();
			Assert.True(example.WaitForExit(10000));
			Assert.False(File.Exists(flagPath));
			// The watchdog is given up to 40 s to end after the flag file is removed.
			Assert.True(WaitFor(() => Find(WATCHDOG).Count == 0, 40));
		}
	}
}
