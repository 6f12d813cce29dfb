using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.ServiceProcess;
using Xunit;

namespace PrintManagerController.Tests
{
	// The service under mono-service or the stand-in host, as the README runs it. One class, so
	// that the tests, which share process names and Startup.txt, never run in parallel.
	public class ServiceTests : IDisposable
	{
		/// <summary>
		/// A fixed path, unlike temp, so Dispose deletes it after every test.
		/// </summary>
		private const string dataPath = "/usr/share/Fabrikam Devices";
		/// <summary>
		/// The trailing slash lets the format strings join bin straight onto an exe name.
		/// </summary>
		private static readonly string bin = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/') + "/";
		private readonly string temp = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
		private readonly List<Process> processes = new List<Process>();
		private static readonly string[] schedulerRestarted = { "Print Scheduler got command 252", "Print Scheduler Stopped", "Print Scheduler Running" };

		public void Dispose()
		{
			// Each perl copy sleeps for 300 seconds unless it is killed here.
			processes.ForEach(process => process.Kill());
			Directory.Delete(temp, true);
			if (Directory.Exists(dataPath))
			{
				Directory.Delete(dataPath, true);
			}
		}

		[Fact]
		public void StartAndStopWriteTheEventLog()
		{
			// --no-daemon keeps mono-service in the foreground, so this Process ends with the
			// service, and the -l lock file holds the pid that kill is sent to.
			ProcessStartInfo info = new ProcessStartInfo("mono-service", string.Format("--no-daemon -l:{0}/lock {1}PrintManagerController.exe", temp, bin)) { UseShellExecute = false };
			// Event log entries become files under temp/log, which events() reads.
			info.EnvironmentVariables["MONO_EVENTLOG_TYPE"] = "local:" + temp + "/log";
			using (Process service = Process.Start(info))
			{
				Stopwatch waited = Stopwatch.StartNew();
				// Waits up to 30 seconds for the start entry before stopping the service.
				while (events().Length == 0 && waited.Elapsed.TotalSeconds < 30)
				{
					System.Threading.Thread.Sleep(200);
				}
				Process.Start("kill", File.ReadAllText(temp + "/lock").Trim()).WaitForExit();
				Assert.True(service.WaitForExit(30000));
			}
			string[] entries = events();
			Assert.Equal(2, entries.Length);
			Assert.All(entries, entry => Assert.Contains("Source: Print Manager Service Controller", entry));
			Assert.EndsWith("Service started successfully.", entries[0]);
			Assert.EndsWith("Service stopped successfully.", entries[1]);

			// A daily scheduler check still running at the stop ends without re-arming the disposed timer.
			PrintManagerController controller = new PrintManagerController();
			controller.Start(null);
			// Invoke wraps any exception in a TargetInvocationException, so the test passes only
			// if both calls return without throwing.
			typeof(PrintManagerController).GetMethod("OnStop", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(controller, null);
			typeof(PrintManagerController).GetMethod("printSchedulerMonitor", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(controller, new object[] { null });
		}

		[Fact]
		public void InstallerNamesTheServiceThatTheControllerRuns()
		{
			ServiceInstaller installer = new ProjectInstaller().Installers.OfType<ServiceInstaller>().Single();
			Assert.Equal(new PrintManagerController().ServiceName, installer.ServiceName);
		}

		[Fact]
		public void CustomCommandsControlTheInstalledServices()
		{
			install("Print Scheduler", "Stopped");
			install("Print Status Monitor", "StartPending");
			// 999 is no command, Print Manager is not installed and a pending service is left alone.
			string[] trace = host("205", "207", "208", "206", "999", "200", "211", "205", "stop");
			// Only status changes and handed-on commands are traced, so input lines that change
			// nothing add no line.
			Assert.Equal(new[] { "Print Scheduler Running", "Print Scheduler Paused", "Print Scheduler Running", "Print Scheduler Stopped", "Print Scheduler Running" }, trace);
			Assert.Equal("StartPending", File.ReadAllText(temp + "/services/Print Status Monitor").Trim());
		}

		[Fact]
		public void SchedulerWatchdogRestartsTheSchedulerAwayFromItsBaseline()
		{
			// An empty string keeps the working set far below the 100,000,000-byte baseline.
			run("PrintScheduler", 0);
			baseline("PrintScheduler", "100000000");
			install("Print Scheduler", "Running");
			// With no input besides stop, any trace comes from the service's own work between
			// OnStart and OnStop.
			Assert.Equal(schedulerRestarted, host("stop"));

			// Without the command delivered, nothing is stopped.
			install("Print Scheduler", "Paused");
			Assert.Empty(host("stop"));
		}

		[Fact]
		public void SchedulerWatchdogKeepsTheBaselineRules()
		{
			// Holds a 60,000,000-character string, so the working set is at least 60,000,000
			// bytes.
			Process scheduler = run("PrintScheduler", 60000000);
			install("Print Scheduler", "Running");

			// A baseline equal to the current working set leaves the scheduler alone.
			baseline("PrintScheduler", scheduler.WorkingSet64.ToString());
			Assert.Empty(host("stop"));

			baseline("PrintScheduler", "not a number");
			Assert.Empty(host("stop"));

			// No baseline: the working set is over 50,000,000 bytes.
			baseline("PrintScheduler", "");
			Assert.Equal(schedulerRestarted, host("stop"));
		}

		[Fact]
		public void StatusMonitorWatchdogRestartsTheMonitorAwayFromItsBaseline()
		{
			run("PrintStatusMonitor", 0);
			baseline("PrintStatusMonitor", "100000000");
			install("Print Status Monitor", "Running");
			// The monitor runs in this process, so SERVICES_DIR is set here and not only in a
			// child's environment.
			Environment.SetEnvironmentVariable("SERVICES_DIR", temp + "/services");
			StringWriter trace = new StringWriter();
			TraceListener listener = new TextWriterTraceListener(trace);
			Trace.Listeners.Add(listener);
			try
			{
				typeof(PrintManagerController).GetMethod("printStatusMonitor", BindingFlags.Instance | BindingFlags.NonPublic)
											  .Invoke(new PrintManagerController(), new object[] { null });
			}
			finally
			{
				// Removed in finally so that later traces are not captured by this writer.
				Trace.Listeners.Remove(listener);
			}
			Assert.Equal(new[] { "Print Status Monitor Stopped", "Print Status Monitor Running" }, serviceLines(trace.ToString()));
		}

		private string[] events()
		{
			string folder = temp + "/log/Application";
			// If the file names are numbers, sorting by length first puts 9 before 10, where a
			// plain string sort would not.
			return Directory.Exists(folder) ? Directory.GetFiles(folder).OrderBy(file => file.Length).ThenBy(file => file).Select(File.ReadAllText).ToArray() : new string[0];
		}

		private void install(string service, string status)
		{
			Directory.CreateDirectory(temp + "/services");
			File.WriteAllText(temp + "/services/" + service, status);
		}

		private void baseline(string process, string text)
		{
			string folder = Directory.CreateDirectory(string.Format("{0}/Enterprise/ZXP/{1}", dataPath, process)).FullName;
			File.WriteAllText(folder + "/Startup.txt", text);
		}

		// A copy of perl under the process name, holding a string of the given length.
		private Process run(string name, int bytes)
		{
			File.Copy("/usr/bin/perl", temp + "/" + name);
			// $| = 1 unbuffers perl's output, so reading the ready line waits until the string is
			// built.
			ProcessStartInfo info = new ProcessStartInfo(temp + "/" + name, string.Format("-e \"$x = 'a' x {0}; $| = 1; print qq(ready\\n); sleep 300\"", bytes)) { UseShellExecute = false, RedirectStandardOutput = true };
			Process process = Process.Start(info);
			processes.Add(process);
			process.StandardOutput.ReadLine();
			return process;
		}

		// Runs the service under the stand-in host with these input lines and returns the stand-in's
		// trace of changes and commands.
		private string[] host(params string[] input)
		{
			ProcessStartInfo info = new ProcessStartInfo("mono", string.Format("{0}ServiceHost.exe {0}PrintManagerController.exe", bin)) { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true };
			info.EnvironmentVariables["SERVICES_DIR"] = temp + "/services";
			info.EnvironmentVariables["MONO_EVENTLOG_TYPE"] = "local:" + temp + "/log";
			info.EnvironmentVariables["MONO_IOMAP"] = "all";
			// Sends Trace output to standard output, where the test reads it.
			info.EnvironmentVariables["MONO_TRACE_LISTENER"] = "Console.Out";
			using (Process process = Process.Start(info))
			{
				process.StandardInput.Write(string.Join("\n", input) + "\n");
				// Closing input ends the host's read loop even without a stop line.
				process.StandardInput.Close();
				// Reading to the end before WaitForExit keeps a full output pipe from blocking the
				// child.
				string output = process.StandardOutput.ReadToEnd();
				process.WaitForExit();
				return serviceLines(output);
			}
		}

		private static string[] serviceLines(string trace)
		{
			// 19 is the length of "ServiceController: ".
			return trace.Split('\n').Where(line => line.StartsWith("ServiceController: ")).Select(line => line.Substring(19).Trim()).ToArray();
		}
	}
}
