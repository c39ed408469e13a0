namespace ELLERA.Common.Models
{
	/// <summary>
	/// The device a mobile client signs in from, and the version of the app on it.
	/// </summary>
	public class MobileDeviceData
	{
		public string DeviceId { get; set; }
		public string AppVersion { get; set; }
	}
}
