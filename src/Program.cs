/*
 * Watches one running instance of an app and relaunches it when it looks gone or unhealthy. Main
 * reads seven prefixed arguments into static fields, then calls CheckProcesses every 30 s for as
 * long as the process lives. An instance counts as healthy when the tracked id is still running
 * under the expected name, the number of same-named processes is within the limit, and its working
 * set reaches the floor. Otherwise CheckFile reads the shared flag file to decide between quitting
 * and restarting. Restarting kills every same-named process, starts the exe again and switches
 * _processId to the new instance.
 */
using System;
using System.IO;
using System.Linq;
using System.Diagnostics;
using System.Threading;
using NLog;
using AttemptMakerHelper = Global.Utilities.AttemptMakerHelper;
using static CyneRex.ProcessTracker.Utils;

namespace CyneRex.ProcessTracker {
	class Program {
		/// <summary>
		/// Pause between CheckProcesses rounds, 30 s; a round can add up to 60 s more while
		/// ProcessIsFine polls.
		/// </summary>
		const int TIMEOUT_EACH_LOOP = 30000; 

		const int PROCESS_FINE_TIMEOUT_FULL = 60000; 

		const int PROCESS_FINE_TIMEOUT_ELAPSE = 5000;

		/// <summary>
		/// ProcessIsFine polls up to 12 times with 5000 ms sleeps, so a low working set has about
		/// 60 s to reach _minRequiredSize.
		/// </summary>
		const int PROCESS_FINE_LOOPS_COUNT = 12; 
		
		static string _exePath;
		static string _flagPath;
		static string _flagValue;
		static string _processName;
		static int _maxProcessCount;
		/// <summary>
		/// Starts as the launching app's id and is replaced by CheckFile with the id of each
		/// restarted instance.
		/// </summary>
		static int _processId;
		static long _minRequiredSize;

		static NLog.Logger _logger = LogManager.GetCurrentClassLogger();
		
		static void Main(string[] args) {
			try {
				if (args == null) {
					_logger.Debug("ProcessTracker: args==null");
					return;
				}

				var arg_exePath = args.FirstOrDefault(x => x.StartsWith(EXE_PATH_PREFIX));
				var arg_flagPath = args.FirstOrDefault(x => x.StartsWith(FLAG_PATH_PREFIX));
				var arg_flagValue = args.FirstOrDefault(x => x.StartsWith(FLAG_VALUE_PREFIX));
				var arg_processName = args.FirstOrDefault(x => x.StartsWith(PROCESS_NAME_PREFIX));
				var arg_maxProcessCount = args.FirstOrDefault(x => x.StartsWith(MAX_PROCESS_COUNT_PREFIX));
				var arg_processId = args.FirstOrDefault(x => x.StartsWith(PROCESS_ID_PREFIX));
				var arg_minRequiredSize = args.FirstOrDefault(x => x.StartsWith(MIN_REQUIRED_SIZE_PREFIX));
				// All seven arguments are required; if any one is missing, the tracker ends
				// without watching anything.
				if (arg_exePath == null
					|| arg_flagPath == null
					|| arg_flagValue == null
					|| arg_processName == null
					|| arg_maxProcessCount == null
					|| arg_processId == null
					|| arg_minRequiredSize == null) {
					_logger.Debug("ProcessTracker: args are incorrect + " + string.Join(" ", args));
					return;
				}

				_exePath = arg_exePath.Substring(EXE_PATH_PREFIX.Length);
				_flagPath = arg_flagPath.Substring(FLAG_PATH_PREFIX.Length);
				_flagValue = arg_flagValue.Substring(FLAG_VALUE_PREFIX.Length);
				_processName = arg_processName.Substring(PROCESS_NAME_PREFIX.Length);

				if (!int.TryParse(
					arg_maxProcessCount.Substring(MAX_PROCESS_COUNT_PREFIX.Length),
					out _maxProcessCount)) {
					_logger.Debug("ProcessTracker: cannot parse MaxProcessCount: " + arg_maxProcessCount);
					return;
				}

				if (!int.TryParse(
					arg_processId.Substring(PROCESS_ID_PREFIX.Length),
					out _processId)) {
					_logger.Debug("ProcessTracker: cannot parse ProcessId: " + arg_processId);
					return;
				}

				if (!long.TryParse(
					arg_minRequiredSize.Substring(MIN_REQUIRED_SIZE_PREFIX.Length),
					out _minRequiredSize)) {
					_logger.Debug("ProcessTracker: cannot parse MinRequiredSize: " + arg_minRequiredSize);
					return;
				}
				
				// CheckProcesses catches its own exceptions, so this loop normally ends only when
				// Exit kills the process.
				while (true) {
					CheckProcesses();
					Thread.Sleep(TIMEOUT_EACH_LOOP);
				}
			} catch (Exception e) {
				_logger.Debug(e, "in ProcessTracker: main");
				return;
			} finally {
				LogManager.Flush();
			}
		}

		static void Exit() {
			// Kill ends the process without running Main's finally block, so logs are flushed here
			// first.
			LogManager.Flush();
			Process.GetCurrentProcess().Kill();
		}

		static void CheckFile() {
			// A missing flag file or a changed value means StopTracking ran or a newer
			// StartTracking took over; either way the tracker quits instead of restarting.
			if (!File.Exists(_flagPath)) {
				Exit();
			} 
			
			var actualFlagValue = File.ReadAllText(_flagPath);
			if (actualFlagValue != _flagValue) {
				Exit();
			} 
			
			var processes = Process.GetProcessesByName(_processName);
			// Every process with the tracked name is killed, not only _processId; each gets three
			// attempts 100 ms apart, and a failure is logged and skipped.
			foreach (var process in processes) {
				try {
					AttemptMakerHelper.AttemptAction(
						action: () => {
							process.Kill();
						},
						afterFailure: () => Thread.Sleep(100),
						maxAttemptCount: 3
					);
				} catch (Exception e) {
					_logger.Debug(e, "ProcessTracker: could not kill process");
				}
			}
			
			AttemptMakerHelper.AttemptAction(
				action: () => {
					File.WriteAllText(_flagPath, actualFlagValue);
				},
				afterFailure: () => Thread.Sleep(100),
				maxAttemptCount: 3
			);
			
			// RESTART_ARG makes StartTracking in the new instance return early, so it does not
			// launch a second tracker.
			var processStartInfo = new ProcessStartInfo {
				FileName = _exePath,
				Arguments = RESTART_ARG
			};
			var newProcess = Process.Start(processStartInfo);
			// Later checks follow the new instance.
			_processId = newProcess.Id;
			_logger.Debug($"ProcessTracker: restarted \"{_exePath}\"");
		}

		static bool ProcessIsFine() {
			try {
				for (int i = 0; i < PROCESS_FINE_LOOPS_COUNT; i++) {
					// GetProcessById throws when the id no longer runs; the empty catch turns that
					// into false.
					var process = Process.GetProcessById(_processId);
					if (process.WorkingSet64 >= _minRequiredSize) {
						return true;
					} 
					
					Thread.Sleep(PROCESS_FINE_TIMEOUT_ELAPSE);
				}
			} catch { }
			
			return false;
		}

		static void CheckProcesses() {
			try {
				var processes = Process.GetProcessesByName(_processName);
				// With no instance running, the check is skipped and CheckFile restarts the app.
				// With _maxProcessCount 1 and two instances, 2 > 1 fails the check, and CheckFile
				// kills both before starting one.
				if (processes.Length > 0) {
					var processWithSearchedIdExists = processes.Any(x => x.Id == _processId);
					var processCountIsWithinLimit = processes.Length <= _maxProcessCount;
					if (processWithSearchedIdExists && processCountIsWithinLimit && ProcessIsFine()) {
						return;
					}
				}
				
				CheckFile();
			} catch (Exception e) {
				_logger.Debug(e, "ProcessTracker.CheckProcesses");
			}
		}
	}
}
