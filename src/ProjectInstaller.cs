/*
 * Installs the controller as an automatically started service under LocalSystem, so no user name
 * or password is set; its service name matches the one the controller sets and logs under.
 */
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;

namespace PrintManagerController
{
	[RunInstaller(true)]
	public class ProjectInstaller : Installer
	{
		private IContainer components;

		private ServiceProcessInstaller serviceProcessInstaller1;

		private ServiceInstaller serviceInstaller1;

		protected override void Dispose(bool disposing)
		{
			if (disposing && components != null)
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		private void InitializeComponent()
		{
			serviceProcessInstaller1 = new ServiceProcessInstaller();
			serviceInstaller1 = new ServiceInstaller();
			serviceProcessInstaller1.Account = ServiceAccount.LocalSystem;
			serviceProcessInstaller1.Password = null;
			serviceProcessInstaller1.Username = null;
			serviceInstaller1.Description = "Controls Print Manager Services.";
			serviceInstaller1.DisplayName = "Print Manager Service Controller";
			serviceInstaller1.ServiceName = "Print Manager Service Controller";
			serviceInstaller1.StartType = ServiceStartMode.Automatic;
			base.Installers.AddRange(new Installer[] { serviceProcessInstaller1, serviceInstaller1 });
		}

		public ProjectInstaller()
		{
			InitializeComponent();
		}
	}
}
