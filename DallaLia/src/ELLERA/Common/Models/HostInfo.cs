/*
 * Reports a host's service and core versions and its SystemEnum core, held as public fields rather
 * than properties.
 */
using System;

namespace ELLERA.Common.Models
{
	public class HostInfo
	{
		public Version	ServiceVersion;
		public Version	CoreVersion;

		public SystemEnum	CoreApplication;
	}
}
