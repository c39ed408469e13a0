// Stands in for Yaulw's RegKey (namespace Yaulw.Registry): typed values under a registry root. Values are
// written as invariant text and read back as text or DWORD.
using System;
using System.Globalization;
using Microsoft.Win32;

namespace Yaulw.Registry
{
	public enum HKEYRoot
	{
		LocalMachine = RegistryHive.LocalMachine
	}

	public static class RegKey
	{
		/// <summary>The value converted to T, or defaultValue when the key or value is missing or does not convert.</summary>
		public static T GetKey<T>(HKEYRoot root, string subKey, string name, T defaultValue)
		{
			using (RegistryKey baseKey = RegistryKey.OpenBaseKey((RegistryHive)root, RegistryView.Default))
			using (RegistryKey key = baseKey.OpenSubKey(subKey))
			{
				object value = key == null ? null : key.GetValue(name);
				if (value == null)
					return defaultValue;
				try
				{
					return (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
				}
				catch (Exception e) when (e is FormatException || e is InvalidCastException || e is OverflowException)
				{
					return defaultValue;
				}
			}
		}

		/// <summary>Creates the key when missing.</summary>
		public static void SetKey<T>(HKEYRoot root, string subKey, string name, T value)
		{
			using (RegistryKey baseKey = RegistryKey.OpenBaseKey((RegistryHive)root, RegistryView.Default))
			using (RegistryKey key = baseKey.CreateSubKey(subKey))
				key.SetValue(name, Convert.ToString(value, CultureInfo.InvariantCulture));
		}
	}
}
