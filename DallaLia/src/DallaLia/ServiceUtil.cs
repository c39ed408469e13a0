using System;
using System.ServiceProcess;

namespace DallaLia.Shared
{
	internal static class ServiceUtil
	{
		/// <summary>
		/// Stops the installed service (if running) and starts it again. Returns "" on success, else
		/// the error text.
		/// </summary>
		internal static string RestartService()
		{
			try
			{
				using (var sc = new ServiceController(Constants.SERVICE_NAME))
				{
					if (sc.Status != ServiceControllerStatus.Stopped)
					{
						sc.Stop();
						sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(60));
					}
					sc.Start();
					sc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(60));
				}
				return "";
			}
			catch (Exception e)
			{
				return "Unable to restart service '" + Constants.SERVICE_NAME + "': " + e.Message;
			}
		}
	}
}
