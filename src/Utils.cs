/*
 * Starts and stops an external tracker for the calling app. StartTracking writes a ticks value to
 * a per-executable flag file under the startup folder. It then launches the tracker from that
 * folder, passing the exe path, flag path and value, process name, count limit, process id and
 * working-set floor as prefixed arguments. StopTracking deletes the flag file. The tracker reads
 * this file before each restart, so its presence and content decide whether the tracker relaunches
 * the app or exits.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using Global.Utilities;

namespace CyneRex.ProcessTracker {
	public class Utils {
		public const string RESTART_ARG = "-byProcessTracker";
		
		const string DEFAULT_TRACKER_NAME = "CyneRex.ProcessTracker.exe";
		const string FLAG_FOLDER_NAME = "ProcessTracker";
		const string FLAG_FILE_EXTENSION = ".flag";

		internal const string EXE_PATH_PREFIX = "--exePath=";
		internal const string FLAG_PATH_PREFIX = "--flagPath=";
		internal const string FLAG_VALUE_PREFIX = "--flagValue=";
		internal const string PROCESS_NAME_PREFIX = "--processName=";
		internal const string MAX_PROCESS_COUNT_PREFIX = "--onlySingleProcess=";
		internal const string PROCESS_ID_PREFIX = "--processId=";
		internal const string MIN_REQUIRED_SIZE_PREFIX = "--minRequiredSize=";

		static NLog.Logger _log = NLog.LogManager.GetCurrentClassLogger();

		/// <summary>
		/// Single instance, created on first use of Instance; the constructor is private.
		/// </summary>
		static Lazy<Utils> _instance = new(() => new Utils());
		public static Utils Instance => _instance.Value;

		Utils() {}

		public void StartTracking(int maxProcessCount = int.MaxValue, long? minRequiredWorkingSet = null) {
			try {
				// An instance started by the tracker carries RESTART_ARG, and the tracker that
				// started it is still running, so no new one is launched.
				var argsContainsTrackerRestartArg = Environment.GetCommandLineArgs()
					.Any(x => x == RESTART_ARG);
				
				if (argsContainsTrackerRestartArg) {
					return;
				}

				var executableName = Path.GetFileNameWithoutExtension(
					path: System.Windows.Forms.Application.ExecutablePath);
				var startupPath = System.Windows.Forms.Application.StartupPath;
				var exePath = Path.Combine(startupPath, DEFAULT_TRACKER_NAME);
				var trackerName = Path.GetFileNameWithoutExtension(exePath);

				var trackerProcesses = Process.GetProcessesByName(trackerName);
				
				var flagFolderPath = Path.Combine(startupPath, FLAG_FOLDER_NAME);
				if (!Directory.Exists(flagFolderPath)) {
					Directory.CreateDirectory(flagFolderPath);
				}
				var flagFilePath = Path.Combine(flagFolderPath, executableName + FLAG_FILE_EXTENSION);

				// A fresh ticks value per call; an older tracker for the same flag file sees a
				// different value at its next restart attempt and exits.
				var flagValue = DateTime.Now.Ticks.ToString(CultureInfo.InvariantCulture);
				
				var currentProcess = Process.GetCurrentProcess();
				// Written before the tracker starts so the file is present at the tracker's first
				// check; three attempts 200 ms apart.
				AttemptMakerHelper.AttemptAction(
					action: () => {
						File.WriteAllText(flagFilePath, flagValue);
					},
					afterFailure: () => Thread.Sleep(200),
					maxAttemptCount: 3
				);

				// A working set of 500,000,000 bytes at this call gives a floor of 100,000,000
				// bytes unless minRequiredWorkingSet is passed. The default maxProcessCount of
				// int.MaxValue makes the tracker's count check always pass.
				var processStartInfo = new ProcessStartInfo {
					FileName = exePath,
					CreateNoWindow = true,
					UseShellExecute = false,
					Arguments = $"{EXE_PATH_PREFIX}\"{System.Windows.Forms.Application.ExecutablePath}\" " +
						$"{FLAG_PATH_PREFIX}\"{flagFilePath}\" " +
						$"{FLAG_VALUE_PREFIX}\"{flagValue}\" " +
						$"{PROCESS_NAME_PREFIX}\"{currentProcess.ProcessName}\" " + 
						$"{MAX_PROCESS_COUNT_PREFIX}\"{maxProcessCount}\" " +
						$"{PROCESS_ID_PREFIX}\"{currentProcess.Id}\" " +
						$"{MIN_REQUIRED_SIZE_PREFIX}\"{minRequiredWorkingSet ?? currentProcess.WorkingSet64 / 5}\" " // 20% of current WorkingSet in Bytes
				};
				Process.Start(processStartInfo);
			} catch (Exception e) {
				_log.Debug(e, "in ProcessTracker.Utils.StartTracking");
			}
		}

		public void StopTracking() {
			try {
				var executableName = Path.GetFileNameWithoutExtension(path: System.Windows.Forms.Application.ExecutablePath);
				var flagFilePath = Path.Combine(
					System.Windows.Forms.Application.StartupPath,
					FLAG_FOLDER_NAME,
					executableName + FLAG_FILE_EXTENSION
				);

				// Without the flag file, the tracker exits at its next restart attempt instead of
				// relaunching the app; deletion gets three attempts 500 ms apart.
				if (File.Exists(flagFilePath)) {
					AttemptMakerHelper.AttemptAction(
						action: () => {
							File.Delete(flagFilePath);
						},
						afterFailure: () => Thread.Sleep(500),
						maxAttemptCount: 3
					);
				}
			} catch (Exception e) {
				_log.Debug(e, "in ProcessTracker.Utils.StopTracking");
			}
		}
	}
}
