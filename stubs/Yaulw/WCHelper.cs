// Stands in for Yaulw's WCHelper (namespace Yaulw.Net): downloads through System.Net.WebClient.
using System.Net;

namespace Yaulw.Net
{
	public static class WCHelper
	{
		/// <summary>The text at the address, or null when it cannot be fetched.</summary>
		public static string ScreenScrapeFromURL(string url)
		{
			try
			{
				using (WebClient client = new WebClient())
					return client.DownloadString(url);
			}
			catch (WebException)
			{
				return null;
			}
		}

		/// <summary>False when the download fails, or when the file exists and overwrite is false.</summary>
		public static bool DownloadFileFromURL(string url, string fileNPath, bool overwrite)
		{
			if (!overwrite && System.IO.File.Exists(fileNPath))
				return false;
			try
			{
				using (WebClient client = new WebClient())
					client.DownloadFile(url, fileNPath);
				return true;
			}
			catch (WebException)
			{
				return false;
			}
		}
	}
}
