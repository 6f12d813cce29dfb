/*
 * Run interactively, it builds the controller and calls Start directly, bypassing the service
 * control manager; otherwise ServiceBase.Run hosts it as a service.
 */
using System;
using System.ServiceProcess;

namespace PrintManagerController
{
	static class Program
	{
		static void Main()
		{
			if (Environment.UserInteractive)
			{
				PrintManagerController srvc = new PrintManagerController();
				srvc.Start(null);
			}
			else
			{
				ServiceBase[] ServicesToRun;

				ServicesToRun = new ServiceBase[]
				{
					new PrintManagerController()
				};
				ServiceBase.Run(ServicesToRun);
			}
		}
    }
}
