using System;
using System.Linq;
using System.ServiceProcess;
using System.Security.Principal;

namespace DorriTor
{
	public class Service
	{
		//------------------------------------------------------------------------
		public bool IsRunning()
		{
			// The first installed service whose name contains "SelterenServer" is used, so a
			// second matching service would be ignored. A missing service counts as not running.
			ServiceController l_serviceController = ServiceController.GetServices().FirstOrDefault(i => i.ServiceName.Contains("SelterenServer"));
			// StartPending counts as running so callers don't try to start a service that is
			// already coming up.
			if(l_serviceController == null || (l_serviceController.Status != ServiceControllerStatus.Running && l_serviceController.Status != ServiceControllerStatus.StartPending))
			{
				return false;
			}
			return true;
		}
		//------------------------------------------------------------------------
		public bool IsInstalled()
		{
			ServiceController l_serviceController = ServiceController.GetServices().FirstOrDefault(i => i.ServiceName.Contains("SelterenServer"));
			if(l_serviceController == null)
			{
				return false;
			}
			return true;
		}
		//------------------------------------------------------------------------
		public bool Start()
		{
			// Returns true when no matching service exists or it is already running or starting;
			// false only when starting throws or the service isn't running within 30 seconds.
			ServiceController l_serviceController = ServiceController.GetServices().FirstOrDefault(i => i.ServiceName.Contains("SelterenServer"));
			if(l_serviceController != null)
			{
				if(l_serviceController.Status != ServiceControllerStatus.Running && l_serviceController.Status != ServiceControllerStatus.StartPending)
				{
					try
					{
						l_serviceController.Start();
						// Blocks the calling thread until the service reports Running. A service
						// that stops again instead runs out the wait and returns false.
						l_serviceController.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30));
					}
					catch(Exception)
					{
						return false;
					}
				}
			}
			return true;
		}
		//------------------------------------------------------------------------
		public bool Stop()
		{
			// Returns true when no matching service exists or it is not running; false only when
			// stopping throws.
			ServiceController l_serviceController = ServiceController.GetServices().FirstOrDefault(i => i.ServiceName.Contains("SelterenServer"));
			if(l_serviceController != null)
			{
				// A service still in StartPending is also stopped, so a just-started service can
				// be stopped at once.
				if(l_serviceController.Status == ServiceControllerStatus.Running || l_serviceController.Status == ServiceControllerStatus.StartPending)
				{
					try
					{
						l_serviceController.Stop();
						// Blocks with no timeout until the service reports Stopped.
						l_serviceController.WaitForStatus(ServiceControllerStatus.Stopped);
					}
					catch(Exception)
					{
						return false;
					}
				}
			}
			return true;
		}
		//------------------------------------------------------------------------
		public bool IsElevated()
		{
			// True only when the process token holds the Administrator role; under UAC a
			// non-elevated admin returns false.
			System.Security.Principal.WindowsIdentity l_identity = System.Security.Principal.WindowsIdentity.GetCurrent();
			System.Security.Principal.WindowsPrincipal l_principal = new System.Security.Principal.WindowsPrincipal(l_identity);
			return l_principal.IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator);
		}
		//------------------------------------------------------------------------
	}
}
