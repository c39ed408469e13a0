using System.Linq;
using System.Reflection;

namespace CefDistribution
{
	/// <summary>
	/// The browser runtime archives that GET.CEF streams to the plug-in, embedded as
	/// "CefDistribution.Cef.&lt;cefVersion&gt;" (a zip the plug-in unpacks into its browser folder).
	/// The runtime itself is outside code: the archive shipped here is a placeholder.
	/// </summary>
	public static class CefDistribution
	{
		const string ResourcePrefix = "CefDistribution.Cef.";

		/// <summary>
		/// Name of the newest archive, or null when none is embedded. One archive serves every
		/// product and host version.
		/// </summary>
		public static string GetCefResourceName(string productName, int hostMajorVersion)
		{
			return Assembly.GetAssembly(typeof(CefDistribution)).GetManifestResourceNames()
				.Where(n => n.StartsWith(ResourcePrefix))
				.OrderByDescending(n => int.Parse(n.Substring(ResourcePrefix.Length)))
				.FirstOrDefault();
		}
	}
}
