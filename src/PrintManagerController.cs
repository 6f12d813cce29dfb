/*
 * Keeps two worker processes in check and relays start, stop, pause and continue requests to three
 * Windows services. Start arms a repeating 12-hour timer for the status monitor check and runs the
 * scheduler check at once. That check re-arms a one-shot timer for five minutes after the next
 * midnight, so it repeats daily. Each check compares a process's working set with a figure from a
 * startup file, or with a fixed cap, and restarts the service through controlService when a limit
 * is reached. The timers and event log are static, shared by the callbacks, OnStop and logEvent.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.ServiceProcess;
using System.Threading;

namespace PrintManagerController
{
	public class PrintManagerController : ServiceBase
	{
		private IContainer components = null;
		/// <summary>
		/// Requests controlService understands; each becomes one ServiceController call followed by
		/// a wait for the matching target status.
		/// </summary>
		private enum ServiceControllerAction
		{
			Start,
			Stop,
			Pause,
			Continue
		}
		/// <summary>
		/// Assigned from the instance's EventLog in the constructor, written by the static logEvent
		/// and closed in OnStop.
		/// </summary>
		private static EventLog log;
		private static Timer statusMonitorTimer;
		private static TimerCallback smcb;
		/// <summary>
		/// One-shot timer for printSchedulerMonitor, created on the first check and re-aimed with
		/// Change after every later check.
		/// </summary>
		private static Timer printSchedulerTimer;
		private static TimerCallback pscb;

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			this.ServiceName = "Print Manager Service Controller";
		}

		/// <summary>
		/// Constructor
		/// </summary>
		public PrintManagerController()
		{
			InitializeComponent();

			// With AutoLog off the base class writes no entries of its own; start and stop
			// outcomes go through logEvent instead.
			AutoLog = false;
			CanShutdown = true;
			CanStop = true;
			CanPauseAndContinue = false;

			log = this.EventLog;
		}

		/// <summary>
		/// OnStart
		/// </summary>
		/// <param name="args"></param>
		protected override void OnStart(string[] args)
		{
			Start(args);	// because we want to be able to call this directly as well
		}

		public void Start(string[] args)
		{
			try
			{
				smcb = new TimerCallback(printStatusMonitor);
				// The first status check happens only after 12 hours, not at start; both due time
				// and period are 12 hours.
				statusMonitorTimer = new Timer(smcb, null, new TimeSpan(12, 0, 0), new TimeSpan(12, 0, 0));

				// Runs the scheduler check now; this call also creates printSchedulerTimer,
				// because the field is still null at this point.
				printSchedulerMonitor(null);
				ExitCode = 0;
			}
			catch (Exception ex)
			{
				// Any exception from creating the timers or the first scheduler check leaves a
				// nonzero ExitCode, which the finally block uses to dispose existing timers and
				// log the failure.
				ExitCode = 774;
			}
			finally
			{
				if (ExitCode != 0)
				{
					if (statusMonitorTimer != null)
					{
						statusMonitorTimer.Dispose();
					}
					if (printSchedulerTimer != null)
					{
						printSchedulerTimer.Dispose();
					}

					logEvent(string.Format("Error starting service: {0}.", ExitCode), EventLogEntryType.Error);
				}
				else
				{
					logEvent("Service started successfully.", EventLogEntryType.Information);
				}
			}
		}

		/// <summary>
		/// OnStop 
		/// </summary>
		protected override void OnStop()
		{
			if (statusMonitorTimer != null)
			{
				statusMonitorTimer.Dispose();
			}
			if (printSchedulerTimer != null)
			{
				printSchedulerTimer.Dispose();
			}

			// The stop entry is written before the log is closed, since logEvent writes through
			// the same static log.
			logEvent("Service stopped successfully.", EventLogEntryType.Information);
			if (log != null)
			{
				log.Close();
				log.Dispose();
			}

			ExitCode = 0;
		}

		/// <summary>
		/// OnCustomCommand
		/// </summary>
		/// <param name="command"></param>
		protected override void OnCustomCommand(int command)
		{
			base.OnCustomCommand(command);

			try
			{
				// Asks for 70 seconds, enough for the longest wait below (60 seconds for a stop);
				// any exception is ignored so the command is still carried out.
				RequestAdditionalTime(70000);
			}
			catch
			{ }

			// The code chooses the target service and action; any other code is ignored, and
			// controlService's result is not reported back.
			switch (command)
			{
				case 200:
					controlService("Print Manager", ServiceControllerAction.Start, 30000);
					break;
				case 201:
					controlService("Print Manager", ServiceControllerAction.Stop, 60000);
					break;
				case 205:
					controlService("Print Scheduler", ServiceControllerAction.Start, 30000);
					break;
				case 206:
					controlService("Print Scheduler", ServiceControllerAction.Stop, 60000);
					break;
				case 207:
					controlService("Print Scheduler", ServiceControllerAction.Pause, 10000);
					break;
				case 208:
					controlService("Print Scheduler", ServiceControllerAction.Continue, 10000);
					break;
				case 210:
					controlService("Print Status Monitor", ServiceControllerAction.Start, 30000);
					break;
				case 211:
					controlService("Print Status Monitor", ServiceControllerAction.Stop, 60000);
					break;
				case 212:
					controlService("Print Status Monitor", ServiceControllerAction.Pause, 10000);
					break;
				case 213:
					controlService("Print Status Monitor", ServiceControllerAction.Continue, 10000);
					break;
			}
		}

		/// <summary>
		/// controlService
		/// </summary>
		/// <param name="serviceName"></param>
		/// <param name="action"></param>
		/// <param name="timeout"></param>
		/// <returns></returns>
		private bool controlService(string serviceName, ServiceControllerAction action, int timeout)
		{
			// Starts true, so a service already in a state the action would not change counts as
			// success; e.g. Start on a Running service returns true without calling Start.
			bool success = true;

			try
			{
				// A service not installed on this machine, or any exception, yields false.
				if (findService(serviceName))
				{
					using (ServiceController controller = new ServiceController(serviceName))
					{
						// Status is read once; a pending state such as StartPending matches
						// neither the start nor the stop condition, so nothing is done and true is
						// returned.
						ServiceControllerStatus status = controller.Status;

						switch (action)
						{
							case ServiceControllerAction.Start:
								if (status == ServiceControllerStatus.Stopped)
								{
									controller.Start();
									success = wait(controller, timeout, ServiceControllerStatus.Running);
								}
								break;
							case ServiceControllerAction.Stop:
								if (status == ServiceControllerStatus.Running || status == ServiceControllerStatus.Paused)
								{
									controller.Stop();
									success = wait(controller, timeout, ServiceControllerStatus.Stopped);
								}
								break;
							case ServiceControllerAction.Pause:
								// Pause and Continue are attempted from any state other than
								// Stopped, pending states included; a failure there is caught and
								// returns false.
								if (status != ServiceControllerStatus.Stopped)
								{
									controller.Pause();
									success = wait(controller, timeout, ServiceControllerStatus.Paused);
								}
								break;
							case ServiceControllerAction.Continue:
								if (status != ServiceControllerStatus.Stopped)
								{
									controller.Continue();
									success = wait(controller, timeout, ServiceControllerStatus.Running);
								}
								break;
						}
					}
				}
				else
				{
					success = false;
				}
			}
			catch (Exception ex)
			{
				success = false;
			}

			return success;
		}

		/// <summary>
		/// sendCustomCommand
		/// </summary>
		/// <param name="srvcName"></param>
		/// <param name="command"></param>
		/// <returns></returns>
		private bool sendCustomCommand(string srvcName, int command)
		{
			bool isSent = false;

			try
			{
				if (findService(srvcName))
				{
					using (ServiceController controller = new ServiceController(srvcName))
					{
						// True means the command was delivered without an exception; it does not
						// wait for the target service to act on it.
						controller.ExecuteCommand(command);
						isSent = true;
					}
				}
				else
				{
					isSent = false;
				}
			}
			catch (Exception ex)
			{
				isSent = false;
			}

			return isSent;
		}

		/// <summary>
		/// findService
		/// </summary>
		/// <param name="srvcName"></param>
		/// <returns></returns>
		private bool findService(string srvcName)
		{
			bool found = false;

			try
			{
				// The comparison is exact and case-sensitive against the service key name, not the
				// display name; if enumeration throws, false is returned.
				ServiceController[] services = System.ServiceProcess.ServiceController.GetServices();
				foreach (ServiceController srvc in services)
				{
					if (srvc.ServiceName == srvcName)
					{
						found = true;
						break;
					}
				}
			}
			catch (Exception ex)
			{
			}

			return found;
		}

		/// <summary>
		/// 2 overloaded versions of wait
		/// </summary>
		/// <param name="srvcName"></param>
		/// <param name="timeout"></param>
		/// <param name="status"></param>
		/// <returns></returns>
		private bool wait(string srvcName, int timeout, ServiceControllerStatus status)
		{
			// Timeout is in milliseconds and -1 waits with no limit; a timeout or any other
			// failure during the wait returns false.
			bool success = true;
			try
			{
				using (ServiceController controller = new ServiceController(srvcName))
				{
					if (timeout == -1)
					{
						controller.WaitForStatus(status);
					}
					else
					{
						controller.WaitForStatus(status, new TimeSpan(0, 0, 0, 0, timeout));
					}
				}
			}
			catch (Exception ex)
			{
				success = false;
			}

			return success;
		}
		/// <summary>
		/// Same as the overload above but reuses the caller's controller, which stays owned and
		/// disposed by controlService.
		/// </summary>
		private bool wait(ServiceController controller, int timeout, ServiceControllerStatus status)
		{
			bool success = true;
			try
			{
				if (timeout == -1)
				{
					controller.WaitForStatus(status);
				}
				else
				{
					controller.WaitForStatus(status, new TimeSpan(0, 0, 0, 0, timeout));
				}
			}
			catch (Exception ex)
			{
				success = false;
			}

			return success;
		}

		/// <summary>
		/// printStatusMonitor
		/// </summary>
		/// <param name="obj"></param>
		private void printStatusMonitor(object obj)
		{
			// Limits are bytes of working set: a drift of 40,000,000 from the startup figure, or
			// 50,000,000 absolute when no startup figure is available.
			checkService("PrintStatusMonitor",
						 40000000,
						 50000000);
		}

		/// <summary>
		/// printSchedulerMonitor
		/// </summary>
		/// <param name="obj"></param>
		private void printSchedulerMonitor(object obj)
		{
			// Scheduler limits are 20,000,000 bytes of drift or 50,000,000 absolute; afterwards
			// the timer is re-armed for the next day.
			checkService("PrintScheduler",
						 20000000,
						 50000000);
			try
			{
				setPSTimerInterval();
			}
			catch (ObjectDisposedException)
			{
				// OnStop disposed the timer while this check ran, so it is not re-armed.
			}
		}

		/// <summary>
		/// setPSTimerInterval - sets next day's scheduler at 5 minutes after midnight
		/// </summary>
		private void setPSTimerInterval()
		{
			TimeSpan interval;
			DateTime today = DateTime.Today;

			// Time left until tomorrow's midnight plus five minutes; e.g. at 22:30:00 this is
			// 1:30:00 plus 0:05:00, so 1:35:00.
			interval = today.AddDays(1).Subtract(DateTime.Now).Add(new TimeSpan(0, 5, 0)); // 5 after midnight

			if (printSchedulerTimer == null)
			{
				pscb = new TimerCallback(printSchedulerMonitor);
				// Rebuilding the TimeSpan from Days, Hours, Minutes and Seconds drops the
				// milliseconds; a period of -1 ms makes the timer fire once, so each run must
				// re-arm it here.
				printSchedulerTimer = new Timer(pscb, null, 
												new TimeSpan(interval.Days, interval.Hours, interval.Minutes, interval.Seconds),
												TimeSpan.FromMilliseconds(-1));
			}
			else
			{
				printSchedulerTimer.Change(	new TimeSpan(interval.Days, interval.Hours, interval.Minutes, interval.Seconds),
											TimeSpan.FromMilliseconds(-1));
			}
		}

		/// <summary>
		/// checkService
		/// </summary>
		/// <param name="srvcName"></param>
		/// <param name="maxChange"></param>
		/// <param name="maxMem"></param>
		private void checkService(string srvcName, int maxChange, int maxMem)
		{
			try
			{
				Process[] processes = Process.GetProcessesByName(srvcName);
				if (processes != null)
				{
					// The startup figure is read once per check and applied to every process with
					// this name, so each matching process can trigger its own restart.
					long initMem = getInitialMemUsage(srvcName);
					bool processRunning = false;

					foreach (Process process in processes)
					{
						processRunning = true;

						long currMem = process.WorkingSet64;

						System.Diagnostics.Trace.WriteLine(
							string.Format("PrintManagerController:checkService - service:{0}, initial memory:{1}, current memory:{2}",
										  srvcName, initMem, currMem));

						if (initMem > 0)
						{
							// Change in either direction counts: with initMem 30,000,000 and
							// currMem 75,000,000 the difference is 45,000,000, which reaches a
							// 40,000,000 limit and restarts the service.
							if (Math.Abs(currMem - initMem) >= maxChange)
							{
								restartService(srvcName);
							}
						}
						else
						{
							// Used when the startup file is missing, empty or holds zero or less,
							// since the figure is then not above 0.
							if (currMem >= maxMem)
							{
								restartService(srvcName);
							}
						}
					}
				}
			}
			catch (Exception ex)
			{
			}
		}

		/// <summary>
		/// getInitialMemUsage
		/// </summary>
		/// <param name="srvcName"></param>
		/// <returns></returns>
		private long getInitialMemUsage(string srvcName)
		{
			string dataPath = string.Format(@"{0}\Fabrikam Devices\Enterprise\ZXP",
											Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData));

			long memUsage = 0;
			string fileName = string.Empty;
			// IsMatch is a case-insensitive substring test, so any name containing PrintScheduler
			// selects its file; names matching neither leave fileName empty and 0 is returned.
			if (Regex.IsMatch(srvcName, "PrintScheduler", RegexOptions.IgnoreCase))
			{
				fileName = string.Format(@"{0}\PrintScheduler\Startup.txt", dataPath);
			}
			else if (Regex.IsMatch(srvcName, "PrintStatusMonitor", RegexOptions.IgnoreCase))
			{
				fileName = string.Format(@"{0}\PrintStatusMonitor\Startup.txt", dataPath);
			}

			if (!string.IsNullOrEmpty(fileName))
			{
				if (File.Exists(fileName))
				{
					using (StreamReader sr = File.OpenText(fileName))
					{
						// Only the first line is parsed, as a 32-bit integer; an empty file gives
						// null and so 0, while text that is not a number throws, which
						// checkService catches, skipping the check.
						memUsage = Convert.ToInt32(sr.ReadLine());
					}
				}
			}

			return memUsage;
		}

		/// <summary>
		/// restartService
		/// </summary>
		/// <param name="srvcName"></param>
		private void restartService(string srvcName)
		{
			System.Diagnostics.Trace.WriteLine(string.Format("PrintManagerController:restartService - {0}", srvcName));

			// Cases use process names, each mapped to the installed service name; names not listed
			// do nothing.
			switch (srvcName)
			{
				case "PrintScheduler":
					{
						// The scheduler is sent custom command 252 first, and is stopped and
						// restarted only if that command was delivered.
						if (sendCustomCommand("Print Scheduler", 252))
						{
							if (controlService("Print Scheduler", ServiceControllerAction.Stop, 60000))
							{
								System.Threading.Thread.Sleep(1000);
								controlService("Print Scheduler", ServiceControllerAction.Start, 30000);
							}
						}
						break;
					}
				case "PrintStatusMonitor":
					{
						if (controlService("Print Status Monitor", ServiceControllerAction.Stop, 60000))
						{
							System.Threading.Thread.Sleep(1000);
							controlService("Print Status Monitor", ServiceControllerAction.Start, 30000);
						}
						break;
					}
			}
		}

		/// <summary>
		/// logEvent
		/// </summary>
		/// <param name="errMsg"></param>
		/// <param name="type"></param>
		private static void logEvent(string errMsg, EventLogEntryType type)
		{
			try
			{
				// Creates the event source in the Application log on first use; this and any write
				// failure, including a null log, are swallowed so logging never stops the caller.
				if (!EventLog.SourceExists("Print Manager Service Controller"))
				{
					EventLog.CreateEventSource("Print Manager Service Controller", "Application");
				}

				log.WriteEntry(errMsg, type);
			}
			catch (Exception ex)
			{
			}
		}
	}
}
