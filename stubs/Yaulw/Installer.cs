// Stands in for Yaulw's installer helpers (class Yaulw.Installer.Common): services, program folder,
// resource extraction, starting a setup program.
using System;
using System.Diagnostics;
using System.IO;
using System.ServiceProcess;

namespace Yaulw.Installer
{
	public static class Common
	{
		/// <summary>Starts the setup program; waits for it to end only when asked.</summary>
		public static void PSetupSpwan(string fileNPath, string arguments, bool waitForExit)
		{
			using (Process process = Process.Start(fileNPath, arguments))
			{
				if (waitForExit)
					process.WaitForExit();
			}
		}

		/// <summary>True when the service (name or display name) is stopped within the time; false also when it does not exist.</summary>
		public static bool StopService(string serviceName, int timeoutSeconds)
		{
			try
			{
				using (ServiceController service = new ServiceController(serviceName))
				{
					if (service.Status != ServiceControllerStatus.Stopped)
					{
						service.Stop();
						service.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(timeoutSeconds));
					}
					return true;
				}
			}
			catch (Exception e) when (e is InvalidOperationException || e is System.ServiceProcess.TimeoutException)
			{
				return false;
			}
		}

		/// <summary>True when the service manager accepted the start.</summary>
		public static bool StartService(string serviceName)
		{
			try
			{
				using (ServiceController service = new ServiceController(serviceName))
					service.Start();
				return true;
			}
			catch (InvalidOperationException)
			{
				return false;
			}
		}

		public static string GetProgramFilesPathOnSystemWithEndSlash()
		{
			return Tools.PathNaming.PathEndsWithSlash(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles));
		}

		/// <summary>Copies the stream into the file; false when the file cannot be written.</summary>
		public static bool ExtractResourceStreamToFile(Stream stream, string fileNPath, bool overwrite)
		{
			try
			{
				using (FileStream file = new FileStream(fileNPath, overwrite ? FileMode.Create : FileMode.CreateNew))
					stream.CopyTo(file);
				return true;
			}
			catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
			{
				return false;
			}
		}
	}
}
