// Stand-in for the Windows service control manager as the host of a service, which this
// machine lacks: mono-service starts and stops a service but hands it no custom commands.
// Usage: mono ServiceHost.exe <service exe> [start arguments]. It runs the exe's Main as
// mono-service does, calls the first service's OnStart with the start arguments, then reads
// standard input a line at a time: a number goes to OnCustomCommand, and "stop" or the end of
// input calls OnStop and ends.
using System;
using System.Linq;
using System.Reflection;
using System.ServiceProcess;

namespace ServiceHost
{
	static class ServiceHost
	{
		private static string[] startArgs;

		static void Main(string[] args)
		{
			startArgs = args.Skip(1).ToArray();

			// ServiceBase.Run hands its services to this Mono field's callback.
			FieldInfo runService = typeof(ServiceBase).GetField("RunService", BindingFlags.Static | BindingFlags.NonPublic);
			runService.SetValue(null, Delegate.CreateDelegate(runService.FieldType, typeof(ServiceHost).GetMethod("run", BindingFlags.Static | BindingFlags.NonPublic)));
			AppDomain.CurrentDomain.ExecuteAssembly(args[0]);
		}

		private static void run(ServiceBase[] services)
		{
			ServiceBase service = services[0];
			call(service, "OnStart", (object)startArgs);

			string line;
			while ((line = Console.ReadLine()) != null && line.Trim() != "stop")
			{
				int command;
				if (int.TryParse(line, out command))
				{
					call(service, "OnCustomCommand", command);
				}
			}

			call(service, "OnStop");
		}

		private static void call(ServiceBase service, string method, params object[] args)
		{
			typeof(ServiceBase).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(service, args);
		}
	}
}
