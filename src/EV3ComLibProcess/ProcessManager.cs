/*
 * Starts a helper process that hosts the EV3 communication library. After one-time setup with the
 * WPF window, it installs crash and memory hooks and reads a config file that picks console, file
 * logging, level and context. It then either runs an interactive standalone test on the
 * dispatcher, or registers a remoting singleton and signals a client handle. In remoting mode a
 * background thread waits on the named event "StopProcess" and then shuts the application down
 * through the dispatcher. A startup failure or an unhandled exception exits with code 1.
 */
using System;
using System.Windows;
using System.Threading;
using EV3.WinDesktop.ComLib;
using System.Windows.Threading;
using System.Runtime.Remoting;
using InterprocessUtils;

namespace EV3ComLibProcess {
	class ProcessManager {
		private static bool isStandaloneTestMode = false;
		private const string tag = "EV3ComLibProcessMain";
		private const int ctx = (int)EV3.LoggerContext.App;
		public static System.Windows.Window RootWindow { get; private set; }
		/// <summary>
		/// The event is named system-wide, so another process can open it and set it. Manual reset
		/// keeps it signalled once set.
		/// </summary>
		private static readonly EventWaitHandle terminator = new EventWaitHandle(false, EventResetMode.ManualReset, "StopProcess");
		private static ClientInterprocessHandle interprocessHandle;

		#region Static methods
		private static void InitializeLogger() {
			// NOTE: this is here purely for future extension so we would only need
			// to change method body and not process FileNameXX classe for additional
			// logging options
		}

		private static void InitializeProcess() {
			var configFile = new ProcessHelpers.VerySimpleConfigFileReader(ProcessHelpers.FileNameConfig.Get());
			// Only presence is checked: any non-null value turns the option on, and logToFile and
			// standaloneTestMode work the same way.
			if (configFile.showWindow != null) {
				ProcessHelpers.ConsoleWindowHelper.CreateAndShowConsole();
			}

			// With a console shown, the current writer stays and the file writer is added beside
			// it. With file logging alone, the file writer replaces it.
			if (configFile.showWindow != null && configFile.logToFile != null) {
				var curLogWriter = EV3.Logger.DefaultLogger.LogWriter;
				var fileLogWriter = new EV3.LogWriterDecoratorThreadID(new EV3.LogWriterSimpleFile(ProcessHelpers.FileNameLogger.Get()));
				var newLogWriter = new EV3.LogWriterComposite();
				newLogWriter.AddLogWriter(curLogWriter);
				newLogWriter.AddLogWriter(fileLogWriter);
				EV3.Logger.DefaultLogger.LogWriter = newLogWriter;
			} else if (configFile.logToFile != null) {
				var newLogWriter = new EV3.LogWriterDecoratorThreadID(new EV3.LogWriterSimpleFile(ProcessHelpers.FileNameLogger.Get()));
				EV3.Logger.DefaultLogger.LogWriter = newLogWriter;
			}

			var logger = EV3.Logger.DefaultLogger;
			// The level falls back to error when the config gives none.
			logger.LogLevel = configFile.logLevel != null ? EV3.LogWriterBase.StringToLevel(configFile.logLevel) : EV3.LoggerLevel.LoggerLevelError;
			logger.LogContext = configFile.logContext;

			if (configFile.standaloneTestMode != null) {
				isStandaloneTestMode = true;
			}
		}

		private static void InitializeRemoting() {
			interprocessHandle = new ClientInterprocessHandle("EV3CommLib", true);
			// In singleton mode every remote call is served by one shared EV3CommLib instance.
			RemotingConfiguration.RegisterWellKnownServiceType(typeof(EV3CommLib), "RemotableEV3CommLib", WellKnownObjectMode.Singleton);
			// This is called after the type is registered, so the client is told only once the
			// service exists.
			interprocessHandle.NotifyAllAdvertisingIsDone();
		}

		private static void WaitForTheEnd(string msg) {
			EV3.Logger.D(ctx, tag, msg);
			// Blocks the calling thread with no timeout until the event is set.
			terminator.WaitOne();
		}

		private static void InitializeProcessHooks() {
			ProcessHelpers.MemoryTracker.Register();
			AppDomain.CurrentDomain.UnhandledException += UnhandledExceptionHandler;
		}

		private static void DoStandaloneInteractiveTest() {
			var standaloneTest = new ProcessHelpers.InteractiveStandaloneTest();
			standaloneTest.Run();
		}
		#endregion

		#region Getters/Setters
		public static ProcessManager Instance { get; private set; }
		#endregion

		#region Init
		public static void Init(System.Windows.Window window)
		{
			// Repeated calls are ignored, so the window from the first call stays as RootWindow.
			if (Instance != null)
			{
				return;
			}
			Instance = new ProcessManager();
			Instance.LocalInit(window);
		}
		#endregion

		#region Lifecycle
		private ProcessManager() {}

		private void LocalInit(Window window) {
			RootWindow = window;

			try
			{
				InitializeProcessHooks();
				InitializeLogger();
				InitializeProcess();

				if (isStandaloneTestMode)
				{
					EV3.Logger.I(ctx, tag, "Starting in interactive test mode");
					// Invoke is synchronous, so LocalInit returns only after the test finishes.
					Application.Current.Dispatcher.Invoke(delegate
					{
						// NOTE: this is kinda hacky - but we are not spawning the main window here
						// which in turn causes app to hang ...
						DoStandaloneInteractiveTest();
					});
					Console.WriteLine("Test");
				}
				else
				{
					EV3.Logger.I(ctx, tag, "Starting in RMI mode");
					InitializeRemoting();
					// The host ends the service by setting "StopProcess"; wait off the UI thread,
					// whose dispatcher still runs the USB discoverer.
					var app = Application.Current;
					// As a background thread, it does not keep the process alive by itself.
					new Thread(delegate () {
						WaitForTheEnd("Waiting for StopProcess");
						// Shutdown must run on the dispatcher's thread, so it is posted there
						// rather than called from this thread.
						app.Dispatcher.BeginInvoke(new Action(() => app.Shutdown(0)));
					}) { IsBackground = true }.Start();
				}
			}
			catch (Exception e)
			{
				EV3.Logger.E(ctx, tag, "Exception caught during startup: " + e);
				// Without the service the host has nothing to talk to; end as for any unhandled
				// exception.
				System.Environment.Exit(1);
			}
		}

		private static void UnhandledExceptionHandler(object sender, UnhandledExceptionEventArgs ueea)
		{
			try
			{
				// The cast is inside the try because ExceptionObject need not be an Exception. If
				// it or the logging throws, the empty catch still lets finally exit.
				var e = (Exception)ueea.ExceptionObject;
				EV3.Logger.F(ctx, tag, "[UnhandledExceptionHandler] Will terminate process because of:\n " + e.ToString());
			}
			catch
			{
			}
			finally
			{
				System.Environment.Exit(1);
			}
		}
		#endregion
	}
}
