/*
 * Maps an API key to a SystemEnum by the key's last character. It also checks a service version
 * string against a required major version and, when the check fails, returns a message chosen by
 * the system the key maps to.
 */
using System;

namespace ELLERA.Common.Models
{
	public static class SystemEnumConverter
	{
		private const string REQUIRED_SERVICE_MAJOR_VERSION = "3";

		/// <summary>
		/// Trims the key and reads its final character regardless of case. 'M' and 'L' map to the
		/// first two members, so " abc7m " gives the first. Any other character throws, and the
		/// third member is never returned.
		/// </summary>
		public static SystemEnum ApiKeyToSystemEnum (string apiKey)
		{
			if (string.IsNullOrWhiteSpace (apiKey))
				throw new Exception ("SystemEnumConverter:ApiKeyToSystemEnum - missing apiKey");
			apiKey						= apiKey.Trim ();

			char		c				= char.ToUpper (apiKey[apiKey.Length - 1]);

			switch (c) {
				case 'M':		return SystemEnum.Medisoft;
				case 'L':		return SystemEnum.Lytec;
			}

			throw new Exception (string.Format ("SystemEnumConverter:CharToSystemEnum - Invalid system type '{0}'", c));
		}

		public static string ValidateSystemVersion (string apiKey, string serviceVersion)
		{
			string[]			f;

			// Returns null on success and an error message otherwise; a one-part version such as
			// "3" fails here before the major is read.
			if (string.IsNullOrEmpty (serviceVersion) || (f = serviceVersion.Split ('.')).Length < 2)
				return "Invalid service version";
			// Compares as text, so "3.1" passes but "03.1" does not. The API key is read only when
			// this check fails, and an unrecognized key then throws instead of returning a
			// message.
			if (f[0] == REQUIRED_SERVICE_MAJOR_VERSION)
				return null;
			switch (ApiKeyToSystemEnum (apiKey))
			{
				case SystemEnum.Medisoft:	return "Medisoft v20 required";
				case SystemEnum.Lytec:		return "Lytec 2015 required";
			}
			// Reached only if the key maps to a member the switch above does not handle.
			throw new NotImplementedException (string.Format ("SystemEnumConverter:ValidateSystemVersion - unhandled system {0}", SystemEnumConverter.ApiKeyToSystemEnum (apiKey).ToString ()));
		}
	}
}
