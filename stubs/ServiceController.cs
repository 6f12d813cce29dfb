// Stand-in for the Windows service control manager, as seen through
// System.ServiceProcess.ServiceController, whose members all throw NotImplementedException
// under Mono on Linux. It is compiled into PrintManagerController.exe only off Windows.
// Each installed service is a file in the folder that SERVICES_DIR names, named by its service
// name and holding the name of its ServiceControllerStatus. Each change of status and each
// command handed on is written as a line through Trace.
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;

namespace System.ServiceProcess
{
	public class ServiceController : IDisposable
	{
		public ServiceController(string name)
		{
			ServiceName = name;
		}

		public string ServiceName { get; private set; }

		public ServiceControllerStatus Status
		{
			get { return (ServiceControllerStatus)Enum.Parse(typeof(ServiceControllerStatus), File.ReadAllText(statusFile()).Trim()); }
		}

		public static ServiceController[] GetServices()
		{
			return Directory.GetFiles(Environment.GetEnvironmentVariable("SERVICES_DIR"))
							.Select(file => new ServiceController(Path.GetFileName(file)))
							.ToArray();
		}

		public void Start()
		{
			setStatus(ServiceControllerStatus.Running);
		}

		public void Stop()
		{
			setStatus(ServiceControllerStatus.Stopped);
		}

		public void Pause()
		{
			setStatus(ServiceControllerStatus.Paused);
		}

		public void Continue()
		{
			setStatus(ServiceControllerStatus.Running);
		}

		public void WaitForStatus(ServiceControllerStatus desiredStatus)
		{
			WaitForStatus(desiredStatus, TimeSpan.MaxValue);
		}

		public void WaitForStatus(ServiceControllerStatus desiredStatus, TimeSpan timeout)
		{
			Stopwatch waited = Stopwatch.StartNew();
			while (Status != desiredStatus)
			{
				if (waited.Elapsed > timeout)
				{
					throw new System.ServiceProcess.TimeoutException(string.Format("{0} did not reach {1}.", ServiceName, desiredStatus));
				}
				Thread.Sleep(100);
			}
		}

		public void ExecuteCommand(int command)
		{
			// The manager hands a command only to a running service.
			if (Status != ServiceControllerStatus.Running)
			{
				throw new InvalidOperationException(string.Format("{0} is not running.", ServiceName));
			}
			Trace.WriteLine(string.Format("ServiceController: {0} got command {1}", ServiceName, command));
		}

		public void Dispose()
		{
		}

		private string statusFile()
		{
			return Path.Combine(Environment.GetEnvironmentVariable("SERVICES_DIR"), ServiceName);
		}

		private void setStatus(ServiceControllerStatus status)
		{
			File.WriteAllText(statusFile(), status + Environment.NewLine);
			Trace.WriteLine(string.Format("ServiceController: {0} {1}", ServiceName, status));
		}
	}
}
